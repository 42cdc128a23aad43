using System.Collections.Generic;

namespace PctDesktop;

/// <summary>
/// Saved state of a filing draft. Every list and string starts empty, so a fresh draft can be
/// enumerated without null checks on them.
/// </summary>
public sealed class FilingDraft
{
    public string Tipo
    {
        get => type;
        set => type = value;
    }
    public string Oggetto
    {
        get => subject;
        set => subject = value;
    }
    public string Valore
    {
        get => value_;
        set => value_ = value;
    }
    public int ModoCu
    {
        get => feeMode;
        set => feeMode = value;
    }
    public string ImportoCu
    {
        get => feeAmount;
        set => feeAmount = value;
    }
    public bool CuManuale
    {
        get => manualFee;
        set => manualFee = value;
    }
    /// <summary>
    /// Setters store the given reference as is, so assigning null replaces the empty default.
    /// </summary>
    public List<string[]> Parti
    {
        get => parties;
        set => parties = value;
    }
    public string Atto
    {
        get => act;
        set => act = value;
    }
    public List<string> Procure
    {
        get => powersOfAttorney;
        set => powersOfAttorney = value;
    }
    public List<string> Allegati
    {
        get => attachments;
        set => attachments = value;
    }
    public string Ricevuta
    {
        get => receipt;
        set => receipt = value;
    }
    public List<PctCore.Deposito.DifensoreDeposito> Codifensori
    {
        get => coCounsel;
        set => coCounsel = value;
    }
    public PctCore.Deposito.NodoBozza DatiPropri
    {
        get => ownData;
        set => ownData = value;
    }
    public List<string[]> Buste
    {
        get => envelopes;
        set => envelopes = value;
    }
    public List<SubmissionStatus> Invii
    {
        get => submissions;
        set => submissions = value;
    }
    public Dictionary<string, long> Posizioni
    {
        get => positions;
        set => positions = value;
    }
    public string Salvata
    {
        get => savedAt;
        set => savedAt = value;
    }

    private string type = "", subject = "", value_ = "", feeAmount = "";
    private int feeMode;
    private bool manualFee;
    private List<string[]> parties = new();
    private string act = "";
    private List<string> powersOfAttorney = new(), attachments = new();
    private string receipt = "";
    private List<PctCore.Deposito.DifensoreDeposito> coCounsel = new();
    /// <summary>
    /// Unlike the other members, ownData starts null, so DatiPropri returns null until it is
    /// assigned.
    /// </summary>
    private PctCore.Deposito.NodoBozza? ownData;
    private List<string[]> envelopes = new();
    private List<SubmissionStatus> submissions = new();
    private Dictionary<string, long> positions = new();
    private string savedAt = "";
}
