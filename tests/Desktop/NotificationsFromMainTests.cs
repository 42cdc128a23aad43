/*
 * Runs the whole notification flow from the main window on an STA thread, starting from a saved
 * case linked to a practice folder. A notification opens from the case desk, and the counterpart's
 * PEC is typed in. The atto and relata are signed through PIN dialogs answered by ConPin, and the
 * notification is saved into the list. It is then reopened, its document is removed, and it is
 * deleted. Settings, static feature flags and the mail-client environment variables are
 * process-wide, so finally restores them and closes any NotificationForm still open.
 */
using System.Data;
using System.Reflection;
using Localization;
using PctCore.Dati;
using PctCore.Notifiche;
using PctDesktop;

namespace PctTests.Desktop;

/// <summary>A notification made from the case list of the main window, signed on the card, listed, reopened and deleted.</summary>
[Collection("stand-ins")]
public class NotificationsFromMainTests(StandIns s) : IDisposable
{
    /// <summary>
    /// The folder is not created here. The CreateDirectory call below creates the practice
    /// subfolder together with its parents.
    /// </summary>
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-notifiche-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// IOException is swallowed so that a file still held open cannot turn a passing test into a
    /// failure during cleanup.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_cartella, true); } catch (IOException) { } }

    private Func<Form, bool> ConPin => finestra =>
    {
        if (finestra is not KeyPinDialog) return false;
        Finestre.Tutti(finestra).OfType<TextBox>().Single().Text = s.Pin;
        finestra.DialogResult = DialogResult.OK;
        return true;
    };

    /// <summary>
    /// Single throws if no button, or more than one, carries that text, so button labels must be
    /// unique within the control.
    /// </summary>
    private static GlyphButton Bottone(Control c, string testo) => Finestre.Tutti(c).OfType<GlyphButton>().Single(b => b.Text == testo);

    /// <summary>
    /// Reads a private grid of the form by its field name.
    /// </summary>
    private static DataGridView Griglia(NotificationForm f, string nome) => (DataGridView)typeof(NotificationForm).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;

