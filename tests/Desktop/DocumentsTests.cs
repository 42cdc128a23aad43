/*
 * Exercises DocumentsForm on deposit 11001 of the gateway case, served by the StandIns fixture:
 * saving and hashing the main file, downloading every file when one is refused, and saving from
 * the viewer. ConDeposito opens a session, loads the office catalogue, fetches the deposit through
 * Consultazione and builds the form with a folder function that always returns Destinazione. Each
 * test sets a grid checkbox or a radio option, presses a button and waits for the grid's status
 * cells to change.
 */
using System.Security.Cryptography;
using PctCore;
using PctCore.Dati;
using PctDesktop;

namespace PctTests.Desktop;

/// <summary>La finestra dei documenti di un deposito, sul deposito 11001 del fascicolo CC 1234/2023 del gateway sostitutivo.</summary>
[Collection("stand-ins")]
public class DocumentsTests : IDisposable
{
    private readonly StandIns s;
    /// <summary>
    /// All paths hang off one temporary folder, so Dispose removes the archive, the downloads and
    /// the log together.
    /// </summary>
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-test-" + Guid.NewGuid().ToString("N"));
    private string Archivio_ => Path.Combine(_cartella, "archivio");
    private string Destinazione => Path.Combine(_cartella, "deposito");
    private string Aperti => Path.Combine(_cartella, "aperti.log");

    public DocumentsTests(StandIns s)
    {
        this.s = s;
        // The log records the paths the shell opened; the first test expects the destination
        // folder there.
        StandIns.Shell(Aperti);
    }

    public void Dispose() { if (Directory.Exists(_cartella)) Directory.Delete(_cartella, true); }

    private async Task ConDeposito(Action<DocumentsForm, DataGridView> prova)
    {
        using SessionePct sessione = s.Sessione();
        // The catalogue is parsed from the XML that the client fetches and passed to Consultazione
        // together with a fresh archive.
        var catalogo = CatalogoUffici.DaXml(await sessione.Cliente.CatalogoUfficiXmlAsync());
        var consultazione = new Consultazione(sessione, new Archivio(Archivio_), catalogo);
        var fascicolo = new Fascicolo { CodiceUfficio = "0580910098", Registro = "CC", Numero = "1234", Anno = "2023" };
        var evento = new Evento { Data = "01/02/2023", Descrizione = "ISCRIZIONE A RUOLO GENERALE", IdDocumento = "11001" };
        DepositoMinistero deposito = await consultazione.DepositoAsync(fascicolo, "11001", CancellationToken.None);
        // Il thread del test non resta bloccato mentre la finestra lavora.
        await Task.Run(() => Sta.Run(() =>
        {
            // The folder function ignores its argument, so every save and download goes to
            // Destinazione.
            using var finestra = new DocumentsForm(consultazione, fascicolo, evento, deposito, _ => Destinazione);
            finestra.Show();
            prova(finestra, Griglie(finestra).Single());
            finestra.Close();
        }));
    }

    private static IEnumerable<T> Sotto<T>(Control c) where T : Control =>
        c.Controls.Cast<Control>().SelectMany(f => f is T t ? [t] : Sotto<T>(f));
    private static IEnumerable<DataGridView> Griglie(Control c) => Sotto<DataGridView>(c);
    /// <summary>
    /// Joins all label texts and serves as the failure message when a wait does not succeed.
    /// </summary>
    private static string Stato(Control c) => string.Join(" | ", Sotto<Label>(c).Select(l => l.Text));
    private static void Premi(Control c, string testo) => Sotto<GlyphButton>(c).Single(b => b.Text == testo).PerformClick();
    private static void Scegli(Control c, string testo) => Sotto<RadioButton>(c).Single(b => b.Text == testo).Checked = true;

