namespace App.CalendarSync
{
    /// <summary>
    /// Licenza con cui si entra nel Desk. Valida è vera solo se viene da una risposta del server
    /// licenze con Consentito; Dati sono quelli del titolare, se il server li ha dati.
    /// </summary>
    public sealed record License(bool Valida, string Messaggio, RegistrationRequest? Dati);
}
