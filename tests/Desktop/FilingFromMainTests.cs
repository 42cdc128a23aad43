/*
 * Drives the main window's filing entry points from end to end on an STA thread. Apri saves
 * settings, cases and case-to-folder links into a fresh archive and opens the window. Each test
 * then clicks a button, and Finestre.Durante passes every window that opens to a callback, which
 * returns true when it has answered that window. Completion is read from Composto, which becomes
 * true once the compose log ends with a newline. Results are then checked in the envelope files
 * under _pratiche, in the log and in the party register. AppFlags is shared static state: Apri
 * switches it on and Dispose switches it off.
 */
using System.Reflection;
using Localization;
using PctCore.Dati;
using PctCore.Deposito;
using PctDesktop;
using PctTests.Core;

namespace PctTests.Desktop;

/// <summary>The filing jobs started from the main window: the office dialog's three modes and the case list's deposit button.</summary>
[Collection("stand-ins")]
public class FilingFromMainTests(StandIns s) : IDisposable
{
    /// <summary>
    /// Ufficio goes into the settings and into a case's CodiceUfficio; PecUfficio is the recipient
    /// the compose log must show, which proves the office was resolved from its code.
    /// </summary>
    private const string Ufficio = "0580910098", PecUfficio = "depositoattiroma.tribunale@civile.ptel.giustiziacert.test";
    /// <summary>
    /// Both folders are new for each test instance: _cartella holds the archive and the compose
    /// log, and _pratiche is the practice folder every case is linked to, so every envelope is
    /// written under it.
    /// </summary>
    private readonly string _cartella = DepositoTests.NuovaCartella(), _pratiche = DepositoTests.NuovaCartella();
    /// <summary>
    /// The log lives inside the archive folder, so Dispose removes it together with the archive.
    /// </summary>
    private string Log => Path.Combine(_cartella, "compose.log");
    /// <summary>The Thunderbird stand-in (a process of its own) has written its line.</summary>
    private bool Composto => File.Exists(Log) && File.ReadAllText(Log).EndsWith("\n");

    public void Dispose()
    {
        // The flags are static, so they are reset here; otherwise filing would stay on for the
        // later tests in the same collection.
        AppFlags.Deposito = AppFlags.Notifiche = false;
        // A delete that fails with IOException is ignored, so cleanup can never fail a test.
        foreach (string d in new[] { _cartella, _pratiche }) try { Directory.Delete(d, true); } catch (IOException) { }
    }

    /// <summary>The main window with filing on, over an archive whose case folders are already linked to the practice folder.</summary>
    private MainForm Apri(params Fascicolo[] fascicoli)
    {
        // The flags are switched on before the window is built, and Dispose turns them off again.
        AppFlags.Deposito = AppFlags.Notifiche = true;
        // The compose-log writer is pointed at Log before any button can open the composer.
        StandIns.Thunderbird(Log);
        var archivio = new Archivio(_cartella);
        var impostazioni = PctSettings.Load(archivio);
        // Template URLs come from the configuration of the shared fixture; Uffici limits the
        // followed offices to the one whose recipient address is asserted.
        var cfg = s.Configurazione();
        impostazioni.ModelloUrl = cfg.ModelloUrl;
        impostazioni.ModelloUrlServizi = cfg.ModelloUrlServizi;
        impostazioni.Uffici = [Ufficio];
        // The settings are saved before the window is created over the same folder.
        impostazioni.Save(archivio);
        // With no cases, as in the new-case test, both the list and the link map are empty;
        // ToDictionary throws if two cases share a Chiave.
        archivio.SalvaFascicoli([.. fascicoli]);
        // Every case key maps to _pratiche, so the asserts can search that one folder recursively
        // for the envelope.
        archivio.SalvaCartelleAbbinate(fascicoli.ToDictionary(f => f.Chiave, _ => _pratiche));
        var f = new MainForm(_cartella);
        f.Show();
        // Pending messages are processed, so the controls exist before the tests search them.
        Application.DoEvents();
        return f;
    }

