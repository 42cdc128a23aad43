/*
 * Plain data types for a registration on the roll, with a builder for display lines.
 * DatiIscrizione requires the office, subject, parties and lawyer. Its other lists default to
 * empty. The two records turn code and description into one display line.
 */
namespace PctCore.Deposito;

/// <summary>Dati per l'iscrizione a ruolo: ufficio, oggetto, valore, contributo, parti e difensori.</summary>
public sealed class DatiIscrizione
{
    public required string Registro { get; init; }
    public required string CodiceUfficio { get; init; }
    public required string CodiceOggetto { get; init; }
    public decimal? ValoreCausa { get; init; }
    public decimal? Contributo { get; init; }
    public bool ContributoADebito { get; init; }
    public required IReadOnlyList<ParteCostituita> Parti { get; init; }
    public required DifensoreDeposito Avvocato { get; init; }
    /// <summary>
    /// These defaults let code iterate the counterparties, other parties and co-counsel without
    /// null checks when they are not set.
    /// </summary>
    public IReadOnlyList<ParteCostituita> Controparti { get; init; } = Array.Empty<ParteCostituita>();
    public IReadOnlyList<ParteCostituita> Altri { get; init; } = Array.Empty<ParteCostituita>();
    public IReadOnlyList<DifensoreDeposito> Codifensori { get; init; } = Array.Empty<DifensoreDeposito>();
}

public sealed record CodiceOggetto(string Codice, string Descrizione)
{
    /// <summary>
    /// For example, Codice "A" and Descrizione "B" give "A  -  B".
    /// </summary>
    public override string ToString() => Codice + "  -  " + Descrizione;
}

/// <summary>
/// Elemento dell'atto introduttivo, es. 'I201'.
/// </summary>
public sealed record AttoIntroduttivo(string Elemento, string Descrizione, SchemaAtti Schema)
{
    public string Richiede { get; init; } = ""; // se non vuoto: atto non ancora disponibile
    /// <summary>
    /// Any non-empty Richiede, even whitespace, makes the act unavailable.
    /// </summary>
    public bool Disponibile => Richiede.Length == 0;

    /// <summary>Dati pre-compilati dell'atto.</summary>
    public string DatiPropri { get; init; } = "";

    /// <summary>
    /// The unavailable note takes priority, so DatiPropri is shown only for available acts with
    /// non-empty data. Otherwise nothing is appended.
    /// </summary>
    public override string ToString() => Elemento + "  -  " + Descrizione + (
        !Disponibile ? "   (non ancora disponibile: " + Richiede + ")" :
        DatiPropri.Length > 0 ? "   [dati: " + DatiPropri + "]" : "");
}
