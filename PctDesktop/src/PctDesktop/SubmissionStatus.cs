/*
 * Status record of one submission, with every property reading and writing its own private field
 * and no checks. A new instance reports Stato "In elaborazione", empty strings elsewhere, Byte and
 * Livello 0 and Errore false. FilingDraft.Invii holds these.
 */
namespace PctDesktop;

public sealed class SubmissionStatus
{
    public string Encoding
    {
        get => encoding;
        set => encoding = value;
    }
    public string Oggetto
    {
        get => subject;
        set => subject = value;
    }
    public long Byte
    {
        get => bytes;
        set => bytes = value;
    }
    public int Livello
    {
        get => level;
        set => level = value;
    }
    public string Stato
    {
        get => status;
        set => status = value;
    }
    public bool Errore
    {
        get => failed;
        set => failed = value;
    }
    public string Esito
    {
        get => outcome;
        set => outcome = value;
    }
    public string Aggiornata
    {
        get => updated;
        set => updated = value;
    }

    /// <summary>
    /// Only status starts non-empty; the other strings start as empty strings, not null.
    /// </summary>
    private string
        encoding = "",
        subject = "",
        status = "In elaborazione",
        outcome = "",
        updated = "";
    private long bytes;
    private int level;
    private bool failed;
}
