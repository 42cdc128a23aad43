/*
 * Runs the consultation workflows end to end from MainForm: choosing offices, refreshing all
 * cases, refreshing one case, the startup search across offices, aligning the lawyer profile
 * before a notification, matching a practice folder and downloading a case's documents. Apri
 * writes settings that point at the server addresses from the StandIns fixture, optionally saves a
 * case, opens the main form and selects that case. Each test then clicks a button through
 * Finestre.Durante, answers the dialogs that open with ConPin or its own handler, and waits on the
 * status text or a file before checking what the archive holds. Each instance has its own
 * temporary folder, deleted on Dispose.
 */
using System.Text.Json.Nodes;
using Localization;
using PctCore.Dati;
using PctDesktop;

namespace PctTests.Desktop;

/// <summary>The consultation jobs walked from the main window, behind the licence gate, with the card and the gateway stand-in.</summary>
[Collection("stand-ins")]
public class ConsultazioneFromMainTests : IDisposable
{
    private readonly StandIns s;
    /// <summary>
    /// The archive, the practice root and the log of opened paths all sit under one temporary
    /// folder, so Dispose removes them together.
    /// </summary>
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-main-" + Guid.NewGuid().ToString("N"));
    private string Archivio_ => Path.Combine(_cartella, "archivio");
    private string Pratiche => Path.Combine(_cartella, "pratiche");
    private string Aperti => Path.Combine(_cartella, "aperti.log");
    /// <summary>
    /// Office codes used as they stand; Milano is the office that the interrupted search recorded
    /// as already done.
    /// </summary>
    private const string Roma = "0580910098", AppelloRoma = "0580910001", Milano = "0151460098";

    public ConsultazioneFromMainTests(StandIns s)
    {
        this.s = s;
        // The shell is given the log file before any test runs; tests later read that file to see
        // which paths were opened.
        StandIns.Shell(Aperti);
        Directory.CreateDirectory(Pratiche);
    }

    /// <summary>
    /// An IOException on delete is swallowed, so a file that is still held open does not fail the
    /// test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_cartella, true); } catch (IOException) { } }

    /// <summary>Il fascicolo CC 1234/2023 di Roma come lo ha il gateway, con due depositi.</summary>
    private static Fascicolo Caso() => new()
    {
        Corte = "Tribunale ordinario - Roma", CodiceUfficio = Roma, Registro = "CC", Numero = "1234", Anno = "2023",
        IdFascicolo = "10001234", IdRepFascicolo = "RP2023001234", Parti = "BIANCHI LUCA contro VERDI COSTRUZIONI SPA",
        Eventi = [new Evento { Data = "01/02/2023", Descrizione = "ISCRIZIONE A RUOLO GENERALE", IdDocumento = "11001" },
                  new Evento { Data = "01/03/2023", Descrizione = "DEPOSITO COMPARSA DI COSTITUZIONE E RISPOSTA", IdDocumento = "11010" }],
    };

    /// <summary>
    /// Settings are loaded, given the server URLs, the offices and the practice root, and saved
    /// before MainForm exists, so the form starts with them. When a case is given it is saved to
    /// the archive, and the list must fill after Show before the case can be selected by key. Caso
    /// builds a new case on every call, so its key and its deposit ids (11001 among them) are the
    /// same in every test.
    /// </summary>
    private MainForm Apri(string[] uffici, Fascicolo? caso = null, bool cercaItalia = false)
    {
        var archivio = new Archivio(Archivio_);
        var impostazioni = PctSettings.Load(archivio);
        var cfg = s.Configurazione();
        impostazioni.ModelloUrl = cfg.ModelloUrl;
        impostazioni.ModelloUrlServizi = cfg.ModelloUrlServizi;
        impostazioni.Uffici = [.. uffici];
        impostazioni.CartellaPratiche = Pratiche;
        impostazioni.Save(archivio);
        if (caso != null) archivio.SalvaFascicoli([caso]);
        var f = new MainForm(Archivio_) { CercaItaliaAllAvvio = cercaItalia };
        f.Show();
        Application.DoEvents();
        if (caso == null) return f;
        Sta.Attendi(() => Elenco(f).Fascicoli.Any());
        Elenco(f).SelectCaseByKey(caso.Chiave);
        return f;
    }

