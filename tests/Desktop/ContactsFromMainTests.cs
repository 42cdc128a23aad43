/*
 * Opens the address book from the main window twice, over an archive that holds two saved parties.
 * The first time it filters, edits one party's PEC in the grid and closes with the Texts.G()
 * button; the second time it only reads the rows. Each opening records its rows as "name=PEC"
 * strings, so the test can compare the book before and after the edit. The deposit and
 * notification flags stay on for the test and are reset in finally.
 */
using Localization;
using PctCore.Dati;
using PctCore.Deposito;
using PctDesktop;

namespace PctTests.Desktop;

/// <summary>The address book as the main window opens it: what is changed there is in the book when it opens again.</summary>
[Collection("stand-ins")]
public class ContactsFromMainTests(StandIns s) : IDisposable
{
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-rubrica-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(_cartella, true); } catch (IOException) { } }

    [Fact]
    public void LaModificaDopoIlFiltroRestaNellaRubricaRiaperta() => Sta.Run(() =>
    {
        var archivio = new Archivio(_cartella);
        var rubrica = new RubricaParti();
        rubrica.Registra(new ParteCostituita("PF", "ROSSI", "MARIO", "RSSMRA80A01H501U"), "contenzioso", "attore");
        rubrica.Registra(new ParteCostituita("PNF", "VERDI COSTRUZIONI SPA", "", "01234567890"), "contenzioso", "convenuto");
        rubrica.Salva(archivio);
        var impostazioni = PctSettings.Load(archivio);
        impostazioni.ModelloUrl = s.Configurazione().ModelloUrl;
        impostazioni.Save(archivio);
        // Both flags are static, which is why the finally block switches them off again.
        AppFlags.Deposito = AppFlags.Notifiche = true;
        try
        {
            using var f = new MainForm(_cartella);
            f.Show();
            GlyphButton rubricaBottone = Finestre.Tutti(Finestre.Tutti(f).OfType<SummaryForm>().Single()).OfType<GlyphButton>().Single(b => b.Text == Texts.IZ());
            var righe = new List<string>();
            // Apri clicks the address-book button and handles only the ContactsForm: it records
            // the rows, runs the action and then presses the close button; the wait ends once rows
            // have been recorded.
            void Apri(Action<ContactsForm, DataGridView> azione) => Finestre.Durante(rubricaBottone.PerformClick, () => righe.Count > 0, w =>
            {
                if (w is not ContactsForm c) return false;
                var griglia = Finestre.Tutti(c).OfType<DataGridView>().Single();
                righe.AddRange(griglia.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[Texts.Cx()].Value}={r.Cells[Texts.Cz()].Value}"));
                azione(c, griglia);
                Finestre.Tutti(c).OfType<GlyphButton>().Single(b => b.Text == Texts.G()).PerformClick();
                return true;
            });

            Apri((c, griglia) =>
            {
                // The filter rebuilds the rows while the first cell is being edited; then the PEC is typed in.
                Finestre.Tutti(c).OfType<TextBox>().Single(t => t.Parent is FlowLayoutPanel).Text = "verdi";
                // The filter box is the TextBox inside a FlowLayoutPanel; after the filter, the
                // single remaining row's PEC cell is edited.
                griglia.CurrentCell = griglia.Rows.Cast<DataGridViewRow>().Single().Cells[Texts.Cz()];
                griglia.BeginEdit(true);
                griglia.EditingControl!.Text = "verdi@pec.example.it";
                griglia.EndEdit();
            });
            // Rows are recorded before the action runs, so the first opening shows both PECs
            // empty; the second opening must show the typed PEC, kept through the filter's
            // rebuild.
            Assert.Equal(["ROSSI=", "VERDI COSTRUZIONI SPA="], righe);
            righe.Clear();
            Apri((_, _) => { });
            Assert.Equal(["ROSSI=", "VERDI COSTRUZIONI SPA=verdi@pec.example.it"], righe);
        }
        finally { AppFlags.Deposito = AppFlags.Notifiche = false; }
    });
}
