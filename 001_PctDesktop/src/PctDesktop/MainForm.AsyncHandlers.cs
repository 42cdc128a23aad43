using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using PctCore;
using PctCore.Dati;

namespace PctDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Must be async void to match the event handler signature. An exception after the await is
        /// raised on the UI synchronization context, not returned to whoever raised the event.
        /// </summary>
        private async void OnStartup(object sender, EventArgs e)
        {
            await EnsureConnectedAsync();
        }

        private async void OnCaseDetails(object sender, Fascicolo fascicolo)
        {
            await DepositAttoAsync(fascicolo);
        }

        private async void OnEventSelected(object sender, Evento evento)
        {
            Fascicolo fascicolo = caseList.SelectedCase();
            // With no case selected in the list, the event is dropped without feedback.
            if (fascicolo == null)
                return;

            await ProcessEvent(fascicolo, evento);
        }

        private async void OnCaseRemoved(object sender, Fascicolo fascicolo)
        {
            await ExpandFascicoloAsync(fascicolo);
        }

        private async void OnCaseExported(object sender, Fascicolo fascicolo)
        {
            await OpenFascicoloAsync(fascicolo);
        }

        private async void OnCasePrinted(object sender, Fascicolo fascicolo)
        {
            await SetVisibilityAsync(fascicolo);
        }

        private async void OnReport(object sender, EventArgs e)
        {
            await ChooseOfficeAsync();
        }

        private async void OnLoadComplete(object sender, EventArgs e)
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

        private async void OnHelpRequested(object sender, EventArgs e)
        {
            await DownloadCaseFilesAsync(null);
        }

        private async void OnTabsLoaded(object sender, EventArgs e)
        {
            // Loading at open is opt-in. When the setting is off, nothing is loaded.
            if (!CercaItaliaAllAvvio)
                return;

            await Task.Delay(500);

            //carico il catalogo degli uffici
            CatalogoUffici catalogo = await LoadCatalogoAsync();
            // A null catalogue leaves the offices as they are.
            if (catalogo != null)
                await LoadOffices(catalogo);
        }

        private async void OnSettings(object sender, EventArgs e)
        {
            await ExpandFascicoloAsync(null);
        }

        private async void OnSelectOffices(object sender, EventArgs e)
        {
            await SelectOfficesAsync();
        }
    }
}
