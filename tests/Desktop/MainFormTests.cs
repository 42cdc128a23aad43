using System.Reflection;
using Localization;
using PctCore.Dati;
using PctDesktop;

namespace PctTests.Desktop;

/// <summary>The main window, built behind the licence gate over a made archive, with the card and the gateway stand-in.</summary>
[Collection("stand-ins")]
public class MainFormTests(StandIns s) : IDisposable
{
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-main-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(_cartella, true); } catch (IOException) { } }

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

    /// <summary>Types the card's PIN in the PIN window and closes every other window.</summary>
    private Func<Form, bool> ConPin => finestra =>
    {
        if (finestra is not KeyPinDialog) return false;
        Finestre.Tutti(finestra).OfType<TextBox>().Single().Text = s.Pin;
        finestra.DialogResult = DialogResult.OK;
        return true;
    };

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
            Assert.True(File.Exists(Path.Combine(_cartella, "impostazioni-pct.json")));
        }
        finally { AppFlags.Notifiche = false; }
    });

    [Fact]
    public void AllAvvioIlFlagDelDepositoAccendeDepositoENotificheEIlRifiutoChiudeIlProgramma() => Sta.Run(() =>
    {
        Environment.SetEnvironmentVariable(App.CalendarSync.LicenseManager.VariabileServer, $"http://127.0.0.1:{StandIns.PortaLibera()}/");
        AppFlags.Deposito = AppFlags.Notifiche = false;
        try
        {
            bool finito = false;
            var viste = Finestre.Durante(() =>
            {
                typeof(MainForm).Assembly.EntryPoint!.Invoke(null, [new[] { Texts.bY(), _cartella, Texts.by() }]);
                finito = true;
            }, () => finito);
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
        var viste = Finestre.Durante(chiave.PerformClick, () => Stato(f).Contains(s.CodiceFiscale), ConPin);
        Assert.Equal([typeof(KeyPinDialog)], viste);
        Finestre.Durante(chiave.PerformClick, () => Stato(f) == Texts.pD());
        Assert.Equal(Texts.pD(), Stato(f));
    });

    [Fact]
    public void AggiornaLeggeIFascicoliDegliUfficiSeguiti() => Sta.Run(() =>
    {
        using MainForm f = Apri();
        Finestre.Durante(() => Bottone(f, Texts.Iw()).PerformClick(), () => new Archivio(_cartella).Fascicoli().Count > 0 && !Bottone(f, Texts.iA()).Visible, ConPin, 60000);
        Assert.NotEmpty(new Archivio(_cartella).Fascicoli());
    });

    [Fact]
    public void IBottoniSenzaFascicoloSceltoLoDicono() => Sta.Run(() =>
    {
        using MainForm f = Apri();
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
            string testo = (string)typeof(Texts).GetMethod(chiave)!.Invoke(null, null)!;
            var viste = new List<Type>();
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
        var viste = Finestre.Durante(() => Bottone(f, Texts.Iz()).PerformClick(), () => f.IsDisposed || !f.Visible);
        Assert.Equal(typeof(App.CalendarSync.SubscriptionDialog), viste[0]);
        Assert.False(f.Visible);
    });
}
