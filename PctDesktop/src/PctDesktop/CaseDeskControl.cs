/*
 * Shows the cases of an Archivio in a filterable, sortable grid, with a detail text, an events
 * grid and action buttons for the selected case. LoadArchive rebuilds the backing DataTable from
 * the archive and restores the previous filters and selection. ApplyFilters turns the search box
 * and the two combos into a RowFilter on the DataView and recomputes Conteggio. A selection change
 * refreshes the detail and restarts a 3-second timer that marks the case as read and saves the
 * read marks through the archive. Buttons, menus and cell clicks do no work here: they raise
 * events carrying the selected case or event.
 */
using System.ComponentModel;
using System.Data;
using Localization;
using PctCore;
using PctCore.Dati;

namespace PctDesktop;

/// <summary>Intestazione con conteggio + griglia fascicoli (con filtri) + pannello dettaglio (con
/// azioni).</summary>
public sealed class CaseDeskControl : UserControl {
    /// <summary>
    /// Public so the host can place the search box, the filters and the toolbar buttons. The
    /// constructor fills it but never adds it to this control's own Controls.
    /// </summary>
    public readonly FlowLayoutPanel ToolbarPanel = new() {
        Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Theme.PageBackground,
        Padding = new Padding(12, 12, 12, 2)
    };

    /// <summary>
    /// One row per case, rebuilt by LoadArchive. The constructor defines the columns, and
    /// ConfigureColumns hides the internal ones after binding.
    /// </summary>
    readonly DataTable casesTable = new();
    /// <summary>
    /// The grid binds to this view, not to the table. Sorting and filtering change only the view's
    /// Sort and RowFilter, so the rows themselves stay untouched.
    /// </summary>
    readonly DataView casesView;
    readonly DataGridView casesGrid = new();
    readonly RuleSearchBox searchBox = new(Texts.jq());
    readonly SelectionCombo courtFilter = new() { Width = 220 }, viewFilter = new() { Width = 210 };
    /// <summary>
    /// These are the fixed leading entries of viewFilter. Index 0 adds no filter, and indexes 1 and
    /// 2 each add one fixed filter in ApplyFilters. Entries from index 3 on map to registri by
    /// subtracting this array's length.
    /// </summary>
    static readonly object[] ViewFilterItems = [Texts.kk(), Texts.kL(), Texts.kl()];

    readonly TextBox detailText = new() {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None, BackColor = Color.White, Font = Theme.Regular(9.5f), ForeColor = Theme.Text
    };
    readonly DataGridView eventsGrid = new();
    readonly GroupPanel detailPanel = new(Texts.jR(), PttStile.Glifo.Documento) { Dock = DockStyle.Fill };
    readonly System.Windows.Forms.Timer readTimer = new() { Interval = 3000 }; // controllo "in evidenza" periodico
    /// <summary>Fascicoli monitorati, già unificati per chiave (eventuali duplicati vengono fusi tenendo
    /// il primo).</summary>
    Dictionary<string, Fascicolo> cases = new();
    /// <summary>
    /// The stored strings are compared ordinally with UltimaNovita and PrimaVista, so what counts
    /// as read depends on the strings' text order.
    /// </summary>
    Dictionary<string, string> readMarks = new(); // chiave → momento della lettura (persiste nell'archivio)
    Archivio? archive; // archivio corrente: serve a salvare le letture
    /// <summary>
    /// LoadArchive sets this back to false so the next binding lays out the columns again.
    /// </summary>
    bool columnsConfigured; // guardia per non rifare le impostazioni ad ogni binding della griglia
    /// <summary>
    /// Recomputed on every ApplyFilters call, which then raises ConteggioCambiato.
    /// </summary>
    public string Conteggio { get; private set; } = Texts.EmptyValue();

    /// <summary>
    /// Raised from a click in the document column, a double click on an event row, or the
    /// open-document button, and only for events that have an IdDocumento.
    /// </summary>
    public event EventHandler<Evento>? DocumentoRichiesto;
    public event EventHandler? DocumentiFascicoloRichiesti;
    public event EventHandler? ConteggioCambiato;
    public event EventHandler<Fascicolo>? FascicoloAperto;
    public event EventHandler<bool>? CartellaRichiesta; // true = scegliere di nuovo la cartella da abbinare
    public event EventHandler? EsportaRichiesto;
    /// <summary>
    /// The flag is false from the notification button and true from the notification-deadlines
    /// button.
    /// </summary>
    public event EventHandler<(Fascicolo, bool)>? NotificaRichiesta;
    public event EventHandler<Fascicolo>? AggiornaFascicoloRichiesto;
    public event EventHandler<Fascicolo>? DepositoAttoRichiesto;
    public event EventHandler<Fascicolo>? VisibilitaRichiesta;
    public event EventHandler<Fascicolo>? ScadenzeRichieste;
    public event EventHandler<(Fascicolo, Evento)>? ScadenzeDaEvento;

    /// <summary>
    /// Holds every button made by CreateCaseButton. ShowDetail enables them all together whenever a
    /// case is selected.
    /// </summary>
    readonly List<GlyphButton> caseButtons = [];
    GlyphButton? openDocumentButton;
    /// <summary>
    /// Distinct Registro values in sorted order. They are kept parallel to the viewFilter entries
    /// that follow ViewFilterItems, which ApplyFilters relies on when it maps an index back to a
    /// code.
    /// </summary>
    List<string> registri = [];
    /// <summary>
    /// Keys of the cases whose linked folder currently exists on disk. IsUnlinked reads this set
    /// for every row of the folder action cell.
    /// </summary>
    HashSet<string> linkedKeys = new();

