/*
 * Checks that LicenseManager refuses in every case: against the licence server script started on a
 * free port, and with nothing listening at all. It also checks that SubscriptionDialog rejects an
 * empty required field and leaves Licenza null. Abbonamento points the manager at a local URL
 * through a process-wide environment variable, set before the manager is built.
 */
using System.Diagnostics;
using System.Reflection;
using App.CalendarSync;
using Localization;

namespace PctTests.Desktop;

/// <summary>The licence gate: the licence-server stand-in always refuses, and nothing lets the program pass.</summary>
public class LicenzaTests
{
    private static LicenseManager Abbonamento(int porta)
    {
        // The variable is process-wide and stays set after the test.
        Environment.SetEnvironmentVariable(LicenseManager.VariabileServer, $"http://127.0.0.1:{porta}/");
        return new LicenseManager();
    }

    [Fact]
    public void IlServerRifiutaEIlProgrammaNonHaLicenza()
    {
        int porta = StandIns.PortaLibera();
        using Process server = StandIns.Avvia(porta, Path.Combine("licence", "server.py"), "--porta", porta.ToString());
        try
        {
            LicenseManager abbonamento = Abbonamento(porta);
            OperationResult identita = abbonamento.cgu().GetAwaiter().GetResult();
            // The refusal comes with a non-empty message.
            Assert.False(identita.Consentito);
            Assert.NotEmpty(identita.Messaggio);
            Assert.False(abbonamento.Accedi("mario.rossi@pec.test", "x").GetAwaiter().GetResult().Consentito);
            Assert.False(abbonamento.catalogo().GetAwaiter().GetResult().Consentito);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void SenzaServerInAscoltoELUnRifiutoNonUnEccezione()
    {
        // No server listens on the free port; a failed connection comes back as a refusal, not as
        // an exception.
        OperationResult r = Abbonamento(StandIns.PortaLibera()).cgu().GetAwaiter().GetResult();
        Assert.False(r.Consentito);
    }

    [Fact]
    public void LaFinestraRifiutaUnCampoObbligatorioVuoto() => Sta.Run(() =>
    {
        using var finestra = new SubscriptionDialog(Abbonamento(StandIns.PortaLibera()), null);
        finestra.Show();
        var registra = (Button)finestra.Controls.Find("registra", true).Single();
        // OnClick raises Click directly, skipping PerformClick's check that the button can be
        // selected.
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(registra, [EventArgs.Empty]);
        Assert.Equal(Texts.rG(), finestra.Controls.Find("esito", true).Single().Text);
        Assert.Null(finestra.Licenza);
    });
}
