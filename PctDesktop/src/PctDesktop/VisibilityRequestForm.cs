/*
 * Builds a window that assembles a visibility request for one court case and turns it into a
 * signed, ready-to-send filing envelope. The constructor lays out the controls, fills the party
 * fields from the address book when it proposes a party, then composes the request text and the
 * document grid. Every edit to the party fields or the document list goes through RefreshAll,
 * which recomposes the request text unless the user has edited it and then rechecks the blocking
 * problems that gate the prepare button. Preparing writes the request as a PDF into a new output
 * folder and hands it, the documents and the party to PreparazioneDeposito.PreparaAsync together
 * with the injected certificate and signing callbacks. On success the envelope and the party used
 * are exposed to the caller, and each envelope is opened as a compose window in the mail client
 * when one is found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.CalendarSync;
using PttStile;

using PctCore.Deposito;
using PctCore.Notifiche;

namespace PctDesktop;

/// Prepara la busta pronta per il deposito telematico.
public sealed class VisibilityRequestForm : Form
{
    /// <summary>
    /// Nature choices shown in natureCombo, in the same order, so a combo index is also an index
    /// into this array; the fourth entry's code is the one that shows the first-name box and
    /// carries the first name into BuildParty.
    /// </summary>
    internal static readonly (string Codice, string Etichetta)[] partyNatures =
    [
        (Localization.Texts.EZ(), Localization.Texts.Ez()),
        (Localization.Texts.eA(), Localization.Texts.ea()),
        (Localization.Texts.eB(), Localization.Texts.eb()),
        (Localization.Texts.dx(), Localization.Texts.eC())
    ];

    private readonly PctCore.Dati.Fascicolo caseFile;

    private readonly PctCore.Ufficio office;

    private readonly TipoAtto actType;

    private readonly string? senderPec;

    private readonly string? lawyerName;

    private readonly string place;

    private readonly DifensoreDeposito? defender;

    private readonly PctCore.Dati.RubricaParti addressBook;

    private readonly PctCore.Dati.Archivio? archive;

    /// <summary>
    /// Asked for a parent folder only when no listed document sits in an existing directory; a null
    /// result aborts preparation.
    /// </summary>
    private readonly Func<IWin32Window, string?> baseFolderPicker;

    /// <summary>
    /// Awaited once per preparation, just before the envelope is built; its bytes are passed
    /// straight to PreparaAsync.
    /// </summary>
    private readonly Func<Task<byte[]>> certificateProvider;

    /// <summary>
    /// Passed through unchanged to PreparaAsync, which is expected to hand it the data to sign.
    /// </summary>
    private readonly Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>>> signer;

    private readonly SelectionCombo natureCombo;

    private readonly ComboBox partyCombo;

    private readonly TextBox firstNameBox;

    private readonly TextBox taxCodeBox;

    private readonly TextBox requestTextBox;

    private readonly DataGridView documentsGrid;

    private readonly Label documentsHintLabel;

    private readonly CheckBadge statusBadge;

    private readonly GlyphButton prepareButton;

    private readonly GlyphButton openFolderButton;

    private readonly GlyphButton openMailButton;

    /// <summary>
    /// Files to send, in the order added; Nota marks the ones sent as Procure, the rest go out as
    /// Allegati. Paths are unique ignoring case, as AddDocument enforces.
    /// </summary>
    private readonly List<(string Percorso, bool Nota)> documents = [];

    /// <summary>
    /// Raised while code writes into the party fields or the request box, so their change handlers
    /// neither trigger a nested refresh nor mark the request as user-edited.
    /// </summary>
    private bool updatingFields;

    /// <summary>
    /// Set once the user types in the request box; while set, RefreshAll leaves the text alone
    /// instead of recomposing it from the template.
    /// </summary>
    private bool requestEdited;

    /// <summary>
    /// Folder of the latest preparation attempt; it is set before the folder is created, so it may
    /// name a folder that was never made, which is why OpenOutputFolder checks that it exists.
    /// </summary>
    private string? outputFolder;

    /// <summary>
    /// Result of the last successful preparation; once set, CollectProblems stops overwriting the
    /// status badge with problem or ready messages.
    /// </summary>
    private BustaPronta? envelope;

    /// <summary>Vero se la busta pronta è stata preparata.</summary>
    public bool BustaPreparata => envelope is not null;

    /// <summary>La parte (e la sua famiglia) di cui il ruolo processuale è stato effettivamente
    /// usato nella busta appena prodotta, firmata dal difensore: da registrare come notizia sulla
    /// tessera di rubrica. Null se nessuna busta è stata generata.</summary>
    public (string Famiglia, ParteCostituita Parte)? ParteUsata { get; private set; }

    /// <param name="rubrica">Rubrica dello studio per il suggerimento delle parti costituite.
    /// Se contiene la parte proposta dalla scheda, si apre già con quella.</param>
    public VisibilityRequestForm(
        PctCore.Dati.Fascicolo f,
        PctCore.Ufficio u,
        TipoAtto tipo,
        string? pecMittente,
        string? nomeAvvocato,
        string luogo,
        DifensoreDeposito? difensore,
        PctCore.Dati.RubricaParti rubrica,
        PctCore.Dati.Archivio? arch,
        Func<IWin32Window, string?> cartellaBase,
        Func<Task<byte[]>> certificato,
        Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>>> firma)
    {
        natureCombo = new SelectionCombo
        {
            Width = 190
        };
        partyCombo = new()
        {
            Width = 360,
            Font = Theme.Regular(10f),
            DropDownStyle = ComboBoxStyle.DropDown,
            FlatStyle = FlatStyle.System,
            DisplayMember = Localization.Texts.Cx(),
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems,
            MaxDropDownItems = 14
        };
        firstNameBox = new TextBox
        {
            Width = 150,
            Font = Theme.Regular(10f),
            PlaceholderText = Localization.Texts.dE()
        };
        taxCodeBox = new TextBox
        {
            Width = 170,
            Font = Theme.Regular(10f),
            PlaceholderText = Localization.Texts.de(),
            CharacterCasing = CharacterCasing.Upper
        };
        requestTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Font = Theme.Regular(10f),
            AcceptsReturn = true
        };
        documentsGrid = new DataGridView();
        documentsHintLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            Font = Theme.Semibold(9.5f),
            Margin = new Padding(0, 6, 0, 0)
        };
        statusBadge = new CheckBadge
        {
            Dock = DockStyle.Bottom
        };

        caseFile = f;
        office = u;
        actType = tipo;
        senderPec = pecMittente;
        lawyerName = nomeAvvocato;
        place = luogo;
        defender = difensore;
        addressBook = rubrica;
        archive = arch;
        baseFolderPicker = cartellaBase;
        certificateProvider = certificato;
        signer = firma;
        // Window title is a fixed prefix, the short court name, a separator and the case number.
        Text = string.Concat(Localization.Texts.eO(), f.CorteBreve, Localization.Texts.CaseSeparator(), f.Rg);
        Theme.Apply(this);
        // A missing or unreadable icon is ignored so that it can't stop the window from opening.
        try
        {
            base.Icon = AppIcons.a();
        }
        catch
        {
        }
        // Sizing uses the screen under the mouse pointer: on a 1920×1080 working area the size
        // becomes 1100×900, and since 1080 is at most 1100 the window is also maximized.
        Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size = new Size(Math.Min(1100, workingArea.Width), Math.Min(900, workingArea.Height));
        MinimumSize = new Size(860, 640);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PageBackground;
        if (workingArea.Height <= 1100)
        {
            WindowState = FormWindowState.Maximized;
        }
        SummaryForm summary = new SummaryForm
        {
            Text = string.Concat(Localization.Texts.eo(), f.CorteBreve, Localization.Texts.av(), f.Rg)
        };
        GroupPanel caseGroup = new GroupPanel(Localization.Texts.eP(), Glifo.Corte)
        {
            Dock = DockStyle.Top,
            Height = 290
        };
        TableLayoutPanel infoTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            BackColor = Color.White
        };
        infoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        infoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        AddInfoRow(infoTable, Localization.Texts.di(), string.Concat(u.Descrizione, Localization.Texts.av(), CaseDeskControl.ToDisplayLabel(f.Registro)));
        AddInfoRow(infoTable, Localization.Texts.ep(), string.Concat(f.Rg, f.Parti.Length > 0 ? string.Concat(Localization.Texts.av(), f.Parti) : Localization.Texts.EmptyValue()));
        // This row is drawn in the alert color when either the sender PEC or the office PEC is
        // missing, the same two conditions CollectProblems reports.
        AddInfoRow(infoTable, Localization.Texts.eQ(), string.Concat(Localization.Texts.eq(), !string.IsNullOrEmpty(pecMittente) ? pecMittente : Localization.Texts.eR(), Localization.Texts.er(), (u.Pec.Length > 0) ? u.Pec : Localization.Texts.eS()), string.IsNullOrEmpty(pecMittente) || u.Pec.Length == 0);
        foreach (var (_, label) in partyNatures)
        {
            natureCombo.Items.Add(label);
        }
        // Starting on the first nature keeps SelectedNature valid before any party is applied.
        natureCombo.SelectedIndex = 0;
        natureCombo.SelectedIndexChanged += OnNatureChanged;
        // The first-name box is hidden until a nature needing it is chosen; OnNatureChanged
        // toggles it.
        firstNameBox.Visible = false;
        // The party combo lists the address book entries in their sorted order, showing the member
        // named by DisplayMember; typing free text is still allowed.
        partyCombo.Items.AddRange(addressBook.Ordinate().Cast<object>().ToArray());
        partyCombo.SelectedIndexChanged += OnPartySelected;
        taxCodeBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        taxCodeBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
        // Tax-code suggestions come from the address book, skipping empty codes and duplicates.
        taxCodeBox.AutoCompleteCustomSource.AddRange(addressBook.Parti.Select((PctCore.Dati.ParteRubrica p) => p.CodiceFiscale).Where((string c) => c.Length > 0).Distinct().ToArray());
        taxCodeBox.Leave += OnTaxCodeLeave;
        // All three party fields share one handler, so any keystroke in them recomposes the
        // request and rechecks the problems.
        Control[] partyFields = [partyCombo, firstNameBox, taxCodeBox];
        foreach (Control field in partyFields)
        {
            field.TextChanged += OnPartyFieldChanged;
        }
        // These widths replace the ones set in the initializers just above, fitting the fields
        // into the two-control rows.
        partyCombo.Width = 330;
        firstNameBox.Width = 140;
        natureCombo.Width = 170;
        AddControlRow(infoTable, Localization.Texts.dM(), new Control[2] { partyCombo, firstNameBox });
        AddControlRow(infoTable, Localization.Texts.es(), new Control[2] { natureCombo, taxCodeBox });
        AddInfoRow(infoTable, Localization.Texts.dN(), (difensore is null) ? Localization.Texts.eT() : difensore.ToString(), difensore is null);
        caseGroup.Controls.Add(infoTable);
        GroupPanel documentsGroup = new GroupPanel(Localization.Texts.et(), Glifo.Documenti)
        {
            Dock = DockStyle.Fill
        };
        GridStyler.StyleGrid(documentsGrid);
        documentsGrid.Dock = DockStyle.Fill;
        documentsGrid.ReadOnly = true;
        documentsGrid.AllowUserToAddRows = false;
        documentsGrid.RowHeadersVisible = false;
        documentsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        documentsGrid.MultiSelect = false;
        (string, string)[] columnDefinitions = [(Localization.Texts.dp(), Localization.Texts.dp()), (Localization.Texts.dQ(), Localization.Texts.dQ()), (Localization.Texts.dq(), Localization.Texts.dq())];
        foreach (var (name, header) in columnDefinitions)
        {
            documentsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }
        // Column widths are split 22/58/20 in percent across kind, file name and state.
        GridStyler.AutoSizeColumns(documentsGrid, new float[] { 22f, 58f, 20f });
        GridBorderPainter.ApplyBorders(documentsGrid);
        DocumentGridStyler.StyleGrid(documentsGrid, Localization.Texts.dp(), null, Localization.Texts.dq(), Localization.Texts.eU());
        documentsGrid.CellDoubleClick += OnDocumentDoubleClick;
        documentsGrid.KeyDown += OnDocumentsKeyDown;
        FlowLayoutPanel documentButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = Color.White,
            Padding = new Padding(0, 0, 0, 8),
            WrapContents = true
        };
        // The first and third buttons both open the multi-select picker; only the second marks
        // every chosen file as Nota.
        documentButtons.Controls.AddRange(new Control[4] { CreateButton(Localization.Texts.eu(), Glifo.Documento, AddDocumentClick), CreateButton(Localization.Texts.eV(), Glifo.Documento, AddSingleDocumentClick), CreateButton(Localization.Texts.ev(), Glifo.Documenti, AddMoreDocumentsClick), CreateButton(Localization.Texts.au(), Glifo.Nessuno, RemoveSelectedDocument) });
        FlowLayoutPanel documentsFooter = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            BackColor = Color.White,
            Padding = new Padding(0, 8, 0, 0)
        };
        documentsFooter.Controls.Add(documentsHintLabel);
        documentsGroup.Controls.Add(documentsGrid);
        documentsGroup.Controls.Add(documentButtons);
        documentsGroup.Controls.Add(documentsFooter);
        GroupPanel requestGroup = new GroupPanel(Localization.Texts.eW(), Glifo.Carta)
        {
            Dock = DockStyle.Fill
        };
        FlowLayoutPanel requestButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            BackColor = Color.White,
            Padding = new Padding(0, 6, 0, 0)
        };
        requestButtons.Controls.AddRange(new Control[4] { CreateButton(Localization.Texts.ew(), Glifo.Nessuno, RestoreRequestText), CreateButton(Localization.Texts.eX(), Glifo.Salva, EditBaseTemplate), CreateButton(Localization.Texts.ex(), Glifo.Nessuno, ResetBaseTemplate), CreateButton(Localization.Texts.eY(), Glifo.Documento, PreviewRequest) });
        requestTextBox.TextChanged += OnRequestTextChanged;
        requestGroup.Controls.Add(requestTextBox);
        requestGroup.Controls.Add(requestButtons);
        // Primary action; its enabled state is then managed by CollectProblems and
        // PrepareEnvelopeAsync.
        prepareButton = CreateButton(Localization.Texts.ey(), Glifo.Verifica, OnPrepareClick);
        prepareButton.Primary = true;
        openMailButton = CreateButton(Localization.Texts.eZ(), Glifo.Salva, OpenInMailClient);
        // Mail and folder buttons stay disabled until an envelope has been prepared.
        openMailButton.Enabled = false;
        openFolderButton = CreateButton(Localization.Texts.DY(), Glifo.Cartella, OpenOutputFolder);
        openFolderButton.Enabled = false;
        GlyphButton closeButton = new GlyphButton(Localization.Texts.G(), Glifo.Esci)
        {
            DialogResult = DialogResult.Cancel,
            Margin = new Padding(8, 0, 0, 0)
        };
        // Assigned as CancelButton, so Esc closes the window with DialogResult.Cancel.
        base.CancelButton = closeButton;
        HeaderPanel headerBar = new HeaderPanel();
        headerBar.ContentFlow.Controls.AddRange(new Control[3] { prepareButton, openMailButton, openFolderButton });
        headerBar.ActionFlow.Controls.Add(closeButton);
        statusBadge.Text = Localization.Texts.ez();
        SplitContainer splitContainer = new SplitContainer
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.PageBackground,
            SplitterWidth = 8,
            TabStop = false
        };
        splitContainer.Panel1.Controls.Add(requestGroup);
        splitContainer.Panel2.Controls.Add(documentsGroup);
        splitContainer.Panel2.Controls.Add(new Panel
        {
            Dock = DockStyle.Top,
            Height = 8,
            BackColor = Theme.PageBackground
        });
        splitContainer.Panel2.Controls.Add(caseGroup);
        // Docking lays out the last child in z-order first, so bringing the Fill group to the
        // front makes it take the space left after the Top spacer and the case group.
        documentsGroup.BringToFront();
        Panel panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 12, 14, 8),
            BackColor = Theme.PageBackground
        };
        panel.Controls.Add(splitContainer);
        panel.Controls.Add(new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 8,
            BackColor = Theme.PageBackground
        });
        panel.Controls.Add(statusBadge);
        // Panel minimum sizes and the half-and-half split are set at Load, when the split
        // container has its docked width and the scale of the window is known.
        base.Load += delegate
        {
            splitContainer.Panel1MinSize = Theme.Scale(this, 380f);
            splitContainer.Panel2MinSize = Theme.Scale(this, 420f);
            splitContainer.SplitterDistance = (int)(splitContainer.Width * 0.5);
        };
        Shown += HandleShown;
        base.Controls.Add(panel);
        base.Controls.Add(summary);
        base.Controls.Add(headerBar);
        // When the address book proposes a party for this case, it is applied before the request
        // is first composed, so the first text already names it.
        PctCore.Dati.ParteRubrica parteRubrica = addressBook.Proposta(f);
        if (parteRubrica is not null)
        {
            ApplyParty(parteRubrica);
        }
        // Compose first, then rebuild the grid; RefreshDocumentsGrid ends in RefreshAll, which
        // sets the initial badge, hint and button state.
        ComposeRequest();
        RefreshDocumentsGrid();
        // Files can be dropped both on the group and on the grid itself, and both routes go
        // through the same handler.
        FileDropSupport.EnableFileDrop(documentsGroup, OnFilesDropped);
        FileDropSupport.EnableFileDrop(documentsGrid, OnFilesDropped);
    }

    private string SelectedNature()
    {
        // Max guards the -1 index of an empty selection by falling back to the first nature.
        return partyNatures[Math.Max(natureCombo.SelectedIndex, 0)].Codice;
    }

    /// <summary>
    /// First word of the act schema name, e.g. a schema named "Alpha Beta" gives "Alpha"; it
    /// selects the party's nature per family and is reported in ParteUsata.
    /// </summary>
    private string Famiglia => actType.Schema.Nome.Split(' ')[0];

    private static Label CreateCaptionLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = Theme.Muted,
            Margin = new Padding(0, 9, 8, 0)
        };
    }

    private static void AddInfoRow(TableLayoutPanel table, string caption, string value, bool warning = false)
    {
        // Each call adds two cells, a caption and a value, filling one row of the two-column
        // table.
        table.Controls.Add(CreateCaptionLabel(caption));
        table.Controls.Add(new Label
        {
            Text = value,
            AutoSize = true,
            MaximumSize = new Size(820, 0),
            Font = Theme.Semibold(9.5f),
            ForeColor = warning ? Theme.Alert : Theme.Text,
            Margin = new Padding(0, 9, 0, 0)
        });
    }

    private static void AddControlRow(TableLayoutPanel table, string caption, params Control[] controls)
    {
        table.Controls.Add(CreateCaptionLabel(caption));
        FlowLayoutPanel row = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            BackColor = Color.White,
            Margin = new Padding(0, 3, 0, 0)
        };
        foreach (Control control in controls)
        {
            // Every control gets a 10-pixel right margin so the controls in a row are spaced
            // apart.
            control.Margin = new Padding(0, 0, 10, 0);
            row.Controls.Add(control);
        }
        table.Controls.Add(row);
    }

    private static GlyphButton CreateButton(string text, Glifo glyph, Action action)
    {
        GlyphButton button = new GlyphButton(text, glyph)
        {
            Margin = new Padding(0, 0, 8, 0)
        };
        // The click handler discards sender and event arguments and calls the action with no
        // parameters.
        button.Click += delegate
        {
            action();
        };
        return button;
    }

    private void ApplyParty(PctCore.Dati.ParteRubrica party)
    {
        // The flag is cleared in finally, so an exception while filling the fields can't leave
        // change handling switched off.
        updatingFields = true;
        try
        {
            // The nature depends on the act family; if the party's nature for it isn't in
            // partyNatures, FindIndex returns -1 and the first nature is used.
            natureCombo.SelectedIndex = Math.Max(0, Array.FindIndex(partyNatures, (n) => n.Codice == party.NaturaPerFamiglia(Famiglia)));
            // Setting Text is skipped when this entry is already the selected item, as when the
            // apply comes from choosing it in the combo.
            if (partyCombo.SelectedItem != party)
            {
                partyCombo.Text = party.Denominazione;
            }
            firstNameBox.Text = party.Nome;
            taxCodeBox.Text = party.CodiceFiscale;
        }
        finally
        {
            updatingFields = false;
        }

        // A single refresh after all four fields are set replaces the per-field refreshes that the
        // flag suppressed.
        RefreshAll();
    }

    private ParteCostituita BuildParty()
    {
        // The first name is included only for the nature that shows the first-name box; the tax
        // code is trimmed and upper-cased whatever was typed.
        return new ParteCostituita(SelectedNature(), partyCombo.Text.Trim(), (SelectedNature() == Localization.Texts.dx()) ? firstNameBox.Text.Trim() : Localization.Texts.EmptyValue(), taxCodeBox.Text.Trim().ToUpperInvariant());
    }

    private void RefreshAll()
    {
        // A user-edited request is kept as typed; only the problem check runs.
        if (!requestEdited)
        {
            ComposeRequest();
        }
        CollectProblems();
    }

    /// <summary>Depositante custom dello studio, se presente; altrimenti quello di default.</summary>
    private string LoadBaseTemplate()
    {
        try
        {
            if (archive is not null)
            {
                // A custom template in the archive folder is used only when it is longer than 20
                // characters; a shorter file, no archive or any read error falls back to the
                // built-in text.
                string text = File.ReadAllText(Path.Combine(archive.Cartella, Localization.Texts.FA()));
                if (text is not null && text.Length > 20)
                {
                    return text;
                }
            }
        }
        catch
        {
        }

        return Localization.Texts.Fa();
    }

    private IReadOnlyList<string> DocumentLabels()
    {
        // Nota documents all get the same fixed label, while the others are described by their
        // cleaned file names.
        return (from l in documents
                select l.Nota ? Localization.Texts.Gg() : CleanDocumentName(l.Percorso)).ToList();
    }

    /// <summary>Nome del file di un documento pronto, depurato: via l'estensione (doppia per i
    /// firmati) e quanto tolto dal modello di pulizia.</summary>
    private static string CleanDocumentName(string path)
    {
        string name = Path.GetFileName(path);
        // When the name ends with this suffix, four characters are cut off before the real
        // extension is looked at.
        if (name.EndsWith(Localization.Texts.cO(), StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(0, name.Length - 4);
        }
        string extension = Path.GetExtension(name);
        int length = extension.Length;
        // A remaining extension is stripped only when it is 2 to 5 characters long counting the
        // dot and FormatiAmmessi contains it; e.g. "memoria.docx" becomes "memoria" if ".docx" is
        // listed.
        if (length > 1 && length <= 5 && PreparazioneDeposito.FormatiAmmessi.Contains(extension))
        {
            name = name.Substring(0, name.Length - length);
        }
        name = Regex.Replace(name, Localization.Texts.FB(), Localization.Texts.EmptyValue(), RegexOptions.IgnoreCase).Trim();
        // If the cleaning pattern removes everything, the original file name with its extensions
        // is returned instead of an empty label.
        if (name.Length <= 0)
        {
            return Path.GetFileName(path);
        }
        return name;
    }

    /// <summary>Compone l'istanza di visibilità per la sede. Senza difensore il testo resta
    /// com'è.</summary>
    private void ComposeRequest()
    {
        if (defender is null)
        {
            return;
        }
        // The request lists only the one party from the fields, no co-defenders, and the case
        // number as number, separator and year.
        DatiIstanzaVisibilita datiIstanzaVisibilita = new DatiIstanzaVisibilita(office.Descrizione, CaseDeskControl.ToDisplayLabel(caseFile.Registro), caseFile.Numero + Localization.Texts.eJ() + caseFile.Anno, caseFile.Parti, [BuildParty()], defender, Array.Empty<DifensoreDeposito>(), senderPec, place, DocumentLabels(), null, lawyerName);
        // The flag stops OnRequestTextChanged from taking this programmatic text as a user edit.
        updatingFields = true;
        try
        {
            // The template is composed with the current data, then one marker text is swapped for
            // another before display.
            requestTextBox.Text = IstanzaVisibilita.Componi(LoadBaseTemplate(), datiIstanzaVisibilita).Replace(Localization.Texts.am(), Localization.Texts.aM());
        }
        finally
        {
            updatingFields = false;
        }
    }

    /// <summary>Sistema per lo studio il testo-base dell'istanza. Resta fra i dati dello studio:
    /// nessun dettaglio del deposito lo raggiunge.</summary>
    private void EditBaseTemplate()
    {
        if (archive is null)
        {
            return;
        }
        using (Form dialog = new Form
        {
            Text = Localization.Texts.Fb(),
            Size = new Size(900, 700),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false
        })
        {
            Theme.Apply(dialog);
            TextBox templateBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = Theme.Regular(10f),
                AcceptsReturn = true,
                Text = LoadBaseTemplate().Replace(Localization.Texts.aM(), Localization.Texts.am()).Replace(Localization.Texts.am(), Localization.Texts.aM())
            };
            Label hintLabel = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 52,
                ForeColor = Theme.Muted,
                Padding = new Padding(6),
                Text = Localization.Texts.FC()
            };
            GlyphButton saveButton = new GlyphButton(Localization.Texts.Fc(), Glifo.Salva)
            {
                Dock = DockStyle.Bottom,
                DialogResult = DialogResult.OK
            };
            dialog.Controls.Add(templateBox);
            dialog.Controls.Add(hintLabel);
            dialog.Controls.Add(saveButton);
            // Closing the dialog any way but Save leaves the stored template untouched.
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // The edited text is stored with the markers turned back and in UTF-8 without a
            // byte-order mark.
            File.WriteAllText(Path.Combine(archive.Cartella, Localization.Texts.FA()), templateBox.Text.Replace(Localization.Texts.aM(), Localization.Texts.am()), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // Saving the template discards manual edits to the request and recomposes it from the
            // new template.
            requestEdited = false;
            ComposeRequest();
            statusBadge.Text = Localization.Texts.FD();
            statusBadge.ForeColor = Theme.Success;
        }
    }

    /// <summary>Apre il PDF di prova dell'istanza per verificarla prima di prepararla.</summary>
    private void PreviewRequest()
    {
        // The preview always goes to the same file in the temp folder, overwritten on each
        // preview.
        string previewPath = Path.Combine(Path.GetTempPath(), Localization.Texts.Fd());
        try
        {
            // The PDF is built from the request box as it stands, manual edits included; write or
            // open errors only reach the status badge.
            File.WriteAllBytes(previewPath, IstanzaVisibilita.Pdf(requestTextBox.Text));
            ShellOpen.Open(previewPath);
        }
        catch (Exception ex)
        {
            statusBadge.Text = Localization.Texts.FE() + ex.Message;
            statusBadge.ForeColor = Theme.Alert;
        }
    }

    private string? FirstDocumentFolder()
    {
        // Returns the folder of the first document whose folder still exists, or null; it seeds
        // the file picker and the output location.
        return documents.Select((l) => Path.GetDirectoryName(l.Percorso)).FirstOrDefault((string? p) => p != null && Directory.Exists(p));
    }

    private void AddDocuments(bool single)
    {
        using OpenFileDialog dialog = new OpenFileDialog
        {
            Title = (single ? Localization.Texts.FF() : Localization.Texts.Fe()),
            Filter = (single ? Localization.Texts.Ec() : Localization.Texts.Ff()),
            Multiselect = !single,
            InitialDirectory = (FirstDocumentFolder() ?? Localization.Texts.EmptyValue())
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        foreach (string fileName in dialog.FileNames)
        {
            // In single mode every chosen file is a Nota; otherwise FileDropSupport.IsMainDocument
            // decides per file.
            AddDocument(fileName, single || FileDropSupport.IsMainDocument(fileName));
        }
        RefreshDocumentsGrid();
    }

    private void AddDocument(string path, bool nota)
    {
        // A path already in the list, compared ignoring case, is skipped silently.
        if (documents.Any((l) => string.Equals(l.Percorso, path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        documents.Add((path, nota));
    }

    private void OnFilesDropped(string[] paths)
    {
        foreach (string path in paths)
        {
            AddDocument(path, FileDropSupport.IsMainDocument(path));
        }
        RefreshDocumentsGrid();
        // The count is of all dropped paths, including any skipped as duplicates.
        statusBadge.Text = paths.Length + Localization.Texts.FG();
        statusBadge.ForeColor = Theme.Success;
    }

    private void RemoveSelectedDocument()
    {
        // Rows carry their full path in Tag; without a current row nothing happens.
        if (documentsGrid.CurrentRow?.Tag is not string path)
        {
            return;
        }
        documents.RemoveAll((l) => l.Percorso == path);
        RefreshDocumentsGrid();
    }

    private void RefreshDocumentsGrid()
    {
        documentsGrid.Rows.Clear();
        foreach (var (path, nota) in documents)
        {
            // An already-signed file shows the signed state whatever its kind; otherwise the state
            // follows the Nota flag.
            string state = (PreparazioneDeposito.GiaFirmato(path) ? Localization.Texts.Fg() : ((!nota) ? Localization.Texts.ec() : Localization.Texts.eD()));
            DataGridViewRow row = documentsGrid.Rows[documentsGrid.Rows.Add(nota ? Localization.Texts.Ed() : Localization.Texts.DV(), Path.GetFileName(path), state)];
            row.Tag = path;
            row.Cells[Localization.Texts.dQ()].ToolTipText = path;
        }
        documentsGrid.ClearSelection();
        // The document labels feed the request text and the format check, so every grid rebuild
        // also recomposes and rechecks.
        RefreshAll();
    }

    /// <summary>Verifica i dati comuni: ogni busta li esige prima di partire.</summary>
    private List<string> CollectProblems()
    {
        List<string> list = new List<string>();
        if (defender is null)
        {
            list.Add(Localization.Texts.FH());
        }
        if (string.IsNullOrEmpty(senderPec))
        {
            list.Add(Localization.Texts.Fh());
        }
        if (office.Pec.Length == 0)
        {
            list.Add(Localization.Texts.FI());
        }
        if (partyCombo.Text.Trim().Length == 0)
        {
            list.Add(Localization.Texts.BL());
        }
        int length = taxCodeBox.Text.Trim().Length;
        bool validTaxCode;
        // Only lengths of 11 or 16 after trimming count as valid; e.g. a 15-character code adds a
        // problem, and no checksum is verified.
        if (length == 11 || length == 16)
        {
            validTaxCode = true;
        }
        else
        {
            validTaxCode = false;
        }
        if (!validTaxCode)
        {
            list.Add(Localization.Texts.Fi());
        }
        // Each document whose format PreparazioneDeposito rejects adds its own problem naming the
        // file.
        list.AddRange(from l in documents
                      where !PreparazioneDeposito.FormatoAmmesso(l.Percorso)
                      select Path.GetFileName(l.Percorso) + Localization.Texts.FJ());
        bool hasNota = documents.Any((l) => l.Nota);
        bool hasOther = documents.Any((l) => !l.Nota);
        // The hint shows success only when both Nota and other documents are present; otherwise it
        // names the kind still missing, or only a prefix when the list is empty.
        documentsHintLabel.Text = (hasNota && hasOther) ? Localization.Texts.FL() : (Localization.Texts.Fj() + (hasNota ? Localization.Texts.Fk() : (hasOther ? Localization.Texts.FK() : Localization.Texts.EmptyValue())));
        documentsHintLabel.ForeColor = ((hasNota && hasOther) ? Theme.Success : Theme.Error);
        // After an envelope exists the badge keeps its last message; only the button state is
        // still updated.
        if (list.Count > 0 && envelope is null)
        {
            statusBadge.Text = Localization.Texts.Bo() + string.Join(Localization.Texts.al(), list);
            statusBadge.ForeColor = Theme.Alert;
        }
        else if (envelope is null)
        {
            statusBadge.Text = Localization.Texts.Fl();
            statusBadge.ForeColor = Theme.Muted;
        }
        // The button depends on the listed problems, and an empty document list adds none; it
        // stays off while a preparation runs (wait cursor), so a field edited meanwhile can't
        // start a second one.
        prepareButton.Enabled = list.Count == 0 && base.Cursor != Cursors.WaitCursor;
        return list;
    }

    private async Task PrepareEnvelopeAsync()
    {
        List<string> list = CollectProblems();
        // Problems are rechecked at click time; the defender test also lets the compiler treat
        // defender as non-null below.
        if (list.Count > 0 || defender is null)
        {
            return;
        }
        string? parentFolder = FirstDocumentFolder() ?? baseFolderPicker(this);
        if (parentFolder is null)
        {
            statusBadge.Text = Localization.Texts.oq();
            statusBadge.ForeColor = Theme.Alert;
            return;
        }
        // The output folder name is a prefix plus the current time, passed through NomeAscii.
        string baseFolder = Path.Combine(parentFolder, BustaTelematica.NomeAscii(Localization.Texts.oR() + DateTime.Now.ToString(Localization.Texts.oJ())));
        outputFolder = baseFolder;
        int counter = 2;
        // If the folder already exists, a counter starting at 2 is inserted between two fixed
        // texts, e.g. base, then base with 2, then with 3, until a free name is found.
        while (Directory.Exists(outputFolder))
        {
            outputFolder = $"{baseFolder}{Localization.Texts.N()}{counter}{Localization.Texts.T()}";
            counter++;
        }
        // Button off and wait cursor on before the first await; CollectProblems reads the cursor
        // to keep the button off meanwhile.
        prepareButton.Enabled = false;
        base.Cursor = Cursors.WaitCursor;
        try
        {
            // A folder that can't be created (read-only or unreachable) shows in the status. Once
            // made, it stays on disk when a later step fails, possibly with the request PDF
            // already written.
            Directory.CreateDirectory(outputFolder);
            string requestPath = Path.Combine(outputFolder, Localization.Texts.@or());
            // The request PDF written here is the main act of the envelope, so edits made in the
            // request box are what gets filed.
            await File.WriteAllBytesAsync(requestPath, IstanzaVisibilita.Pdf(requestTextBox.Text));
            statusBadge.Text = Localization.Texts.oj();
            statusBadge.ForeColor = Theme.Muted;
            byte[] certificato = await certificateProvider();
            statusBadge.Text = Localization.Texts.oK();
            ParteCostituita parteCostituita = BuildParty();
            // Nota documents go out as Procure and the others as Allegati, in list order, with the
            // single party and the defender from the form.
            BustaPronta busta = await PreparazioneDeposito.PreparaAsync(new RichiestaDeposito
            {
                Tipo = actType,
                Fascicolo = caseFile,
                CodiceUfficio = office.Codice,
                AttoPrincipale = requestPath,
                Procure = documents.Where((l) => l.Nota).Select((l) => l.Percorso)
                    .ToList(),
                Allegati = documents.Where((l) => !l.Nota).Select((l) => l.Percorso)
                    .ToList(),
                Parti = new DatiParti([parteCostituita], defender),
                Cartella = outputFolder
            }, certificato, signer);
            envelope = busta;
            // The party is recorded with the act family only after a successful preparation, for
            // the caller to store in the address book.
            ParteUsata = (Famiglia, parteCostituita);
            openFolderButton.Enabled = true;
            openMailButton.Enabled = true;
            // A successful preparation immediately tries to open the mail compose windows.
            OpenInMailClient();
        }
        catch (OperationCanceledException)
        {
            statusBadge.Text = Localization.Texts.op();
            statusBadge.ForeColor = Theme.Muted;
        }
        catch (Exception ex)
        {
            statusBadge.Text = Localization.Texts.oS() + ex.Message;
            statusBadge.ForeColor = Theme.Alert;
        }
        finally
        {
            // On every path the button is re-enabled and the cursor restored.
            prepareButton.Enabled = true;
            base.Cursor = Cursors.Default;
        }
    }

    private void OpenInMailClient()
    {
        BustaPronta? bustaPronta = envelope;
        if (bustaPronta == null)
        {
            return;
        }
        // Without a located mail client, the badge lists the output folder, the office PEC and
        // each envelope subject joined by " | " so the user can send them by hand.
        string? thunderbirdPath = MessaggioPec.Thunderbird();
        if (thunderbirdPath == null)
        {
            statusBadge.Text = $"{Localization.Texts.FM()}{outputFolder}{Localization.Texts.Fm()}{office.Pec}{Localization.Texts.FN()}{string.Join(" | ", bustaPronta.Tutte.Select(b => b.Oggetto))}{Localization.Texts.Fn()}";
            statusBadge.ForeColor = Theme.Error;
        }
        else
        {
            // One compose per envelope: the deposit, then each complementary one (ST art. 17).
            foreach (BustaPronta busta in bustaPronta.Tutte)
                PreparazioneDeposito.ApriInThunderbird(thunderbirdPath, office.Pec, senderPec, busta);
            statusBadge.Text = $"{Localization.Texts.FO()}{office.Pec}{Localization.Texts.Fo()}{outputFolder}{Localization.Texts.ao()}";
            statusBadge.ForeColor = Theme.Success;
        }
    }

    private void OnNatureChanged(object? sender, EventArgs e)
    {
        // Only the nature with the first-name code shows that box; a hidden box is also left out
        // of BuildParty.
        firstNameBox.Visible = SelectedNature() == Localization.Texts.dx();
        RefreshAll();
    }

    private void OnPartySelected(object? sender, EventArgs e)
    {
        // Only picks from the list apply an address book entry; free text typed in the combo does
        // not.
        if (partyCombo.SelectedItem is PctCore.Dati.ParteRubrica parteRubrica)
        {
            ApplyParty(parteRubrica);
        }
    }

    private void OnTaxCodeLeave(object? sender, EventArgs e)
    {
        // The lookup uses only the typed tax code, with the other search values empty.
        PctCore.Dati.ParteRubrica parteRubrica = addressBook.Trova(Localization.Texts.EmptyValue(), Localization.Texts.EmptyValue(), taxCodeBox.Text, Localization.Texts.EmptyValue());
        // The found party is applied only when its name differs from the current one ignoring
        // case, so leaving the field again with the same party does not reapply it.
        if (parteRubrica != null && !string.Equals(partyCombo.Text.Trim(), parteRubrica.Denominazione, StringComparison.OrdinalIgnoreCase))
        {
            ApplyParty(parteRubrica);
        }
    }

    private void OnPartyFieldChanged(object? sender, EventArgs e)
    {
        if (!updatingFields)
        {
            RefreshAll();
        }
    }

    private void OnDocumentDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header cells have row index -1; files deleted from disk since being added are not
        // opened.
        if (e.RowIndex >= 0 && documentsGrid.Rows[e.RowIndex].Tag is string path && File.Exists(path))
        {
            ShellOpen.Open(path);
        }
    }

    private void OnDocumentsKeyDown(object? sender, KeyEventArgs e)
    {
        // Delete removes the current row and is marked handled so the grid does no default
        // handling of the key.
        if (e.KeyCode == Keys.Delete)
        {
            RemoveSelectedDocument();
            e.Handled = true;
        }
    }

    private void AddDocumentClick()
    {
        AddDocuments(single: false);
    }

    private void AddSingleDocumentClick()
    {
        AddDocuments(single: true);
    }

    private void AddMoreDocumentsClick()
    {
        AddDocuments(single: false);
    }

    private void RestoreRequestText()
    {
        // Clearing the edit flag lets later field changes recompose the text again.
        requestEdited = false;
        ComposeRequest();
    }

    private void ResetBaseTemplate()
    {
        if (archive != null)
        {
            try
            {
                // Deleting the custom template makes LoadBaseTemplate fall back to the built-in
                // text; a missing file or delete error is ignored.
                File.Delete(Path.Combine(archive.Cartella, Localization.Texts.FA()));
            }
            catch
            {
            }
        }
        requestEdited = false;
        ComposeRequest();
        statusBadge.Text = Localization.Texts.FP();
    }

    private void OnRequestTextChanged(object? sender, EventArgs e)
    {
        if (!updatingFields)
        {
            requestEdited = true;
        }
    }

    private async void OnPrepareClick()
    {
        // The async void wrapper lets the click action start the preparation; exceptions are
        // caught inside PrepareEnvelopeAsync.
        await PrepareEnvelopeAsync();
    }

    private void OpenOutputFolder()
    {
        if (outputFolder != null && Directory.Exists(outputFolder))
        {
            ShellOpen.Open(outputFolder);
        }
    }

    private void HandleShown(object? sender, EventArgs e)
    {
        // Collapses any selection in the request box and moves focus to the grid once the window
        // first appears.
        requestTextBox.Select(0, 0);
        base.ActiveControl = documentsGrid;
    }
}
