namespace PctCore;

/// <summary>
/// Un Ufficio Giudiziario per cui è attiva la consultazione telematica, con i servizi e i registri che espone.
/// </summary>
public sealed record Ufficio(
    string Codice,
    string CodiceGL,
    string Descrizione,
    string Tipo,
    string Comune,
    string Provincia,
    string Distretto,
    string Pec,
    IReadOnlyList<string> Servizi,
    IReadOnlyList<string> Registri
)
{
    /// <summary>
    /// Uffici che hanno attivo il servizio indicato, verificando se il nome servizio proposto dal registro coincide
    /// con l'elenco dei servizi attivi dell'ufficio.
    /// </summary>
    public bool Consultabile(Registro r) => Servizi.Contains(r.ServizioProxy, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is the display form: code and description separated by two spaces, followed by CodiceGL
    /// in square brackets.
    /// </summary>
    public override string ToString() => $"{Codice}  {Descrizione}  [{CodiceGL}]";
}
