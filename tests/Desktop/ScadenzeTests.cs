/*
 * Tests the deadline engine and its windows: DeadlineForm, RuleCatalogForm and DeadlinePanel. Each
 * test works in its own temporary folder and builds cases whose events carry their date in the
 * text. Most tests approve the catalogue first so its rules are active. The UI tests run on an STA
 * thread, read private controls by name and answer modal windows from a timer. The later tests
 * call the service and engine directly: term computation through a policy's expected cases, a
 * refused catalogue transition, a dry run that saves nothing, and agenda keys that survive a
 * recomputed date.
 */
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
    /// <summary>
    /// Each call gives a new folder, so every service built on it starts with no saved state. These
    /// folders are never deleted.
    /// </summary>
    internal static string Cartella()
    {
        string d = Path.Combine(Path.GetTempPath(), "pct-scadenze-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>An event as the registry reading writes it: its day is the date in its text.</summary>
    internal static Evento Ev(string testo) => new() { Data = Regex.Match(testo, @"\d{2}/\d{2}/\d{4}").Value, Descrizione = testo };

    /// <summary>
    /// Every case shares the court, register, year and deposit date. Each event string becomes an
    /// Evento through Ev, and a string with no dd/mm/yyyy date gets an empty Data.
    /// </summary>
    internal static Fascicolo Causa(string numero, string parti, params string[] eventi) => new()
    {
        Corte = "Tribunale di Bologna", Registro = "SICC", Numero = numero, Anno = "2026", Parti = parti,
        Depositato = "10/03/2026", Eventi = [.. eventi.Select(Ev)],
    };

    /// <summary>
    /// Approving the whole catalogue in one step is what makes its rules active for the tests that
    /// compute deadlines.
    /// </summary>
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
        // The texts are used in order, one per window that has a writable text box. Once they run
        // out, such windows get risposta too.
        var coda = new Queue<string>(testi);
        // Remembers answered forms, so a window still open on the next tick is neither answered
        // nor counted twice.
        var gestite = new HashSet<Form>();
        // A WinForms timer ticks on the UI thread, so it still fires while azione sits in a modal
        // dialog's message loop.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                // Skips modeless and hidden windows, and any window already handled, since
                // HashSet.Add returns false for it.
                if (!f.Modal || !f.Visible || !gestite.Add(f)) continue;
                // For example, with testi "20" and "fissato a verbale", the first text window gets
                // "20", the second gets the note, and a third would get risposta.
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
        // The count covers every modal window seen, whether it was answered with text or with
        // risposta.
        return gestite.Count;
    }

    /// <summary>
    /// Walks every descendant depth-first, yielding each control before its own children.
    /// </summary>
    static IEnumerable<Control> Tutti(Control c) => c.Controls.Cast<Control>().SelectMany(x => Tutti(x).Prepend(x));

    /// <summary>
    /// A hearing and a deadline already in the registry, reused as event texts; Ev reads the date
    /// inside each.
    /// </summary>
    const string Udienza = "Udienza 15/04/2027 - sez. 2 - prima comparizione e trattazione";
    const string Registrata = "Scadenza 05/03/2027 - deposito memoria, art. 171-ter; n. 1 c.p.c.";

    /// <summary>
    /// Starting from an event, the window must compute the deadline series and put only the ticked
    /// rows into the agenda.
    /// </summary>
    [Fact]
    public void DaUnEventoLaFinestraCalcolaLaSerieEMetteInAgendaLeRigheSpuntate() => Sta.Run(() =>
    {
        string cartella = Cartella();
        ServizioApp servizio = Approvato(cartella);
        Fascicolo causa = Causa("101", "Rossi Mario — Bianchi Srl", "Deposito comparsa di costituzione 10/01/2027", Udienza, Registrata);
        DatiFascicolo dati = CaseAgenda.BuildDatiFascicolo(causa);
        // As the main window opens the dialog: the case's hearings aligned first.
        servizio.AllineaUdienze([dati], DateOnly.FromDateTime(DateTime.Today), "apertura");
        int modifiche = 0;
        // The callback counts saves, and one insert click must call it exactly once.
        using var finestra = new DeadlineForm(servizio, dati, v => v.NomeBreve, () => modifiche++);
        finestra.Show();
        var suggerimenti = Campo<ListBox>(finestra, "_suggerimenti");
        var griglia = Campo<DataGridView>(finestra, "_griglia");
        var eventi = Campo<ComboBox>(finestra, "_sceltaEvento");
        // The grid fills only after the form is shown, so the test waits for it.
        Assert.True(Sta.Attendi(() => griglia.Rows.Count > 0));

        // Another event of the history, then the hearing: the rules the hearing triggers are offered, the suited first.
        eventi.SelectedIndex = 1;
        // The other event triggers no rule here, so the grid empties.
        Assert.Equal(0, griglia.Rows.Count);
        eventi.SelectedIndex = 0;
        Assert.Equal(Udienza, ((EventoStorico)eventi.SelectedItem).Descrizione);
        Assert.StartsWith(Texts.Oo(), suggerimenti.SelectedItem!.ToString());
        // In this grid, each row's Tag is a rule id.
        string[] regole = [.. griglia.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Tag!)];
        Assert.Equal(["cpc-166", "cpc-171ter-1", "cpc-171ter-2", "cpc-171ter-3"], regole);
        string[] date = [.. griglia.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[Texts.BB()].Value)];
        Assert.Equal(["04/02/2027", "05/03/2027", "26/03/2027", "05/04/2027"], date);
        // The first memory is already in the registry on that day: flagged and unticked.
        DataGridViewRow memoria = griglia.Rows[1];
        // Texts.aZ() is the tick column. This row starts unticked, and its note is Texts.BO()
        // followed by the registered text.
        Assert.Equal(false, memoria.Cells[Texts.aZ()].Value);
        Assert.Equal(Texts.BO() + "deposito memoria, art. 171-ter; n. 1 c.p.c.", memoria.Cells[Texts.Bb()].Value);

        // Only ticked rows reach the agenda, which is why cpc-171ter-1 is missing below.
        Campo<Button>(finestra, "_inserisci").PerformClick();

        Assert.Equal(1, modifiche);
        // Each agenda entry points to a proposal, and the proposal names its rule.
        string Regola(string id) => servizio.Archivio.Proposte.Single(p => p.Id == id).RegolaId;
        Assert.Equal(["cpc-166", "cpc-171ter-2", "cpc-171ter-3"], servizio.Voci().OrderBy(v => v.Data).Select(v => Regola(v.PropostaId!)));
        // What the hearing proposed by itself on opening is the same deadline, not a second one.
        Assert.Equal(regole, Campo<DataGridView>(finestra, "_lavoro").Rows.Cast<DataGridViewRow>().Select(r => Regola((string)r.Tag!)));
    });

    /// <summary>
    /// The case's work list: confirm one proposal, complete a judge's term in two passes, then
    /// reject it.
    /// </summary>
    [Fact]
    public void LElencoDelFascicoloConfermaCompletaERespinge() => Sta.Run(() =>
    {
        ServizioApp servizio = Approvato(Cartella());
        Fascicolo causa = Causa("102", "Rossi Mario — Bianchi Srl", Udienza, "Ordinanza 10/02/2027 - assegna termine per note");
        DatiFascicolo dati = CaseAgenda.BuildDatiFascicolo(causa);
        // The hearing proposes its deadlines by itself; a judge's term waits for the communication and the days.
        servizio.AllineaUdienze([dati], new DateOnly(2027, 1, 1), "registro");
        servizio.MettiInAgenda(dati, new DateOnly(2027, 2, 10), "ordinanza", null, [new ServizioApp.Richiesta("cpc-152", null, "")], []);
        // Saved before the form opens, so the window reads the proposals the service already
        // holds.
        servizio.Salva();
        using var finestra = new DeadlineForm(servizio, dati, v => v.NomeBreve, () => { });
        finestra.Show();
        var lavoro = Campo<DataGridView>(finestra, "_lavoro");
        // Five rows: the hearing's four rules, as in the first test, plus the cpc-152 term.
        Assert.True(Sta.Attendi(() => lavoro.Rows.Count == 5));
        // The proposal is looked up again on every call, because its state changes after each
        // click.
        Proposta Di(string regola) => servizio.Proposte(dati).Single(p => p.RegolaId == regola);
        void Scegli(string regola)
        {
            lavoro.ClearSelection();
            // Rows are matched by the proposal id stored in Tag, not by rule id.
            lavoro.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag! == Di(regola).Id).Selected = true;
        }

        Scegli("cpc-166");
        Campo<Button>(finestra, "_conferma").PerformClick();
        // After cpc-166 is confirmed, the agenda must hold four entries.
        Assert.Equal(4, servizio.Voci().Count());

        Scegli("cpc-152");
        // Completing with only the communication date opens a single window.
        Assert.Equal(1, Rispondendo(Campo<Button>(finestra, "_completa").PerformClick, DialogResult.Cancel, "12/02/2027"));
        Scegli("cpc-152");
        // The second pass opens two windows, for the days and a note. Twenty days counted from the
        // communication date entered before give the date asserted next.
        Assert.Equal(2, Rispondendo(Campo<Button>(finestra, "_completa").PerformClick, DialogResult.Cancel, "20", "fissato a verbale"));
        Assert.Equal(new DateOnly(2027, 3, 4), Di("cpc-152").Data);
        Assert.Equal(StatoIstruttoria.Registrata, Di("cpc-152").Istruttoria);

        Scegli("cpc-152");
        // Rejecting asks for confirmation, answered Yes. The proposal becomes Annullata and leaves
        // the list, so five rows become four.
        Rispondendo(Campo<Button>(finestra, "_togli").PerformClick, DialogResult.Yes);
        Assert.Equal(StatoIstruttoria.Annullata, Di("cpc-152").Istruttoria);
        Assert.Equal(4, lavoro.Rows.Count);
    });

    /// <summary>
    /// With the catalogue unapproved, the banner shows and no suggestion is offered until the
    /// banner's button approves it.
    /// </summary>
    [Fact]
    public void IlBannerApprovaIlCatalogoDiSerie() => Sta.Run(() =>
    {
        string cartella = Cartella();
        var servizio = new ServizioApp(cartella, Sistema.Pct, "prova");
        DatiFascicolo dati = CaseAgenda.BuildDatiFascicolo(Causa("103", "Rossi Mario — Bianchi Srl", Udienza));
        using var finestra = new DeadlineForm(servizio, dati, v => v.NomeBreve, () => { });
        finestra.Show();
        var banner = Campo<FlowLayoutPanel>(finestra, "_bannerCatalogo");
        Assert.True(Sta.Attendi(() => banner.Visible));
        Assert.Empty(Campo<ListBox>(finestra, "_suggerimenti").Items);

        // One question, no warning: every calendar, policy (its expected cases hold) and rule is approved.
        Assert.Equal(1, Rispondendo(banner.Controls.OfType<Button>().First().PerformClick, DialogResult.Yes));

        // Afterwards the banner hides, nothing is left to approve and suggestions appear.
        Assert.False(banner.Visible);
        Assert.Empty(servizio.DaApprovare());
        Assert.NotEmpty(Campo<ListBox>(finestra, "_suggerimenti").Items);
        // A new service on the same folder sees the approval: its active rules number exactly the
        // catalogue's non-demonstration rules.
        Assert.Equal(servizio.Catalogo.Regole.Count(r => !r.Dimostrativa),
            new ServizioApp(cartella, Sistema.Pct, "prova").RegoleAttive.Count());
    });

    [Fact]
    public void LaFinestraDelCatalogoApprovaSospendeERiverificaICasiAttesi() => Sta.Run(() =>
    {
        var servizio = new ServizioApp(Cartella(), Sistema.Pct, "prova");
        using var finestra = new RuleCatalogForm(servizio);
        finestra.Show();
        var griglia = Tutti(finestra).OfType<DataGridView>().Single();
        var dettaglio = Tutti(finestra).OfType<TextBox>().Single();
        // Buttons are used by position in tree order: approve selected, approve all, suspend.
        Button[] pulsanti = [.. Tutti(finestra).OfType<Button>()];
        Assert.True(Sta.Attendi(() => griglia.Rows.Count > 0));
        DataGridViewRow Riga(Func<object, bool> quale) => griglia.Rows.Cast<DataGridViewRow>().First(r => quale(r.Tag!));
        void Scegli(Func<object, bool> quale)
        {
            griglia.ClearSelection();
            Riga(quale).Selected = true;
        }

        // The policy's detail re-checks its expected cases against its calendar.
        Scegli(o => o is PoliticaComputo);
        Assert.Contains(Texts.PolicyConsistent(), dettaglio.Text);

        // Approve selected: the calendar only (a policy before its calendar would be refused).
        Scegli(o => o is CalendarioFestivo);
        Rispondendo(pulsanti[0].PerformClick, DialogResult.Yes);
        Assert.True(servizio.Catalogo.Calendari[0].Approvato);
        Assert.False(servizio.Catalogo.Politiche[0].Approvata);

        // Approve all pending.
        Assert.Equal(1, Rispondendo(pulsanti[1].PerformClick, DialogResult.Yes));
        Assert.Empty(servizio.DaApprovare());

        // Suspend a rule in force, with a reason.
        Scegli(o => o is Regola { Id: "cpc-327" });
        // The reason goes into the window's text box; any window without one gets Cancel.
        Rispondendo(pulsanti[2].PerformClick, DialogResult.Cancel, "orientamento da verificare");
        Regola sospesa = servizio.Catalogo.Regole.Single(r => r.Id == "cpc-327");
        Assert.Equal(StatoEditoriale.Sospesa, sospesa.Stato);
        Assert.Equal("orientamento da verificare", sospesa.Approvazioni.Last().Nota);
        // A suspended rule drops out of the active rules.
        Assert.DoesNotContain(sospesa, servizio.RegoleAttive);
    });

    [Fact]
    public void LaSchedaScadenzeElencaUdienzeScadenzeEAgendaPerDataECercaSenzaAccenti() => Sta.Run(() =>
    {
        ServizioApp servizio = CaseAgenda.GetOrCreateService(Cartella(), "prova");
        servizio.ApprovaCatalogo("prova");
        Fascicolo prima = Causa("104", "Rossi Mario — Bianchi Srl", "Udienza 20/05/2027 alle ore: 09.30 - sez. 2 - prima comparizione", Registrata);
        Fascicolo seconda = Causa("105", "Verdi Anna — Società Àlfa Srl", "Udienza 12/01/2027 - sez. 1 - discussione");
        servizio.MettiInAgenda(CaseAgenda.BuildDatiFascicolo(prima), new DateOnly(2027, 5, 20), "udienza", null,
            [new ServizioApp.Richiesta("cpc-171ter-3", null, "")], []);
        using var scheda = new DeadlinePanel();
        var griglia = Campo<DataGridView>(scheda, "grid");
        // Each row is rendered from columns 1, 3 and 7: date, kind and case reference.
        string[] Righe() => [.. griglia.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[1].Value} {r.Cells[3].Value} {r.Cells[7].Value}")];

        scheda.LoadCases([prima, seconda]);

        // Rows from both cases are sorted together by date: hearings, the registered deadline and
        // the agenda entry.
        Assert.Equal([
            "12/01/2027 " + Texts.jV() + " SICC 105/2026",
            "05/03/2027 " + Texts.BB() + " SICC 104/2026",
            "10/05/2027 " + Texts.BB() + " SICC 104/2026",
            "20/05/2027 " + Texts.jV() + " SICC 104/2026"], Righe());
        // The search ignores accents and case, so the unaccented text matches only the second
        // case's accented party name.
        Campo<RuleSearchBox>(scheda, "searchBox").Input.Text = "societa alfa";
        Assert.Equal(["12/01/2027 " + Texts.jV() + " SICC 105/2026"], Righe());
    });

    [Fact]
    public void IlRitoDelFascicoloVieneDalleRigheDelRegistro()
    {
        ServizioApp servizio = Approvato(Cartella());
        Fascicolo causa = Causa("108", "Rossi Mario — Bianchi Srl", Udienza);
        // The rite is taken from the "Rito:" line among the registry's detail lines.
        causa.Dettaglio = ["Giudice: VERDI ANNA", "Oggetto: licenziamento (300)", "Rito: RITO DEL LAVORO"];
        DatiFascicolo dati = CaseAgenda.BuildDatiFascicolo(causa);

        servizio.AllineaUdienze([dati], DateOnly.FromDateTime(DateTime.Today), "registro");

        Assert.Equal("lavoro", CatalogoCivile.RitoFascicolo(dati.Registro, dati.Rito));
        // The hearing's ordinary-rite memories are not proposed for a labour case.
        Assert.Empty(servizio.Proposte(dati));
    }

    /// <summary>
    /// Each row becomes one expected case of a policy, and an empty result from the check means the
    /// engine reached atteso. For example, a 10-day forward term from the 1st, start day not
    /// counted, ends on the 11th; with free days both ends are excluded, so it ends on the 12th.
    /// </summary>
    [Theory]
    [InlineData("2027-03-01", 10, Unita.Giorni, Direzione.Avanti, false, false, "2027-03-11")]   // the start day is not counted
    [InlineData("2027-03-01", 10, Unita.Giorni, Direzione.Avanti, true, false, "2027-03-12")]    // free days: both ends excluded
    [InlineData("2027-05-31", 1, Unita.Mesi, Direzione.Avanti, false, false, "2027-06-30")]      // no 31 June: the month's last day
    [InlineData("2027-03-25", 20, Unita.Giorni, Direzione.Indietro, false, false, "2027-03-05")] // backward
    [InlineData("2027-07-20", 30, Unita.Giorni, Direzione.Avanti, false, true, "2027-09-20")]    // August not counted; 19/09 is a Sunday
    [InlineData("2027-05-23", 10, Unita.Giorni, Direzione.Avanti, false, false, "2027-06-03")]   // 2 June: moved forward
    [InlineData("2027-06-12", 10, Unita.Giorni, Direzione.Indietro, false, false, "2027-06-01")] // 2 June backward: moved back
    [InlineData("2027-03-19", 10, Unita.Giorni, Direzione.Avanti, false, false, "2027-03-30")]   // Easter Monday (Easter: 28/03/2027)
    public void IlComputoDeiTermini(string evento, int quantita, Unita unita, Direzione direzione, bool liberi, bool sospensione, string atteso)
    {
        // The holidays come from the first calendar of a fresh catalogue.
        CalendarioFestivo calendario = new ServizioApp(Cartella(), Sistema.Pct, "prova").Catalogo.Calendari[0];
        // In this policy, Saturday counts as a holiday.
        var politica = new PoliticaComputo
        {
            SabatoFestivo = true,
            CasiAttesi = [new CasoAtteso
            {
                Id = "caso", Quantita = quantita, Unita = unita, Direzione = direzione, GiorniLiberi = liberi, Sospensione = sospensione,
                Evento = DateOnly.FromDateTime(DateTime.Parse(evento)), Atteso = DateOnly.FromDateTime(DateTime.Parse(atteso)),
            }],
        };
        Assert.Empty(Motore.VerificaCasiAttesi(politica, calendario));
    }

    [Fact]
    public void UnPassaggioDelCatalogoNonConsentitoERifiutato()
    {
        var servizio = new ServizioApp(Cartella(), Sistema.Pct, "prova");
        Regola bozza = servizio.Catalogo.Regole[0];
        // A draft rule cannot be activated directly. The call throws, and the rule's state stays
        // Bozza.
        Assert.Throws<ErroreScadenze>(() => servizio.Catalogo.Attiva(bozza.Id, bozza.Versione, "prova", servizio.Aut));
        Assert.Equal(StatoEditoriale.Bozza, bozza.Stato);
    }

    [Fact]
    public void LaProvaDaUnaPropostaPerRichiestaInOrdineENonSalva()
    {
        string cartella = Cartella();
        ServizioApp servizio = Approvato(cartella);
        string salvato = File.ReadAllText(Path.Combine(cartella, "scadenze.json"));
        DatiFascicolo dati = CaseAgenda.BuildDatiFascicolo(Causa("106", "Rossi Mario — Bianchi Srl", Udienza));

        // Requests come back as proposals in the order they were asked for, and an unknown rule
        // still yields a proposal, one carrying conflicts.
        List<Proposta> prova = servizio.Prova(dati, new DateOnly(2027, 4, 15), "udienza",
            [new("cpc-171ter-3", null, ""), new("sconosciuta", null, ""), new("cpc-166", null, "")], []);

        Assert.Equal(["cpc-171ter-3", "sconosciuta", "cpc-166"], prova.Select(p => p.RegolaId));
        // cpc-171ter-3, counted back from the hearing, lands ten days earlier.
        Assert.Equal(new DateOnly(2027, 4, 5), prova[0].Data);
        Assert.NotEmpty(prova[1].Conflitti);
        // Nothing is kept: the service holds no proposal, and the saved JSON is unchanged
        // character for character.
        Assert.Empty(servizio.Proposte(dati));
        Assert.Equal(salvato, File.ReadAllText(Path.Combine(cartella, "scadenze.json")));
    }

    [Fact]
    public void LeChiaviDellAgendaRestanoQuandoLaDataSiRicalcolaESiRicarica()
    {
        string cartella = Cartella();
        ServizioApp servizio = Approvato(cartella);
        // A hearing in September: counted backward, the term crosses August, so the date waits for the fact.
        DatiFascicolo dati = CaseAgenda.BuildDatiFascicolo(Causa("107", "Rossi Mario — Bianchi Srl"));
        servizio.MettiInAgenda(dati, new DateOnly(2027, 9, 20), "udienza", null, [new("cpc-171ter-2", null, "")], []);
        VoceAgenda prima = servizio.Voci().Single();
        // The entry is marked to review because its date depends on the fact not yet set.
        Assert.True(prima.DaRivedere);

        // Setting the fact recomputes the date.
        servizio.Scadenzario.ImpostaFatto("prova", dati.Rif, Texts.Bp(), Texts.Q());
        servizio.Salva();

        VoceAgenda dopo = servizio.Voci().Single();
        Assert.NotEqual(prima.Data, dopo.Data);
        // The entry's key survives both the recomputation and a reload from disk by a new service.
        Assert.Equal(prima.Chiave, dopo.Chiave);
        Assert.Equal(prima.Chiave, new ServizioApp(cartella, Sistema.Pct, "prova").Voci().Single().Chiave);
    }
}

/// <summary>
/// Tests in the scadenze collection never run in parallel with one another.
/// </summary>
[CollectionDefinition("scadenze")]
public sealed class ScadenzeCollection;
