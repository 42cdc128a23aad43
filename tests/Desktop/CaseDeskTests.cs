/*
 * Drives CaseDeskControl on a real form over an archive of three saved cases. It checks that the
 * search text, the court combo and the view combo filter the case grid, and that marking a case
 * read, either with the button or by keeping it selected, is written back to the archive. Each
 * test instance gets its own temporary archive folder, which Dispose removes. ConElenco builds the
 * main-window layout, loads the archive and hands the bound grid to the test body inside Sta.Run.
 */
using System.Drawing;
using PctCore.Dati;
using PctDesktop;

namespace PctTests.Desktop;

public class CaseDeskTests : IDisposable
{
    /// <summary>
    /// The GUID in the name keeps concurrent or leftover runs from sharing an archive.
    /// </summary>
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-test-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(_cartella)) Directory.Delete(_cartella, true); }

    /// <summary>
    /// The three cases are static and shared between tests; ArchivioDiTre rewrites their
    /// UltimaNovita each time before saving them.
    /// </summary>
    private static readonly Fascicolo Milano = new() { Corte = "TRIBUNALE ORDINARIO - MILANO", Registro = "CC", Numero = "100", Anno = "2025", Parti = "ROSSI MARIO contro BIANCHI SPA",
        Eventi = [new Evento { Data = "10/01/2025", Descrizione = "DEPOSITO ATTO DI CITAZIONE", IdDocumento = "1" }] };
    private static readonly Fascicolo Roma = new() { Corte = "TRIBUNALE ORDINARIO - ROMA", Registro = "CC", Numero = "200", Anno = "2024", Parti = "VERDI ANNA contro NERI LUCA" };
    private static readonly Fascicolo RomaLavoro = new() { Corte = "TRIBUNALE ORDINARIO - ROMA", Registro = "LAV", Numero = "300", Anno = "2023", Parti = "GIALLI SRL contro INPS" };

    /// <summary>Tre fascicoli nello stato dell'archivio: i primi due con novità non lette.</summary>
    private Archivio ArchivioDiTre()
    {
        // The first two cases get a news time five minutes ago and the third gets none; the unread
        // view later relies on this difference.
        Milano.UltimaNovita = Roma.UltimaNovita = DateTime.Now.AddMinutes(-5).ToString("s");
        var archivio = new Archivio(_cartella);
        archivio.SalvaFascicoli([Milano, Roma, RomaLavoro]);
        return archivio;
    }

    private static void ConElenco(Archivio archivio, Action<Form, CaseDeskControl, DataGridView> prova) => Sta.Run(() =>
    {
        // Come nella finestra principale: l'elenco in una scheda, la sua barra fuori, la finestra ingrandita.
        using var finestra = new Form { Size = new Size(1200, 800), WindowState = FormWindowState.Maximized };
        var elenco = new CaseDeskControl();
        var scheda = new TabPage("x") { Padding = new Padding(10, 8, 10, 6) };
        scheda.Controls.Add(elenco);
        var schede = new TabControl { Dock = DockStyle.Fill };
        schede.TabPages.Add(scheda);
        finestra.Controls.Add(schede);
        // The toolbar panel is added to the form itself, outside the tab; the tests reach its
        // search box, combos and button by index, so the order of its controls matters.
        finestra.Controls.Add(elenco.ToolbarPanel);
        finestra.Show();
        // The archive is loaded after Show, and DoEvents pumps pending messages so that layout and
        // binding settle before the grid is read.
        elenco.LoadArchive(archivio);
        Application.DoEvents();
        // The case grid is the first grid with a DataSource; the events grid in the same control
        // has none.
        prova(finestra, elenco, Griglie(elenco).First(g => g.DataSource is not null));
        finestra.Close();
    });

    /// <summary>
    /// Walks the control tree depth first, returning grids and recursing into every other control.
    /// </summary>
    private static IEnumerable<DataGridView> Griglie(Control c) =>
        c.Controls.Cast<Control>().SelectMany(f => f is DataGridView g ? [g] : Griglie(f));

    [Fact]
    public void TestoCorteEVistaFiltranoLElenco()
    {
        ConElenco(ArchivioDiTre(), (_, elenco, griglia) =>
        {
            var ricerca = (RuleSearchBox)elenco.ToolbarPanel.Controls[0];
            var corte = (SelectionCombo)elenco.ToolbarPanel.Controls[1];
            var vista = (SelectionCombo)elenco.ToolbarPanel.Controls[2];
            Assert.Equal(3, griglia.Rows.Count);
            // The height check guards the docked layout: a collapsed grid would still report its
            // rows.
            Assert.True(griglia.Height > 100, "la griglia dei fascicoli prende metà dell'altezza");
            // The search filters as soon as the text changes, and the single matching case also
            // becomes the selection.
            ricerca.Input.Text = "verdi";
            Assert.Equal(Roma.Chiave, elenco.SelectedCase()?.Chiave);
            Assert.Equal(1, griglia.Rows.Count);
            ricerca.Input.Text = "";
            // With the search cleared, choosing the court's short name keeps both cases of that
            // court.
            corte.SelectedItem = Roma.CorteBreve;
            Assert.Equal(2, griglia.Rows.Count);
            vista.SelectedIndex = 1; // solo i non letti
            Assert.Equal(Roma.Chiave, Assert.Single(griglia.Rows.Cast<DataGridViewRow>()).Cells[Localization.Texts.jr()].Value);
            vista.SelectedIndex = 4; // il secondo registro (CC, LAV)
            Assert.Equal(RomaLavoro.Chiave, Assert.Single(griglia.Rows.Cast<DataGridViewRow>()).Cells[Localization.Texts.jr()].Value);
        });
    }

    [Fact]
    public void SegnaLettoDalPulsanteRestaNellArchivio()
    {
        ConElenco(ArchivioDiTre(), (_, elenco, griglia) =>
        {
            // Selects the case and clicks the fourth toolbar control; afterwards the unread view
            // must show only the other unread case.
            elenco.SelectCaseByKey(Milano.Chiave);
            ((Button)elenco.ToolbarPanel.Controls[3]).PerformClick();
            ((SelectionCombo)elenco.ToolbarPanel.Controls[2]).SelectedIndex = 1;
            Assert.Equal(Roma.Chiave, Assert.Single(griglia.Rows.Cast<DataGridViewRow>()).Cells[Localization.Texts.jr()].Value);
        });
        // A new Archivio on the same folder reads from disk, so the read mark must have been saved
        // and not only held in memory.
        Dictionary<string, string> letti = new Archivio(_cartella).Letti();
        Assert.Equal([Milano.Chiave], letti.Keys);
    }

    [Fact]
    public void IlFascicoloSelezionatoPerTreSecondiDiventaLetto()
    {
        ConElenco(ArchivioDiTre(), (_, elenco, _) =>
        {
            elenco.SelectCaseByKey(Roma.Chiave);
            // No click here: keeping the case selected must write the read mark on its own; the
            // lambda opens a new Archivio each time it is evaluated, so it sees only what was
            // saved.
            Assert.True(Sta.Attendi(() => new Archivio(_cartella).Letti().ContainsKey(Roma.Chiave), 8000));
        });
    }
}
