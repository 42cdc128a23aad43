using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using App.CalendarSync;
using Localization;
using PctCore;
using PctCore.Dati;
using PctCore.Notifiche;
using PctDesktop;
using PctTests.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace PctTests.Desktop;

[Collection("stand-ins")]
public class NotificationTests(StandIns s) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the GUID keeps repeated or overlapping runs
    /// apart. Dispose then removes the folder with everything the form wrote into it.
    /// </summary>
    private readonly string cartella = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pct-notifica-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(cartella, true);

    /// <summary>
    /// The null-forgiving operators mean a misspelt field name fails as a NullReferenceException
    /// rather than as an assertion.
    /// </summary>
    private static T Campo<T>(object o, string nome) => (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// GetMethod throws if the name is overloaded. The arguments must also fit the found method's
    /// parameters exactly.
    /// </summary>
    private static object? Esegui(object o, string metodo, params object[] argomenti) =>
        o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, argomenti);

    /// <summary>Il form come lo apre MainForm.DispatchNotice: la firma passa per la chiavetta, un PIN per ogni lotto.</summary>
    private NotificationForm Form(Notifica n, Fascicolo f, SessionePct sessione, RubricaParti rubrica, List<Notifica> salvate) =>
        new(n, f, new PctSettings(), () => { }, sessione.CodiceFiscale, _ => Task.FromResult<SoggettoReginde>(null!), _ => cartella, salvate.Add,
            firma: docs => Task.FromResult<IReadOnlyList<byte[]>?>(docs.Select(d => sessione.FirmaCades(d, () => s.Pin)).ToList()),
            firmaPades: docs => Task.FromResult<IReadOnlyList<byte[]>?>(docs.Select(d => sessione.FirmaPades(d, () => s.Pin)).ToList()),
            anagrafica: rubrica);

    [Fact]
    public void LaNotificaADueDestinatariPreparaUnEmlPerCiascunoEApreThunderbird()
    {
        var (n, f, primo) = NotificheTests.Esempio();
        string atto = Path.Combine(cartella, "citazione.pdf");
        // The atto is a real text PDF, so the form's checks and the PAdES signing have content to
        // work on.
        File.WriteAllBytes(atto, PdfTesto.Crea("Atto di citazione", [new("ATTO DI CITAZIONE", true, true, 0), new("Il sig. Mario Rossi cita il Comune di Valcolle.", false, false, 10)]));
        n.Documenti[0].Percorso = atto;
        n.Cartella = cartella;
        // The first recipient takes the list value that secondo() sets, so both recipients share
        // one Elenco.
        primo.Elenco = secondo().Elenco;
        // Each call to secondo() returns a new object. That is why the address-book check below
        // matches by name, not by reference.
        n.Destinatari.Add(secondo());
        // Under test folders open into the shell stand-in's log, and Thunderbird's stand-in logs its compose calls.
        string log = Path.Combine(cartella, "compose.log");
        StandIns.Shell(Path.Combine(cartella, "aperti.log"));
        StandIns.Thunderbird(log);
        var rubrica = new RubricaParti();
        var salvate = new List<Notifica>();
        // The session outlives the whole STA run, because every signing call made through Form's
        // delegates uses it.
        using var sessione = s.Sessione();
        try
        {
            // WinForms controls must be created and used on an STA thread, so the whole
            // interaction runs inside this call.
            Sta.Run(() =>
            {
                using var form = Form(n, f, sessione, rubrica, salvate);
                form.Show();
                var documenti = Campo<DataGridView>(form, "gridDocumenti");
                // Right after the form opens, the first document row shows Texts.ef() in its
                // Texts.dR() column.
                Assert.Equal(Texts.ef(), documenti.Rows[0].Cells[Texts.dR()].Value);
                // The selected document opens in the desktop's viewer.
                documenti.CurrentCell = documenti.Rows[0].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
                Task? apri = null;
                // The task is captured in the closure because it exists only once the call has
                // run. The wait ends when that task completes.
                Finestre.Durante(() => apri = (Task)Esegui(form, "ApriDocumentoSelezionato")!, () => apri!.IsCompleted);
                Assert.True(Sta.Attendi(() => File.Exists(Path.Combine(cartella, "aperti.log"))));
                Assert.Equal(atto, File.ReadAllLines(Path.Combine(cartella, "aperti.log"))[0]);
                // GeneraRelate runs before InviaNotifica, and the messages checked below carry
                // each recipient's relata.
                Attendi((Task)Esegui(form, "GeneraRelate")!);
                // InviaNotifica is called with true here. The compose log must then hold one line
                // per recipient.
                Attendi((Task)Esegui(form, "InviaNotifica", true)!);
                form.Close();
            });
        }
        finally
        {
            // These variables are process-wide, so they are cleared in finally. A failing run then
            // does not leave them set for later tests.
            Environment.SetEnvironmentVariable("PCT_THUNDERBIRD", null);
            Environment.SetEnvironmentVariable("PCT_THUNDERBIRD_LOG", null);
        }

        // Every recipient must end in status Texts.PM().
        Assert.All(n.Destinatari, d => Assert.Equal(Texts.PM(), d.Stato));
        foreach (var d in n.Destinatari)
        {
            // MessaggioFile is the .eml written for that recipient, and parti[0] is its text body.
            var (intestazioni, parti) = Messaggio(d.MessaggioFile);
            Assert.Contains("\r\nTo: " + d.Pec + "\r\n", intestazioni);
            Assert.Contains("From: " + n.PecAvvocato + "\r\n", intestazioni);
            // Attachment names are RFC 2047 encoded-words. The assertion below takes the base64
            // between =?utf-8?B? and ?=, decodes it as UTF-8, and expects the signed atto's name
            // first, then the signed relata's.
            string relataFirmata = FirmaPades.NomeFirmato(d.RelataFile);
            // Gli allegati: l'atto e la relata del destinatario, entrambi firmati PAdES sulla chiavetta.
            Assert.Equal([Path.GetFileName(FirmaPades.NomeFirmato(atto)), Path.GetFileName(relataFirmata)],
                parti.Skip(1).Select(p => Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(p.NomeFile!, @"=\?utf-8\?B\?(.*)\?=").Groups[1].Value))));
            // parti[2] is the second attachment, the relata. Its bytes must match the signed file
            // on disk, and its PAdES hash must verify.
            Assert.Equal(File.ReadAllBytes(relataFirmata), parti[2].Dati);
            Assert.True(FirmaPades.ImprontaCorretta(parti[2].Dati));
        }
        string[] bozze = File.ReadAllLines(log);
        // Exactly two compose lines, one per recipient.
        Assert.Equal(2, bozze.Length);
        // The two compose calls run side by side, so their lines may come in either order.
        Assert.All(n.Destinatari, d => Assert.Single(bozze, b => b.StartsWith($"-compose to='{d.Pec}',from='{n.PecAvvocato}'")));
        // The new counterpart must now be in the address book, found by name.
        Assert.NotNull(rubrica.Trova(secondo().Nome, "", "", ""));
        // The save callback must have run, and its last call must have passed this very Notifica
        // object.
        Assert.Same(n, salvate.Last());

        // This is a local function rather than a field, so every call builds a fresh recipient.
        static DestinatarioNotifica secondo() => new() { Nome = "Azienda Sanitaria Locale Valcolle Nord", Pec = "asl.valcollenord@pec.example.it", Elenco = Texts.gK() };
    }

    /// <summary>The headers and the MIME parts (the text, then the attachments) of a written .eml.</summary>
    private static (string, List<ParteMime>) Messaggio(string file)
    {
        // The file is read as UTF-8, and the body is re-encoded with the same encoding before
        // splitting.
        string eml = File.ReadAllText(file, Encoding.UTF8);
        // The header block ends at the first blank line (CRLF CRLF), and the body starts four
        // characters after it.
        string intestazioni = eml.Substring(0, eml.IndexOf("\r\n\r\n", StringComparison.Ordinal));
        // The top-level Content-Type, with its boundary parameter, is what Mime.Parti needs to
        // split the body into parts.
        string tipo = Regex.Match(intestazioni, "Content-Type: (.*)").Groups[1].Value;
        return (intestazioni, Mime.Parti(Encoding.UTF8.GetBytes(eml.Substring(intestazioni.Length + 4)), tipo));
    }

    /// <summary>
    /// Waits for a task started on the STA thread. GetResult then rethrows its exception, so a
    /// failed send fails the test.
    /// </summary>
    private static void Attendi(Task azione)
    {
        Assert.True(Sta.Attendi(() => azione.IsCompleted));
        azione.GetAwaiter().GetResult();
    }

    /// <summary>
    /// With RiportaImpronte set, the relata must print the SHA-256 of the signed attachment that
    /// actually travels, not of the source PDF.
    /// </summary>
    [Fact]
    public void ConLeImpronteLaRelataRiportaLImprontaDellOriginaleFirmatoCheViaggia()
    {
        var (n, f, d) = NotificheTests.Esempio();
        n.Documenti[0].Percorso = Path.Combine(cartella, "citazione.pdf");
        File.WriteAllBytes(n.Documenti[0].Percorso, PdfTesto.Crea("Atto di citazione", [new("ATTO DI CITAZIONE", true, true, 0), new("Il sig. Mario Rossi cita il Comune di Valcolle.", false, false, 10)]));
        n.Cartella = cartella;
        n.RiportaImpronte = true;
        d.Elenco = Texts.gK();
        StandIns.Shell(Path.Combine(cartella, "aperti.log"));
        using var sessione = s.Sessione();
        Sta.Run(() =>
        {
            using var form = Form(n, f, sessione, new RubricaParti(), []);
            form.Show();
            Attendi((Task)Esegui(form, "GeneraRelate")!);
            Attendi((Task)Esegui(form, "InviaNotifica", false)!);
            form.Close();
        });
        // The original travels signed: the relata prints the hash of that attachment, not of the source PDF.
        byte[] allegato = Messaggio(d.MessaggioFile).Item2[1].Dati;
        // Item2[1] is the first attachment after the text part: the signed atto.
        Assert.True(FirmaPades.Firmato(allegato));
        using var relata = UglyToad.PdfPig.PdfDocument.Open(d.RelataFile);
        // The hash is compared as lowercase hex. Whitespace is stripped from the page text because
        // PDF extraction may split the 64-character string across words or lines.
        Assert.Contains(Convert.ToHexString(SHA256.HashData(allegato)).ToLowerInvariant(),
            Regex.Replace(string.Concat(relata.GetPages().Select(p => p.Text)), @"\s", ""));
    }

    /// <summary>
    /// With no recipients, InviaNotifica must finish at once, show Texts.Pi() in the status label
    /// and write no .eml.
    /// </summary>
    [Fact]
    public void SenzaDestinatariIlMessaggioNonSiPrepara()
    {
        var (n, f, _) = NotificheTests.Esempio();
        n.Destinatari.Clear();
        n.Cartella = cartella;
        using var sessione = s.Sessione();
        Sta.Run(() =>
        {
            using var form = Form(n, f, sessione, new RubricaParti(), []);
            var invio = (Task)Esegui(form, "InviaNotifica", false)!;
            // The task is already complete right after the call, so this early exit happens before
            // anything is awaited.
            Assert.True(invio.IsCompleted);
            Assert.Equal(Texts.Pi(), Campo<Label>(form, "lblStato").Text);
        });
        Assert.Empty(Directory.GetFiles(cartella, "*.eml"));
    }

    /// <summary>
    /// A PDF with one white PNG and no text at all: the inspector must report Texts.Oh().
    /// </summary>
    [Fact]
    public void UnOriginaleDiSoleImmaginiSenzaTestoVieneSegnalato()
    {
        string pdf = Path.Combine(cartella, "scansione.pdf");
        using (var immagine = new Bitmap(40, 20))
        using (var png = new MemoryStream())
        {
            using (var g = Graphics.FromImage(immagine)) g.Clear(Color.White);
            immagine.Save(png, ImageFormat.Png);
            var doc = new PdfDocumentBuilder();
            // PdfPig's builder places the PNG in a rectangle on an A4 page, and the page gets no
            // text.
            doc.AddPage(PageSize.A4).AddPng(png.ToArray(), new PdfRectangle(50, 500, 450, 700));
            File.WriteAllBytes(pdf, doc.Build());
        }
        Assert.Contains(Texts.Oh(), CaseFileInspector.InspectFile(pdf, Texts.Em()));
    }

    /// <summary>
    /// A CAdES .p7m envelope around a text relata. The inspector looks inside the envelope at the
    /// signed PDF and must return an empty string.
    /// </summary>
    [Fact]
    public void NellaBustaP7mSiControllaIlPdfFirmato()
    {
        string p7m = Path.Combine(cartella, "relata.pdf.p7m");
        var (n, f, d) = NotificheTests.Esempio();
        using (var sessione = s.Sessione())
            File.WriteAllBytes(p7m, sessione.FirmaCades(PdfTesto.Crea("Relata", AttiNotifica.Relata(n, f, d)), () => s.Pin));
        Assert.Equal("", CaseFileInspector.InspectFile(p7m, Texts.Em()));
    }
}
