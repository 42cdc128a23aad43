using System.Text.Json;
using System.Text.Encodings.Web;

namespace PctCore.Dati;

/// <summary>Stato persistente dell'app: fascicoli osservati ed eventi già visti, in file JSON nella cartella PCT-Desk/dati dei dati applicativi.</summary>
public sealed class Archivio
{
    public Archivio(string? cartella = null)
    {
        Cartella = cartella ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PCT-Desk", "dati");
    }

    public string Cartella { get; }

    private string Percorso(string nome) => Path.Combine(Cartella, nome);

    /// <summary>
    /// A missing file, an unreadable file, invalid JSON and a JSON null all give the default, and
    /// no error reaches the caller.
    /// </summary>
    public T Leggi<T>(string nome, T predefinito)
    {
        try
        {
            string percorso = Percorso(nome);
            return File.Exists(percorso)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(percorso), Opzioni) ?? predefinito
                : predefinito;
        }
        catch { return predefinito; }
    }

    public void Scrivi<T>(string nome, T valore)
    {
        Directory.CreateDirectory(Cartella);
        string percorso = Percorso(nome);
        // Writing to a .tmp file and then moving it over the target means a failure while
        // serializing or writing leaves the previous file as it was.
        string temporaneo = percorso + ".tmp";
        File.WriteAllText(temporaneo, JsonSerializer.Serialize(valore, Opzioni));
        File.Move(temporaneo, percorso, true);
    }

    /// <summary>Avvisi memorizzati.</summary>
    public List<Notifica> Notifiche() => Leggi<List<Notifica>>("notifiche.json", []);
    public void SalvaNotifiche(List<Notifica> n) => Scrivi("notifiche.json", n);

    /// <summary>Cartelle confermate, memorizzate tra un avvio e l'altro.</summary>
    public Dictionary<string, string> CartelleAbbinate() => Leggi<Dictionary<string, string>>("cartelle-confermate.json", new());
    public void SalvaCartelleAbbinate(Dictionary<string, string> c) => Scrivi("cartelle-confermate.json", c);

    /// <summary>Stato corrente dei fascicoli; le descrizioni degli eventi si ripuliscono alla lettura.</summary>
    public List<Fascicolo> Fascicoli()
    {
        var fascicoli = Leggi<List<Fascicolo>>("stato.json", []);
        // Cleaning runs on every load, so descriptions stored earlier are cleaned too.
        foreach (Evento e in fascicoli.SelectMany(f => f.Eventi)) e.Descrizione = Testi.Pulisci(e.Descrizione);
        return fascicoli;
    }
    public void SalvaFascicoli(List<Fascicolo> f)
    {
        // Si tiene la copia precedente: se il dato nuovo è corrotto, lo storico non si perde.
        string corrente = Percorso("stato.json");
        // The copy comes before the new write, so stato.precedente.json holds the version being
        // replaced.
        if (File.Exists(corrente)) File.Copy(corrente, Percorso("stato.precedente.json"), true);
        Scrivi("stato.json", f);
    }

    /// <summary>Ultima lettura per corte.</summary>
    public RegistroLetture Letture() => Leggi<RegistroLetture>("letture.json", new());
    public void SalvaLetture(RegistroLetture r) => Scrivi("letture.json", r);

    /// <summary>Registrazioni dei fascicoli letti.</summary>
    public Dictionary<string, string> Letti() => Leggi<Dictionary<string, string>>("letti.json", new());
    public void SalvaLetti(Dictionary<string, string> l) => Scrivi("letti.json", l);

    /// <summary>Documenti già scaricati, per fascicolo (chiave secondo <c>Fascicolo.Chiave</c>): identificativo del documento → dove sta sul disco.</summary>
    public Dictionary<string, Dictionary<string, string>> Scaricati()
        => Leggi<Dictionary<string, Dictionary<string, string>>>("scaricati.json", new());
    public void SalvaScaricati(Dictionary<string, Dictionary<string, string>> s) => Scrivi("scaricati.json", s);

    /// <summary>Segna un documento scaricato sotto il suo fascicolo, spostando nella chiave del fascicolo ciò che era stato salvato sotto il solo identificativo. Restituisce la chiave usata, così il chiamante non la ricalcola.</summary>
    public string RegistraScaricato(string idFascicolo, string idDocumento, string percorso)
    {
        // A null or empty case id gives the bare key "IDFASCICOLO:".
        string id = (idFascicolo ?? "").Trim();
        Fascicolo? fascicolo = id.Length == 0 ? null
            : Fascicoli().FirstOrDefault(x => x.IdFascicolo == id || x.IdRepFascicolo == id);
        // Documents of a case not found in stato.json go under a key built from the id alone.
        string chiave = fascicolo?.Chiave ?? "IDFASCICOLO:" + id;
        Dictionary<string, Dictionary<string, string>> tutti = Scaricati();
        if (!tutti.TryGetValue(chiave, out Dictionary<string, string>? d)) tutti[chiave] = d = [];
        // Once the case is known, entries stored under the id-only key for either of its ids move
        // in. On a clash the entry already under the case key is kept.
        if (fascicolo is not null)
            foreach (string altro in new[] { fascicolo.IdFascicolo, fascicolo.IdRepFascicolo })
                if (!string.IsNullOrEmpty(altro) && tutti.Remove("IDFASCICOLO:" + altro, out Dictionary<string, string>? vecchio))
                    foreach ((string k, string v) in vecchio) d.TryAdd(k, v);
        // The same document id replaces its earlier path.
        d[idDocumento] = percorso;
        SalvaScaricati(tutti);
        return chiave;
    }

    /// <summary>Le novità di un fascicolo rispetto alla lettura precedente: cambio di stato ed eventi nuovi. Un evento nuovo con data anteriore al giorno prima dell'ultima lettura non conta come novità: perde la marca di prima vista ma resta nello storico. Udienze e scadenze contano sempre.</summary>
    private static List<string> CorreggiNovita(Fascicolo f, Fascicolo? p)
    {
        // Senza lettura precedente il limite è una settimana fa.
        DateTime limite = p is null || !DateTime.TryParse(p.Aggiornato, out DateTime pl) ? DateTime.Today.AddDays(-7) : pl.Date;
        // Example: a previous reading on day D gives limit D and ieri D−1. A new event dated D−1
        // counts, while one dated D−2 loses its first-seen mark.
        DateTime ieri = limite.AddDays(-1);
        // Events are new by Chiave, not by date.
        var visti = p?.Eventi.Select(e => e.Chiave).ToHashSet() ?? [];
        var motivi = new List<string>();
        if (p is not null && p.Stato.Length > 0 && p.Stato != f.Stato) motivi.Add($"Stato: '{p.Stato}' -> '{f.Stato}'");
        foreach (Evento ev in f.Eventi.Where(e => !visti.Contains(e.Chiave) && !string.IsNullOrEmpty(e.PrimaVista)))
        {
            bool fissato = ev.Descrizione.StartsWith("Udienza ") || ev.Descrizione.StartsWith("Scadenza ");
            // An event with no readable date that is not a hearing or deadline loses its mark.
            if (fissato || (Testi.DataPct(ev.DataRegistrazione)?.ora ?? ev.Giorno) is { } giorno && giorno.Date >= ieri)
                motivi.Add($"{ev.Data}  {ev.Descrizione}"); else ev.PrimaVista = "";
        }
        // Marks use the "s" format, so the ordinal maximum is the latest time. Append keeps the
        // sequence from being empty.
        string? marca = f.Eventi.Select(e => e.PrimaVista ?? "").Append(p?.UltimaNovita ?? "").Max(StringComparer.Ordinal);
        // A new case or a status change stamps the current time even when no event is new.
        if (p is null || motivi.Any(d => d.StartsWith("Stato:"))) marca = DateTime.Now.ToString("s");
        f.UltimaNovita = marca ?? "";
        return motivi;
    }

    /// <summary>
    /// Aggiorna lo stato dei fascicoli e registra le novità rispetto alla lettura precedente; scrive in più il riepilogo delle novità quando c'è qualcosa.
    /// I fascicoli di una corte letta per la prima volta entrano nello storico senza dare novità.
    /// <paramref name="letti"/>: i fascicoli appena aggiornati. <paramref name="avvisi"/>: avvisi da riportare nel riepilogo.
    /// </summary>
    public (List<Novita> Novita, string? RiepilogoSalvato) Registra(IReadOnlyCollection<Fascicolo> letti, IEnumerable<string>? avvisi = null)
    {
        var fascicoli = Fascicoli();
        RegistroLetture letture = Letture();

        var chiavi = letti.Select(f => f.Chiave).ToHashSet();
        // Alla prima lettura di una corte i fascicoli letti non danno novità.
        var senzaNovita = letti.Where(f => !letture.Corti.ContainsKey(f.Corte)).Select(f => f.Chiave).ToHashSet();
        Storico.Unisci(fascicoli, letti, senzaNovita);
        // If a key repeats, the first stored case wins.
        var vecchi = fascicoli.GroupBy(f => f.Chiave).ToDictionary(g => g.Key, g => g.First());

        var novita = new List<Novita>();
        foreach (Fascicolo f in letti.Where(x => !senzaNovita.Contains(x.Chiave)))
        {
            vecchi.TryGetValue(f.Chiave, out Fascicolo? p);
            List<string> motivi = CorreggiNovita(f, p);
            if (p is null) novita.Add(new Novita(f, "NUOVO FASCICOLO", [$"Stato: {f.Stato}"]));
            else if (motivi.Count > 0) novita.Add(new Novita(f, "AGGIORNATO", motivi));
        }
        // Cases absent from this reading keep their stored copy, and the read ones replace theirs.
        // The sort is court, register, year newest first, then number (by its value).
        var ordinato = fascicoli.Where(f => !chiavi.Contains(f.Chiave)).Concat(letti)
            .OrderBy(f => f.Corte).ThenBy(f => f.Registro).ThenByDescending(f => f.Anno)
            .ThenBy(f => long.TryParse(f.Numero.Split('-')[0], out long n) ? n : long.MaxValue).ThenBy(f => f.Numero)
            .ToList();
        SalvaFascicoli(ordinato);
        string ora = DateTime.Now.ToString("s");
        // Courts are marked as read only after stato.json is saved, and all courts of one run
        // share one timestamp.
        foreach (string corte in letti.Select(f => f.Corte).Distinct()) letture.Corti[corte] = ora;
        SalvaLetture(letture);

        // When nothing is new no summary file is written and the caller gets null.
        string? pagina = novita.Count > 0 ? SalvaRiepilogo(Storico.Riepilogo(novita, letti.Count,
            avvisi is null ? [] : [.. avvisi])) : null;
        return (novita, pagina);
    }

    /// <summary>Scrive il riepilogo delle novità in un file con data e ora nel nome. Restituisce il percorso.</summary>
    public string SalvaRiepilogo(string testo)
    {
        string cartella = Path.Combine(Cartella, "novita");
        Directory.CreateDirectory(cartella);
        // The name resolves to the second, so two summaries in the same second share a file and
        // the later one replaces the earlier.
        string percorso = Path.Combine(cartella, DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".txt");
        File.WriteAllText(percorso, testo);
        return percorso;
    }

    public static readonly JsonSerializerOptions Opzioni = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNameCaseInsensitive = true
    };

    public sealed class RegistroLetture
    {
        public Dictionary<string, string> Corti { get; set; } = new();
        /// <summary>Ultimo giro completo delle corti.</summary>
        public string UltimaCompleta { get; set; } = "";
    }
}
