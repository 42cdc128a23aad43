/*
 * Holds the part of the main window that connects or disconnects the court session and refreshes
 * deadlines for the configured offices. It also defines small context classes whose fields capture
 * state that their methods need when they are later used as callbacks, predicates, progress
 * reporters or event handlers. Most contexts keep a reference back to MainForm and act on its
 * session, settings, archive, status label and tabs. Methods that need a Consultazione get it
 * through LoadConsultazioneAsync, and they stop or fail when that returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.CalendarSync;
using Localization;
using PctCore;
using PctCore.Dati;

namespace PctDesktop;

public sealed partial class MainForm : Form {
    private async Task ToggleSessionAsync()
    {
        // A non-null cancellation source means an operation is already running, so the toggle is
        // ignored instead of changing the session under it.
        if (cancellation != null)
        {
            return;
        }
        if (session != null && session.Collegata)
        {
            DisconnectSession(Texts.pc());
            statusLabel.Text = Texts.pD();
            return;
        }
        // A session that exists but is no longer connected is dropped before a new one is loaded.
        if (session != null)
        {
            DisconnectSession(Texts.id());
        }
        if (await LoadConsultazioneAsync() != null)
        {
            // This reads session after a successful load to show the fiscal code in the status
            // text.
            statusLabel.Text = Texts.pd() + session.CodiceFiscale + Texts.pE();
        }
    }

    private async Task RefreshDeadlinesAsync()
    {
        var job = new DeadlineUpdateJob();
        job.Form = this;
        var catalogo = await LoadCatalogoAsync();
        if (catalogo == null)
        {
            return;
        }
        // OfType drops offices that the catalogue could not resolve, because it filters out nulls.
        job.Offices = settings.Uffici.Select(catalogo.Per).OfType<Ufficio>().ToList();
        // When no configured office resolves, the user is asked to pick offices and no deadline
        // update runs.
        if (job.Offices.Count == 0)
        {
            await SelectOfficesAsync();
            return;
        }
        await RunConsultazioneAsync(Texts.pe(), job.UpdateDeadlinesAsync);
        if (settings.SincronizzaAutomatico && CredentialStore.Collegato)
        {
            // SyncCasesAsync overwrites the status label, so the earlier text is kept and joined
            // in front of the sync result.
            var testoPrecedente = statusLabel.Text;
            await SyncCasesAsync(false);
            statusLabel.Text = testoPrecedente + Texts.U() + statusLabel.Text;
        }
    }

    private sealed partial class CaseMatcher
    {
        internal async Task<string> UpdateCaseAsync(Consultazione consultation, CancellationToken cancelToken)
        {
            var esito = await consultation.AggiornaFascicoloAsync(Case, cancelToken, true);
            // Predicate ??= caches the IsSameCase delegate on the matcher so it is built once. The
            // count is 0 when the archive has no matching case.
            var documenti = consultation.Archivio.Fascicoli().FirstOrDefault(Predicate ??= IsSameCase)?.Documenti.Count ?? 0;
            // Builds a one-line report of court, roll number, a news marker, the document count or
            // a no-documents text, and any warnings.
            return Case.CorteBreve + Texts.CaseSeparator() + Case.Rg + Texts.rX()
                + (esito.Novita.Count > 0 ? Texts.rx() : Texts.EmptyValue())
                + (documenti <= 0 ? Texts.ao() : $"{Texts.al()}{documenti}{Texts.rY()}")
                + (esito.Avvisi.Count > 0 ? Texts.U() + string.Join(Texts.CaseSeparator(), esito.Avvisi) : Texts.EmptyValue());
        }
    }

    private sealed class FilingContext
    {
        public MainForm Form;
        public Fascicolo Fascicolo;
        public Consultazione Consultation;
        public Ufficio Office;

        internal string ResolveFolder(IWin32Window owner)
        {
            return Form.ResolveCaseFolder(owner, Fascicolo, false);
        }

        internal Task<byte[]?> LoadCertificateAsync()
        {
            return Consultation.CertificatoUfficioAsync(Office);
        }
    }

    private sealed class FascicoloContext
    {
        public Fascicolo Fascicolo;
        /// <summary>
        /// Two cases are treated as the same when their Chiave values are equal.
        /// </summary>
        internal bool IsSameFascicolo(Fascicolo  f)
        {
            return f.Chiave == Fascicolo.Chiave;
        }
    }

    private sealed class NewFilingContext
    {
        public Consultazione Consultation;
        public Ufficio Office;
        public MainForm Form;

        public NewCaseFilingForm Component;

        public string Registro;

        internal Task<byte[]?> LoadCertificateAsync()
        {
            return Consultation.CertificatoUfficioAsync(Office);
        }

        /// <summary>
        /// Registers the parties entered in Component, using the office and registry captured in
        /// this context.
        /// </summary>
        internal void OnEnvelopeMade(object sender, EventArgs e)
        {
            Form.RegisterParties(Component, Office, Registro);
        }

        internal void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // The filing form is disposed when it closes.
            Component.Dispose();
        }
    }
    private sealed class ItalySearchContext
    {
        public HashSet<string> CodiciGl;

        public RicercaResult State;

        public List<Ufficio> Uffici;

        public MainForm Form;

        public Action<int, int, int> ProgressReporter;

        internal bool IsInGlSet(Ufficio u)
        {
            return CodiciGl.Contains(u.CodiceGL);
        }

        /// <summary>
        /// An office is still pending while its code is not in State.Fatti.
        /// </summary>
        internal bool IsPending(Ufficio u)
        {
            return !State.Fatti.Contains(u.Codice);
        }

        internal async Task<string> SearchAllItalyAsync(Consultazione consultation, CancellationToken token)
        {
            var filter = new OfficeCodeFilter();
            // The same set goes to the search and is later written back to State.Fatti, so any
            // codes added during the search become the new done list.
            filter.Codes = State.Fatti.ToHashSet();
            // ??= caches the progress delegate so the same instance is reused on later calls.
            var trovati = await consultation.CercaInTuttaItaliaAsync(Uffici, filter.Codes, ProgressReporter ??= ReportProgress, token);
            foreach (var (chiave, registri) in trovati)
            {
                // Results are merged by key, and a newer result replaces the registries stored for
                // that office.
                State.Trovati[chiave] = registri;
            }

            State.Fatti = filter.Codes.ToList();
            // The search counts as complete only when every office code is in the set. An empty
            // office list also counts as complete, because All returns true.
            var completata = Uffici.All(filter.ContainsCode);
            if (completata)
            {
                State.Completata = DateTime.Now.ToString(Texts.kC());
            }

            Form.archive.Scrivi(Texts.il(), State);
            foreach (var (ufficio, registri) in State.Trovati)
            {
                if (!Form.settings.Uffici.Contains(ufficio))
                {
                    Form.settings.Uffici.Add(ufficio);
                }

                // Union drops duplicates. For example, existing [A, B] merged with found [B, C]
                // gives [A, B, C].
                Form.settings.Registri[ufficio] = (Form.settings.Registri.TryGetValue(ufficio, out var esistenti) ? esistenti : new List<string>()).Union(registri).ToList();
            }

            Form.settings.Save(Form.archive);
            // Builds a completed header, or a partial one with a count such as 40 of 120 offices.
            var intestazione = completata
                ? Texts.rz()
                : $"{Texts.ry()}{filter.Codes.Count}{Texts.eJ()}{Uffici.Count}{Texts.rZ()}";
            return intestazione + $"{Texts.SA()}{State.Trovati.Count}{Texts.Sa()}{Form.settings.Uffici.Count}{Texts.ao()}";
        }

        internal void ReportProgress(int processed, int total, int found)
        {
            // found is added to the results already stored, so the total includes earlier runs.
            Form.statusLabel.Text = $"{Texts.pb()}{processed}{Texts.eJ()}{total}{Texts.pC()}{State.Trovati.Count + found}";
        }
    }

    private sealed class OfficeCodeFilter
    {
        public HashSet<string> Codes;

        internal bool ContainsCode(Ufficio  u)
        {
            return Codes.Contains(u.Codice);
        }
    }

    private sealed class ProcessLauncher
    {
        public Process Process;

        internal bool WaitForExit()
        {
            // Waits at most 20 seconds and returns false if the process has not exited by then.
            return Process.WaitForExit(20000);
        }
    }

    private sealed class NotificationContext
    {
        public Notifica Notifica;

        public MainForm Form;

        public bool UseChosenFolder;

        public Fascicolo Fascicolo;

        public NotificationForm Component;

        internal bool MatchesNotifica(Fascicolo  f)
        {
            return f.Chiave == Notifica.Fascicolo;
        }

        internal string ChooseFolder(IWin32Window owner)
        {
            // Without a chosen folder, the case folder is resolved as usual.
            if (!UseChosenFolder)
            {
                return Form.ResolveCaseFolder(owner, Fascicolo, false);
            }
            // A chosen folder that no longer exists gives null instead of a path.
            if (!Directory.Exists(Notifica.CartellaScelta))
            {
                return null;
            }
            return Notifica.CartellaScelta;
        }

        internal async Task<string> DownloadFileAsync(string documentId, bool original, string folder)
        {
            // A session that is no longer connected is dropped so that LoadConsultazioneAsync can
            // open a fresh one.
            if (Form.session != null && !Form.session.Collegata)
            {
                Form.DisconnectSession(Texts.id());
            }

            var consultazione = await Form.LoadConsultazioneAsync();
            if (consultazione == null)
            {
                // A download cannot continue without a session, so this throws, unlike
                // GetFileListAsync, which returns null.
                throw new InvalidOperationException(Texts.SB());
            }

            var esito = await consultazione.ScaricaAsync(Fascicolo, documentId, original, folder, CancellationToken.None, false, null);
            // Only the first element of the download result is returned.
            return esito.Item1;
        }

        internal async Task<Fascicolo?> GetFileListAsync()
        {
            var consultazione = await Form.LoadConsultazioneAsync();
            if (consultazione == null)
            {
                return null;
            }

            return await consultazione.ElencoFileAsync(Fascicolo, CancellationToken.None);
        }

        internal void SaveRubricaParti(RubricaParti  r)
        {
            r.Salva(Form.archive);
        }

        internal void OnFormClosedRefresh(object sender, FormClosedEventArgs e)
        {
            // After the notification window closes, the list is reloaded from the archive, the
            // notifications tab is selected and the form is disposed.
            Form.notificationsView.LoadNotifications(Form.archive.Notifiche(), Form.caseList.Fascicoli);
            Form.mainTabs.SelectedTab = Form.tabNotifications;
            Component.Dispose();
        }
    }

    private sealed class SigningContext
    {
        public MainForm Form;

        public SessionePct Session;

        public Func<string> InfoProvider;

        public Func<string> PathProvider;

        internal string AskPin()
        {
            // The PIN is stored in Form.captured, so the user is prompted only while that field is
            // null.
            return Form.captured ?? (Form.captured = KeyPinDialog.Prompt(Form, Session.Info));
        }
    }

    private sealed class NoticeFilter
    {
        public Notifica Notifica;

        internal bool MatchesId(Notifica  n)
        {
            // Notices are matched by Id alone.
            return n.Id == Notifica.Id;
        }
    }
}
