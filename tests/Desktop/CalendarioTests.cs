/*
 * Checks the calendar features along three paths: the iCalendar text that
 * CalendarExport.BuildIcsCalendar builds from sample cases, a two-round sync through
 * CredentialStore against a local server started with StandIns.Avvia, and CaseNameMatcher ranking
 * folder names against a case's parties. The sample cases come from ScadenzeTests.Causa, with
 * event text that puts a hearing or a deadline on Giorno, so every date assertion is relative to
 * today. The class belongs to the "scadenze" collection, so xUnit never runs it in parallel with
 * other tests in that collection.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using App.CalendarSync;
using PctCore.Dati;
using PctDesktop;

namespace PctTests.Desktop;

/// <summary>The calendar: the iCalendar export, the Google sync (against the stand-in) and the case folder matching.</summary>
[Collection("scadenze")]
public class CalendarioTests
{
    /// <summary>
    /// Twenty days ahead keeps every generated date in the future on whatever day the tests run;
    /// the deadline falls five days after it.
    /// </summary>
    static readonly DateTime Giorno = DateTime.Today.AddDays(20);

    /// <summary>
    /// The event text carries the date and the '09.30' time, which the export must turn into a
    /// timed event; the discussion text comes last, so a test can put ';' and ',' into it.
    /// </summary>
    static Fascicolo Udienza(string numero, string discussione) => ScadenzeTests.Causa(numero, "Rossi Mario — Bianchi Srl",
        $"Udienza {Giorno:dd/MM/yyyy} alle ore: 09.30 - sez. 2 - {discussione}");

    /// <summary>
    /// A deadline with a date but no time, which the export writes as an all-day event; its text
    /// already holds ',' and ';' to exercise escaping.
    /// </summary>
    static Fascicolo Scadenza(string numero) => ScadenzeTests.Causa(numero, "Verdi Anna — Neri Spa",
        $"Scadenza {Giorno.AddDays(5):dd/MM/yyyy} - deposito memoria, art. 171-ter; n. 1 c.p.c.");

    [Fact]
    public void LEsportazioneIcsEValida()
    {
        List<Fascicolo> casi = [Udienza("201", "prima comparizione; trattazione, con testi"), Scadenza("202")];

        (string ics, int eventi) = CalendarExport.BuildIcsCalendar(casi, new PctSettings());

        // One event per case: the hearing and the deadline.
        Assert.Equal(2, eventi);
        // Every line break must be CRLF: a lone CR or a lone LF matches the pattern and fails the
        // test.
        Assert.DoesNotMatch(new Regex("\r(?!\n)|(?<!\r)\n"), ics);
        Assert.EndsWith("\r\n", ics);
        // The final CRLF is trimmed before splitting so that no empty last line is counted; every
        // physical line must then be 1 to 75 UTF-8 bytes, and at least one continuation line must
        // start with a space, which proves that long lines were folded.
        string[] fisiche = ics.Substring(0, ics.Length - 2).Split(["\r\n"], StringSplitOptions.None);
        Assert.All(fisiche, riga => Assert.InRange(Encoding.UTF8.GetByteCount(riga), 1, 75));
        Assert.Contains(fisiche, riga => riga.StartsWith(" "));
        // Removing each CRLF that is followed by a space unfolds the text back into logical lines
        // before the content checks.
        string[] righe = ics.Replace("\r\n ", "").Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries);
        // Exactly one calendar, wrapping two events in order.
        Assert.Equal(["BEGIN:VCALENDAR", "BEGIN:VEVENT", "END:VEVENT", "BEGIN:VEVENT", "END:VEVENT", "END:VCALENDAR"],
            righe.Where(r => r.StartsWith("BEGIN:") || r.StartsWith("END:")));
        // The whole line must match, so the hearing starts at 09:30 on Giorno with no time zone
        // parameter or suffix.
        Assert.Contains($"DTSTART:{Giorno:yyyyMMdd}T093000", righe);
        // The default title template names the time, the case and the parties.
        Assert.Contains(righe, r => r.StartsWith("SUMMARY:09:30 - ") && r.Contains(@"SICC 201/2026\, Rossi Mario C/ Bianchi Srl"));
        // All-day deadline: DTEND is the day after DTSTART (Giorno+5 to Giorno+6), because an
        // iCalendar end date is exclusive.
        Assert.Contains($"DTSTART;VALUE=DATE:{Giorno.AddDays(5):yyyyMMdd}", righe);
        Assert.Contains($"DTEND;VALUE=DATE:{Giorno.AddDays(6):yyyyMMdd}", righe);
        // Text values escape ';' and ',' and carry no raw line break.
        Assert.Contains(righe, r => r.StartsWith("DESCRIPTION:") && r.Contains(@"prima comparizione\; trattazione\, con testi"));
        Assert.Contains(righe, r => r.StartsWith("DESCRIPTION:") && r.Contains(@"deposito memoria\, art. 171-ter\; n. 1 c.p.c."));
        // In a text value, every ',' or ';' must follow a backslash; only the part after the first
        // colon is checked, so the property name is left out.
        Assert.All(righe.Where(r => Regex.IsMatch(r, "^(SUMMARY|LOCATION|DESCRIPTION):")),
            r => Assert.DoesNotMatch(new Regex(@"(?<!\\)[,;]"), r.Substring(r.IndexOf(':') + 1)));
        // The UID stays the same from one export to the next.
        string[] Uid(string testo) => [.. Regex.Matches(testo, "^UID:.*$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Value)];
        // Building twice from the same cases must give the same UID lines, so a calendar that
        // imports the file again can match its events by UID.
        Assert.Equal(Uid(ics), Uid(CalendarExport.BuildIcsCalendar(casi, new PctSettings()).Item1));
    }

    /// <summary>On the forms' thread queue: the main window's tests set the same connection folder and address.</summary>
    [Fact]
    public void LaSincronizzazioneAggiornaSoloLaVoceCambiata() => Sta.Run(() => Task.Run(Sincronizza).GetAwaiter().GetResult());

    /// <summary>
    /// Points CredentialStore at the local server through PCT_GOOGLE_API, imports the client secret
    /// from the data folder, connects, and then syncs the same three cases twice, changing one
    /// description between the two runs.
    /// </summary>
    static async Task Sincronizza()
    {
        string dati = ScadenzeTests.Cartella();
        // A free port lets the server start without clashing with another listener.
        int porta = StandIns.PortaLibera();
        using Process google = StandIns.Avvia(porta, Path.Combine("google", "server.py"), "--port", porta.ToString(), "--data", Path.Combine(dati, "google.json"));
        try
        {
            Environment.SetEnvironmentVariable("PCT_GOOGLE_API", $"http://127.0.0.1:{porta}/calendar/v3");
            CredentialStore.Cartella = ScadenzeTests.Cartella();
            CredentialStore.ImportaCredenziali(Path.Combine(dati, "client_secret.json"));
            await new CredentialStore().CollegaAsync(default);
            var impostazioni = new PctSettings();
            List<Fascicolo> casi = [Udienza("203", "prima comparizione"), Udienza("204", "discussione"), Scadenza("205")];

            EsitoSincronizzazione primo = await new CredentialStore().SincronizzaAsync(casi, impostazioni);
            // Only the second case's first event changes, and that change is what the second round
            // must detect.
            casi[1].Eventi[0].Descrizione = casi[1].Eventi[0].Descrizione.Replace("discussione", "discussione orale");
            EsitoSincronizzazione secondo = await new CredentialStore().SincronizzaAsync(casi, impostazioni);

            // The first round creates all three events; the second updates only the changed one
            // and leaves the other two unchanged, removing nothing.
            Assert.Equal((3, 0, 0, 0), (primo.Creati, primo.Aggiornati, primo.Invariati, primo.Tolti));
            Assert.Equal((0, 1, 2, 0), (secondo.Creati, secondo.Aggiornati, secondo.Invariati, secondo.Tolti));
            Assert.Empty(secondo.Errori);
            // Three ids are still recorded after both rounds, so the update changed the existing
            // event instead of adding a new one.
            Assert.Equal(3, CredentialStore.IdSincronizzati().Count);
        }
        finally { google.Kill(); }
    }

    [Fact]
    public void LaCartellaDelFascicoloSiTrovaDalNomeDellaParte()
    {
        var causa = new Fascicolo
        {
            Corte = "Tribunale di Bologna", Registro = "SICC", Numero = "206", Anno = "2026",
            Proponente = "ROSSI MARIO", Resistente = "BIANCHI COSTRUZIONI SRL", Parti = "ROSSI MARIO contro BIANCHI COSTRUZIONI SRL",
        };

        // Only one of the four folder names carries words from both parties, so it is the single
        // match; the expected candidates keep only names that share a party word, that best match
        // first, and leave out the name with no party word.
        CaseMatch esito = CaseNameMatcher.BuildCaseMatch(causa, ["Verdi Anna", "Rossi Luca", "Bianchi", "Rossi Mario c. Bianchi Costruzioni"]);

        Assert.Equal("Rossi Mario c. Bianchi Costruzioni", esito.Unica);
        Assert.Equal(["Rossi Mario c. Bianchi Costruzioni", "Bianchi", "Rossi Luca"], esito.Candidate);
    }
}
