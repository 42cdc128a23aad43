/*
 * Builds the main window of the desktop program: a header with command buttons, tabs for cases,
 * deadlines, optional notifications and calendar settings, a command strip under the header that
 * shows the controls of the selected tab, and a status bar. The constructor loads the archive and
 * its settings, builds every control, and wires the panels' request events to handlers of this
 * form. Three handlers are attached to Shown, so their work waits until the window first appears.
 * One session is opened on demand by ConnectSession and dropped by DisconnectSession, and both
 * keep the session label and the key and refresh buttons in step with it. RefreshFascicoli reloads
 * the panels from the local archive, and the deadline dialog, calendar export and search summary
 * all read the case list that it fills.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Localization;
using PctCore;
using PctCore.Dati;
using PttStile;

#nullable disable

namespace PctDesktop
{
    /// <summary>
    /// La finestra principale: schede per fascicoli, scadenze, notifiche e calendario,
    /// con la barra dei comandi in alto. Una sola sessione con la chiavetta, condivisa da tutti.
    /// </summary>
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Built from the constructor argument. Its Cartella is the root for the office catalogue,
        /// the credential folder, the deadline service and, one level up, the session log folder.
        /// </summary>
        private readonly Archivio archive;
        private readonly PctSettings settings;
        /// <summary>
        /// Filled only by a successful TryGetCatalogo read. It stays null after a missing or
        /// unreadable file, so the next call tries the file again.
        /// </summary>
        private CatalogoUffici cachedOffices;
        /// <summary>
        /// Null means no session is open. ConnectSession returns true at once when this is set, so
        /// every caller shares one session until DisconnectSession clears it.
        /// </summary>
        private SessionePct session;
        private Consultazione consultazione;
        /// <summary>
        /// Once set, ConnectSession refuses at once with a warning and does not try to open the key
        /// again.
        /// </summary>
        private bool sessionBlocked;
        private CancellationTokenSource cancellation;
        private readonly CaseDeskControl caseList = new();
        private readonly DeadlinePanel deadlinesView = new();
        private readonly App.CalendarSync.CalendarSyncPanel calendarPanel;
        private readonly App.CalendarSync.NotificationListControl notificationsView = new();
        private readonly App.CalendarSync.CredentialStore credentialStore = new();
        private bool syncRunning;
        private readonly TabControl mainTabs = new()
        {
            Dock = DockStyle.Fill
        };
        private readonly ToolbarPanel sideToolbar = new();
        private readonly TabPage casesTab, tabDeadlines, tabNotifications, tabOffices;
        private readonly ToolStripStatusLabel statusLabel = new()
        {
            Spring = true, TextAlign = ContentAlignment.MiddleLeft
        };
        private readonly ProgressBarHost progressBar = new()
        {
            Visible = false, Width = 220, Style = ProgressBarStyle.Marquee
        };
        private readonly ToolStripStatusLabel sessionStatusLabel = new()
        {
            Text = Texts.Iu(),
            ForeColor = Theme.Alert,
            Margin = new Padding(12, 0, 16, 0),
            ImageScaling = ToolStripItemImageScaling.None
        };
        private readonly ToolStripStatusLabel countLabel = new()
        {
            Font = Theme.Regular(9.5f)
        };
        /// <summary>
        /// Each button is assigned exactly once, in the constructor, which is why the fields can be
        /// readonly.
        /// </summary>
        private readonly GlyphButton partiesButton, keyButton, refreshButton, documentButton, officesButton, folderButton, filingButton, licenseButton, stopButton;
        private readonly bool searchItalyOnStartup;
        private readonly App.CalendarSync.License license;
        private readonly App.CalendarSync.LicenseManager subscription;
        private readonly Panel commandPanel = new()
        {
            Dock = DockStyle.Top, BackColor = Theme.PageBackground
        };
        private readonly HashSet<string> pendingKeys = new();
        /// <summary>
        /// DisconnectSession clears this, so a value from one key is not reused with the next.
        /// </summary>
        private string fiscalCodeCache;
        private bool capturing;
        private string captured;

        /// <summary>
        /// Hidden keeps the designer from writing the value into generated code. Init-only setters
        /// run after the constructor body, so this value, and Licenza and Abbonamento below, cannot
        /// be read during construction. They are only usable from later handlers, such as
        /// ConnectSession.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool CercaItaliaAllAvvio
        {
            get => searchItalyOnStartup;
            init => searchItalyOnStartup = value;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public App.CalendarSync.License Licenza
        {
            get => license;
            init => license = value;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public App.CalendarSync.LicenseManager Abbonamento
        {
            get => subscription;
            init => subscription = value;
        }

        /// <summary>
        /// The folder argument goes straight to Archivio, and null is passed through unchanged.
        /// Settings are loaded from that archive before any panel that needs them is built.
        /// </summary>
        public MainForm(string cartellaArchivio = null)
        {
            archive = new Archivio(cartellaArchivio);
            settings = PctSettings.Load(archive);
            // Cartella is static, so this one assignment sets the folder for every CredentialStore
            // in the process, placed under the archive folder.
            App.CalendarSync.CredentialStore.Cartella = Path.Combine(archive.Cartella, Texts.IV());
            // The panel gets callbacks into this form rather than copies of data, so cases, office
            // descriptions and the summary are read at the moment the panel asks for them.
            calendarPanel = new App.CalendarSync.CalendarSyncPanel(settings, SaveSettings, GetCases, DescribeOffices, BuildSummaryText);
            this.Text = Texts.Iv(); Theme.Apply(this);
            // A failure to load the icon is ignored, so the window still opens with the default
            // icon.
            try { this.Icon = AppIcons.Product(); } catch { }
            // This size only matters when the window is restored, because the state below starts
            // it maximised.
            this.Size = new Size(1440, 900);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;

            // The header form holds the button panel. It is added to Controls near the end, so it
            // docks above the command strip.
            var testata = new SummaryForm { Text = Texts.IW() };
            keyButton = CreateToolButton(Texts.DI(), Glifo.Chiave, this.OnKeyClick);
            refreshButton = CreateToolButton(Texts.Iw(), Glifo.Aggiorna, this.OnRefresh);
            documentButton = CreateToolButton(Texts.IX(), Glifo.Documento, this.OnUpdateCaseClick);
            officesButton = CreateToolButton(Texts.Ix(), Glifo.Corte, this.OnSelectOffices);
            folderButton = CreateToolButton(Texts.IY(), Glifo.Cartella, this.OnOpenFolderClick);
            filingButton = CreateToolButton(Texts.Iy(), Glifo.Salva, this.OnFilingClick);
            // Filing needs the Deposito flag. The parties button is shown when either Deposito or
            // Notifiche is on.
            filingButton.Visible = AppFlags.Deposito;
            partiesButton = CreateToolButton(Texts.IZ(), Glifo.Chiave, this.OnEditParties);
            partiesButton.Visible = AppFlags.Deposito || AppFlags.Notifiche;
            licenseButton = CreateToolButton(Texts.Iz(), Glifo.Licenza, this.OnSubscription);
            // The stop button starts hidden and is styled as a dangerous action.
            stopButton = CreateToolButton(Texts.iA(), Glifo.Stop, this.OnCancel);
            stopButton.Danger = true;
            stopButton.Visible = false;
            refreshButton.Primary = true;
            testata.ButtonPanel.Controls.AddRange(new Control[] { keyButton, refreshButton, documentButton, officesButton, folderButton, filingButton, partiesButton, licenseButton, stopButton });

            casesTab = CreateTabPage(Texts.ia(), caseList);
            tabDeadlines = CreateTabPage(Texts.iB(), deadlinesView);
            tabNotifications = CreateTabPage(Texts.GT(), notificationsView);
            tabOffices = CreateTabPage(Texts.ib(), calendarPanel);
            // The notifications tab exists only with the Notifiche flag. Without it, the
            // notifications view is built and wired but never shown in a tab.
            mainTabs.TabPages.AddRange(AppFlags.Notifiche
                ? new TabPage[] { casesTab, tabDeadlines, tabNotifications, tabOffices }
                : new TabPage[] { casesTab, tabDeadlines, tabOffices });
            // The glyph array must match the tab pages in count and order: four glyphs with
            // Notifiche, three without.
            sideToolbar.Bind(mainTabs, AppFlags.Notifiche ? new[] { Glifo.Cartella, Glifo.Calendario, Glifo.Documento, Glifo.Impostazioni } : new[] { Glifo.Cartella, Glifo.Calendario, Glifo.Impostazioni });

            // Each panel raises requests, and this form's handlers act on them, so the panels
            // never touch the archive or the session themselves.
            notificationsView.NuovaRichiesta += OnNewNotificationRequested;
            notificationsView.ApriRichiesta += OnOpenNotificationRequested;
            notificationsView.NuovaSenzaFascicoloRichiesta += OnNewNotificationWithoutCaseRequested;
            notificationsView.AnagraficaRichiesta += this.OnEditParties;
            caseList.NotificaRichiesta += OnNotificationRequested;
            calendarPanel.UfficiRichiesti += OnOfficesRequested;
            calendarPanel.CollegaGoogleRichiesto += this.OnConnectCalendarRequested;
            calendarPanel.SincronizzaRichiesto += OnSyncRequested;
            calendarPanel.EsportaIcsRichiesto += OnExportRequested;
            calendarPanel.ScegliCalendarioRichiesto += this.OnChooseCalendarRequested;
            deadlinesView.SincronizzaRichiesto += OnSyncRequested;
            deadlinesView.EsportaRichiesto += OnExportRequested;
            deadlinesView.ScadenzeRichieste += OnDeadlinesRequested;
            deadlinesView.ScadenzeCambiate += OnDeadlinesChanged;
            caseList.EsportaRichiesto += OnExportRequested;
            caseList.CartellaRichiesta += OnCaseFolderRequested;
            mainTabs.SelectedIndexChanged += OnTabChanged;
            caseList.ConteggioCambiato += OnCountChanged;
            caseList.FascicoloAperto += OnCaseOpened;
            caseList.DocumentoRichiesto += OnDocumentRequested;
            caseList.AggiornaFascicoloRichiesto += OnUpdateCaseRequested;
            caseList.DepositoAttoRichiesto += OnFilingRequested;
            caseList.VisibilitaRichiesta += OnVisibilityRequested;
            caseList.ScadenzeRichieste += OnDeadlinesRequested;
            caseList.ScadenzeDaEvento += OnEventDeadlinesRequested;
            caseList.DocumentiFascicoloRichiesti += OnCaseDocumentsRequested;
            deadlinesView.FascicoloRichiesto += OnCaseRequested;

            var barraStato = new StatusStrip();
            StatusStripStyler.Apply(barraStato);
            sessionStatusLabel.Image = IconFactory.Create(Glifo.Segnale, 18, Theme.Alert);
            barraStato.Items.Add(statusLabel);
            barraStato.Items.Add(progressBar);
            barraStato.Items.Add(sessionStatusLabel);
            barraStato.Items.Add(countLabel);

            // Docking is laid out from the last added control back to the first. The status strip,
            // summary form, command panel and side toolbar therefore claim their edges first, and
            // the Fill tabs, added first, get only the space that is left. Changing the order of
            // these Add calls changes the layout.
            Controls.Add(mainTabs);
            Controls.Add(sideToolbar);
            // The case toolbar fills the command strip on one row, because wrapping is off and it
            // does not grow to fit its content.
            caseList.ToolbarPanel.Dock = DockStyle.Fill;
            caseList.ToolbarPanel.AutoSize = false;
            caseList.ToolbarPanel.WrapContents = false;
            // All three command panels share commandPanel, and UpdateTabVisibility decides which
            // one is visible.
            commandPanel.Controls.AddRange(new Control[] { caseList.ToolbarPanel, deadlinesView.FilterPanel, notificationsView.ActionPanel });
            Controls.Add(commandPanel);
            Controls.Add(testata);
            Controls.Add(barraStato);
            // Shown handlers run in the order they were attached, so the search-at-startup step
            // runs before the update check and the archive load.
            this.Shown += OnShownSearchItaly;
            this.Shown += OnShownCheckForUpdates;
            this.Shown += OnShownLoadArchive;
            this.FormClosed += this.OnFormClosed;
        }

        // Il pannello sotto le schede mostra i comandi della scheda selezionata.
        private void UpdateTabVisibility()
        {
            // The height is scaled to the form's DPI from a base of 60.
            commandPanel.Height = Theme.Scale(this, 60);
            // All three command panels share commandPanel and at most one is shown. The offices tab
            // shows none of them.
            caseList.ToolbarPanel.Visible = ReferenceEquals(mainTabs.SelectedTab, casesTab);
            deadlinesView.FilterPanel.Visible = ReferenceEquals(mainTabs.SelectedTab, tabDeadlines);
            notificationsView.ActionPanel.Visible = ReferenceEquals(mainTabs.SelectedTab, tabNotifications);
        }

        /// <summary>
        /// The page gets the theme background and padding around the single content control.
        /// </summary>
        private static TabPage CreateTabPage(string titolo, Control contenuto)
        {
            var tab = new TabPage(titolo) { BackColor = Theme.PageBackground, Padding = new Padding(10, 8, 10, 6) };
            tab.Controls.Add(contenuto); return tab;
        }

        /// <summary>
        /// Wires the click handler at creation, so each button is ready once it is added to the
        /// header.
        /// </summary>
        private static GlyphButton CreateToolButton(string testo, Glifo glifo, EventHandler handler)
        {
            var bottone = new GlyphButton(testo, glifo); bottone.Click += handler; return bottone;
        }

        // I pannelli si ricaricano dall'archivio locale.
        private void RefreshFascicoli()
        {
            // The case list loads first because every later line reads caseList.Fascicoli.
            // Hearings are synced for that list under the current lawyer name before the deadline
            // and notification views are filled from it.
            caseList.LoadArchive(archive);
            App.CalendarSync.CaseAgenda.SyncHearings(caseList.Fascicoli, archive.Cartella, NomeAvvocato);
            deadlinesView.LoadCases(caseList.Fascicoli);
            notificationsView.LoadNotifications(archive.Notifiche(), caseList.Fascicoli);
        }

        private string FileCatalogo => Path.Combine(archive.Cartella, Texts.iC());

        /// <summary>
        /// Returns null when the file is missing or reading it throws. Only a successful read is
        /// cached.
        /// </summary>
        private CatalogoUffici TryGetCatalogo()
        {
            if (cachedOffices != null) return cachedOffices;
            if (!File.Exists(FileCatalogo)) return null;
            try { return cachedOffices = CatalogoUffici.DaFile(FileCatalogo); }
            catch { return null; }
        }

        // L'unico punto per aprire la sessione: la condividono tutti i caricamenti.
        private bool ConnectSession()
        {
            if (session != null) return true;
            // The blocked flag is checked only when no session is open, so an existing session is
            // still returned.
            if (sessionBlocked)
            {
                MessageBox.Show(this, Texts.ic(),
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            try
            {
                // The wait cursor is restored in finally, whatever path the method takes.
                Cursor = Cursors.WaitCursor;
                var configurazione = new ConfigurazionePct
                {
                    CartellaLog = Path.Combine(Path.GetDirectoryName(archive.Cartella), Texts.iD()),
                    ModelloUrl = settings.ModelloUrl,
                    ModelloUrlServizi = settings.ModelloUrlServizi,
                    UrlCertificatoUfficio = settings.UrlCertificatoUfficio,
                };
                // PromptKey is passed as a callback for the session to use while opening.
                session = SessionePct.Apri(PromptKey, configurazione, null, null);

                // Confronto con la licenza inserita: se la chiavetta è di un altro titolare,
                // la sessione si chiude con un avviso.
                var fiscaleLicenza = Licenza?.Dati?.CodiceFiscale;
                if (!string.IsNullOrEmpty(fiscaleLicenza)
                    && !string.Equals(fiscaleLicenza, session.CodiceFiscale, StringComparison.OrdinalIgnoreCase))
                {
                    // The code is read before DisconnectSession nulls session, so the warning can
                    // still show it.
                    var aperta = session.CodiceFiscale;
                    DisconnectSession(Texts.id());
                    MessageBox.Show(this,
                        Texts.iE() + aperta + Texts.ie() + fiscaleLicenza + Texts.ao() + Environment.NewLine + Environment.NewLine
                        + Texts.iF(),
                        this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                sessionStatusLabel.Text = Texts.@if() + session.CodiceFiscale + Texts.T();
                sessionStatusLabel.ForeColor = Theme.Success;
                sessionStatusLabel.Image = IconFactory.Create(Glifo.Segnale, 18, Theme.Success);
                UpdateConnectionButtons();
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception e)
            {
                // An error message that starts with the text from Texts sets the blocked flag, so
                // every later ConnectSession call fails at once. Any other error can be retried.
                if (e.Message.StartsWith(Texts.iG()))
                    sessionBlocked = true;
                MessageBox.Show(this, e.Message, this.Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// State is cleared before the session is disposed, and a failing Dispose is ignored. The
        /// session is still set to null and the label is still updated, so the form always ends up
        /// disconnected.
        /// </summary>
        private void DisconnectSession(string motivo = "chiavetta tolta")
        {
            consultazione = null;
            fiscalCodeCache = null;
            try { session?.Dispose(); } catch { }
            session = null;
            sessionStatusLabel.Text = Texts.ig() + motivo + Texts.T();
            sessionStatusLabel.ForeColor = Theme.Alert;
            sessionStatusLabel.Image = IconFactory.Create(Glifo.Segnale, 18, Theme.Alert);
            UpdateConnectionButtons();
        }

        // Il bottone chiavetta segue lo stato reale della sessione.
        private void UpdateConnectionButtons()
        {
            // The key button starts a connection when disconnected and changes its text and glyph
            // when connected. The primary highlight moves to refresh once a session is open.
            bool dentro = session != null;
            keyButton.Text = dentro ? Texts.iH() : Texts.DI();
            keyButton.Glyph = dentro ? Glifo.Aggiorna : Glifo.Chiave;
            keyButton.Primary = !dentro;
            refreshButton.Primary = dentro;
            keyButton.Invalidate(); refreshButton.Invalidate();
        }

        // Il nome digitato nelle impostazioni, altrimenti quello dell'utente di Windows.
        private string NomeAvvocato =>
            string.IsNullOrWhiteSpace(settings.AvvocatoNome) ? Environment.UserName : settings.AvvocatoNome;

        // Apre le scadenze del fascicolo, dopo aver allineato le udienze.
        private void OpenScadenzaDialog(Fascicolo fascicolo, Evento evento = null)
        {
            // The builder carries this form and the case, and its BuildAgendaBody and Refresh are
            // passed to the dialog as callbacks.
            AgendaEntryBuilder agenda = new AgendaEntryBuilder();
            agenda.Form = this; agenda.Case = fascicolo;

            try
            {
                var servizio = App.CalendarSync.CaseAgenda.GetOrCreateService(archive.Cartella, NomeAvvocato);
                var dati = App.CalendarSync.CaseAgenda.BuildDatiFascicolo(agenda.Case);
                // Hearings for this one case are aligned to today's date before the dialog opens,
                // so the dialog starts from current data.
                servizio.AllineaUdienze(
                    [dati], DateOnly.FromDateTime(DateTime.Today),
                    Texts.ih());
                // A historical event is passed only when the event has a day; a null Tipo is
                // replaced with the text from Texts.EmptyValue(). Without an event, or with one
                // that has no day, the dialog gets null.
                using var f = new DeadlineForm(servizio, dati, agenda.BuildAgendaBody, agenda.Refresh,
                    evento?.Giorno is { } g
                        ? new StudioDesk.Scadenze.EventoStorico(DateOnly.FromDateTime(g),
                            evento.Descrizione, evento.Tipo ?? Texts.EmptyValue())
                        : null);
                f.ShowDialog(this);
                deadlinesView.LoadCases(caseList.Fascicoli);     // il dialogo può aver cambiato udienze e scadenze
            }
            catch (Exception e)
            {
                // Any failure while aligning or in the dialog is shown as a message, and the form
                // keeps running.
                MessageBox.Show(this, Texts.iI() + Environment.NewLine + e.Message, this.Text);
            }
        }

        // Esporta le voci dei fascicoli in un file scelto dall'utente.
        private void ExportFascicoliFile()
        {
            // Zero entries ends the method before the save dialog opens, so no empty file is
            // written.
            var (ics, voci) = App.CalendarSync.CalendarExport.BuildIcsCalendar(caseList.Fascicoli, settings);
            if (voci == 0)
            {
                MessageBox.Show(this, Texts.ii(), this.Text);
                return;
            }
            var dialogo = new SaveFileDialog
            {
                Filter = Texts.iJ(),
                FileName = $"{Texts.ij()}{DateTime.Today.ToString(Texts.GS())}{Texts.iK()}",
            };
            try
            {
                if (dialogo.ShowDialog(this) != DialogResult.OK) return;
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(dialogo.FileName, ics, new System.Text.UTF8Encoding(false));
                // The status bar reports the entry count and the chosen path, only after the write
                // succeeds.
                statusLabel.Text = $"{Texts.ik()}{voci}{Texts.iL()}{dialogo.FileName}{Texts.ao()}";
            }
            finally { dialogo?.Dispose(); }
        }

        // Vero se il profilo o qualche evento del fascicolo è ancora da leggere.
        private static bool HasPendingEvents(Fascicolo fascicolo) =>
            fascicolo.ProfiloDaLeggere || fascicolo.Eventi.Any(e => e.ContenutoDaLeggere);

        // Il resoconto dell'ultimo giro, da rileggere al volo.
        private string BuildSummaryText()
        {
            // A new empty RicercaResult is the fallback, so the checks below always have a result
            // to work on.
            var esito = archive.Leggi<RicercaResult>(Texts.il(), new RicercaResult());
            if (esito.Fatti.Count == 0) return Texts.iM();
            // One match uses a fixed singular text, and any other count is prefixed as a number;
            // three matches become "3" followed by the text from Texts.
            var trovati = esito.Trovati.Count == 1
                ? Texts.iN()
                : $"{esito.Trovati.Count}{Texts.im()}";
            // When Completata does not parse as a date, a shorter summary is returned without the
            // date and time. TryParse here follows the current culture.
            if (!DateTime.TryParse(esito.Completata, out var quando))
                return $"{Texts.@in()}{esito.Fatti.Count}{Texts.iO()}{trovati}{Texts.io()}";
            return $"{Texts.iP()}{quando.ToString(Texts.Y())}{Texts.ip()}{quando.ToString(Texts.IF())}{Texts.N()}{esito.Fatti.Count}{Texts.iQ()}{trovati}{Texts.iq()}";
        }
    }
}
