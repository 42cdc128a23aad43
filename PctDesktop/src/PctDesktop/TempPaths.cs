namespace PctDesktop;

/// <summary>La cartella temporanea del programma, svuotata all'avvio (MainForm.OnExitCleanup).</summary>
internal static class TempPaths
{
    public static string CartellaTemporanea { get; } = Path.Combine(Path.GetTempPath(), nameof(PctDesktop));
}
