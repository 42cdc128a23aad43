namespace App.CalendarSync
{
    //
    // Riepilogo:
    //     Dati registrazione.
    public sealed record RegistrationRequest(string Nome, string Cognome, string Email, string CodiceFiscale, string PartitaIva, string SdiOPec, string Studio, string Indirizzo, bool AccettaCondizioni, bool ApprovaClausole, string Cap = "", string Comune = "", string Provincia = "", string Password = "");
}
