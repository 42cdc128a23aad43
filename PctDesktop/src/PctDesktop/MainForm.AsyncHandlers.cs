/*
 * Adapts WinForms event handlers, which must return void, to the form's asynchronous operations:
 * each handler awaits task-returning methods of the partial class, so work after each await
 * resumes on the UI thread. Some handlers pass the case carried by the event, some pass null, and
 * the two Shown handlers wait before starting.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using PctCore;
using PctCore.Dati;

namespace PctDesktop
{
    public sealed partial class MainForm : Form
    {
        private async void OnKeyClick(object sender, EventArgs e)
        {
            await ToggleSessionAsync();
        }

        private async void OnCaseOpened(object sender, Fascicolo fascicolo)
        {
            await UpdateOpenedFascicoloAsync(fascicolo);
        }

        private async void OnDocumentRequested(object sender, Evento evento)
        {
            // The event carries only the event entry, so the case comes from the list's current
            // selection; with nothing selected, no documents are shown.
            Fascicolo fascicolo = caseList.SelectedCase();
            if (fascicolo == null)
                return;

            await ShowDepositDocumentsAsync(fascicolo, evento);
        }

        private async void OnUpdateCaseRequested(object sender, Fascicolo fascicolo)
        {
            await UpdateFascicoloAsync(fascicolo);
        }

        private async void OnFilingRequested(object sender, Fascicolo fascicolo)
        {
            await OpenFilingAsync(fascicolo);
        }

        private async void OnVisibilityRequested(object sender, Fascicolo fascicolo)
        {
            await RequestVisibilityAsync(fascicolo);
        }

        private async void OnFilingClick(object sender, EventArgs e)
        {
            await ChooseOfficeAsync();
        }

        private async void OnShownCheckForUpdates(object sender, EventArgs e)
        {
            // The delay yields to the message loop, so the form stays responsive for 1.5 s before
            // the update check starts.
            await Task.Delay(1500);
            await CheckForUpdatesAsync();
        }

        private async void OnRefresh(object sender, EventArgs e)
        {
            await RefreshDeadlinesAsync();
        }

        private async void OnCaseDocumentsRequested(object sender, EventArgs e)
        {
            // Passes null instead of a case; DownloadCaseFilesAsync decides what null means.
            await DownloadCaseFilesAsync(null);
        }

        private async void OnShownSearchItaly(object sender, EventArgs e)
        {
            // The startup search runs only when this flag is set.
            if (!CercaItaliaAllAvvio)
                return;

            // Yields to the message loop for half a second before loading the catalog.
            await Task.Delay(500);

            //carico il catalogo degli uffici
            CatalogoUffici catalogo = await LoadCatalogoAsync();
            // The search is skipped when loading returns null.
            if (catalogo != null)
                await SearchAllItalyAsync(catalogo);
        }

        private async void OnUpdateCaseClick(object sender, EventArgs e)
        {
            // Passes null, unlike OnUpdateCaseRequested, which passes the event's case.
            await UpdateFascicoloAsync(null);
        }

        private async void OnSelectOffices(object sender, EventArgs e)
        {
            await SelectOfficesAsync();
        }
    }
}
