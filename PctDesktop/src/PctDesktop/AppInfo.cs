namespace PctDesktop;

/// <summary>Dati del programma in esecuzione.</summary>
internal static class AppInfo
{
    /// <summary>La versione dell'assembly, inviata al servizio aggiornamenti.</summary>
    public static string Versione { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? string.Empty;
}
