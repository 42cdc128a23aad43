/*
 * Case consultation actions for the main form: expanding or refreshing a case, opening the
 * notification window for a notice, loading the office catalog, searching all offices, looking up
 * subjects and syncing the calendar. Long consultation work goes through RunConsultazioneAsync,
 * which gets a status text and a method of a small helper object that carries the case or search
 * state. LoadConsultazioneAsync builds the shared consultazione field once, from the connected
 * session, the archive and a catalog. LoadCatalogoAsync serves that catalog from a cache file or
 * downloads it. The methods share the session, settings, archive, pendingKeys and status label.
 */
#pragma warning disable CS1591
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.CalendarSync;
using Localization;
using PctCore;
using PctCore.Dati;

namespace PctDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Uses the given case, or the current selection when none is passed; with neither, only
        /// the status label changes and no consultation runs.
        /// </summary>
        private async Task UpdateFascicoloAsync(Fascicolo fascicolo = null)
        {
            var matcher = new CaseMatcher();
            matcher.Case = fascicolo ?? GetCurrentCase();
            if (matcher.Case == null)
            {
                statusLabel.Text = Texts.NoCaseSelected();
                return;
            }
            await RunConsultazioneAsync(
                $"{Texts.ExpandingCasePrefix()}{matcher.Case.CorteBreve}{Texts.CaseSeparator()}{matcher.Case.Rg}{Texts.TaskSuffix()}",
                matcher.UpdateCaseAsync);
        }

        private async Task UpdateOpenedFascicoloAsync(Fascicolo fascicolo = null)
        {
            var job = new CaseUpdateJob();
            job.Case = fascicolo;
            // Returns silently when there is no consultation yet, a cancellation source is already
            // set, or the case has no pending events. It also returns when pendingKeys reports the
            // key already present. Add comes last, so a key is recorded only after the other
            // checks pass.
            if (consultazione == null || cancellation != null || !HasPendingEvents(job.Case) || !pendingKeys.Add(job.Case.Chiave))
            {
                return;
            }
            await RunConsultazioneAsync(
                $"{Texts.UpdatingCasePrefix()}{job.Case.CorteBreve}{Texts.CaseSeparator()}{job.Case.Rg}{Texts.TaskSuffix()}",
                job.UpdateCaseAsync);
        }

        private async void DispatchNotice(Notifica notifica)
        {
            var context = new NotificationContext();
            context.Notifica = notifica;
            context.Form = this;
            // An empty case reference on the notice means there is no matching case. A placeholder
            // case is built from the notice's office with empty register, number and year, and the
            // user picks the folder.
            context.UseChosenFolder = context.Notifica.Fascicolo.Length == 0;
            Fascicolo fascicolo;
            if (!context.UseChosenFolder)
            {
                // Takes the first listed case that matches the notice; null leads to the not-found
                // message below.
                fascicolo = caseList.Fascicoli.FirstOrDefault(context.MatchesNotifica);
            }
            else
            {
                fascicolo = new Fascicolo();
                fascicolo.Corte = context.Notifica.Ufficio;
                fascicolo.Registro = Texts.EmptyValue();
                fascicolo.Numero = Texts.EmptyValue();
                fascicolo.Anno = Texts.EmptyValue();
            }
            context.Fascicolo = fascicolo;
            if (context.Fascicolo == null)
            {
                MessageBox.Show(this, Texts.CaseNotFound(), Text);
                return;
            }
            // Runs before the notification form is built, so that form opens only after the check
            // completes.
            await VerifyNotificanteAsync();
            context.Component = new NotificationForm(
                context.Notifica,
                context.Fascicolo,
                settings,
                SaveSettings,
                session?.CodiceFiscale,
                LookupSubject,
                context.ChooseFolder,
                SaveNotice,
                context.DownloadFileAsync,
                context.GetFileListAsync,
                SignDocumentsCades,
                SignDocumentsPades,
                RubricaParti.Carica(archive),
                context.SaveRubricaParti);
            // Closing the notification form triggers a refresh through the context.
            context.Component.FormClosed += context.OnFormClosedRefresh;
            context.Component.Show(this);
        }

        private async Task<CatalogoUffici> LoadCatalogoAsync()
        {
            CatalogoUffici cached = TryGetCatalogo();
            // The cache counts as fresh when its file was written within RetentionPeriod. If that
            // were 24 hours and the file was written 3 hours ago, the cached catalog returns with
            // no connection. These early returns happen before the try, so the cursor is never
            // changed on them.
            if (cached != null && DateTime.Now - File.GetLastWriteTime(FileCatalogo) < RetentionPeriod)
            {
                return cached;
            }
            // Without a session, a stale cached catalog is returned, or null if none exists.
            if (!ConnectSession())
            {
                return cached;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                statusLabel.Text = Texts.DownloadingCatalog();
                string xml = await session.Cliente.CatalogoUfficiXmlAsync(CancellationToken.None);
                CatalogoUffici catalogo = CatalogoUffici.DaXml(xml);
                // An empty catalog is raised as an error, so it never overwrites the cache file
                // and the catch falls back to the cached copy.
                if (catalogo.Uffici.Count == 0)
                {
                    throw new ErrorePct(Texts.EmptyCatalog(), null, null);
                }
                // The file is written only after a non-empty parse, and its folder is created
                // first.
                Directory.CreateDirectory(archive.Cartella);
                File.WriteAllText(FileCatalogo, xml);
                statusLabel.Text = $"{Texts.CatalogLoadedPrefix()}{catalogo.Uffici.Count}{Texts.CatalogLoadedSuffix()}";
                // The fresh catalog is also kept in cachedOffices.
                return cachedOffices = catalogo;
            }
            catch (Exception ex)
            {
                // When a cache exists, a failed download only updates the status label. Without
                // one, a warning is shown and null is returned, which makes LoadConsultazioneAsync
                // give up.
                if (cached != null)
                {
                    statusLabel.Text = Texts.CatalogUpdateFailedPrefix() + ex.Message;
                    return cached;
                }
                MessageBox.Show(this, Texts.CatalogLoadFailedPrefix() + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private async Task SearchAllItalyAsync(CatalogoUffici catalogo)
        {
            var context = new ItalySearchContext();
            context.Form = this;
            // Resumes the saved search state. If the previous search had finished, it starts over
            // but keeps Trovati.
            context.State = archive.Leggi<RicercaResult>(Texts.SearchStateKey(), new RicercaResult());
            if (context.State.Completata != null)
            {
                context.State = new RicercaResult { Trovati = context.State.Trovati };
            }
            // GL codes of the offices chosen in settings; OfType drops the entries the catalog
            // could not resolve.
            context.CodiciGl = settings.Uffici
                .Select(catalogo.Per)
                .OfType<Ufficio>()
                .Select(CachedDelegates.Instance.GetGlCode)
                .ToHashSet();
            // Offices with registers, those in the user's GL set first, then ordered by GL code
            // and name.
            context.Uffici = catalogo.Uffici
                .Where(CachedDelegates.Instance.HasRegistri)
                .OrderByDescending(context.IsInGlSet)
                .ThenBy(CachedDelegates.Instance.GetGlCode)
                .ThenBy(CachedDelegates.Instance.GetOfficeName)
                .ToList();
            // Counts of offices still pending and their registers, used in the confirmation
            // message.
            int pending = context.Uffici.Count(context.IsPending);
            int registri = context.Uffici.Where(context.IsPending).Sum(CachedDelegates.Instance.CountRegistri);
            string message = $"{Texts.SearchConfirmPrefix()}{pending}{Texts.SearchConfirmMiddle()}{registri}{Texts.SearchConfirmSuffix()}";
            if (MessageBox.Show(this, message + Texts.SearchConfirmQuestion(), Texts.SearchTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            await RunConsultazioneAsync(Texts.SearchAllItaly(), context.SearchAllItalyAsync);
            // The search adds offices and its summary: the offices tab shows them even while open.
            calendarPanel.LoadSettings();
        }

        private async Task<SoggettoReginde> LookupSubject(string codice)
        {
            // A session whose key is no longer connected is dropped before the consultation is
            // loaded.
            if (session != null && !session.Collegata)
            {
                DisconnectSession(Texts.KeyDisconnected());
            }
            if (await LoadConsultazioneAsync() == null)
            {
                return null;
            }
            try
            {
                // A value containing '@' is looked up as an address; anything else is looked up as
                // a code.
                if (codice.Contains('@'))
                {
                    return await session.Cliente.RegindePerIndirizzoAsync(codice, CancellationToken.None);
                }
                return await session.Cliente.RegindePerCodiceAsync(codice, CancellationToken.None);
            }
            catch (ChiavettaScollegata)
            {
                DisconnectSession(Texts.KeyDisconnected());
                throw;
            }
        }

        /// <summary>
        /// Restituisce la consultazione esistente o ne crea una se tutte le condizioni
        /// sono soddisfatte; altrimenti restituisce null.
        /// </summary>
        private async Task<Consultazione> LoadConsultazioneAsync()
        {
            if (consultazione != null)
            {
                return consultazione;
            }
            if (!ConnectSession())
            {
                return null;
            }
            CatalogoUffici catalogo = await LoadCatalogoAsync();
            if (catalogo == null)
            {
                return null;
            }
            // The assignment caches the consultation, so later calls return it at the first check.
            return consultazione = new Consultazione(session, archive, catalogo);
        }

        private async Task SyncCalendarAsync()
        {
            // Without stored credentials, the user only gets an informational message.
            if (!CredentialStore.CredenzialiPresenti)
            {
                MessageBox.Show(this, Texts.CredentialsMissing(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                statusLabel.Text = Texts.SyncingCalendar();
                // Connects first, then reloads the panel so it reflects the connected account.
                await credentialStore.CollegaAsync(CancellationToken.None);
                calendarPanel.LoadSettings();
                // With no calendar chosen, SelectCalendarAsync gets a chance to proceed. The sync is skipped
                // only if it returns false.
                bool skip = !settings.CalendarioScelto;
                if (skip)
                {
                    skip = !await SelectCalendarAsync();
                }
                if (skip)
                {
                    statusLabel.Text = Texts.CalendarSyncSkipped();
                    return;
                }
                // Cases are synced to the calendar only if the user answers Yes.
                if (MessageBox.Show(this, Texts.CalendarUpdateQuestion(), Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    await SyncCasesAsync(true);
                }
                else
                {
                    statusLabel.Text = Texts.CalendarSyncSkipped();
                }
            }
            catch (Exception ex)
            {
                statusLabel.Text = Texts.CalendarSyncFailed();
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
