using System.Diagnostics;

namespace PctDesktop;

/// <summary>
/// Apre un file o una cartella con il gestore del sistema: Esplora risorse su Windows, xdg-open
/// altrove. Con <paramref name="select"/> mostra la cartella del file (su Windows con il file selezionato).
/// Restituisce il processo avviato.
/// </summary>
public static class ShellOpen
{
    public static Process? Open(string path, bool select = false)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            return Process.Start(new ProcessStartInfo("explorer.exe", (select ? "/select,\"" : "\"") + path + "\"") { UseShellExecute = true });
        else
            return Process.Start(new ProcessStartInfo("xdg-open", "\"" + (select ? Path.GetDirectoryName(path) : path) + "\"") { UseShellExecute = false });
    }
}
