using System.Windows.Forms;

namespace PctDesktop;

/// <summary>
/// Le due proprietà di <c>FolderBrowserDialog</c> che net48 non ha: la cartella di partenza
/// diventa <c>SelectedPath</c>; il titolo dalla descrizione non ha equivalente e si ignora
/// (la descrizione resta visibile nella finestra).
/// </summary>
public static class FolderBrowserDialogShim
{
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }

        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }
}
