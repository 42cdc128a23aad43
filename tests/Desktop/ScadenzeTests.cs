using System.Reflection;
using System.Text.RegularExpressions;
using App.CalendarSync;
using Localization;
using PctCore.Dati;
using PctDesktop;
using StudioDesk.Scadenze;

namespace PctTests.Desktop;

/// <summary>
/// The deadline engine (StudioDesk.Scadenze) and its windows: deadlines from an event, the case's work list,
/// the catalogue's approval and browser, the deadlines tab; then the computation rules and the engine's promises.
/// </summary>
[Collection("scadenze")]
public class ScadenzeTests
{
    internal static string Cartella()
    {
        string d = Path.Combine(Path.GetTempPath(), "pct-scadenze-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>An event as the registry reading writes it: its day is the date in its text.</summary>
    internal static Evento Ev(string testo) => new() { Data = Regex.Match(testo, @"\d{2}/\d{2}/\d{4}").Value, Descrizione = testo };

    internal static Fascicolo Causa(string numero, string parti, params string[] eventi) => new()
    {
        Corte = "Tribunale di Bologna", Registro = "SICC", Numero = numero, Anno = "2026", Parti = parti,
        Depositato = "10/03/2026", Eventi = [.. eventi.Select(Ev)],
    };

    static ServizioApp Approvato(string cartella)
    {
        var s = new ServizioApp(cartella, Sistema.Pct, "prova");
        s.ApprovaCatalogo("prova");
        return s;
    }

    static T Campo<T>(object form, string nome) =>
        (T)form.GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// Runs <paramref name="azione"/> answering each modal window it opens, as a person would: a window with a
    /// text box gets the next of <paramref name="testi"/> and OK, any other gets <paramref name="risposta"/>.
    /// Returns how many windows opened.
    /// </summary>
    static int Rispondendo(Action azione, DialogResult risposta, params string[] testi)
    {
        var coda = new Queue<string>(testi);
        var gestite = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Modal || !f.Visible || !gestite.Add(f)) continue;
                if (coda.Count > 0 && Tutti(f).OfType<TextBox>().FirstOrDefault(t => !t.ReadOnly) is { } casella)
                {
                    casella.Text = coda.Dequeue();
                    f.DialogResult = DialogResult.OK;
                }
                else f.DialogResult = risposta;
            }
        };
        timer.Start();
        azione();
        return gestite.Count;
    }

    static IEnumerable<Control> Tutti(Control c) => c.Controls.Cast<Control>().SelectMany(x => Tutti(x).Prepend(x));

    const string Udienza = "Udienza 15/04/2027 - sez. 2 - prima comparizione e trattazione";
    const string Registrata = "Scadenza 05/03/2027 - deposito memoria, art. 171-ter; n. 1 c.p.c.";

    [Fact]
    public void DaUnEventoLaFinestraCalcolaLaSerieEMetteInAgendaLeRigheSpuntate() => Sta.Run(() =>
    {
        string cartella = Cartella();
        ServizioApp servizio = Approvato(cartella);
        Fascicolo causa = Causa("101", "Rossi Mario — Bianchi Srl", Udienza, Registrata);
        DatiFascicolo dati = CaseAgenda.BuildDatiFascicolo(causa);
        int modifiche = 0;
        using var finestra = new DeadlineForm(servizio, dati, v => v.NomeBreve, () => modifiche++);
        finestra.Show();
        var suggerimenti = Campo<ListBox>(finestra, "_suggerimenti");
        var griglia = Campo<DataGridView>(finestra, "_griglia");
        Assert.True(Sta.Attendi(() => griglia.Rows.Count > 0));

        // The hearing is the newest event: the rules it triggers are offered, the suited first.
        Assert.Equal(Udienza, ((EventoStorico)Campo<ComboBox>(finestra, "_sceltaEvento").SelectedItem).Descrizione);
        Assert.StartsWith(Texts.Oo(), suggerimenti.SelectedItem!.ToString());
        string[] regole = [.. griglia.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Tag!)];
        Assert.Equal(["cpc-166", "cpc-171ter-1", "cpc-171ter-2", "cpc-171ter-3"], regole);
        string[] date = [.. griglia.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[Texts.BB()].Value)];
        Assert.Equal(["04/02/2027", "05/03/2027", "26/03/2027", "05/04/2027"], date);
        // The first memory is already in the registry on that day: flagged and unticked.
        DataGridViewRow memoria = griglia.Rows[1];
        Assert.Equal(false, memoria.Cells[Texts.aZ()].Value);
        Assert.Equal(Texts.BO() + "deposito memoria, art. 171-ter; n. 1 c.p.c.", memoria.Cells[Texts.Bb()].Value);

        Campo<Button>(finestra, "_inserisci").PerformClick();

        Assert.Equal(1, modifiche);
        Assert.Equal(["cpc-166", "cpc-171ter-2", "cpc-171ter-3"],
            servizio.Voci().OrderBy(v => v.Data).Select(v => servizio.Archivio.Proposte.Single(p => p.Id == v.PropostaId).RegolaId));
    });

    [Fact]
    public void LElencoDelFascicoloConfermaCompletaERespinge() => Sta.Run(() =>
    {
        ServizioApp servizio = Approvato(Cartella());
        Fascicolo causa = Causa("102", "Rossi Mario — Bianchi Srl", Udienza, "Ordinanza 10/02/2027 - assegna termine per note");
        DatiFascicolo dati = CaseAgenda.BuildDatiFascicolo(causa);
        // The hearing proposes its deadlines by itself; a judge's term waits for the communication and the days.
        servizio.AllineaUdienze([dati], new DateOnly(2027, 1, 1), "registro");
        servizio.MettiInAgenda(dati, new DateOnly(2027, 2, 10), "ordinanza", null, [new ServizioApp.Richiesta("cpc-152", null, "")], []);
        servizio.Salva();
        using var finestra = new DeadlineForm(servizio, dati, v => v.NomeBreve, () => { });
        finestra.Show();
        var lavoro = Campo<DataGridView>(finestra, "_lavoro");
        Assert.True(Sta.Attendi(() => lavoro.Rows.Count == 5));
        Proposta Di(string regola) => servizio.Proposte(dati).Single(p => p.RegolaId == regola);
        void Scegli(string regola)
        {
            lavoro.ClearSelection();
            lavoro.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag! == Di(regola).Id).Selected = true;
        }

        Scegli("cpc-166");
        Campo<Button>(finestra, "_conferma").PerformClick();
        Assert.Equal(4, servizio.Voci().Count());

        Scegli("cpc-152");
        Assert.Equal(1, Rispondendo(Campo<Button>(finestra, "_completa").PerformClick, DialogResult.Cancel, "12/02/2027"));
        Scegli("cpc-152");
        Assert.Equal(2, Rispondendo(Campo<Button>(finestra, "_completa").PerformClick, DialogResult.Cancel, "20", "fissato a verbale"));
        Assert.Equal(new DateOnly(2027, 3, 4), Di("cpc-152").Data);
        Assert.Equal(StatoIstruttoria.Registrata, Di("cpc-152").Istruttoria);

        Scegli("cpc-152");
        Rispondendo(Campo<Button>(finestra, "_togli").PerformClick, DialogResult.Yes);
        Assert.Equal(StatoIstruttoria.Annullata, Di("cpc-152").Istruttoria);
        Assert.Equal(4, lavoro.Rows.Count);
    });
}

[CollectionDefinition("scadenze")]
public sealed class ScadenzeCollection;
