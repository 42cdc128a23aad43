/*
 * Guides the filing of a new case through eight steps shown one page at a time. It checks each
 * step, builds the signed and encrypted envelope, hands it to the mail client and tracks the
 * receipts. State lives in the controls and in a FilingDraft read from the archive at
 * construction. The draft is written back on save, on close, and after preparing, sending and
 * reading receipts. Every edit ends in Aggiorna, which recomputes the problem of every step and
 * refreshes the indicator, the badge and the buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PctCore;
using PctCore.Dati;
using PctCore.Deposito;
using PctCore.Notifiche;
using PctDesk.Ui;

namespace PctDesktop;

/// Iscrizione a ruolo di un nuovo procedimento, a passi: atto introduttivo e oggetto, valore e contributo,
/// parti, dati propri dell'atto (dallo schema), documenti, busta, invio da Thunderbird e ricevute.
/// La bozza resta nell'archivio e si riapre con l'ufficio e il registro.
public sealed class NewCaseFilingForm : Form
{
    /// <summary>
    /// The index of each title matches pages[], the cases of Problema and the argument of Vai.
    /// </summary>
    private static readonly string[] Passi = ["Atto", "Valore", "Parti", "Dati dell'atto", "Documenti", "Busta", "Invio", "Ricevute"];
    /// <summary>
    /// Indexed by the highest receipt level recorded for a submission; entry 0 is the state given
    /// when the envelope is first handed over for sending.
    /// </summary>
    private static readonly string[] Livelli = ["Inviata", "Accettata dal gestore", "Consegnata all'ufficio", "Controlli automatici eseguiti", "Accettata dalla cancelleria"];

    private readonly Ufficio office;
    private readonly string registry;
    private readonly string senderPec;
    private readonly DifensoreDeposito? defender;
    private readonly Func<Task<byte[]?>> certificateProvider;
    private readonly Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>>> signer;
    private readonly Archivio archive;
    private readonly StepIndicator steps = new();
    private readonly Panel[] pages = new Panel[8];
    private readonly SelectionCombo typeCombo = new() { Name = "tipo", Width = 620, DropDownWidth = 820 };
    private readonly SelectionCombo objectCombo = new() { Name = "oggetto", Width = 620, DropDownWidth = 820 };
    private readonly TextBox valueBox = new() { Name = "valore", Width = 160, Font = Theme.Regular(10f) };
    private readonly SelectionCombo feeModeCombo = new() { Name = "modoCu", Width = 200 };
    private readonly TextBox feeBox = new() { Name = "contributo", Width = 120, Font = Theme.Regular(10f) };
    private readonly Label feeLabel = new() { AutoSize = true, MaximumSize = new Size(700, 0), ForeColor = Theme.Muted };
    private readonly PartiPanel partiesPanel;
    private readonly DefenderPanel coCounselPanel;
    private readonly FieldEditorPanel fieldsPanel = new() { Name = "campi", Dock = DockStyle.Fill };
    private readonly DocumentiBusta documentsPanel = new(DocumentiBusta.Atto, DocumentiBusta.Procura, DocumentiBusta.Allegato, DocumentiBusta.Ricevuta);
    private readonly TextBox envelopeBox = new() { Name = "busta", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = Theme.Regular(9.5f) };
    private readonly DataGridView receiptsGrid = new() { Name = "ricevute", Dock = DockStyle.Fill };
    private readonly CheckBadge statusBadge = new() { Name = "stato", Dock = DockStyle.Bottom };
    private readonly GlyphButton backButton, nextButton, prepareButton, sendButton;
    private readonly FilingDraft draft;
    /// <summary>
    /// Index of the visible step, kept within 0..7 by Vai.
    /// </summary>
    private int current;
    /// <summary>
    /// The type element the fields panel was last bound to; Lega compares it with the chosen type
    /// to decide whether typed values can be kept.
    /// </summary>
    private string? boundType;
    /// <summary>Vero mentre il codice stesso scrive i campi: il contributo non diventa manuale e la bozza non si tocca.</summary>
    private bool updating;
    /// <summary>
    /// Set only after a successful preparation. It enables sending and completes step 5. Nothing
    /// restores it from the draft, so after reopening the envelope must be prepared again.
    /// </summary>
    private BustaPronta? envelope;

    /// <summary>La busta è pronta: il chiamante registra parti, ufficio e registro.</summary>
    public event EventHandler? BustaFatta;

    /// <summary>
    /// Parties are read live from the panel by role name; the same three names are given to
    /// PartiPanel in the constructor.
    /// </summary>
    public IEnumerable<ParteCostituita> PartiUsate => partiesPanel.Di("Parte");
    public IEnumerable<ParteCostituita> ContropartiUsate => partiesPanel.Di("ControParte");
    public IEnumerable<ParteCostituita> AltriUsati => partiesPanel.Di("Altro");

    /// <summary>Il nome della bozza nell'archivio: una per ufficio e registro.</summary>
    public static string NomeBozza(string codiceUfficio, string registro) => $"bozza-iscrizione-{codiceUfficio}-{registro}.json";

    public NewCaseFilingForm(Ufficio u, string registro, string pecMittente, DifensoreDeposito? difensore, RubricaParti rubrica,
        Func<Task<byte[]?>> certificato, Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>>> firma,
        Archivio arch, Func<string, Task<SoggettoReginde>> reginde)
    {
        office = u; registry = registro; senderPec = pecMittente; defender = difensore;
        certificateProvider = certificato; signer = firma; archive = arch;
        // The draft is read first, because Riprendi later copies its fields into the controls
        // built below.
        draft = archive.Leggi(NomeBozza(u.Codice, registro), new FilingDraft());
        // The callback gives the first word of the register's schema name, or an empty string when
        // the register has no schema.
        partiesPanel = new PartiPanel(rubrica, () => Introduttivi.SchemaDi(registro)?.Nome.Split(' ')[0] ?? "", "Parte", "ControParte", "Altro");
        coCounselPanel = new DefenderPanel(arch, reginde, () => defender?.CodiceFiscale ?? "");
        Text = "Iscrizione a ruolo - " + u.Descrizione + " - " + CaseDeskControl.ToDisplayLabel(registro);
        Theme.Apply(this);
        // A failure to load the window icon is ignored, so the form still opens.
        try { Icon = AppIcons.a(); } catch { }
        Size = new Size(1100, 820);
        MinimumSize = new Size(860, 640);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PageBackground;

        typeCombo.Items.AddRange(Introduttivi.Tipi(registro).Cast<object>().ToArray());
        objectCombo.Items.AddRange(Introduttivi.CodiciOggetto(registro).Cast<object>().ToArray());
        feeModeCombo.Items.AddRange(new object[] { "Pagato", "Prenotato a debito", "Esente" });
        // The mode is used by position elsewhere: 1 sets ContributoADebito, and 2 sends no amount
        // and skips the amount check.
        feeModeCombo.SelectedIndex = 0;
        pages[0] = Pagina(0, Tabella(("Tipo di atto", typeCombo), ("Oggetto", objectCombo)));
        var valore = new FlowLayoutPanel { AutoSize = true, BackColor = Color.White };
        valore.Controls.AddRange(new Control[] { valueBox, FilingForm.Didascalia("euro (vuoto: non dichiarato; 0: indeterminabile)") });
        var contributo = new FlowLayoutPanel { AutoSize = true, BackColor = Color.White };
        contributo.Controls.AddRange(new Control[] { feeModeCombo, feeBox, FilingForm.Didascalia("euro") });
        pages[1] = Pagina(1, Tabella(("Valore della causa", valore), ("Contributo unificato", contributo), ("", feeLabel)));
        pages[2] = Pagina(2, Tabella(("Difensore", new Label { Text = difensore?.ToString() ?? "profilo del difensore da completare nelle impostazioni", AutoSize = true, Font = Theme.Semibold(9.5f) }),
            ("Parti", partiesPanel), ("Codifensori", coCounselPanel)));
        pages[3] = Pagina(3, fieldsPanel);
        pages[4] = Pagina(4, documentsPanel);
        prepareButton = FilingForm.Pulsante("Prepara la busta", PttStile.Glifo.Verifica, OnPrepareClick);
        prepareButton.Primary = true;
        pages[5] = Pagina(5, envelopeBox, prepareButton);
        sendButton = FilingForm.Pulsante("Apri in Thunderbird", PttStile.Glifo.Salva, Invia);
        pages[6] = Pagina(6, new Label { Dock = DockStyle.Fill, Text = "Ogni busta si apre in una bozza di Thunderbird, già indirizzata all'ufficio: inviarla dalla propria PEC." }, sendButton);
        GridStyler.StyleGrid(receiptsGrid);
        receiptsGrid.ReadOnly = true; receiptsGrid.AllowUserToAddRows = false; receiptsGrid.RowHeadersVisible = false;
        foreach (string c in new[] { "Busta", "Stato", "Esito", "Aggiornata" }) receiptsGrid.Columns.Add(c, c);
        pages[7] = Pagina(7, receiptsGrid, FilingForm.Pulsante("Leggi le ricevute", PttStile.Glifo.Cerca, LeggiRicevute));

        // Both buttons go through Vai, which clamps the index, so pressing them at either end
        // leaves the step unchanged.
        backButton = FilingForm.Pulsante("Indietro", PttStile.Glifo.Nessuno, () => Vai(current - 1));
        nextButton = FilingForm.Pulsante("Avanti", PttStile.Glifo.Verifica, () => Vai(current + 1));
        backButton.Name = "indietro"; nextButton.Name = "avanti";
        var chiudi = new GlyphButton("Chiudi", PttStile.Glifo.Esci) { Margin = new Padding(8, 0, 0, 0) };
        chiudi.Click += (_, _) => Close();
        var barra = new HeaderPanel();
        barra.ContentFlow.Controls.AddRange(new Control[] { backButton, nextButton, FilingForm.Pulsante("Salva la bozza", PttStile.Glifo.Salva, SalvaBozza) });
        barra.ActionFlow.Controls.Add(chiudi);
        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 8), BackColor = Theme.PageBackground };
        // All pages share one fill-docked body, and only the current one is visible; the bottom
        // badge shows that page's problem.
        corpo.Controls.AddRange(pages);
        corpo.Controls.Add(statusBadge);
        Controls.Add(corpo);
        Controls.Add(steps);
        Controls.Add(new SummaryForm { Text = Text });
        Controls.Add(barra);

        // A type change rebinds the schema fields and recomputes the contribution. Object and
        // fee-mode changes only re-run the checks.
        typeCombo.SelectedIndexChanged += (_, _) => { Lega(); Calcola(); };
        objectCombo.SelectedIndexChanged += (_, _) => Aggiorna();
        valueBox.TextChanged += (_, _) => Calcola();
        feeModeCombo.SelectedIndexChanged += (_, _) => Aggiorna();
        // Any edit not made by the code marks the amount as manual, after which Calcola stops
        // overwriting it. The flag is saved in the draft, and nothing in this form clears it.
        feeBox.TextChanged += (_, _) => { if (!updating) draft.CuManuale = true; Aggiorna(); };
        partiesPanel.Modificato += (_, _) => Aggiorna();
        fieldsPanel.Modificato += (_, _) => Aggiorna();
        documentsPanel.Modificato += (_, _) => Aggiorna();
        // Closing always saves, so an unfinished filing reopens where it was left.
        FormClosing += (_, _) => SalvaBozza();

        // Restoring before Vai(0) lets the first status refresh see the saved values.
        Riprendi();
        Vai(0);
    }

    private AttoIntroduttivo? Tipo => typeCombo.SelectedItem as AttoIntroduttivo;

    private Panel Pagina(int passo, Control contenuto, Control? azione = null)
    {
        // Titles are numbered from 1: step 0 shows "1. Atto".
        var g = new GroupPanel($"{passo + 1}. {Passi[passo]}", PttStile.Glifo.Documento) { Dock = DockStyle.Fill, Visible = false };
        g.Controls.Add(contenuto);
        if (azione is not null)
        {
            // The row is added after the fill-docked content, so docking places it at the top and
            // the content takes the remaining space.
            var riga = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(0, 0, 0, 8) };
            riga.Controls.Add(azione);
            g.Controls.Add(riga);
        }
        return g;
    }

    private static TableLayoutPanel Tabella(params (string Didascalia, Control Campo)[] righe)
    {
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.White, AutoScroll = true };
        // A fixed 160-pixel caption column; the field column takes the rest.
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        foreach (var (d, c) in righe) FilingForm.Riga(t, FilingForm.Didascalia(d), c);
        return t;
    }

    /// <summary>Mostra il passo; entrando nei dati dell'atto i riferimenti alle parti si rileggono.</summary>
    private void Vai(int passo)
    {
        // Clamps to 0..7, so Vai(current - 1) on the first step and Vai(current + 1) on the last
        // stay put.
        current = Math.Max(0, Math.Min(Passi.Length - 1, passo));
        // Rebinding on entry makes the references, which come from the parties, reflect edits made
        // on step 2.
        if (current == 3) Lega();
        // Receipts are read on entry only when at least one envelope has been sent.
        if (current == 7 && draft.Invii.Count > 0) LeggiRicevute();
        for (int i = 0; i < pages.Length; i++) pages[i].Visible = i == current;
        Aggiorna();
    }

    /// <summary>Il pannello dei dati propri sul tipo scelto: conserva quanto scritto per lo stesso tipo, o quanto c'è nella bozza.</summary>
    private void Lega()
    {
        // With no type, the panel is unbound and boundType cleared, so a later choice starts from
        // the draft's values.
        if (Tipo is not { } tipo) { fieldsPanel.Bind(null, Riferimenti); boundType = null; return; }
        // Typed values are kept only when the panel is still on the same type; otherwise the
        // draft's saved data is used if the draft has this type, else the panel starts empty.
        // Example: switching A to B and back to A drops A's typed values, unless A is the draft's
        // type, in which case its saved data returns.
        NodoBozza? valori = boundType == tipo.Elemento && fieldsPanel.Valore is { } v ? DatiSchema.Esporta(v)
            : draft.Tipo == tipo.Elemento ? draft.DatiPropri : null;
        boundType = tipo.Elemento;
        fieldsPanel.Bind(Introduttivi.Campi(tipo), Riferimenti, v => DatiSchema.Importa(v, valori));
    }

    /// <summary>Introduttivi dà (codice, descrizione); il pannello conserva il primo dei due, che deve essere il codice.</summary>
    private IReadOnlyList<(string Denominazione, string Valore)> Riferimenti(string tipo, int beni) =>
        defender is null ? [] : Introduttivi.Riferimenti(tipo, Iscrizione(), beni)?.Select(x => (Denominazione: x.Codice, Valore: x.Descrizione)).ToList() ?? [];

    /// <summary>
    /// Strips the euro sign and parses with Italian rules, where the comma is the decimal separator
    /// and the dot groups thousands. "1.234,50 €" gives 1234.50, and any text that is not a number
    /// gives null.
    /// </summary>
    private static decimal? Numero(string testo) =>
        decimal.TryParse(testo.Replace("€", "").Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("it-IT"), out var n) ? n : null;

    /// <summary>Il contributo secondo il valore e l'atto, finché non lo si scrive a mano.</summary>
    private void Calcola()
    {
        // Runs only with a type chosen and the amount not manual; otherwise the box keeps its
        // text, and Aggiorna still runs.
        if (Tipo is { } tipo && !draft.CuManuale)
        {
            // An empty value is passed as null (not declared); text that is not a number also
            // becomes null through Numero.
            CalcoloContributo c = ContributoUnificato.Calcola(registry, tipo.Elemento, valueBox.Text.Trim().Length == 0 ? null : Numero(valueBox.Text));
            // The flag keeps the fee box handler from setting CuManuale for this write.
            updating = true;
            // Two decimals in Italian format: 98 becomes "98,00", which Numero reads back as 98.
            feeBox.Text = c.Importo.ToString("0.00", CultureInfo.GetCultureInfo("it-IT"));
            updating = false;
            feeLabel.Text = c.Spiegazione;
        }
        Aggiorna();
    }

    /// <summary>
    /// Built fresh from the controls on every call, for references, validation and the envelope.
    /// The amount is null when exempt (mode 2). Every caller checks that a defender exists before
    /// this is reached.
    /// </summary>
    private DatiIscrizione Iscrizione() => new()
    {
        Registro = registry,
        CodiceUfficio = office.Codice,
        CodiceOggetto = (objectCombo.SelectedItem as CodiceOggetto)?.Codice ?? "",
        ValoreCausa = valueBox.Text.Trim().Length == 0 ? null : Numero(valueBox.Text),
        Contributo = feeModeCombo.SelectedIndex == 2 ? null : Numero(feeBox.Text),
        ContributoADebito = feeModeCombo.SelectedIndex == 1,
        Parti = PartiUsate.ToList(),
        Controparti = ContropartiUsate.ToList(),
        Altri = AltriUsati.ToList(),
        Avvocato = defender!,
        Codifensori = coCounselPanel.Codifensori.ToList(),
    };

    /// <summary>Il DatiAtto di prova sui dati inseriti, validato sullo schema: gli errori in parole comprensibili.</summary>
    private List<string> Verifica()
    {
        // Without a type, a defender or values in the panel, validation cannot run and the step
        // reports a single problem.
        if (Tipo is not { } tipo || defender is null || fieldsPanel.Valore is null) return ["dati dell'atto da compilare"];
        // A trial document with a placeholder main-document entry, built only to validate the
        // values against the type's schema.
        var xml = Introduttivi.Crea(tipo, Iscrizione(), [new FileBusta("a", "a", DocumentiBusta.Atto, "part1")], fieldsPanel.Valore);
        // Errors are turned into readable messages and duplicates removed; the step shows only the
        // first.
        return DatiAtto.Valida(xml, tipo.Schema).Select(DatiSchema.Spiega).Distinct().ToList();
    }

    /// <summary>Ciò che manca al passo, o null se è completo.</summary>
    private string? Problema(int passo) => passo switch
    {
        0 => Tipo is null ? "scegliere il tipo di atto" : !Tipo.Disponibile ? "il tipo di atto richiede: " + Tipo.Richiede
            : objectCombo.SelectedItem is null ? "scegliere l'oggetto" : null,
        1 => valueBox.Text.Trim().Length > 0 && Numero(valueBox.Text) is null ? "valore della causa non valido"
            : feeModeCombo.SelectedIndex != 2 && Numero(feeBox.Text) is null ? "importo del contributo non valido" : null,
        2 => defender is null ? "manca il profilo del difensore" : !PartiUsate.Any() ? "indicare almeno una parte" : null,
        3 => Verifica().FirstOrDefault(),
        4 => !documentsPanel.Di(DocumentiBusta.Atto).Any() ? "manca l'atto principale"
            : documentsPanel.Elenco.Where(d => !PreparazioneDeposito.FormatoAmmesso(d.Percorso)).Select(d => Path.GetFileName(d.Percorso) + ": formato non ammesso").FirstOrDefault(),
        5 => envelope is null ? "busta da preparare" : null,
        6 => draft.Invii.Count == 0 ? "busta da inviare" : null,
        _ => draft.Invii.Any(i => i.Errore) ? "deposito con errori: vedere l'esito"
            : draft.Invii.Count > 0 && draft.Invii.All(i => i.Livello >= (int)TipoRicevuta.AccettazioneDeposito) ? null : "ricevute in attesa",
    };

    private void Aggiorna()
    {
        if (draft is null || steps is null) return;
        // All eight checks run on every refresh, including schema validation, so any edit
        // re-validates the whole filing.
        string?[] problemi = Enumerable.Range(0, Passi.Length).Select(Problema).ToArray();
        // The current step is Attivo and later steps are DaFare whatever their content; earlier
        // steps are Fatto or Errore by their problem. For example, on step 4 with no party, step 2
        // shows Errore.
        steps.SetSteps(Passi.Select((p, i) => (p, i == current ? StatoPasso.Attivo : i > current ? StatoPasso.DaFare
            : problemi[i] is null ? StatoPasso.Fatto : StatoPasso.Errore)).ToArray());
        statusBadge.Text = problemi[current] ?? "Passo completato.";
        statusBadge.ForeColor = problemi[current] is null ? Theme.Success : Theme.Alert;
        // Preparing needs steps 0 to 4 without problems.
        prepareButton.Enabled = problemi.Take(5).All(p => p is null);
        sendButton.Enabled = envelope is not null;
        backButton.Enabled = current > 0;
        nextButton.Enabled = current < Passi.Length - 1;
    }

    /// <summary>
    /// The button takes a plain callback, so this wrapper starts the task and awaits it.
    /// </summary>
    private async void OnPrepareClick() => await PrepareEnvelopeAsync();

    /// <summary>Firma, cifra e scrive la busta (e i complementari) accanto all'atto principale.</summary>
    private async Task PrepareEnvelopeAsync()
    {
        // Returns silently when the type, the defender or the documents folder is missing.
        if (Tipo is not { } tipo || defender is null || documentsPanel.Cartella is not { } cartella) return;
        string outputFolder = Path.Combine(cartella, BustaTelematica.NomeAscii("Iscrizione " + DateTime.Now.ToString(Localization.Texts.oJ())));
        // The button is disabled for the whole run; Aggiorna in finally sets it again from the
        // checks.
        prepareButton.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            envelopeBox.Text = "Firma e cifratura della busta...";
            DatiIscrizione iscrizione = Iscrizione();
            byte[] certificato = (await certificateProvider())!;
            // The payment receipt is optional, and only the first is used.
            string? ricevuta = documentsPanel.Di(DocumentiBusta.Ricevuta).FirstOrDefault();
            BustaPronta busta = await PreparazioneDeposito.PreparaAsync(new RichiestaDeposito
            {
                Tipo = new TipoAtto(tipo.Elemento, tipo.Descrizione, tipo.Schema),
                Fascicolo = new Fascicolo
                {
                    Corte = office.Descrizione, Registro = registry, CodiceUfficio = office.Codice,
                    Proponente = iscrizione.Parti.Select(p => (p.Denominazione + " " + p.Nome).Trim()).FirstOrDefault() ?? "",
                    Resistente = iscrizione.Controparti.Select(p => (p.Denominazione + " " + p.Nome).Trim()).FirstOrDefault() ?? "",
                },
                CodiceUfficio = office.Codice,
                AttoPrincipale = documentsPanel.Di(DocumentiBusta.Atto).First(),
                Procure = documentsPanel.Di(DocumentiBusta.Procura).ToList(),
                Allegati = documentsPanel.Di(DocumentiBusta.Allegato).ToList(),
                RicevutaPagamento = ricevuta,
                Introduttivo = tipo,
                Iscrizione = iscrizione,
                DatiPropri = fieldsPanel.Valore,
                Cartella = outputFolder,
            }, certificato, signer);
            // Assigned only after PreparaAsync succeeds; a failed retry keeps any earlier
            // envelope.
            envelope = busta;
            // The draft keeps each envelope's file, subject and size as strings, the size in
            // invariant format.
            draft.Buste = busta.Tutte.Select(b => new[] { b.AttoEnc, b.Oggetto, b.Dimensione.ToString(CultureInfo.InvariantCulture) }).ToList();
            // The preview lists each envelope with its size in KB: 51200 bytes shows "(50 KB)".
            envelopeBox.Text = string.Join(Environment.NewLine + Environment.NewLine, busta.Tutte.Select(b =>
                $"{b.Oggetto}{Environment.NewLine}{b.AttoEnc} ({b.Dimensione / 1024.0:0} KB){Environment.NewLine}  " + string.Join(Environment.NewLine + "  ", b.FileNellaBusta)));
            // Co-counsel and draft are saved and listeners told before moving on, so the parties,
            // office and register are recorded even if sending never happens.
            coCounselPanel.SaveDefenders();
            SalvaBozza();
            BustaFatta?.Invoke(this, EventArgs.Empty);
            Vai(6);
        }
        catch (OperationCanceledException) { envelopeBox.Text = "Operazione annullata."; }
        catch (Exception ex) { envelopeBox.Text = "Busta non preparata: " + ex.Message; }
        finally
        {
            Cursor = Cursors.Default;
            Aggiorna();
        }
    }

    /// <summary>
    /// Una bozza di Thunderbird per ogni busta; da qui si ascoltano le ricevute (le caselle si leggono
    /// dalla posizione di adesso). Senza Thunderbird, il passo dice cosa spedire a mano.
    /// </summary>
    private void Invia()
    {
        if (envelope is null) return;
        // Reading positions are taken only before the first submission, so a repeated send keeps
        // reading from the same starting point.
        if (draft.Invii.Count == 0) draft.Posizioni = RicevuteDeposito.DaOra().Posizioni;
        // With Thunderbird found, each envelope opens as a draft addressed to the office from the
        // sender's PEC; otherwise a message says what to send by hand.
        if (MessaggioPec.Thunderbird() is { } tb)
            foreach (BustaPronta b in envelope.Tutte) PreparazioneDeposito.ApriInThunderbird(tb, office.Pec, senderPec, b);
        else
            MessageBox.Show(this, $"Spedire dalla PEC {senderPec} a {office.Pec} i file Atto.enc di {Path.GetDirectoryName(envelope.AttoEnc)}, con oggetto: "
                + string.Join(" | ", envelope.Tutte.Select(b => b.Oggetto)), Text);
        // Only envelopes whose subject is not already tracked are added, so sending twice does not
        // duplicate rows.
        foreach (BustaPronta b in envelope.Tutte.Where(b => !draft.Invii.Any(i => i.Oggetto == b.Oggetto)))
            draft.Invii.Add(new SubmissionStatus { Oggetto = b.Oggetto, Byte = b.Dimensione, Stato = Livelli[0], Aggiornata = DateTime.Now.ToString("dd/MM/yyyy HH:mm") });
        SalvaBozza();
        Vai(7);
    }

    /// <summary>Le ricevute arrivate dall'ultima lettura: per ogni busta resta la più avanzata, con l'esito dei controlli.</summary>
    private void LeggiRicevute()
    {
        // The reader starts from the saved positions, and its updated positions are stored back
        // afterwards, so the next read sees only later messages.
        var lettore = new RicevuteDeposito { Posizioni = draft.Posizioni };
        foreach (RicevutaLetta r in lettore.Leggi(draft.Invii.Select(i => i.Oggetto).ToList()))
        {
            // Receipts are matched to a submission by subject, ignoring case.
            SubmissionStatus invio = draft.Invii.First(i => string.Equals(i.Oggetto, r.Oggetto, StringComparison.OrdinalIgnoreCase));
            // The level never goes down: at level 3, a later receipt of type 1 leaves it at 3.
            invio.Livello = Math.Max(invio.Livello, (int)r.Tipo);
            invio.Stato = Livelli[invio.Livello];
            // Esito dei controlli automatici: 0 e 1 passano, da 2 in su la busta è respinta.
            if (r.Codice is { } codice) { invio.Esito = $"{codice}: {r.Testo}"; invio.Errore |= r.Tipo == TipoRicevuta.Esito && codice > 1; }
            invio.Aggiornata = r.Letta.ToString("dd/MM/yyyy HH:mm");
        }
        draft.Posizioni = lettore.Posizioni;
        // The grid is rebuilt from the whole list on each read.
        receiptsGrid.Rows.Clear();
        foreach (SubmissionStatus i in draft.Invii)
            receiptsGrid.Rows.Add(i.Oggetto, i.Stato, i.Esito, i.Aggiornata);
        SalvaBozza();
        Aggiorna();
    }

    /// <summary>Riapre la bozza salvata per questo ufficio e registro.</summary>
    private void Riprendi()
    {
        // Set while the controls are refilled from the draft.
        updating = true;
        typeCombo.SelectedItem = typeCombo.Items.OfType<AttoIntroduttivo>().FirstOrDefault(t => t.Elemento == draft.Tipo);
        objectCombo.SelectedItem = objectCombo.Items.OfType<CodiceOggetto>().FirstOrDefault(c => c.Codice == draft.Oggetto);
        valueBox.Text = draft.Valore;
        // Clamps the saved mode to 0..2, so an out-of-range value falls to the nearest end.
        feeModeCombo.SelectedIndex = Math.Max(0, Math.Min(2, draft.ModoCu));
        // A manual amount is restored as typed; otherwise the box keeps what Calcola worked out
        // from the restored type and value.
        if (draft.CuManuale) feeBox.Text = draft.ImportoCu;
        partiesPanel.Imposta(draft.Parti);
        coCounselPanel.SetDefenders(draft.Codifensori);
        // Empty saved paths for the main document and the receipt are skipped.
        documentsPanel.Imposta(new[] { (draft.Atto, DocumentiBusta.Atto), (draft.Ricevuta, DocumentiBusta.Ricevuta) }.Where(d => d.Item1.Length > 0)
            .Concat(draft.Procure.Select(p => (p, DocumentiBusta.Procura))).Concat(draft.Allegati.Select(a => (a, DocumentiBusta.Allegato))));
        updating = false;
        // Rebinds after parties and documents are restored, so the fields panel gets references
        // built from them.
        Lega();
        // Receipts are refreshed on reopening when something was already sent.
        if (draft.Invii.Count > 0) LeggiRicevute();
    }

    /// <summary>
    /// Copies every control into the draft and writes it under this office's and register's name,
    /// replacing the previous copy.
    /// </summary>
    private void SalvaBozza()
    {
        draft.Tipo = Tipo?.Elemento ?? "";
        draft.Oggetto = (objectCombo.SelectedItem as CodiceOggetto)?.Codice ?? "";
        draft.Valore = valueBox.Text;
        draft.ModoCu = feeModeCombo.SelectedIndex;
        draft.ImportoCu = feeBox.Text;
        draft.Parti = partiesPanel.Righe;
        draft.Codifensori = coCounselPanel.Codifensori.ToList();
        draft.Atto = documentsPanel.Di(DocumentiBusta.Atto).FirstOrDefault() ?? "";
        draft.Ricevuta = documentsPanel.Di(DocumentiBusta.Ricevuta).FirstOrDefault() ?? "";
        draft.Procure = documentsPanel.Di(DocumentiBusta.Procura).ToList();
        draft.Allegati = documentsPanel.Di(DocumentiBusta.Allegato).ToList();
        // With no type bound, the previously saved schema data is kept.
        if (fieldsPanel.Valore is { } v) draft.DatiPropri = DatiSchema.Esporta(v);
        draft.Salvata = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        archive.Scrivi(NomeBozza(office.Codice, registry), draft);
    }
}
