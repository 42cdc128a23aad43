using System.Globalization;
using PctCore.Dati;
using PctCore.Notifiche;

namespace PctCore.Deposito;

/// <summary>
/// Data left null makes Componi use today's date, and an empty or blank NomeAvvocato makes it build
/// the lawyer's name from Avvocato.Nome and Avvocato.Cognome.
/// </summary>
public sealed record DatiIstanzaVisibilita(
    string Ufficio, string Registro, string Procedimento, string PartiFascicolo,
    IReadOnlyList<ParteCostituita> Parti, DifensoreDeposito Avvocato,
    IReadOnlyList<DifensoreDeposito> Codifensori, string Pec, string Luogo,
    IReadOnlyList<string> Allegati, DateTime? Data = null, string NomeAvvocato = "");

/// <summary>
/// Componi fills a template with a DatiIstanzaVisibilita, and Pdf splits the resulting text into
/// paragraphs for PdfTesto.Crea.
/// </summary>
public static class IstanzaVisibilita
{
    public const string FileModello = "modello-istanza-visibilita.txt";
    public const string NomeFile = "Istanza di visibilita.pdf";

    /// <summary>
    /// Componi replaces every brace placeholder used here, and also accepts a lowercase {ufficio},
    /// which is inserted without upper-casing.
    /// </summary>
    public const string ModelloPredefinito =
        "STUDIO LEGALE\n" +
        "Avv. {avvocato}\n" +
        "PEC: {pec}\n" +
        "{studio}\n" +
        "\n" +
        "{UFFICIO}\n" +
        "Cancelleria - {registro}\n" +
        "Procedimento n. {procedimento}{parti_fascicolo}\n" +
        "\n" +
        "ISTANZA DI VISIBILITA'\n" +
        "\n" +
        "Il sottoscritto Avv. {avvocato} (c.f. {cf_avvocato}){codifensori}, con studio in {studio}, che dichiara di voler ricevere " +
        "le comunicazioni all'indirizzo di posta elettronica certificata {pec}, quale difensore " +
        "di {parti}, giusta procura che si allega,\n" +
        "\n" +
        "CHIEDE\n" +
        "\n" +
        "avendone interesse a fini difensivi, dovendo procedere all'esame di atti, documenti e " +
        "provvedimenti depositati nel fascicolo informatico, che il Sig. Cancelliere voglia " +
        "consentire allo scrivente la consultazione da remoto del fascicolo telematico del " +
        "procedimento sopra indicato.\n" +
        "\n" +
        "Si allegano: {allegati}.\n" +
        "\n" +
        "{luogo}, {data}\n" +
        "Con osservanza.\n" +
        "Avv. {avvocato}\n";

    public const string Suggerimento =
        "Si consiglia di allegare l'atto notificato (es. atto di pignoramento, citazione, ricorso con decreto) e la procura alle liti.";

    /// <summary>
    /// The name is the trimmed Denominazione, followed by a space and the trimmed Nome when Nome is
    /// not blank, so Denominazione "Rossi" with Nome "Mario" gives "Rossi Mario".
    /// </summary>
    private static string Nome(ParteCostituita p) =>
        p.Nome.Trim().Length > 0 ? p.Denominazione.Trim() + " " + p.Nome.Trim() : p.Denominazione.Trim();

