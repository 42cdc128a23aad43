/*
 * Holds the desk's local settings and stores them as a whole object under the fixed name in File
 * through Archivio. Defaults come from localized texts, from a fresh ConfigurazionePct and from
 * literals. Load replaces one stored event title with the current default. AddOfficeRegistry
 * performs a load, change and save cycle on stored data. GetRegistri and CreateDepositDefender
 * derive core objects from the stored values, and each falls back when the profile is incomplete.
 */
using PctCore.Dati;

namespace PctDesktop;

/// <summary>
/// Impostazioni locali dell'avvocato: uffici abituali, periodo di consulta, cartelle di lavoro.
/// </summary>
public sealed class PctSettings
{
    public List<string> Uffici { get; set; } = [Localization.Texts.bX()];
    /// <summary>Registri indagati per ogni ufficio.</summary>
    public Dictionary<string, List<string>> Registri { get; set; } = [];
    public int Giorni { get; set; } = 90;
    public int GiorniStorico { get; set; } = 30;
    /// <summary>
    /// Defaults to a subfolder of the user's Documents folder.
    /// </summary>
    public string CartellaDocumenti { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Localization.Texts.bx());
    public string NotificanteVerificato { get; set; } = Localization.Texts.EmptyValue();

    // Comparsa di costituzione
    public string AvvocatoNome { get; set; } = Localization.Texts.EmptyValue();
    /// <summary>
    /// CreateDepositDefender builds a defender only when this holds exactly 16 characters; any
    /// other length yields null.
    /// </summary>
    public string AvvocatoCodiceFiscale { get; set; } = Localization.Texts.EmptyValue();
    public string AvvocatoPec { get; set; } = Localization.Texts.EmptyValue();
    public string Luogo { get; set; } = Localization.Texts.EmptyValue();
    /// <summary>Testo della firma PEC.</summary>
    public string FirmaPec { get; set; } = Localization.Texts.EmptyValue();

    // Profilo del difensore costituito
    public string AvvocatoCognome { get; set; } = Localization.Texts.EmptyValue();
    public string AvvocatoNomeProprio { get; set; } = Localization.Texts.EmptyValue();
    public string StudioIndirizzo { get; set; } = Localization.Texts.EmptyValue();
    /// <summary>
    /// CreateDepositDefender also needs this and AvvocatoCognome to be non-empty.
    /// </summary>
    public string StudioCap { get; set; } = Localization.Texts.EmptyValue();
    public string StudioComune { get; set; } = Localization.Texts.EmptyValue();
    public string StudioProvincia { get; set; } = Localization.Texts.EmptyValue();

    /// <summary>Il difensore costituito, se il profilo è compilato; <c>null</c> altrimenti.</summary>
    public PctCore.Deposito.DifensoreDeposito? CreateDepositDefender() =>
        AvvocatoCognome.Length == 0 || AvvocatoCodiceFiscale.Length != 16 || StudioCap.Length == 0 ? null :
        PctCore.Deposito.DifensoreDeposito.Da(AvvocatoCognome, AvvocatoNomeProprio, AvvocatoCodiceFiscale,
            StudioIndirizzo, StudioCap, StudioComune, StudioProvincia);
    // Cartelle di lavoro del ciclo PCT
    public string CartellaPratiche { get; set; } = Localization.Texts.EmptyValue();
    public string Sottocartella { get; set; } = Localization.Texts.EmptyValue();

    // Calendario di sincronizzazione
    /// <summary>L'avvocato ha già scelto calendario e modalità.</summary>
    public bool CalendarioScelto { get; set; }
    public string Calendario { get; set; } = Localization.Texts.EmptyValue();
    public bool SincronizzaAutomatico { get; set; } = true;
    public string TitoloEvento { get; set; } = Localization.Texts.bw();
    public int DurataMinuti { get; set; } = 60;
    public bool EventoConOrario { get; set; } = true;
    public bool ScadenzeInCalendario { get; set; } = true;
    public bool SincronizzaPassate { get; set; }

