/*
 * Shows holiday calendars, counting policies and non-demo rules in one read-only grid, with a
 * detail pane for the selected row and buttons to approve pending items or suspend an in-force
 * rule. Mostra fills the grid from Oggetti and stores each catalog object in its row's Tag. Each
 * selection change runs Aggiorna, which reads those Tags back to enable buttons and build the
 * detail text. Approva and Sospendi change the catalog through servizio.Catalogo, save through
 * servizio.Salva, and then call Mostra to rebuild the grid from the updated catalog.
 */
using Localization;
using PttStile;
using StudioDesk.Scadenze;

namespace PctDesktop;

/// <summary>
/// Il catalogo dei calendari festivi, delle politiche di computo e delle regole: ne mostra il dettaglio e consente
/// di approvare e attivare gli oggetti ancora in sospeso o di sospendere una regola vigente.
/// </summary>
public sealed class RuleCatalogForm : Form
{
    /// <summary>
    /// Supplies the catalog that is read and changed, the acting user and the Aut value passed to
    /// every catalog change, and Salva, which stores the result.
    /// </summary>
    private readonly ServizioApp servizio;
    private readonly DataGridView griglia;
    private readonly TextBox pannello;
    /// <summary>
    /// These two buttons are fields, not locals, because Aggiorna switches their Enabled state on
    /// every selection change.
    /// </summary>
    private readonly GlyphButton btnApprova = new(Texts.ApproveSelected(), Glifo.Verifica) { Primary = true }, btnSospendi = new(Texts.SuspendButton(), Glifo.Stop) { Danger = true };

