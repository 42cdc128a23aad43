/*
 * Builds MainForm over a fresh archive folder with saved settings, then checks its toolbar
 * buttons, tabs, PIN dialog, entry point, licence refusal and update download. Windows opened by a
 * click are reported by Finestre.Durante and answered by ConPin or an inline callback. Results are
 * read from the first status-strip item, from archive files and from AppFlags, which the tests
 * reset in finally blocks.
 */
using System.Reflection;
using Localization;
using PctCore.Dati;
using PctDesktop;

namespace PctTests.Desktop;

/// <summary>The main window, built behind the licence gate over a made archive, with the card and the gateway stand-in.</summary>
[Collection("stand-ins")]
public class MainFormTests(StandIns s) : IDisposable
{
    /// <summary>
    /// A Guid in "N" format makes each instance's folder unique.
    /// </summary>
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-main-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(_cartella, true); } catch (IOException) { } }

    /// <summary>
    /// Unlike the filing tests, no cases are saved and AppFlags is left as the caller set it.
    /// </summary>
    private MainForm Apri()
    {
        var archivio = new Archivio(_cartella);
        var impostazioni = PctSettings.Load(archivio);
        var cfg = s.Configurazione();
        impostazioni.ModelloUrl = cfg.ModelloUrl;
        impostazioni.ModelloUrlServizi = cfg.ModelloUrlServizi;
        impostazioni.Uffici = ["0580910098"];
        impostazioni.Save(archivio);
        var f = new MainForm(_cartella);
        f.Show();
        Application.DoEvents();
        return f;
    }

    /// <summary>The toolbar button with that text (the case list and the notifications tab reuse some texts).</summary>
    private static GlyphButton Bottone(MainForm f, string testo) =>
        Finestre.Tutti(Finestre.Tutti(f).OfType<SummaryForm>().Single()).OfType<GlyphButton>().Single(b => b.Text == testo);

    private static string Stato(MainForm f) => Finestre.Tutti(f).OfType<StatusStrip>().Single().Items[0].Text;

    /// <summary>Types the card's PIN in the PIN window and presses its OK button; closes every other window.</summary>
    private Func<Form, bool> ConPin => finestra =>
    {
        if (finestra is not KeyPinDialog) return false;
        Finestre.Tutti(finestra).OfType<TextBox>().Single().Text = s.Pin;
        // The first GlyphButton found is taken to be OK.
        Finestre.Tutti(finestra).OfType<GlyphButton>().First().PerformClick();
        return true;
    };

    [Fact]
    public void LaFinestraDelPinRestaApertaSenzaPinESiChiudeColPin() => Sta.Run(() =>
    {
        // The first tick presses OK on the empty field; the window is still open at the next one, which types the PIN.
        int clic = 0;
        // The timer ticks on the UI thread every 200 ms while Prompt's modal loop runs.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<KeyPinDialog>().FirstOrDefault() is not { } finestra) return;
            // First tick: the post-increment reads 0, so OK is pressed on the empty field and clic
            // becomes 1. Second tick: it reads 1, clic becomes 2, and the PIN is typed. A third
            // tick would close the dialog, so the final clic of 2 shows that the PIN closed it.
            if (clic++ == 0) Finestre.Tutti(finestra).OfType<GlyphButton>().First().PerformClick();
            else if (clic == 2) ConPin(finestra);
            else finestra.Close();
        };
        timer.Start();
        // Prompt returns the PIN that was typed.
        Assert.Equal(s.Pin, KeyPinDialog.Prompt(null!, new PctCore.InfoChiavetta("", "", "", "", DateTime.Today)));
        Assert.Equal(2, clic);
    });

    [Fact]
    public void LaCartellaDellArchivioEQuellaDataEIlDepositoAggiungeLeNotifiche() => Sta.Run(() =>
    {
        AppFlags.Notifiche = false;
        using (MainForm f = Apri())
            Assert.Equal(3, Finestre.Tutti(f).OfType<TabControl>().Single().TabPages.Count);
        AppFlags.Notifiche = true;
        try
        {
            using MainForm f = Apri();
            Assert.Equal(4, Finestre.Tutti(f).OfType<TabControl>().Single().TabPages.Count);
            // The settings file is written into the folder given to the window.
            Assert.True(File.Exists(Path.Combine(_cartella, "impostazioni-pct.json")));
        }
        finally { AppFlags.Notifiche = false; }
    });

    [Fact]
    public void AllAvvioIlFlagDelDepositoAccendeDepositoENotificheEIlRifiutoChiudeIlProgramma() => Sta.Run(() =>
    {
        // Nothing listens on the free port, so the licence check refuses.
        Environment.SetEnvironmentVariable(App.CalendarSync.LicenseManager.VariabileServer, $"http://127.0.0.1:{StandIns.PortaLibera()}/");
        AppFlags.Deposito = AppFlags.Notifiche = false;
        try
        {
            bool finito = false;
            var viste = Finestre.Durante(() =>
            {
                // Runs the program's entry point as a launch would, with the archive folder
                // between the two arguments.
                typeof(MainForm).Assembly.EntryPoint!.Invoke(null, [new[] { Texts.bY(), _cartella, Texts.by() }]);
                finito = true;
            }, () => finito);
            // The subscription dialog is the only window shown; once it is refused, no main window
            // remains.
            Assert.Equal([typeof(App.CalendarSync.SubscriptionDialog)], viste);
            Assert.True(AppFlags.Deposito && AppFlags.Notifiche);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is MainForm);
        }
        finally { AppFlags.Deposito = AppFlags.Notifiche = false; }
    });

    [Fact]
    public void IlTastoChiaveApreLaSessioneSullaChiavettaEPoiLaChiude() => Sta.Run(() =>
    {
        using MainForm f = Apri();
        GlyphButton chiave = Bottone(f, Texts.DI());
        // The session counts as open once the status shows the card's tax code.
        var viste = Finestre.Durante(chiave.PerformClick, () => Stato(f).Contains(s.CodiceFiscale), ConPin);
        Assert.Equal([typeof(KeyPinDialog)], viste);
        // A second click closes the session, and the status goes back to Texts.pD().
        Finestre.Durante(chiave.PerformClick, () => Stato(f) == Texts.pD());
        Assert.Equal(Texts.pD(), Stato(f));
    });

    [Fact]
    public void AggiornaLeggeIFascicoliDegliUfficiSeguiti() => Sta.Run(() =>
    {
        using MainForm f = Apri();
        // Waits up to 60 s for the cases to be saved and for the Texts.iA() button to be hidden.
        Finestre.Durante(() => Bottone(f, Texts.Iw()).PerformClick(), () => new Archivio(_cartella).Fascicoli().Count > 0 && !Bottone(f, Texts.iA()).Visible, ConPin, 60000);
        Assert.NotEmpty(new Archivio(_cartella).Fascicoli());
    });

    [Fact]
    public void IBottoniSenzaFascicoloSceltoLoDicono() => Sta.Run(() =>
    {
        using MainForm f = Apri();
        // With no case selected, the two buttons report different messages.
        Bottone(f, Texts.IX()).PerformClick();
        Assert.True(Sta.Attendi(() => Stato(f) == Texts.NoCaseSelected()));
        Bottone(f, Texts.IY()).PerformClick();
        Assert.True(Sta.Attendi(() => Stato(f) == Texts.SelectCaseFirst()));
    });

    [Theory]
    [InlineData(nameof(Texts.Ix), typeof(SelectionForm))]
    [InlineData(nameof(Texts.Iy), typeof(FilingDialog))]
    [InlineData(nameof(Texts.IZ), typeof(ContactsForm))]
    public void OgniBottoneApreLaSuaFinestra(string chiave, Type finestra) => Sta.Run(() =>
    {
        AppFlags.Deposito = AppFlags.Notifiche = true;
        try
        {
            using MainForm f = Apri();
            // Each data row names a static method of Texts, and calling it gives the button's
            // label.
            string testo = (string)typeof(Texts).GetMethod(chiave)!.Invoke(null, null)!;
            var viste = new List<Type>();
            // The callback records every window's type before answering any PIN; Durante stops
            // once the expected type has been seen.
            viste.AddRange(Finestre.Durante(() => Bottone(f, testo).PerformClick(), () => viste.Contains(finestra), f2 => { viste.Add(f2.GetType()); return ConPin(f2); }));
            Assert.Contains(finestra, viste);
        }
        finally { AppFlags.Deposito = AppFlags.Notifiche = false; }
    });

    [Fact]
    public void LaLicenzaApreLAbbonamentoEChiudeSeNonRegistrato() => Sta.Run(() =>
    {
        Environment.SetEnvironmentVariable(App.CalendarSync.LicenseManager.VariabileServer, $"http://127.0.0.1:{StandIns.PortaLibera()}/");
        var archivio = new Archivio(_cartella);
        using var f = new MainForm(_cartella) { Abbonamento = new App.CalendarSync.LicenseManager() };
        f.Show();
        // Durante ends when the window is disposed or hidden after the refusal.
        var viste = Finestre.Durante(() => Bottone(f, Texts.Iz()).PerformClick(), () => f.IsDisposed || !f.Visible);
        Assert.Equal(typeof(App.CalendarSync.SubscriptionDialog), viste[0]);
        Assert.False(f.Visible);
    });

    [Fact]
    public void SiLAggiornamentoScaricaLInstallatoreLoApreEChiudeIlProgramma() => Sta.Run(() =>
    {
        // The licence stand-in, over its own copy of the data, offers a newer version with an installer.
        string dati = Path.Combine(_cartella, "licenze"), chiave = Texts.LatestVersionKey();
        StandIns.CopiaCartella(Path.Combine(StandIns.Radice, "stubs", "licence", "dati"), dati);
        File.WriteAllText(Path.Combine(dati, "installer", "setup.exe"), "installatore");
        // With $$, single braces are literal JSON and {{chiave}} is interpolated, so the offered
        // version is 99.0 under the version key.
        File.WriteAllText(Path.Combine(dati, "versioni.json"), $$"""{"chiave_versione": "{{chiave}}", "versioni": [{"{{chiave}}": "99.0", "file": "setup.exe"}]}""");
        int porta = StandIns.PortaLibera();
        using var licenze = StandIns.Avvia(porta, Path.Combine("licence", "server.py"), "--porta", porta.ToString(), "--dati", dati);
        Environment.SetEnvironmentVariable(App.CalendarSync.LicenseManager.VariabileServer, $"http://127.0.0.1:{porta}/");
        string log = Path.Combine(_cartella, "aperti.log");
        StandIns.Shell(log);
        try
        {
            // The window is not disposed by the test, because accepting the update disposes it.
            var f = new MainForm(_cartella) { Abbonamento = new App.CalendarSync.LicenseManager() };
            // The question gets Yes, the notice of the download OK.
            var viste = Finestre.Durante(f.Show, () => f.IsDisposed, finestra => { finestra.DialogResult = DialogResult.Yes; return true; });
            Assert.Equal(2, viste.Count);
            Assert.True(f.IsDisposed);
            // The shell is asked to open the downloaded installer in the temp folder.
            Assert.Equal(Path.Combine(Path.GetTempPath(), Texts.InstallerName()), File.ReadAllText(log).Trim());
        }
        finally { licenze.Kill(); }
    });
}
