/*
 * Shows the hearings, dated case events and agenda entries of a set of Fascicolo objects in one
 * read-only grid ordered by date, filtered by a search box and two check boxes. LoadCases stores
 * the cases and calls Reload, which rebuilds every row from RowsFor whenever a filter or the
 * search text changes. Each grid row keeps its DeadlineRow in Tag, and the menu, key and
 * double-click handlers read it back through SelectedRow or the row index. Opening a case, showing
 * deadlines, syncing and exporting are only raised as events for the host, while rejecting a
 * proposal is done here through CaseAgenda.Attivo and then announced with ScadenzeCambiate.
 */
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using App.CalendarSync;
using Localization;
using PctCore.Dati;
using PttStile;
using StudioDesk.Scadenze;

namespace PctDesktop
{
public sealed class DeadlinePanel : UserControl
{
    /// <summary>
    /// Carries the Chiave of the case whose row was double-clicked or chosen from the menu.
    /// </summary>
    public event EventHandler<string>? FascicoloRichiesto;
    public event EventHandler? SincronizzaRichiesto;
    public event EventHandler? EsportaRichiesto;
    /// <summary>
    /// Raised from the context menu with the whole Fascicolo of the selected row, not its key.
    /// </summary>
    public event EventHandler<Fascicolo>? ScadenzeRichieste;
    /// <summary>
    /// Raised after every confirmed rejection attempt, including one that failed and showed a
    /// warning.
    /// </summary>
    public event EventHandler? ScadenzeCambiate;

    /// <summary>
    /// Public and created hidden; the control adds only the grid frame to its own Controls, so the
    /// filter bar appears only where a host places and shows it.
    /// </summary>
    public readonly FlowLayoutPanel FilterPanel;
    readonly DataGridView grid;
    readonly CheckBox showPastCheck, showOthersCheck;
    readonly Label countLabel;
    /// <summary>
    /// Kept as the sequence passed in and enumerated again on each Reload, so a lazy query is
    /// re-run on every filter change.
    /// </summary>
    IEnumerable<Fascicolo> cases = [];
    readonly RuleSearchBox searchBox;

    public DeadlinePanel()
    {
        FilterPanel = new()
        {
	        Dock      = DockStyle.Top,
	        WrapContents = false,
	        BackColor = Theme.PageBackground,
	        Padding   = new(12, 12, 12, 2),
	        Visible   = false
        };
        grid = new();
        showPastCheck = new CheckBox { Text = Texts.jc(), AutoSize = true, Margin = new(4, 12, 0, 0) };
        showOthersCheck = new CheckBox { Text = Texts.jD(), AutoSize = true, Checked = true, Margin = new(16, 12, 0, 0) };
        countLabel = new Label { AutoSize = true, Margin = new(20, 13, 0, 0), Font = Theme.Semibold(9.5f) };
        searchBox = new(Texts.jd()) { Size = new(320, 36), Margin = new(0, 0, 12, 0) };

        Dock = DockStyle.Fill;
        BackColor = Theme.PageBackground;

        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        GridStyler.StyleGrid(grid);

        // Each tuple gives a column name and header; they are equal except in the seventh column.
        // Rows.Add in Reload supplies its eleven values in this same order.
        foreach ((string name, string header) in new[] { (Texts.jE(), Texts.jE()), (Texts.je(), Texts.je()), (Texts.jF(), Texts.jF()), (Texts.b(), Texts.b()),
	        (Texts.di(), Texts.di()), (Texts.jf(), Texts.jf()), (Texts.jG(), Texts.jg()), (Texts.dK(), Texts.dK()), (Texts.jH(), Texts.jH()), (Texts.FX(), Texts.FX()), (Texts.Ho(),Texts.Ho()) })
        {
	        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
        }
        // Eleven widths, one per column in the order added above.
        GridStyler.AutoSizeColumns(grid, 45f, 105f, 45f, 70f, 150f, 150f, 40f, 95f, 250f, 210f, 120f);
        grid.Columns[Texts.jE()]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns[Texts.jE()]!.DefaultCellStyle.ForeColor = Theme.Success;
        grid.Columns[Texts.jE()]!.ToolTipText = Texts.jh();
        GridStyler.AddStatusIconCell(grid, Texts.jE());
        grid.ShowCellToolTips = true;
        GridBorderPainter.ApplyBorders(grid);
        grid.CellDoubleClick += OnRowDoubleClick;

        ContextMenuStrip menu = new();
        // The reject item is kept so the Opening handler can enable it and change its text per
        // row.
        ToolStripMenuItem rejectItem = (ToolStripMenuItem)menu.Items.Add(Texts.jI(), null, OnRejectClick)!;
        ToolStripItem deadlinesItem = menu.Items.Add(Texts.ji(), null, OnDeadlinesClick)!;
        menu.Items.Add(Texts.jJ(), null, OnOpenCaseClick);
        // Cancels the menu when nothing is selected, so the handlers below can count on
        // SelectedRow; rejecting is enabled only for rows that carry a PropostaId.
        menu.Opening += (_, e) =>
        {
            DeadlineRow? r = SelectedRow();
            if (r is null) { e.Cancel = true; return; }
            rejectItem.Enabled = r.PropostaId is not null;
            rejectItem.Text    = r.PropostaId is not null ? Texts.jI() : r.Tipo == Texts.BB() ? Texts.QQ() : Texts.Qp();
            deadlinesItem.Visible = true;
        };
        grid.ContextMenuStrip = menu;
        // Right-click selection must happen before the menu opens, otherwise Opening would read
        // the previous or no selection.
        grid.CellMouseDown += OnCellMouseDown;
        grid.KeyDown += OnGridKeyDown;

        showPastCheck.CheckedChanged += OnShowPastChanged;
        showOthersCheck.CheckedChanged += OnShowOthersChanged;
        searchBox.Input.TextChanged += OnSearchChanged;
        GlyphButton syncButton = new(Texts.jj(), Glifo.Google) { Margin = new(20, 4, 4, 4) };
        syncButton.Click += OnSyncClick;
        GlyphButton exportButton = new(Texts.jK(), Glifo.Calendario) { Margin = new(4, 4, 4, 4) };
        exportButton.Click += OnExportClick;
        FilterPanel.Controls.AddRange([
	        searchBox,
	        showPastCheck,
	        showOthersCheck,
	        countLabel,
	        new Label { Text = Texts.jk(), AutoSize = true, ForeColor = Theme.Muted, Margin = new(20, 13, 0, 0) },
	        syncButton,
	        exportButton,
        ]);

        GroupPanel frame = new() { Dock = DockStyle.Fill };
        frame.Controls.Add(grid);
        Controls.Add(frame);
    }

