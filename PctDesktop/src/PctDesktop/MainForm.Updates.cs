/*
 * Async workflows of the main window: keeping the lawyer's profile in settings aligned with a
 * register lookup for the connected key, checking for and installing program updates, opening the
 * filing dialog and recording what it used, downloading case documents, showing the documents of a
 * deposit, and refreshing deadlines. They share the form's settings, archive, session,
 * consultation and status label. Settings changes are persisted through Save on the archive.
 * OpenFilingAsync runs VerifyNotificanteAsync before loading the consultation, so the PEC it
 * passes to the filing dialog reflects any register update made by that call.
 */
using App.CalendarSync;
using Localization;
using PctCore;
using PctCore.Dati;
using PctCore.Deposito;
using PctCore.Notifiche;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace PctDesktop {

    public sealed partial class MainForm : Form {

        /// <summary>
        /// Allinea i dati del Notificante con l'anagrafica del REGINDE per il codice fiscale della
        /// chiavetta collegata. Se i dati sono già verificati e non c'è una sessione, non fa nulla;
        /// lo stesso se il codice fiscale è già stato allineato.
        /// </summary>
        private async Task VerifyNotificanteAsync() {
            // An unplugged key ends the session first, so a complete profile then returns early
            // without querying the register.
            if (this.session != null && !this.session.Collegata) { this.DisconnectSession(Texts.KeyDisconnected()); }
            // Il Notificante è già verificato se ha codice fiscale, PEC e CAP dello studio.
            bool verificato = this.settings.NotificanteVerificato.Length > 0
                && this.settings.AvvocatoCodiceFiscale.Length == 16
                && this.settings.AvvocatoPec.Contains('@')
                && this.settings.StudioCap.Length > 0;
            // With no session and a complete profile, the method returns before loading the
            // consultation, so nothing is queried or saved.
            if (this.session == null && verificato) { return; }
            // A null consultation ends the method without saving settings.
            if (await this.LoadConsultazioneAsync() == null) { return; }
            // From here the code treats this.session as non-null once the load has returned a
            // value.
            SessionePct sessione = this.session;
            // fiscalCodeCache is set only after a register hit, so each key is looked up once per
            // run. An empty or failed lookup leaves it unset, and the next call retries.
            if (this.fiscalCodeCache == sessione.CodiceFiscale) { return; }
            // The comparison ignores case, so a stored lowercase code for the same lawyer is not a
            // change. The stored value is then rewritten in upper case.
            var cambioAvvocato = !string.Equals(this.settings.AvvocatoCodiceFiscale,
                                           sessione.CodiceFiscale, StringComparison.OrdinalIgnoreCase);
            this.settings.AvvocatoCodiceFiscale = sessione.CodiceFiscale.ToUpperInvariant();
            // The name from the session is a fallback. It is replaced below by the register's
            // first name and surname when the register gives a surname.
            if (sessione.Info.Nome.Length > 0) { this.settings.AvvocatoNome = Notificante.Proprio(sessione.Info.Nome); }
            if (cambioAvvocato) { // Cambio avvocato: PEC e dati del REGINDE andranno riverificati.
                // Clearing the verification mark makes the profile incomplete, so later calls with
                // no session no longer return early.
                this.settings.AvvocatoPec = Texts.EmptyValue();
                this.settings.NotificanteVerificato = Texts.EmptyValue();
            }
            try {
                this.statusLabel.Text = Texts.QueryingRegister();
                // A null result means no register entry. The cache stays unset and the status line
                // reports the profile as unverified.
                SoggettoReginde? anagrafica = await sessione.Cliente.RegindePerCodiceAsync(sessione.CodiceFiscale);
                if (anagrafica != null) {
                    if (anagrafica.Cognome.Length > 0) {
                        this.settings.AvvocatoNome = Notificante.Proprio(anagrafica.Nome + Texts.CaseSeparator() + anagrafica.Cognome);
                    }
                    // The PEC is replaced only by a value containing '@'. After a lawyer change, a
                    // register entry without one leaves the PEC empty.
                    if (anagrafica.Pec.Contains('@')) { this.settings.AvvocatoPec = anagrafica.Pec.Trim().ToLowerInvariant(); }
                    // Il luogo si aggiorna quando manca o quando è cambiato l'avvocato.
                    if ((this.settings.Luogo.Length == 0 || cambioAvvocato) && anagrafica.Comune.Length > 0) {
                        this.settings.Luogo = Notificante.Proprio(anagrafica.Comune);
                    }
                    if (anagrafica.Cognome.Length > 0) {
                        this.settings.AvvocatoCognome = anagrafica.Cognome.Trim().ToUpperInvariant();
                        this.settings.AvvocatoNomeProprio = anagrafica.Nome.Trim().ToUpperInvariant();
                    }
                    // The address fields are written together, and only when a postcode is
                    // present, so the street, postcode, town and province come from the same
                    // entry.
                    if (anagrafica.Cap.Length > 0) {
                        this.settings.StudioIndirizzo = anagrafica.Indirizzo.Trim();
                        this.settings.StudioCap = anagrafica.Cap.Trim();
                        this.settings.StudioComune = Notificante.Proprio(anagrafica.Comune);
                        this.settings.StudioProvincia = anagrafica.Provincia.Trim().ToUpperInvariant();
                    }
                    // The verification timestamp and the cache are set only when the register
                    // returned an entry.
                    this.settings.NotificanteVerificato = DateTime.Now.ToString(Texts.DateFormat());
                    this.fiscalCodeCache = sessione.CodiceFiscale;
                }
                // The cache equals the key's code here only when this run found a register entry.
                // Otherwise the unverified message is shown.
                this.statusLabel.Text = this.fiscalCodeCache == sessione.CodiceFiscale ? $"{Texts.NotificanteLabel()}{this.settings.AvvocatoNome}{Texts.PecLabel()}{this.settings.AvvocatoPec}{Texts.ClosingText()}" : Texts.NotificanteUnverified();
            } catch (ChiavettaScollegata) {
                this.DisconnectSession(Texts.KeyDisconnected());
            } catch (Exception ex) {
                this.statusLabel.Text = Texts.ErrorPrefix() + ex.Message;
            }
            // Saving runs after success and after caught errors, so the fiscal code and name taken
            // from the session persist even if the register query fails.
            this.settings.Save(this.archive);
        }

        /// <summary>
        /// Cerca gli aggiornamenti del programma e, se l'utente accetta, scarica e avvia l'installazione.
        /// Un aggiornamento obbligatorio rifiutato o non riuscito chiude il programma.
        /// </summary>
        private async Task CheckForUpdatesAsync() {
            // Without a subscription no check is made. A null response is treated as nothing to
            // offer.
            JsonObject? versione = this.Abbonamento != null
                ? await this.Abbonamento.GetLatestVersionAsync(AppInfo.Versione)
                : null;
            // The form may have been closed while the check was awaited, and then no dialog is
            // shown.
            if (versione == null || this.IsDisposed) { return; }
            // A missing mandatory flag counts as an optional update.
            bool obbligatorio = versione[Texts.MandatoryUpdateKey()]?.GetValue<bool>() ?? false;
            string? note = versione[Texts.ReleaseNotesKey()]?.GetValue<string>();
            // The message joins the current and latest version, the mandatory notice if any, a
            // separator, the release notes when non-empty, and the prompt.
            string messaggio = string.Concat(
                $"{Texts.CurrentVersionLabel()}{AppInfo.Versione}{Texts.CaseSeparator()}{versione[Texts.LatestVersionKey()]}",
                obbligatorio ? Texts.MandatoryUpdateNotice() : Texts.EmptyValue(),
                Texts.ClosingText(),
                Separator,
                note is { Length: > 0 } ? note + Separator : Texts.EmptyValue(),
                Texts.UpdatePrompt());
            bool vuoleAggiornare = MessageBox.Show(this, messaggio, this.Text,
                                                   MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
            if (!vuoleAggiornare) {
                // Aggiornamento obbligatorio rifiutato: questa versione non è più utilizzabile.
                if (obbligatorio) { this.Close(); }
                return;
            }
            try {
                this.statusLabel.Text = Texts.DownloadingUpdate();
                // Abbonamento is non-null here, because a version is only obtained when it exists.
                string installer = await this.Abbonamento!.DownloadInstallerAsync(versione, Texts.InstallerName());
                MessageBox.Show(this, Texts.UpdateDownloaded(),
                                this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Off Windows the installer goes to the desktop's file opener, which takes no arguments.
                Process? Avvia(string argomenti) => Environment.OSVersion.Platform != PlatformID.Win32NT ? ShellOpen.Open(installer)
                    : Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, Arguments = argomenti });
                ProcessLauncher installazione = new() {
                    Process = Avvia(Texts.InstallerArguments()),
                };
                // Disposing works even when no process was started, because a null resource in a
                // using block is skipped.
                using (installazione.Process) {
                    // Waiting runs on the thread pool so the UI stays responsive. If no process
                    // started, avviato is false and no fallback is attempted.
                    bool avviato = installazione.Process != null && await Task.Run(() => installazione.WaitForExit());
                    // A non-zero exit code relaunches the installer with the fallback arguments.
                    // That launch is neither awaited nor checked.
                    if (avviato && installazione.Process!.ExitCode != 0) {
                        Avvia(Texts.InstallerFallbackArguments());
                    }
                }
                // After the installer ends, the window closes whatever its exit code was.
                if (!this.IsDisposed) { this.Close(); }
            } catch (Exception ex) {
                // After a failed download or launch, an optional update leaves the program
                // running, while a mandatory one closes it.
                MessageBox.Show(this, Texts.UpdateFailed() + Environment.NewLine + ex.Message, this.Text);
                if (obbligatorio) { this.Close(); }
            }
        }

        /// <summary>
        /// Apre la finestra di deposito per il fascicolo e, a chiusura, registra in rubrica le parti usate
        /// e aggiunge ufficio e registro agli elenchi se la busta è stata preparata.
        /// </summary>
        private async Task OpenFilingAsync(Fascicolo fascicolo) {
            FilingContext contesto = new() { Form = this, Fascicolo = fascicolo };
            await this.VerifyNotificanteAsync();
            // The key is checked again after verification, before the consultation is loaded.
            if (this.session != null && !this.session.Collegata) { this.DisconnectSession(Texts.KeyDisconnected()); }
            contesto.Consultation = await this.LoadConsultazioneAsync();
            if (contesto.Consultation == null) { return; }
            try {
                // If the office cannot be resolved for the case, a warning is shown and the filing
                // dialog is never opened.
                contesto.Office = contesto.Consultation.UfficioDi(contesto.Fascicolo);
            } catch (Exception ex) {
                MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using FilingForm deposito = new(contesto.Fascicolo, contesto.Office, this.settings.AvvocatoPec,
                                            contesto.ResolveFolder, contesto.LoadCertificateAsync, this.SignDocumentsCades,
                                            this.settings.CreateDepositDefender(), RubricaParti.Carica(this.archive),
                                            this.archive, this.LookupSubject);
            // The dialog result is ignored. The outcome is read from PartiUsate and
            // BustaPreparata.
            deposito.ShowDialog(this);
            // Each party in Item2 is recorded with Item1 and the deposit origin, into an address
            // book loaded fresh from the archive and then saved back.
            if (deposito.PartiUsate is { } usate) {
                RubricaParti rubrica = RubricaParti.Carica(this.archive);
                foreach (ParteCostituita parte in usate.Item2) {
                    rubrica.Registra(parte, usate.Item1, Texts.DepositOrigin());
                }
                rubrica.Salva(this.archive);
            }
            // An office is added to the list only after an envelope was prepared. Its register is
            // appended only if a register list for that office already exists, because no new list
            // is created.
            if (deposito.BustaPreparata && !this.settings.Uffici.Contains(contesto.Office.Codice)) {
                this.settings.Uffici.Add(contesto.Office.Codice);
                if (this.settings.Registri.TryGetValue(contesto.Office.Codice, out List<string>? registri)
                    && !registri.Contains(contesto.Fascicolo.Registro)) {
                    registri.Add(contesto.Fascicolo.Registro);
                }
                this.settings.Save(this.archive);
                // The calendar panel reloads settings only after they have been saved.
                this.calendarPanel.LoadSettings();
                this.statusLabel.Text = contesto.Office.Descrizione + Texts.OfficeAdded();
            } else if (deposito.BustaPreparata && this.settings.Registri.TryGetValue(contesto.Office.Codice, out List<string>? elenco)
                       && !elenco.Contains(contesto.Fascicolo.Registro)) {
                // For a known office, only a missing register is appended, and the settings are
                // saved and reloaded as above.
                elenco.Add(contesto.Fascicolo.Registro);
                this.settings.Save(this.archive);
                this.calendarPanel.LoadSettings();
            }
        }

        /// <summary>Scarica nella cartella del fascicolo (quello indicato o quello selezionato) i documenti dei suoi eventi.</summary>
        private async Task DownloadCaseFilesAsync(Fascicolo? fascicolo) {
            // Without an explicit case, the currently selected one is used.
            FileDownloadJob scarico = new() { Form = this, Case = fascicolo ?? this.GetCurrentCase() };
            if (scarico.Case == null) {
                this.statusLabel.Text = Texts.NoCaseSelected();
                return;
            }
            // At least one event must carry a document, or nothing is downloaded.
            if (!scarico.Case.Eventi.Any(CachedDelegates.Instance.HasDocument)) {
                this.statusLabel.Text = Texts.NoDocumentsAvailable();
                return;
            }
            scarico.DestinationFolder = this.ResolveCaseFolder(this, scarico.Case, false);
            // A null folder ends the method without starting the download.
            if (scarico.DestinationFolder == null) { return; }
            // The download job runs inside RunConsultazioneAsync, under the given status text.
            await this.RunConsultazioneAsync(Texts.DownloadingDocuments(), scarico.DownloadFilesAsync);
        }

        /// <summary>Interroga il deposito dell'evento e, se trovato, ne mostra i documenti.</summary>
        private async Task ShowDepositDocumentsAsync(Fascicolo fascicolo, Evento evento) {
            DepositQuery richiesta = new() { selectedFascicolo = fascicolo, selectedEvento = evento, owner = this };
            // An event without a document id has no deposit to query.
            if (richiesta.selectedEvento.IdDocumento == null) { return; }
            // The field is cleared before the query, so a stale value cannot open the dialog.
            richiesta.ministryDeposit = null;
            await this.RunConsultazioneAsync(Texts.DocumentQueryPrefix() + richiesta.selectedEvento.Data + Texts.DocumentQuerySuffix(),
                                             richiesta.QueryDepositAsync);
            // QueryDepositAsync sets ministryDeposit, so null means no deposit was found. The
            // consultation must also still exist.
            if (richiesta.ministryDeposit == null || this.consultazione == null) { return; }
            using (DocumentsForm documenti = new(this.consultazione, richiesta.selectedFascicolo, richiesta.selectedEvento,
                                                 richiesta.ministryDeposit, richiesta.ResolveFolder)) {
                documenti.ShowDialog(this);
            }
            // The key may be unplugged while the dialog is open. The session is then ended, and
            // the status shows the disconnection message.
            if (this.session != null && !this.session.Collegata) {
                this.DisconnectSession(Texts.KeyDisconnected());
                this.statusLabel.Text = new ChiavettaScollegata().Message;
            }
            // The case list is refreshed after the dialog closes.
            this.RefreshFascicoli();
        }

        /// <summary>Aggiorna le scadenze mostrate e, se richiesto, sincronizza il calendario collegato.</summary>
        private async Task RefreshDeadlinesViewAsync() {
            // The deadline view is always reloaded from the current cases. Calendar sync follows
            // only when automatic sync is on and a calendar is linked.
            this.deadlinesView.LoadCases(this.caseList.Fascicoli);
            if (!this.settings.SincronizzaAutomatico || !CredentialStore.Collegato) { return; }
            await this.SyncCasesAsync(false);
        }
    }
}
