/*
 * Turns case files into calendar entries and an iCalendar text. BuildAgendaItems walks each case's
 * hearings and, when the setting allows, its deadline events and agenda entries from a given day.
 * It fills the user's title template through BuildPlaceholders and ApplyPlaceholders, and gives
 * each entry a SHA-1 id built from the case key plus a date or text, so repeated exports produce
 * the same ids. Judge names are shortened by ShortenPartyName, which reads the static
 * TrailingWords set that BuildAgendaItems recomputes from all judges on every call.
 * BuildIcsCalendar keeps open entries from today onward, escapes their text and folds every output
 * line to 75 octets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using Localization;

using PctCore.Dati;

using PctDesktop;

using StudioDesk.Scadenze;

namespace App.CalendarSync;

public static class CalendarExport {
    public const string PlaceholderTemplate = "{ora}  {ufficio} (Trib. Reggio di Calabria)  {ufficio_esteso}  {sez}  {rg} (CC 965/2026)  {attore}  {convenuto}  {parti}  {descrizione}  {giudice}";

    /// <summary>Applica le sigle alias salvate dall'utente e ricade sulle sigle standard del prodotto.</summary>
    public static string PersonalizedOrDefault(string corte,
            IReadOnlyDictionary<string, string>? personali = null) =>
        personali != null && personali.TryGetValue(corte, out string? sigla) && sigla.Trim() != "" ? sigla.Trim() : Testi.CorteBreve(corte);

    ///<summary>Identificativo stabile ricavato dall'hash del testo.</summary>
    public static string StableId(string testo) => "ph" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(testo))).ToLowerInvariant();

    ///<summary>Identificativo stabile: stesso fascicolo + stessa data.</summary>
    public static string CaseDateKey(Fascicolo caso, DateTime giorno) => StableId($"{caso.Chiave}|{giorno:yyyyMMdd}");

    ///<summary>Identificativo stabile dell'evento: fascicolo e descrizione.</summary>
    public static string EventKey(Fascicolo caso, Evento evento) => StableId(caso.Chiave + "|" + evento.Descrizione);

    ///<summary>Identificativo stabile della voce d'agenda del fascicolo.</summary>
    public static string AgendaEntryKey(Fascicolo caso, VoceAgenda voce) => StableId(caso.Chiave + "|AGENDA|" + voce.Chiave);

    ///<summary>
    /// Compone il titolo di un evento sostituendo i segnaposto. Se l'ora è vuota
    /// applica prima la pulizia del modello.
    ///</summary>
    public static string ApplyPlaceholders(string modello, IDictionary<string, string> valori) {
        // A blank template falls back to the default title, so the steps below always have text to
        // work on.
        if (string.IsNullOrWhiteSpace(modello)) modello = Texts.DefaultEventTitle();
        // With no time, a dash-separated {descrizione} is cut from the template before
        // substitution. This reads valori["ora"] directly, so the dictionary must contain that
        // key; BuildPlaceholders always adds it.
        if (string.IsNullOrEmpty(valori["ora"])) modello = Regex.Replace(modello, "\\s*[-–]\\s*\\{descrizione\\}", "");
        string titolo = modello;
        // Each entry replaces its own {key}. Keys absent from the dictionary are left for the next
        // step.
        foreach (var (chiave, valore) in valori) titolo = titolo.Replace("{" + chiave + "}", valore);
        // Any placeholder still left, meaning lowercase letters or underscores in braces, becomes
        // the case separator instead of staying visible.
        titolo = Regex.Replace(titolo, "\\{[a-z_]+\\}", Texts.CaseSeparator());
        // Removed placeholders leave runs of spaces; for example, "09:30  X   Y" collapses to
        // "09:30 X Y".
        titolo = Regex.Replace(titolo, "[ ]{2,}", " ");
        // Doubled dashes, en dashes or commas, and a comma followed by a dash, left where empty
        // values sat, become one separator. Trailing dashes, commas and spaces are then stripped.
        return Regex.Replace(titolo, "([\\-–,])\\1|,\\s*-", Texts.CaseSeparator())
            .Trim()
            .TrimEnd('-', ',', ' ');
    }

    /// <summary>Segnaposto calcolati dal fascicolo: ora, ufficio, sezione, ruolo, parti,
    /// descrizione e giudice.</summary>
    static Dictionary<string, string> BuildPlaceholders(Fascicolo caso, string ora, string sezione, string descrizione,
            PctSettings impostazioni) {
        // Keeps the text after the first nine characters of the first "Giudice:" line, or an empty
        // string when no such line exists.
        string dettaglio = caso.Dettaglio.FirstOrDefault(riga =>
                riga.StartsWith("Giudice:"))?[9..] ?? "";
        // The result depends on TrailingWords, which is only filled by BuildAgendaItems.
        string giudice = ShortenPartyName(dettaglio);
        // With no Proponente, the first half of Parti split once on " — " is used; with no
        // separator, that is the whole text.
        string attore = caso.Proponente != ""
            ? caso.Proponente
            : caso.Parti.Split(" — ", 2)[0];
        // The second half is used, or an empty string when Parti has no " — ".
        string convenuto = caso.Resistente != ""
            ? caso.Resistente
            : (caso.Parti.Split(" — ", 2).ElementAtOrDefault(1) ?? "");
        var valori = new Dictionary<string, string>() {
            ["ora"] = ora,
            ["ufficio"] = PersonalizedOrDefault(caso.Corte, impostazioni.SigleUffici),
            ["ufficio_esteso"] = caso.Corte,
            ["sez"] = sezione,
            ["rg"] = caso.Rg,
            ["attore"] = DistinctParties(attore),
            ["convenuto"] = DistinctParties(convenuto),
            ["parti"] = caso.Parti,
            ["descrizione"] = descrizione,
            ["giudice"] = giudice
        };
        // Alternate placeholder names reuse values already computed, so templates written with
        // either set of names resolve.
        valori["sede_cc"] = valori["ufficio"];
        valori["descrizione_cc"] = caso.Corte;
        valori["attori"] = valori["attore"];
        valori["convenuti"] = valori["convenuto"];
        // Both keys take the description passed in, not the parties.
        valori["parti_denominazioni"] = descrizione;
        valori["parti_cc"] = descrizione;
        return valori;
    }

    ///<summary> Parti distinte (senza distinzione tra maiuscole e minuscole), unite con " | ". </summary>
    static string DistinctParties(string parti) =>
        string.Join(" | ", parti.Split(',').Select(parte => parte.Trim()).Where(parte => parte != "").Distinct(StringComparer.OrdinalIgnoreCase));

    ///<summary>Descrizione dell'evento: ufficio, ruolo, sezione, parti, giudice e testo dell'incombente.</summary>
    static string BuildDescription(Fascicolo caso, string sezione, string testo) {
        // Parts are concatenated in this order. The section and judge parts carry their own
        // leading separator and vanish when absent. The judge part keeps the full "Giudice:" line.
        string[] parti = { caso.Corte, Texts.DescriptionSeparator(), caso.Rg, (sezione == "" ? "" : Texts.DescriptionSeparator() + "Ufficio: " + sezione), Texts.DescriptionSeparator(), caso.Parti,
            caso.Dettaglio.FirstOrDefault(riga => riga.StartsWith("Giudice:")) is string giudice ? Texts.DescriptionSeparator() + giudice : "", Texts.DescriptionSeparator(), testo };
        return string.Concat(parti);
    }

    ///<summary>Parole che nei nomi dei giudici compaiono più spesso in fondo che in testa.</summary>
    static HashSet<string> TrailingNameWords(IEnumerable<Fascicolo> fascicoli) {
        // Counts, over distinct judge names of at least two words, how often each word is last and
        // how often it is first, ignoring case.
        var ultime = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var prime = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var nome in fascicoli.Select(caso => caso.Dettaglio.FirstOrDefault(riga => riga.StartsWith("Giudice:"))?[9..].Trim()).OfType<string>().Distinct()) {
            string[] parole = nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parole.Length < 2) continue;
            prime[parole[0]] = prime.GetValueOrDefault(parole[0]) + 1;
            ultime[parole[^1]] = ultime.GetValueOrDefault(parole[^1]) + 1;
        }
        // With "Mario Rossi", "Luca Rossi" and "Rossi Anna", Rossi ends 2 times against 1 start
        // and Anna ends 1 time against 0 starts, so both are returned.
        return ultime.Where(voce => voce.Value > prime.GetValueOrDefault(voce.Key)).Select(voce => voce.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Riduce il nome al cognome con le sue particelle; se il nome di battesimo precede il cognome, lo salta.</summary>
    public static string ShortenPartyName(string nome) {
        // Splitting on spaces drops empty pieces; a name of one word or none is returned trimmed.
        string[] parole = nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parole.Length < 2) return nome.Trim();
        // A name that starts with a word usually found last, and does not also end with one, is
        // read as reversed. Leading such words are skipped: with TrailingWords {Mario}, "Mario
        // Rossi" gives "Rossi".
        if (TrailingWords.Contains(parole[0]) && !TrailingWords.Contains(parole[^1])) return string.Join(' ', parole.SkipWhile(TrailingWords.Contains));
        // Otherwise the first word is kept as the surname.
        var risultato = new List<string> { parole[0] };
        int indice = 1;
        // A leading particle keeps the following word too, so "DE LUCA MARIO" gives "DE LUCA".
        if (Particles.Contains(parole[0]) || parole[0] is "DE'" or "DE LA") {
            if (indice < parole.Length) risultato.Add(parole[indice++]);
        }
        // Each further particle is kept together with the word after it, so "ROSSI DI BELLA ANNA"
        // gives "ROSSI DI BELLA". A particle in last position is dropped, because it needs a
        // following word.
        while (indice + 1 < parole.Length && Particles.Contains(parole[indice])) { risultato.Add(parole[indice]); risultato.Add(parole[indice + 1]); indice += 2; }
        return string.Join(' ', risultato);
    }

    ///<summary>
    /// Voci dalla data indicata: udienze dei fascicoli e, se abilitate, scadenze ed eventi d'agenda.
    ///</summary>
    public static List<AgendaItem> BuildAgendaItems(IEnumerable<Fascicolo> fascicoli, DateTime dal, PctSettings impostazioni) {
        var voci = new List<AgendaItem>();
        // Materialized because the sequence is walked twice, here and in the case loop.
        fascicoli = fascicoli.ToList();
        // Recomputed from this batch's judges before any title is built, so name shortening
        // reflects the whole set.
        TrailingWords = TrailingNameWords(fascicoli);
        foreach (Fascicolo caso in fascicoli) {
            foreach (Udienza udienza in caso.Udienze()) {
                // Compares dates only, so a hearing earlier on the start day is still included.
                if (udienza.Data.Date < dal.Date) continue;
                string ora = udienza.ConOra ? udienza.Data.ToString("HH:mm") : "",
                    sezione = udienza.Sezione.Trim(), discussione = udienza.Discussione.Trim();
                string titolo = ApplyPlaceholders(impostazioni.TitoloEvento, BuildPlaceholders(caso, ora, sezione, discussione, impostazioni));
                // The id comes from the case and the hearing date, so two hearings of one case on
                // the same day share it. The entry is timed only when both the hearing and the
                // settings have a time. The outcome is kept so BuildIcsCalendar can drop decided
                // hearings.
                voci.Add(new(CaseDateKey(caso, udienza.Data), titolo, udienza.Data,
                    udienza.ConOra && impostazioni.EventoConOrario, caso.Corte, BuildDescription(caso, sezione, "udienza " + discussione + (udienza.Esito.Trim() != "" ? "; " + udienza.Esito.Trim() : "")),
                    udienza.Esito.Trim()));
            }
            // Deadlines and agenda entries are added only when this setting is on; hearings are
            // always added.
            if (!impostazioni.ScadenzeInCalendario) continue;
            foreach (Evento evento in caso.Eventi) {
                // Only events starting with the deadline prefix, with a day, on or after the start
                // day.
                if (!evento.Descrizione.StartsWith(Texts.DeadlinePrefix()) || evento.Giorno is not {} giorno || giorno < dal.Date) continue;
                string[] campi = evento.Descrizione.Split(Texts.ReferenceLabel(), 2);
                // Uses the text after the first reference label when there is one, otherwise the
                // whole description.
                string testo = campi is [_, var resto] ? resto.Trim() : evento.Descrizione;
                // The time is passed empty, so ApplyPlaceholders also removes a dash before
                // {descrizione}.
                string titolo = Texts.ScheduledTitlePrefix() + ApplyPlaceholders(impostazioni.TitoloEvento, BuildPlaceholders(caso, "", "", testo, impostazioni));
                voci.Add(new(EventKey(caso, evento), titolo, giorno, false,
                        caso.Corte, BuildDescription(caso, "", Texts.ScheduledNotePrefix() + testo), ""));
            }
            foreach (VoceAgenda voce in CaseAgenda.AgendaEntriesFor(caso)) {
                // Agenda entries carry only a date; they start at midnight and export as all-day
                // events.
                DateTime inizio = voce.Data.ToDateTime(TimeOnly.MinValue);
                if (inizio < dal.Date) continue;
                string titolo = Texts.ScheduledTitlePrefix() + ApplyPlaceholders(impostazioni.TitoloEvento, BuildPlaceholders(caso, "", "", CaseAgenda.FormatAgendaLine(voce), impostazioni));
                voci.Add(new(AgendaEntryKey(caso, voce), titolo, inizio, false,
                    caso.Corte, BuildDescription(caso, "", Texts.ScheduledNotePrefix() + voce.Attivita + Texts.DescriptionSeparator() + voce.Descrizione), ""));
            }
        }
        return voci;
    }

    /// <summary>
    /// Shared static state, replaced by each BuildAgendaItems call. Until that first call it is
    /// empty, and ShortenPartyName applies only the particle rules.
    /// </summary>
    static HashSet<string> TrailingWords = new(StringComparer.OrdinalIgnoreCase);

    static readonly HashSet<string> Particles = new(StringComparer.OrdinalIgnoreCase) {
        "DE", "DEL", "DELLA", "DELLE", "DEI", "DI", "D", "LO", "LA", "GLI", "LE", "L", "SAN", "SANTA", "SANTO",
        Texts.NameParticle1(), Texts.NameParticle2(), Texts.NameParticle3(), Texts.NameParticle4(), Texts.NameParticle5() };

    ///<summary>Elenco di interi separati da virgola, punto e virgola o spazio: al massimo 5 valori distinti.
    /// Con il secondo parametro i minuti vengono portati a giorni interi (almeno uno), meno 540 minuti.</summary>
    public static List<int>? ParseReminderMinutes(string? testo, bool inGiorni) {
        // The marker yields an empty list, meaning no reminders, while a blank input yields null;
        // callers can tell the two apart.
        if (testo == Texts.NoValuesMarker()) return [];
        if (string.IsNullOrWhiteSpace(testo)) return null;
        // Tokens that are not integers are dropped silently.
        IEnumerable<int> valori = testo.Split([ ',', ';', ' ' ], StringSplitOptions.RemoveEmptyEntries)
            .Where(parte => int.TryParse(parte, out _)).Select(int.Parse);
        // Rounds up to whole days, at least one, then subtracts 540. For example, 30 minutes gives
        // 1 day, so 1440 − 540 = 900; 2000 minutes gives 2 days, so 2880 − 540 = 2340.
        if (inGiorni) valori = valori.Select(minuti => Math.Max(1, (minuti + 1439) / 1440) * 1440 - 540);
        // Duplicates are removed after conversion, so 30 and 60 both become 900 and count once. At
        // most the first five distinct values are kept, in input order.
        return valori.Distinct().Take(5).ToList();
    }

    ///<summary>Escape dei testi per il formato iCalendar.</summary>
    static string EscapeIcs(string testo) => testo
        .Replace(Texts.IcsEscapeSource1(), Texts.IcsEscapeTarget1())
        .Replace(Texts.IcsEscapeSource2(), Texts.IcsEscapeTarget2())
        .Replace(",", Texts.IcsEscapeTarget3())
        .Replace(Texts.IcsLineEnd(), Texts.IcsNewLine())
        .Replace("\n", Texts.IcsNewLine())
        .Replace(Texts.DescriptionSeparator(), Texts.IcsNewLine());

    ///<summary>Calendario iCalendar delle voci senza esito da oggi in poi, in ordine di inizio, con il numero di eventi.</summary>
    public static (string, int) BuildIcsCalendar(IEnumerable<Fascicolo> fascicoli, PctSettings impostazioni) {
        // Only entries from today onward with no outcome, sorted by start.
        List<AgendaItem> voci = BuildAgendaItems(fascicoli, DateTime.Today, impostazioni)
            .Where(voce => voce.Esito == "").OrderBy(voce => voce.Inizio).ToList();
        // The event length has a floor of five minutes, whatever the settings hold.
        int durata = Math.Max(5, impostazioni.DurataMinuti);
        // A single UTC stamp is shared by every event in this export.
        string adesso = DateTime.UtcNow.ToString(Texts.IcsStampFormat());
        var righe = new List<string> { Texts.IcsHeader1(), Texts.IcsHeader2(), Texts.IcsHeader3(), Texts.IcsHeader4() };
        foreach (AgendaItem voce in voci) {
            righe.Add(Texts.IcsEventBegin());
            righe.Add(Texts.IcsUidPrefix() + voce.Id + Texts.IcsUidSuffix());
            righe.Add(Texts.IcsStampPrefix() + adesso);
            if (voce.ConOra) {
                righe.Add(Texts.IcsStartPrefix() + voce.Inizio.ToString(Texts.IcsDateTimeFormat()));
                // A timed event ends after durata minutes; for example, 09:30 with a setting of 3
                // ends at 09:35.
                righe.Add(Texts.IcsEndPrefix() + voce.Inizio.AddMinutes(durata).ToString(Texts.IcsDateTimeFormat()));
            } else {
                righe.Add(Texts.IcsStartDatePrefix() + voce.Inizio.ToString(Texts.IcsDateFormat()));
                // An all-day event ends on the following date.
                righe.Add(Texts.IcsEndDatePrefix() + voce.Inizio.AddDays(1).ToString(Texts.IcsDateFormat()));
            }
            righe.Add(Texts.IcsSummaryPrefix() + EscapeIcs(voce.Titolo));
            righe.Add(Texts.IcsLocationPrefix() + EscapeIcs(voce.Luogo));
            righe.Add(Texts.IcsDescriptionPrefix() + EscapeIcs(voce.Descrizione));
            righe.Add(Texts.IcsEventEnd());
        }
        righe.Add(Texts.IcsCalendarEnd());
        // Each line is folded, the lines are joined with the line terminator and one more
        // terminator is appended. The count returned is the number of events written.
        return (string.Join(Texts.IcsLineEnd(), righe.Select(FoldIcs)) + Texts.IcsLineEnd(), voci.Count);
    }

    ///<summary>Riga piegata a 75 ottetti UTF-8 (RFC 5545 §3.1): ogni continuazione comincia con uno spazio.</summary>
    static string FoldIcs(string riga) {
        var piegata = new StringBuilder();
        // Octets already written on the current physical line.
        int ottetti = 0;
        for (int k = 0; k < riga.Length; k++) {
            // A surrogate pair is one character: it is never split across lines.
            int lunghezza = char.IsHighSurrogate(riga[k]) && k + 1 < riga.Length ? 2 : 1;
            int dimensione = Encoding.UTF8.GetByteCount(riga.ToCharArray(k, lunghezza));
            // A character that would pass 75 octets starts a new line. The leading space counts as
            // one octet, so 74 octets followed by a 2-byte character gives a break and a new count
            // of 3.
            if (ottetti + dimensione > 75) { piegata.Append(Texts.IcsLineEnd()).Append(' '); ottetti = 1; }
            piegata.Append(riga, k, lunghezza);
            ottetti += dimensione;
            // Skips the low surrogate already appended with its pair.
            k += lunghezza - 1;
        }
        return piegata.ToString();
    }
}