    // Indirizzi dei servizi del Ministero (quelli del Ministero, se non indicati altri).
    public string ModelloUrl { get; set; } = new PctCore.ConfigurazionePct().ModelloUrl;
    /// <summary>
    /// Each initializer builds its own ConfigurazionePct just to read that default address.
    /// </summary>
    public string ModelloUrlServizi { get; set; } = new PctCore.ConfigurazionePct().ModelloUrlServizi;
    public string UrlCertificatoUfficio { get; set; } = new PctCore.ConfigurazionePct().UrlCertificatoUfficio;

    /// <summary>Sigla per ufficio.</summary>
    public Dictionary<string, string> SigleUffici { get; set; } = new();

    /// <summary>Promemoria predefinito per i nuovi eventi.</summary>
    public string Promemoria { get; set; } = Localization.Texts.EmptyValue();
    public string Colore { get; set; } = Localization.Texts.EmptyValue();

    /// <summary>
    /// The placeholders are filled by code that formats calendar event titles.
    /// </summary>
    public const string FullTitleFormat = "{ora} - {ufficio}, {giudice}, {rg}, {attore} C/ {convenuto} - {descrizione}";
    /// <summary>
    /// These are the same placeholders as FullTitleFormat, without {giudice}.
    /// </summary>
    private const string ModelloTitoloBase = "{ora} - {ufficio}, {rg}, {attore} C/ {convenuto} - {descrizione}";
    /// <summary>
    /// Load, Save and AddOfficeRegistry all use this one name, so they share a single stored copy.
    /// </summary>
    private const string File = "impostazioni-pct.json";

    public static PctSettings Load(Archivio archivio)
    {
        // A fresh instance with all defaults is passed as the fallback value.
        PctSettings impostazioni = archivio.Leggi(File, new PctSettings());
        // A stored title equal to the text from bW is swapped for the current default from bw
        // before the settings are used.
        if (impostazioni.TitoloEvento == Localization.Texts.bW())
            impostazioni.TitoloEvento = Localization.Texts.bw();
        return impostazioni;
    }
    /// <summary>
    /// The whole object is written, replacing what was stored.
    /// </summary>
    public void Save(Archivio archivio) => archivio.Scrivi(File, this);

    /// <summary>Registra un nuovo ufficio (ed eventualmente il registro indagato) tra quelli abituali.</summary>
    public static void AddOfficeRegistry(Archivio archivio, string ufficio, string? registro = null)
    {
        // The settings are reloaded from storage, so changes that exist only on another in-memory
        // instance are not included and may be overwritten by this save.
        PctSettings impostazioni = Load(archivio);
        // An office already listed is not added again.
        if (!impostazioni.Uffici.Contains(ufficio)) impostazioni.Uffici.Add(ufficio);
        // The registry is recorded only when the office already has an entry in Registri;
        // otherwise it is dropped and GetRegistri keeps using the fallback list.
        if (registro != null && impostazioni.Registri.TryGetValue(ufficio, out List<string>? registri) && !registri.Contains(registro))
            registri.Add(registro);
        // The save runs even when nothing changed.
        impostazioni.Save(archivio);
    }

    /// <summary>
    /// When the office code has an entry, each stored code is matched in Registro.Tutti in list
    /// order and unknown codes are dropped: codes A and X with no X gives only A. An empty entry
    /// yields no registries rather than the fallback.
    /// </summary>
    public IEnumerable<PctCore.Registro> GetRegistri(PctCore.Ufficio ufficio) =>
        Registri.TryGetValue(ufficio.Codice, out List<string>? codici)
            ? codici.Select(c => PctCore.Registro.Tutti.FirstOrDefault(r => r.Codice == c)).OfType<PctCore.Registro>()
            : PctCore.Consultazione.Registri(ufficio);
}