    /// <summary>
    /// The constructor builds the table schema, the view, both grids, the menus, the action buttons
    /// and the split layout, then wires the handlers.
    /// </summary>
    public CaseDeskControl() {
        Dock = DockStyle.Fill;
        BackColor = Theme.PageBackground;
        // Year and number are int columns, so they sort numerically. The three DateTime columns
        // stay DBNull when a case has no such date.
        foreach ((string name, Type type) in new (string, Type)[] {
            (Texts.jr(), typeof(string)), (Texts.jS(), typeof(bool)), (Texts.js(), typeof(string)), (Texts.di(), typeof(string)),
            (Texts.jT(), typeof(string)), (Texts.gS(), typeof(string)), (Texts.gT(), typeof(int)), (Texts.jt(), typeof(int)),
            (Texts.jH(), typeof(string)), (Texts.jU(), typeof(string)), (Texts.ju(), typeof(string)), (Texts.d(), typeof(string)),
            (Texts.jV(), typeof(DateTime)), (Texts.jv(), typeof(string)), (Texts.jW(), typeof(DateTime)), (Texts.jw(), typeof(DateTime)),
            (Texts.jX(), typeof(string)) })
            casesTable.Columns.Add(name, type);
        // The view starts with a default sort, which OnCasesHeaderClick later replaces.
        casesView = new DataView(casesTable) { Sort = Texts.jx() };

        searchBox.Size = new Size(300, 36);
        viewFilter.Items.AddRange(ViewFilterItems);
        // Index 0 is selected before the SelectedIndexChanged handler is attached, so this does
        // not run ApplyFilters.
        viewFilter.SelectedIndex = 0;
        viewFilter.Margin = new Padding(4, 4, 18, 4);
        ToolbarPanel.Controls.AddRange(new Control[] {
            searchBox, courtFilter, viewFilter,
            CreateToolbarButton(Texts.jY(), PttStile.Glifo.Letto, OnMarkReadClick),
            CreateToolbarButton(Texts.jy(), PttStile.Glifo.TuttiLetti, OnMarkAllReadClick),
            CreateToolbarButton(Texts.jZ(), PttStile.Glifo.Calendario, OnExportClick) });

        casesGrid.Dock = DockStyle.Fill;
        casesGrid.ReadOnly = true;
        casesGrid.AllowUserToAddRows = false;
        casesGrid.AllowUserToDeleteRows = false;
        casesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        casesGrid.MultiSelect = false;
        casesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        GridStyler.StyleGrid(casesGrid);
        GridStyler.AddBadgeColumn(casesGrid, Texts.js(), Texts.jw(), Texts.jS());
        // This is an unbound extra column that does not exist in casesTable. ConfigureColumns
        // excludes it from sorting, and OnCasesCellClick treats a click on it as a folder request.
        casesGrid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = Texts.jz(), HeaderText = Texts.KA(), SortMode = DataGridViewColumnSortMode.NotSortable, ToolTipText = Texts.Ka()
        });
        // IsUnlinked is passed as the per-row predicate for the action cell in the column just
        // added.
        GridStyler.AddActionCell(casesGrid, Texts.jz(), PttStile.Glifo.Cartella, Texts.KB(), Texts.IU(), IsUnlinked);
        GridBorderPainter.ApplyBorders(casesGrid);
        casesGrid.CellClick += OnCasesCellClick;
        var casesMenu = new ContextMenuStrip();
        casesMenu.Items.Add(Texts.Kb(), null, OnOpenFolderMenuClick);
        casesMenu.Items.Add(Texts.KC(), null, OnChangeFolderMenuClick);
        casesGrid.ContextMenuStrip = casesMenu;
        casesGrid.CellMouseDown += OnCasesCellMouseDown;
        casesGrid.DataSource = casesView;
        // Column setup waits until binding has produced the grid columns. The columnsConfigured
        // guard keeps later bindings from redoing it.
        casesGrid.DataBindingComplete += OnCasesBindingComplete;
        casesGrid.ColumnHeaderMouseClick += OnCasesHeaderClick;
        casesGrid.SelectionChanged += OnCasesSelectionChanged;
        readTimer.Tick += OnReadTimerTick;
        var casesPanel = new GroupPanel { Dock = DockStyle.Fill };
        casesPanel.Controls.Add(casesGrid);
        detailPanel.Controls.Add(detailText);

        eventsGrid.Dock = DockStyle.Fill;
        eventsGrid.ReadOnly = true;
        eventsGrid.AllowUserToAddRows = false;
        eventsGrid.AllowUserToDeleteRows = false;
        eventsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        eventsGrid.MultiSelect = false;
        GridStyler.StyleGrid(eventsGrid);
        eventsGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.White;
        eventsGrid.RowTemplate.Height = 30;
        foreach ((string name, string header) in new[] {
            (Texts.Kc(), Texts.EmptyValue()), (Texts.je(), Texts.KD()), (Texts.FX(), Texts.BD()),
            (Texts.b(), Texts.b()), (Texts.dQ(), Texts.dQ()), (Texts.Kd(), Texts.KE()) })
            eventsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
        eventsGrid.Columns[Texts.dQ()]!.ToolTipText = Texts.Ke();
        GridStyler.AutoSizeColumns(eventsGrid, new[] { 3f, 10f, 56f, 16f, 10f, 5f });
        eventsGrid.ShowCellToolTips = true;
        // The first and last event columns are handed to the glyph renderer: the new-event mark
        // and the document mark filled in by ShowDetail.
        GridStyler.AddGlyphColumn(eventsGrid, Texts.Kc(), Texts.Kd());
        GridBorderPainter.ApplyBorders(eventsGrid);
        eventsGrid.CellClick += OnEventsCellClick;
        eventsGrid.CellDoubleClick += OnEventsCellDoubleClick;
        var eventsMenu = new ContextMenuStrip();
        eventsMenu.Items.Add(Texts.KF(), null, OnDeadlinesFromEventClick);
        // The menu is cancelled in OnEventsMenuOpening unless the selected event has a Giorno.
        eventsMenu.Opening += OnEventsMenuOpening;
        eventsGrid.ContextMenuStrip = eventsMenu;
        eventsGrid.CellMouseDown += OnEventsCellMouseDown;
        var eventsPanel = new GroupPanel(Texts.Kf(), PttStile.Glifo.Calendario) { Dock = DockStyle.Fill };
        eventsPanel.Controls.Add(eventsGrid);
        eventsGrid.SelectionChanged += OnEventsSelectionChanged;

        var actionsPanel = new GroupPanel(Texts.KG(), PttStile.Glifo.Impostazioni) { Dock = DockStyle.Fill };
        var actions = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            BackColor = Color.White, Padding = new Padding(12, 6, 12, 8)
        };
        // This is the default top-to-bottom order of the actions. OpenDocumentButton is created on
        // its first use, here.
        actions.Controls.AddRange(new Control[] {
            CreateCaseButton(Texts.IX(), PttStile.Glifo.Aggiorna, RequestUpdate),
            CreateCaseButton(Texts.BS(), PttStile.Glifo.Calendario, RequestDeadlines),
            OpenDocumentButton,
            CreateCaseButton(Texts.Kg(), PttStile.Glifo.Scarica, RequestDocuments),
            CreateCaseButton(Texts.IY(), PttStile.Glifo.Cartella, RequestFolder) });
        if (AppFlags.Notifiche)
            actions.Controls.AddRange(new Control[] {
                CreateCaseButton(Texts.KH(), PttStile.Glifo.Documento, RequestNotification),
                CreateCaseButton(Texts.Kh(), PttStile.Glifo.Documento, RequestNotificationDeadlines) });
        // Without notifications, the children are update 0, deadlines 1, open document 2,
        // documents 3 and folder 4. Inserting deposit at 4 and then visibility at 5 places both
        // between the documents and folder buttons, ahead of any notification buttons.
        if (AppFlags.Deposito) {
            GlyphButton deposit = CreateCaseButton(Texts.KI(), PttStile.Glifo.Salva, RequestDeposit);
            actions.Controls.Add(deposit);
            actions.Controls.SetChildIndex(deposit, 4);
            GlyphButton visibility = CreateCaseButton(Texts.Ki(), PttStile.Glifo.Documento, RequestVisibility);
            actions.Controls.Add(visibility);
            actions.Controls.SetChildIndex(visibility, 5);
        }
        actionsPanel.Controls.Add(actions);

        // Cases sit above everything else. The lower half holds the detail on the left and a
        // second split on the right, with events on its left and actions on its right.
        var innerSplit = new SplitContainer { Dock = DockStyle.Fill, BackColor = Theme.PageBackground, SplitterWidth = 8 };
        innerSplit.Panel1.Controls.Add(eventsPanel);
        innerSplit.Panel2.Controls.Add(actionsPanel);
        var middleSplit = new SplitContainer { Dock = DockStyle.Fill, BackColor = Theme.PageBackground, SplitterWidth = 8 };
        middleSplit.Panel1.Controls.Add(detailPanel);
        middleSplit.Panel2.Controls.Add(innerSplit);
        var outerSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Theme.PageBackground, SplitterWidth = 8 };
        outerSplit.Panel1.Controls.Add(casesPanel);
        outerSplit.Panel2.Controls.Add(middleSplit);
        Controls.Add(outerSplit);
        // Splitter distances are set once, at the first size with a real height (under Mono, Load
        // comes at 200x0). The events pane keeps at least 200 pixels.
        void PlaceSplitters(object? sender, EventArgs e) {
            if (outerSplit.Height <= 0) return;
            // Both handlers are removed on the first real height, so the layout is set only once.
            Load -= PlaceSplitters; SizeChanged -= PlaceSplitters;
            // For a 600-pixel height, the cases pane gets 300.
            outerSplit.SplitterDistance = (int)(outerSplit.Height * 0.5);
            // For a 1000-pixel width, the detail pane gets 280.
            middleSplit.SplitterDistance = (int)(middleSplit.Width * 0.28);
            // The actions pane is offered about 230 scaled pixels.
            innerSplit.SplitterDistance = Math.Max(200, innerSplit.Width - Theme.Scale(innerSplit, 230f));
        }
        // Both events are hooked because either one may be the first to arrive with a real height.
        Load += PlaceSplitters; SizeChanged += PlaceSplitters;
        searchBox.Input.TextChanged += OnSearchTextChanged;
        courtFilter.SelectedIndexChanged += OnCourtFilterChanged;
        viewFilter.SelectedIndexChanged += OnViewFilterChanged;
        // With no case selected yet, this disables the case buttons and shows the placeholder
        // text.
        ShowDetail();
    }

    /// <summary>
    /// Created lazily so the constructor's button list and ShowDetail share the same instance. It
    /// is also registered in caseButtons.
    /// </summary>
    GlyphButton OpenDocumentButton => openDocumentButton ?? (openDocumentButton = CreateCaseButton(Texts.KJ(), PttStile.Glifo.Documenti, OpenSelectedDocument));

    static GlyphButton CreateToolbarButton(string caption, PttStile.Glifo glyph, EventHandler onClick) {
        GlyphButton button = new(caption, glyph) { Margin = new Padding(4, 4, 4, 4) };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Each button starts disabled. Its click reads the selection at click time and does nothing
    /// when no case is selected.
    /// </summary>
    GlyphButton CreateCaseButton(string caption, PttStile.Glifo glyph, Action<Fascicolo> action) {
        GlyphButton button = new(caption, glyph) { Margin = new Padding(0, 0, 0, 8), Enabled = false };
        button.Click += (_, _) => { if (SelectedCase() is { } selected) action(selected); };
        caseButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Relies on the Evento that ShowDetail stores in each row's Tag.
    /// </summary>
    Evento? SelectedEvent() => eventsGrid.SelectedRows.Count > 0 ? eventsGrid.SelectedRows[0].Tag as Evento : null;

    /// <summary>
    /// Falls back to CurrentRow when nothing is selected. It returns null when the row is not bound
    /// or its key column is missing from cases.
    /// </summary>
    public Fascicolo? SelectedCase() {
        DataGridViewRow? row = casesGrid.SelectedRows.Count > 0 ? casesGrid.SelectedRows[0] : casesGrid.CurrentRow;
        return row?.DataBoundItem is DataRowView view && cases.TryGetValue((string)view[Texts.jr()], out Fascicolo? found) ? found : null;
    }

    public IEnumerable<Fascicolo> Fascicoli => cases.Values;

    /// <summary>
    /// Does nothing before the first LoadArchive. Pairs whose folder no longer exists are left out,
    /// and the repaint redraws the action cells.
    /// </summary>
    public void RefreshLinkedKeys() {
        if (archive == null) return;
        linkedKeys = archive.CartelleAbbinate().Where(pair => Directory.Exists(pair.Value)).Select(pair => pair.Key).ToHashSet();
        casesGrid.Invalidate();
    }

    /// <summary>
    /// Only cases that are still unread get the current time, formatted with Texts.kC(). The
    /// archive is saved only when at least one mark changed. Afterwards every table row is
    /// rechecked, not only the passed cases, and ApplyFilters runs so that the unread filter and
    /// the count follow the change.
    /// </summary>
    void MarkAsRead(IEnumerable<Fascicolo> fascicoli) {
        if (archive == null) return;
        string now = DateTime.Now.ToString(Texts.kC());
        bool changed = false;
        foreach (Fascicolo fascicolo in fascicoli.Where(HasUnread))
        { readMarks[fascicolo.Chiave] = now; changed = true; }
        if (!changed) return;
        archive.SalvaLetti(readMarks);
        foreach (DataRow row in casesTable.Rows)
            if (!HasUnread(cases[(string)row[Texts.jr()]]))
            { row[Texts.jS()] = false; row[Texts.js()] = Texts.Ko(); }
        casesGrid.Invalidate();
        ApplyFilters();
    }

    /// <summary>Carica i fascicoli dell'archivio e li popola in tabella.</summary>
    public void LoadArchive(Archivio newArchive) {
        // Set before RefreshLinkedKeys, which returns early while archive is null.
        archive = newArchive;
        RefreshLinkedKeys();
        // ricordo il fascicolo selezionato (se c'è) per non perdere la selezione nel refresh
        string? selectedKey = SelectedCase()?.Chiave;
        // Replaced before the rows are built, because HasUnread reads these marks.
        readMarks = newArchive.Letti();
        // chiave → fascicolo: se l'archivio riporta più voci con la stessa chiave si conserva la prima.
        cases = newArchive.Fascicoli().GroupBy(fascicolo => fascicolo.Chiave).ToDictionary(group => group.Key, group => group.First());
        // Saved before the combo items are cleared further down.
        string? selectedCourt = courtFilter.SelectedItem as string;

        casesGrid.DataSource = null; casesTable.Rows.Clear(); casesTable.BeginLoadData();
        // Taken once so every case is compared against the same day.
        DateTime today = DateTime.Today;
        foreach (Fascicolo fascicolo in cases.Values)
        {
            DataRow row = casesTable.NewRow();
            row[Texts.jr()] = fascicolo.Chiave;
            bool unread = HasUnread(fascicolo);
            row[Texts.jS()] = unread;
            row[Texts.js()] = unread ? Texts.KP() : Texts.Ko();
            row[Texts.di()] = fascicolo.CorteBreve;
            row[Texts.jT()] = fascicolo.Rg;
            row[Texts.gS()] = fascicolo.Registro;
            row[Texts.jH()] = fascicolo.Parti;
            row[Texts.d()] = fascicolo.Stato;
            // The count of 2 gives at most two pieces. When Parti has no separator, the resistant
            // column falls back to the empty value.
            string[] parti = fascicolo.Parti.Split(Texts.Kp(), 2);
            row[Texts.jU()] = fascicolo.Proponente.Length > 0 ? fascicolo.Proponente : parti[0];
            row[Texts.ju()] = fascicolo.Resistente.Length > 0 ? fascicolo.Resistente : parti.ElementAtOrDefault(1) ?? Texts.EmptyValue();
            // A year that does not parse becomes 0.
            row[Texts.gT()] = int.TryParse(fascicolo.Anno, out int anno) ? anno : 0;
            // Only the part before the first '-' counts, so "123-1" gives 123 and a non-numeric
            // number gives 0.
            row[Texts.jt()] = int.TryParse(fascicolo.Numero.Split('-')[0], out int numero) ? numero : 0;
            // The next hearing is the earliest one dated today or later. With none, the column
            // stays DBNull.
            if (fascicolo.Udienze().Where(udienza => udienza.Data >= today).OrderBy(udienza => udienza.Data).FirstOrDefault() is { } prossimaUdienza)
                row[Texts.jV()] = prossimaUdienza.Data;
            // Events whose description starts with either of the two prefixes that ShowDetail
            // colours are left out. An event's date comes from DataRegistrazione when DataPct
            // parses it, otherwise from Giorno, and undated events are dropped.
            List<(Evento Voce, DateTime? Data)> datati = fascicolo.Eventi
                .Where(evento => !evento.Descrizione.StartsWith(Texts.kj()) && !evento.Descrizione.StartsWith(Texts.kK()))
                .Select(evento => (evento, evento.DataRegistrazione.DataPct()?.Item1 ?? evento.Giorno)).Where(voce => voce.Item2 is { }).ToList();
            // On an empty list this yields the default tuple, whose Voce is null, and the next
            // check handles that.
            var ultimo = datati.OrderBy(voce => voce.Data).LastOrDefault();
            if (ultimo.Voce is { })
            {
                row[Texts.jW()] = ultimo.Data!.Value;
                row[Texts.jv()] = ultimo.Voce.Descrizione;
            }
            // Takes the latest date among events that have a PrimaVista. With none, DefaultIfEmpty
            // makes the result default(DateTime), so the comparison below falls back to
            // UltimaNovita, and leaves DBNull if that does not parse either.
            DateTime primaVista = datati.Where(voce => !string.IsNullOrEmpty(voce.Voce.PrimaVista)).Select(voce => voce.Data!.Value).DefaultIfEmpty().Max();
            if (primaVista != default)
                row[Texts.jw()] = primaVista.Date;
            else if (DateTime.TryParse(fascicolo.UltimaNovita, out DateTime novita))
                row[Texts.jw()] = novita.Date;
            // The search column joins court, RG, parties and type in upper case. ApplyFilters
            // upper-cases the typed text the same way, so matching ignores letter case.
            row[Texts.jX()] = $"{fascicolo.CorteBreve}{Texts.CaseSeparator()}{fascicolo.Corte}{Texts.CaseSeparator()}{fascicolo.Rg}{Texts.CaseSeparator()}{fascicolo.Parti}{Texts.CaseSeparator()}{fascicolo.Tipo}".ToUpperInvariant();
            casesTable.Rows.Add(row);
        }
        casesTable.EndLoadData();
        // Makes the DataBindingComplete raised by the next line apply the column layout again.
        columnsConfigured = false;
        casesGrid.DataSource = casesView;
        // The first item sits at index 0, which ApplyFilters treats as no court filter.
        courtFilter.Items.Clear(); courtFilter.Items.Add(Texts.KQ());
        courtFilter.Items.AddRange(cases.Values.Select(fascicolo => fascicolo.CorteBreve).Distinct().OrderBy(corte => corte).Cast<object>().ToArray());
        // The previous court is kept only if some loaded case still has it. Otherwise the first
        // item is selected.
        courtFilter.SelectedItem = selectedCourt != null && courtFilter.Items.Contains(selectedCourt) ? selectedCourt : Texts.KQ();
        var selectedView = viewFilter.SelectedItem as string;
        registri = cases.Values.Select(fascicolo => fascicolo.Registro).Distinct().OrderBy(registro => registro).ToList();
        viewFilter.Items.Clear(); viewFilter.Items.AddRange(ViewFilterItems);
        // Each entry shows the ToDisplayLabel text together with the raw code. The entries follow
        // the order of registri.
        viewFilter.Items.AddRange(registri.Select(registro => (object)$"{Texts.QR()}{ToDisplayLabel(registro)}{Texts.N()}{registro}{Texts.T()}").ToArray());
        // The previous view is restored by matching the whole display string, so a register that
        // disappeared resets the view to index 0.
        viewFilter.SelectedItem = selectedView != null && viewFilter.Items.Contains(selectedView) ? selectedView : ViewFilterItems[0];
        ApplyFilters();
        // SelectCaseByKey may clear the filters if the case is now hidden.
        if (selectedKey != null) SelectCaseByKey(selectedKey);
    }

    /// <summary>Imposta visibilità, intestazioni, pesi e ordine delle colonne dopo il primo binding.</summary>
    void ConfigureColumns() {
        if (columnsConfigured || casesGrid.Columns.Count == 0) return;
        columnsConfigured = true;
        foreach (string hidden in new[] { Texts.jr(), Texts.jS(), Texts.jX(), Texts.jW(), Texts.gT(), Texts.jt(), Texts.gS(), Texts.jH(), Texts.d() }) casesGrid.Columns[hidden]!.Visible = false;
        foreach ((string, string, float) layout in new[] {
            (Texts.jw(), Texts.Kq(), 62f), (Texts.di(), Texts.di(), 82f), (Texts.jT(), Texts.dK(), 62f), (Texts.jU(), Texts.KR(), 118f),
            (Texts.ju(), Texts.Kr(), 112f), (Texts.js(), Texts.d(), 52f), (Texts.jV(), Texts.KS(), 68f), (Texts.jv(), Texts.Ks(), 105f), (Texts.jz(), Texts.KA(), 58f) })
        { if (casesGrid.Columns[layout.Item1] is { } column) { column.HeaderText = layout.Item2; column.FillWeight = layout.Item3; column.DisplayIndex = Array.IndexOf(new[]{Texts.jw(), Texts.di(), Texts.jT(), Texts.jU(), Texts.ju(), Texts.js(), Texts.jV(), Texts.jv(), Texts.jz()}, layout.Item1); } }
        foreach (DataGridViewColumn column in casesGrid.Columns)
            if (column.Name != Texts.jz()) column.SortMode = DataGridViewColumnSortMode.Programmatic;
        casesGrid.Columns[Texts.jV()]!.DefaultCellStyle.Format = Texts.s();
        casesGrid.Columns[Texts.jw()]!.DefaultCellStyle.Format = Texts.Y();
    }

    /// <summary>Applica i filtri (testo, corte, novità/registro) alla vista e aggiorna il conteggio.</summary>
    void ApplyFilters()
    {
        var filters = new List<string>();
        // The trimmed, upper-cased text gets the same substitution that is applied to the court
        // name below before embedding.
        string text = searchBox.Input.Text.Trim().ToUpperInvariant().Replace(Texts.KT(), Texts.Kt());
        // The extra substitutions apply only to the search text.
        if (text.Length > 0) filters.Add(Texts.KU() + text.Replace(Texts.Ku(), Texts.KV()).Replace(Texts.Kv(), Texts.KW()).Replace(Texts.Kw(), Texts.KX()) + Texts.Kx());
        if (courtFilter.SelectedIndex > 0) filters.Add(Texts.KY() + ((string)courtFilter.SelectedItem!).Replace(Texts.KT(), Texts.Kt()) + Texts.KT());
        if (viewFilter.SelectedIndex == 1) filters.Add(Texts.Ky());
        if (viewFilter.SelectedIndex == 2) filters.Add(Texts.KZ());
        // The range check skips a stale index that no longer maps into registri.
        if (viewFilter.SelectedIndex >= ViewFilterItems.Length && viewFilter.SelectedIndex - ViewFilterItems.Length < registri.Count)
            filters.Add(Texts.Kz() + registri[viewFilter.SelectedIndex - ViewFilterItems.Length] + Texts.KT());
        // For 120 cases with 30 visible and 5 unread, the text gives 30, then the total of 120
        // (shown only because the two differ), then 5. The unread count covers the whole table,
        // not just the visible rows.
        casesView.RowFilter = string.Join(Texts.kA(), filters); Conteggio = $"{casesView.Count}{Texts.ka()}" + (casesView.Count == casesTable.Rows.Count ? Texts.EmptyValue() : $"{Texts.kB()}{casesTable.Rows.Count}") + $"{Texts.kb()}{casesTable.Rows.Cast<DataRow>().Count(row => (bool)row[Texts.jS()])}"; ConteggioCambiato?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Seleziona il fascicolo con la chiave data; se non è visibile coi filtri in corso, li
    /// azzera e riprova.</summary>
    public void SelectCaseByKey(string key)
    {
        // The first search looks only among the currently filtered grid rows.
        if ((from DataGridViewRow row in casesGrid.Rows where row.DataBoundItem as DataRowView is { } && (string)((DataRowView)row.DataBoundItem)[Texts.jr()] == key select row).FirstOrDefault() is { } found) { SelectRow(found); return; }
        // Each reset raises its change handler, so ApplyFilters reruns before the second search.
        // If the key is still missing, nothing gets selected.
        searchBox.Input.Text = Texts.EmptyValue(); courtFilter.SelectedIndex = 0; viewFilter.SelectedIndex = 0;
        if ((from DataGridViewRow row in casesGrid.Rows where row.DataBoundItem as DataRowView is { } && (string)((DataRowView)row.DataBoundItem)[Texts.jr()] == key select row).FirstOrDefault() is { } foundAfterReset) SelectRow(foundAfterReset);
    }

    void SelectRow(DataGridViewRow row)
    {
        // The current cell is moved onto that row first, then the selection is narrowed to the row
        // alone.
        casesGrid.CurrentCell = row.Cells[Texts.js()]; casesGrid.ClearSelection(); row.Selected = true;
        ShowDetail();
        // Runs the detail again once pending messages are processed, but only when a window handle
        // exists for BeginInvoke.
        if (IsHandleCreated) BeginInvoke(new Action(ShowDetail));
    }

    /// <summary>
    /// A case without UltimaNovita is never unread. A case with no read mark is unread. Otherwise
    /// it is unread when the mark sorts ordinally before UltimaNovita.
    /// </summary>
    bool HasUnread(Fascicolo fascicolo) => !string.IsNullOrEmpty(fascicolo.UltimaNovita) && (!readMarks.TryGetValue(fascicolo.Chiave, out string? lastRead) || string.CompareOrdinal(lastRead, fascicolo.UltimaNovita) < 0);

    void ShowDetail()
    {
        // caseButtons includes OpenDocumentButton, so the next line turns it back off.
        // OnEventsSelectionChanged enables it later, once an event with a document is selected.
        eventsGrid.Rows.Clear(); foreach (GlyphButton button in caseButtons) button.Enabled = SelectedCase() is { };
        OpenDocumentButton.Enabled = false;
        Fascicolo? fascicolo = SelectedCase();
        // With nothing selected, the panel shows its default title and the placeholder text.
        if (fascicolo is null) { detailPanel.Text = Texts.jR(); detailText.Text = Texts.kc(); return; }
        detailPanel.Text = Texts.kD() + fascicolo.Rg + Texts.av() + fascicolo.CorteBreve;
        var lines = new List<string> { fascicolo.Corte, Texts.kd() + fascicolo.Rg, Texts.kE() + fascicolo.Parti };
        // The type line is added only when no Dettaglio line starts with Texts.Qr().
        if (fascicolo.Tipo.Length > 0 && !fascicolo.Dettaglio.Any(line => line.StartsWith(Texts.Qr()))) lines.Add(Texts.ke() + fascicolo.Tipo);
        if (fascicolo.Stato.Length > 0) lines.Add(Texts.bj() + fascicolo.Stato);
        if (fascicolo.Sezione.Length > 0) lines.Add(Texts.kF() + fascicolo.Sezione);
        if (fascicolo.Depositato.Length > 0) lines.Add(Texts.kf() + fascicolo.Depositato);
        lines.AddRange(fascicolo.Dettaglio);
        lines.Add(Texts.EmptyValue());
        // The last line is either the profile notice, or the update time with a fallback when
        // Aggiornato does not parse.
        lines.Add(fascicolo.ProfiloDaLeggere ? Texts.kg() : Texts.kG() + (DateTime.TryParse(fascicolo.Aggiornato, out DateTime aggiornato) ? aggiornato.ToString(Texts.s()) : Texts.O()));
        detailText.Text = string.Join(Texts.aM(), lines);
        // With no read mark the value is the empty string, so any non-empty PrimaVista compares
        // greater and the event counts as new.
        string? lastRead = readMarks.TryGetValue(fascicolo.Chiave, out string? read) ? read : Texts.EmptyValue();
        // Newest first. Events with neither date sort last through DateTime.MinValue.
        foreach (Evento evento in fascicolo.Eventi.OrderByDescending(DateTime (voce) => voce.DataRegistrazione.DataPct()?.Item1 ?? voce.Giorno ?? DateTime.MinValue))
        {
            bool isNew = !string.IsNullOrEmpty(evento.PrimaVista) && string.CompareOrdinal(evento.PrimaVista, lastRead) > 0;
            // The files text is empty without an IdDocumento or without documents. One file gives
            // a single fixed text. For 3 files it shows 3, then 2.
            string files = evento.IdDocumento is null || fascicolo.Documenti.Count == 0 ? Texts.EmptyValue() : fascicolo.FileDeposito(evento.IdDocumento).Count == 1 ? Texts.kH() : $"{fascicolo.FileDeposito(evento.IdDocumento).Count}{Texts.kh()}{fascicolo.FileDeposito(evento.IdDocumento).Count - 1}{Texts.kI()}";
            DataGridViewRow row = eventsGrid.Rows[eventsGrid.Rows.Add(isNew ? Texts.ki() : Texts.EmptyValue(), evento.Data, evento.Descrizione, evento.Tipo ?? Texts.EmptyValue(), files, evento.IdDocumento is null ? Texts.EmptyValue() : Texts.kJ())];
            // The Tag is what SelectedEvent and the click handlers read.
            row.Tag = evento;
            if (isNew) row.DefaultCellStyle.BackColor = Theme.NewEventBackground;
            // These are the same two prefixes that LoadArchive leaves out when it picks the latest
            // event.
            if (evento.Descrizione.StartsWith(Texts.kj())) row.DefaultCellStyle.ForeColor = Theme.HighlightText;
            else if (evento.Descrizione.StartsWith(Texts.kK())) row.DefaultCellStyle.ForeColor = Theme.PositiveText;
        }
        // No event starts out selected, so the open-document button stays disabled.
        if (eventsGrid.Rows.Count > 0) eventsGrid.ClearSelection();
    }

    void OnMarkReadClick(object? sender, EventArgs e) { Fascicolo? selected = SelectedCase(); MarkAsRead(selected is null ? Array.Empty<Fascicolo>() : new[] { selected }); }
    /// <summary>
    /// Only rows that pass the current filters are marked.
    /// </summary>
    void OnMarkAllReadClick(object? sender, EventArgs e) => MarkAsRead(casesView.Cast<DataRowView>().Select(CaseOfRow).ToArray());

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException when the key column holds a key that is
    /// not in cases.
    /// </summary>
    Fascicolo CaseOfRow(DataRowView view) => cases[(string)view[Texts.jr()]];

    void OnExportClick(object? sender, EventArgs e) => EsportaRichiesto?.Invoke(this, EventArgs.Empty);

    bool IsUnlinked(int rowIndex) => casesGrid.Rows[rowIndex].DataBoundItem is DataRowView view && !linkedKeys.Contains((string)view[Texts.jr()]);

    /// <summary>
    /// Moving the current cell selects the clicked row first, so SelectedCase returns that row's
    /// case when CartellaRichiesta is raised.
    /// </summary>
    void OnCasesCellClick(object? sender, DataGridViewCellEventArgs e) { if (e.RowIndex < 0 || casesGrid.Columns[e.ColumnIndex].Name != Texts.jz()) return; casesGrid.CurrentCell = casesGrid.Rows[e.RowIndex].Cells[Texts.jT()]; CartellaRichiesta?.Invoke(this, false); }
    void OnOpenFolderMenuClick(object? sender, EventArgs e) => CartellaRichiesta?.Invoke(this, false);

    void OnChangeFolderMenuClick(object? sender, EventArgs e) => CartellaRichiesta?.Invoke(this, true);

    /// <summary>
    /// A right click moves the current row so the context menu items act on the clicked case.
    /// </summary>
    void OnCasesCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e) { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) casesGrid.CurrentCell = casesGrid.Rows[e.RowIndex].Cells[Texts.jT()]; }
    void OnCasesBindingComplete(object? sender, DataGridViewBindingCompleteEventArgs e) => ConfigureColumns();

    void OnCasesHeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // Only these four columns sort. A click toggles between the two sort expressions: any sort
        // other than A becomes A, and A becomes B. Clicks on other headers are ignored.
        if (new Dictionary<string, (string A, string B)> { [Texts.jT()] = (Texts.kM(), Texts.km()), [Texts.jv()] = (Texts.kN(), Texts.kn()), [Texts.jV()] = (Texts.kO(), Texts.ko()), [Texts.js()] = (Texts.kP(), Texts.kp()) }.TryGetValue(casesGrid.Columns[e.ColumnIndex].Name, out var sort))
            casesView.Sort = casesView.Sort == sort.A ? sort.B : sort.A;
    }

    void OnCasesSelectionChanged(object? sender, EventArgs e)
    {
        if (Disposing || IsDisposed) return; // Mono raises it from the grid's Dispose
        ShowDetail();
        // Restarting the timer means a case must stay selected for the full interval before it is
        // marked as read.
        readTimer.Stop(); readTimer.Start();
        // Raised only while the grid has focus.
        if (SelectedCase() is { } selected && casesGrid.Focused) FascicoloAperto?.Invoke(this, selected);
    }

    /// <summary>Ogni <see cref="readTimer"/> (3 s): se il fascicolo selezionato ha novità non ancora
    /// lette e la finestra non è ridotta a icona, lo segna come letto.</summary>
    void OnReadTimerTick(object? sender, EventArgs e)
    {
        // Stopped on every tick, so each selection change leads to at most one check.
        readTimer.Stop();
        Fascicolo? selected = SelectedCase();
        // The case is marked as read only if it is still unread, this control is visible, and its
        // top-level form is not minimized.
        if (selected is not null && HasUnread(selected) && Visible && TopLevelControl is Form form && form.WindowState != FormWindowState.Minimized)
            MarkAsRead(new[] { selected });
    }

    void OnEventsCellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Only a click in the document column of an event with an IdDocumento requests the
        // document.
        if (e.RowIndex >= 0 && eventsGrid.Columns[e.ColumnIndex].Name == Texts.Kd() && eventsGrid.Rows[e.RowIndex].Tag is Evento { IdDocumento: { } } evento)
            DocumentoRichiesto?.Invoke(this, evento);
    }

    void OnEventsCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0 && eventsGrid.Rows[e.RowIndex].Tag is Evento { IdDocumento: { } } evento)
            DocumentoRichiesto?.Invoke(this, evento);
    }

    void OnDeadlinesFromEventClick(object? sender, EventArgs e)
    {
        if (SelectedCase() is { } selected && SelectedEvent() is { } evento) ScadenzeDaEvento?.Invoke(this, (selected, evento));
    }

    /// <summary>
    /// The menu is cancelled when no event is selected or the selected event has no Giorno.
    /// </summary>
    void OnEventsMenuOpening(object? sender, CancelEventArgs e) { Evento? evento = SelectedEvent(); if (evento is null || evento.Giorno is null) e.Cancel = true; }

    /// <summary>
    /// A right click selects only the clicked row, so the menu acts on it. The column index is
    /// clamped to 0 for header-column clicks.
    /// </summary>
    void OnEventsCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e) { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) { eventsGrid.ClearSelection(); eventsGrid.Rows[e.RowIndex].Selected = true; eventsGrid.CurrentCell = eventsGrid.Rows[e.RowIndex].Cells[Math.Max(e.ColumnIndex, 0)]; } }

    /// <summary>
    /// Enabled only when a case is selected and the selected event has an IdDocumento.
    /// </summary>
    void OnEventsSelectionChanged(object? sender, EventArgs e) => OpenDocumentButton.Enabled = SelectedCase() is { } && SelectedEvent() is { IdDocumento: { } };

    void RequestUpdate(Fascicolo fascicolo) => AggiornaFascicoloRichiesto?.Invoke(this, fascicolo);
    void RequestDeadlines(Fascicolo fascicolo) => ScadenzeRichieste?.Invoke(this, fascicolo);
    /// <summary>
    /// The case argument is not passed on, because the event carries EventArgs.Empty.
    /// </summary>
    void RequestDocuments(Fascicolo fascicolo) => DocumentiFascicoloRichiesti?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Raises the same request, with the same false flag, as the open-folder menu item.
    /// </summary>
    void RequestFolder(Fascicolo fascicolo) => CartellaRichiesta?.Invoke(this, false);
    void RequestNotification(Fascicolo fascicolo) => NotificaRichiesta?.Invoke(this, (fascicolo, false));
    void RequestNotificationDeadlines(Fascicolo fascicolo) => NotificaRichiesta?.Invoke(this, (fascicolo, true));
    void RequestDeposit(Fascicolo fascicolo) => DepositoAttoRichiesto?.Invoke(this, fascicolo);
    void RequestVisibility(Fascicolo fascicolo) => VisibilitaRichiesta?.Invoke(this, fascicolo);

    void OnSearchTextChanged(object? sender, EventArgs e) => ApplyFilters();
    void OnCourtFilterChanged(object? sender, EventArgs e) => ApplyFilters();
    void OnViewFilterChanged(object? sender, EventArgs e) => ApplyFilters();

    /// <summary>
    /// Does nothing unless the selected event has an IdDocumento.
    /// </summary>
    void OpenSelectedDocument(Fascicolo fascicolo) { if (SelectedEvent() is { IdDocumento: { } } evento) DocumentoRichiesto?.Invoke(this, evento); }

    /// <summary>
    /// Seven fixed codes map to fixed labels. Any other code is looked up by Codice in
    /// Registro.Tutti, and falls back to the code itself when not found.
    /// </summary>
    internal static string ToDisplayLabel(string code) => code switch
    {
        _ when code == Texts.Kj() => Texts.Kl(),
        _ when code == Texts.KK() => Texts.Km(),
        _ when code == Texts.Kk() => Texts.KM(),
        _ when code == Texts.KL() => Texts.KN(),
        _ when code == Texts.HG() => Texts.Kn(),
        _ when code == Texts.Hg() => Texts.KO(),
        _ when code == Texts.IA() => Texts.fs(),
        _ => Registro.Tutti.FirstOrDefault(registro => registro.Codice == code)?.Descrizione ?? code
    };
}