    [Fact]
    public async Task IlFileScaricatoHaLImprontaDelMinistero()
    {
        await ConDeposito((finestra, griglia) =>
        {
            DataGridViewRow principale = griglia.Rows[0];
            // Marks the first row for request before saving.
            principale.Cells["Richiedi"].Value = true;
            Premi(finestra, "Salva nel cursore");
            // The Scaricato cell reads "scaricato" once the file is saved, and its tooltip then
            // holds the file path.
            Assert.True(Sta.Attendi(() => (principale.Cells["Scaricato"].Value as string) == "scaricato"), Stato(finestra));
            string file = principale.Cells["Scaricato"].ToolTipText;
            // Switching to the hash option and saving again fills the Hash cell, which starts as
            // "—".
            Scegli(finestra, "Per hash");
            Premi(finestra, "Salva nel cursore");
            Assert.True(Sta.Attendi(() => (principale.Cells["Hash"].Value as string) != "—"), Stato(finestra));
            using var md5 = MD5.Create();
            // The grid's hash must equal the MD5 of the saved bytes, written as hex without dashes
            // and compared ignoring case.
            Assert.Equal(BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", ""), (string)principale.Cells["Hash"].Value, ignoreCase: true);
            Assert.Equal(Destinazione, Path.GetDirectoryName(file));
        });
        // After the form has closed, the shell log must contain the destination folder.
        Assert.Contains(Destinazione, File.ReadAllLines(Aperti));
    }

    [Fact]
    public async Task TuttiScaricaOgniFileEIlRifiutatoRestaNonDisponibile()
    {
        // Il ministero non ha più la procura (11003): il suo download è rifiutato.
        string procura = Path.Combine(s.Dati, "documenti", "procura.pdf");
        // The file's bytes are kept so the finally block can restore it; deleting it makes the
        // server refuse that one download.
        byte[] dati = File.ReadAllBytes(procura);
        await ConDeposito((finestra, griglia) =>
        {
            File.Delete(procura);
            try
            {
                Scegli(finestra, "Tutti");
                Premi(finestra, "Scarica");
                // Waits until no row shows "—" any more.
                Assert.True(Sta.Attendi(() => griglia.Rows.Cast<DataGridViewRow>().All(r => (r.Cells["Scaricato"].Value as string) != "—")));
            }
            finally { File.WriteAllBytes(procura, dati); }
            // The two remaining files download and the third shows "non disponibile", so only two
            // files reach the folder.
            Assert.Equal(["scaricato", "scaricato", "non disponibile"], griglia.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Scaricato"].Value));
        });
        Assert.Equal(2, Directory.GetFiles(Destinazione).Length);
    }

    [Fact]
    public async Task IlDocumentoSiVedeESiSalvaDalVisualizzatore()
    {
        string? testo = null;
        await ConDeposito((finestra, griglia) =>
        {
            // Il visualizzatore è modale: lo si legge, si salva e lo si chiude dal suo stesso ciclo di messaggi.
            var orologio = new System.Windows.Forms.Timer { Interval = 100 };
            // The timer checks every 100 ms for the viewer and stops once it is found, so the
            // handler reads, saves and closes the viewer only once.
            orologio.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<DocumentViewerDialog>().FirstOrDefault() is not { } visore) return;
                orologio.Stop();
                testo = Sotto<TextBox>(visore).Single().Text;
                Premi(visore, "Salva nella cartella");
                visore.Close();
            };
            orologio.Start();
            griglia.Rows[0].Selected = true;
            Premi(finestra, "Documentazione");
            // Row 0's status changes to "salvato" after the viewer has saved the file.
            Assert.True(Sta.Attendi(() => (griglia.Rows[0].Cells["Scaricato"].Value as string) == "salvato"), Stato(finestra));
        });
        Assert.Contains("Atto di citazione", testo);
        string salvato = Assert.Single(Directory.GetFiles(Destinazione));
        // The single saved file is also the only path recorded in the archive's download map.
        Assert.Equal(salvato, new Archivio(Archivio_).Scaricati().Values.SelectMany(d => d.Values).Single());
    }
}
