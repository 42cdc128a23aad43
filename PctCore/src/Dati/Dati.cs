namespace PctCore.Dati;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PctCore.Deposito;

/// <summary>Dati grezzi locali di un fascicolo: ogni campo è il testo così com'è nelle tabelle
/// del PCT (date in dd/MM/yyyy).</summary>
public sealed class Fascicolo
{
    public string Corte { get; set; } = "";
    public string Registro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Anno { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Parti { get; set; } = "";
    public string Proponente { get; set; } = "";
    public string Resistente { get; set; } = "";
    public string Depositato { get; set; } = "";
    public string Sezione { get; set; } = "";
    public string Valore { get; set; } = "";
    public string Stato { get; set; } = "";
    /// <summary>Data dell'ultima novità del fascicolo.</summary>
    public string UltimaNovita { get; set; }
    /// <summary>Istante del controllo in cui il fascicolo è stato scaricato/aggiornato.</summary>
    public string Aggiornato { get; set; }
    /// <summary>Codice dell'ufficio e identificativi del fascicolo, quando disponibili.</summary>
    public string CodiceUfficio { get; set; }
    public string IdFascicolo { get; set; }
    public string IdDfa { get; set; }
    /// <summary>Identificativo del fascicolo nel repository, quando disponibile.</summary>
    public string IdRepFascicolo { get; set; }
    public List<string> Dettaglio { get; set; } = new();
    public List<Evento> Eventi { get; set; } = new();
    /// <summary>
    /// FileDeposito lists entries without IdPrincipale first. OrderBy is stable, so attachments
    /// keep the order they have in this list.
    /// </summary>
    public List<DocumentoPct> Documenti { get; set; } = new();

    /// <summary>Istante in cui il profilo del fascicolo è stato letto; vuoto se non ancora letto.</summary>
    public string ProfiloLetto { get; set; }
    /// <summary>
    /// True only when the profile was never marked as read and both Depositato and Stato are empty.
    /// Text in either field counts as already read, even if ProfiloLetto is empty.
    /// </summary>
    [JsonIgnore] public bool ProfiloDaLeggere => string.IsNullOrEmpty(ProfiloLetto) && Depositato.Length == 0 && Stato.Length == 0;

    /// <summary>Pezzi del deposito: il documento principale col suo id e gli allegati che ne riportano
    /// l'id in idPrincipale; se non se ne trova nessuno, l'id da solo.</summary>
    public List<DocumentoPct> FileDeposito(string idPrincipale) =>
        Documenti.Where(d => d.Id == idPrincipale || d.IdPrincipale == idPrincipale)
                 .OrderBy(d => d.IdPrincipale is null ? 0 : 1).ToList() is { Count: > 0 } f
            ? f
            : [new DocumentoPct { Id = idPrincipale }];

    /// <summary>Chiave univoca del procedimento.</summary>
    [JsonIgnore] public string Chiave => $"{Corte}|{Registro}|{Numero}/{Anno}";

    /// <summary>Numero del procedimento com'è d'uso in studio: «SICC 1234/2026», «RG 5678/2021»…</summary>
    [JsonIgnore] public string Rg => $"{Registro} {Numero}/{Anno}";

    /// <summary>Corte in forma breve («Cass.», «C. App.», «Trib.»).</summary>
    [JsonIgnore] public string CorteBreve => Testi.CorteBreve(Corte);

    /// <summary>Data (e ora, se presente) da un evento che fissa, rinvia o differisce l'udienza «al …»:
    /// si cattura la prima data dopo la parola-chiave.</summary>
    static readonly Regex Fissazione = new(
        @"\b(?:FISSAT[AO]|DIFFERIT[AO]|RINVIAT[AO]|RINVIO|DIFFERIMENTO|FISSAZIONE)\b.*?\bAL(?:L'\s*|\s+)(\d{2}/\d{2}/\d{4})(?:,?\s+(?:ALLE\s+)?(?:ORE\s+)?(\d{1,2})[:.\-](\d{2}))?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Un'udienza per ciascun evento «Udienza …»; se il registro ne dà una in un giorno non
    /// coperto da quegli eventi, si aggiunge anche quella.</summary>
    public IEnumerable<Udienza> Udienze()
    {
        // Holds only the calendar day of each hearing, so a registry hearing on the same day but
        // at another hour is not added.
        var date = new HashSet<DateTime>();
        foreach (var e in Eventi)
        {
            var m = Udienza.Formato.Match(e.Descrizione);
            if (!m.Success) continue;
            if (Testi.Data(m.Groups[1].Value) is not { } d) continue;
            var conOra = m.Groups[2].Success;
            // Groups 2 and 3 hold only digits, so int.Parse gets digits and at most two of them.
            if (conOra) d = d.AddHours(int.Parse(m.Groups[2].Value)).AddMinutes(int.Parse(m.Groups[3].Value));
            // Only the first " - " separates description from outcome: "A - B - C" gives "A" and
            // "B - C".
            var s = m.Groups[5].Value.Split(" - ", 2);
            date.Add(d.Date);
            yield return new Udienza(d, conOra, m.Groups[4].Value, s[0], s.Length > 1 ? s[1] : "", this);
        }
        // The registry hearing always comes last. Each enumeration runs both scans again.
        if (UdienzaDalRegistro() is { } dal && !date.Contains(dal.Data.Date))
            yield return dal;
    }

    /// <summary>Udienza ricavata dagli eventi che ne fissano, rinviano o differiscono la data: vale
    /// quella dell'evento più recente.</summary>
    public Udienza UdienzaDalRegistro()
    {
        // Returns null when no event sets a date. Otherwise it keeps the event with the latest
        // Giorno, not the latest hearing date.
        Udienza best = null;
        DateTime? giornoBest = null;
        foreach (var e in Eventi)
        {
            // Events already in hearing or deadline form are skipped, so a line like "Udienza …
            // rinvio al …" is not counted a second time.
            if (e.Descrizione.StartsWith("Udienza ") || e.Descrizione.StartsWith("Scadenza "))
                continue;
            if (Fissazione.Match(e.Descrizione) is not { Success: true } m) continue;
            if (Testi.Data(m.Groups[1].Value) is not { } d) continue;
            // A time of zero counts as no time: "ore 00.00" or "ore 0:00" gives a bare date, while
            // "ore 9.30" gives 09:30.
            var conOra = m.Groups[2].Success && (m.Groups[2].Value.TrimStart('0') != "" || m.Groups[3].Value != "00");
            if (conOra) d = d.AddHours(int.Parse(m.Groups[2].Value)).AddMinutes(int.Parse(m.Groups[3].Value));
            // Events without a day compare as DateTime.MinValue, so any dated event wins over
            // them.
            var giorno = e.Giorno ?? DateTime.MinValue;
            // The check is strict, so a later event on the same day replaces an earlier one.
            if (giornoBest is { } bg && giorno < bg) continue;
            giornoBest = giorno;
            // Long descriptions are cut to their first 90 characters plus "...".
            var desc = e.Descrizione.Length > 90 ? e.Descrizione[..90] + "..." : e.Descrizione;
            best = new Udienza(d, conOra, "",
                string.IsNullOrWhiteSpace(e.Tipo) ? $"UDIENZA (dal registro: {desc})" : e.Tipo.Trim(), "", this);
        }
        return best;
    }
}

/// <summary>Un'udienza di un fascicolo: data (con l'ora se nota), sezione, descrizione ed esito.</summary>
public sealed record Udienza(DateTime Data, bool ConOra, string Sezione, string Discussione, string Esito,
    Fascicolo Fascicolo)
{
    /// <summary>Riga dell'udienza nella forma riconosciuta da <see cref="Formato"/>.</summary>
    public static string Testo(DateTime data, bool conOra, string sezione, string descrizione)
        => $"Udienza {data:dd/MM/yyyy}{(conOra ? $" alle ore: {data:HH.mm}" : "")} - sez. {sezione} - {descrizione}";

    /// <summary>Forma degli eventi d'udienza: data, ora facoltativa, sezione e descrizione.</summary>
    public static readonly Regex Formato = new(
        @"^Udienza (\d{2}/\d{2}/\d{4})(?: alle ore: (\d{1,2})[.:](\d{2}))?\s*-\s*sez\.\s*(\S*)\s*-\s*(.*)$",
        RegexOptions.Compiled);
}

/// <summary>Un documento del fascicolo, così com'è nel profilo del fascicolo.</summary>
public sealed class DocumentoPct
{
    public string Parte { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string NomeFile { get; set; } = "";
    public string Ricevuta { get; set; } = "";
    public string Data { get; set; } = "";
    public string Id { get; set; } = "";
    /// <summary>Stato del documento come lo mostra il portale.</summary>
    public string Stato { get; set; } = "";
    /// <summary>Id del documento principale di cui è accessorio, se lo è.</summary>
    public string IdPrincipale { get; set; }
    /// <summary>Dimensione in byte, se nota.</summary>
    public long Dimensione { get; set; }
}

/// <summary>Pulizia dei testi che arrivano dal portale: le parole accentate vi arrivano col testo
/// UTF-8 letto come ISO-8859-1 (Ã¨, Ã²…) e col «’» sostituito da «¿».</summary>
public static class Testi
{
    /// <summary>
    /// Accepts only exact dd/MM/yyyy after trimming. Null, empty text or text with a time part
    /// gives null.
    /// </summary>
    public static DateTime? Data(string s) =>
        DateTime.TryParseExact((s ?? "").Trim(), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    static readonly CultureInfo It = new("it-IT");
    /// <summary>
    /// Formats ending in zzz parse with their offset and come back converted to the machine's local
    /// time. The time of day can then be nonzero even if the text says midnight.
    /// </summary>
    static readonly string[] Formati =
    [
        "dd/MM/yyyy", "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss.fff",
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff",
        "yyyy-MM-ddTHH:mm:sszzz", "yyyy-MM-ddTHH:mm:ss.fffzzz", "yyyyMMdd",
    ];

    /// <summary>Data nei formati usati dal portale (anche «2026-06-08T00:00:00.000+02:00» o «08/06/2026»),
    /// con l'indicazione se porta un orario; null se vuota o non riconosciuta.</summary>
    public static (DateTime ora, bool conTempo)? DataPct(this string s)
    {
        var t = (s ?? "").Trim();
        if (t.Length == 0) return null;
        if (DateTime.TryParseExact(t, Formati, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)
            || DateTime.TryParse(t, It, DateTimeStyles.AllowWhiteSpaces, out d))
            return (d, d.TimeOfDay != TimeSpan.Zero);
        return null;
    }

    /// <summary>Come <see cref="DataPct"/> ma restituisce solo il giorno in formato «gg/mm/aaaa»; il testo
    /// sorgente se non è una data riconosciuta.</summary>
    public static string GiornoMeseAnno(string s)
    {
        // Unrecognised text comes back trimmed; null comes back as "".
        if (DataPct(s) is not { } x) return (s ?? "").Trim();
        return x.ora.ToString("dd/MM/yyyy");
    }

    public static string Pulisci(string s)
    {
        var t = (s ?? "").Trim();
        // The regex runs only when a lead character is present. Each lead character plus one
        // character in U+0080–U+00BF is treated as a two-byte UTF-8 sequence read as Latin-1.
        if (t.IndexOfAny(['Ã', 'Â']) >= 0)
            t = Regex.Replace(t, "[ÂÃ][\u0080-¿]", m =>
            {
                var b = System.Text.Encoding.Latin1.GetBytes(m.Value);
                var u = System.Text.Encoding.UTF8.GetString(b);
                return u.Length == 1 && u[0] != '\uFFFD' ? u : m.Value;
            });
        // This must come after the repair: '¿' is U+00BF and can be the second half of a repaired
        // pair.
        return t.Replace('¿', '\'');
    }

    /// <summary>«Tribunale ordinario - Sezione lavoro» → «Trib. Sezione lavoro»: l'ufficio prima del
    /// trattino in forma breve, se riconosciuto.</summary>
    public static string CorteBreve(string c)
    {
        // The lazy head splits at the first dash with whitespace on both sides. A name without one
        // is returned unchanged, even for a known office.
        var trattino = Regex.Match(c, @"^(.+?)\s+-\s+(.+)$");
        if (!trattino.Success) return c;
        string resto = trattino.Groups[2].Value, testa = trattino.Groups[1].Value.ToLowerInvariant();
        // "tribunale per i minorenni" is checked before "tribunale", or it would get the shorter
        // form. An unknown head keeps its original case.
        string breve = testa.StartsWith("tribunale per i minorenni") ? "Trib. Min."
            : testa.StartsWith("tribunale") ? "Trib."
            : testa.StartsWith("corte d") && testa.Contains("appello") ? "C. App."
            : testa.StartsWith("giudice di pace") ? "GdP"
            : testa.StartsWith("corte suprema") || testa.Contains("cassazione") ? "Cass." : trattino.Groups[1].Value;
        return breve + " " + resto;
    }

    /// <summary>Solo l'identificativo dentro il nome della sezione: «SEZIONE II CIVILE» → «II»,
    /// «Sezione prima» → «1»; altrimenti il testo con «_» al posto degli spazi.</summary>
    public static string SezioneBreve(string s)
    {
        var t = (s ?? "").Trim();
        if (t.Length == 0) return "";
        // Case-sensitive, so lowercase roman numerals do not match. The first digit token or word
        // made only of I, V and X wins, e.g. "3A" or "II".
        if (Regex.Match(t, @"\b(\d+[A-Za-z]?|[IVX]+)\b") is { Success: true } n) return n.Value;
        string[] ordinali = ["PRIMA", "SECONDA", "TERZA", "QUARTA", "QUINTA", "SESTA", "SETTIMA", "OTTAVA", "NONA", "DECIMA"];
        // The first ordinal in list order that occurs anywhere in the text wins, matched
        // case-insensitively: "Sezione prima" gives "1".
        var pos = Array.FindIndex(ordinali, o => Regex.IsMatch(t, $@"\b{o}\b", RegexOptions.IgnoreCase));
        // With nothing recognised, each run of whitespace becomes a single "_".
        return pos >= 0 ? (pos + 1).ToString() : Regex.Replace(t, @"\s+", "_");
    }
}
