/*
 * Drives MainForm on an STA thread through Sta.Run. Apri stores one case with a hearing and a
 * deadline in a temporary archive, shows the form and pumps messages. Private fields are reached
 * by reflection through Campo, and buttons are found by their localized text. Modal dialogs are
 * answered by callbacks handed to Finestre.Durante together with the click and a condition to wait
 * for.
 */
using System.Diagnostics;
using System.Reflection;
using App.CalendarSync;
using Localization;
using PctCore.Dati;
using PctDesktop;

namespace PctTests.Desktop;

/// <summary>The calendar as the main window joins it: the iCalendar file, the Google tab and buttons, the case folder.</summary>
[Collection("stand-ins")]
public class CalendarioFromMainTests : IDisposable
{
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-main-calendario-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Both the stored events and the expected ICS lines are computed from this one value, so they
    /// always agree.
    /// </summary>
    private static readonly DateTime Giorno = DateTime.Today.AddDays(30);
    public void Dispose() { try { Directory.Delete(_cartella, true); } catch (IOException) { } }

    /// <summary>
    /// Reads an instance field by name, public or not. A wrong name makes GetField return null, and
    /// the GetValue call then throws NullReferenceException.
    /// </summary>
    static T Campo<T>(object o, string nome) =>
        (T)o.GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o)!;

    /// <summary>
    /// Throws if no GlyphButton under dove has exactly this text.
    /// </summary>
    static GlyphButton Bottone(Control dove, string testo) => Finestre.Tutti(dove).OfType<GlyphButton>().First(b => b.Text == testo);

    /// <summary>Brings the tab forward (a hidden button does not click).</summary>
    static void Mostra(MainForm f, string scheda)
    {
        Campo<TabControl>(f, "mainTabs").SelectedTab = Campo<TabPage>(f, scheda);
        Application.DoEvents();
    }

    /// <summary>
    /// The form must have exactly one StatusStrip; its first item holds the status message.
    /// </summary>
    static string Stato(MainForm f) => Finestre.Tutti(f).OfType<StatusStrip>().Single().Items[0].Text;

    /// <summary>Answers a file dialog as a person would: types the file's path as its name and presses Save/Open.</summary>
    static Func<Form, bool> Scegli(string percorso) => finestra =>
    {
        // A file dialog is recognised by its editable combo box. Any other window returns false
        // and is left unanswered.
        if (Finestre.Tutti(finestra).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown) is not { } nome) return false;
        nome.Text = percorso;
        ((IButtonControl)finestra.AcceptButton).PerformClick();
        return true;
    };

    private MainForm Apri()
    {
        new Archivio(_cartella).SalvaFascicoli([new Fascicolo
        {
            Corte = "Tribunale di Bologna", Registro = "SICC", Numero = "302", Anno = "2026", Depositato = "10/01/2026",
            Parti = "ROSSI MARIO contro BIANCHI COSTRUZIONI SRL", Proponente = "ROSSI MARIO", Resistente = "BIANCHI COSTRUZIONI SRL",
            Eventi = [
                new Evento { Data = $"{Giorno:dd/MM/yyyy}", Descrizione = $"Udienza {Giorno:dd/MM/yyyy} alle ore: 09.30 - sez. 1 - prima comparizione" },
                new Evento { Data = $"{Giorno.AddDays(-10):dd/MM/yyyy}", Descrizione = $"Scadenza {Giorno.AddDays(-10):dd/MM/yyyy} - deposito note" },
            ],
        }]);
        var f = new MainForm(_cartella);
        f.Show();
        Application.DoEvents();
        return f;
    }

    [Theory]
    [InlineData("tabOffices", "calendarPanel", nameof(Texts.Lh))]
    [InlineData("tabDeadlines", "deadlinesView", nameof(Texts.jK))]
    [InlineData("casesTab", "caseList", nameof(Texts.jZ))]
    public void LeVociSiEsportanoNelFileIcsScelto(string pagina, string scheda, string bottone) => Sta.Run(() =>
    {
        using MainForm f = Apri();
        Mostra(f, pagina);
        string ics = Path.Combine(_cartella, "udienze.ics");
        // Each tab keeps its export button in a different container: the deadlines filter panel,
        // the case list toolbar, or the calendar panel itself.
        Control dove = scheda switch
        {
            "deadlinesView" => Campo<DeadlinePanel>(f, scheda).FilterPanel,
            "caseList" => Campo<CaseDeskControl>(f, scheda).ToolbarPanel,
            _ => Campo<Control>(f, scheda),
        };

        // The button text comes from invoking the Texts method named by the parameter, since
        // InlineData carries only the name.
        Finestre.Durante(Bottone(dove, (string)typeof(Texts).GetMethod(bottone)!.Invoke(null, null)!).PerformClick, () => File.Exists(ics), Scegli(ics));

        string testo = File.ReadAllText(ics);
        Assert.Contains($"DTSTART:{Giorno:yyyyMMdd}T093000\r\n", testo);
        Assert.Contains($"DTSTART;VALUE=DATE:{Giorno.AddDays(-10):yyyyMMdd}\r\n", testo);
        // The 2 in the status message is the number of events exported: the hearing and the
        // deadline.
        Assert.Equal($"{Texts.ik()}2{Texts.iL()}{ics}{Texts.ao()}", Stato(f));
    });

    [Fact]
    public void GoogleSiCollegaDallaSchedaESiRisincronizzaDalleScadenze() => Sta.Run(() =>
    {
        int porta = StandIns.PortaLibera();
        using Process google = StandIns.Avvia(porta, Path.Combine("google", "server.py"), "--port", porta.ToString(), "--data", Path.Combine(_cartella, "google", "dati.json"));
        Environment.SetEnvironmentVariable("PCT_GOOGLE_API", $"http://127.0.0.1:{porta}/calendar/v3");
        try
        {
            using MainForm f = Apri();
            var scheda = Campo<CalendarSyncPanel>(f, "calendarPanel");
            Mostra(f, "tabOffices");
            string Esito(int creati, int aggiornati, int invariati) =>
                $"{Texts.QG()}{creati}{Texts.nH()}{aggiornati}{Texts.nh()}{invariati}{Texts.nI()}0{Texts.ni()}{Texts.ao()}";
            // The calendar picker gets "Udienze"; the question and the summary get Yes/OK.
            Func<Form, bool> risposte = finestra =>
            {
                if (Finestre.Tutti(finestra).OfType<ListBox>().FirstOrDefault() is not { } calendari) finestra.DialogResult = DialogResult.Yes;
                else
                {
                    calendari.SelectedIndex = calendari.Items.IndexOf("Udienze");
                    finestra.DialogResult = DialogResult.OK;
                }
                return true;
            };
            // The connect button opens a file dialog answered with the client_secret.json path.
            // The wait ends once CredentialStore reports credentials.
            Finestre.Durante(Bottone(scheda, Texts.LG()).PerformClick, () => CredentialStore.CredenzialiPresenti, Scegli(Path.Combine(_cartella, "google", "client_secret.json")));

            // The first sync must create both events (2 created, 0 updated, 0 unchanged) and save
            // the chosen calendar in the settings.
            Finestre.Durante(Bottone(scheda, Texts.Le()).PerformClick, () => Stato(f) == Esito(2, 0, 0), risposte);
            Assert.Equal(Esito(2, 0, 0), Stato(f));
            Assert.Equal("Udienze", PctSettings.Load(new Archivio(_cartella)).Calendario);

            // The hearing changes in the registry; the deadlines tab's sync updates that event alone.
            Evento udienza = Campo<CaseDeskControl>(f, "caseList").Fascicoli.Single().Eventi[0];
            // Only the stored hearing text changes, so the second sync must update one event and
            // leave the deadline unchanged.
            udienza.Descrizione = udienza.Descrizione.Replace("prima comparizione", "discussione");
            Mostra(f, "tabDeadlines");
            Finestre.Durante(Bottone(Campo<DeadlinePanel>(f, "deadlinesView").FilterPanel, Texts.jj()).PerformClick, () => Stato(f) == Esito(0, 1, 1), risposte);
            Assert.Equal(Esito(0, 1, 1), Stato(f));
        }
        finally { google.Kill(); }
    });

    [Fact]
    public void LaCartellaDelFascicoloSiScegliePerNomeNellaCartellaDellePraticheESiRicorda() => Sta.Run(() =>
    {
        using MainForm f = Apri();
        // Two subfolders exist, and only the one named after the case's parties must be offered.
        string pratiche = Path.Combine(_cartella, "pratiche"), trovata = Path.Combine(pratiche, "Rossi Mario c. Bianchi Costruzioni");
        Directory.CreateDirectory(trovata);
        Directory.CreateDirectory(Path.Combine(pratiche, "Verdi Anna"));
        var scheda = Campo<CalendarSyncPanel>(f, "calendarPanel");
        Mostra(f, "tabOffices");
        Campo<TextBox>(scheda, "casesFolderTextBox").Text = pratiche;
        // The button stores the typed path; the wait ends once the settings read back from the
        // archive hold it.
        Finestre.Durante(Bottone(scheda, Texts.kY()).PerformClick, () => PctSettings.Load(new Archivio(_cartella)).CartellaPratiche == pratiche);
        Mostra(f, "casesTab");
        var lista = Campo<CaseDeskControl>(f, "caseList");
        lista.SelectCaseByKey(lista.Fascicoli.Single().Chiave);
        var offerte = new List<object>();

        // Captures every item of the picker's list and answers OK.
        Finestre.Durante(Bottone(lista, Texts.IY()).PerformClick, () => offerte.Count > 0, finestra =>
        {
            offerte.AddRange(Finestre.Tutti(finestra).OfType<ListBox>().Single().Items.Cast<object>());
            finestra.DialogResult = DialogResult.OK;
            return true;
        });

        Assert.Equal(["Rossi Mario c. Bianchi Costruzioni"], offerte);
        // The archive must end up mapping the case to exactly the found folder.
        Assert.True(Sta.Attendi(() => new Archivio(_cartella).CartelleAbbinate().Values.SequenceEqual([trovata])));
    });
}