    /// <summary>
    /// Reads a private instance field by name. GetField only sees the runtime type's own private
    /// fields, not those of a base class. A missing name fails on the null-forgiving access, and a
    /// wrong T fails the cast.
    /// </summary>
    private static T Campo<T>(object o, string nome) => (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Searches by control Name through all levels; Single throws on zero or several matches.
    /// </summary>
    private static Control Trova(Control c, string nome) => c.Controls.Find(nome, true).Single();

    /// <summary>
    /// Matches by visible text across every descendant; because duplicates make Single throw,
    /// Deposito narrows the search to the SummaryForm first.
    /// </summary>
    private static Button Pulsante(Control c, string testo) => Finestre.Tutti(c).OfType<Button>().Single(b => b.Text == testo);

    /// <summary>The filing button of the toolbar (inside the SummaryForm).</summary>
    private static Button Deposito(MainForm f) => Pulsante(Finestre.Tutti(f).OfType<SummaryForm>().Single(), Texts.Iy());

    private bool Pin(Form finestra)
    {
        // Returning false tells Finestre.Durante that this callback did not handle the window.
        if (finestra is not KeyPinDialog) return false;
        Finestre.Tutti(finestra).OfType<TextBox>().Single().Text = s.Pin;
        // Setting DialogResult on a modal form closes it, which ends that dialog's loop.
        finestra.DialogResult = DialogResult.OK;
        return true;
    }

    /// <summary>Chooses the mode (its radio button) in the office dialog, types the case number and goes on.</summary>
    private static bool Ufficio_(Form finestra, string modo, string numero = "", string anno = "")
    {
        // modo is the name of a radio-button field in FilingDialog, for example "visibilityOption"
        // or "newCaseOption".
        if (finestra is not FilingDialog d) return false;
        Campo<RadioButton>(d, modo).Checked = true;
        // Number and year are typed only when a number is given; the new-case mode passes none.
        if (numero.Length > 0) { Campo<TextBox>(d, "numberBox").Text = numero; Campo<TextBox>(d, "yearBox").Text = anno; }
        Pulsante(d, "Vai all'invio").PerformClick();
        return true;
    }

    /// <summary>Acts on a modal form after its handler returns, so the windows it opens in turn are answered too; then closes it.</summary>
    private static void Poi(Form finestra, Action azione, Func<bool> fatto) => finestra.BeginInvoke(new Action(async () =>
    {
        // BeginInvoke queues the action, so it runs once the current handler has returned and the
        // form's own modal loop is pumping; any window it opens then reaches Durante's callback.
        azione();
        // Polls every 100 ms for up to 60 s; each await yields to the message loop, so nested
        // dialogs keep being answered meanwhile.
        for (var fine = DateTime.Now.AddSeconds(60); !fatto() && DateTime.Now < fine;) await Task.Delay(100);
        // The form is closed even on timeout, so a stuck flow fails on the asserts instead of
        // hanging the modal loop.
        finestra.Close();
    }));

    [Fact]
    public void LaVisibilitaDalDialogoDellUfficioFirmaCifraEApreThunderbirdVersoLaPecDellUfficio() => Sta.Run(() =>
    {
        using MainForm f = Apri(new Fascicolo { Corte = "Tribunale ordinario - Roma", Registro = "CC", Numero = "398-4", Anno = "2024" });
        // The click starts the flow; Durante returns the types of the windows it saw, once
        // Composto holds or 60000 elapses.
        var viste = Finestre.Durante(() => Deposito(f).PerformClick(), () => Composto, w =>
        {
            // The PIN is answered first; the office dialog is answered in visibility mode with a
            // zero-padded number and a year.
            if (Pin(w) || Ufficio_(w, "visibilityOption", "0398-04", "2024")) return true;
            if (w is not VisibilityRequestForm visibilita) return false;
            Campo<ComboBox>(visibilita, "partyCombo").Text = "BIANCHI LUCA";
            Campo<TextBox>(visibilita, "taxCodeBox").Text = "BNCLCU75C12H501Z";
            // prepareButton is clicked through Poi, inside the form's modal loop, and the form
            // closes once the log line is complete.
            Poi(visibilita, () => Campo<Button>(visibilita, "prepareButton").PerformClick(), () => Composto);
            return true;
        }, 60000);

        // The order is fixed: the PIN comes before the office dialog, and the office dialog before
        // the visibility form.
        Assert.Equal([typeof(KeyPinDialog), typeof(FilingDialog), typeof(VisibilityRequestForm)], viste);
        // The envelope folder is the single folder containing Atto.enc; a second envelope would
        // make Single throw.
        string busta = Path.GetDirectoryName(Directory.GetFiles(_pratiche, "Atto.enc", SearchOption.AllDirectories).Single())!;
        string pdf = Path.Combine(busta, IstanzaVisibilita.NomeFile);
        // The request PDF and DatiAtto.xml must each be present both plain and with a .p7m
        // signature beside them.
        Assert.All(new[] { pdf, pdf + ".p7m", Path.Combine(busta, "DatiAtto.xml"), Path.Combine(busta, "DatiAtto.xml.p7m") }, p => Assert.True(File.Exists(p), p));
        // The subject takes the case number up to its dash, then the year: Numero "398-4" with
        // Anno "2024" gives "DEPOSITO (398-2024)".
        Assert.StartsWith($"-compose to='{PecUfficio}',from='mario.rossi@pec.avvocatiroma.test',subject='DEPOSITO (398-2024)'", File.ReadAllText(Log));
        // The party typed into the visibility form is saved to the archive's party register.
        Assert.Contains("BIANCHI LUCA", RubricaParti.Carica(new Archivio(_cartella)).Ordinate().Select(p => p.Denominazione));
    });

    [Fact]
    public void IlDepositoDallaSchedaDelFascicoloPrendeLAttoDalDialogoDeiFileEApreThunderbird() => Sta.Run(() =>
    {
        // Because CodiceUfficio is set and parties are given, the subject starts with the first of
        // the comma-separated applicants and the respondent, then the number up to its dash and
        // the year.
        var causa = new Fascicolo { Corte = "Tribunale ordinario - Roma", CodiceUfficio = Ufficio, Registro = "CC", Numero = "1234-1", Anno = "2024",
            Proponente = "ROSSI MARIO, VERDI ANNA", Resistente = "BIANCHI SPA" };
        // The act is created beforehand, so the file dialog below can choose it by path.
        string atto = DepositoTests.Pdf(_pratiche, "memoria.pdf");
        using MainForm f = Apri(causa);
        CaseDeskControl fascicoli = Finestre.Tutti(f).OfType<CaseDeskControl>().Single();
        // The only row is selected, so the case-list deposit button has a case to act on.
        Campo<DataGridView>(fascicoli, "casesGrid").Rows[0].Selected = true;
        var viste = Finestre.Durante(() => Pulsante(fascicoli, Texts.KI()).PerformClick(), () => Composto, w =>
        {
            if (Pin(w)) return true;
            if (w is FilingForm deposito)
            {
                var tipo = (ComboBox)Trova(deposito, "tipo");
                // Single throws if no act type, or several, has the element "Memoria183".
                tipo.SelectedItem = tipo.Items.Cast<TipoAtto>().Single(t => t.Elemento == "Memoria183");
                // Both clicks run in one deferred action: choosing the main act opens a file
                // dialog, which Durante hands to the branch below, and preparation follows once
                // that dialog returns.
                Poi(deposito, () => { Pulsante(deposito, "Atto principale...").PerformClick(); Pulsante(deposito, "Prepara la busta").PerformClick(); }, () => Composto);
                return true;
            }
            // The file dialog: the path in its name box, then Open.
            if (!w.GetType().FullName!.StartsWith(typeof(CommonDialog).FullName!)) return false;
            // The path goes into the topmost editable combo box, which is taken to be the
            // file-name box.
            Finestre.Tutti(w).OfType<ComboBox>().Where(c => c.DropDownStyle == ComboBoxStyle.DropDown).OrderBy(c => c.Top).First().Text = atto;
            // The "Open" button is matched by its English text.
            Pulsante(w, "Open").PerformClick();
            return true;
        }, 60000);

        // Only the second window is pinned down, and it must be the filing form.
        Assert.Equal(typeof(FilingForm), viste[1]);
        string dati = Directory.GetFiles(_pratiche, "DatiAtto.xml", SearchOption.AllDirectories).Single();
        // The signed copy of the chosen act is written beside DatiAtto.xml in the envelope.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dati)!, "memoria.pdf.p7m")));
        // Example: applicants "A, B" with respondent "C", Numero "1234-1" and Anno "2024" give the
        // subject "DEPOSITO (A-C-1234-2024)".
        Assert.Contains($"to='{PecUfficio}',from='mario.rossi@pec.avvocatiroma.test',subject='DEPOSITO (ROSSI MARIO-BIANCHI SPA-1234-2024)'", File.ReadAllText(Log));
    });

    [Fact]
    public void LIscrizioneDalDialogoDellUfficioRegistraLePartiEMostraLeRicevuteDellaCasella() => Sta.Run(() =>
    {
        // The earlier XDG_CONFIG_HOME value is kept, so the finally block can restore it.
        string config = Path.Combine(_cartella, "config"), prima = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The inbox is placed under the made config folder, in the profile layout the receipts
        // reader walks.
        string inbox = Path.Combine(config, "Thunderbird", "Profiles", "prova.default", "Mail", "pec.example.it", "INBOX");
        Directory.CreateDirectory(Path.GetDirectoryName(inbox)!);
        // Fixture mailboxes are loaded from tests/data/mailbox; their subject is rewritten to the
        // new-case form, which has no number or year.
        string Casella(string nome) => File.ReadAllText(Path.Combine(StandIns.Radice, "tests", "data", "mailbox", nome))
            .Replace("DEPOSITO (ROSSI MARIO-BIANCHI SPA-1234-2024)", "DEPOSITO (ROSSI MARIO-BIANCHI SPA)");
        // At first the inbox holds only the mail from before the filing, so any receipt shown
        // later comes from the files appended after composing.
        File.WriteAllText(inbox, Casella("0-prima-del-deposito.mbox"));
        // The draft is stored under the name built from office and register, so the new-case form
        // opens already filled in.
        new Archivio(_cartella).Scrivi(NewCaseFilingForm.NomeBozza(Ufficio, "CC"), new FilingDraft
        {
            Tipo = "RicorsoDecretoIngiuntivo", Oggetto = "180001", Valore = "10.000,00",
            Parti = [["Parte", "PFI", "ROSSI", "MARIO", "RSSMRA80A01H224U"], ["ControParte", "PGI", "BIANCHI SPA", "", "01234567890"]],
            Atto = DepositoTests.Pdf(_pratiche, "ricorso.pdf"),
        });
        // The variable is set only after the draft is written and before the window opens; the
        // finally block restores it even if an assert fails.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            using MainForm f = Apri();
            // Durante stops as soon as a NewCaseFilingForm is open; that form stays open after the
            // office dialog, so the test goes on driving it directly.
            Finestre.Durante(() => Deposito(f).PerformClick(), () => Application.OpenForms.OfType<NewCaseFilingForm>().Any(), w => Pin(w) || Ufficio_(w, "newCaseOption"));
            NewCaseFilingForm iscrizione = Application.OpenForms.OfType<NewCaseFilingForm>().Single();
            // Avanti presses the "Avanti" button a given number of times.
            void Avanti(int passi) { for (int i = 0; i < passi; i++) Pulsante(iscrizione, "Avanti").PerformClick(); }
            // Three steps reach the page of schema fields.
            Avanti(3);
            // The field is the second control in the two-control row whose label starts with
            // "Importo del credito".
            Finestre.Tutti(Trova(iscrizione, "campi")).OfType<TableLayoutPanel>()
                .Single(r => r.Controls.Count == 2 && r.Controls[0].Text.StartsWith("Importo del credito")).Controls[1].Text = "1500,00";
            // Two more steps reach the final page.
            Avanti(2);
            Pulsante(iscrizione, "Prepara la busta").PerformClick();
            // Waits up to 60 s for the open button to become enabled; on failure, the envelope
            // status text is the message.
            Assert.True(Sta.Attendi(() => Pulsante(iscrizione, "Apri in Thunderbird").Enabled, 60000), Trova(iscrizione, "busta").Text);
            // Both draft parties are registered, sorted by name; the natural person is stored
            // under the surname column alone.
            Assert.Equal(["BIANCHI SPA", "ROSSI"], RubricaParti.Carica(new Archivio(_cartella)).Ordinate().Select(p => p.Denominazione));

            Pulsante(iscrizione, "Apri in Thunderbird").PerformClick();
            Assert.True(Sta.Attendi(() => Composto));
            Assert.Contains($"to='{PecUfficio}'", File.ReadAllText(Log));
            // The acceptance/delivery mailbox and the outcome mailbox are appended only after
            // composing.
            File.AppendAllText(inbox, Casella("1-accettazione-consegna.mbox") + Casella("2-esito-accettazione-deposito.mbox"));
            Pulsante(iscrizione, "Leggi le ricevute").PerformClick();
            // Together, the two appended mailboxes must produce exactly one receipt row.
            DataGridViewRow ricevuta = ((DataGridView)Trova(iscrizione, "ricevute")).Rows.Cast<DataGridViewRow>().Single();
            // Column 1 holds the outcome text, and column 2 starts with the receipt's ordinal.
            Assert.Equal("Accettata dalla cancelleria", ricevuta.Cells[1].Value);
            Assert.StartsWith("1: ", (string)ricevuta.Cells[2].Value);
            Assert.Equal("Passo completato.", Trova(iscrizione, "stato").Text);
            iscrizione.Close();
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", prima); }
    });
}
