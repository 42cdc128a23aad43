/*
 * Tests ContactsForm directly on an in-memory book of three parties, with no main window or
 * archive: filtering by part of a tax code, and an in-grid edit reaching the entry behind the row.
 * ConRubrica opens the form inside Sta.Run and hands the test the grid and the filter box, which
 * is the TextBox inside a FlowLayoutPanel.
 */
using Localization;
using PctCore.Dati;
using PctCore.Deposito;
using PctDesktop;

namespace PctTests.Desktop;

public class ContactsTests
{
    private static RubricaParti Rubrica()
    {
        var rubrica = new RubricaParti();
        rubrica.Registra(new ParteCostituita("PF", "ROSSI", "MARIO", "RSSMRA80A01H501U"), "contenzioso", "attore");
        rubrica.Registra(new ParteCostituita("PF", "BIANCHI", "LUCA", "BNCLCU75C12F205Z"), "contenzioso", "convenuto");
        rubrica.Registra(new ParteCostituita("PNF", "VERDI COSTRUZIONI SPA", "", "01234567890"), "contenzioso", "convenuto");
        return rubrica;
    }

    /// <summary>
    /// The same RubricaParti instance is passed in, so a test can inspect it after the form has
    /// closed.
    /// </summary>
    private static void ConRubrica(RubricaParti rubrica, Action<ContactsForm, DataGridView, TextBox> prova) => Sta.Run(() =>
    {
        using var finestra = new ContactsForm(rubrica);
        finestra.Show();
        prova(finestra, Sotto<DataGridView>(finestra).Single(), Sotto<TextBox>(finestra).Single(t => t.Parent is FlowLayoutPanel));
        finestra.Close();
    });

    /// <summary>
    /// Depth-first search of the control tree for controls of type T.
    /// </summary>
    private static IEnumerable<T> Sotto<T>(Control c) where T : Control =>
        c.Controls.Cast<Control>().SelectMany(f => f is T t ? [t] : Sotto<T>(f));

    [Fact]
    public void IlFiltroTrovaLaParteDaUnPezzoDelCodiceFiscale()
    {
        ConRubrica(Rubrica(), (finestra, griglia, filtro) =>
        {
            Assert.Equal(3, griglia.Rows.Count);
            // The fragment is lower case and taken from the middle of one tax code, so the match
            // is not tied to the start of the code and ignores letter case.
            filtro.Text = "c12f2";
            Assert.Equal("BIANCHI", Assert.Single(griglia.Rows.Cast<DataGridViewRow>()).Cells[Texts.Cx()].Value);
            // Filtrare non cambia nulla: la rubrica non va salvata.
            Assert.False(finestra.Modificata);
        });
    }

    [Fact]
    public void LaModificaInRigaTornaNellaVoce()
    {
        RubricaParti rubrica = Rubrica();
        ConRubrica(rubrica, (finestra, griglia, _) =>
        {
            DataGridViewRow riga = griglia.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[Texts.Cx()].Value == "ROSSI");
            griglia.CurrentCell = riga.Cells[Texts.Cz()];
            griglia.BeginEdit(true);
            griglia.EditingControl!.Text = "mario.rossi@pec.it";
            griglia.EndEdit();
            Assert.True(finestra.Modificata);
        });
        // The edit reaches the RubricaParti object itself, checked after the form has closed.
        Assert.Equal("mario.rossi@pec.it", rubrica.Parti.Single(p => p.Denominazione == "ROSSI").Pec);
    }
}
