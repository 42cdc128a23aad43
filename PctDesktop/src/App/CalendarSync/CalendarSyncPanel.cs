/*
 * A WinForms panel that edits the calendar-sync part of a shared PctSettings object, which it
 * receives from the caller and mutates directly. The constructor builds four section panels and
 * then calls LoadSettings. LoadSettings copies the settings into the controls; SaveSettings copies
 * the control values back and calls the supplied save callback. Work the panel does not do itself
 * is raised as events: choosing a calendar, connecting to Google, syncing and exporting ICS each
 * call SaveSettings first, but the office-list event does not. The title preview comes from
 * passing a made-up case through CalendarExport.BuildAgendaItems.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PctCore.Dati;
using PctDesktop;
using Texts = Localization.Texts;

namespace App.CalendarSync;

/// <summary>
/// Scheda di sincronizzazione con il calendario: uffici, periodo, cartella delle pratiche,
/// collegamento a Google Calendar ed esportazione ICS.
/// </summary>
public sealed class CalendarSyncPanel : UserControl
{
    /// <summary>
    /// Raised by the button in the summary section, without saving the panel's edits first.
    /// </summary>
    public event EventHandler? UfficiRichiesti;

    /// <summary>
    /// Raised after SaveSettings, so a handler reads the values currently shown in the panel.
    /// </summary>
    public event EventHandler? CollegaGoogleRichiesto;

    public event EventHandler? SincronizzaRichiesto;

    public event EventHandler? EsportaIcsRichiesto;

    public event EventHandler? ScegliCalendarioRichiesto;

    /// <summary>
    /// The settings object the panel edits in place; LoadSettings reads it and SaveSettings and
    /// EditOfficeCodes write into it.
    /// </summary>
    private readonly PctSettings settings;

    /// <summary>
    /// Persists the settings; called at the end of SaveSettings and after the office-code dialog is
    /// confirmed.
    /// </summary>
    private readonly Action saveSettings;

    /// <summary>
    /// Evaluated again on every preview refresh, which includes each keystroke in the title box,
    /// and each time the office-code dialog opens.
    /// </summary>
    private readonly Func<IEnumerable<Fascicolo>> getCases;

    /// <summary>
    /// Read on every LoadSettings; at most 30 of the returned lines are shown.
    /// </summary>
    private readonly Func<IEnumerable<string>> getOfficeSummaries;

    /// <summary>
    /// Its result is inserted into the info text on each LoadSettings.
    /// </summary>
    private readonly Func<string> getItalyStatus;

    // --- Riepiloghi ------------------------------------------------------------
    private readonly Label infoLabel;

    /// <summary>
    /// A left margin of 153 equals the 150-pixel label plus its 3-pixel margin in the row above.
    /// </summary>
    private readonly Label officeSummaryLabel;

    private readonly Label officeCountLabel;

    // --- Periodo e cartella ----------------------------------------------------
    private readonly NumericUpDown daysUpDown;

    private readonly NumericUpDown historyDaysUpDown;
    private readonly TextBox casesFolderTextBox;

    /// <summary>
    /// SaveSettings reads only subfolderRadio.Checked; LoadSettings sets both radios explicitly so
    /// that exactly one of them is checked.
    /// </summary>
    private readonly RadioButton noSubfolderRadio, subfolderRadio;
    private readonly TextBox subfolderTextBox;

    // --- Google ----------------------------------------------------------------
    private readonly Label googleStatusLabel;
    /// <summary>
    /// Every text change, including the one LoadSettings makes, triggers UpdatePreview.
    /// </summary>
    private readonly TextBox eventTitleTextBox;
    private readonly Label previewLabel;
    /// <summary>
    /// Enabled only while timedEventCheck is checked.
    /// </summary>
    private readonly NumericUpDown durationUpDown;

    /// <summary>
    /// Items are the Testo values in array order, so a combo's SelectedIndex is also the index of
    /// the matching Valore in the option array.
    /// </summary>
    private readonly ComboBox reminderCombo, colorCombo;

    /// <summary>
    /// Read-only; it shows the stored calendar name, or a placeholder text when none is stored.
    /// </summary>
    private readonly TextBox calendarTextBox;
    private readonly CheckBox autoSyncCheck, timedEventCheck, deadlinesCheck, syncPastCheck;

    /// <summary>
    /// Pairs of stored value and display text. The Valore/Testo names declared on the field replace
    /// the value/text names in the initializers. Entry 0, whose value is Texts.EmptyValue(), is the
    /// fallback for an unmatched stored value.
    /// </summary>
    private static readonly (string Valore, string Testo)[] reminderOptions = new[]
    {
        (value: Texts.EmptyValue(), text: Texts.Lz()),
        (value: Texts.lA(), text: Texts.la()),
        (value: Texts.lB(), text: Texts.lb()),
        (value: Texts.lC(), text: Texts.lc()),
        (value: Texts.lD(), text: Texts.ld()),
        (value: Texts.lE(), text: Texts.le()),
    };

    /// <summary>
    /// Same scheme as reminderOptions with twelve entries; entry 0 is the fallback.
    /// </summary>
    private static readonly (string Valore, string Testo)[] colorOptions = new[]
    {
        (value: Texts.EmptyValue(), text: Texts.lF()),
        (value: Texts.lf(), text: Texts.lG()),
        (value: Texts.lg(), text: Texts.lH()),
        (value: Texts.lh(), text: Texts.lI()),
        (value: Texts.li(), text: Texts.lJ()),
        (value: Texts.lj(), text: Texts.lK()),
        (value: Texts.lk(), text: Texts.lL()),
        (value: Texts.ll(), text: Texts.lM()),
        (value: Texts.lm(), text: Texts.lN()),
        (value: Texts.ln(), text: Texts.lO()),
        (value: Texts.lo(), text: Texts.lP()),
        (value: Texts.lp(), text: Texts.lQ()),
    };

    /// <summary>
    /// Assigned inside the constructor's button-row expression so that UpdateGoogleStatus can
    /// switch their visibility later.
    /// </summary>
    private GlyphButton importCredentialsButton, disconnectButton;

    /// <summary>
    /// Creates every control first, lays out the four sections, and fills the controls only at the
    /// end. The parameters map in order to settings, save callback, cases, office summaries and the
    /// Italy status text.
    /// </summary>
    public CalendarSyncPanel(PctSettings imp, Action salva, Func<IEnumerable<Fascicolo>> fascicoli,
        Func<IEnumerable<string>> riepilogoUffici, Func<string> statoItalia)
    {
        infoLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new(900, 0),
            Font = Theme.Regular(9.5f),
            Margin = new(3, 2, 3, 8)
        };
        officeSummaryLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new(900, 0),
            Font = Theme.Regular(9.5f),
            Margin = new(153, 2, 3, 6)
        };
        officeCountLabel = new Label { AutoSize = true, Margin = new(3, 8, 12, 3) };

        // The ranges set here are the same bounds LoadSettings clamps stored values to.
        daysUpDown = new NumericUpDown { Minimum = 7, Maximum = 365, Increment = 15, Width = 70 };
        historyDaysUpDown = new NumericUpDown { Minimum = 7, Maximum = 180, Increment = 5, Width = 70 };
        casesFolderTextBox = new TextBox { Width = 560 };
        noSubfolderRadio = new RadioButton { Text = Texts.kQ(), AutoSize = true };
        subfolderRadio = new RadioButton { Text = Texts.kq(), AutoSize = true };
        subfolderTextBox = new TextBox { Width = 200 };
        googleStatusLabel = new Label { AutoSize = true, MaximumSize = new(900, 0) };
        eventTitleTextBox = new TextBox { Width = 600 };
        previewLabel = new Label { AutoSize = true, ForeColor = Color.FromArgb(0x00, 0x5A, 0xA0) };
        durationUpDown = new NumericUpDown { Minimum = 5, Maximum = 480, Increment = 15, Width = 70 };
        reminderCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        colorCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        calendarTextBox = new TextBox { Width = 260, ReadOnly = true };
        autoSyncCheck = new CheckBox { Text = Texts.kR(), AutoSize = true };
        timedEventCheck = new CheckBox { AutoSize = true, Text = Texts.kr() };
        deadlinesCheck = new CheckBox { AutoSize = true, Text = Texts.kS() };
        syncPastCheck = new CheckBox { AutoSize = true, Text = Texts.ks() };

        // Adding the items in array order keeps each combo index aligned with its option array.
        reminderCombo.Items.AddRange(reminderOptions.Select(row => (object)row.Testo).ToArray());
        colorCombo.Items.AddRange(colorOptions.Select(row => (object)row.Testo).ToArray());

        settings = imp;
        saveSettings = salva;
        getCases = fascicoli;
        getOfficeSummaries = riepilogoUffici;
        getItalyStatus = statoItalia;
        this.Dock = DockStyle.Fill;
        this.AutoScroll = true;
        Padding = new(10, 8, 10, 6);
        this.BackColor = Theme.PageBackground;

        var (ribbonRiepilogo, riepilogoRighe) = CreateRibbon(Texts.kT(), PttStile.Glifo.Corte);
        riepilogoRighe.Controls.Add(
            CreateRow(CreateLabel(Texts.kt(), 150), officeCountLabel,
                CreateButton(Texts.kU(), PttStile.Glifo.Corte,
                    (_, _) => UfficiRichiesti?.Invoke(this, EventArgs.Empty))));
        riepilogoRighe.Controls.Add(officeSummaryLabel);
        // One row holding the look-ahead days and the history days, each followed by the same unit
        // label.
        riepilogoRighe.Controls.Add(
            CreateRow(CreateLabel(Texts.ku(), 210), daysUpDown, CreateLabel(Texts.v(), 60),
                CreateLabel(Texts.kV(), 210), historyDaysUpDown, CreateLabel(Texts.v(), 60)));
        var titoloInfo = CreateLabel(Texts.kv(), 900);
        titoloInfo.Font = Theme.Semibold(9.5f);
        titoloInfo.Margin = new(3, 10, 3, 2);
        riepilogoRighe.Controls.Add(titoloInfo);
        riepilogoRighe.Controls.Add(infoLabel);
        var notaRiepilogo = CreateLabel(Texts.kW(), 900);
        notaRiepilogo.ForeColor = Theme.Muted;
        riepilogoRighe.Controls.Add(notaRiepilogo);

        // The browse button opens the folder dialog at the path currently typed in the box.
        var (ribbonOrigine, sorgenteRighe) = CreateRibbon(Texts.kw(), PttStile.Glifo.Cartella);
        sorgenteRighe.Controls.Add(
            CreateRow(CreateLabel(Texts.kX(), 150), casesFolderTextBox,
                CreateButton(Texts.SearchLabel(), PttStile.Glifo.Cartella, (_, _) =>
                {
                    using FolderBrowserDialog folderDialog = new()
                    {
                        SelectedPath = casesFolderTextBox.Text
                    };
                    // Only an OK result changes the text box; nothing is stored until SaveSettings
                    // runs.
                    if (folderDialog.ShowDialog(this) == DialogResult.OK)
                        casesFolderTextBox.Text = folderDialog.SelectedPath;
                })));
        sorgenteRighe.Controls.Add(noSubfolderRadio);
        sorgenteRighe.Controls.Add(CreateRow(subfolderRadio, subfolderTextBox));
        sorgenteRighe.Controls.Add(CreateLabel(Texts.kx(), 900));
        // Saves and then shows a confirmation message box.
        sorgenteRighe.Controls.Add(
            CreateRow(CreateButton(Texts.kY(), PttStile.Glifo.Salva, (_, _) =>
            {
                SaveSettings();
                MessageBox.Show(this, Texts.lq(), Texts.lR());
            })));

        var (ribbonGoogle, googleRighe) = CreateRibbon(Texts.ky(), PttStile.Glifo.Google);
        googleRighe.Controls.Add(googleStatusLabel);
        googleRighe.Controls.Add(CreateLabel(Texts.kZ(), 900));
        eventTitleTextBox.TextChanged += (_, _) => UpdatePreview();
        googleRighe.Controls.Add(
            CreateRow(CreateLabel(Texts.kz(), 100), eventTitleTextBox,
                CreateButton(Texts.LA(), PttStile.Glifo.Nessuno, (_, _) => { eventTitleTextBox.Text = Texts.bw(); }),
                CreateButton(Texts.La(), PttStile.Glifo.Corte, (_, _) => EditOfficeCodes())));
        var notaTitolo = CreateLabel(Texts.LB(), 900);
        notaTitolo.ForeColor = Theme.Muted;
        googleRighe.Controls.Add(notaTitolo);
        googleRighe.Controls.Add(previewLabel);
        googleRighe.Controls.Add(timedEventCheck);
        googleRighe.Controls.Add(deadlinesCheck);
        googleRighe.Controls.Add(syncPastCheck);

        // LoadSettings also sets Enabled itself, because CheckedChanged does not fire when the
        // loaded value equals the current one.
        timedEventCheck.CheckedChanged += (_, _) => durationUpDown.Enabled = timedEventCheck.Checked;
        googleRighe.Controls.Add(
            CreateRow(CreateLabel(Texts.Lb(), 100), durationUpDown, CreateLabel(Texts.LC(), 110), reminderCombo,
                CreateLabel(Texts.Lc(), 80), colorCombo));

        var notaOpzioni = CreateLabel(Texts.LD(), 900);
        notaOpzioni.ForeColor = Theme.Muted;
        googleRighe.Controls.Add(notaOpzioni);

        autoSyncCheck.Margin = new(20, 4, 3, 3);
        // The calendar button saves first so that the event handler sees the current settings.
        googleRighe.Controls.Add(
            CreateRow(CreateLabel(Texts.Ld(), 100), calendarTextBox,
                CreateButton(Texts.LE(), PttStile.Glifo.Calendario,
                    (_, _) => { SaveSettings(); ScegliCalendarioRichiesto?.Invoke(this, EventArgs.Empty); }),
                autoSyncCheck));
        googleRighe.Controls.Add(CreateRow(
            CreateButton(Texts.Le(), PttStile.Glifo.Google,
                (_, _) => { SaveSettings(); CollegaGoogleRichiesto?.Invoke(this, EventArgs.Empty); }),
            CreateButton(Texts.LF(), PttStile.Glifo.Aggiorna,
                (_, _) => { SaveSettings(); SincronizzaRichiesto?.Invoke(this, EventArgs.Empty); }),
            CreateButton(Texts.kY(), PttStile.Glifo.Salva, (_, _) => { SaveSettings(); UpdateGoogleStatus(); }),
            disconnectButton = CreateButton(Texts.Lf(), PttStile.Glifo.Esci, delegate
                {
                    if (MessageBox.Show(this, Texts.lr(), Texts.lR(),
                            MessageBoxButtons.YesNo) != DialogResult.Yes)
                        return;
                    CredentialStore.Scollega();
                    UpdateGoogleStatus();
                }), importCredentialsButton = CreateButton(Texts.LG(), PttStile.Glifo.Documento, (_, _) =>
                {
                    using OpenFileDialog openFileDialog = new()
                    {
                        Filter = Texts.lS()
                    };
                    if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    try
                    {
                        CredentialStore.ImportaCredenziali(openFileDialog.FileName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, Texts.EmptyListTitle());
                    }

                    UpdateGoogleStatus();
                })));

        var (ribbonCalendario, calendarioRighe) = CreateRibbon(Texts.Lg(), PttStile.Glifo.Calendario);
        calendarioRighe.Controls.Add(
            CreateLabel(Texts.LH()));
        calendarioRighe.Controls.Add(
            CreateRow(CreateButton(Texts.Lh(), PttStile.Glifo.Scarica, (_, _) =>
                {
                    SaveSettings();
                    EsportaIcsRichiesto?.Invoke(this, EventArgs.Empty);
                })));
        Controls.Add(ribbonCalendario);
        Controls.Add(ribbonGoogle);
        Controls.Add(ribbonOrigine);
        Controls.Add(ribbonRiepilogo);
        // When the panel becomes visible again it scrolls back to the top and reloads from
        // settings, so edits that were never saved are discarded.
        VisibleChanged += (_, _) =>
        {
            if (!Visible)
            {
                return;
            }

            AutoScrollPosition = new(0, 0);
            LoadSettings();
        };
        // Runs last because UpdateGoogleStatus touches both buttons and the preview label, which
        // must already exist.
        LoadSettings();
    }

    /// <summary>
    /// Joins the info sentences with the Texts.aM() separator. The office phrase uses Texts.iN()
    /// only for a count of exactly 1; otherwise it is the number followed by Texts.im(). For
    /// example, 0 offices gives "0" plus that suffix.
    /// </summary>
    private string BuildInfoText()
    {
        var nUffici = settings.Uffici.Count;

        return string.Join(Texts.aM(), Texts.LI() +
                                     (nUffici != 1
                                         ? $"{nUffici}{Texts.im()}"
                                         : Texts.iN()) +
                                     Texts.Li(), Texts.LJ(), Texts.Lj() + getItalyStatus() + Texts.LK(),
            Texts.Lk(), Texts.LL());
    }

    public void LoadSettings()
    {
        // Same singular/plural rule as BuildInfoText.
        officeCountLabel.Text = settings.Uffici.Count != 1
            ? $"{settings.Uffici.Count}{Texts.im()}"
            : Texts.iN();
        // With no summaries a placeholder is shown. Otherwise the first 30 are joined and, beyond
        // 30, the remainder is counted: 42 summaries show 30 followed by Texts.Ll() and "12".
        var frasi = getOfficeSummaries().ToList();
        officeSummaryLabel.Text = frasi.Count == 0
            ? Texts.LM()
            : string.Join(Texts.aM(), frasi.Take(30)) +
              (frasi.Count <= 30 ? Texts.EmptyValue() : $"{Texts.Ll()}{frasi.Count - 30}");
        infoLabel.Text = BuildInfoText();
        // NumericUpDown.Value throws when given a value outside Minimum..Maximum, so stored values
        // are clamped. A stored 3 shows as 7 and is written back as 7 on the next save.
        daysUpDown.Value = Math.Clamp(settings.Giorni, 7, 365);
        historyDaysUpDown.Value = Math.Clamp(settings.GiorniStorico, 7, 180);
        casesFolderTextBox.Text = settings.CartellaPratiche;

        // A blank Sottocartella selects the no-subfolder radio and puts the default Texts.Lm() in
        // the box; that default is stored only if the user switches to the subfolder radio and
        // saves.
        subfolderRadio.Checked = !string.IsNullOrWhiteSpace(settings.Sottocartella);
        noSubfolderRadio.Checked = !subfolderRadio.Checked;
        subfolderTextBox.Text = string.IsNullOrWhiteSpace(settings.Sottocartella)
            ? Texts.Lm()
            : settings.Sottocartella;

        eventTitleTextBox.Text = settings.TitoloEvento;
        durationUpDown.Value = Math.Clamp(settings.DurataMinuti, 5, 480);
        // FindIndex returns -1 for an unknown stored value, and Math.Max turns that into entry 0.
        reminderCombo.SelectedIndex = Math.Max(0, Array.FindIndex(reminderOptions, row => row.Valore == settings.Promemoria));
        colorCombo.SelectedIndex = Math.Max(0, Array.FindIndex(colorOptions, row => row.Valore == settings.Colore));
        calendarTextBox.Text = string.IsNullOrWhiteSpace(settings.Calendario)
            ? Texts.LN()
            : settings.Calendario;
        autoSyncCheck.Checked = settings.SincronizzaAutomatico;
        timedEventCheck.Checked = settings.EventoConOrario;
        durationUpDown.Enabled = settings.EventoConOrario;
        deadlinesCheck.Checked = settings.ScadenzeInCalendario;
        syncPastCheck.Checked = settings.SincronizzaPassate;

        UpdateGoogleStatus();
    }

    /// <summary>
    /// Writes every control value into settings and then calls the save callback; the values are
    /// not validated beyond the clamping done by the controls.
    /// </summary>
    public void SaveSettings()
    {
        settings.Giorni = (int)daysUpDown.Value;
        settings.GiorniStorico = (int)historyDaysUpDown.Value;
        settings.CartellaPratiche = casesFolderTextBox.Text.Trim();

        // Trims the text and then removes characters that are not allowed in file names, so
        // "Atti/Civile" becomes "AttiCivile". If nothing is left, the stored value is empty and
        // the next LoadSettings selects the no-subfolder radio.
        settings.Sottocartella = subfolderRadio.Checked
            ? new(subfolderTextBox.Text.Trim().Where(
                c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray())
            : Texts.EmptyValue();
        settings.TitoloEvento = string.IsNullOrWhiteSpace(eventTitleTextBox.Text)
            ? Texts.bw()
            : eventTitleTextBox.Text.Trim();
        settings.DurataMinuti = (int)durationUpDown.Value;
        // Math.Max guards against SelectedIndex -1, when no item is selected.
        settings.Promemoria = reminderOptions[Math.Max(0, reminderCombo.SelectedIndex)].Valore;
        settings.Colore = colorOptions[Math.Max(0, colorCombo.SelectedIndex)].Valore;
        settings.SincronizzaAutomatico = autoSyncCheck.Checked;
        settings.EventoConOrario = timedEventCheck.Checked;
        settings.ScadenzeInCalendario = deadlinesCheck.Checked;
        settings.SincronizzaPassate = syncPastCheck.Checked;
        saveSettings();
    }

    /// <summary>
    /// There are three states: no credentials, credentials but not connected, or connected. When
    /// connected, the text adds the calendar name (or a default) and, if an expiry exists, a past
    /// or future expiry message formatted with Texts.s(). The expiry is read once, so the text and
    /// the colour use the same value.
    /// </summary>
    public void UpdateGoogleStatus()
    {
        var scadenza = CredentialStore.Scadenza;
        googleStatusLabel.Text = CredentialStore.CredenzialiPresenti
            ? CredentialStore.Collegato
                ? Texts.Ln() +
                  (string.IsNullOrWhiteSpace(settings.Calendario)
                      ? Texts.Lo()
                      : Texts.LO() + settings.Calendario + Texts.KT()) +
                  Texts.LP() +
                  (scadenza.HasValue
                      ? scadenza.Value < DateTime.Now
                          ? Texts.Lq() + scadenza.Value.ToString(Texts.s()) + Texts.LR()
                          : Texts.Lp() + scadenza.Value.ToString(Texts.s()) + Texts.LQ()
                      : Texts.EmptyValue())
                : Texts.Lr()
            : Texts.LS();
        // The success colour is used only when connected and the expiry is either absent or not
        // yet past.
        googleStatusLabel.ForeColor = CredentialStore.Collegato && (!scadenza.HasValue || scadenza.Value >= DateTime.Now)
            ? Theme.Success
            : Theme.Muted;
        disconnectButton.Visible = CredentialStore.Collegato;
        // Import is hidden only when CredentialStore.AppIncorporata is true.
        importCredentialsButton.Visible = !CredentialStore.AppIncorporata;

        // The status refresh also refreshes the title preview.
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Picks the court that appears most often among the cases; ties go to the group GroupBy
        // meets first. Texts.Ls() is used when there are no cases or the winning court is null.
        var corte = getCases().GroupBy(f => f.Corte).OrderByDescending(g => g.Count())
            .Select(g => g.Key).FirstOrDefault() ?? Texts.Ls();

        // The sample event is dated one month from today, formatted with Texts.Y(), and that same
        // string goes into its description.
        var dataTest = DateTime.Today.AddMonths(1).ToString(Texts.Y());
        Fascicolo fascicoloTest = new()
        {
            Corte = corte,
            Registro = Texts.Kj(),
            Numero = Texts.LT(),
            Anno = DateTime.Today.Year.ToString(),
            Parti = Texts.Lt(),
            Proponente = Texts.LU(),
            Resistente = Texts.Lu(),
            Dettaglio = [Texts.LV()],
            Eventi = [new Evento { Data = dataTest, Descrizione = Texts.kj() + dataTest + Texts.Lv() }]
        };
        // A temporary settings object carries only the typed title and the office codes, with
        // ScadenzeInCalendario forced off, so the real settings are not touched by the preview.
        PctSettings impostazioniTest = new()
        {
            TitoloEvento = eventTitleTextBox.Text, SigleUffici = settings.SigleUffici, ScadenzeInCalendario = false
        };
        // Passes a fixed start date far earlier than the sample event's date.
        var voceTest =
            CalendarExport.BuildAgendaItems([fascicoloTest], new DateTime(2000, 1, 1), impostazioniTest).FirstOrDefault();
        previewLabel.Text = voceTest == null
            ? Texts.EmptyValue()
            : Texts.LW() + voceTest.Titolo;
    }

    /// <summary>
    /// Opens a modal grid of court, short name and editable office code. It lists the courts from
    /// the cases plus those already coded, with Texts.EmptyValue() excluded, each listed once and
    /// sorted. Only an OK result rebuilds settings.SigleUffici from the grid, saves and refreshes
    /// the preview.
    /// </summary>
    private void EditOfficeCodes()
    {
        using Form form = new()
        {
            Text = Texts.Lw(),
            StartPosition = FormStartPosition.CenterParent,
            Size = new(900, 560)
        };
        Theme.Apply(form);

        DataGridView tabella = new()
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false
        };
        GridStyler.StyleGrid(tabella);
        // The first two columns are read-only; only the third, the office code, can be edited. The
        // fill weights 55/22/23 split the grid width.
        foreach (var (nome, intestazione, ampiezza, solaLettura) in new (string, string, float, bool)[]
                 {
                     (Texts.fR(), Texts.di(), 55.0f, true), (Texts.LX(), Texts.Lx(), 22.0f, true),
                     (Texts.LY(), Texts.Ly(), 23.0f, false)
                 })
        {
            tabella.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = nome,
                HeaderText = intestazione,
                FillWeight = ampiezza,
                ReadOnly = solaLettura,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
        }

        // Distinct ensures each court gets one row, which keeps the later ToDictionary free of
        // duplicate keys.
        foreach (var sigla in getCases().Select(f => f.Corte).Concat(settings.SigleUffici.Keys)
                     .Where(corte => corte != Texts.EmptyValue()).Distinct().OrderBy(corte => corte))
        {
            tabella.Rows.Add(sigla, Testi.CorteBreve(sigla),
                settings.SigleUffici.GetValueOrDefault(sigla) ?? Texts.EmptyValue());
        }

        var nota = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new(4, 4, 4, 8),
            Text = Texts.LZ()
        };
        // RightToLeft flow places the first control added, annulla, at the far right, with salva
        // to its left.
        FlowLayoutPanel pulsanti = new()
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft
        };
        GlyphButton salva = new(Texts.CN(), PttStile.Glifo.Salva)
        {
            Primary = true, DialogResult = DialogResult.OK
        };
        GlyphButton annulla = new(Texts.CancelLabel(), PttStile.Glifo.Nessuno)
        {
            DialogResult = DialogResult.Cancel
        };
        pulsanti.Controls.AddRange(new Control[] { annulla, salva });
        // Makes Esc close the dialog with Cancel.
        form.CancelButton = annulla;
        // The Fill grid is added before the Top and Bottom docked controls, so it fills only the
        // space they leave.
        form.Controls.Add(tabella);
        form.Controls.Add(nota);
        form.Controls.Add(pulsanti);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Commits a cell still being edited, so its value is included in the rebuild.
        tabella.EndEdit();
        // Replaces the whole dictionary. Rows whose trimmed code is empty are dropped, so clearing
        // a cell removes that court's mapping.
        settings.SigleUffici = tabella.Rows.Cast<DataGridViewRow>()
            .Select(riga => (corte: Convert.ToString(riga.Cells[Texts.fR()].Value) ?? Texts.EmptyValue(),
                sigla: (Convert.ToString(riga.Cells[Texts.LY()].Value) ?? Texts.EmptyValue()).Trim()))
            .Where(x => x.sigla != Texts.EmptyValue())
            .ToDictionary(x => x.corte, x => x.sigla);
        saveSettings();
        UpdatePreview();
    }

    /// <summary>
    /// Returns the new section together with its Rows panel, which receives that section's
    /// controls.
    /// </summary>
    private static (SectionPanel ribbon, FlowLayoutPanel righe) CreateRibbon(string title,
        PttStile.Glifo glyph)
    {
        SectionPanel sezione = new(title, glyph);
        return (ribbon: sezione, righe: sezione.Rows);
    }

    private static FlowLayoutPanel CreateRow(params Control[] controls)
    {
        // WrapContents is false so the controls of one row stay on a single line.
        FlowLayoutPanel flowLayoutPanel = new() { AutoSize = true, WrapContents = false };
        flowLayoutPanel.Controls.AddRange(controls);
        return flowLayoutPanel;
    }

    /// <summary>
    /// A MaximumSize height of 0 leaves the height unlimited, so an AutoSize label wraps at
    /// maxWidth and grows downward.
    /// </summary>
    private static Label CreateLabel(string text, int maxWidth = 900)
    {
        return new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new(maxWidth, 0),
            Margin = new(3, 5, 3, 3)
        };
    }

    /// <summary>
    /// Attaches the handler before returning, so the caller can place the button inline in a row.
    /// </summary>
    private static GlyphButton CreateButton(string text, PttStile.Glifo glyph, EventHandler onClick)
    {
        GlyphButton button = new(text, glyph);
        button.Click += onClick;
        return button;
    }
}
