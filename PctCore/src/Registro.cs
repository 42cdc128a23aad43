/*
 * Describes each court registry as a record holding its code, description, service namespaces,
 * proxy service, application name and allowed roles. One static instance per registry is collected
 * in Tutti, and Da looks a registry up by code. Parametro builds name, value and type triples
 * whose values are formatted with the invariant culture, while Ordinamento and Proprieta are plain
 * records for a sort order and a schema field property.
 */
namespace PctCore;

/// <summary>
/// Registro di cancelleria: namespace dei servizi, servizio proxy, applicazione
/// e ruoli ammessi.
/// </summary>
public sealed record Registro(
    string Codice,
    string Descrizione,
    string Namespace,
    string NamespaceAnonimo,
    string ServizioProxy,
    string Applicazione,
    IReadOnlyList<string> Ruoli,
    bool Cassazione = false)
{
    /// <summary>
    /// Registries with the same role set share one array instance, which is exposed through Ruoli.
    /// </summary>
    private static readonly string[] RuoliSicid = { "AVV", "CTU", "PARTE", "NOT", "NOT21", "TUT", "AUS", "VAUS", "BEN", "VER" };
    private static readonly string[] RuoliSiecic = { "AVV", "CTU", "PARTE", "CUS", "DEL", "CCC", "OCC" };
    private static readonly string[] RuoliSigp = { "AVV", "CTU", "PARTE" };
    private static readonly string[] RuoliCass = { "AVV", "PARTE" };       // no CTU

    /// <summary>
    /// Several registries share their namespaces, proxy service and application; for example, FALL,
    /// ESM and ESIM all use urn:CONS-SIECIC-BE and JPW_SIECIC, so only Codice and Descrizione tell
    /// them apart.
    /// </summary>
    public static readonly Registro ContenziosoCivile = new("CC", "Contenzioso civile", "urn:CONS-SICC-BE",
        "urn:CONS-ANONIMA-SICC-BE", "JPW_SICID", "sicid", RuoliSicid);
    public static readonly Registro Lavoro = new("LAV", "Lavoro", "urn:CONS-SIL-BE",
        "urn:CONS-ANONIMA-SIL-BE", "JPW_SICID", "sicid", RuoliSicid);
    public static readonly Registro Volontaria = new("VG", "Volontaria giurisdizione", "urn:CONS-SIVG-BE",
        "urn:CONS-ANONIMA-SIVG-BE", "JPW_SICID", "sicid", RuoliSicid);
    public static readonly Registro Minorenni = new("MIN", "Minorenni", "urn:CONS-MIN-BE",
        "urn:CONS-ANONIMA-SIMIN-BE", "JPW_SICID", "sicid", RuoliSicid);
    public static readonly Registro Fallimentare = new("FALL", "Procedure concorsuali", "urn:CONS-SIECIC-BE",
        "urn:CONS-ANONIMA-SIECIC-BE", "JPW_SIECIC", "siecic", RuoliSiecic);
    public static readonly Registro EsecuzioniMobiliari = new("ESM", "Esecuzioni mobiliari", "urn:CONS-SIECIC-BE",
        "urn:CONS-ANONIMA-SIECIC-BE", "JPW_SIECIC", "siecic", RuoliSiecic);
    public static readonly Registro EsecuzioniImmobiliari = new("ESIM", "Esecuzioni immobiliari", "urn:CONS-SIECIC-BE",
        "urn:CONS-ANONIMA-SIECIC-BE", "JPW_SIECIC", "siecic", RuoliSiecic);
    public static readonly Registro GiudiceDiPace = new("SIGP", "Giudice di Pace", "urn:CONS-SIGP-BE",
        "urn:CONS-ANONIMA-GDP-BE", "JPW_SIGP", "sigp", RuoliSigp);
    public static readonly Registro CassazioneCivile = new("CASSCI", "Cassazione civile", "urn:CONS-CASSCI",
        "urn:CONS-ANONIMA-CASSCI", "JPW_CASSCI", "cassazione", RuoliCass, Cassazione: true);
    public static readonly Registro CassazionePenale = new("CASSPE", "Cassazione penale", "urn:CONS-CASSPE",
        "urn:CONS-ANONIMA-CASSPE", "JPW_CASSPE", "cassazione", RuoliCass, Cassazione: true);

    /// <summary>
    /// This order sets both the search order used by Da and the order of the valid codes in its
    /// error message.
    /// </summary>
    public static readonly IReadOnlyList<Registro> Tutti = new[]
    {
        ContenziosoCivile, Lavoro, Volontaria, Minorenni, Fallimentare, EsecuzioniMobiliari,
        EsecuzioniImmobiliari, GiudiceDiPace, CassazioneCivile, CassazionePenale
    };

    /// <summary>
    /// Matching ignores case, so "cc" returns ContenziosoCivile. An unknown or null code throws
    /// ArgumentException listing CC, LAV, VG and the other codes as valid; since all codes are
    /// distinct, at most one registry matches.
    /// </summary>
    public static Registro Da(string codice) =>
        Tutti.FirstOrDefault(r => r.Codice.Equals(codice, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException(
            $"Registro sconosciuto: {codice}. Validi: {string.Join(", ", Tutti.Select(r => r.Codice))}");
}

/// <summary>Parametro libero al dominio.</summary>
public sealed record Parametro(string Nome, string Valore, string Tipo = "string")
{
    /// <summary>Parametro di tipo data, nel formato di Soap.FormatoData.</summary>
    public static Parametro Data(string nome, DateTime data) =>
        new(nome, data.ToString(Soap.FormatoData, System.Globalization.CultureInfo.InvariantCulture), "date");

    /// <summary>
    /// The invariant culture keeps the sign independent of the current culture, so -1234 always
    /// becomes "-1234".
    /// </summary>
    public static Parametro Intero(string nome, long valore) =>
        new(nome, valore.ToString(System.Globalization.CultureInfo.InvariantCulture), "integer");

    /// <summary>
    /// Gives the constructor's default type, string, explicitly.
    /// </summary>
    public static Parametro Testo(string nome, string valore) => new(nome, valore, "string");
}

/// <summary>Ordinamento per proprietà, crescente o decrescente.</summary>
public sealed record Ordinamento(string Proprieta, bool Crescente = true);

/// <summary>Proprietà del campo di uno schema.</summary>
public sealed record Proprieta(string Nome, string Tipo, string Valore);
