/*
 * Stores the filing lawyer's identity and address, and builds it from raw input by trimming
 * fields, upper-casing names, fiscal code and province, and splitting one address string into
 * street and number.
 */
namespace PctCore.Deposito;

/// <summary>
/// L'avvocato che deposita, con codice fiscale e indirizzo.
/// </summary>
public sealed record DifensoreDeposito(string Cognome, string Nome,
                                       string CodiceFiscale,
                                       string Via, string Civico,
                                       string Cap, string Localita, string Provincia)
{
    public static DifensoreDeposito Da(string cognome, string nome, string cf,
                                       string indirizzo, string cap,
                                       string localita, string provincia)
    {
        indirizzo = indirizzo.Trim();
        // The last comma splits street from number: "Via Roma, 1" gives "Via Roma" and "1". With
        // no comma, or a comma at index 0, the whole string is the street and the number is empty.
        int virgola = indirizzo.LastIndexOf(',');
        string via   = virgola > 0 ? indirizzo[..virgola].Trim() : indirizzo;
        string civico = virgola > 0 ? indirizzo[(virgola + 1)..].Trim() : "";

        return new DifensoreDeposito(
            cognome.Trim().ToUpperInvariant(), nome.Trim().ToUpperInvariant(),
            cf.Trim().ToUpperInvariant(),
            via, civico, cap.Trim(), localita.Trim(), provincia.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// The address suffix in ToString appears only when both street and postal code are non-blank.
    /// </summary>
    public bool ConIndirizzo => Via.Trim().Length > 0 && Cap.Trim().Length > 0;

    /// <summary>Via e civico, separati da una virgola quando il civico c'è.</summary>
    public string Indirizzo => Civico.Trim().Length > 0
        ? $"{Via.Trim()}, {Civico.Trim()}"
        : Via.Trim();

    public override string ToString() =>
        $"Avv. {Cognome} {Nome}  ·  {CodiceFiscale}"
        + (ConIndirizzo ? $"  ·  {Indirizzo}, {Cap} {Localita} ({Provincia})" : "");
}
