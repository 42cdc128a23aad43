namespace PctDesk.Ui;

/// <summary>Stato di un passo nello <c>StepIndicator</c>; i passi saltati non sono disegnati.</summary>
public enum StatoPasso
{
    DaFare,
    Attivo,
    Fatto,
    Errore,
    Saltato,
}