    /// <summary>Mostra le udienze e le scadenze dei fascicoli ricevuti, in ordine
    /// di data crescente.</summary>
    public void LoadCases(IEnumerable<Fascicolo> fascicoli)
    {
        cases = fascicoli;
        Reload();
    }

    /// <summary>La riga selezionata, se ce n'è una.</summary>
    DeadlineRow? SelectedRow() => grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as DeadlineRow : null;

    /// <summary>Ripudia la proposta della riga selezionata, dopo conferma.</summary>
    void RejectProposal()
    {
	    DeadlineRow? r = SelectedRow();
	    // Does nothing unless the row came from an agenda entry with a proposal and an active
	    // CaseAgenda exists.
	    if (r?.PropostaId is not { } id || CaseAgenda.Attivo is not { } app) return;
	    if (MessageBox.Show(this,
		Texts.jL() + r.Descrizione
		+ Texts.jl() + r.Data.ToString(Texts.Y())
		+ Texts.N() + r.Case.Rg
		+ Texts.jM(),
		Texts.jm(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
	    try
	    {
		    // First throws when the id is no longer in the archive; the catch below turns that,
		    // like any failure while removing, revising or saving, into a warning.
		    Proposta pr = app.Archivio.Proposte.First(p => p.Id == id);
		    // A proposal already sent to the calendar, even with an error state, is removed from
		    // the agenda before being marked Ripudia.
		    if (pr.Calendario is StatoCalendario.Google or StatoCalendario.GoogleErrore)
			    app.Scadenzario.TogliDallAgenda(app.Utente!, pr.Id, app.Agenda!, Texts.jN());
		    app.Scadenzario.Rivedi(app.Utente!, pr.Id, pr.Revisione, Decisione.Ripudia, Texts.jN());
		    app.Salva();
	    }
	    catch (Exception exc)
	    {
		    MessageBox.Show(this, Texts.jn() + exc.Message, Texts.jm(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
	    }
	    // Runs after the try/catch, so listeners refresh whether or not the rejection succeeded.
	    ScadenzeCambiate?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Le righe di un fascicolo: udienze, eventi con data e voci d'agenda.</summary>
    static IEnumerable<DeadlineRow> RowsFor(Fascicolo fascicolo)
    {
	    // Hearing rows keep their time when ConOra is set and are the only rows whose Tipo is jV,
	    // which the others filter and the count rely on.
	    foreach (Udienza udienza in fascicolo.Udienze())
		    yield return new(udienza.Data, udienza.ConOra, Texts.jV(), udienza.Discussione, fascicolo, CalendarExport.CaseDateKey(fascicolo, udienza.Data), udienza.Sezione, udienza.Esito);
	    foreach (Evento evento in fascicolo.Eventi)
	    {
		    // Only events whose description starts with the kK text and that have a Giorno become
		    // rows.
		    if (!evento.Descrizione.StartsWith(Texts.kK()) || evento.Giorno is not { } giorno) continue;
		    // Shows the text after the first ReferenceLabel occurrence, or the whole description
		    // when that label is absent.
		    yield return new(giorno, false, Texts.BB(), (evento.Descrizione.Split(Texts.ReferenceLabel(), 2, StringSplitOptions.None) is [_, var resto] ? resto : evento.Descrizione), fascicolo, CalendarExport.EventKey(fascicolo, evento), Texts.EmptyValue(), Texts.EmptyValue());
	    }
	    // Agenda entries become midnight, untimed rows; they are the only rows given a PropostaId,
	    // and entries to be reviewed show the Qq text in the Esito column.
	    foreach (VoceAgenda voce in CaseAgenda.AgendaEntriesFor(fascicolo))
		    yield return new(voce.Data.ToDateTime(TimeOnly.MinValue), false,
			    Texts.BB(), CaseAgenda.FormatAgendaLine(voce), fascicolo, CalendarExport.AgendaEntryKey(fascicolo, voce), Texts.EmptyValue(), voce.DaRivedere ? Texts.Qq() : Texts.EmptyValue(), voce.PropostaId);
    }

    void Reload()
    {
	    DateTime today = DateTime.Today;
	    string[] keywords = Keywords(searchBox.Input.Text);
	    // Past rows appear when the check box is ticked or when any search word is typed, so a
	    // search covers the whole history. Because today is midnight, a timed row later today
	    // still passes the date test.
	    List<DeadlineRow> rows = [.. cases.SelectMany(RowsFor)
		    .Where(row => (showPastCheck.Checked || keywords.Length > 0 || row.Data >= today)
			    && (showOthersCheck.Checked || row.Tipo == Texts.jV()))
		    .Where(row => keywords.Length == 0 || Matches(row, keywords))
		    .OrderBy(row => row.Data)];
	    // Rows are rebuilt from scratch, so selection is lost on each reload.
	    grid.Rows.Clear();

        // Items already on the calendar are keyed by the row Id built by the CalendarExport key methods.
        HashSet<string> synced = CredentialStore.IdSincronizzati();
        foreach (DeadlineRow item in rows)
        {
	        Fascicolo f = item.Case;
	        // Takes the first detail line starting with the QP text and drops its first nine
	        // characters.
	        string? detail = f.Dettaglio.FirstOrDefault(s => s.StartsWith(Texts.QP()))?[9..] ?? Texts.EmptyValue();
	        DataGridViewRow r = grid.Rows[grid.Rows.Add(
		        synced.Contains(item.Id) ? Texts.jO() : Texts.EmptyValue(), item.Data.ToString(Texts.z()), item.IsTimed ? item.Data.ToString(Texts.IF()) : Texts.EmptyValue(),
		        item.Tipo, f.CorteBreve, detail, item.Sezione, f.Rg, f.Parti,
		        item.Descrizione, item.Esito)];
	        r.Tag = item;
	        // Rows of Tipo BB get their own text colour, but a past row's Muted colour set below
	        // replaces it.
	        if (item.Tipo == Texts.BB()) r.DefaultCellStyle.ForeColor = Theme.PositiveText;
	        // Today's rows are flagged by background, keeping their text colour; only earlier days
	        // are greyed.
	        if (item.Data.Date == today) r.DefaultCellStyle.BackColor = Theme.ErrorBackground;
	        else if (item.Data < today) r.DefaultCellStyle.ForeColor = Theme.Muted;
        }
        // Leaves no row selected, so the context menu stays closed until a row is clicked.
        if (grid.Rows.Count > 0) grid.ClearSelection();
        // Counts the jV rows and the BB rows among the filtered rows, with the jp suffix appended
        // while a search is active.
        countLabel.Text = $"{rows.Count(row => row.Tipo == Texts.jV())}{Texts.jo()}{rows.Count(row => row.Tipo == Texts.BB())}{Texts.jP()}"
	        + (keywords.Length > 0 ? Texts.jp() : Texts.EmptyValue());
    }

    /// <summary>Testo normalizzato per la ricerca: minuscolo, senza accenti.</summary>
    static string Normalize(string text)
      => new([.. text.ToLowerInvariant().Normalize(NormalizationForm.FormD)
	      .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)]);

    /// <summary>Le parole digitate, normalizzate come tutto il resto.</summary>
    static string[] Keywords(string text)
      => Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Vera se *ogni* parola digitata compare tra i campi della riga,
    /// in qualunque ordine; il confronto avviene su testo normalizzato.</summary>
    static bool Matches(DeadlineRow row, string[] keywords)
    {
	    Fascicolo fascicolo = row.Case;
	    // Same detail extraction as in Reload, so searching matches what the grid shows, plus the
	    // full Corte and a second date format.
	    string detail = fascicolo.Dettaglio.FirstOrDefault(s => s.StartsWith(Texts.QP()))?[9..] ?? Texts.EmptyValue();
	    string text = Normalize(string.Join(Texts.CaseSeparator(), [row.Data.ToString(Texts.Y()), row.Data.ToString(Texts.jQ()),
		    row.Tipo, fascicolo.Corte, fascicolo.CorteBreve, detail, row.Sezione, fascicolo.Rg, fascicolo.Parti, row.Descrizione, row.Esito]));
	    // Each word is a plain substring test on the joined text: typing "foo bar" matches a row
	    // only if both appear somewhere, in either order. Normalize lowercases and strips accents,
	    // so "Città" is searched as "citta".
	    return keywords.All(text.Contains);
    }

    /// <summary>Doppio clic sulla riga: apre il fascicolo.</summary>
    void OnRowDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
	    // Header double-clicks have a negative row index and are ignored.
	    if (e.RowIndex < 0) return;
	    if (grid.Rows[e.RowIndex].Tag is DeadlineRow row) FascicoloRichiesto?.Invoke(this, row.Case.Chiave);
    }

    /// <summary>
    /// The menu item and the Delete key share this method and its guards.
    /// </summary>
    void OnRejectClick(object? sender, EventArgs e) => RejectProposal();

    void OnDeadlinesClick(object? sender, EventArgs e)
    {
	    DeadlineRow? r = SelectedRow();
	    if (r is not null) ScadenzeRichieste?.Invoke(this, r.Case);
    }

    void OnOpenCaseClick(object? sender, EventArgs e)
    {
	    DeadlineRow? r = SelectedRow();
	    if (r is not null) FascicoloRichiesto?.Invoke(this, r.Case.Chiave);
    }

    /// <summary>Il tasto destro seleziona la riga *prima* del menu.</summary>
    void OnCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
	    // Only right clicks on data rows change the selection; left clicks keep the grid's own
	    // behaviour.
	    if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
	    grid.ClearSelection();
	    grid.Rows[e.RowIndex].Selected = true;
    }

    /// <summary>Canc: ripudia la proposta selezionata, come la voce di menu.</summary>
    void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
	    if (e.KeyCode != Keys.Delete) return;
	    DeadlineRow? r = SelectedRow();
	    // Delete on a row without a proposal is left unhandled and does nothing here.
	    if (r?.PropostaId is null) return;
	    e.Handled = true;
	    RejectProposal();
    }

    /// <summary>
    /// Each filter change rebuilds the grid from the stored cases.
    /// </summary>
    void OnShowPastChanged(object? sender, EventArgs e) => Reload();
    void OnShowOthersChanged(object? sender, EventArgs e) => Reload();
    void OnSearchChanged(object? sender, EventArgs e) => Reload();
    void OnSyncClick(object? sender, EventArgs e) => SincronizzaRichiesto?.Invoke(this, EventArgs.Empty);
    void OnExportClick(object? sender, EventArgs e) => EsportaRichiesto?.Invoke(this, EventArgs.Empty);

/// <summary>Una riga della tabella delle scadenze; *Sezione* vale per le udienze
/// e resta vuota altrove.</summary>
private sealed record DeadlineRow(DateTime Data, bool IsTimed, string Tipo, string Descrizione, Fascicolo Case, string Id, string Sezione = "", string Esito = "", string? PropostaId = null);
}
}
