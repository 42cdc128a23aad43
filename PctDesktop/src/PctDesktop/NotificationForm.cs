/*
 * A WinForms dialog that collects the data of one PEC notification for a case file, keeps it in a
 * Notifica object and drives report generation, signing and message creation. The constructor
 * builds a header of text fields, a documents grid and a recipients grid, then fills them from the
 * Notifica, the settings and the Fascicolo. Each grid row's Tag holds its DocumentoNotifica or
 * DestinatarioNotifica, so edits and statuses stay on the same objects. RegistraSeNuove copies the
 * controls back into the Notifica and must run before anything reads it; GeneraRelate,
 * InviaNotifica and PreparaFirme all call it first, then check, sign, write files and save through
 * the injected delegates. Address book, REGINDE and public-list lookups only fill grid cells, and
 * closing the form saves the Notifica and the address book.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using App.CalendarSync;
using Localization;
using PctCore;
using PctCore.Dati;
using PctCore.Deposito;
using PctCore.Notifiche;
using PttStile;

namespace PctDesktop;

/// <summary>Dialogo di preparazione di una notifica PEC, per una pratica selezionata nell'elenco.</summary>
public sealed class NotificationForm : Form
{
    /// <summary>
    /// Items of the recipients' list column. Aggiungi, ApriLink and CompletaDaRubrica accept a
    /// value only if it is in this array, so a stored value not found here leaves the combo cell
    /// empty.
    /// </summary>
    private static readonly string[] Elenchi = [Texts.gh(), Texts.gI(), Texts.gi(), Texts.gJ(), Texts.gj(), Texts.gK()];
    /// <summary>
    /// Code/label pairs for the domicile column: the grid shows labels, the Notifica stores codes,
    /// and EtichettaDomicilio and CodiceDomicilio translate between them. The first pair is the
    /// default; AggiornaColonneParti and CompletaDaRubrica treat its label as not set.
    /// </summary>
    private static readonly (string Codice, string Etichetta)[] Domicili = [(Texts.EmptyValue(), Texts.Fp()), (Texts.gk(), Texts.gL()), (Texts.gl(), Texts.gM())];
    /// <summary>
    /// Document kinds offered in the combo column. The first, Texts.Em(), is the fallback in
    /// Aggiungi and RigaDocumento and the only kind DocumentiDaFirmare selects for signing.
    /// </summary>
    private static readonly string[] Nature = [Texts.Em(), Texts.GG(), Texts.gm(), Texts.gN()];

    /// <summary>
    /// The notification being edited. RegistraSeNuove writes into it and salva persists it, so
    /// actions read it only after a RegistraSeNuove call.
    /// </summary>
    private readonly Notifica dati;
    private readonly Fascicolo fascicolo;
    private readonly PctSettings impostazioni;
    private readonly Action salvaImpostazioni;
    /// <summary>
    /// Looks up a subject by tax code or PEC; CercaSuReginde treats a null result as not found.
    /// </summary>
    private readonly Func<string, Task<SoggettoReginde>> reginde;
    /// <summary>
    /// Asks the user for the case's root folder and returns null on cancel; only CartellaPratica
    /// calls it, and only when dati.Cartella is not an existing folder.
    /// </summary>
    private readonly Func<IWin32Window, string?> cartellaPratica;
    private readonly Action<Notifica> salva;
    /// <summary>
    /// Optional download of a case-file document (id, duplicate flag, destination folder) returning
    /// the saved path; when it is null, SelezionaAllegati does nothing.
    /// </summary>
    private readonly Func<string, bool, string?, Task<string?>>? scarica;
    private readonly Func<Task<Fascicolo?>>? leggiElenco;
    /// <summary>
    /// Optional signers that take file contents and return signed contents in the same order:
    /// FirmaFile sends PDFs to firmaPades when PAdES is requested and everything else to firma.
    /// With firma null, FirmaFile refuses to sign.
    /// </summary>
    private readonly Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>?>>? firma;
    private readonly Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>?>>? firmaPades;
    /// <summary>
    /// Address book used for autocomplete and row completion; the constructor substitutes an empty
    /// book when none is given, so it is not null.
    /// </summary>
    private readonly RubricaParti anagrafica;
    private readonly Action<RubricaParti>? salvaAnagrafica;

    private readonly TextBox txtAvvocato = CasellaTesto(260);
    private readonly TextBox txtCfAvvocato = CasellaTesto(170);
    private readonly TextBox txtPec = CasellaTesto(260);
    private readonly TextBox txtParte = CasellaTesto(330);
    private readonly TextBox txtCfParte = CasellaTesto(170);
    private readonly TextBox txtProcura = CasellaTesto(330);
    private readonly TextBox txtLuogo = CasellaTesto(170);
    private readonly TextBox txtOggetto = CasellaTesto(480);
    private readonly TextBox txtUnep = CasellaTesto(480);
    private readonly DataGridView gridDocumenti = new();
    private readonly DataGridView gridParti = new();
    private readonly ComboBox cmbQualifica = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Margin = new Padding(0, 3, 14, 3) };
    private readonly TextBox txtProcedimento = new() { Width = 760, Margin = new Padding(0, 3, 14, 3) };
    private readonly CheckBox chkPades = new() { Text = Texts.FQ(), AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
    private readonly TextBox txtAltreParti = new() { Width = 760, Height = 64, Multiline = true, ScrollBars = ScrollBars.Vertical, Margin = new Padding(0, 3, 14, 3) };
    private readonly TextBox txtFirma = new() { Width = 760, Height = 78, Multiline = true, ScrollBars = ScrollBars.Vertical, Margin = new Padding(0, 3, 14, 3) };
    private readonly CheckBox chkImpronte = new() { Text = Texts.Fq(), AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
    private readonly Label lblSuggest = new() { AutoSize = true, Margin = new Padding(0, 3, 0, 0) };
    /// <summary>
    /// When checked, AggiornaColonneParti shows every optional recipients column whatever the rows
    /// contain.
    /// </summary>
    private readonly CheckBox mostraControlloInvio = new() { Text = Texts.FR(), AutoSize = true, Margin = new Padding(12, 6, 0, 0) };
    private readonly Label lblStato = new() { AutoSize = true, ForeColor = Theme.Muted, MaximumSize = new Size(1100, 0), Margin = new Padding(0, 8, 0, 0) };
    /// <summary>
    /// Set once in the constructor: true when the settings hold a verified notifier, a 16-character
    /// lawyer tax code and a PEC containing '@'. The lawyer fields then come from the settings and
    /// are read-only, and the summary line names the verified notifier.
    /// </summary>
    private readonly bool telematica;
    /// <summary>
    /// Key of the data last registered in the address book; RegistraAnagrafica skips the
    /// registration when the new key equals it.
    /// </summary>
    private string? ultimaRegistrazione;

    /// <summary>
    /// Stores the collaborators, builds the layout, loads the Notifica into the controls and hooks
    /// the closing events. Optional delegates may be null, which turns off the feature that uses
    /// them.
    /// </summary>
    public NotificationForm(Notifica n, Fascicolo f, PctSettings imp, Action salvaImpostazioni, string? cfChiavetta, Func<string, Task<SoggettoReginde>> reginde, Func<IWin32Window, string?> cartellaPratica, Action<Notifica> salva,
        Func<string, bool, string?, Task<string?>>? scarica = null, Func<Task<Fascicolo?>>? leggiElenco = null,
        Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>?>>? firma = null, Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>?>>? firmaPades = null,
        RubricaParti? anagrafica = null, Action<RubricaParti>? salvaAnagrafica = null)
    {
        dati = n;
        fascicolo = f;
        impostazioni = imp;
        this.salvaImpostazioni = salvaImpostazioni;
        this.reginde = reginde;
        this.cartellaPratica = cartellaPratica;
        this.salva = salva;
        this.scarica = scarica;
        this.leggiElenco = leggiElenco;
        this.firma = firma;
        this.firmaPades = firmaPades;
        this.anagrafica = anagrafica ?? new RubricaParti();
        this.salvaAnagrafica = salvaAnagrafica;

        // A case file without a number is treated as new: the title, the header text and the UNEP
        // default all depend on this flag.
        bool nuova = string.IsNullOrWhiteSpace(f.Numero);
        Text = nuova ? Texts.FS() : Texts.Fr() + f.CorteBreve + Texts.CaseSeparator() + f.Rg;
        Theme.Apply(this);
        // A failure loading the icon is ignored and the form keeps its default icon.
        try { Icon = AppIcons.a(); } catch { /* icona opzionale */ }
        Size = new Size(1240, 860);
        MinimumSize = new Size(1000, 700);
        StartPosition = FormStartPosition.CenterParent;
        Padding = new Padding(14);

        var intestazioneLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 6,
            BackColor = Theme.PageBackground
        };

        Label intestazione;
        if (nuova)
        {
            intestazione = new Label
            {
                Text = Texts.Fs(),
                AutoSize = true,
                Font = Theme.Semibold(11f),
                Margin = new Padding(0, 0, 0, 6)
            };
        }
        else
        {
            intestazione = new Label
            {
                Text = f.Corte + Texts.av() + f.Rg + Texts.av() + f.Parti,
                AutoSize = true,
                Font = Theme.Semibold(11f),
                Margin = new Padding(0, 0, 0, 6)
            };
        }
        intestazioneLayout.Controls.Add(intestazione, 0, 0);
        // Controls[0] is the header label just added; spanning all six columns keeps its width
        // from stretching the first column.
        intestazioneLayout.SetColumnSpan(intestazioneLayout.Controls[0], 6);

        var barraSuggerimenti = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.PageBackground, Margin = new Padding(0, 0, 0, 6) };
        var modifica = new LinkLabel { Text = Texts.FT(), AutoSize = true, LinkColor = Theme.Link, Margin = new Padding(14, 3, 0, 0) };
        modifica.LinkClicked += (_, _) => MostraImpostazioni();
        barraSuggerimenti.Controls.AddRange([lblSuggest, modifica]);
        intestazioneLayout.Controls.Add(barraSuggerimenti, 0, 1);
        intestazioneLayout.SetColumnSpan(barraSuggerimenti, 6);

        // Places label/control pairs from left to right on the given row, two columns per pair, so
        // three pairs fill the six columns of the header table.
        void Field(int riga, params (string Testo, Control Campo)[] campi)
        {
            int colonna = 0;
            foreach (var (testo, campo) in campi)
            {
                intestazioneLayout.Controls.Add(Etichetta(testo), colonna++, riga);
                intestazioneLayout.Controls.Add(campo, colonna++, riga);
            }
        }

        Field(2, (Texts.dM(), txtParte), (Texts.Ft(), txtCfParte), (Texts.Ed(), txtProcura));
        Field(3, (Texts.FU(), txtOggetto));
        // The subject field is alone on its row, so it spans the five columns after its label.
        intestazioneLayout.SetColumnSpan(txtOggetto, 5);
        // Only these three qualifications are offered; the constructor maps any other stored value
        // to the first one.
        cmbQualifica.Items.AddRange([Texts.Fu(), Texts.FV(), Texts.Fv()]);
        txtProcura.PlaceholderText = Texts.FW();
        txtOggetto.PlaceholderText = Texts.Fw();

        // Documenti
        GridStyler.StyleGrid(gridDocumenti);
        gridDocumenti.Dock = DockStyle.Fill;
        gridDocumenti.AllowUserToAddRows = false;
        gridDocumenti.RowHeadersVisible = false;
        // EditOnEnter opens a cell's editor as soon as it is entered; the Delete key handlers test
        // IsCurrentCellInEditMode so that Delete inside an editor edits text instead of removing
        // the row.
        gridDocumenti.EditMode = DataGridViewEditMode.EditOnEnter;
        // The file name and check columns are read-only: their values come from the file and from
        // AggiornaControllo.
        gridDocumenti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.dQ(), HeaderText = Texts.dQ(), ReadOnly = true, FillWeight = 30 });
        gridDocumenti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.FX(), HeaderText = Texts.Fx(), FillWeight = 30 });
        var colonnaNatura = new DataGridViewComboBoxColumn { Name = Texts.CZ(), HeaderText = Texts.CZ(), FillWeight = 12, FlatStyle = FlatStyle.Flat };
        colonnaNatura.Items.AddRange(Nature);
        gridDocumenti.Columns.Add(colonnaNatura);
        gridDocumenti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.dR(), HeaderText = Texts.FY(), ReadOnly = true, FillWeight = 28 });
        gridDocumenti.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Changing a row's kind reruns the file check, because CaseFileInspector receives the kind
        // as well as the path.
        gridDocumenti.CellEndEdit += GridDocumenti_CellEndEdit;
        var barraDocumenti = Barra(Texts.Fy(), gridDocumenti,
            Bottone(Texts.FZ(), Glifo.Documenti, async () => await SelezionaAllegati()),
            Bottone(Texts.Fz(), Glifo.Documento, SfogliaDocumenti),
            Bottone(Texts.fA(), Glifo.Nessuno, () => RimuoviSelezionata(gridDocumenti)));
        // Dropped files go through AggiungiFile like those picked in SfogliaDocumenti, with the
        // same duplicate filtering.
        FileDropSupport.EnableFileDrop(barraDocumenti, AggiungiFile);

        // Parti notificande
        GridStyler.StyleGrid(gridParti);
        gridParti.Dock = DockStyle.Fill;
        gridParti.AllowUserToAddRows = false;
        gridParti.RowHeadersVisible = false;
        gridParti.EditMode = DataGridViewEditMode.EditOnEnter;
        // The column order here must match the argument order of Rows.Add in
        // Aggiungi(DestinatarioNotifica); everywhere else cells are read by column name.
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.C(), HeaderText = Texts.fa(), FillWeight = 20 });
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.fB(), HeaderText = Texts.CB(), FillWeight = 11 });
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.fb(), HeaderText = Texts.cc(), FillWeight = 9 });
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.ca(), HeaderText = Texts.fC(), FillWeight = 12, ToolTipText = Texts.fc() });
        var colonnaDomicilio = new DataGridViewComboBoxColumn { Name = Texts.fD(), HeaderText = Texts.fd(), FillWeight = 10, FlatStyle = FlatStyle.Flat, ToolTipText = Texts.fE() };
        colonnaDomicilio.Items.AddRange(Domicili.Select(x => x.Etichetta).ToArray());
        gridParti.Columns.Add(colonnaDomicilio);
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.cB(), HeaderText = Texts.fe(), FillWeight = 13, ToolTipText = Texts.fF() });
        // Mode column: Aggiungi writes Texts.fg() for PICO recipients and Texts.cD() for the
        // others, and RigaDestinatario maps the label back the same way.
        gridParti.Columns.Add(new DataGridViewComboBoxColumn { Name = Texts.ff(), HeaderText = Texts.fG(), FillWeight = 8, FlatStyle = FlatStyle.Flat, Items = { Texts.cD(), Texts.fg() } });
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.Cz(), HeaderText = Texts.fH(), FillWeight = 17 });
        var colonnaElenco = new DataGridViewComboBoxColumn { Name = Texts.cA(), HeaderText = Texts.fh(), FillWeight = 13, FlatStyle = FlatStyle.Flat };
        colonnaElenco.Items.AddRange(Elenchi);
        gridParti.Columns.Add(colonnaElenco);
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.fI(), HeaderText = Texts.fi(), FillWeight = 9 });
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.cb(), HeaderText = Texts.fJ(), FillWeight = 14 });
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.fj(), HeaderText = Texts.fK(), FillWeight = 14 });
        gridParti.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.d(), HeaderText = Texts.d(), ReadOnly = true, FillWeight = 8 });
        gridParti.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Suppresses the grid's error dialog when a combo cell holds a value that is not among its
        // items.
        gridParti.DataError += (_, e) => e.ThrowException = false;
        gridParti.EditingControlShowing += GridParti_EditingControlShowing;

        txtParte.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        txtParte.AutoCompleteSource = AutoCompleteSource.CustomSource;
        // Suggests names from the address book for the assisted party; TxtParte_Leave then fills
        // its tax code from the same book.
        txtParte.AutoCompleteCustomSource.AddRange(this.anagrafica.Ordinate().Select(x => x.NomeCompleto).Distinct().ToArray());
        txtParte.Leave += TxtParte_Leave;
        gridDocumenti.DataError += (_, e) => e.ThrowException = false;
        var barraParti = Barra(Texts.fk(), gridParti,
            Bottone(Texts.fL(), Glifo.Nessuno, () => Aggiungi(new DestinatarioNotifica())),
            Bottone(Texts.fl(), Glifo.Documenti, CompilaParti),
            Bottone(Texts.fM(), Glifo.Cerca, MostraRicerche),
            Bottone(Texts.fm(), Glifo.Nessuno, () => RimuoviSelezionata(gridParti)),
            mostraControlloInvio);

        gridDocumenti.KeyDown += GridDocumenti_KeyDown;
        gridParti.KeyDown += GridParti_KeyDown;
        mostraControlloInvio.CheckedChanged += (_, _) => AggiornaColonneParti();
        gridParti.CellEndEdit += GridParti_CellEndEdit;
        gridParti.CurrentCellDirtyStateChanged += GridParti_CurrentCellDirtyStateChanged;
        // Picking a mode re-evaluates the visible columns; together with the commit in
        // GridParti_CurrentCellDirtyStateChanged this happens as soon as the drop-down value is
        // chosen, not when the cell is left.
        gridParti.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex >= 0 && gridParti.Columns[e.ColumnIndex].Name == Texts.ff())
                AggiornaColonneParti();
        };

        var divisore = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = Theme.PageBackground,
            SplitterWidth = 8
        };
        divisore.Panel1.Controls.Add(barraDocumenti);
        divisore.Panel2.Controls.Add(barraParti);

        var azioni = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.PageBackground, Padding = new Padding(0, 8, 0, 0) };
        var riga = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.PageBackground };
        var generaRelate = Bottone(Texts.fN(), Glifo.Documento, async () => await GeneraRelate()); generaRelate.Primary = true;
        // The label and the Thunderbird flag are fixed when the form is built, from whether
        // MessaggioPec.Thunderbird() finds a client; InviaNotifica checks again before relying on
        // it.
        var mandaPec = Bottone(MessaggioPec.Thunderbird() is null ? Texts.fO() : Texts.fn(), Glifo.Salva, async () => await InviaNotifica(MessaggioPec.Thunderbird() is not null));
        riga.Controls.AddRange([
            generaRelate,
            Bottone(Texts.fo(), Glifo.Verifica, async () => await PreparaFirme()),
            mandaPec,
            Bottone(Texts.DY(), Glifo.Cartella, ApriCartella),
            Bottone(Texts.fP(), Glifo.Documenti, async () => await ApriDocumentoSelezionato()),
            Bottone(Texts.fp(), Glifo.Nessuno, () => WindowHelper.DockToHalfScreen(this, true))]);
        var esci = new GlyphButton(Texts.G(), Glifo.Esci) { DialogResult = DialogResult.Cancel };
        // The form is shown modeless (MainForm.DispatchNotice), where a DialogResult alone does not close it.
        esci.Click += (_, _) => Close();
        riga.Controls.Add(esci);
        CancelButton = esci;
        azioni.Controls.Add(riga);
        azioni.Controls.Add(lblStato);
        azioni.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(1150, 0),
            ForeColor = Theme.Muted,
            Margin = new Padding(0, 4, 0, 0),
            Text = Texts.fQ()
        });

        Controls.Add(divisore);
        Controls.Add(azioni);
        Controls.Add(intestazioneLayout);

        // Gives the documents pane 42% of the split height, set on Load once the form has its
        // size; a 600-pixel split puts the splitter at 252.
        Load += (_, _) => divisore.SplitterDistance = (int)(divisore.Height * 0.42);
        // The order matters: RegistraSeNuove updates dati before salva persists it, and
        // RegistraAnagrafica reads the updated parties and recipients.
        FormClosing += (_, _) => { RegistraSeNuove(); salva(dati); RegistraAnagrafica(); };

        // Must be set before AggiornaRiepilogo runs below, because the summary reads it.
        telematica = imp.NotificanteVerificato.Length > 0 && imp.AvvocatoCodiceFiscale.Length == 16 && imp.AvvocatoPec.Contains('@');
        if (telematica)
        {
            txtAvvocato.Text = imp.AvvocatoNome;
            txtCfAvvocato.Text = imp.AvvocatoCodiceFiscale;
            txtPec.Text = imp.AvvocatoPec;
            foreach (var t in new[] { txtAvvocato, txtCfAvvocato, txtPec })
                t.ReadOnly = true;
        }
        else
        {
            // Without a verified notifier each field takes the first non-blank of the
            // notification's own value and the settings; for the tax code, the code read from the
            // signing key comes first.
            txtAvvocato.Text = Preferisci(n.Avvocato, imp.AvvocatoNome);
            txtCfAvvocato.Text = Preferisci(cfChiavetta ?? Texts.EmptyValue(), n.CodiceFiscaleAvvocato, imp.AvvocatoCodiceFiscale);
            txtPec.Text = Preferisci(n.PecAvvocato, imp.AvvocatoPec);
        }
        txtParte.Text = n.Parte;
        txtCfParte.Text = n.CodiceFiscaleParte;
        txtProcura.Text = n.Procura;
        txtLuogo.Text = Preferisci(n.Luogo, imp.Luogo);
        txtOggetto.Text = n.Oggetto;
        // For a new case the stored UNEP office is kept even when blank; otherwise a blank value
        // is replaced by a text built from f.Corte, with two prefix tests and a replacement
        // shaping it.
        txtUnep.Text = nuova
            ? n.Unep
            : Preferisci(n.Unep, Texts.fq()
                + (f.Corte.StartsWith(Texts.fR(), StringComparison.OrdinalIgnoreCase) ? Texts.fS() : Texts.fr())
                + (f.Corte.StartsWith(Texts.fs(), StringComparison.OrdinalIgnoreCase) ? Texts.fT() + f.Corte[15..] : f.Corte).Replace(Texts.ReferenceLabel(), Texts.Cw()));
        cmbQualifica.SelectedItem = n.Qualifica == Texts.FV() || n.Qualifica == Texts.Fv() ? n.Qualifica : Texts.Fu();
        // A blank stored procedure shows the default text; RegistraSeNuove stores it as empty
        // again when it is left unchanged, so the default is recomputed from the case file on each
        // opening.
        txtProcedimento.Text = string.IsNullOrWhiteSpace(n.Procedimento) ? AttiNotifica.ProcedimentoPredefinito(f) : n.Procedimento;
        chkImpronte.Checked = n.RiportaImpronte;
        chkPades.Checked = n.FirmaPades;
        // One line per other assisted party; RigheAssistenza parses the lines back.
        txtAltreParti.Text = string.Join(Texts.aM(), n.AltreParti.Select(x => x.Riga()));
        txtAltreParti.PlaceholderText = Texts.ft();
        // Falls back from the notification's own signature to the one saved in the settings, then
        // to one built from the lawyer's data by FirmaPredefinita.
        txtFirma.Text = Preferisci(n.FirmaMessaggio, imp.FirmaPec, FirmaPredefinita(imp));
        foreach (var documento in n.Documenti)
            Aggiungi(documento);
        foreach (var destinatario in n.Destinatari)
            Aggiungi(destinatario);
        // Runs after the assignment above, so a notification with no assisted party starts with
        // the case file's proposing party.
        if (n.Parte.Length == 0)
            txtParte.Text = f.Proponente;
        // Both need the grids filled and telematica set, so they come after all the loading.
        AggiornaRiepilogo();
        AggiornaColonneParti();
        FormClosed += (_, _) =>
        {
            // Questi campi vivono nel dialogo delle impostazioni e non sono figli della finestra.
            foreach (Control c in new Control[] { txtAvvocato, txtCfAvvocato, txtPec, txtLuogo, cmbQualifica, txtProcedimento, txtUnep, chkImpronte, chkPades, txtAltreParti, txtFirma })
                c.Dispose();
        };
    }

    /// <summary>
    /// FirstOrDefault on an array of value tuples returns a tuple with null fields when nothing
    /// matches, and the ?? turns that into the default label; an unknown code shows Texts.Fp().
    /// </summary>
    private static string EtichettaDomicilio(string codice) => Domicili.FirstOrDefault(x => x.Codice == codice).Etichetta ?? Texts.Fp();

    /// <summary>
    /// Inverse of EtichettaDomicilio: a label not in the table, such as an empty cell, yields
    /// Texts.EmptyValue(), the code of the default pair.
    /// </summary>
    private static string CodiceDomicilio(string etichetta) => Domicili.FirstOrDefault(x => x.Etichetta == etichetta).Codice ?? Texts.EmptyValue();

    /// <summary>Riepilogo dei dati dell'avvocato e delle opzioni, mostrato sotto l'intestazione.</summary>
    private void AggiornaRiepilogo()
    {
        string cf = txtCfAvvocato.Text.Trim();
        string pec = txtPec.Text.Trim();
        // The summary uses the alert colour unless the name, a 16-character tax code and a PEC
        // containing '@' are all present. Items that come out empty are dropped before joining;
        // with one other assisted party the last item reads the count and Texts.BL(), with two the
        // count and Texts.fY().
        bool completo = txtAvvocato.Text.Trim().Length > 0 && cf.Length == 16 && pec.Contains('@');
        int altre = RigheAssistenza().Count;
        string[] voci =
        [
            Preferisci(txtAvvocato.Text.Trim(), Texts.fU()),
            cf.Length == 16 ? Texts.fV() + cf.ToUpperInvariant() : Texts.fu(),
            pec.Contains('@') ? Texts.fW() + pec : Texts.fv(),
            txtLuogo.Text.Trim(),
            cmbQualifica.SelectedItem as string ?? Texts.Fu(),
            chkPades.Checked ? Texts.fX() : Texts.fw(),
            altre > 0 ? Texts.fx() + altre + Texts.CaseSeparator() + (altre == 1 ? Texts.BL() : Texts.fY()) : Texts.EmptyValue()
        ];
        // The suffix names the verified notifier when telematica is set, and shows Texts.fZ()
        // otherwise.
        lblSuggest.Text = Texts.fy() + string.Join(Texts.av(), voci.Where(x => x.Length > 0))
            + (telematica ? Texts.fz() + impostazioni.NotificanteVerificato + Texts.T() : Texts.fZ());
        lblSuggest.ForeColor = completo ? Theme.Text : Theme.Alert;
    }

    /// <summary>
    /// Shows the form's own settings controls in a modal dialog, so edits take effect at once:
    /// whichever way the dialog is closed, the typed values stay in the controls and
    /// AggiornaRiepilogo refreshes the summary afterwards.
    /// </summary>
    private void MostraImpostazioni()
    {
        using var dialogo = new Form
        {
            Text = Texts.GA(),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14)
        };
        Theme.Apply(dialogo);
        // Two columns, and Campo adds a label then its control, so each call fills exactly one
        // row.
        var tabella = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, BackColor = Theme.PageBackground };

        void Campo(string testo, Control campo)
        {
            tabella.Controls.Add(Etichetta(testo));
            tabella.Controls.Add(campo);
        }

        Campo(Texts.Ga(), txtAvvocato);
        Campo(Texts.CB(), txtCfAvvocato);
        Campo(Texts.GB(), txtPec);
        Campo(Texts.Gb(), txtLuogo);
        Campo(Texts.GC(), cmbQualifica);
        Campo(Texts.Gc(), txtProcedimento);
        Campo(Texts.GD(), txtUnep);
        Campo(Texts.Gd(), txtAltreParti);
        Campo(Texts.GE(), txtFirma);
        // Empty labels fill the label column so the check boxes and the confirm button line up
        // under the fields.
        tabella.Controls.Add(new Label { AutoSize = true });
        tabella.Controls.Add(chkPades);
        tabella.Controls.Add(new Label { AutoSize = true });
        tabella.Controls.Add(chkImpronte);
        var conferma = new GlyphButton(Texts.bs(), Glifo.Verifica) { DialogResult = DialogResult.OK, Margin = new Padding(0, 12, 0, 0) };
        tabella.Controls.Add(new Label { AutoSize = true });
        tabella.Controls.Add(conferma);
        dialogo.AcceptButton = conferma;
        dialogo.Controls.Add(tabella);
        dialogo.ShowDialog(this);
        // I campi appartengono alla finestra principale: si staccano prima che il dialogo venga distrutto.
        tabella.Controls.Clear();
        AggiornaRiepilogo();
    }

    /// <summary>
    /// Hides optional recipients columns that no row uses, unless the check box asks to show them
    /// all; it is called from several places after a row's content or mode changes.
    /// </summary>
    private void AggiornaColonneParti()
    {
        var righe = gridParti.Rows.Cast<DataGridViewRow>().ToList();
        bool ConValore(string colonna) => righe.Any(r => !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells[colonna].Value)));

        // Any row in mode Texts.fg() (the label used for PICO) needs the address and reason
        // columns, cb and fj.
        bool aUnep = righe.Any(r => Convert.ToString(r.Cells[Texts.ff()].Value) == Texts.fg());
        bool controllo = mostraControlloInvio.Checked;
        gridParti.Columns[Texts.ca()].Visible = controllo || ConValore(Texts.ca());
        gridParti.Columns[Texts.fb()].Visible = controllo || ConValore(Texts.fb());
        gridParti.Columns[Texts.cB()].Visible = controllo || ConValore(Texts.cB());
        // The domicile column also shows when any row has a domicile other than the default first
        // label.
        gridParti.Columns[Texts.fD()].Visible = controllo || ConValore(Texts.cB()) || righe.Any(r =>
        {
            string? domicilio = Convert.ToString(r.Cells[Texts.fD()].Value);
            return domicilio is { Length: > 0 } && domicilio != Domicili[0].Etichetta;
        });
        // The consultation-date column is shown only on request.
        gridParti.Columns[Texts.fI()].Visible = controllo;
        gridParti.Columns[Texts.cb()].Visible = controllo || aUnep;
        gridParti.Columns[Texts.fj()].Visible = controllo || aUnep;
    }

    private static TextBox CasellaTesto(int larghezza) => new() { Width = larghezza, Margin = new Padding(0, 3, 14, 3) };

    private static Label Etichetta(string testo) => new() { Text = testo, AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 7, 6, 0) };

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, else Texts.EmptyValue();
    /// for example ("", "  ", "X") gives "X".
    /// </summary>
    private static string Preferisci(params string[] v) => v.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? Texts.EmptyValue();

    /// <summary>
    /// Wraps an action as a click handler; asynchronous methods are passed in as lambdas that await
    /// them.
    /// </summary>
    private static GlyphButton Bottone(string testo, Glifo glifo, Action azione)
    {
        var b = new GlyphButton(testo, glifo) { Margin = new Padding(0, 0, 8, 0) };
        b.Click += (_, _) => azione();
        return b;
    }

    private static Control Barra(string titolo, DataGridView griglia, params Control[] pulsanti)
    {
        // The grid docks to fill and takes whatever space the bottom button bar leaves.
        var pannello = new DockedPanel(titolo, Glifo.Documenti) { Dock = DockStyle.Fill };
        var bottoni = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Color.White, Padding = new Padding(8, 4, 8, 6) };
        bottoni.Controls.AddRange(pulsanti);
        pannello.Controls.Add(griglia);
        pannello.Controls.Add(bottoni);
        return pannello;
    }

    private static void RimuoviSelezionata(DataGridView griglia)
    {
        // Removes the current row if there is one; its Tag object leaves dati at the next
        // RegistraSeNuove, which rebuilds both lists from the rows.
        var riga = griglia.CurrentRow;
        if (riga is not null)
            griglia.Rows.Remove(riga);
    }

    private void SfogliaDocumenti()
    {
        using var dialogo = new OpenFileDialog { Filter = Texts.Ge(), Multiselect = true, Title = Texts.GF() };
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        AggiungiFile(dialogo.FileNames);
    }

    private void AggiungiFile(string[] percorsi)
    {
        // Paths already listed are skipped, compared case-insensitively: adding "C:\A.pdf" when
        // "c:\a.PDF" is in the grid adds nothing.
        var presenti = gridDocumenti.Rows.Cast<DataGridViewRow>().Select(r => (r.Tag as DocumentoNotifica)?.Percorso)
            .OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        int aggiunti = 0;
        foreach (var percorso in percorsi.Where(p => !presenti.Contains(p)))
        {
            string nome = Path.GetFileName(percorso);
            // The kind is guessed from the file name: a name containing Texts.Gf() or Texts.GG()
            // gets Texts.GG(), any other gets Texts.Em().
            string natura = nome.Contains(Texts.Gf(), StringComparison.OrdinalIgnoreCase) || nome.Contains(Texts.GG(), StringComparison.OrdinalIgnoreCase)
                ? Texts.GG() : Texts.Em();
            // A file FileDropSupport treats as the main document is described as Texts.Gg();
            // others use the file name with Texts.cO() removed, without extension and with
            // underscores as spaces, e.g. "my_file.pdf" becomes "my file" when it contains no
            // Texts.cO().
            string descrizione = FileDropSupport.IsMainDocument(percorso) ? Texts.Gg()
                : Path.GetFileNameWithoutExtension(nome.Replace(Texts.cO(), Texts.EmptyValue(), StringComparison.OrdinalIgnoreCase)).Replace('_', ' ');
            Aggiungi(new DocumentoNotifica { Percorso = percorso, NomeFile = nome, Descrizione = descrizione, Natura = natura });
            aggiunti++;
        }
        // The status line changes only when at least one file was added.
        if (aggiunti > 0)
            lblStato.Text = aggiunti + Texts.GH();
    }

    /// <summary>Scarica dal fascicolo gli atti scelti e li aggiunge ai documenti della notifica.</summary>
    private async Task SelezionaAllegati()
    {
        // Without a download delegate the button has no effect.
        if (scarica is null)
            return;
        using var dialogo = new AttachmentPickerDialog(fascicolo, leggiElenco);
        if (dialogo.ShowDialog(this) != DialogResult.OK || dialogo.Scelti.Count == 0)
            return;
        // Cancelling the folder choice aborts before any download; files are saved in the
        // Texts.PA() subfolder of the notification folder.
        var cartella = CartellaPratica(this);
        if (cartella is null)
            return;
        string destinazione = Path.Combine(cartella, Texts.PA());
        Cursor = Cursors.WaitCursor;
        int numero = 0;
        try
        {
            foreach (var scelto in dialogo.Scelti)
            {
                lblStato.Text = Texts.Pa() + ++numero + Texts.eJ() + dialogo.Scelti.Count + Texts.BrowsePromptMiddle()
                    + (scelto.File.NomeFile.Length > 0 ? scelto.File.NomeFile : scelto.Evento.Descrizione) + Texts.hE();
                // The path returned by scarica is used as the saved file, and is what the document
                // row and the later checks refer to.
                string percorso = (await scarica(scelto.File.Id, scelto.Duplicato, destinazione))!;
                // The description is the file name without extension and with spaces for
                // underscores, or the event description when the file has no name.
                string descrizione = scelto.File.NomeFile.Length > 0
                    ? Path.GetFileNameWithoutExtension(scelto.File.NomeFile).Replace('_', ' ')
                    : scelto.Evento.Descrizione;
                Aggiungi(new DocumentoNotifica
                {
                    Percorso = percorso,
                    NomeFile = Path.GetFileName(percorso),
                    Descrizione = descrizione,
                    Natura = scelto.Duplicato ? Texts.gN() : Texts.GG()
                });
            }
            lblStato.Text = dialogo.Scelti.Count + Texts.PB() + destinazione + Texts.Pb();
        }
        catch (Exception e)
        {
            // A failed download stops the loop; the documents already added stay in the grid.
            lblStato.Text = Texts.PC() + e.Message;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void Aggiungi(DocumentoNotifica d)
    {
        // A kind not in Nature falls back to Texts.Em(), so the combo cell holds a listed value;
        // the check cell starts empty for AggiornaControllo to fill.
        var riga = gridDocumenti.Rows[gridDocumenti.Rows.Add(d.NomeFile, d.Descrizione, Nature.Contains(d.Natura) ? d.Natura : Texts.Em(), Texts.EmptyValue())];
        // The Tag keeps the object, so RigaDocumento later updates this same instance in place.
        riga.Tag = d;
        riga.Cells[Texts.dQ()].ToolTipText = d.Percorso;
        AggiornaControllo(riga);
    }

    /// <summary>Aggiorna l'esito di verifica di una riga documento.</summary>
    private static void AggiornaControllo(DataGridViewRow riga)
    {
        if (riga.Tag is not DocumentoNotifica d)
            return;
        // A missing file gets Texts.eF(); otherwise CaseFileInspector checks the file against the
        // row's kind, and an empty answer means nothing was found.
        string controllo = File.Exists(d.Percorso)
            ? CaseFileInspector.InspectFile(d.Percorso, Convert.ToString(riga.Cells[Texts.CZ()].Value) ?? Texts.Em())
            : Texts.eF();
        // An empty answer shows Texts.ef() in the success colour; RigaDocumento turns that label
        // back into an empty Controllo, so only real problems reach GeneraRelate's warning.
        riga.Cells[Texts.dR()].Value = controllo.Length == 0 ? Texts.ef() : controllo;
        riga.Cells[Texts.dR()].Style.ForeColor = controllo.Length == 0 ? Theme.Success : Theme.Alert;
    }

    private void Aggiungi(DestinatarioNotifica d)
    {
        // An Elenco not in Elenchi becomes null so the combo cell stays blank, and the domicile
        // code is shown as its label.
        var riga = gridParti.Rows[gridParti.Rows.Add(d.Nome, d.CodiceFiscale, d.PartitaIva, d.Rappresentante, EtichettaDomicilio(d.Domicilio), d.Presso,
            d.Modalita == ModalitaNotifica.PICO ? Texts.fg() : Texts.cD(),
            d.Pec, Elenchi.Contains(d.Elenco) ? d.Elenco : null, d.ConsultatoIl, d.Indirizzo, d.MotivoUnep,
            d.Stato)];
        // The Tag holds the recipient, so RigaDestinatario writes back into the same object and
        // AggiornaStati reads its Stato.
        riga.Tag = d;
        // Mono starts editing the first cell as the row is added, before the row has its values:
        // the editor would show (and, on leaving, write back) an empty name.
        if (gridParti.IsCurrentCellInEditMode && gridParti.CurrentCell.RowIndex == riga.Index) gridParti.RefreshEdit();
    }

    /// <summary>Propone come destinatari le controparti del fascicolo.</summary>
    private void CompilaParti()
    {
        // If the assisted party equals the respondent (trimmed, case-insensitive), the
        // counterparts are the proponents, otherwise the respondents.
        var controparti = string.Equals(txtParte.Text.Trim(), fascicolo.Resistente.Trim(), StringComparison.OrdinalIgnoreCase) ? fascicolo.Proponente : fascicolo.Resistente;
        // The comma-separated names are trimmed, blanks dropped and repeats removed
        // case-insensitively: "A, B, a" adds rows "A" and "B".
        foreach (var nome in controparti.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            Aggiungi(new DestinatarioNotifica { Nome = nome });
        lblStato.Text = Texts.Gh();
    }

    private void MostraRicerche()
    {
        // Two asynchronous lookups on the current row, then two entries that open a consultation
        // page and record its list on the row.
        var menu = new ContextMenuStrip();
        menu.Items.Add(Texts.GI(), null, async (_, _) => await CercaSuReginde());
        menu.Items.Add(Texts.Gi(), null, async (_, _) => await CercaDomicilio());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Texts.GJ(), null, (_, _) => ApriLink(Texts.gn(), Texts.gI()));
        menu.Items.Add(Texts.Gj(), null, (_, _) => ApriLink(Texts.gO(), Texts.gi()));
        // Released once closed, after the clicked item has run.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(Cursor.Position);
    }

    /// <summary>Cerca il domicilio digitale del destinatario selezionato sui pubblici elenchi.</summary>
    private async Task CercaDomicilio()
    {
        var riga = gridParti.CurrentRow;
        if (riga is null)
        {
            lblStato.Text = Texts.os();
            return;
        }
        // An 11-character value in the tax-code column is used as the search key, otherwise the
        // name; a key under 3 characters is rejected before any search.
        string chiave = Cella(riga, Texts.fB()).Length == 11 ? Cella(riga, Texts.fB()) : Cella(riga, Texts.C());
        if (chiave.Length < 3)
        {
            lblStato.Text = Texts.oT();
            return;
        }
        Cursor = Cursors.WaitCursor;
        try
        {
            lblStato.Text = Texts.ot() + chiave + Texts.oU();
            var trovati = await PubbliciElenchi.CercaIpaAsync(chiave, default);
            if (trovati.Count == 0)
            {
                lblStato.Text = chiave + Texts.ou();
                return;
            }
            // A single result is taken directly; several go to ScegliDomicilio, where cancelling
            // returns null and leaves the row untouched.
            var dest = trovati.Count == 1 ? trovati[0] : ScegliDomicilio(trovati);
            if (dest is null)
                return;
            // Name and tax code only fill empty cells, while PEC, list, date and mode are
            // overwritten; the mode becomes Texts.cD(), the non-PICO label, since a PEC was found.
            if (Cella(riga, Texts.C()).Length == 0)
                riga.Cells[Texts.C()].Value = dest.Denominazione;
            if (Cella(riga, Texts.fB()).Length == 0)
                riga.Cells[Texts.fB()].Value = dest.CodiceFiscale;
            riga.Cells[Texts.Cz()].Value = dest.Pec;
            riga.Cells[Texts.cA()].Value = Texts.gK();
            riga.Cells[Texts.fI()].Value = DateTime.Now.ToString(Texts.s());
            riga.Cells[Texts.ff()].Value = Texts.cD();

            lblStato.Text = Texts.oV() + dest.Denominazione + Texts.ReferenceLabel() + dest.Pec
                + (dest.Ufficio.Length > 0 ? Texts.N() + dest.Ufficio + Texts.T() : Texts.EmptyValue())
                + Texts.ov();
            // Refreshes the columns because this lookup may have filled cells of hidden ones.
            AggiornaColonneParti();
        }
        catch (Exception e)
        {
            lblStato.Text = Texts.oW() + e.Message;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Modal list of results with a filter box that matches each result's ToString()
    /// case-insensitively, reselecting the first match on every change. Double-click or the button
    /// confirms; the result is null on cancel or when the filter leaves nothing to select.
    /// </summary>
    private DomicilioTrovato? ScegliDomicilio(List<DomicilioTrovato> trovati)
    {
        using var dialogo = new Form
        {
            Text = Texts.GK(),
            Size = new Size(900, 420),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false
        };
        Theme.Apply(dialogo);
        var elenco = new ListBox { Dock = DockStyle.Fill, Font = Theme.Regular(10f), IntegralHeight = false };
        var filtro = new TextBox { Dock = DockStyle.Top, Font = Theme.Regular(10f), PlaceholderText = trovati.Count + Texts.Gk() };

        void AggiornaElenco()
        {
            elenco.Items.Clear();
            elenco.Items.AddRange(trovati.Where(x => filtro.Text.Trim().Length == 0 || x.ToString().Contains(filtro.Text.Trim(), StringComparison.OrdinalIgnoreCase)).Cast<object>().ToArray());
            if (elenco.Items.Count > 0) elenco.SelectedIndex = 0;
        }
        filtro.TextChanged += (_, _) => AggiornaElenco();
        AggiornaElenco();
        dialogo.Controls.Add(filtro);
        var conferma = new GlyphButton(Texts.GL(), Glifo.Verifica) { DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
        // Setting DialogResult on the modal dialog closes it, so a double-click confirms like the
        // button.
        elenco.DoubleClick += (_, _) => dialogo.DialogResult = DialogResult.OK;
        dialogo.Controls.Add(elenco);
        dialogo.Controls.Add(conferma);
        dialogo.AcceptButton = conferma;
        return dialogo.ShowDialog(this) == DialogResult.OK ? elenco.SelectedItem as DomicilioTrovato : null;
    }

    /// <summary>Apre la pagina di consultazione e registra sulla riga selezionata l'elenco e la data di consultazione.</summary>
    private void ApriLink(string indirizzo, string elenco)
    {
        var riga = gridParti.CurrentRow;
        if (riga is not null)
        {
            // Copies the row's tax code to the clipboard so it can be pasted into the site's
            // search; clipboard failures are ignored.
            var cf = (Convert.ToString(riga.Cells[Texts.fB()].Value) ?? Texts.EmptyValue()).Trim();
            if (cf.Length > 0)
                try { Clipboard.SetText(cf); } catch { /* appunti non disponibili */ }
            // Only a list name from Elenchi is written into the combo cell; the consultation time
            // is recorded in any case.
            if (Elenchi.Contains(elenco))
                riga.Cells[Texts.cA()].Value = elenco;
            riga.Cells[Texts.fI()].Value = DateTime.Now.ToString(Texts.s());
            lblStato.Text = elenco + Texts.Gl() + (cf.Length > 0
                    ? Texts.GM() + cf + Texts.Gm()
                    : Texts.EmptyValue()) + Texts.GN();
        }
        // The page opens even with no row selected; failure to open it is ignored.
        try { ShellOpen.Open(indirizzo); } catch { /* nessun browser disponibile */ }
    }

    /// <summary>Compila CF e PEC dell'avvocato dal REGINDE, partendo dal codice fiscale o dalla PEC della riga.</summary>
    private async Task CercaSuReginde()
    {
        var riga = gridParti.CurrentRow;
        if (riga is null)
        {
            lblStato.Text = Texts.ow();
            return;
        }
        // The tax-code cell is the key, or the PEC cell when the tax code is empty; with both
        // empty the search is not started.
        var cf = (Convert.ToString(riga.Cells[Texts.fB()].Value) ?? Texts.EmptyValue()).Trim();
        if (cf.Length == 0)
            cf = (Convert.ToString(riga.Cells[Texts.Cz()].Value) ?? Texts.EmptyValue()).Trim();
        if (cf.Length == 0)
        {
            lblStato.Text = Texts.oX();
            return;
        }
        Cursor = Cursors.WaitCursor;
        try
        {
            lblStato.Text = Texts.ot() + cf + Texts.ox();
            SoggettoReginde? trovato = await reginde(cf);
            if (trovato is null)
            {
                lblStato.Text = cf + Texts.oY();
                return;
            }
            // The name is filled only when blank, as surname then first name; the tax code becomes
            // the found one, or stays the key when none is returned.
            if (string.IsNullOrWhiteSpace(Convert.ToString(riga.Cells[Texts.C()].Value)))
                riga.Cells[Texts.C()].Value = (trovato.Cognome + Texts.CaseSeparator() + trovato.Nome).Trim();
            riga.Cells[Texts.fB()].Value = trovato.CodiceFiscale.Length > 0 ? trovato.CodiceFiscale : cf;
            // PEC, list Texts.gh(), timestamp and mode Texts.cD() are overwritten with the lookup
            // result.
            riga.Cells[Texts.Cz()].Value = trovato.Pec;
            riga.Cells[Texts.cA()].Value = Texts.gh();
            riga.Cells[Texts.fI()].Value = DateTime.Now.ToString(Texts.s());
            riga.Cells[Texts.ff()].Value = Texts.cD();

            lblStato.Text = Texts.oy() + trovato.Cognome + Texts.CaseSeparator() + trovato.Nome + Texts.P() + trovato.Ruolo + Texts.CaseSeparator() + trovato.Ente + Texts.N() + trovato.Stato + Texts.oZ() + trovato.Pec + Texts.ao();
        }
        catch (Exception e)
        {
            lblStato.Text = Texts.oz() + e.Message;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>Riporta nella notifica e nelle impostazioni il contenuto dei campi e delle griglie.</summary>
    private void RegistraSeNuove()
    {
        // EndEdit commits any cell still open in an editor; without it the last typed value would
        // be missing from dati.
        gridDocumenti.EndEdit();
        gridParti.EndEdit();
        dati.Avvocato = txtAvvocato.Text.Trim();
        dati.CodiceFiscaleAvvocato = txtCfAvvocato.Text.Trim().ToUpperInvariant();
        dati.PecAvvocato = txtPec.Text.Trim();
        dati.Parte = txtParte.Text.Trim();
        dati.CodiceFiscaleParte = txtCfParte.Text.Trim().ToUpperInvariant();
        dati.Procura = txtProcura.Text.Trim();
        dati.Luogo = txtLuogo.Text.Trim();
        dati.Oggetto = txtOggetto.Text.Trim();
        dati.Unep = txtUnep.Text.Trim();
        dati.Qualifica = cmbQualifica.SelectedItem as string ?? Texts.Fu();
        dati.RiportaImpronte = chkImpronte.Checked;
        dati.FirmaPades = chkPades.Checked;
        // Only lines RigheAssistenza can parse become other assisted parties.
        dati.AltreParti = RigheAssistenza();
        dati.FirmaMessaggio = txtFirma.Text.Trim();
        // A non-empty message signature becomes the settings default for later notifications.
        if (dati.FirmaMessaggio.Length > 0) impostazioni.FirmaPec = dati.FirmaMessaggio;
        // A procedure equal to the default is stored as empty, so the default tracks the case file
        // instead of being frozen.
        dati.Procedimento = txtProcedimento.Text.Trim() == AttiNotifica.ProcedimentoPredefinito(fascicolo) ? Texts.EmptyValue() : txtProcedimento.Text.Trim();
        // Rows without a DocumentoNotifica Tag are skipped; those added by Aggiungi carry one.
        dati.Documenti = gridDocumenti.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is DocumentoNotifica).Select(RigaDocumento).ToList();
        // Recipient rows with neither name nor PEC are left out of dati, although RigaDestinatario
        // has already given them a Tag.
        dati.Destinatari = gridParti.Rows.Cast<DataGridViewRow>().Select(RigaDestinatario).Where(d => d.Nome.Length > 0 || d.Pec.Length > 0).ToList();
        // Non-empty lawyer data and place also become settings defaults, and salvaImpostazioni
        // persists the settings on every call.
        if (dati.Avvocato.Length > 0) impostazioni.AvvocatoNome = dati.Avvocato;
        if (dati.CodiceFiscaleAvvocato.Length > 0) impostazioni.AvvocatoCodiceFiscale = dati.CodiceFiscaleAvvocato;
        if (dati.PecAvvocato.Length > 0) impostazioni.AvvocatoPec = dati.PecAvvocato;
        if (dati.Luogo.Length > 0) impostazioni.Luogo = dati.Luogo;
        salvaImpostazioni();
    }

    private static DocumentoNotifica RigaDocumento(DataGridViewRow r)
    {
        // Updates the row's own DocumentoNotifica in place from the editable cells, turning the
        // success label Texts.ef() back into an empty Controllo.
        var d = (DocumentoNotifica)r.Tag!;
        d.Descrizione = (Convert.ToString(r.Cells[Texts.FX()].Value) ?? Texts.EmptyValue()).Trim();
        d.Natura = Convert.ToString(r.Cells[Texts.CZ()].Value) ?? Texts.Em();
        d.Controllo = Convert.ToString(r.Cells[Texts.dR()].Value) == Texts.ef()
            ? Texts.EmptyValue()
            : Convert.ToString(r.Cells[Texts.dR()].Value) ?? Texts.EmptyValue();
        return d;
    }

    private static DestinatarioNotifica RigaDestinatario(DataGridViewRow r)
    {
        // A row without a recipient Tag gets a new object that is stored back into the Tag, so
        // later calls update the same instance; the mode is PICO only for the label Texts.fg().
        var d = r.Tag as DestinatarioNotifica ?? new DestinatarioNotifica();
        d.Nome = Cella(r, Texts.C());
        d.CodiceFiscale = Cella(r, Texts.fB()).ToUpperInvariant();
        d.PartitaIva = Cella(r, Texts.fb());
        d.Rappresentante = Cella(r, Texts.ca());
        d.Presso = Cella(r, Texts.cB());
        d.Domicilio = CodiceDomicilio(Cella(r, Texts.fD()));
        d.Pec = Cella(r, Texts.Cz());
        d.Elenco = Cella(r, Texts.cA());
        d.ConsultatoIl = Cella(r, Texts.fI());
        d.Indirizzo = Cella(r, Texts.cb());
        d.MotivoUnep = Cella(r, Texts.fj());
        d.Modalita = Cella(r, Texts.ff()) == Texts.fg() ? ModalitaNotifica.PICO : ModalitaNotifica.PEC;
        r.Tag = d;
        return d;
    }

    /// <summary>Controlla i dati obbligatori e restituisce i problemi da segnalare.</summary>
    private List<string> Verifiche(bool pecRichiesta)
    {
        // Reads dati, so callers run RegistraSeNuove first; callers drop repeated messages with
        // Distinct.
        var mancanti = new List<string>();
        if (dati.Avvocato.Length == 0) mancanti.Add(Texts.Gn());
        if (dati.CodiceFiscaleAvvocato.Length != 16) mancanti.Add(Texts.GO());
        if (dati.PecAvvocato.Length == 0 || !dati.PecAvvocato.Contains('@')) mancanti.Add(Texts.Go());
        if (dati.Parte.Length == 0) mancanti.Add(Texts.BL());
        if (dati.Documenti.Count == 0) mancanti.Add(Texts.GP());
        if (dati.Documenti.Any(d => d.Descrizione.Length == 0)) mancanti.Add(Texts.Gp());
        // PEC recipients are checked only when requested: each needs '@' in its PEC and a list,
        // and an unnamed one is reported as Texts.Gq().
        if (pecRichiesta)
        {
            foreach (var d in dati.Destinatari.Where(d => d.Modalita == ModalitaNotifica.PEC))
            {
                if (!d.Pec.Contains('@')) mancanti.Add(Texts.GQ() + Preferisci(d.Nome, Texts.Gq()));
                if (d.Elenco.Length == 0) mancanti.Add(Texts.GR() + Preferisci(d.Nome, Texts.Gq()) + Texts.Gr());
            }
        }
        return mancanti;
    }

    /// <summary>Crea, se serve, la cartella della notifica dentro la cartella della pratica indicata dall'utente.</summary>
    private string? CartellaPratica(IWin32Window owner)
    {
        // An existing stored folder is reused, so the user is asked for the root only once per
        // notification.
        if (!string.IsNullOrWhiteSpace(dati.Cartella) && Directory.Exists(dati.Cartella))
            return dati.Cartella;
        var radice = cartellaPratica(owner);
        if (radice is null)
            return null;
        // The folder name is today's date in format Texts.GS(), then Texts.Gs(), then the subject
        // or the first document's description, passed through AttiNotifica.NomeFile.
        string nome = AttiNotifica.NomeFile(DateTime.Today.ToString(Texts.GS()) + Texts.Gs()
            + Preferisci(dati.Oggetto, dati.Documenti.FirstOrDefault()?.Descrizione ?? Texts.EmptyValue()));
        // The folder goes in the Texts.GT() subfolder of the chosen root and is kept in
        // dati.Cartella for later calls.
        dati.Cartella = Path.Combine(radice, Texts.GT(), nome);
        Directory.CreateDirectory(dati.Cartella);
        return dati.Cartella;
    }

    /// <summary>Genera le relate per i destinatari PEC e le dichiarazioni per quelli da notificare tramite UNEP.</summary>
    private async Task GeneraRelate()
    {
        // Recipients are split by mode: each PEC one gets a report, each PICO one a declaration
        // for the UNEP office.
        RegistraSeNuove();
        var pec = dati.Destinatari.Where(d => d.Modalita == ModalitaNotifica.PEC).ToList();
        var unep = dati.Destinatari.Where(d => d.Modalita == ModalitaNotifica.PICO).ToList();
        if (pec.Count + unep.Count == 0)
        {
            lblStato.Text = Texts.Gt();
            return;
        }
        // PEC data is checked only when there are PEC recipients; PICO recipients each need an
        // address, and a UNEP office is required when there is any.
        var problemi = Verifiche(pec.Count > 0);
        foreach (var d in unep.Where(d => d.Indirizzo.Length == 0))
            problemi.Add(Texts.GU() + Preferisci(d.Nome, Texts.Gq()) + Texts.Gu());
        if (unep.Count > 0 && dati.Unep.Length == 0)
            problemi.Add(Texts.GV());
        if (problemi.Count > 0)
        {
            MessageBox.Show(this, Texts.Gv() + string.Join(Texts.GW(), problemi.Distinct()), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Documents whose check found problems are listed, and the user must confirm before any
        // report is written.
        var controlli = dati.Documenti.Where(d => d.Controllo.Length > 0).Select(d => d.NomeFile + Texts.BrowsePromptMiddle() + d.Controllo).ToList();
        if (controlli.Count > 0 && MessageBox.Show(this, Texts.Gw() + string.Join(Texts.aM(), controlli) + Texts.GX(),
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // Representative or domicile texts containing Texts.hE() or '…' are listed for
        // confirmation before they are copied into the reports.
        var troncati = dati.Destinatari
            .Where(d => d.Rappresentante.Contains(Texts.hE()) || d.Rappresentante.Contains('…') || d.Presso.Contains(Texts.hE()) || d.Presso.Contains('…'))
            .Select(d => d.Nome).ToList();
        if (troncati.Count > 0 && MessageBox.Show(this, Texts.Gx() + string.Join(Texts.P(), troncati) + Texts.GY(),
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        var cartella = CartellaPratica(this);
        if (cartella is null)
            return;
        // The hashes are computed before the reports are written, because Relata receives dati
        // with these Sha256 values already set. When they are printed, the originals are signed
        // first, so each hash is that of the file that travels (the signed version, if any).
        // Documents whose file is missing keep their previous hash.
        if (dati.RiportaImpronte && DocumentiDaFirmare() is { Count: > 0 } originali && !await FirmaFile(originali))
            return;
        // Each hash is the SHA-256 of the signed version when MessaggioPec.VersioneFirmata finds
        // one, else of the original, written as upper-case hex.
        foreach (var documento in dati.Documenti.Where(d => File.Exists(d.Percorso)))
            documento.Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(MessaggioPec.VersioneFirmata(documento.Percorso) ?? documento.Percorso)));
        foreach (var d in pec)
        {
            // The report path passes through Consultazione.FileLibero and is stored in RelataFile,
            // which InviaNotifica later requires on disk.
            string relata = Consultazione.FileLibero(Path.Combine(cartella, AttiNotifica.NomeFile(Texts.Gy() + d.Nome) + Texts.cp()));
            File.WriteAllBytes(relata, PdfTesto.Crea(Texts.GZ() + d.Nome, AttiNotifica.Relata(dati, fascicolo, d)));
            d.RelataFile = relata;
            d.Stato = Texts.Gz();
        }
        foreach (var d in unep)
        {
            // The UNEP declaration is written the same way, but its path is not kept on the
            // recipient.
            File.WriteAllBytes(Consultazione.FileLibero(Path.Combine(cartella, AttiNotifica.NomeFile(Texts.gA() + d.Nome) + Texts.cp())),
                PdfTesto.Crea(Texts.ga() + d.Nome, AttiNotifica.Dichiarazione137(dati, fascicolo, d, dati.Unep)));
            d.Stato = Texts.gB();
        }
        // Statuses are shown in the grid, then dati is saved and the address book updated before
        // the folder is opened.
        AggiornaStati();
        salva(dati);
        RegistraAnagrafica();

        var esiti = new List<string>();
        if (pec.Count > 0)
            esiti.Add(pec.Count == 1 ? Texts.gC() : pec.Count + Texts.gb());
        if (unep.Count > 0)
            esiti.Add(unep.Count == 1 ? Texts.gD() : unep.Count + Texts.gc());
        lblStato.Text = Texts.gd() + string.Join(Texts.gE(), esiti) + Texts.ge();
        ShellOpen.Open(cartella);
    }

    /// <summary>Prepara i messaggi PEC per i destinatari, firmando prima relate e atti ancora privi di firma.</summary>
    private async Task InviaNotifica(bool usaThunderbird)
    {
        // Without a client found, the Thunderbird variant stops with a message instead of falling
        // back to files only.
        string? thunderbird = usaThunderbird ? MessaggioPec.Thunderbird() : null;
        if (usaThunderbird && thunderbird is null)
        {
            MessageBox.Show(this, Texts.PI(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        RegistraSeNuove();
        var destinatari = dati.Destinatari.Where(d => d.Modalita == ModalitaNotifica.PEC).ToList();
        if (destinatari.Count == 0)
        {
            lblStato.Text = Texts.Pi();
            return;
        }
        var problemi = Verifiche(true);
        if (problemi.Count > 0)
        {
            MessageBox.Show(this, Texts.PJ() + string.Join(Texts.GW(), problemi.Distinct()), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Every PEC recipient needs its report file on disk, which GeneraRelate produces;
        // otherwise nothing is sent.
        var senzaRelata = destinatari.Where(d => string.IsNullOrEmpty(d.RelataFile) || !File.Exists(d.RelataFile)).Select(d => d.Nome).ToList();
        if (senzaRelata.Count > 0)
        {
            MessageBox.Show(this, Texts.Pj() + string.Join(Texts.P(), senzaRelata), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Reports without a signed version and unsigned documents are signed in one batch; if
        // signing fails or is cancelled, no message is created.
        var daFirmare = destinatari.Where(d => MessaggioPec.VersioneFirmata(d.RelataFile) is null).Select(d => d.RelataFile)
            .Concat(DocumentiDaFirmare()).Distinct().ToList();
        if (daFirmare.Count > 0)
        {
            lblStato.Text = Texts.PK() + string.Join(Texts.P(), daFirmare.Select(f => Path.GetFileName(f)));
            if (!await FirmaFile(daFirmare))
            {
                lblStato.Text = Texts.Pk();
                return;
            }
        }
        // Checked again after signing: any report still without a signed version needs explicit
        // confirmation to be sent unsigned.
        var nonFirmate = destinatari.Where(d => MessaggioPec.VersioneFirmata(d.RelataFile) is null).Select(d => Path.GetFileName(d.RelataFile)).ToList();
        if (nonFirmate.Count > 0 && MessageBox.Show(this,
            Texts.PL() + string.Join(Texts.aM(), nonFirmate) + Texts.Pl(),
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        var cartella = CartellaPratica(this);
        if (cartella is null)
            return;
        var creati = new List<string>();
        try
        {
            foreach (var x in destinatari)
            {
                // The signed report is attached when it exists, otherwise the unsigned one the
                // user accepted.
                string allegato = MessaggioPec.VersioneFirmata(x.RelataFile) ?? x.RelataFile!;
                x.MessaggioFile = MessaggioPec.Crea(dati, fascicolo, x, allegato, cartella);
                if (thunderbird is not null)
                    MessaggioPec.ApriInThunderbird(thunderbird, dati, fascicolo, x, allegato, cartella);
                x.Stato = Texts.PM();
                creati.Add(Path.GetFileName(x.MessaggioFile));
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(this, Texts.Pm() + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        AggiornaStati();
        salva(dati);
        // With no message created, the status line is left as it was.
        if (creati.Count == 0)
            return;
        if (thunderbird is not null)
        {
            lblStato.Text = Texts.PN() + creati.Count + Texts.Pn() + dati.PecAvvocato + Texts.PO();
            return;
        }
        lblStato.Text = Texts.Po() + cartella + Texts.BrowsePromptMiddle() + string.Join(Texts.P(), creati) + Texts.PP();
        // Opens the folder with the last created message selected.
        ShellOpen.Open(destinatari.Last().MessaggioFile, select: true);
    }

    /// <summary>Firma relate, file della cartella di notifica e atti ancora privi di firma.</summary>
    private async Task PreparaFirme()
    {
        // Without a signer the button has no effect.
        if (firma is null)
            return;
        RegistraSeNuove();
        // Collects existing reports, the files matching Texts.Pc() in the notification folder and
        // the unsigned documents; Distinct makes a file found twice, such as a report inside the
        // folder, be signed once.
        var file = dati.Destinatari.Select(d => d.RelataFile).Where(p => p.Length > 0 && File.Exists(p)).ToList();
        if (dati.Cartella.Length > 0 && Directory.Exists(dati.Cartella))
            file.AddRange(Directory.GetFiles(dati.Cartella, Texts.Pc()));
        var documenti = DocumentiDaFirmare();
        if (file.Count == 0 && documenti.Count == 0)
        {
            lblStato.Text = Texts.PD();
            return;
        }
        file.AddRange(documenti);
        await FirmaFile(file.Distinct().ToList());
    }

    /// <summary>
    /// Only documents of kind Texts.Em() whose file exists, that PreparazioneDeposito.GiaFirmato
    /// does not see as signed, and that have no signed version according to
    /// MessaggioPec.VersioneFirmata.
    /// </summary>
    private List<string> DocumentiDaFirmare() =>
        dati.Documenti.Where(d => d.Natura == Texts.Em() && File.Exists(d.Percorso) && !PreparazioneDeposito.GiaFirmato(d.Percorso) && MessaggioPec.VersioneFirmata(d.Percorso) is null)
            .Select(d => d.Percorso).ToList();

    /// <summary>Firma i file indicati: in PAdES i PDF se richiesto, in CAdES tutti gli altri.</summary>
    private async Task<bool> FirmaFile(List<string> file)
    {
        if (firma is null)
        {
            MessageBox.Show(this, Texts.Pd(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        var firmati = new List<string>();
        Cursor = Cursors.WaitCursor;
        try
        {
            lblStato.Text = Texts.PE() + file.Count + Texts.Pe();
            // PDFs go to PAdES only when the notification asks for it and a PAdES signer exists;
            // files ending in Texts.cp() are taken for PAdES and the rest go to CAdES.
            var pades = dati.FirmaPades && firmaPades is not null
                ? file.Where(f => f.EndsWith(Texts.cp(), StringComparison.OrdinalIgnoreCase)).ToList()
                : new List<string>();
            var cades = file.Except(pades).ToList();
            if (pades.Count > 0)
            {
                var risultati = await firmaPades!(pades.Select(File.ReadAllBytes).ToList());
                // Results are matched to inputs by position and written under the name from
                // FirmaPades.NomeFirmato; the original file is not overwritten by this loop.
                for (int i = 0; i < pades.Count; i++)
                {
                    string nome = FirmaPades.NomeFirmato(pades[i]);
                    File.WriteAllBytes(nome, risultati![i]);
                    firmati.Add(Path.GetFileName(nome));
                }
            }
            if (cades.Count > 0)
            {
                var risultati = await firma(cades.Select(File.ReadAllBytes).ToList());
                for (int i = 0; i < cades.Count; i++)
                {
                    string nome = FirmaCades.NomeFirmato(cades[i]);
                    File.WriteAllBytes(nome, risultati![i]);
                    firmati.Add(Path.GetFileName(nome));
                }
            }
            lblStato.Text = Texts.PF() + firmati.Count + Texts.Pf() + string.Join(Texts.P(), firmati) + Texts.PG();
            // True only when both batches complete; callers stop on false.
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation only updates the status line, while any other error is also shown in a
            // message box.
            lblStato.Text = Texts.Pg();
            return false;
        }
        catch (Exception e)
        {
            MessageBox.Show(this, Texts.PH() + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            lblStato.Text = Texts.Ph();
            return false;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>Completa la riga con i dati della parte trovata in rubrica, senza sovrascrivere i valori già inseriti.</summary>
    private void CompletaDaRubrica(DataGridViewRow riga)
    {
        // Looks the row up by name, tax code and VAT number; each field below is filled only when
        // its cell is empty, so nothing the user typed is overwritten.
        var parte = anagrafica.Trova(Cella(riga, Texts.C()), Texts.EmptyValue(), Cella(riga, Texts.fB()), Cella(riga, Texts.fb()));
        if (parte is null)
            return;
        Completa(riga, Texts.C(), parte.NomeCompleto);
        Completa(riga, Texts.fB(), parte.CodiceFiscale);
        Completa(riga, Texts.fb(), parte.PartitaIva);
        Completa(riga, Texts.ca(), parte.Rappresentante);
        Completa(riga, Texts.cB(), parte.Presso);
        // The domicile is set only when the cell is blank or still shows the default label
        // Texts.Fp().
        if (parte.Domicilio.Length > 0)
        {
            string domicilio = Cella(riga, Texts.fD());
            if (domicilio.Length == 0 || domicilio == Texts.Fp())
                riga.Cells[Texts.fD()].Value = EtichettaDomicilio(parte.Domicilio);
        }
        Completa(riga, Texts.cb(), parte.Indirizzo);
        // PEC and list come together, only when the PEC cell is empty, and the status line names
        // what was taken from the book.
        if (Cella(riga, Texts.Cz()).Length == 0 && parte.Pec.Length > 0)
        {
            riga.Cells[Texts.Cz()].Value = parte.Pec;
            if (Elenchi.Contains(parte.Elenco))
                riga.Cells[Texts.cA()].Value = parte.Elenco;
            lblStato.Text = parte.NomeCompleto + Texts.gF() + parte.Pec
                + (parte.Elenco.Length > 0 ? Texts.gf() + parte.Elenco : Texts.EmptyValue())
                + (parte.ConsultatoIl.Length > 0 ? Texts.gG() + parte.ConsultatoIl : Texts.EmptyValue())
                + Texts.gg();
        }
        // Refreshes the columns because the completion may have filled hidden ones.
        AggiornaColonneParti();
    }

    /// <summary>Registra in rubrica parti e destinatari, solo se cambiati dall'ultima registrazione.</summary>
    private void RegistraAnagrafica()
    {
        try
        {
            // The key joins the assisted party, the other parties' names and each recipient's
            // name, tax code, PEC, domicile holder and domicile code.
            string chiave = string.Join(Texts.gH(), new[] { dati.Parte }
                .Concat(dati.AltreParti.Select(p => p.Nome))
                .Concat(dati.Destinatari.Select(d => $"{d.Nome}{d.CodiceFiscale}{d.Pec}{d.Presso}{d.Domicilio}")));
            // Skips the registration when nothing changed since the last one or when the key holds
            // only separators and blanks.
            if (chiave == ultimaRegistrazione || chiave.Replace(Texts.gH(), Texts.EmptyValue()).Trim().Length == 0)
                return;
            // Stored before Registra, so a failed registration is not retried until the data
            // change.
            ultimaRegistrazione = chiave;
            anagrafica.Registra(dati);
            salvaAnagrafica?.Invoke(anagrafica);
        }
        catch
        {
        }
    }

    private List<ParteAssistita> RigheAssistenza() =>
        txtAltreParti.Text.Split('\n').Select(r => ParteAssistita.DaRiga(r.Trim())).OfType<ParteAssistita>().ToList();

    private static string FirmaPredefinita(PctSettings imp)
    {
        // The first line is always present, so the signature is used only when an address or PEC
        // line follows.
        var righe = new List<string> { (Texts.dn() + imp.AvvocatoNome).Trim() };
        if (imp.StudioIndirizzo.Length > 0)
            righe.Add((imp.StudioIndirizzo + Texts.ReferenceLabel() + imp.StudioCap + Texts.CaseSeparator() + imp.StudioComune
                + (imp.StudioProvincia.Length > 0 ? Texts.N() + imp.StudioProvincia + Texts.T() : Texts.EmptyValue())).Trim());
        if (imp.AvvocatoPec.Length > 0)
            righe.Add(Texts.fW() + imp.AvvocatoPec);
        // With only the name line the result is Texts.EmptyValue(), letting the caller's fallback
        // end blank instead of a name alone.
        if (righe.Count <= 1)
            return Texts.EmptyValue();
        return string.Join(Texts.aM(), righe);
    }

    private void AggiornaStati()
    {
        foreach (DataGridViewRow riga in gridParti.Rows)
        {
            // Copies each recipient's Stato, set by GeneraRelate or InviaNotifica on the Tag
            // object, into the status column.
            if (riga.Tag is DestinatarioNotifica d)
                riga.Cells[Texts.d()].Value = d.Stato;
        }
    }

    private void ApriCartella()
    {
        var cartella = CartellaPratica(this);
        if (cartella is not null)
            ShellOpen.Open(cartella);
    }

    private async Task ApriDocumentoSelezionato()
    {
        var percorso = (gridDocumenti.CurrentRow?.Tag as DocumentoNotifica)?.Percorso;
        // Passes null for a missing file and for an empty folder, leaving WindowHelper to decide
        // what to open.
        await WindowHelper.OpenFileAndFocusAsync(this, percorso != null && File.Exists(percorso) ? percorso : null, dati.Cartella.Length > 0 ? dati.Cartella : null);
    }

    private void GridDocumenti_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0 && gridDocumenti.Columns[e.ColumnIndex].Name == Texts.CZ())
            AggiornaControllo(gridDocumenti.Rows[e.RowIndex]);
    }

    private void GridParti_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        // Only text editors get autocomplete; the grid reuses its editing TextBox across cells, so
        // other columns reset the mode to None.
        if (e.Control is not TextBox box)
            return;
        string? colonna = gridParti.CurrentCell?.OwningColumn.Name;
        var collection = new AutoCompleteStringCollection();
        if (colonna == Texts.C())
            collection.AddRange(anagrafica.Tutti().Select(x => x.NomeCompleto).Distinct().ToArray());
        else if (colonna == Texts.fB())
            collection.AddRange(anagrafica.Parti.Select(x => x.CodiceFiscale).Where(x => x.Length > 0).Distinct().ToArray());
        box.AutoCompleteMode = colonna == Texts.C() || colonna == Texts.fB() ? AutoCompleteMode.SuggestAppend : AutoCompleteMode.None;
        box.AutoCompleteSource = AutoCompleteSource.CustomSource;
        box.AutoCompleteCustomSource = collection;
    }

    private void TxtParte_Leave(object? sender, EventArgs e)
    {
        // The tax code is taken from the address book only while the field is empty, so a typed
        // code is kept.
        if (txtCfParte.Text.Trim().Length == 0)
        {
            var parte = anagrafica.Trova(txtParte.Text, Texts.EmptyValue(), Texts.EmptyValue(), Texts.EmptyValue());
            if (parte?.CodiceFiscale is { Length: > 0 })
                txtCfParte.Text = parte.CodiceFiscale;
        }
    }

    private void GridDocumenti_KeyDown(object? sender, KeyEventArgs e)
    {
        // Delete removes the current row only when no cell is being edited.
        if (e.KeyCode == Keys.Delete && !gridDocumenti.IsCurrentCellInEditMode)
        {
            RimuoviSelezionata(gridDocumenti);
            e.Handled = true;
        }
    }

    private void GridParti_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Delete && !gridParti.IsCurrentCellInEditMode)
        {
            RimuoviSelezionata(gridParti);
            e.Handled = true;
        }
    }

    private void GridParti_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0)
            return;
        var riga = gridParti.Rows[e.RowIndex];
        string colonna = gridParti.Columns[e.ColumnIndex].Name;
        // Editing name, tax code or VAT number tries to complete the row from the address book.
        if (colonna == Texts.C() || colonna == Texts.fB() || colonna == Texts.fb())
            CompletaDaRubrica(riga);
        if (colonna == Texts.Cz() || colonna == Texts.cA())
        {
            // A PEC containing '@' with no consultation date gets the current time, in format
            // Texts.s().
            if ((Convert.ToString(riga.Cells[Texts.Cz()].Value)?.Contains('@') ?? false) && string.IsNullOrWhiteSpace(Convert.ToString(riga.Cells[Texts.fI()].Value)))
                riga.Cells[Texts.fI()].Value = DateTime.Now.ToString(Texts.s());
        }
        AggiornaColonneParti();
    }

    private void GridParti_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
    {
        // Il menu a tendina conferma subito il valore, così la griglia aggiorna le colonne alla scelta.
        if (gridParti.CurrentCell?.OwningColumn?.Name == Texts.ff())
            gridParti.CommitEdit(DataGridViewDataErrorContexts.Commit);
    }

    /// <summary>
    /// Cell text trimmed, with a null value read as Texts.EmptyValue().
    /// </summary>
    private static string Cella(DataGridViewRow riga, string colonna) => (Convert.ToString(riga.Cells[colonna].Value) ?? Texts.EmptyValue()).Trim();

    private static void Completa(DataGridViewRow riga, string colonna, string valore)
    {
        // Writes only into an empty cell and only a non-empty value.
        if (Cella(riga, colonna).Length == 0 && valore.Length > 0)
            riga.Cells[colonna].Value = valore;
    }
}
