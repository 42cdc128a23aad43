using Localization;

namespace App.CalendarSync
{
    /// <summary>
    /// Raccolta file per trascinamento su un controllo e sui controlli che contiene: una cartella viene accolta
    /// con i file che contiene (in ordine di nome, senza scendere nelle sottocartelle), un file così com'è;
    /// alcuni file di servizio sono esclusi per nome. Senza file utili non c'è avvio.
    /// </summary>
    public static class FileDropSupport
    {
        public static void EnableFileDrop(Control control, Action<string[]> onFiles)
        {
            control.AllowDrop = true;
            // Without the FileDrop format the cursor shows that dropping is refused.
            control.DragEnter += static (sender, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            // DragOver repeats the check so the copy effect holds while the pointer moves.
            control.DragOver += static (sender, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            control.DragDrop += (sender, e) =>
            {
                if (e.Data?.GetData(DataFormats.FileDrop) is not string[] percorsi) return;
                // A folder gives only its top-level files, sorted by name ignoring case. Paths
                // that no longer exist are dropped.
                var file = percorsi.SelectMany(static percorso => Directory.Exists(percorso)
                    ? Directory.GetFiles(percorso).OrderBy(static nome => nome, StringComparer.OrdinalIgnoreCase)
                    : File.Exists(percorso) ? Enumerable.Repeat(percorso, 1) : [])
                    .Where(static f => !Path.GetFileName(f).StartsWith(Texts.Qs()) && !Path.GetFileName(f).Equals(Texts.QT(), StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (file.Length > 0) onFiles(file);
            };
            // Only children present now get drop handling, and a second call adds every handler
            // again.
            foreach (Control figlio in control.Controls) EnableFileDrop(figlio, onFiles);
        }

        public static bool IsSupportedFile(string path) => path.EndsWith(Texts.cp(), StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(Texts.EO(), StringComparison.OrdinalIgnoreCase);

        public static bool IsMainDocument(string path) => IsSupportedFile(path) && Path.GetFileName(path).Contains(Texts.Hz(), StringComparison.OrdinalIgnoreCase);
    }
}
