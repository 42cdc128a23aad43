namespace PctCore;

/// <summary>Dati anagrafici e di PEC del soggetto, consultati per codice fiscale nel REGINDE.</summary>
public sealed record SoggettoReginde(
    string CodiceFiscale, string Cognome, string Nome, string Pec,
    string Ente, string CodiceEnte, string Ruolo, string Stato,
    string Comune = "", string Indirizzo = "", string Cap = "", string Provincia = "");
