using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PctCore;

namespace PctDesktop;

public sealed partial class DocumentsForm
{
    /// <summary>
    /// Scarica il documento della riga. Senza cartella va nella cartella temporanea, per la sola visione,
    /// e non si registra; con la cartella si registra nell'archivio e la riga risulta «scaricato».
    /// Se il ministero non rende il file, la riga risulta «non disponibile» e il risultato è null.
    /// </summary>
    private async Task<string?> ResolveRowPathAsync(DataGridViewRow row, string? folder, CancellationToken ct)
    {
        string id = (string)row.Tag!;
        statusLabel.Text = "Download di " + RowName(row) + " …";
        try
        {
            if (folder is null)
                return (await consultazione.ScaricaAsync(fascicolo, id, false, TempPaths.CartellaTemporanea, ct, registra: false, nomeNoto: RowName(row))).Percorso;
            string percorso = (await consultazione.ScaricaAsync(fascicolo, id, false, folder, ct, registra: true, nomeNoto: RowName(row))).Percorso;
            MarkDownloaded(row, percorso);
            return percorso;
        }
        catch (ErrorePct)
        {
            row.Cells["Scaricato"].Value = "non disponibile";
            return null;
        }
    }
}
