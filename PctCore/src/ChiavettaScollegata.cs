namespace PctCore;

/// <summary>La chiavetta e' stata rimossa durante l'operazione: la sessione con il Ministero non puo' proseguire.</summary>
public sealed class ChiavettaScollegata : OperationCanceledException
{
    /// <summary>
    /// As an OperationCanceledException, callers that handle cancellation also stop on token
    /// removal.
    /// </summary>
    public ChiavettaScollegata() : base("La chiavetta non e' piu' collegata al computer: la sessione con il Ministero e' stata chiusa. " +
        "Reinserirla e ripetere l'operazione (servira' di nuovo il PIN).")
    {
    }
}
