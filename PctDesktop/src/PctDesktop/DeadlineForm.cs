/*
 * Turns a chosen procedural event and a catalogue rule into proposed deadlines for one case file,
 * and manages the proposals already stored for that file. The top page picks an event and its
 * date, ranks or searches rules, and lists the chosen rule's series in a grid. Every input change
 * re-runs a preview through ServizioApp.Prova, and the ticked rows that have a date go to
 * MettiInAgenda. The bottom page lists stored proposals from ServizioApp.Proposte and offers
 * confirm, complete, detail and remove actions, each run through Esegui so the service is saved
 * only after success. The _aggiornando flag wraps programmatic control changes so their change
 * events do not re-run the preview, and _regole and _proposte stay empty until Ricarica runs when
 * the form is shown.
 */
using System.Text;
using System.Text.RegularExpressions;
using Localization;
using PttStile;
using StudioDesk.Scadenze;

namespace PctDesktop;

/// <summary>Scadenzario e mandato di un fascicolo: proposte, conferme, istruttoria e agenda.</summary>
public sealed partial class DeadlineForm : Form
{
    /// <summary>
    /// Shared service that computes previews, stores proposals and facts, and writes to the agenda;
    /// every action in this form goes through it.
    /// </summary>
    private readonly ServizioApp _servizio;
    private readonly DatiFascicolo _fascicolo;
    /// <summary>
    /// Builds the agenda title text for a VoceAgenda; it is used only by Dettagli to show how the
    /// deadline would appear.
    /// </summary>
    private readonly Func<VoceAgenda, string> _titoloAgenda;
    /// <summary>
    /// Callback run after operations that may have changed the agenda, so the caller can refresh
    /// its own views.
    /// </summary>
    private readonly Action _dopoModifica;
    private const string TitoloSezione = "Termini e scadenze";

