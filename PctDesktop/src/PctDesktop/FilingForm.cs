/*
 * Collects what a filing into an existing case needs (act type, optional note, parties and
 * co-counsel, main act, powers of attorney and attachments) and turns it into a signed, encrypted
 * envelope. Each edit in the type combo, note box, parties panel or documents panel re-runs
 * CollectProblems. CollectProblems lists what is missing, shows it in the status badge and enables
 * the prepare button only when the list is empty. Preparing awaits the office certificate and
 * sends a RichiestaDeposito with the signer delegate to PreparazioneDeposito.PreparaAsync. It
 * keeps the resulting envelope and opens one Thunderbird draft per envelope, or says what to send
 * by hand. PartiPanel keeps parties as five-string rows, and DocumentiBusta keeps (path, role)
 * pairs; both raise Modificato so the form can check again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.CalendarSync;
using PctCore;
using PctCore.Dati;
using PctCore.Deposito;
using PctCore.Notifiche;

namespace PctDesktop;

/// Deposito di un atto in un fascicolo esistente: tipo di atto, nota, parti, atto principale, allegati
/// e procure; la busta si prepara come l'istanza di visibilità e va in Thunderbird.
public sealed class FilingForm : Form
{
    private readonly Fascicolo caseFile;
    private readonly Ufficio office;
    private readonly string senderPec;
    /// <summary>
    /// Called only when no document folder exists, to ask the user where to put the envelope; a
    /// null result stops the preparation with a message.
    /// </summary>
    private readonly Func<IWin32Window, string?> baseFolderPicker;
    /// <summary>
    /// Awaited at the start of every preparation; its bytes go to PreparaAsync as the office
    /// certificate.
    /// </summary>
    private readonly Func<Task<byte[]?>> certificateProvider;
    /// <summary>
    /// Passed to PreparaAsync unchanged; it maps a list of byte arrays to a list of byte arrays.
    /// </summary>
    private readonly Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>>> signer;
    /// <summary>
    /// A null defender blocks preparation: CollectProblems reports it, and PrepareEnvelopeAsync
    /// returns early. Its tax code also seeds the co-counsel panel.
    /// </summary>
    private readonly DifensoreDeposito? defender;
    private readonly SelectionCombo typeCombo = new() { Name = "tipo", Width = 620, DropDownWidth = 820 };
    private readonly TextBox noteBox = new() { Name = "nota", Width = 620, Font = Theme.Regular(10f) };
    /// <summary>
    /// The captions are fields so that AggiornaTipo can hide them together with the controls they
    /// label.
    /// </summary>
    private readonly Label noteCaption = Didascalia("Nota"), partiesCaption = Didascalia("Parti"), coCounselCaption = Didascalia("Codifensori");
    private readonly PartiPanel partiesPanel;
    private readonly DefenderPanel coCounselPanel;
    /// <summary>
    /// Only the main act, power of attorney and attachment pickers are offered here; the receipt
    /// role is not.
    /// </summary>
    private readonly DocumentiBusta documentsPanel = new(DocumentiBusta.Atto, DocumentiBusta.Procura, DocumentiBusta.Allegato);
    private readonly CheckBadge statusBadge = new() { Name = "stato", Dock = DockStyle.Bottom };
    private readonly GlyphButton prepareButton, openMailButton, openFolderButton;
    /// <summary>
    /// Set anew by every preparation; the open-folder button and the manual-send message both read
    /// it.
    /// </summary>
    private string? outputFolder;
    /// <summary>
    /// Non-null once a preparation has succeeded; from then on CollectProblems stops writing the
    /// badge, so the last preparation message stays visible.
    /// </summary>
    private BustaPronta? envelope;

    /// <summary>Vero se la busta è stata preparata.</summary>
    public bool BustaPreparata => envelope is not null;

    /// <summary>Le parti costituite con l'atto (e la famiglia dello schema), da registrare in rubrica.</summary>
    public (string Famiglia, IEnumerable<ParteCostituita>)? PartiUsate { get; private set; }

    /// <summary>
    /// Builds the layout and wires the change events; the closing AggiornaTipo call sets the
    /// visibility of the note and party rows and the first status text.
    /// </summary>
    public FilingForm(Fascicolo f, Ufficio u, string pecMittente, Func<IWin32Window, string?> cartellaBase,
        Func<Task<byte[]?>> certificato, Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>>> firma,
        DifensoreDeposito? difensore, RubricaParti rubrica, Archivio arch, Func<string, Task<SoggettoReginde>> reginde)
    {
        caseFile = f; office = u; senderPec = pecMittente; baseFolderPicker = cartellaBase;
        certificateProvider = certificato; signer = firma; defender = difensore;
        // The family is read lazily, so it follows whatever type is chosen later. Only the role
        // "Parte" is passed, which keeps the panel's role combo hidden.
        partiesPanel = new PartiPanel(rubrica, () => Famiglia, "Parte");
        // The tax code is read lazily and becomes an empty string when there is no defender
        // profile.
        coCounselPanel = new DefenderPanel(arch, reginde, () => defender?.CodiceFiscale ?? "");
        Text = "Deposito nel fascicolo " + f.CorteBreve + " - " + f.Rg;
        Theme.Apply(this);
        // A failure while loading the icon is swallowed, so the form still opens.
        try { Icon = AppIcons.a(); } catch { }
        Size = new Size(1100, 860);
        MinimumSize = new Size(860, 640);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PageBackground;

        var datiGroup = new GroupPanel("Atto da depositare", PttStile.Glifo.Corte) { Dock = DockStyle.Top, Height = 430 };
        var tabella = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.White, AutoScroll = true };
        tabella.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        tabella.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Riga(tabella, Didascalia("Ufficio"), Valore(u.Descrizione + " - " + CaseDeskControl.ToDisplayLabel(f.Registro)));
        // The parties text is appended only when non-empty, so an empty Parti shows just the Rg.
        Riga(tabella, Didascalia("Fascicolo"), Valore(f.Rg + (f.Parti.Length > 0 ? " - " + f.Parti : "")));
        // A missing sender or office address shows as "?"; CollectProblems reports the same gaps.
        Riga(tabella, Didascalia("PEC"), Valore("da " + (pecMittente.Length > 0 ? pecMittente : "?") + " a " + (u.Pec.Length > 0 ? u.Pec : "?")));
        Riga(tabella, Didascalia("Difensore"), Valore(difensore?.ToString() ?? "profilo del difensore da completare nelle impostazioni"));
        Riga(tabella, Didascalia("Tipo di atto"), typeCombo);
        Riga(tabella, noteCaption, noteBox);
        Riga(tabella, partiesCaption, partiesPanel);
        Riga(tabella, coCounselCaption, coCounselPanel);
        datiGroup.Controls.Add(tabella);
        // The list shows, for a type not yet available, what it still requires (TipoAtto.ToString).
        typeCombo.Items.AddRange(DatiAtto.Tipi(f.Registro).Cast<object>().ToArray());
        // A type change first toggles the note and parties rows, then checks again; the other
        // three events check directly.
        typeCombo.SelectedIndexChanged += (_, _) => AggiornaTipo();
        noteBox.TextChanged += (_, _) => CollectProblems();
        partiesPanel.Modificato += (_, _) => CollectProblems();
        documentsPanel.Modificato += (_, _) => CollectProblems();

        var documentiGroup = new GroupPanel("Documenti", PttStile.Glifo.Documenti) { Dock = DockStyle.Fill };
        documentiGroup.Controls.Add(documentsPanel);

        prepareButton = Pulsante("Prepara la busta", PttStile.Glifo.Verifica, OnPrepareClick);
        prepareButton.Primary = true;
        openMailButton = Pulsante("Apri in Thunderbird", PttStile.Glifo.Salva, OpenInMailClient);
        openFolderButton = Pulsante("Apri la cartella", PttStile.Glifo.Cartella, () => { if (outputFolder is not null) ShellOpen.Open(outputFolder); });
        // The mail and folder buttons stay disabled until an envelope exists.
        openMailButton.Enabled = openFolderButton.Enabled = false;
        var chiudi = new GlyphButton("Chiudi", PttStile.Glifo.Esci) { DialogResult = DialogResult.Cancel, Margin = new Padding(8, 0, 0, 0) };
        CancelButton = chiudi;
        var barra = new HeaderPanel();
        barra.ContentFlow.Controls.AddRange(new Control[] { prepareButton, openMailButton, openFolderButton });
        barra.ActionFlow.Controls.Add(chiudi);

        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 8), BackColor = Theme.PageBackground };
        corpo.Controls.Add(documentiGroup);
        corpo.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Theme.PageBackground });
        corpo.Controls.Add(datiGroup);
        corpo.Controls.Add(statusBadge);
        // Docking runs from the back of the z-order to the front. Keeping the fill group in front
        // makes it dock last, so it takes the space left by the badge, the data group and the
        // spacer.
        documentiGroup.BringToFront();
        Controls.Add(corpo);
        Controls.Add(new SummaryForm { Text = "Deposito nel fascicolo " + f.CorteBreve + " - " + f.Rg });
        Controls.Add(barra);
        AggiornaTipo();
    }

    /// <summary>
    /// Null both when nothing is selected and when the selected item is not a TipoAtto.
    /// </summary>
    private TipoAtto? Tipo => typeCombo.SelectedItem as TipoAtto;

    /// <summary>La famiglia dello schema del tipo scelto (la prima parola del suo nome), come in VisibilityRequestForm.</summary>
    private string Famiglia => (Tipo?.Schema.Nome ?? "").Split(' ')[0];

    /// <summary>Nota e parti si chiedono solo ai tipi di atto che le prevedono.</summary>
    private void AggiornaTipo()
    {
        // Comparing with true turns a null type into false, so both rows stay hidden until a type
        // is chosen.
        noteCaption.Visible = noteBox.Visible = Tipo?.ConNota == true;
        partiesCaption.Visible = partiesPanel.Visible = coCounselCaption.Visible = coCounselPanel.Visible = Tipo?.ConParti == true;
        CollectProblems();
    }

    /// <summary>Ciò che manca prima di preparare la busta; il pulsante si abilita quando non manca nulla.</summary>
    private List<string> CollectProblems()
    {
        // The checks run in a fixed order, which is the order the badge lists them in.
        var list = new List<string>();
        if (defender is null) list.Add("manca il profilo del difensore");
        if (senderPec.Length == 0) list.Add("manca la PEC del difensore");
        if (office.Pec.Length == 0) list.Add("manca la PEC dell'ufficio");
        // A chosen but unavailable type adds what it still requires, taken from Tipo.Richiede.
        if (Tipo is null) list.Add("scegliere il tipo di atto");
        else if (!Tipo.Disponibile) list.Add("il tipo di atto richiede: " + Tipo.Richiede);
        // Trim makes a note made only of spaces count as missing.
        if (Tipo?.ConNota == true && noteBox.Text.Trim().Length == 0) list.Add("questo atto richiede la nota");
        if (Tipo?.ConParti == true && partiesPanel.Righe.Count == 0) list.Add("indicare almeno una parte");
        // Only the main act is mandatory; powers of attorney and attachments may be absent.
        if (!documentsPanel.Di(DocumentiBusta.Atto).Any()) list.Add("manca l'atto principale");
        // Each document whose format PreparazioneDeposito.FormatoAmmesso rejects adds its own
        // entry, named by file name.
        list.AddRange(documentsPanel.Elenco.Where(d => !PreparazioneDeposito.FormatoAmmesso(d.Percorso))
            .Select(d => Path.GetFileName(d.Percorso) + ": formato non ammesso"));
        // Once an envelope exists, the badge keeps the preparation message, but the button below
        // still follows the list.
        if (envelope is null)
        {
            statusBadge.Text = list.Count > 0 ? "Da completare: " + string.Join("; ", list) : "Pronto per preparare la busta.";
            statusBadge.ForeColor = list.Count > 0 ? Theme.Alert : Theme.Muted;
        }
        // For example, with a defender, both addresses, an available type and a main act in an
        // accepted format, the list is empty and the button turns on.
        prepareButton.Enabled = list.Count == 0;
        return list;
    }

    /// <summary>
    /// An async void lambda fits the Action that the button expects; errors raised inside the try
    /// of PrepareEnvelopeAsync end up in the badge.
    /// </summary>
    private async void OnPrepareClick() => await PrepareEnvelopeAsync();

    private async Task PrepareEnvelopeAsync()
    {
        // Checks again, because the state may have changed since the button was enabled. The
        // defender and type tests also give the code below non-null values.
        if (CollectProblems().Count > 0 || defender is null || Tipo is not { } tipo) return;
        // The envelope goes next to the first document whose folder still exists; only when there
        // is none is the user asked.
        string? cartella = documentsPanel.Cartella ?? baseFolderPicker(this);
        if (cartella is null) { Stato("Nessuna cartella scelta per la busta.", Theme.Alert); return; }
        // Each preparation gets a new subfolder named from "Deposito" and the current time in the
        // format from Localization.Texts.oJ(), passed through BustaTelematica.NomeAscii.
        outputFolder = Path.Combine(cartella, BustaTelematica.NomeAscii("Deposito " + DateTime.Now.ToString(Localization.Texts.oJ())));
        // Disabling the button prevents a second click while the awaits run; finally turns it back
        // on whatever the outcome.
        prepareButton.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            Stato("Certificato dell'ufficio...", Theme.Muted);
            // If the provider throws, the catch below reports it, and envelope stays null.
            byte[] certificato = (await certificateProvider())!;
            Stato("Firma e cifratura della busta...", Theme.Muted);
            // The parties are read once, so the same list goes into the request and into
            // PartiUsate.
            List<ParteCostituita> parti = partiesPanel.Di("Parte").ToList();
            // Parties and co-counsel are sent only for types with ConParti, and the note only for
            // types with ConNota, so leftover text in hidden rows is ignored.
            BustaPronta busta = await PreparazioneDeposito.PreparaAsync(new RichiestaDeposito
            {
                Tipo = tipo,
                Fascicolo = caseFile,
                CodiceUfficio = office.Codice,
                AttoPrincipale = documentsPanel.Di(DocumentiBusta.Atto).First(),
                Procure = documentsPanel.Di(DocumentiBusta.Procura).ToList(),
                Allegati = documentsPanel.Di(DocumentiBusta.Allegato).ToList(),
                Parti = tipo.ConParti ? new DatiParti(parti, defender) { Codifensori = coCounselPanel.Codifensori } : null,
                Note = tipo.ConNota ? noteBox.Text : "",
                Cartella = outputFolder
            }, certificato, signer);
            // Setting envelope makes BustaPreparata true and stops CollectProblems from
            // overwriting the badge.
            envelope = busta;
            // The parties are published to the caller, and the co-counsel saved, only after a
            // successful preparation.
            if (tipo.ConParti) { PartiUsate = (Famiglia, parti); coCounselPanel.SaveDefenders(); }
            openMailButton.Enabled = openFolderButton.Enabled = true;
            // The drafts open right away; the mail button can open them again later.
            OpenInMailClient();
        }
        catch (OperationCanceledException) { Stato("Operazione annullata.", Theme.Muted); }
        catch (Exception ex) { Stato("Busta non preparata: " + ex.Message, Theme.Alert); }
        finally
        {
            // The button is turned back on after a failure too, so the user can retry; the next
            // edit recomputes it through CollectProblems.
            prepareButton.Enabled = true;
            Cursor = Cursors.Default;
        }
    }

    /// <summary>Una bozza di Thunderbird per ogni busta (deposito e complementari); senza Thunderbird, cosa spedire a mano.</summary>
    private void OpenInMailClient()
    {
        // Before a successful preparation there is nothing to open.
        if (envelope is null) return;
        // When MessaggioPec.Thunderbird returns null, the badge gives the sender, the recipient,
        // the folder and every envelope's subject joined by " | ", so the user can send by hand.
        if (MessaggioPec.Thunderbird() is not { } tb)
        {
            Stato($"Spedire dalla PEC {senderPec} a {office.Pec} i file Atto.enc della cartella {outputFolder}, con oggetto: "
                  + string.Join(" | ", envelope.Tutte.Select(b => b.Oggetto)), Theme.Error);
            return;
        }
        // Opens one draft for each envelope in envelope.Tutte, each from the sender to the office
        // address.
        foreach (BustaPronta b in envelope.Tutte) PreparazioneDeposito.ApriInThunderbird(tb, office.Pec, senderPec, b);
        Stato($"Busta pronta in {outputFolder}: inviarla da Thunderbird a {office.Pec}.", Theme.Success);
    }

    /// <summary>
    /// Writes text and colour together; progress and outcome messages both go through here.
    /// </summary>
    private void Stato(string testo, Color colore) { statusBadge.Text = testo; statusBadge.ForeColor = colore; }

    internal static Label Didascalia(string testo) => new() { Text = testo, AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 9, 8, 0) };

    /// <summary>
    /// A maximum width of 820 with height 0 lets long values wrap instead of widening the table.
    /// </summary>
    private static Label Valore(string testo) => new() { Text = testo, AutoSize = true, MaximumSize = new Size(820, 0), Font = Theme.Semibold(9.5f), Margin = new Padding(0, 9, 0, 0) };

    /// <summary>
    /// With two columns, the caption and the control fill one row of the TableLayoutPanel.
    /// </summary>
    internal static void Riga(TableLayoutPanel t, Label didascalia, Control c)
    {
        t.Controls.Add(didascalia);
        // The control's own margin is overwritten so that every row has the same spacing.
        c.Margin = new Padding(0, 4, 0, 2);
        t.Controls.Add(c);
    }

    /// <summary>
    /// Turns an Action into a Click handler and adds an 8-pixel right margin between neighbouring
    /// buttons.
    /// </summary>
    internal static GlyphButton Pulsante(string testo, PttStile.Glifo glifo, Action azione)
    {
        var b = new GlyphButton(testo, glifo) { Margin = new Padding(0, 0, 8, 0) };
        b.Click += (_, _) => azione();
        return b;
    }
}

/// <summary>
/// Le parti del deposito, dalla rubrica o scritte a mano, ciascuna col suo ruolo: righe
/// (ruolo, natura, denominazione, nome, codice fiscale), come le conserva la bozza.
/// </summary>
internal sealed class PartiPanel : FlowLayoutPanel
{
    private readonly RubricaParti rubrica;
    /// <summary>
    /// Read each time an address-book entry is picked, so the nature shown matches the current
    /// schema family.
    /// </summary>
    private readonly Func<string> famiglia;
    private readonly SelectionCombo ruoloCombo = new() { Name = "ruolo", Width = 110 };
    private readonly ComboBox nomeCombo = new()
    {
        Name = "parte", Width = 230, Font = Theme.Regular(10f), DropDownStyle = ComboBoxStyle.DropDown,
        AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems,
    };
    private readonly TextBox nomeBox = new() { Name = "nome", Width = 110, Font = Theme.Regular(10f) };
    private readonly SelectionCombo naturaCombo = new() { Name = "natura", Width = 130 };
    private readonly TextBox cfBox = new() { Name = "cf", Width = 150, Font = Theme.Regular(10f), CharacterCasing = CharacterCasing.Upper };
    private readonly ListBox elenco = new() { Width = 640, Height = 64, IntegralHeight = false, Font = Theme.Regular(9.5f) };

    /// <summary>
    /// Each row is [role, nature code, denomination, first name, tax code]; Di, Aggiorna and
    /// Aggiungi all rely on this order.
    /// </summary>
    public List<string[]> Righe { get; private set; } = [];

    public event EventHandler? Modificato;

    /// <summary>
    /// The caller supplies the roles; the first one is preselected, and the role combo shows only
    /// when there is more than one.
    /// </summary>
    public PartiPanel(RubricaParti r, Func<string> famigliaSchema, params string[] ruoli)
    {
        rubrica = r; famiglia = famigliaSchema;
        FlowDirection = FlowDirection.TopDown; WrapContents = false; AutoSize = true; BackColor = Color.White;
        nomeBox.PlaceholderText = "Nome"; cfBox.PlaceholderText = "Codice fiscale";
        ruoloCombo.Items.AddRange(ruoli); ruoloCombo.SelectedIndex = 0; ruoloCombo.Visible = ruoli.Length > 1;
        // The labels are added in the order of VisibilityRequestForm.partyNatures, so a combo
        // index maps back to a nature code in Aggiungi.
        foreach (var (_, etichetta) in VisibilityRequestForm.partyNatures) naturaCombo.Items.Add(etichetta);
        naturaCombo.SelectedIndex = 0;
        // Offers the address-book entries in the order rubrica.Ordinate gives; typing
        // autocompletes from them.
        nomeCombo.Items.AddRange(rubrica.Ordinate().Cast<object>().ToArray());
        nomeCombo.SelectedIndexChanged += (_, _) =>
        {
            if (nomeCombo.SelectedItem is not ParteRubrica p) return;
            // Looks up the entry's nature for the current family by code; when none matches,
            // FindIndex gives -1, and Math.Max falls back to the first nature.
            naturaCombo.SelectedIndex = Math.Max(0, Array.FindIndex(VisibilityRequestForm.partyNatures, n => n.Codice == p.NaturaPerFamiglia(famiglia())));
            // The entry's denomination replaces whatever was typed, and the first name and tax
            // code are filled from it as well.
            nomeCombo.Text = p.Denominazione; nomeBox.Text = p.Nome; cfBox.Text = p.CodiceFiscale;
        };
        var inserimento = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty };
        inserimento.Controls.AddRange(new Control[] { ruoloCombo, nomeCombo, nomeBox, naturaCombo, cfBox,
            FilingForm.Pulsante("Aggiungi", PttStile.Glifo.Nessuno, Aggiungi), FilingForm.Pulsante("Togli", PttStile.Glifo.Nessuno, Togli) });
        Controls.Add(inserimento);
        Controls.Add(elenco);
    }

    /// <summary>Le parti con il ruolo indicato.</summary>
    public IEnumerable<ParteCostituita> Di(string ruolo) =>
        Righe.Where(x => x[0] == ruolo).Select(x => new ParteCostituita(x[1], x[2], x[3], x[4])).ToList();

    /// <summary>
    /// Replaces the rows with a copy of those given, then refreshes the list and raises Modificato.
    /// </summary>
    public void Imposta(IEnumerable<string[]> righe) { Righe = righe.ToList(); Aggiorna(); }

    /// <summary>Il nome proprio conta solo per la natura che lo richiede, come nell'istanza di visibilità.</summary>
    private void Aggiungi()
    {
        // A blank denomination adds no row.
        if (nomeCombo.Text.Trim().Length == 0) return;
        // Math.Max turns a missing selection (-1) into the first nature.
        string natura = VisibilityRequestForm.partyNatures[Math.Max(0, naturaCombo.SelectedIndex)].Codice;
        // The first name is kept only when the nature equals the code from
        // Localization.Texts.dx(); otherwise an empty string is stored. The tax code is
        // upper-cased.
        Righe.Add([(string)ruoloCombo.SelectedItem, natura, nomeCombo.Text.Trim(),
            natura == Localization.Texts.dx() ? nomeBox.Text.Trim() : "", cfBox.Text.Trim().ToUpperInvariant()]);
        // The text fields are cleared for the next party; role and nature keep their choice.
        nomeCombo.Text = nomeBox.Text = cfBox.Text = "";
        Aggiorna();
    }

    private void Togli()
    {
        if (elenco.SelectedIndex < 0) return;
        // The list index equals the row index, because Aggiorna adds one item per row in the same
        // order.
        Righe.RemoveAt(elenco.SelectedIndex);
        Aggiorna();
    }

    private void Aggiorna()
    {
        elenco.Items.Clear();
        // For example, the row [Parte, n, Alfa, Beta, ABC] shows as "Parte: Alfa Beta  ·  ABC";
        // with the first name and code empty it is just "Parte: Alfa".
        foreach (string[] x in Righe) elenco.Items.Add($"{x[0]}: {(x[2] + " " + x[3]).Trim()}{(x[4].Length > 0 ? "  ·  " + x[4] : "")}");
        // Raised after every refresh, so Aggiungi, Togli and Imposta all make the form check
        // again.
        Modificato?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>I file della busta, ciascuno col suo ruolo nell'indice (atto principale, procure, allegati, ricevuta).</summary>
internal sealed class DocumentiBusta : Panel
{
    /// <summary>
    /// Role codes stored in Elenco; they also key Etichette and set the display order in Aggiorna.
    /// </summary>
    public const string Atto = "AttoPrincipale", Procura = "ProcuraLiti", Allegato = "AllegatoSemplice", Ricevuta = "RicevutaPagamento";
    private static readonly Dictionary<string, string> Etichette = new()
        { [Atto] = "Atto principale", [Procura] = "Procura alle liti", [Allegato] = "Allegati", [Ricevuta] = "Ricevuta di pagamento" };
    private readonly DataGridView grid = new() { Name = "documenti" };

    /// <summary>
    /// Pairs in insertion order; a path appears only once, compared ignoring case.
    /// </summary>
    public List<(string Percorso, string Ruolo)> Elenco { get; private set; } = [];

    public event EventHandler? Modificato;

    /// <param name="ruoli">I ruoli che la busta ammette; atto principale e ricevuta sono uno solo.</param>
    public DocumentiBusta(params string[] ruoli)
    {
        Dock = DockStyle.Fill; BackColor = Color.White;
        GridStyler.StyleGrid(grid);
        grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
        grid.Columns.Add("ruolo", "Ruolo");
        grid.Columns.Add("file", "File");
        grid.Columns.Add("stato", "Stato");
        GridStyler.AutoSizeColumns(grid, new float[] { 22f, 58f, 20f });
        // The Delete key removes the selected file, just as the Togli button does.
        grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) Togli(); };
        var pulsanti = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(0, 0, 0, 8) };
        // One picker button per allowed role, labelled from Etichette.
        foreach (string ruolo in ruoli)
            pulsanti.Controls.Add(FilingForm.Pulsante(Etichette[ruolo] + "...", PttStile.Glifo.Documento, () => Scegli(ruolo)));
        pulsanti.Controls.Add(FilingForm.Pulsante("Togli", PttStile.Glifo.Nessuno, Togli));
        Controls.Add(grid);
        Controls.Add(pulsanti);
        // Files dropped on the list go in as attachments.
        FileDropSupport.EnableFileDrop(grid, p => { foreach (string x in p) Aggiungi(x, Allegato); Aggiorna(); });
    }

    /// <summary>
    /// Paths with the given role in insertion order; the query is lazy and reads Elenco as it is
    /// when enumerated.
    /// </summary>
    public IEnumerable<string> Di(string ruolo) => Elenco.Where(d => d.Ruolo == ruolo).Select(d => d.Percorso);

    /// <summary>La cartella del primo documento che esiste ancora: lì si crea la busta.</summary>
    public string? Cartella => Elenco.Select(d => Path.GetDirectoryName(d.Percorso)).FirstOrDefault(p => p != null && Directory.Exists(p));

    /// <summary>
    /// Replaces the list with a copy of the given pairs, then refreshes and raises Modificato.
    /// </summary>
    public void Imposta(IEnumerable<(string Percorso, string Ruolo)> documenti) { Elenco = documenti.ToList(); Aggiorna(); }

    private void Scegli(string ruolo)
    {
        // The main act and the receipt are single: the dialog disallows multiselect, and Aggiungi
        // replaces any earlier one.
        bool uno = ruolo is Atto or Ricevuta;
        // The dialog opens in the first existing document folder, or in the default folder when
        // there is none.
        using var dialogo = new OpenFileDialog { Title = Etichette[ruolo], Multiselect = !uno, InitialDirectory = Cartella ?? "" };
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        foreach (string x in dialogo.FileNames) Aggiungi(x, ruolo);
        Aggiorna();
    }

    private void Aggiungi(string percorso, string ruolo)
    {
        // For single roles the old entry goes first, so picking a new main act replaces the
        // previous one.
        if (ruolo is Atto or Ricevuta) Elenco.RemoveAll(d => d.Ruolo == ruolo);
        // A path already present in any role is not added again, so dropping the main act onto the
        // grid does not also list it as an attachment.
        if (!Elenco.Any(d => string.Equals(d.Percorso, percorso, StringComparison.OrdinalIgnoreCase))) Elenco.Add((percorso, ruolo));
    }

    private void Togli()
    {
        // The row's Tag holds the full path; with no current row nothing happens.
        if (grid.CurrentRow?.Tag is not string percorso) return;
        Elenco.RemoveAll(d => d.Percorso == percorso);
        Aggiorna();
    }

    private void Aggiorna()
    {
        grid.Rows.Clear();
        // Sorts by role in the order Atto, Procura, Allegato, Ricevuta; OrderBy is stable, so
        // files with the same role keep their insertion order.
        foreach (var (percorso, ruolo) in Elenco.OrderBy(d => Array.IndexOf(new[] { Atto, Procura, Allegato, Ricevuta }, d.Ruolo)))
        {
            // A rejected format wins, then an already signed file; otherwise main acts and powers
            // of attorney show "da firmare", and attachments and receipts show nothing.
            string stato = !PreparazioneDeposito.FormatoAmmesso(percorso) ? "formato non ammesso"
                : PreparazioneDeposito.GiaFirmato(percorso) ? "già firmato" : ruolo is Atto or Procura ? "da firmare" : "";
            // The path goes into the row's Tag, which Togli reads back.
            grid.Rows[grid.Rows.Add(Etichette[ruolo], Path.GetFileName(percorso), stato)].Tag = percorso;
        }
        Modificato?.Invoke(this, EventArgs.Empty);
    }
}