    [Fact]
    public void LaNotificaDalFascicoloSiFirmaSiElencaSiRiapreESiElimina()
    {
        var archivio = new Archivio(_cartella);
        var caso = new Fascicolo { Corte = "TRIBUNALE ORDINARIO - ROMA", CodiceUfficio = "0580910098", Registro = "CC", Numero = "1234", Anno = "2023",
            Parti = "BIANCHI LUCA contro VERDI COSTRUZIONI SPA", Proponente = "BIANCHI LUCA", Resistente = "VERDI COSTRUZIONI SPA" };
        archivio.SalvaFascicoli([caso]);
        string pratica = Directory.CreateDirectory(Path.Combine(_cartella, "pratiche", "Bianchi")).FullName;
        // The case is linked to the practice folder by its key. The atto is written there, and the
        // .eml is looked for there at the end.
        archivio.SalvaCartelleAbbinate(new() { [caso.Chiave] = pratica });
        var impostazioni = PctSettings.Load(archivio);
        impostazioni.ModelloUrl = s.Configurazione().ModelloUrl;
        impostazioni.ModelloUrlServizi = s.Configurazione().ModelloUrlServizi;
        impostazioni.Save(archivio);
        string atto = Path.Combine(pratica, "citazione.pdf");
        File.WriteAllBytes(atto, PdfTesto.Crea("Atto di citazione", [new("ATTO DI CITAZIONE", true, true, 0), new("Il sig. Mario Rossi cita il Comune di Valcolle.", false, false, 10)]));
        // Under test folders open into the shell stand-in's log, and Thunderbird's stand-in logs its compose calls.
        string log = Path.Combine(_cartella, "compose.log");
        StandIns.Shell(Path.Combine(_cartella, "aperti.log"));
        StandIns.Thunderbird(log);
        // Both static flags are switched on for this test only and reset in finally.
        AppFlags.Deposito = AppFlags.Notifiche = true;
        try
        {
            Sta.Run(() =>
            {
                using var f = new MainForm(_cartella);
                f.Show();
                var elenco = Finestre.Tutti(f).OfType<App.CalendarSync.NotificationListControl>().Single();
                DataGridView notifiche = Finestre.Tutti(elenco).OfType<DataGridView>().Single();
                var scrivania = Finestre.Tutti(f).OfType<CaseDeskControl>().Single();
                // The case grid is picked as the first grid with DataRowView-bound rows, which
                // tells it apart from the desk's other grids.
                DataGridView fascicoli = Finestre.Tutti(scrivania).OfType<DataGridView>().First(g => g.Rows.Cast<DataGridViewRow>().Any(r => r.DataBoundItem is DataRowView));
                fascicoli.CurrentCell = fascicoli.Rows[0].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
                // Returns null when no notification form is open. SingleOrDefault throws if two
                // are open.
                NotificationForm Aperta() => Application.OpenForms.OfType<NotificationForm>().SingleOrDefault()!;
                // Clicking the desk button opens the form after a PIN prompt, which ConPin
                // answers.
                Finestre.Durante(Bottone(scrivania, Texts.KH()).PerformClick, () => Aperta() != null, ConPin);

                NotificationForm n = Aperta();
                // AggiungiFile takes an array of paths, so the array is wrapped as its single
                // argument.
                typeof(NotificationForm).GetMethod("AggiungiFile", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(n, [new[] { atto }]);
                DataGridView parti = Griglia(n, "gridParti");
                // The counterpart comes from the case; its PEC is typed in the row.
                Bottone(n, Texts.fl()).PerformClick();
                parti.CurrentCell = parti.Rows[0].Cells[Texts.Cz()];
                // The value goes through the editing control, so the grid's end-of-edit handling
                // runs as if the PEC had been typed.
                parti.BeginEdit(true);
                parti.EditingControl!.Text = "verdi@pec.example.it";
                parti.EndEdit();
                parti.Rows[0].Cells[Texts.cA()].Value = Texts.gK();
                // Waits until the row's Texts.d() cell reads Texts.Gz().
                Finestre.Durante(Bottone(n, Texts.fN()).PerformClick, () => (string)parti.Rows[0].Cells[Texts.d()].Value == Texts.Gz());
                // Atto and relata are signed PAdES through the main window's card session.
                Finestre.Durante(Bottone(n, Texts.fn()).PerformClick, () => (string)parti.Rows[0].Cells[Texts.d()].Value == Texts.PM(), ConPin);
                // After this click the wait needs both conditions: the form closed and exactly one
                // row in the list.
                Bottone(n, Texts.G()).PerformClick();
                Assert.True(Sta.Attendi(() => Aperta() == null && notifiche.Rows.Count == 1));
                // The signed copy must sit next to the atto, under the name FirmaPades.NomeFirmato
                // gives.
                Assert.True(FirmaPades.Firmato(File.ReadAllBytes(FirmaPades.NomeFirmato(atto))));
                // The address book is loaded afresh from the archive, which proves the counterpart
                // was persisted.
                Assert.NotNull(RubricaParti.Carica(archivio).Trova("VERDI COSTRUZIONI SPA", "", "", ""));

                // The notification is reopened from the list's action panel, and the recipient's
                // saved status must still read Texts.PM().
                Finestre.Durante(Bottone(elenco.ActionPanel, Texts.KB()).PerformClick, () => Aperta() != null);
                n = Aperta();
                Assert.Equal(Texts.PM(), Griglia(n, "gridParti").Rows[0].Cells[Texts.d()].Value);
                Griglia(n, "gridDocumenti").CurrentCell = Griglia(n, "gridDocumenti").Rows[0].Cells[0];
                Bottone(n, Texts.fA()).PerformClick();
                Bottone(n, Texts.fm()).PerformClick();
                Bottone(n, Texts.G()).PerformClick();
                // After the Texts.fA(), Texts.fm() and Texts.G() clicks on the selected document,
                // the form must close and the list must be empty.
                Assert.True(Sta.Attendi(() => Aperta() == null && notifiche.Rows.Count == 0));
            });
        }
        finally
        {
            // Closing also goes through Sta.Run, on the STA thread the forms belong to.
            foreach (Form aperta in Application.OpenForms.OfType<NotificationForm>().ToList()) Sta.Run(aperta.Close);
            AppFlags.Deposito = AppFlags.Notifiche = false;
            Environment.SetEnvironmentVariable("PCT_THUNDERBIRD", null);
            Environment.SetEnvironmentVariable("PCT_THUNDERBIRD_LOG", null);
        }
        // The archive holds no notification, yet the one .eml written to the practice folder
        // remains, and exactly one compose call was logged.
        Assert.Empty(archivio.Notifiche());
        Assert.Single(Directory.GetFiles(pratica, "*.eml", SearchOption.AllDirectories));
        Assert.StartsWith("-compose to='verdi@pec.example.it'", Assert.Single(File.ReadAllLines(log)));
    }
}