    public RuleCatalogForm(ServizioApp servizio)
    {
        this.servizio = servizio;
        this.Text = Texts.RuleCatalogTitle();
        Theme.Apply(this);
        this.StartPosition = FormStartPosition.CenterParent;
        this.Size = new Size(Theme.Scale(this, 1180f), Theme.Scale(this, 760f));
        this.BackColor = Theme.PageBackground;

        griglia = new DataGridView();
        griglia.Dock = DockStyle.Fill;
        griglia.ReadOnly = true;
        griglia.AllowUserToAddRows = false;
        griglia.AllowUserToDeleteRows = false;
        griglia.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        griglia.MultiSelect = true;
        GridStyler.StyleGrid(griglia);
        // Each column's Name is its localized header text, and sorting is turned off so the rows
        // keep the order Oggetti returns.
        foreach (var titolo in new[] { Texts.ColumnObject(), Texts.ColumnTitle(), Texts.ColumnJurisdiction(),
                 Texts.ColumnVersion(), Texts.ColumnStatus() })
            griglia.Columns.Add(new DataGridViewTextBoxColumn { Name = titolo, HeaderText = titolo, SortMode = DataGridViewColumnSortMode.NotSortable });
        // The five widths match the five columns in order: object, title, jurisdiction, version,
        // status.
        GridStyler.AutoSizeColumns(griglia, new[] { 90f, 420f, 110f, 70f, 150f });
        griglia.SelectionChanged += (_, _) => Aggiorna();

        var testo = new Label { AutoSize = true, MaximumSize = new Size(Theme.Scale(this, 1100f), 0),
            Margin = new Padding(4, 8, 4, 4),
            Text = Texts.RuleCatalogIntro() };
        var testata = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 8, 10, 4), BackColor = Theme.PageBackground };
        testata.Controls.Add(testo);
        var contenitore = new GroupPanel(Texts.CatalogGroup(), Glifo.Verifica) { Dock = DockStyle.Fill };
        contenitore.Controls.Add(griglia);
        pannello = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None, BackColor = Color.White };
        var contenitoreRiferimento = new GroupPanel(Texts.DetailGroup(), Glifo.Documento) { Dock = DockStyle.Fill };
        contenitoreRiferimento.Controls.Add(pannello);
        var divisoria = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Theme.PageBackground };
        divisoria.Panel1.Controls.Add(contenitore);
        divisoria.Panel2.Controls.Add(contenitoreRiferimento);
        // The splitter is placed on Load, when the split container has its final height; for
        // example, a height of 700 puts it at 315, giving the grid 45% of the space.
        Load += (_, _) => divisoria.SplitterDistance = (int)(divisoria.Height * 0.45);

        // This button is never disabled: it works on every pending object in the catalog, whatever
        // is selected.
        var btnApprovaTutti = new GlyphButton(Texts.ApproveAllPending(), Glifo.TuttiLetti);
        var btnEsci = new GlyphButton(Texts.CloseButton(), Glifo.Esci);
        btnApprova.Click += (_, _) => Approva(Selezionati());
        btnApprovaTutti.Click += (_, _) => ApprovaTuttiInSospeso();
        btnSospendi.Click += (_, _) => Sospendi();
        btnEsci.Click += (_, _) => Close();
        var riga = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8, 6, 8, 10), BackColor = Theme.PageBackground };
        foreach (Control c in new Control[] { btnApprova, btnApprovaTutti, btnSospendi, btnEsci })
        {
            c.Margin = new Padding(4);
            riga.Controls.Add(c);
        }
        // Controls are docked in reverse order of addition, so the header is laid out first at the
        // top, the button row next at the bottom, and the split container fills what is left;
        // adding them in another order changes this layout.
        Controls.Add(divisoria);
        Controls.Add(riga);
        Controls.Add(testata);
        // The grid is filled only after the form is shown, so each opening shows the current
        // catalog.
        Shown += (_, _) => Mostra();
    }

    /// <summary>Gli oggetti del catalogo: calendari festivi, politiche di computo e regole non dimostrative, ordinate per giurisdizione e titolo.</summary>
    private IEnumerable<object> Oggetti() =>
        servizio.Catalogo.Calendari.Cast<object>()
            .Concat(servizio.Catalogo.Politiche)
            .Concat(servizio.Catalogo.Regole.Where(r => !r.Dimostrativa)
                .OrderBy(r => r.Giurisdizione).ThenBy(r => r.Titolo));

    /// <summary>True per gli oggetti già approvati o attivati; gli altri sono mostrati in un colore attenuato e restano approvabili.</summary>
    private static bool Definitivo(object oggetto) => oggetto is not CalendarioFestivo { Approvato: false }
        and not PoliticaComputo { Approvata: false }
        and not Regola { Stato: not (StatoEditoriale.Vigente or StatoEditoriale.Sospesa or StatoEditoriale.Revocata) };

    /// <summary>
    /// Every row has a Tag because Mostra sets one on each row it adds and users cannot add rows,
    /// so the null-forgiving operator is never hit here.
    /// </summary>
    private List<object> Selezionati() => griglia.SelectedRows.Cast<DataGridViewRow>().Select(p => p.Tag!).ToList();

    private void Mostra()
    {
        // The grid is rebuilt from scratch each time, so it always matches the catalog after a
        // change.
        griglia.Rows.Clear();
        foreach (var oggetto in Oggetti())
        {
            // Each object type supplies its own cells; calendars and policies have no
            // jurisdiction, and any other type would give an empty row with version 0.
            var (materiale, titolo, giurisdizione, versione, stato) = oggetto switch
            {
                CalendarioFestivo cf => (Texts.HolidayCalendar(), cf.Titolo, Texts.EmptyValue(), cf.Versione, cf.Approvato ? Texts.CalendarInForce() : Texts.NotApproved()),
                PoliticaComputo p => (Texts.CountingPolicy(), p.Titolo, Texts.EmptyValue(), p.Versione, p.Approvata ? Texts.PolicyApproved() : Texts.NotApproved()),
                Regola r => (Texts.Rule(), r.Titolo, r.Giurisdizione.ToString(), r.Versione,
                    r.Stato switch
                    {
                        StatoEditoriale.Vigente => Texts.RuleInForce(),
                        StatoEditoriale.Approvato => Texts.RuleApproved(),
                        StatoEditoriale.Sospesa => Texts.RuleSuspended(),
                        StatoEditoriale.Revocata => Texts.RuleRevoked(),
                        _ => Texts.NotApproved(),
                    }),
                _ => (Texts.EmptyValue(), Texts.EmptyValue(), Texts.EmptyValue(), 0, Texts.EmptyValue()),
            };
            // Rows.Add returns the index of the new row, which is used to fetch that row so its
            // Tag and style can be set.
            var riga = griglia.Rows[griglia.Rows.Add(materiale, titolo, giurisdizione, versione, stato)];
            riga.Tag = oggetto;
            // Pending objects appear in the muted color; these are the same objects that Approva
            // accepts.
            if (!Definitivo(oggetto))
                riga.DefaultCellStyle.ForeColor = Theme.Muted;
        }
        // The selection is cleared because the grid can select its first row automatically.
        // Aggiorna then resets the buttons and shows the "nothing selected" text.
        griglia.ClearSelection();
        Aggiorna();
    }

    /// <summary>
    /// Abilita i pulsanti secondo la selezione e mostra il dettaglio del calendario festivo, della politica
    /// o della regola selezionata.
    /// </summary>
    private void Aggiorna()
    {
        var selezionati = Selezionati();
        // Approval is enabled when at least one selected object is still pending, even if others
        // in the selection are final; Approva drops the final ones.
        btnApprova.Enabled = selezionati.Count > 0 && selezionati.Any(o => !Definitivo(o));
        // Suspension needs exactly one selected row, and that row must be a rule in the Vigente
        // state.
        btnSospendi.Enabled = selezionati.Count == 1 && selezionati[0] is Regola { Stato: StatoEditoriale.Vigente };
        if (selezionati.Count != 1)
        {
            // With several rows selected, only a count is shown; for example, three rows give "3"
            // followed by the suffix text.
            pannello.Text = selezionati.Count == 0 ? Texts.NothingSelected() : $"{selezionati.Count}{Texts.ItemsSelectedSuffix()}";
            return;
        }
        var contenuto = new System.Text.StringBuilder();
        switch (selezionati[0])
        {
            case CalendarioFestivo calendario:
                contenuto.AppendLine($"{calendario.Titolo}{Texts.KeySeparator()}{calendario.Chiave}{Texts.YearsPrefix()}{calendario.ValidoDalAnno}{Texts.YearsSeparator()}{calendario.ValidoAlAnno}");
                // Each fixed holiday entry is shown as the text from index 3 onward, then
                // DateSlash, then its first two characters; for example, "AB-CD" gives "CD", the
                // slash text, "AB". Entries shorter than three characters make Substring throw.
                contenuto.AppendLine(Texts.FixedHolidaysPrefix() + string.Join(Texts.ListSeparator(), calendario.FesteFisse.Select(festa => festa.Substring(3, festa.Length - 3) + Texts.DateSlash() + festa.Substring(0, 2))));
                contenuto.AppendLine($"{Texts.EasterMondayPrefix()}{(calendario.LunediDellAngelo ? Texts.Yes() : Texts.No())}{Texts.SundayHolidayPrefix()}{(calendario.DomenicaFestiva ? Texts.Yes() : Texts.No())}");
                contenuto.AppendLine(calendario.Note);
                // The approval history comes after the description, one line per recorded action.
                foreach (var approvazione in calendario.Approvazioni)
                    contenuto.AppendLine($"{approvazione.Azione}{Texts.ActorSeparator()}{approvazione.Attore}{Texts.DateSeparator()}{approvazione.Quando.ToString(Texts.TimestampFormat())}");
                break;
            case PoliticaComputo politica:
                contenuto.AppendLine($"{politica.Titolo}{Texts.KeySeparator()}{politica.Chiave}{Texts.ClosingParenthesis()}");
                contenuto.AppendLine(politica.Note);
                contenuto.AppendLine();
                contenuto.AppendLine(Texts.ExpectedCasesHeader());
                foreach (var caso in politica.CasiAttesi)
                    contenuto.AppendLine($"{Texts.CaseIndent()}{caso.Id}{Texts.BrowsePromptMiddle()}{caso.Quantita}{Texts.CaseSeparator()}{(caso.Unita == Unita.Mesi ? Texts.Months() : Texts.Days())}"
                        + $"{(caso.GiorniLiberi ? Texts.ClearDays() : Texts.EmptyValue())}{Texts.CaseSeparator()}{(caso.Direzione == Direzione.Indietro ? Texts.Backward() : Texts.Forward())}{Texts.CaseSeparator()}"
                        + $"{caso.Evento.ToString(Texts.DateFormat())}{(caso.Sospensione ? Texts.WithSuspension() : Texts.EmptyValue())}{Texts.ExpectedPrefix()}{caso.Atteso.ToString(Texts.ExpectedDateFormat())}{Texts.CaseIndent()}{caso.Nota}");
                // The policy's calendar is looked up by both id and version, and stays null when
                // the policy names no calendar.
                CalendarioFestivo? calendarioPolitica = politica.CalendarioId is null ? null
                    : servizio.Catalogo.Calendario(politica.CalendarioId, politica.CalendarioVersione);
                // The policy's expected cases are checked against the engine; an empty list of
                // defects shows the "consistent" line, otherwise the defects are joined on one
                // line.
                var difetti = Motore.VerificaCasiAttesi(politica, calendarioPolitica);
                contenuto.AppendLine(difetti.Count == 0
                    ? Texts.PolicyConsistent()
                    : Texts.DefectsPrefix() + string.Join(Texts.DefectsSeparator(), difetti));
                foreach (var approvazione in politica.Approvazioni)
                    contenuto.AppendLine($"{approvazione.Azione}{Texts.ActorSeparator()}{approvazione.Attore}{Texts.DateSeparator()}{approvazione.Quando.ToString(Texts.TimestampFormat())}");
                break;
            case Regola regola:
                contenuto.AppendLine($"{regola.Titolo}{Texts.KeySeparator()}{regola.Chiave}{Texts.JurisdictionPrefix()}{regola.Giurisdizione}{Texts.ObligedPrefix()}{regola.Obbligato}");
                // The rule's constraint holds the term's amount, unit, clear-days flag, direction,
                // suspension and policy id.
                var termine = regola.Vincolo;
                contenuto.AppendLine($"{Texts.TermPrefix()}{termine.Quantita}{Texts.CaseSeparator()}{(termine.Unita == Unita.Mesi ? Texts.Months() : Texts.Days())}"
                    + $"{(termine.GiorniLiberi ? Texts.ClearDays() : Texts.EmptyValue())}{Texts.CaseSeparator()}{(termine.Direzione == Direzione.Indietro ? Texts.RuleBackward() : Texts.RuleForward())}"
                    + $"{Texts.EventTypePrefix()}{regola.Innesco.TipoEvento}{Texts.SuspensionPrefix()}{termine.Sospensione}{Texts.PolicyPrefix()}{termine.PoliticaId}");
                if (regola.AutomaticaDaUdienza)
                    contenuto.AppendLine(Texts.AutomaticFromHearing());
                foreach (var condizione in regola.Condizioni)
                    contenuto.AppendLine($"{Texts.ConditionPrefix()}{condizione.Descrizione}");
                if (regola.Regime is { } regime)
                    contenuto.AppendLine($"{Texts.ApplicabilityPrefix()}{regime.Nota}");
                contenuto.AppendLine();
                contenuto.AppendLine(Texts.SourcesHeader());
                foreach (var f in regola.Fonti)
                {
                    // The consulted clause appears only when ConsultataIl has a value; otherwise
                    // it adds nothing.
                    var consultata = f.ConsultataIl is { } consultataIl
                        ? $"{Texts.ConsultedPrefix()}{consultataIl.ToString(Texts.DateFormat())}{Texts.KeySeparator()}{f.ConsultataDa}{Texts.ClosingParenthesis()}"
                        : Texts.EmptyValue();
                    contenuto.AppendLine($"{Texts.Indent()}{f.Riferimento}{Texts.SourceTextSeparator()}{f.Testo}{Texts.DuplicateFolderPrefix()}" +
                        $"{(f.Url is null ? Texts.EmptyValue() : Texts.UrlPrefix() + f.Url)}" +
                        consultata +
                        $"{(f.Revisore is null ? Texts.EmptyValue() : $"{Texts.ReviewedPrefix()}{f.Revisore}{Texts.DateSeparator()}{f.VerificataIl?.ToString(Texts.DateFormat())}")}");
                }
                if (regola.QuestioniAperte.Count > 0)
                {
                    contenuto.AppendLine();
                    contenuto.AppendLine(Texts.OpenQuestionsHeader());
                    foreach (var q in regola.QuestioniAperte)
                        contenuto.AppendLine($"{Texts.Indent()}{q}");
                }
                // Activation checks run only for rules in the Approvato state, which can still be
                // activated; other states get an empty list, so no checks line is printed.
                var problemi = regola.Stato == StatoEditoriale.Approvato ? servizio.Catalogo.ControlliAttivazione(regola) : new List<string>();
                if (problemi.Count > 0)
                    contenuto.AppendLine($"{Texts.ActivationChecksPrefix()}{string.Join(Texts.ActivationChecksSeparator(), problemi)}");
                foreach (var approvazione in regola.Approvazioni)
                    contenuto.AppendLine($"{approvazione.Azione}{Texts.ActorSeparator()}{approvazione.Attore}{Texts.DateSeparator()}{approvazione.Quando.ToString(Texts.TimestampFormat())}{Texts.CaseSeparator()}{approvazione.Nota}");
                break;
        }
        // Replacing WindowsNewLine with NewLine, and then NewLine with WindowsNewLine, turns every
        // line ending into the WindowsNewLine form without doubling the ones already in it.
        pannello.Text = contenuto.ToString().Replace(Texts.WindowsNewLine(), Texts.NewLine()).Replace(Texts.NewLine(), Texts.WindowsNewLine());
    }

    private void Approva(List<object> oggetti)
    {
        // Final objects are removed first, so a mixed selection, or a list from
        // ApprovaTuttiInSospeso, acts only on pending items.
        oggetti = oggetti.Where(o => !Definitivo(o)).ToList();
        if (oggetti.Count == 0)
            return;
        // The confirmation lists one indented title per object, so the user sees exactly what will
        // be approved under their name.
        var titoli = string.Join(Texts.NewLine(), oggetti.Select(o => Texts.Indent() + (o switch
        {
            CalendarioFestivo cf => cf.Titolo,
            PoliticaComputo p => p.Titolo,
            Regola r => r.Titolo,
            _ => Texts.EmptyValue(),
        })));
        // Any answer other than Yes leaves the catalog unchanged and skips saving.
        if (MessageBox.Show(this,
            $"{Texts.ApproveQuestionPrefix()}{titoli}{Texts.ParagraphBreak()}{Texts.ApproveAsUserPrefix()}{servizio.Utente}{Texts.ApproveQuestionSuffix()}",
            Texts.ApprovalCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        var errori = new List<string>();
        // Calendars go first, then policies, then rules; OrderBy is stable, so each group keeps
        // its incoming order.
        foreach (var oggetto in oggetti.OrderBy(o => o is CalendarioFestivo ? 0 : o is PoliticaComputo ? 1 : 2))
        {
            try
            {
                switch (oggetto)
                {
                    case CalendarioFestivo cf:
                        servizio.Catalogo.ApprovaCalendario(cf.Id, cf.Versione, servizio.Utente, servizio.Aut, Texts.EmptyValue());
                        break;
                    case PoliticaComputo p:
                        servizio.Catalogo.ApprovaPolitica(p.Id, p.Versione, servizio.Utente, servizio.Aut, Texts.EmptyValue());
                        break;
                    // A draft or approvable rule is approved and then activated. If approval
                    // throws, activation is skipped. If activation throws, the approval stays in
                    // place and the error is collected.
                    case Regola { Stato: StatoEditoriale.Bozza or StatoEditoriale.Approvabile } r:
                        servizio.Catalogo.Approva(r.Id, r.Versione, servizio.Utente, servizio.Aut, Texts.EmptyValue());
                        servizio.Catalogo.Attiva(r.Id, r.Versione, servizio.Utente, servizio.Aut);
                        break;
                    // Any rule that reaches this case is in the Approvato state, because Approva
                    // kept only items that Definitivo rejects. Such a rule only needs
                    // activation.
                    case Regola r:
                        servizio.Catalogo.Attiva(r.Id, r.Versione, servizio.Utente, servizio.Aut);
                        break;
                }
            }
            catch (ErroreScadenze e)
            {
                errori.Add(e.Message);
            }
        }
        // Saving happens once after the loop, even when some items failed, so the changes that
        // succeeded are kept.
        servizio.Salva();
        if (errori.Count > 0)
            MessageBox.Show(this, string.Join(Texts.ParagraphBreak(), errori), Texts.ApprovalCaption(),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // The grid is rebuilt so the new states and colors appear and the buttons are
        // re-evaluated.
        Mostra();
    }

    private void Sospendi()
    {
        // Only the first selected row is used; the button is enabled only when that row is the
        // single selected in-force rule.
        if (Selezionati().FirstOrDefault() is not Regola regola)
            return;
        var motivo = InputDialogs.Prompt(this, Texts.SuspendTitle(), Texts.SuspendReasonPrompt(), Texts.EmptyValue());
        // A null result from the prompt ends the method with no change and no save.
        if (motivo is null)
            return;
        try
        {
            // Salva runs only if Sospendi does not throw; when it throws, the message is shown and
            // nothing is saved.
            servizio.Catalogo.Sospendi(regola.Id, regola.Versione, servizio.Utente, servizio.Aut, motivo);
            servizio.Salva();
        }
        catch (ErroreScadenze e)
        {
            MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The grid is refreshed whether the suspension succeeded or not.
        Mostra();
    }

    /// <summary>
    /// Pending objects are taken from the whole catalog, not the selection, so this approves and
    /// activates everything still pending after a single confirmation.
    /// </summary>
    private void ApprovaTuttiInSospeso() => Approva(Oggetti().Where(o => !Definitivo(o)).ToList());
}
