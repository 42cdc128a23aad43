/*
 * Saves a case with one future hearing, opens the main window on it and drives the deadline window
 * from the hearing's context menu. In that window it approves the catalogue banner, copies the
 * preview rows and inserts them, then checks that the tab lists the same four. It then rejects the
 * third one from the tab's menu. Finally it reopens the case's deadlines and checks that the work
 * grid holds only the three that remain. The only shared state is the temporary folder, which
 * Dispose deletes.
 */
using System.Reflection;
using Localization;
using PctCore.Dati;
using PctDesktop;

namespace PctTests.Desktop;

/// <summary>The deadlines as the main window joins them: from a case's hearing to the deadlines tab, and back.</summary>
[Collection("stand-ins")]
public class ScadenzeFromMainTests : IDisposable
{
    /// <summary>
    /// A new folder for each test instance keeps archives apart. An IOException during the delete
    /// is swallowed, so a file left locked cannot fail the test.
    /// </summary>
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-main-scadenze-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(_cartella, true); } catch (IOException) { } }

    /// <summary>
    /// Reads a field by name whether it is public or not. A misspelled name makes GetField return
    /// null, which then throws on GetValue.
    /// </summary>
    static T Campo<T>(object o, string nome) =>
        (T)o.GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o)!;

    [Fact]
    public void DallUdienzaLeScadenzeVannoNellaSchedaERespinteNonTornano() => Sta.Run(() =>
    {
        // The hearing date is taken relative to today, so the hearing always lies 120 days ahead
        // whenever the test runs.
        DateTime giorno = DateTime.Today.AddDays(120);
        var causa = new Fascicolo
        {
            Corte = "Tribunale di Bologna", Registro = "SICC", Numero = "301", Anno = "2026",
            Parti = "ROSSI MARIO contro BIANCHI COSTRUZIONI SRL", Depositato = "10/01/2026",
            Eventi = [new Evento { Data = $"{giorno:dd/MM/yyyy}", Descrizione = $"Udienza {giorno:dd/MM/yyyy} alle ore: 09.30 - sez. 1 - prima comparizione e trattazione" }],
        };
        new Archivio(_cartella).SalvaFascicoli([causa]);
        using var f = new MainForm(_cartella);
        f.Show();
        // Lets pending window messages run before the grids are read.
        Application.DoEvents();
        var lista = Campo<CaseDeskControl>(f, "caseList");
        lista.SelectCaseByKey(causa.Chiave);
        var eventi = Campo<DataGridView>(lista, "eventsGrid");
        eventi.Rows[0].Selected = true;
        var griglia = Campo<DataGridView>(Campo<DeadlinePanel>(f, "deadlinesView"), "grid");
        // Column 1 of the tab rows whose column 3 equals Texts.BB().
        string[] Scadenze() => [.. griglia.Rows.Cast<DataGridViewRow>().Where(r => (string)r.Cells[3].Value == Texts.BB()).Select(r => (string)r.Cells[1].Value)];
        string[] anteprima = [];
        bool chiusa = false;
        // Each deadline window opened: acts in it once shown; every question gets Yes.
        Func<Form, bool> Risposta(Action<DeadlineForm> azione) => finestra =>
        {
            // BeginInvoke runs the action only once the window is up. Setting chiusa after Close
            // is what ends the wait.
            if (finestra is DeadlineForm d)
                d.BeginInvoke(new Action(() => { azione(d); d.Close(); chiusa = true; }));
            else finestra.DialogResult = DialogResult.Yes;
            return true;
        };

        // From the hearing's menu: approve the catalogue on the banner, then insert the suggested rule's series.
        Finestre.Durante(eventi.ContextMenuStrip!.Items[0].PerformClick, () => chiusa, Risposta(d =>
        {
            Campo<FlowLayoutPanel>(d, "_bannerCatalogo").Controls.OfType<Button>().First().PerformClick();
            anteprima = [.. Campo<DataGridView>(d, "_griglia").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[Texts.BB()].Value)];
            Campo<Button>(d, "_inserisci").PerformClick();
        }));
        Assert.Equal(4, anteprima.Length);
        Assert.Equal(anteprima, Scadenze());

        // Rejected from the tab, it leaves the tab; opening the case's deadlines again proposes it (or any other) no second time.
        griglia.ClearSelection();
        // The row is picked by its value, not its position, so the tab's ordering does not matter.
        griglia.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == anteprima[2]).Selected = true;
        Finestre.Durante(griglia.ContextMenuStrip!.Items[0].PerformClick, () => Scadenze().Length == 3, Risposta(_ => { }));
        string[] lavoro = [];
        chiusa = false;
        Finestre.Durante(Finestre.Tutti(lista).OfType<GlyphButton>().Single(b => b.Text == Texts.BS()).PerformClick, () => chiusa,
            Risposta(d => lavoro = [.. Campo<DataGridView>(d, "_lavoro").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value)]));
        // Assert.Equal on arrays also checks order.
        Assert.Equal([anteprima[0], anteprima[1], anteprima[3]], Scadenze());
        Assert.Equal(Scadenze(), lavoro);
    });
}