    /// <summary>
    /// Banner shown only while the catalogue has rules awaiting approval; Ricarica sets its
    /// visibility and text.
    /// </summary>
    private readonly FlowLayoutPanel _bannerCatalogo = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new Padding(12, 6, 12, 6),
        BackColor = Theme.ErrorBackground,
        Visible = false,
    };
    private readonly Label _avvisoCatalogo = new()
    {
        AutoSize = true,
        Margin = new Padding(4, 10, 12, 0),
        ForeColor = Theme.Error,
        Font = Theme.Semibold(9.5f),
    };
    /// <summary>
    /// Holds EventoStorico items plus one final text entry; selecting that text entry makes Evento
    /// null.
    /// </summary>
    private readonly ComboBox _sceltaEvento = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Event date used for every preview; a user edit here marks the date as manual (see
    /// OnDataEvento).
    /// </summary>
    private readonly DateTimePicker _dataPicker = new() { Format = DateTimePickerFormat.Short };
    /// <summary>
    /// Explains where the current event date came from: the event itself, a date found in its
    /// description, or a manual edit.
    /// </summary>
    private readonly Label _notaData = new() { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(8, 8, 0, 0) };
    private readonly RuleSearchBox _ricerca = new(Texts.aq());
    /// <summary>
    /// Holds SuggestionRow items, and its selection decides which rule series fills _griglia.
    /// </summary>
    private readonly ListBox _suggerimenti = new() { IntegralHeight = false, BorderStyle = BorderStyle.None };
    private readonly Label _statoRicerca = new() { AutoSize = true, ForeColor = Theme.Muted };
    /// <summary>
    /// One row per rule in the selected series, with Tag holding the rule Id; the columns are tick,
    /// title, editable duration, computed date and note.
    /// </summary>
    private readonly DataGridView _griglia = new();
    /// <summary>
    /// Three-state box with AutoCheck off, so a click never changes the state by itself; the
    /// displayed state is only loaded from the stored fact in Ricarica after OnFattoClick saves a
    /// value.
    /// </summary>
    private readonly CheckBox _fatto = new()
    {
        Text = Texts.aR(),
        AutoSize = true,
        ThreeState = true,
        AutoCheck = false,
        CheckState = CheckState.Indeterminate,
        Margin = new Padding(0, 8, 24, 0),
    };
    private readonly Label _etichettaConferma = new() { Text = Texts.ar(), AutoSize = true, Margin = new Padding(0, 9, 6, 0) };
    /// <summary>
    /// The user's date counts only while its own checkbox is ticked and the preview has asked for
    /// it (_chiediData).
    /// </summary>
    private readonly DateTimePicker _dataConferma = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
    private readonly Label _etichettaDurata = new() { Text = Texts.aS(), AutoSize = true, Margin = new Padding(0, 9, 6, 0) };
    /// <summary>
    /// Free text sent with every request; it is shown only when some grid row has an editable
    /// duration.
    /// </summary>
    private readonly TextBox _durata = new() { PlaceholderText = Texts.@as() };
    /// <summary>
    /// Enabled by AggiornaPulsanti only when the ticked rows can actually be inserted.
    /// </summary>
    private readonly GlyphButton _inserisci = new(Texts.aT(), Glifo.Calendario) { Primary = true };
    private readonly Label _esito = new() { AutoSize = true, Margin = new Padding(8, 10, 0, 0), Font = Theme.Semibold(9.5f) };
    private readonly DataGridView _lavoro = new();
    /// <summary>
    /// These four buttons act on the row selected in _lavoro and are enabled by AggiornaAzioni.
    /// </summary>
    private readonly GlyphButton _conferma = new(Texts.aT(), Glifo.Calendario);
    private readonly GlyphButton _completa = new(Texts.at(), Glifo.Documento);
    private readonly GlyphButton _dettagli = new(Texts.aU(), Glifo.Documento);
    private readonly GlyphButton _togli = new(Texts.au(), Glifo.Stop) { Danger = true };
    /// <summary>
    /// Active catalogue rules, reloaded by Ricarica and used for ranking suggestions and resolving
    /// series codes.
    /// </summary>
    private List<Regola> _regole = new();
    /// <summary>
    /// Stored proposals shown in _lavoro, kept in the same order as its rows.
    /// </summary>
    private List<Proposta> _proposte = new();
    /// <summary>
    /// Preview results matched by index to the rows of _griglia; row i is read as _anteprima[i].
    /// </summary>
    private List<Proposta> _anteprima = new();
    /// <summary>
    /// Stays true once set while the confirmation date box is ticked, so a date the user entered is
    /// not hidden by the next preview.
    /// </summary>
    private bool _chiediData;
    /// <summary>
    /// True while the code itself changes controls; the change handlers check it to avoid recursive
    /// previews.
    /// </summary>
    private bool _aggiornando;
    /// <summary>
    /// Optional event passed by the caller, shown and selected even if it is not in the case
    /// history.
    /// </summary>
    private readonly EventoStorico? _eventoIniziale;
    /// <summary>
    /// Set when the user edits the event date; it stops Proponi from overwriting the date and is
    /// cleared when another event is chosen.
    /// </summary>
    private bool _dataManuale;
    /// <summary>
    /// Date taken from the event description by Proponi; Nota treats it as matching the event.
    /// </summary>
    private DateOnly? _dataDaDescrizione;
    /// <summary>
    /// Rule Ids whose rows were already unticked once because a matching registry entry exists, so
    /// a user's re-tick survives later previews; it is cleared whenever the series is rebuilt.
    /// </summary>
    private readonly HashSet<string> _giaInAgenda = new();

    private DateOnly Oggi => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Builds the whole layout and wires handlers; rules and proposals are loaded only when the
    /// form is shown (OnMostrato).
    /// </summary>
    public DeadlineForm(
        ServizioApp servizio,
        DatiFascicolo fascicolo,
        Func<VoceAgenda, string> titoloAgenda,
        Action dopoModifica,
        EventoStorico? evento = null)
    {
        _servizio = servizio;
        _fascicolo = fascicolo;
        _titoloAgenda = titoloAgenda;
        _dopoModifica = dopoModifica;
        _eventoIniziale = evento;
        Text = Texts.aV() + fascicolo.Rif.Rg;
        Theme.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        // Caps the scaled default size at the working area of the screen under the cursor, so on a
        // small screen the window fits instead of being 1120 by 860 scaled.
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size = new Size(Math.Min(Theme.Scale(this, 1120), screen.Width), Math.Min(Theme.Scale(this, 860), screen.Height));
        MinimumSize = new Size(Theme.Scale(this, 900), Theme.Scale(this, 640));
        BackColor = Theme.PageBackground;

        // Intestazione.
        var intestazione = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12, 8, 12, 2),
            BackColor = Theme.PageBackground,
        };
        intestazione.Controls.Add(new Label
        {
            Text = fascicolo.Rif.Rg + Texts.av() + fascicolo.Corte,
            AutoSize = true,
            Font = Theme.Semibold(11f),
            Margin = new Padding(4, 4, 0, 0),
        });
        // Forces the parties label onto its own line under the docket and court label.
        intestazione.SetFlowBreak(intestazione.Controls[intestazione.Controls.Count - 1], true);
        intestazione.Controls.Add(new Label
        {
            Text = fascicolo.Parti,
            AutoSize = true,
            ForeColor = Theme.Muted,
            Margin = new Padding(4, 2, 0, 0),
        });
        var approvaCatalogo = new GlyphButton(Texts.aW(), Glifo.Verifica) { Primary = true, Margin = new Padding(4) };
        var apriCatalogo = new GlyphButton(Texts.aw(), Glifo.Documento) { Margin = new Padding(4) };
        approvaCatalogo.Click += OnApprovaCatalogo;
        apriCatalogo.Click += OnApriCatalogo;
        _bannerCatalogo.Controls.AddRange(new Control[] { _avvisoCatalogo, approvaCatalogo, apriCatalogo });

        // Pagina 1: mandato, evento, fatti, proposte, conferme.
        var flussoLavoro = new DockedPanel(Texts.aX(), Glifo.Calendario) { Dock = DockStyle.Fill };
        _sceltaEvento.Width = Theme.Scale(this, 560);
        _sceltaEvento.Margin = new Padding(0, 4, 12, 0);
        _dataPicker.Width = Theme.Scale(this, 130);
        _dataPicker.Margin = new Padding(0, 4, 0, 0);
        var giorniEtichetta = new Label { Text = Texts.aY(), AutoSize = true, Margin = new Padding(0, 8, 6, 0) };
        var lineaGiorni = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        lineaGiorni.Controls.AddRange(new Control[] { EtichettaSezione(Texts.ax()), _sceltaEvento, giorniEtichetta, _dataPicker, _notaData });
        _ricerca.Width = Theme.Scale(this, 560);
        _ricerca.Height = Theme.Scale(this, 34);
        _ricerca.Margin = new Padding(0, 2, 12, 0);
        _statoRicerca.Margin = new Padding(0, 10, 0, 0);
        var lineaEvento = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        lineaEvento.Controls.AddRange(new Control[] { EtichettaSezione(Texts.ay()), _ricerca, _statoRicerca });

        _suggerimenti.Dock = DockStyle.Fill;
        _suggerimenti.Font = Theme.Regular(9.5f);
        _suggerimenti.Margin = new Padding(Theme.Scale(this, 150), 2, 0, 4);
        _griglia.Dock = DockStyle.Fill;
        _griglia.Margin = new Padding(0, 2, 0, 4);
        GridStyler.StyleGrid(_griglia);
        // The grid is editable only where columns allow it: the tick column and the duration
        // column; the other text columns are read-only.
        _griglia.ReadOnly = false;
        _griglia.AllowUserToAddRows = false;
        _griglia.AllowUserToDeleteRows = false;
        _griglia.MultiSelect = false;
        _griglia.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _griglia.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = Texts.aZ(),
            HeaderText = Texts.EmptyValue(),
            Width = Theme.Scale(this, 34),
        });
        _griglia.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.az(), HeaderText = Texts.az(), ReadOnly = true });
        _griglia.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.BA(), HeaderText = Texts.Ba() });
        _griglia.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.BB(), HeaderText = Texts.BB(), ReadOnly = true });
        _griglia.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.Bb(), HeaderText = Texts.Bb(), ReadOnly = true });
        GridStyler.AutoSizeColumns(_griglia, [30f, 330f, 110f, 150f, 330f]);
        // Sorting is disabled because Anteprima and RigaInseribile pair grid row i with
        // _anteprima[i], and Richieste sends rows in grid order.
        foreach (DataGridViewColumn colonna in _griglia.Columns)
        {
            colonna.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        _griglia.Columns[Texts.BB()].DefaultCellStyle.Font = Theme.Semibold(10f);
        // Commits checkbox edits at once so CellValueChanged fires on the click itself rather than
        // when the cell loses focus.
        _griglia.CurrentCellDirtyStateChanged += OnCellaModificata;
        _griglia.CellValueChanged += OnValoreCella;
        _dataConferma.Width = Theme.Scale(this, 120);
        _dataConferma.Margin = new Padding(0, 4, 24, 0);
        _durata.Width = Theme.Scale(this, 240);
        _durata.Margin = new Padding(0, 5, 24, 0);
        _inserisci.Margin = new Padding(0, 2, 0, 0);
        var conferme = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Padding = new Padding(0, 2, 0, 4) };
        conferme.Controls.AddRange(new Control[] { _fatto, _etichettaConferma, _dataConferma, _etichettaDurata, _durata, _inserisci, _esito });

        flussoLavoro.Controls.Add(new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            BackColor = Color.White,
            Padding = new Padding(0, 4, 0, 0),
            RowStyles =
            {
                new RowStyle(SizeType.AutoSize),
                new RowStyle(SizeType.AutoSize),
                new RowStyle(SizeType.Percent, 40F),
                new RowStyle(SizeType.AutoSize),
                new RowStyle(SizeType.Percent, 60F),
                new RowStyle(SizeType.AutoSize),
            },
            Controls =
            {
                { lineaGiorni, 0, 0 },
                { lineaEvento, 0, 1 },
                { _suggerimenti, 0, 2 },
                { EtichettaSezione(Texts.BC()), 0, 3 },
                { _griglia, 0, 4 },
                { conferme, 0, 5 },
            },
        });

        // Pagina 2: il lavoro aperto e già in agenda.
        var lavoro = new DockedPanel(Texts.Bc(), Glifo.Documenti) { Dock = DockStyle.Fill };
        _lavoro.Dock = DockStyle.Fill;
        _lavoro.ReadOnly = true;
        _lavoro.AllowUserToAddRows = false;
        _lavoro.AllowUserToDeleteRows = false;
        _lavoro.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _lavoro.MultiSelect = false;
        GridStyler.StyleGrid(_lavoro);
        // Column order must match the value order passed to Rows.Add in Ricarica: date, activity,
        // realisation date, state.
        foreach (var intestazioneColonna in new[] { Texts.BB(), Texts.az(), Texts.BD(), Texts.d() })
        {
            _lavoro.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = intestazioneColonna,
                HeaderText = intestazioneColonna,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
        }
        GridStyler.AutoSizeColumns(_lavoro, [140f, 420f, 130f, 220f]);
        _lavoro.SelectionChanged += OnSelezioneLavoro;
        _lavoro.CellDoubleClick += OnDoppioClicLavoro;
        _lavoro.KeyDown += OnTastoLavoro;

        var azioni = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            BackColor = Color.White,
            Padding = new Padding(0, 6, 0, 0),
        };
        foreach (Control controllo in new Control[] { _conferma, _completa, _dettagli, _togli })
        {
            controllo.Margin = new Padding(0, 0, 8, 0);
        }
        azioni.Controls.AddRange(new Control[] { _conferma, _completa, _dettagli, _togli });
        lavoro.Controls.Add(_lavoro);
        lavoro.Controls.Add(azioni);

        // Le due pagine lavorano da sole: ognuna ha lo spazio giusto e nessuna scorrimento di troppo.
        var pagine = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = Theme.PageBackground,
            SplitterWidth = 8,
            TabStop = false,
        };
        pagine.Panel1.Controls.Add(flussoLavoro);
        pagine.Panel2.Controls.Add(lavoro);
        pagine.Panel1.Padding = new Padding(12, 4, 12, 0);
        pagine.Panel2.Padding = new Padding(12, 0, 12, 0);
        // Splitter limits and position are set on Load, once the container has its real height;
        // for example, a height of 700 puts the splitter at 434.
        Load += (mittente, argomenti) =>
        {
            pagine.Panel1MinSize = Theme.Scale(this, 360);
            pagine.Panel2MinSize = Theme.Scale(this, 160);
            pagine.SplitterDistance = (int)(pagine.Height * 0.62);
        };

        var piede = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(12, 6, 12, 10),
            BackColor = Theme.PageBackground,
            FlowDirection = FlowDirection.RightToLeft,
        };
        var chiudi = new GlyphButton(Texts.G(), Glifo.Esci) { Margin = new Padding(4) };
        var apri = new LinkLabel
        {
            Text = Texts.Bd(),
            AutoSize = true,
            Margin = new Padding(4, 12, 16, 0),
            LinkColor = Theme.Muted,
        };
        chiudi.Click += OnChiudi;
        apri.LinkClicked += OnLinkCatalogo;
        piede.Controls.AddRange(new Control[] { chiudi, apri });

        // Docking follows the reverse of the add order, so the header docks top first, the banner
        // sits under it, the footer docks bottom, and the pages fill what remains.
        Controls.Add(pagine);
        Controls.Add(piede);
        Controls.Add(_bannerCatalogo);
        Controls.Add(intestazione);

        // The fact checkbox is shown only for the Pct system, and AggiornaPulsanti highlights it
        // only when visible.
        _fatto.Visible = _servizio.Sistema == Sistema.Pct;
        new ToolTip().SetToolTip(_fatto, Texts.BE());
        _fatto.Click += OnFattoClick;
        _sceltaEvento.SelectedIndexChanged += OnEventoScelto;
        _dataPicker.ValueChanged += OnDataEvento;
        _dataConferma.ValueChanged += OnDataConferma;
        _durata.TextChanged += OnDurataCambiata;
        _ricerca.Input.TextChanged += OnRicercaCambiata;
        _ricerca.Input.KeyDown += OnTastoRicerca;
        _suggerimenti.SelectedIndexChanged += OnSuggerimentoScelto;
        _inserisci.Click += OnInserisci;
        _conferma.Click += OnConferma;
        _completa.Click += OnCompleta;
        _dettagli.Click += OnDettagli;
        _togli.Click += OnTogli;
        // No default button, so pressing Enter in the search box or the grids does not trigger an
        // insert.
        AcceptButton = null;
        // Only the event list is filled here; suggestions and previews wait for the rules that
        // Ricarica loads in OnMostrato.
        AggiornaElenchi();
        Shown += OnMostrato;
    }

    /// <summary>
    /// Lists the history newest first, puts the caller's event on top when it is absent, and
    /// appends the text entry for no event. It then selects the caller's event, or else the first
    /// item, and copies that event's date to the picker. With an empty history and no event, only
    /// the text entry exists and the picker keeps its date.
    /// </summary>
    private void AggiornaElenchi()
    {
        _aggiornando = true;
        var storico = (_fascicolo.Storico ?? []).OrderByDescending(evento => evento.Data).ToList();
        if (_eventoIniziale is not null && !storico.Contains(_eventoIniziale))
        {
            storico.Insert(0, _eventoIniziale);
        }
        _sceltaEvento.Items.Clear();
        foreach (var evento in storico)
        {
            _sceltaEvento.Items.Add(evento);
        }
        _sceltaEvento.Items.Add(Texts.Be());
        var posizione = _eventoIniziale is not null ? storico.IndexOf(_eventoIniziale) : 0;
        _sceltaEvento.SelectedIndex = Math.Max(posizione, 0);
        if (storico.Count > 0)
        {
            _dataPicker.Value = storico[Math.Max(posizione, 0)].Data.ToDateTime(TimeOnly.MinValue);
        }
        _aggiornando = false;
    }

    private EventoStorico? Evento => _sceltaEvento.SelectedItem as EventoStorico;

    private void AggiornaSuggerimenti()
    {
        // Remembers the selected rule Id so the same rule stays selected after the list is
        // rebuilt.
        var preferita = (_suggerimenti.SelectedItem as SuggestionRow)?.Suggestion.Regola.Id;
        var filtro = _ricerca.Input.Text;
        // An empty filter shows the recommended fitting rules for the current event, or nothing
        // when no event is chosen; otherwise every ranked match for the typed text is shown.
        var consigliate = string.IsNullOrWhiteSpace(filtro)
            ? Evento is null
                ? new List<RegolaSuggerita>()
                : Consigliate(Suggerimenti.Ordina(_regole, Evento, Texts.EmptyValue(), Rito).Where(r => r.Adatta).ToList())
            : Suggerimenti.Ordina(_regole, Evento, filtro, Rito);

        _suggerimenti.BeginUpdate();
        _suggerimenti.Items.Clear();
        foreach (var voce in consigliate)
        {
            _suggerimenti.Items.Add(new SuggestionRow(voce));
        }
        _suggerimenti.EndUpdate();
        // Status text: one message when no rules are loaded, one when recommendations exist for an
        // empty filter, and one when a typed filter finds nothing.
        _statoRicerca.Text = _regole.Count == 0
            ? Texts.BG()
            : string.IsNullOrWhiteSpace(filtro)
            ? consigliate.Count > 0 ? Texts.Bf() : Texts.EmptyValue()
            : consigliate.Count == 0 ? Texts.BF() : Texts.EmptyValue();
        var indice = consigliate.FindIndex(r => r.Regola.Id == preferita);
        // Setting SelectedIndex raises OnSuggerimentoScelto, which rebuilds the series. An empty
        // list raises no event, so AggiornaSerie is called directly to clear the grid.
        if (_suggerimenti.Items.Count > 0)
        {
            _suggerimenti.SelectedIndex = Math.Max(indice, 0);
        }
        else
        {
            AggiornaSerie();
        }
    }

    private Regola? Scelta => (_suggerimenti.SelectedItem as SuggestionRow)?.Suggestion.Regola;

    private string Rito => CatalogoCivile.RitoFascicolo(_fascicolo.Registro, _fascicolo.Rito);

    /// <summary>
    /// Keeps at most six rules, preferring those scoring 30 or more. For example, scores 45, 32, 10
    /// give 45 and 32, while scores 20 and 10 give both.
    /// </summary>
    private static List<RegolaSuggerita> Consigliate(List<RegolaSuggerita> ordinate)
    {
        return ordinate.Any(voce => voce.Punteggio >= 30)
            ? ordinate.Where(voce => voce.Punteggio >= 30).Take(6).ToList()
            : ordinate.Take(6).ToList();
    }

    /// <summary>
    /// Proposes the event date for the picker unless the user set it by hand. For rules triggered
    /// by a deposited order, it takes the first date in the event description that parses with the
    /// Texts.Y() format and falls after the event date. For example, an event on 10 March
    /// mentioning 1 March and 20 March proposes 20 March.
    /// </summary>
    private void Proponi()
    {
        _dataDaDescrizione = null;
        if (_dataManuale || Evento is not { } evento)
        {
            return;
        }
        var dataProposta = evento.Data;
        var nonScriminante = evento.Descrizione.Contains(Texts.Bg(), StringComparison.OrdinalIgnoreCase) ||
                             evento.Descrizione.Contains(Texts.BH(), StringComparison.OrdinalIgnoreCase);
        var scelta = Scelta;
        // No date is extracted when the description contains either marker text and the selected
        // rule is the one whose Id equals Texts.Bh().
        if (scelta?.Innesco?.TipoEvento == TipoEvento.EOrdinanzaDepositata &&
            (!nonScriminante || scelta.Id != Texts.Bh()))
        {
            foreach (Match corrispondenza in Regex.Matches(evento.Descrizione, Texts.BI()))
            {
                if (DateOnly.TryParseExact(corrispondenza.Value, Texts.Y(), out var data) && data > evento.Data)
                {
                    dataProposta = data;
                    _dataDaDescrizione = data;
                    break;
                }
            }
        }
        // The flag keeps OnDataEvento from treating this programmatic change as a manual edit.
        _aggiornando = true;
        _dataPicker.Value = dataProposta.ToDateTime(TimeOnly.MinValue);
        _aggiornando = false;
    }

    /// <summary>
    /// Rebuilds the grid from the series of the selected rule, skipping codes that are not among
    /// the active rules. Every row starts ticked. It then proposes the date, updates the date note
    /// and previews.
    /// </summary>
    private void AggiornaSerie()
    {
        _aggiornando = true;
        _griglia.Rows.Clear();
        _giaInAgenda.Clear();
        if (Scelta is { } regola)
        {
            foreach (var codice in CatalogoCivile.SerieDi(regola.Id))
            {
                var regolaDella = _regole.FirstOrDefault(r => r.Id == codice);
                if (regolaDella is null)
                {
                    continue;
                }
                // Rows.Add returns the new row index, which is used to fetch the row itself.
                var riga = _griglia.Rows[_griglia.Rows.Add(true, regolaDella.Titolo, Texts.EmptyValue(), Texts.EmptyValue(), Texts.EmptyValue())];
                riga.Tag = regolaDella.Id;
                // Only rules with a variable notice period accept a per-row duration; other rows
                // have their duration cell locked and greyed.
                var variabile = regolaDella.Vincolo.Tipo == TipoVincolo.ComunicazioneVariabile;
                riga.Cells[Texts.BA()].ReadOnly = !variabile;
                if (variabile)
                {
                    riga.Cells[Texts.BA()].ToolTipText = regolaDella.Vincolo.DurataMassima is { } massima
                        ? Texts.BJ() + massima + Texts.T()
                        : Texts.Bi();
                }
                else
                {
                    riga.Cells[Texts.BA()].Style.BackColor = Theme.PageBackground;
                }
            }
        }
        _aggiornando = false;
        Proponi();
        // After a manual date edit, the note written by OnDataEvento is left in place.
        if (!_dataManuale)
        {
            _notaData.Text = _dataDaDescrizione is { } impostata
                ? Texts.BK() + impostata.ToString(Texts.Y()) + Texts.Bk()
                : Evento is null ? Texts.EmptyValue() : Texts.Bj();
        }
        Anteprima();
    }

    private DateOnly DataEvento => DateOnly.FromDateTime(_dataPicker.Value.Date);

    /// <summary>
    /// The subject passed to the service depends on whether the selected rule is triggered by a
    /// deposited order.
    /// </summary>
    private string Soggetto => Scelta?.Innesco.TipoEvento == TipoEvento.EOrdinanzaDepositata
        ? Texts.Bl()
        : Texts.BL();

    /// <summary>
    /// Falls back to a generic note when there is no event or when the date differs from both the
    /// event date and the date taken from the description; otherwise the note quotes the event
    /// description.
    /// </summary>
    private string? Nota => Evento is null || (DataEvento != Evento.Data && DataEvento != _dataDaDescrizione)
        ? Texts.BM()
        : Texts.Bm() + Evento.Descrizione;

    /// <summary>
    /// Builds one request per grid row in row order, or only the ticked rows when asked. A duration
    /// such as " 15 " gives 15, while "0", blanks or text give null. The shared duration text goes
    /// to every request.
    /// </summary>
    private List<ServizioApp.Richiesta> Richieste(bool soloSelezionate)
    {
        return _griglia.Rows.Cast<DataGridViewRow>()
            .Where(riga => !soloSelezionate || (riga.Cells[Texts.aZ()].Value is bool v && v))
            .Select(riga =>
            {
                var codice = (string)riga.Tag!;
                var durata = int.TryParse(Convert.ToString(riga.Cells[Texts.BA()].Value)?.Trim(), out var v) && v > 0 ? v : (int?)null;
                return new ServizioApp.Richiesta(codice, durata, _durata.Text.Trim());
            })
            .ToList();
    }

    /// <summary>
    /// Passes the confirmation date only when the preview asked for it and its checkbox is ticked.
    /// </summary>
    private Dictionary<string, string> Conferme()
    {
        var conferme = new Dictionary<string, string>();
        if (_chiediData && _dataConferma.Checked)
        {
            conferme[Texts.BN()] = _dataConferma.Value.ToString(Texts.Y());
        }
        return conferme;
    }

    /// <summary>
    /// Previews every row, ticked or not, so each one shows its computed date. A scheduling error
    /// empties the preview and shows the message in _esito. It then refreshes the row texts,
    /// decides which extra inputs to show and updates the buttons.
    /// </summary>
    private void Anteprima()
    {
        _anteprima = [];
        var mancaData = false;
        var mancaDurata = false;
        if (_griglia.Rows.Count > 0)
        {
            try
            {
                _anteprima = _servizio.Prova(_fascicolo, DataEvento, Soggetto, Richieste(false), Conferme());
            }
            catch (ErroreScadenze errore)
            {
                _esito.ForeColor = Theme.Error;
                _esito.Text = errore.Message;
            }
        }
        _aggiornando = true;
        // The loop stops at the shorter of the two lists, so rows without a matching result keep
        // their previous texts.
        for (var i = 0; i < _griglia.Rows.Count && i < _anteprima.Count; i++)
        {
            var riga = _griglia.Rows[i];
            var proposta = _anteprima[i];
            var datiMancanti = proposta.Esito?.DatiMancanti ?? [];
            // A result missing the date key makes the confirmation date input appear.
            if (datiMancanti.Contains(Texts.BN()))
            {
                mancaData = true;
            }
            // Any row with an editable duration shows the shared duration box, whatever the
            // preview returned.
            if (!riga.Cells[Texts.BA()].ReadOnly)
            {
                mancaDurata = true;
            }
            riga.Cells[Texts.BB()].Value = proposta.Data?.ToString(Texts.z()) ?? Texts.O();
            // A past date is shown muted, a missing date in error colour, and any other date in
            // the positive colour.
            riga.Cells[Texts.BB()].Style.ForeColor = proposta.Data is { } indietro && indietro < Oggi
                ? Theme.Muted
                : proposta.Data is null ? Theme.Error : Theme.PositiveText;
            var regolaDellaRiga = _regole.FirstOrDefault(r => r.Id == (string)riga.Tag!);
            var precedente = proposta.Data is { } data && regolaDellaRiga is not null ? GiaRegistrata(data, regolaDellaRiga) : null;
            // HashSet.Add is true only the first time, so a row that matches an existing registry
            // entry is unticked once per series build and the user can tick it again.
            if (precedente is not null && _giaInAgenda.Add((string)riga.Tag!))
            {
                riga.Cells[Texts.aZ()].Value = false;
            }
            // Note precedence: a missing date lists the missing data labels and conflicts; then an
            // existing registry entry is named; then past dates get their own text; otherwise the
            // first reason or the rule's location text is shown.
            riga.Cells[Texts.Bb()].Value = proposta.Data is null
                ? Texts.Bo() + string.Join(Texts.P(), datiMancanti.Select(Etichetta).Distinct()) +
                  string.Join(Texts.al(), proposta.Conflitti)
                : precedente is not null
                    ? Texts.BO() + precedente
                    : proposta.Data < Oggi
                        ? Texts.Bn()
                        : proposta.Esito?.Motivi.FirstOrDefault() ?? Dove(regolaDellaRiga);
            riga.Cells[Texts.Bb()].Style.ForeColor = precedente is null ? Color.Empty : Theme.Error;
            riga.Cells[Texts.az()].ToolTipText = Dove(regolaDellaRiga);
        }
        _aggiornando = false;
        // Once the user ticks the confirmation date, the input stays visible even if the preview
        // no longer reports the date as missing.
        _chiediData = mancaData || (_chiediData && _dataConferma.Checked);
        _etichettaConferma.Visible = _dataConferma.Visible = _chiediData;
        _etichettaDurata.Visible = _durata.Visible = mancaDurata;
        AggiornaPulsanti();
    }

    /// <summary>
    /// Collects article references from the rule's sources, skipping sources whose reference
    /// contains Texts.Op(). It returns the first registry deadline on the same date whose
    /// description cites an overlapping article. The text after the first reference label is
    /// returned, or the whole description when there is no label.
    /// </summary>
    private string? GiaRegistrata(DateOnly data, Regola regola)
    {
        var articoli = regola.Fonti
            .Where(fonte => !fonte.Riferimento.Contains(Texts.Op()))
            .SelectMany(fonte => Suggerimenti.Articoli(fonte.Riferimento))
            .ToHashSet();
        var precedente = (_fascicolo.ScadenzeRegistro ?? []).FirstOrDefault(evento => evento.Data == data && Suggerimenti.Articoli(evento.Descrizione).Overlaps(articoli));
        if (precedente is null)
        {
            return null;
        }
        var parti = precedente.Descrizione.Split(Texts.ReferenceLabel(), 2);
        return parti is { Length: 2 } ? parti[1] : precedente.Descrizione;
    }

    /// <summary>
    /// Uses the third open question of the rule, or empty text when there is no rule or fewer than
    /// three questions.
    /// </summary>
    private static string Dove(Regola? r) => r?.QuestioniAperte.ElementAtOrDefault(2) ?? Texts.EmptyValue();

    /// <summary>
    /// Maps three known data keys to display labels; any other key has its underscores turned into
    /// spaces, so "a_b_c" becomes "a b c".
    /// </summary>
    private static string Etichetta(string datoPresuntivo)
    {
        if (datoPresuntivo == Texts.BN())
        {
            return Texts.Bq();
        }
        if (datoPresuntivo == Texts.Bp())
        {
            return Texts.BR();
        }
        if (datoPresuntivo == Texts.BQ())
        {
            return Texts.Br();
        }
        return datoPresuntivo.Replace('_', ' ');
    }

    /// <summary>
    /// Insert is enabled when at least one row is ticked and every ticked row has a previewed date.
    /// The duration box must also be hidden or filled in, unless no row has an editable duration.
    /// </summary>
    private void AggiornaPulsanti()
    {
        var selezionate = _griglia.Rows.Cast<DataGridViewRow>()
            .Where(riga => riga.Cells[Texts.aZ()].Value is bool v && v)
            .Select(riga => riga.Index)
            .ToList();
        _inserisci.Enabled = selezionate.Count > 0 && selezionate.All(RigaInseribile) &&
                             (!_durata.Visible || _durata.Text.Trim().Length > 0 || _griglia.Rows.Cast<DataGridViewRow>().All(
                                 riga => riga.Cells[Texts.BA()].ReadOnly));
        if (_fatto.Visible)
        {
            // Highlights the fact checkbox while any preview reports that fact as missing;
            // OnFattoClick clears the highlight.
            if (_anteprima.Any(proposta => proposta.Esito?.DatiMancanti.Contains(Texts.Bp()) == true))
            {
                _fatto.BackColor = Color.FromArgb(255, 243, 205);
            }
        }
    }

    /// <summary>A ticked row can be inserted once its preview has a date.</summary>
    private bool RigaInseribile(int riga) => riga < _anteprima.Count && _anteprima[riga].Data is not null;

    /// <summary>
    /// Sends only the ticked rows to the agenda. The callback, reload and preview run even when the
    /// service raised an error. Missing items reported by the service produce a warning; otherwise
    /// a success text gives the count, such as 3 followed by the plural text.
    /// </summary>
    private void MettiInAgenda()
    {
        var richieste = Richieste(true);
        if (richieste.Count == 0)
        {
            return;
        }
        var mancano = new List<string>();
        // If the service throws, mancano stays the empty list created above and riuscito is false.
        var riuscito = Esegui(() => mancano = _servizio.MettiInAgenda(_fascicolo, DataEvento, Soggetto, Nota, richieste, Conferme()));
        _dopoModifica();
        Ricarica();
        Anteprima();
        if (mancano.Count > 0)
        {
            MessageBox.Show(this, string.Join(Texts.am(), mancano), Texts.BS(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _esito.ForeColor = Theme.Error;
            _esito.Text = Texts.Bs();
        }
        else if (riuscito)
        {
            _esito.ForeColor = Theme.PositiveText;
            _esito.Text = richieste.Count == 1 ? Texts.Bt() : richieste.Count + Texts.BT();
        }
    }

    /// <summary>
    /// Maps the selected row's Tag back to its proposal; the result is null when nothing is
    /// selected or the Id is no longer loaded.
    /// </summary>
    private Proposta? Selezionata()
    {
        return _lavoro.SelectedRows.Count > 0 && _lavoro.SelectedRows[0].Tag is string id
            ? _proposte.FirstOrDefault(p => p.Id == id)
            : null;
    }

    /// <summary>
    /// Reloads rules, the approval banner, the stored fact and the proposal list. Cancelled
    /// proposals are dropped, and the rest are sorted by date, undated last through
    /// DateOnly.MaxValue, then by activity. It reselects the given Id or the previous selection,
    /// then refreshes the action buttons.
    /// </summary>
    private void Ricarica(string? idDaSelezionare = null)
    {
        _regole = _servizio.RegoleAttive.ToList();
        var daApprovare = _servizio.DaApprovare().Count;
        _bannerCatalogo.Visible = daApprovare > 0;
        // The banner wording changes when no rule is active at all.
        _avvisoCatalogo.Text = _regole.Count != 0
            ? daApprovare + Texts.BU()
            : Texts.Bu() + daApprovare + Texts.BV();
        var valoreFatto = _servizio.Archivio.Fatti.GetValueOrDefault(_fascicolo.Rif.ChiaveArchivio)?[Texts.Bp()];
        // With no stored value the box is indeterminate; a value equal to Texts.Q(), ignoring
        // case, shows unchecked, and any other value shows checked.
        _fatto.CheckState = valoreFatto is null
            ? CheckState.Indeterminate
            : valoreFatto.Equals(Texts.Q(), StringComparison.OrdinalIgnoreCase) ? CheckState.Unchecked : CheckState.Checked;
        var id = idDaSelezionare ?? Selezionata()?.Id;
        _proposte = _servizio.Proposte(_fascicolo)
            .Where(p => p.Istruttoria != StatoIstruttoria.Annullata)
            .OrderBy(p => p.Data ?? DateOnly.MaxValue)
            .ThenBy(p => p.Attivita)
            .ToList();
        _lavoro.Rows.Clear();
        foreach (var p in _proposte)
        {
            var data = Realizzazione(p);
            var riga = _lavoro.Rows[_lavoro.Rows.Add(p.Data?.ToString(Texts.z()) ?? Texts.O(), p.Attivita,
                data?.ToString(Texts.Y()) ?? Texts.EmptyValue(), Stato(p))];
            riga.Tag = p.Id;
            // Hypothetical proposals get an error background; past ones are muted, and future ones
            // already in the agenda are shown in the positive colour.
            if (p.Validita == Validita.Ipotetica)
            {
                riga.DefaultCellStyle.BackColor = Theme.ErrorBackground;
            }
            if (p.Data < Oggi)
            {
                riga.DefaultCellStyle.ForeColor = Theme.Muted;
            }
            else if (InAgenda(p))
            {
                riga.DefaultCellStyle.ForeColor = Theme.PositiveText;
            }
            if (p.Id == id)
            {
                riga.Selected = true;
            }
        }
        // Clears the grid's automatic selection when nothing was asked for, so the action buttons
        // stay disabled until the user picks a row.
        if (id is null && _lavoro.Rows.Count > 0)
        {
            _lavoro.ClearSelection();
        }
        AggiornaAzioni();
    }

    /// <summary>
    /// A proposal counts as in the agenda only when it is calendarised and its calendar state is
    /// Impostazione or Aggiornabile.
    /// </summary>
    private static bool InAgenda(Proposta p) =>
        p.Istruttoria == StatoIstruttoria.Calendarizzata &&
        p.Calendario is StatoCalendario.Impostazione or StatoCalendario.Aggiornabile;

    /// <summary>
    /// Date of the first linked event that still exists in the archive, or null.
    /// </summary>
    private DateOnly? Realizzazione(Proposta p) =>
        p.EventiIds.Select(EventoDa).FirstOrDefault(e => e is not null)?.Data;

    /// <summary>
    /// State precedence: hypothetical first, then past dates (split by agenda presence), then in
    /// agenda, then the review state. The default lists the missing data labels.
    /// </summary>
    private string Stato(Proposta p)
    {
        if (p.Validita == Validita.Ipotetica)
        {
            return Texts.Bv();
        }
        if (p.Data is { } scadenza && scadenza < Oggi)
        {
            return InAgenda(p) ? Texts.Bw() : Texts.BW();
        }
        if (InAgenda(p))
        {
            return Texts.BX();
        }
        return p.Istruttoria switch
        {
            StatoIstruttoria.Calendarizzata => Texts.Bx(),
            StatoIstruttoria.Registrata => Texts.BY(),
            StatoIstruttoria.Demandata => Texts.By() + string.Join(Texts.al(), p.Conflitti),
            _ => Texts.Bo() + string.Join(Texts.P(), (p.Esito?.DatiMancanti ?? []).Select(Etichetta)),
        };
    }

    private void AggiornaAzioni()
    {
        var p = Selezionata();
        // Confirm needs a selected proposal that is not in the agenda, has a date, and is either
        // registered or hypothetical.
        _conferma.Enabled = p is not null && !InAgenda(p) && p.Data.HasValue &&
                            (p.Istruttoria == StatoIstruttoria.Registrata || p.Validita == Validita.Ipotetica);
        _completa.Enabled = p is not null && Mancanti(p).Count > 0;
        _dettagli.Enabled = _togli.Enabled = p is not null;
        _togli.Danger = p is not null;
        _togli.Invalidate();
    }

    /// <summary>
    /// Keeps the three known keys, plus any key that has no colon, no space and does not start with
    /// the Texts.OQ() prefix; "a:b" or "a b" are dropped.
    /// </summary>
    private static List<string> Mancanti(Proposta p) =>
        (p.Esito?.DatiMancanti ?? []).Where(chiave =>
            chiave == Texts.BN() || chiave == Texts.bB() || chiave == Texts.BQ() ||
            (!chiave.Contains(':') && !chiave.Contains(' ') && !chiave.StartsWith(Texts.OQ()))).ToList();

    /// <summary>
    /// Saves only after the action succeeds; a scheduling error becomes a warning and returns
    /// false, while any other exception propagates to the caller.
    /// </summary>
    private bool Esegui(Action azione)
    {
        try
        {
            azione();
            _servizio.Salva();
            return true;
        }
        catch (ErroreScadenze errore)
        {
            MessageBox.Show(this, errore.Message, Texts.BS(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Acts on every Demandata, Registrata or hypothetical proposal not yet in the agenda in the
    /// selected proposal's series, not just the selected one. Failures are gathered and reported
    /// once after the refresh.
    /// </summary>
    private void Conferma()
    {
        var selezionata = Selezionata();
        if (selezionata is null)
        {
            return;
        }
        // The whole series of the selected proposal's rule is considered, so related proposals are
        // confirmed together.
        var stessaRegola = CatalogoCivile.SerieDi(selezionata.RegolaId);
        var attese = _proposte.Where(p => stessaRegola.Contains(p.RegolaId) && !InAgenda(p) &&
            (p.Istruttoria is StatoIstruttoria.Demandata or StatoIstruttoria.Registrata || p.Validita == Validita.Ipotetica)).ToList();
        var mancano = new List<string>();
        Esegui(() =>
        {
            foreach (var p in attese)
            {
                if (p.Validita == Validita.Ipotetica)
                {
                    // Hypothetical proposals are recalculated before the state check below.
                    _servizio.Scadenzario.Ricalcola(_servizio.Utente, p.Id);
                }
                // A proposal that is not registered or has no date is reported with its state
                // instead of being inserted.
                if (p.Istruttoria != StatoIstruttoria.Registrata || p.Data is null)
                {
                    mancano.Add(p.Attivita + Texts.BrowsePromptMiddle() + Stato(p));
                    continue;
                }
                // A false result from ConfermaEInserisci is reported with the proposal's calendar
                // error text.
                if (!_servizio.Scadenzario.ConfermaEInserisci(_servizio.Utente, p.Id, p.Revisione, _servizio.Agenda, Texts.EmptyValue()))
                {
                    mancano.Add(p.Attivita + Texts.BrowsePromptMiddle() + p.ErroreCalendario);
                }
            }
        });
        _dopoModifica();
        // Reloads with the same Id so the user's selection survives the refresh.
        Ricarica(selezionata.Id);
        if (mancano.Count > 0)
        {
            MessageBox.Show(this, string.Join(Texts.am(), mancano), Texts.BS(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Completes the first missing datum of the selected proposal. A declared duration asks for a
    /// day count and a note; the checkbox fact only focuses and highlights the checkbox; any other
    /// key asks for a free value that is stored as a case fact. Cancelling any prompt returns null
    /// and changes nothing.
    /// </summary>
    private void Completa()
    {
        var p = Selezionata();
        if (p is null || Mancanti(p).FirstOrDefault() is not { } dato)
        {
            return;
        }
        if (dato == Texts.BQ())
        {
            var risposta = InputDialogs.Prompt(this, Texts.BZ(), Texts.Bz(), Texts.EmptyValue());
            if (risposta is null)
            {
                return;
            }
            // Values such as "0", "-3" or "x" are rejected with an information message.
            if (!int.TryParse(risposta.Trim(), out var giorni) || giorni <= 0)
            {
                MessageBox.Show(this, Texts.bA(), Texts.BS(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var nota = InputDialogs.Prompt(this, Texts.BZ(), Texts.ba(), Texts.EmptyValue());
            if (nota is null)
            {
                return;
            }
            Esegui(() => _servizio.Scadenzario.ImpostaDurataDichiarata(_servizio.Utente, p.Id, p.Revisione, giorni, nota));
        }
        else if (dato == Texts.Bp())
        {
            _fatto.Focus();
            _fatto.BackColor = Color.FromArgb(255, 243, 205);
            // Returns without reloading, so the highlight stays until the user clicks the
            // checkbox.
            return;
        }
        else
        {
            var domanda = dato == Texts.BN()
                ? Texts.bb()
                : dato == Texts.bB() ? Texts.bC() : Texts.bc() + dato + Texts.bD();
            var valore = InputDialogs.Prompt(this, Texts.bd(), domanda, Texts.EmptyValue());
            if (valore is null)
            {
                return;
            }
            Esegui(() => _servizio.Scadenzario.ImpostaFatto(_servizio.Utente, _fascicolo.Rif, dato, valore));
        }
        // Reload and preview run after both storing branches, whatever Esegui returned.
        Ricarica(p.Id);
        Anteprima();
    }

    /// <summary>
    /// After a yes answer, takes the proposal out of the agenda when its calendar state is
    /// Impostazione or Aggiornabile, then records it as rejected.
    /// </summary>
    private void Togli()
    {
        var p = Selezionata();
        if (p is null)
        {
            return;
        }
        var messaggio = Texts.bE() + p.Attivita + Texts.be() +
                        (p.Data is { } data ? Texts.bF() + data.ToString(Texts.Y()) : Texts.EmptyValue()) +
                        Texts.bf() + (InAgenda(p) ? Texts.bG() : Texts.EmptyValue()) + Texts.bg();
        if (MessageBox.Show(this, messaggio, Texts.BS(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // The calendar state is read before Esegui, so the callback still runs when the proposal
        // had any agenda state.
        var eraInAgenda = p.Calendario != StatoCalendario.Nessuno;
        Esegui(() =>
        {
            if (p.Calendario is StatoCalendario.Impostazione or StatoCalendario.Aggiornabile)
            {
                _servizio.Scadenzario.TogliDallAgenda(_servizio.Utente, p.Id, _servizio.Agenda, Texts.Oq());
            }
            _servizio.Scadenzario.Rivedi(_servizio.Utente, p.Id, p.Revisione, Decisione.Respinta, Texts.Oq());
        });
        if (eraInAgenda)
        {
            _dopoModifica();
        }
        Ricarica();
    }

    /// <summary>
    /// Builds a read-only report of the selected proposal: deadline, state, confirmation,
    /// calculation steps, reasons, conflicts, the rule's sources and open questions, the agenda
    /// title and the history. It shows the report in a modal window.
    /// </summary>
    private void Dettagli()
    {
        var p = Selezionata();
        if (p is null)
        {
            return;
        }
        var testo = new StringBuilder();
        var indicazione = p.Esito?.Regola;
        var pezzi = indicazione?.Split('@');
        Regola? regola = null;
        // The result's rule reference is read as Id and version separated by '@', so "R1@3" loads
        // Regola("R1", 3); any other shape leaves the rule null.
        if (pezzi is { Length: 2 } && int.TryParse(pezzi[1], out var versione))
        {
            regola = _servizio.Catalogo.Regola(pezzi[0], versione);
        }
        testo.AppendLine(p.Attivita.ToUpperInvariant() + Texts.bH() + p.Obbligato);
        testo.AppendLine(p.Data is { } scadenza
            ? Texts.bI() + scadenza.ToString(Texts.bi()) + (p.DaCorrezioneManuale ? Texts.bJ() : Texts.EmptyValue())
            : Texts.bh());
        testo.AppendLine(Texts.bj() + Stato(p));
        if (p.Conferma is { } conferma)
        {
            testo.AppendLine(Texts.bK() + conferma.Attore + Texts.S() + conferma.Quando.ToString(Texts.s()) + Texts.ao());
        }
        if (p.Esito is { } esito)
        {
            if (esito.Passi.Count > 0)
            {
                testo.AppendLine();
                testo.AppendLine(Texts.bk());
                foreach (var passo in esito.Passi)
                {
                    testo.AppendLine(Texts.ah() + passo);
                }
            }
            foreach (var motivo in esito.Motivi)
            {
                testo.AppendLine(Texts.bL() + motivo);
            }
        }
        foreach (var conflitto in p.Conflitti)
        {
            testo.AppendLine(Texts.By() + conflitto);
        }

        if (regola is not null)
        {
            testo.AppendLine();
            testo.AppendLine(Texts.bl() + regola.Titolo);
            foreach (var fonte in regola.Fonti)
            {
                testo.AppendLine(Texts.ah() + fonte.Riferimento + Texts.bM() + fonte.Testo + Texts.DuplicateFolderPrefix() +
                                 (fonte.Url is null ? Texts.EmptyValue() : Texts.aJ() + fonte.Url));
            }
            if (regola.QuestioniAperte.Count > 0)
            {
                testo.AppendLine(Texts.bm());
                foreach (var questione in regola.QuestioniAperte)
                {
                    testo.AppendLine(Texts.ah() + questione);
                }
            }
        }
        if (p.Data is { } data)
        {
            try
            {
                // NomeBreve uses the rule's agenda name when it is non-empty, or else the activity
                // in upper case.
                var voce = new VoceAgenda
                {
                    Data = data,
                    Attivita = p.Attivita,
                    NomeBreve = regola?.NomeAgenda is { Length: > 0 } nome ? nome : p.Attivita.ToUpperInvariant(),
                    Codice = regola?.Codice ?? Texts.EmptyValue(),
                    Udienza = Realizzazione(p),
                    ChiaveFascicolo = _fascicolo.Chiave,
                    Sistema = _fascicolo.Sistema,
                    Obbligato = p.Obbligato,
                };
                testo.AppendLine();
                testo.AppendLine(Texts.bN() + _titoloAgenda(voce));
            }
            catch
            {
                // La descrizione esportata non impedisce di leggere gli atti della scadenza.
            }
        }
        testo.AppendLine();
        testo.AppendLine(Texts.bn());
        foreach (var voce in p.Storico)
        {
            testo.AppendLine(Texts.U() + voce.Quando.ToString(Texts.s()) + Texts.U() + voce.Attore + Texts.U() + voce.Azione + Texts.U() + voce.Dettaglio);
        }
        // The window is disposed by the using block once the modal dialog closes.
        var finestra = new Form
        {
            Text = Texts.bO() + p.Attivita,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(Theme.Scale(this, 820), Theme.Scale(this, 600)),
            MinimizeBox = false,
        };
        using (finestra)
        {
            Theme.Apply(finestra);
            finestra.Controls.Add(new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = Theme.Regular(9.5f),
                Text = testo.ToString().Replace(Texts.aM(), Texts.am()).Replace(Texts.am(), Texts.aM()),
            });
            finestra.ShowDialog(this);
        }
    }

    /// <summary>
    /// Asks for confirmation, showing the count of pending rules and the current user, then
    /// approves them. Any revisions returned are listed in a warning, and rules and suggestions are
    /// reloaded.
    /// </summary>
    private void ApprovaCatalogo()
    {
        var pendenti = _servizio.DaApprovare().Count;
        if (MessageBox.Show(this, Texts.bo() + pendenti + Texts.bP() + Texts.bp() + _servizio.Utente + Texts.bQ(),
                Texts.BS(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        var revisioni = _servizio.ApprovaCatalogo(Texts.bq());
        if (revisioni.Count > 0)
        {
            MessageBox.Show(this, Texts.bR() + string.Join(Texts.am(), revisioni), Texts.BS(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        Ricarica();
        AggiornaSuggerimenti();
    }

    /// <summary>
    /// Opens the catalogue editor modally, then realigns this case's hearings as of today, and
    /// reloads because the rules may have changed.
    /// </summary>
    private void ApriCatalogo()
    {
        using var catalogo = new RuleCatalogForm(_servizio);
        catalogo.ShowDialog(this);
        _servizio.AllineaUdienze([_fascicolo], Oggi, Texts.br());
        Ricarica();
        AggiornaSuggerimenti();
    }

    private void OnApprovaCatalogo(object? sender, EventArgs e) => ApprovaCatalogo();

    private void OnApriCatalogo(object? sender, EventArgs e) => ApriCatalogo();

    /// <summary>
    /// Shared heading style for the section labels in both pages.
    /// </summary>
    internal static Label EtichettaSezione(string testo) => new Label
    {
        Text = testo,
        AutoSize = true,
        Font = Theme.Semibold(10f),
        ForeColor = Theme.AccentDeep,
        Margin = new Padding(0, 8, 8, 0),
    };

    private void OnCellaModificata(object? sender, EventArgs e)
    {
        if (_griglia.IsCurrentCellDirty && _griglia.CurrentCell is DataGridViewCheckBoxCell)
        {
            _griglia.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    /// <summary>
    /// Duration edits change the computed dates and so re-run the preview; other edits, such as
    /// ticks, only refresh the buttons. Both are ignored while the code itself is filling the grid.
    /// </summary>
    private void OnValoreCella(object? sender, DataGridViewCellEventArgs e)
    {
        if (!_aggiornando && e.RowIndex >= 0 && _griglia.Columns[e.ColumnIndex].Name == Texts.BA())
        {
            Anteprima();
            return;
        }
        if (!_aggiornando)
        {
            AggiornaPulsanti();
        }
    }

    private void OnSelezioneLavoro(object? sender, EventArgs e) => AggiornaAzioni();

    /// <summary>
    /// Header double-clicks have RowIndex -1 and are ignored.
    /// </summary>
    private void OnDoppioClicLavoro(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0)
        {
            Dettagli();
        }
    }

    /// <summary>
    /// Delete removes the selected proposal after confirmation; Handled keeps the grid from
    /// processing the key itself.
    /// </summary>
    private void OnTastoLavoro(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Delete)
        {
            e.Handled = true;
            Togli();
        }
    }

    private void OnChiudi(object? sender, EventArgs e) => Close();

    private void OnLinkCatalogo(object? sender, LinkLabelLinkClickedEventArgs e) => ApriCatalogo();

    /// <summary>
    /// Clears the highlight, saves a value derived from the current state, then reloads so the
    /// checkbox shows the stored value and the preview sees the new fact.
    /// </summary>
    private void OnFattoClick(object? sender, EventArgs e)
    {
        _fatto.BackColor = Color.Transparent;
        Esegui(SalvaFatto);
        Ricarica();
        Anteprima();
    }

    private void SalvaFatto() => _servizio.Scadenzario.ImpostaFatto(_servizio.Utente, _fascicolo.Rif, Texts.Bp(),
        _fatto.CheckState == CheckState.Checked ? Texts.Q() : Texts.q());

    private void OnEventoScelto(object? sender, EventArgs e)
    {
        // Choosing an event drops any manual date, so Proponi may set the date again.
        _dataManuale = false;
        if (_sceltaEvento.SelectedItem is EventoStorico evento)
        {
            _aggiornando = true;
            _dataPicker.Value = evento.Data.ToDateTime(TimeOnly.MinValue);
            _aggiornando = false;
        }
        if (!_aggiornando)
        {
            AggiornaSuggerimenti();
            Anteprima();
        }
    }

    /// <summary>
    /// A user edit marks the date as manual and forgets any date taken from the description, so
    /// Nota falls back to the generic text.
    /// </summary>
    private void OnDataEvento(object? sender, EventArgs e)
    {
        if (_aggiornando)
        {
            return;
        }
        _dataManuale = true;
        _dataDaDescrizione = null;
        _notaData.Text = Texts.bS();
        Anteprima();
    }

    private void OnDataConferma(object? sender, EventArgs e)
    {
        if (!_aggiornando)
        {
            Anteprima();
        }
    }

    private void OnDurataCambiata(object? sender, EventArgs e) => AggiornaPulsanti();

    private void OnRicercaCambiata(object? sender, EventArgs e) => AggiornaSuggerimenti();

    /// <summary>
    /// The Down arrow moves focus from the search box into the suggestion list when it has items.
    /// </summary>
    private void OnTastoRicerca(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Down && _suggerimenti.Items.Count > 0)
        {
            _suggerimenti.Focus();
            e.Handled = true;
        }
    }

    private void OnSuggerimentoScelto(object? sender, EventArgs e) => AggiornaSerie();

    private void OnInserisci(object? sender, EventArgs e) => MettiInAgenda();

    private void OnConferma(object? sender, EventArgs e) => Conferma();

    private void OnCompleta(object? sender, EventArgs e) => Completa();

    private void OnDettagli(object? sender, EventArgs e) => Dettagli();

    private void OnTogli(object? sender, EventArgs e) => Togli();

    /// <summary>
    /// Ricarica must come first, because AggiornaSuggerimenti ranks the rules it loads.
    /// </summary>
    private void OnMostrato(object? sender, EventArgs e)
    {
        Ricarica();
        AggiornaSuggerimenti();
        Anteprima();
        _ricerca.Input.Focus();
    }

    /// <summary>
    /// Looks up an archive event by Id; the result is null when none matches.
    /// </summary>
    private EventoProcessuale? EventoDa(string id) =>
        _servizio.Archivio.Eventi.FirstOrDefault(evento => evento.Id == id);

    /// <summary>
    /// The ListBox displays ToString, which adds a different marker in front of rules that fit the
    /// current event.
    /// </summary>
    private sealed record SuggestionRow(
        RegolaSuggerita Suggestion)
    {
        public override string ToString() => (this.Suggestion.Adatta ? Texts.Oo() : Texts.OO()) + this.Suggestion.Regola.Titolo;
    }
}
