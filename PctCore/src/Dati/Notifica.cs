/*
 * Mutable data for a notification prepared by the lawyer: the procedure, the lawyer and assisted
 * party, other parties, attached documents and recipients. Most string fields start as empty text
 * rather than null, and lists start empty. ParteAssistita is the only type with logic, turning a
 * semicolon-separated line into a party and back.
 */
namespace PctCore.Dati;

/// <summary>Un documento allegato alla notifica.</summary>
public sealed class DocumentoNotifica
{
    public string Percorso { get; set; } = "";
    public string NomeFile { get; set; } = "";
    public string Descrizione { get; set; } = "";
    public string Natura { get; set; } = "originale";
    public string Sha256 { get; set; } = "";
    public string Controllo { get; set; } = "";
}

/// <summary>Un destinatario della notifica, con i recapiti e lo stato dell'invio.</summary>
public sealed class DestinatarioNotifica
{
    public ModalitaNotifica Modalita { get; set; }
    public string Nome { get; set; } = "";
    public string CodiceFiscale { get; set; } = "";
    public string PartitaIva { get; set; } = "";
    public string Rappresentante { get; set; } = "";
    public string Presso { get; set; } = "";
    public string Domicilio { get; set; } = "";
    public string Pec { get; set; } = "";
    public string Elenco { get; set; } = "";
    public string ConsultatoIl { get; set; } = "";
    public string Indirizzo { get; set; } = "";
    public string MotivoUnep { get; set; } = "";
    public string RelataFile { get; set; } = "";
    public string MessaggioFile { get; set; } = "";
    /// <summary>
    /// A recipient starts in the «preparata» state.
    /// </summary>
    public string Stato { get; set; } = "preparata";
}

/// <summary>Una parte assistita, scritta su una riga «nome; codice fiscale; partita IVA».</summary>
public sealed class ParteAssistita
{
    public string Nome { get; set; } = "";
    public string CodiceFiscale { get; set; } = "";
    public string PartitaIva { get; set; } = "";

    /// <summary>
    /// The line must not be null. Fields are trimmed and anything after the third is ignored. A
    /// blank first field gives null. Example: «Rossi Srl; abc» gives Nome «Rossi Srl»,
    /// CodiceFiscale «ABC» and PartitaIva «».
    /// </summary>
    public static ParteAssistita DaRiga(string riga)
    {
        var p = riga.Split(';').Select(x => x.Trim()).ToArray();
        if (p.Length == 0 || p[0].Length == 0) return null;
        return new ParteAssistita
        {
            Nome = p[0],
            CodiceFiscale = p.Length > 1 ? p[1].ToUpperInvariant() : "",
            PartitaIva = p.Length > 2 ? p[2] : "",
        };
    }

    /// <summary>
    /// Trailing separators are trimmed, so empty trailing fields disappear: only Nome «Rossi» gives
    /// «Rossi; ; », which becomes «Rossi». An empty middle field stays, as in «Rossi; ; 123», and
    /// DaRiga reads it back with an empty tax code.
    /// </summary>
    public string Riga() => string.Join("; ", Nome, CodiceFiscale, PartitaIva).TrimEnd(';', ' ');
}

/// <summary>Una notifica preparata dall'avvocato: procedimento, parti, documenti e destinatari.</summary>
public sealed class Notifica
{
    /// <summary>
    /// The id is the first 12 hex digits of a new GUID in «N» form, so each new instance gets its
    /// own id. A stored value that is read back replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Fascicolo { get; set; } = "";
    public string Ufficio { get; set; } = "";
    public string CartellaScelta { get; set; } = "";
    /// <summary>
    /// Local creation time in sortable «s» form (yyyy-MM-ddTHH:mm:ss), with no time-zone offset.
    /// </summary>
    public string Creata { get; set; } = DateTime.Now.ToString("s");
    public string Oggetto { get; set; } = "";
    public string Qualifica { get; set; } = "avvocato";
    public string Procedimento { get; set; } = "";
    public string Avvocato { get; set; } = "";
    public string CodiceFiscaleAvvocato { get; set; } = "";
    public string PecAvvocato { get; set; } = "";
    public string Parte { get; set; } = "";
    public string CodiceFiscaleParte { get; set; } = "";
    public List<ParteAssistita> AltreParti { get; set; } = new();
    public bool RiportaImpronte { get; set; }
    public bool FirmaPades { get; set; } = true;
    public string FirmaMessaggio { get; set; } = "";
    public string Procura { get; set; } = "";
    public string Luogo { get; set; } = "";
    public string Unep { get; set; } = "";
    public List<DocumentoNotifica> Documenti { get; set; } = new();
    public List<DestinatarioNotifica> Destinatari { get; set; } = new();
    public string Cartella { get; set; } = "";
}

/// <summary>Come si notifica a un destinatario: per PEC, o tramite l'ufficiale giudiziario (PICO).</summary>
public enum ModalitaNotifica { PEC, PICO }