    public static string Componi(string modello, DatiIstanzaVisibilita d)
    {
        var av = d.Avvocato;
        string studio = av.ConIndirizzo ? $"{av.Indirizzo}, {av.Cap} {av.Localita} ({av.Provincia})" : "";
        // Each party's tax code is appended upper-cased only when it is not blank, and parties are
        // joined with ", ".
        string parti = string.Join(", ", d.Parti.Select(p =>
            Nome(p) + (p.CodiceFiscale.Trim().Length > 0 ? " (c.f. " + p.CodiceFiscale.Trim().ToUpperInvariant() + ")" : "")));
        // With two co-counsel this yields " e l'Avv. A (c.f. X), Avv. B (c.f. Y)", and with none
        // the placeholder becomes empty.
        string co = d.Codifensori.Count == 0
            ? "" : " e l'Avv. " + string.Join(", Avv. ", d.Codifensori.Select(c =>
                $"{Notificante.Proprio(c.Nome)} {Notificante.Proprio(c.Cognome)} (c.f. {c.CodiceFiscale})"));
        string allegati = d.Allegati.Count == 0
            ? "procura alle liti" : string.Join("; ", d.Allegati);
        string nomeAv = d.NomeAvvocato.Trim().Length > 0
            ? d.NomeAvvocato.Trim() : (Notificante.Proprio(av.Nome) + " " + Notificante.Proprio(av.Cognome)).Trim();
        // Replace is ordinal and case-sensitive, so {UFFICIO} and {ufficio} are separate
        // placeholders, and {parti} never matches inside {parti_fascicolo}. An empty Luogo falls
        // back to the lawyer's Localita, and an empty party list prints "...".
        string t = modello.Replace("{avvocato}", nomeAv)
            .Replace("{cf_avvocato}", av.CodiceFiscale.ToUpperInvariant())
            .Replace("{studio}", studio).Replace("{pec}", d.Pec)
            .Replace("{luogo}", d.Luogo.Length > 0 ? d.Luogo : av.Localita)
            .Replace("{data}", (d.Data ?? DateTime.Today).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))
            .Replace("{UFFICIO}", d.Ufficio.ToUpperInvariant()).Replace("{ufficio}", d.Ufficio)
            .Replace("{registro}", d.Registro).Replace("{procedimento}", d.Procedimento)
            .Replace("{parti_fascicolo}", d.PartiFascicolo.Trim().Length > 0 ? " - " + d.PartiFascicolo.Trim() : "")
            .Replace("{parti}", parti.Length > 0 ? parti : "...")
            .Replace("{codifensori}", co).Replace("{allegati}", allegati);
        // The plural forms are applied after substitution, and they match only these exact
        // phrases, so a template worded differently stays singular.
        if (d.Codifensori.Count > 0)
            t = t.Replace("Il sottoscritto Avv.", "I sottoscritti Avv.").Replace("allo scrivente", "agli scriventi");
        // Converting CRLF to LF makes a template saved with Windows line endings produce the same
        // text as the built-in one.
        return t.Replace("\r\n", "\n");
    }

    public static byte[] Pdf(string testo)
    {
        var paragrafi = new List<Paragrafo>();
        var righe = testo.Replace("\r\n", "\n").Split('\n');
        int vuote = 0; bool primaParte = true;
        foreach (string r in righe)
        {
            string l = r.Trim();
            // A blank line ends the opening header block only after some text has been kept, so
            // blank lines at the very top do not end it.
            if (l.Length == 0) { vuote++; if (paragrafi.Count > 0) primaParte = false; continue; }
            // A line counts as a heading when it has at most 40 characters, is already all
            // uppercase, contains a letter and has no '@'. "CHIEDE" qualifies, while an uppercase
            // line holding a PEC address does not.
            bool titolo = l.Length <= 40 && l == l.ToUpperInvariant() && l.Any(char.IsLetter) && !l.Contains('@');
            // The last argument is 0 for the first paragraph, 12 when one or more blank lines came
            // before, and 2 otherwise. Any run of blank lines therefore gives the same 12.
            paragrafi.Add(new Paragrafo(l, titolo, titolo || primaParte, paragrafi.Count == 0 ? 0 : vuote > 0 ? 12 : 2));
            vuote = 0;
        }
        return PdfTesto.Crea("Istanza di visibilita'", paragrafi);
    }
}

public sealed class RichiestaDeposito
{
    /// <summary>
    /// The required members must be set in the object initializer, while the others default to
    /// empty lists, an empty string or null.
    /// </summary>
    public required TipoAtto Tipo { get; init; }
    public required Fascicolo Fascicolo { get; init; }
    public required string CodiceUfficio { get; init; }
    public required string AttoPrincipale { get; init; }       // istanza (o altro atto)
    public IReadOnlyList<string> Allegati { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Procure { get; init; } = Array.Empty<string>();
    public string? Procura { get; init; }                      // testo procura per l'indice
    public DatiParti? Parti { get; init; }
    public AttoIntroduttivo? Introduttivo { get; init; }
    public DatiIscrizione? Iscrizione { get; init; }
    public ValoreCampo? DatiPropri { get; init; }
    public string? RicevutaPagamento { get; init; }
    public string Note { get; init; } = "";
    public required string Cartella { get; init; }
}

/// <summary>Una busta di deposito già pronta: atto cifrato, indice e dimensione.</summary>
public sealed record BustaPronta(
    string AttoEnc, string DatiAttoXml, string DatiAttoFirmato,
    IReadOnlyList<string> FileNellaBusta, long Dimensione, string Oggetto)
{
    /// <summary>Buste complementari spedite insieme a questa.</summary>
    public IReadOnlyList<BustaPronta> Complementari { get; init; } = Array.Empty<BustaPronta>();

    public string RefId { get; init; } = "";

    /// <summary>
    /// Only this envelope and its direct Complementari are listed, without recursion into their own
    /// Complementari.
    /// </summary>
    public IEnumerable<BustaPronta> Tutte => new[] { this }.Concat(Complementari);
    /// <summary>
    /// For example, 100 plus complementary envelopes of 50 and 30 gives 180, and nested
    /// complementary envelopes are not counted.
    /// </summary>
    public long DimensioneTotale => Tutte.Sum(b => b.Dimensione);
}
