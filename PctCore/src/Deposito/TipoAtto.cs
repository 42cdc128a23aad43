namespace PctCore.Deposito;

/// <summary>
/// Un tipo di atto depositabile: l'elemento che lo identifica, la sua descrizione e lo schema
/// degli atti a cui appartiene.
/// </summary>
public sealed record TipoAtto(string Elemento, string Descrizione,
                              SchemaAtti Schema, bool DepositoVuoto = false,
                              bool AttoNonCodificatoSiecic = false,
                              bool ConNota = false)
{
    // Se valorizzato, dice che cosa manca perché il tipo sia disponibile.
    public string Richiede { get; init; } = "";

    /// <summary>
    /// Available only when Richiede is empty; any other text, even whitespace, marks the type
    /// unavailable and is shown by ToString.
    /// </summary>
    public bool Disponibile => Richiede.Length == 0;

    public bool ConParti { get; init; }

    public bool ChiamataTerzo { get; init; }

    public string EventoSiecic { get; init; } = "";

    public bool Visibilita { get; init; }

    /// <summary>
    /// Unavailable types are listed with what they still require.
    /// </summary>
    public override string ToString() =>
        Elemento + "  -  " + Descrizione
        + (Disponibile ? "" : "   (richiede: " + Richiede + "; non ancora disponibile)");
}