    /// <summary>
    /// Finds the single SummaryForm inside the main form and its button with exactly that text;
    /// Single throws if no button or several buttons match.
    /// </summary>
    private static GlyphButton Bottone(MainForm f, string testo) =>
        Finestre.Tutti(Finestre.Tutti(f).OfType<SummaryForm>().Single()).OfType<GlyphButton>().Single(b => b.Text == testo);
    private static CaseDeskControl Elenco(MainForm f) => Finestre.Tutti(f).OfType<CaseDeskControl>().Single();
    /// <summary>The case list's own action button with that text.</summary>
    private static GlyphButton Azione(MainForm f, string testo) => Finestre.Tutti(Elenco(f)).OfType<GlyphButton>().Single(b => b.Text == testo);
    /// <summary>
    /// The first status strip item holds the text that every wait below watches.
    /// </summary>
    private static string Stato(MainForm f) => Finestre.Tutti(f).OfType<StatusStrip>().Single().Items[0].Text;
    /// <summary>
    /// Every wait pairs Libero with a status check, so a job counts as finished only when this
    /// button is hidden and the status text has moved on.
    /// </summary>
    private static bool Libero(MainForm f) => !Bottone(f, Texts.iA()).Visible;

    /// <summary>Types the card's PIN, says yes to a question and closes every other window.</summary>
    private Func<Form, bool> ConPin => finestra =>
    {
        // Handler for Finestre.Durante: the PIN dialog is filled from the fixture and accepted;
        // any other window with a Yes button gets Yes clicked; a window with neither returns
        // false.
        if (finestra is KeyPinDialog)
        {
            Finestre.Tutti(finestra).OfType<TextBox>().Single().Text = s.Pin;
            finestra.DialogResult = DialogResult.OK;
            return true;
        }
        // A Yes button is recognised by its DialogResult or by its literal text, whichever it
        // carries.
        if (Finestre.Tutti(finestra).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.Yes || b.Text == "Yes") is not { } si) return false;
        si.PerformClick();
        return true;
    };

    [Fact]
    public void GliUfficiSceltiRestanoNelleImpostazioniEIlCatalogoSiRilegge() => Sta.Run(() =>
    {
        // Starting with no offices, the office button opens the SelectionForm: the filter text
        // narrows the list, the two codes are checked and the confirm button closes the window;
        // the wait ends when the status starts with Texts.Qe().
        using (MainForm f = Apri([]))
            Finestre.Durante(() => Bottone(f, Texts.Ix()).PerformClick(), () => Stato(f).StartsWith(Texts.Qe()), finestra =>
            {
                // Any window other than the selection form goes to ConPin.
                if (finestra is not SelectionForm scelta) return ConPin(finestra);
                Finestre.Tutti(scelta).OfType<TextBox>().First().Text = "roma";
                var uffici = Finestre.Tutti(scelta).OfType<CheckedListBox>().First();
                for (int i = 0; i < uffici.Items.Count; i++)
                    if (uffici.Items[i].ToString()!.Contains(Roma) || uffici.Items[i].ToString()!.Contains(AppelloRoma)) uffici.SetItemChecked(i, true);
                Finestre.Tutti(scelta).OfType<GlyphButton>().Single(b => b.Text == Texts.CN()).PerformClick();
                return true;
            }, 60000);
        // The saved offices are compared after sorting, so only the set is asserted, not the order
        // of checking.
        Assert.Equal([AppelloRoma, Roma], PctSettings.Load(new Archivio(Archivio_)).Uffici.OrderBy(c => c));
        // Il catalogo scaricato resta nell'archivio: la finestra seguente sceglie gli uffici senza chiavetta.
        using MainForm g = Apri([Roma]);
        // The condition never holds, so the call runs to its 3000 limit and returns the window
        // types it saw; seeing only SelectionForm means no PIN dialog was needed the second time.
        var viste = Finestre.Durante(() => Bottone(g, Texts.Ix()).PerformClick(), () => false, null, 3000);
        Assert.Equal([typeof(SelectionForm)], viste);
    });

    [Fact]
    public void UnEventoNuovoTraDueAggiornamentiSiVedeTraLeNovita() => Sta.Run(() =>
    {
        // The server's case data is read first so that the finally block can restore it for the
        // other tests in the collection.
        string dati = Path.Combine(s.Dati, "fascicoli.json");
        string originale = File.ReadAllText(dati);
        using MainForm f = Apri([Roma]);
        try
        {
            // The first refresh sets the baseline against the unchanged data.
            Finestre.Durante(() => Bottone(f, Texts.Iw()).PerformClick(), () => Libero(f) && Stato(f).StartsWith(Texts.UpdateSummaryPrefix()), ConPin, 60000);
            var json = JsonNode.Parse(originale)!;
            // One event is appended to case 1234 in the server data between the two refreshes.
            json["fascicoli"]!.AsArray().First(c => (int)c!["numero"]! == 1234)!["eventi"]!.AsArray()
                .Add(new JsonObject { ["data"] = "oggi", ["desc"] = "DEPOSITO NOTA SPESE", ["tipo"] = "ATTO", ["dataRegistrazione"] = "oggi 09:00" });
            File.WriteAllText(dati, json.ToJsonString());
            // The second refresh must report exactly one new item, shown as "1" followed by the
            // news suffix.
            Finestre.Durante(() => Bottone(f, Texts.Iw()).PerformClick(), () => Libero(f) && Stato(f).EndsWith("1" + Texts.SummaryNewsSuffix()), ConPin, 60000);
        }
        finally { File.WriteAllText(dati, originale); }
        Assert.EndsWith("1" + Texts.SummaryNewsSuffix(), Stato(f));
        // The new event is also written to the only file in the archive's novita folder.
        Assert.Contains("DEPOSITO NOTA SPESE", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(Archivio_, "novita")))));
    });

    [Fact]
    public void AggiornaIlFascicoloSceltoNeLeggeProfiloEStorico() => Sta.Run(() =>
    {
        using MainForm f = Apri([Roma], Caso());
        // Refreshing the selected case reads its profile and history: the profile flag is then
        // cleared, an event that only the server had appears in the saved case, and the multiline
        // detail box shows Texts.kG().
        Finestre.Durante(() => Bottone(f, Texts.IX()).PerformClick(), () => Libero(f) && Stato(f).Contains(Texts.rX()), ConPin, 60000);
        Fascicolo letto = new Archivio(Archivio_).Fascicoli().Single();
        Assert.False(letto.ProfiloDaLeggere);
        Assert.Contains(letto.Eventi, e => e.Descrizione == "RINVIO UDIENZA");
        Assert.Contains(Texts.kG(), Finestre.Tutti(Elenco(f)).OfType<TextBox>().Single(t => t.Multiline).Text);
    });

    [Fact]
    public void LaRicercaInItaliaAllAvvioRiprendeDaDoveEraEVaNelRiepilogoDegliUffici() => Sta.Run(() =>
    {
        // Una ricerca interrotta aveva già fatto Milano.
        new Archivio(Archivio_).Scrivi(Texts.il(), new Dictionary<string, object> { ["Fatti"] = new[] { Milano } });
        using MainForm f = Apri([Roma], cercaItalia: true);
        // No click: with CercaItaliaAllAvvio set, the search starts together with the form, so the
        // action is empty and the wait only watches the status.
        Finestre.Durante(() => { }, () => Libero(f) && Stato(f).StartsWith(Texts.rz()), ConPin, 60000);
        // The search state still lists Milano as done from the earlier run, holds no result for it
        // and holds a result for Roma, so the search went on from where it stopped.
        var stato = JsonNode.Parse(File.ReadAllText(Path.Combine(Archivio_, Texts.il())))!;
        Assert.Contains(Milano, stato["Fatti"]!.AsArray().Select(c => (string)c!));
        Assert.Null(stato["Trovati"]![Milano]);
        Assert.NotNull(stato["Trovati"]![Roma]);
        // The result summary is looked for among the labels under CalendarSyncPanel.
        Assert.Contains(Finestre.Tutti(f).OfType<App.CalendarSync.CalendarSyncPanel>().Single().Controls.Cast<Control>().SelectMany(Finestre.Tutti).OfType<Label>(),
            l => l.Text.Contains(Texts.Lj() + Texts.iP()));
    });

    [Fact]
    public void PrimaDellaNotificaIlProfiloDellAvvocatoSiAllineaAlReginde() => Sta.Run(() =>
    {
        // AppFlags.Notifiche is static, so the finally block turns it off again for the other
        // tests.
        AppFlags.Notifiche = true;
        try
        {
            using MainForm f = Apri([Roma], Caso());
            // The action runs until a NotificationForm is open; the form is then closed, because
            // the assertions need only the settings that were saved before it opened.
            Finestre.Durante(() => Azione(f, Texts.KH()).PerformClick(), () => Application.OpenForms.OfType<NotificationForm>().Any(), ConPin, 60000);
            Application.OpenForms.OfType<NotificationForm>().Single().Close();
        }
        finally { AppFlags.Notifiche = false; }
        // Settings loaded again show that the PEC, postal code and verified notifier were saved
        // from the server.
        PctSettings impostazioni = PctSettings.Load(new Archivio(Archivio_));
        Assert.Equal("mario.rossi@pec.avvocatiroma.test", impostazioni.AvvocatoPec);
        Assert.Equal("00192", impostazioni.StudioCap);
        Assert.NotEmpty(impostazioni.NotificanteVerificato);
    });

    [Fact]
    public void LaCartellaDelFascicoloSiAbbinaTraLePraticheESiApre() => Sta.Run(() =>
    {
        // A folder named with words from both parties, so the matcher can propose it.
        string cartella = Path.Combine(Pratiche, "Bianchi contro Verdi Costruzioni");
        Directory.CreateDirectory(cartella);
        using MainForm f = Apri([Roma], Caso());
        // The folder choice is the only window expected and is confirmed with its OK button; the
        // wait ends when the shell log exists, which means the folder was opened.
        var viste = Finestre.Durante(() => Azione(f, Texts.IY()).PerformClick(), () => File.Exists(Aperti), finestra =>
        {
            // La scelta fra le cartelle delle pratiche propone quella del fascicolo: la si conferma.
            if (Finestre.Tutti(finestra).OfType<GlyphButton>().FirstOrDefault(b => b.DialogResult == DialogResult.OK) is not { } conferma) return false;
            conferma.PerformClick();
            return true;
        });
        Assert.Single(viste);
        // The pairing is saved under the case key, and the log holds exactly that folder path.
        Assert.Equal(cartella, new Archivio(Archivio_).CartelleAbbinate()[Caso().Chiave]);
        Assert.Equal([cartella], File.ReadAllLines(Aperti));
    });

    [Fact]
    public void ScaricaTuttoMetteIDocumentiNellaCartellaEIlSecondoGiroSaltaQuelliGiaScaricati() => Sta.Run(() =>
    {
        // Pairing the case with a folder beforehand sends the downloads there.
        string cartella = Path.Combine(Pratiche, "Bianchi");
        Directory.CreateDirectory(cartella);
        new Archivio(Archivio_).SalvaCartelleAbbinate(new() { [Caso().Chiave] = cartella });
        using MainForm f = Apri([Roma], Caso());
        // Il deposito di un evento apre la finestra dei suoi documenti.
        var eventi = Finestre.Tutti(Elenco(f)).OfType<DataGridView>().Single(g => g.DataSource is null);
        // The events grid is the one without a DataSource; rows carry their Evento in Tag, and the
        // row for deposit 11001 is made current and selected before the action.
        DataGridViewRow riga = eventi.Rows.Cast<DataGridViewRow>().Single(r => ((Evento)r.Tag!).IdDocumento == "11001");
        eventi.CurrentCell = riga.Cells[1];
        riga.Selected = true;
        int file = 0;
        // The documents window is only inspected: its rows are counted and the handler returns
        // false; other windows go to ConPin.
        Finestre.Durante(() => Azione(f, Texts.KJ()).PerformClick(), () => file > 0 && Libero(f), finestra =>
        {
            if (finestra is not DocumentsForm documenti) return ConPin(finestra);
            file = Finestre.Tutti(documenti).OfType<DataGridView>().Single().Rows.Count;
            return false;
        }, 60000);
        // Deposit 11001 lists three files.
        Assert.Equal(3, file);
        // Runs the download-all action and waits for a new status that starts with the case's
        // short court name, then returns that status.
        string Scarica()
        {
            string prima = Stato(f);
            Finestre.Durante(() => Azione(f, Texts.Kg()).PerformClick(), () => Libero(f) && Stato(f) != prima && Stato(f).StartsWith(Caso().CorteBreve), ConPin, 60000);
            return Stato(f);
        }
        // The first run downloads four files with no failures, and four files are then on disk
        // under the folder, subfolders included.
        Assert.EndsWith("4" + Texts.DownloadedFilesSuffix() + Texts.NoFailures(), Scarica());
        Assert.Equal(4, Directory.GetFiles(cartella, "*", SearchOption.AllDirectories).Length);
        // The second run reports no new files and the count stays at four, so files already
        // downloaded are skipped.
        Assert.EndsWith(Texts.NoNewFilesSuffix(), Scarica());
        Assert.Equal(4, Directory.GetFiles(cartella, "*", SearchOption.AllDirectories).Length);
    });
}
