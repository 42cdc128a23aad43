using PctCore.Deposito;
using PctCore.Dati;

namespace PctCore;

/// <summary>
/// Le operazioni che svolge da solo l'avvocato con il PCT: elenco dei
/// fascicoli del suo ruolo, allineamento degli eventi e dei documenti di
/// ciascun fascicolo. Parte dal registro e dagli uffici in cui ha fascicoli.
/// </summary>
public sealed class Consultazione
{
    readonly SessionePct _sessione;
    readonly Archivio _archivio;
    readonly CatalogoUffici _catalogo;
    readonly Dictionary<string, DescrittoreServizio> _descrittori = new();

    public Consultazione(SessionePct sessione, Archivio archivio,
        CatalogoUffici catalogo)
    {
        _sessione = sessione;
        _archivio = archivio;
        _catalogo = catalogo;
    }

    public Archivio Archivio => _archivio;
    public CatalogoUffici Catalogo => _catalogo;
    ClientePct Cli => _sessione.Cliente;

    /// <summary>
    /// I registri in cui si aggiorna un ufficio: quelli ordinari (non quelli
    /// della Cassazione) in cui esso consente la consultazione e per i quali
    /// l'avvocato ha fascicoli.
    /// </summary>
    public static List<Registro> Registri(Ufficio u) =>
        Registro.Tutti.Where(r => !r.Cassazione
            && u.Consultabile(r)
            && (r.ServizioProxy != "JPW_SICID" || u.Registri.Count == 0 || u.Registri.Contains(r.Codice)))
        .ToList();

    /// <summary>L'ufficio cui un fascicolo appartiene, dentro il suo registro.</summary>
    public Ufficio UfficioDi(Fascicolo f)
    {
        // The code is tried first, then the court description. If neither matches, this throws.
        Ufficio? u = f.CodiceUfficio is { } c ? _catalogo.Per(c) : null;
        if (u is null)
        {
            u = _catalogo.Uffici.FirstOrDefault(x => x.Descrizione == f.Corte)
                ?? throw new InvalidOperationException($"Ufficio del fascicolo non trovato nel catalogo: {f.Corte}");
        }

        return u;
    }

    /// <summary>
    /// Il certificato di cifratura, letto dalle impostazioni dell'ufficio del
    /// Ministero: e' quello che l'Agenzia ha inserito per cifrare la busta.
    /// </summary>
    public async Task<byte[]> CertificatoUfficioAsync(Ufficio u, CancellationToken ct = default)
    {
        string cartella = Path.Combine(_archivio.Cartella, "certificati-uffici");
        Directory.CreateDirectory(cartella);
        // L'Agenzia cambia il certificato di cifratura quando rinnova la coppia
        // di chiavi: se quello in cache e' piu' vecchio di una settimana, o se
        // il Ministero non lo restituisce (geo-blocco, hosting assente), si
        // scarica dal PST dove il certificato e' pubblico senza accesso.
        var recente = new DirectoryInfo(cartella).GetFiles($"{u.Codice}_*.cer")
            .OrderByDescending(x => x.LastWriteTime).FirstOrDefault();
        // The cache is used only while it is under a week old and still passes the check.
        // Otherwise a fresh copy is fetched.
        if (recente is not null && recente.LastWriteTime > DateTime.Now.AddDays(-7))
        {
            byte[] già = await File.ReadAllBytesAsync(recente.FullName, ct);
            if (BustaTelematica.ProblemaCertificato(già) is null)
                return già;
        }

        byte[]? nuovo = null;
        Exception? errore = null;
        try { nuovo = await Cli.CertificatoUfficioAsync(u.Codice, ct); }
        catch (Exception e) when (e is not OperationCanceledException) { errore = e; }
        if (nuovo is null || BustaTelematica.ProblemaCertificato(nuovo) is not null)
        {
            // A certificate that fails the check is neither kept nor used.
            nuovo = null;
            // Il PST serve il certificato come file pubblico, senza cookie:
            // e' la via quando il Ministero non lo da' (geo-blocco, hosting).
            try
            {
                using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
                byte[] dal = await http.GetByteArrayAsync($"{Cli.Configurazione.UrlCertificatoUfficio}{Uri.EscapeDataString(u.Codice)}", ct);
                // A DER certificate begins with the ASN.1 SEQUENCE byte 0x30. The length and
                // first-byte check rejects an error page before the full certificate check runs.
                if (dal.Length > 100 && dal[0] == 0x30
                    && BustaTelematica.ProblemaCertificato(dal) is null)
                    nuovo = dal;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // ??= keeps the Ministry's error, if there was one, as the reason shown to the
                // caller.
                errore ??= e;
            }
        }
        // Both sources failed. A cached certificate that still passes the check is used whatever
        // its age, before giving up.
        if (nuovo is null)
        {
            if (recente is not null
                && BustaTelematica.ProblemaCertificato(await File.ReadAllBytesAsync(recente.FullName, ct)) is null)
                return await File.ReadAllBytesAsync(recente.FullName, ct);
            throw new InvalidOperationException($"{u.Descrizione}: certificato di cifratura non ottenuto ne' dal Ministero ne' dal PST"
                + (errore is null ? "." : $" ({errore.Message})."));
        }

        // The name carries the day, so a second download on the same day overwrites that day's
        // file. Lookup takes the newest by write time.
        await File.WriteAllBytesAsync(Path.Combine(cartella, $"{u.Codice}_{DateTime.Now:yyyyMMdd}.cer"), nuovo, ct);
        return nuovo;
    }

    async Task<DescrittoreServizio> DescrittoreAsync(Ufficio u, Registro r, string servizio, CancellationToken ct)
    {
        // The key holds no office, so the descriptor fetched for the first office is reused for
        // every other office on the same registro and service while this instance lives.
        string chiave = r.Codice + "|" + servizio;
        if (!_descrittori.TryGetValue(chiave, out var d))
            _descrittori[chiave] = d = await Cli.DescrittoreAsync(u.CodiceGL, r, servizio, false, ct);
        return d;
    }

    /// <summary>
    /// Rilegge le scadenze dei fascicoli entro i giorni indicati, in tutti gli
    /// uffici e registri che l'avvocato aggiorna ("Tutto").
    /// Un ufficio lento non puo' bloccare gli altri: se il tempo scade prima
    /// della fine, l'aggiornamento si ferma dove e' e torna quel che ha letto.
    /// </summary>
    public async Task<EsitoAggiornamento> AggiornaScadenzeAsync(IEnumerable<Ufficio> uffici,
        int giorni, IProgress<string>? avanzamento, CancellationToken ct,
        // registri da leggere per ciascun ufficio: per impostazione quelli in
        // cui l'avvocato ha fascicoli, "Tutto" passa tutti quelli che l'ufficio
        // consente nella consultazione.
        Func<Ufficio, IEnumerable<Registro>>? registri = null,
        int giorniStorico = 30,
        // l'elenco dei fascicoli si rilegge anche quando lo storico e' fresco
        bool elencoSempre = false)
    {
        LetturaPct lettura = new(_archivio.Fascicoli());
        List<string> avvisi = new();
        DateTime oggi = DateTime.Today;
        DateTime al = oggi.AddDays(giorni);

        Archivio.RegistroLetture letture = _archivio.Letture();
        List<Ufficio> lista = uffici.ToList();
        List<Ufficio> letti = new();
        int n = 0;
        try
        {
        foreach (Ufficio u in lista)
        {
            n++;
            // lo storico riparte da due giorni prima dell'ultima lettura
            // dell'ufficio, ma non oltre i giorni indicati: una rilettura
            // ravvicinata recupera per sovrapposizione.
            DateTime? letto = letture.Corti.TryGetValue(u.Descrizione, out string? quando)
                && DateTime.TryParse(quando, out DateTime quandoLetto) ? quandoLetto : null;
            // Example with giorniStorico 30: if the last reading was 10 days ago, the history
            // starts 12 days ago; if it was 40 days ago, it starts 30 days ago. With no reading at
            // all it also starts 30 days ago.
            DateTime dalStorico = letto is { } ultimo
                && ultimo.Date.AddDays(-2) > oggi.AddDays(-giorniStorico)
                    ? ultimo.Date.AddDays(-2)
                    : oggi.AddDays(-giorniStorico);
            // i registri ordinari che l'ufficio consente in consultazione
            // (esclusa la Cassazione)
            foreach (Registro r in (registri?.Invoke(u) ?? Registri(u))
                .Where(r => !r.Cassazione && u.Consultabile(r)))
            {
                ct.ThrowIfCancellationRequested();
                string dove = $"{n}/{lista.Count} {u.Descrizione} - {r.Descrizione}";
                // The case list is fetched only for an office with no recorded reading, unless
                // elencoSempre is set. Later runs rely on the history and deadlines to find
                // changes.
                if (letto is null || elencoSempre)
                    await EsegueAsync(dove, "elenco fascicoli", async () =>
                    {
                        DescrittoreServizio d = await DescrittoreAsync(u, r,
                            "RicercaInformazioniFascicoloPerPartiGiudiceDate" , ct);
                        Risultato elenco = await Cli.EseguiAsync(u.CodiceGL, u.Codice, r,
                            d.Nome, ParametriElenco(d, u, r), null, "AVV", false, ct);
                        lettura.ApplicaElencoFascicoli(u, r, elenco.Righe);
                    });
                await EsegueAsync(dove, "storico", async () =>
                {
                    DescrittoreServizio d = await DescrittoreAsync(u, r,
                        r.ServizioProxy == "JPW_SIECIC" ? "RicercaAgenda" : "Agenda", ct);
                    (List<Parametro> da, _) = ParametriRicerca.PerDate(d, r,
                        _sessione.CodiceFiscale, dalStorico, oggi, u.Codice);
                    Risultato storico = await Cli.EseguiAsync(u.CodiceGL, u.Codice, r,
                        d.Nome, da, null, "AVV", false, ct);
                    lettura.ApplicaAgenda(u, r, storico.Righe);
                });
                await EsegueAsync(dove, "udienze e scadenze", async () =>
                {
                    DescrittoreServizio d = await DescrittoreAsync(u, r, "RicercaScadenze", ct);
                    (List<Parametro> parametri, _) = ParametriRicerca.PerDate(d, r,
                        _sessione.CodiceFiscale, oggi, al, u.Codice);
                    Risultato ris = await Cli.EseguiAsync(u.CodiceGL, u.Codice, r,
                        "RicercaScadenze", parametri, null, "AVV", false, ct);
                    lettura.ApplicaScadenze(u, r, ris.Righe, oggi, al);
                });
            }

            // An office counts as read once all its registri are done, even if some steps failed,
            // because EsegueAsync turns each ErrorePct into a warning. Only cancellation keeps an
            // office out of this list.
            letti.Add(u);
        }
        }
        catch (OperationCanceledException) { avvisi.Add($"Aggiornamento interrotto: letti {letti.Count} uffici su {lista.Count}; gli altri al prossimo aggiornamento."); }
        // si registrano solo i fascicoli degli uffici letti per intero
        var completi = letti.Select(u => u.Descrizione).ToHashSet();
        (List<Novita> nov, string file) = _archivio.Registra(
            lettura.Toccati.Where(f => completi.Contains(f.Corte)).ToList(), avvisi);

        // Reading times are written only for fully read offices. An interrupted office keeps its
        // old time, so the next run's history window still covers the gap.
        var lt = _archivio.Letture();
        foreach (Ufficio u in letti)
        {
            // solo se l'ufficio e' stato davvero letto
            lt.Corti[u.Descrizione] = DateTime.Now.ToString("s");
        }
        _archivio.SalvaLetture(lt);
        return new EsitoAggiornamento(lettura.Toccati.Count, nov, avvisi, file);

        // Only ErrorePct becomes a warning. Any other exception escapes the whole update, so
        // nothing is registered and no reading time is saved.
        async Task EsegueAsync(string dove, string cosa, Func<Task> azione)
        {
            avanzamento?.Report(dove + ": " + cosa + "...");
            try { await azione(); }
            catch (ErrorePct errore) { avvisi.Add($"{dove}, {cosa}: {errore.Message}"); }
        }
    }

    /// <summary>
    /// Rilegge un solo fascicolo: la scheda di dettaglio del registro SICID
    /// (scadenze giudice incluse) e lo storico degli eventi, la stessa
    /// lettura dell'aggiornamento per ufficio.
    /// </summary>
    public async Task<EsitoAggiornamento> AggiornaFascicoloAsync(Fascicolo f, CancellationToken ct,
        // si leggono anche i file del deposito sotto ciascun evento, non solo
        // gli eventi
        bool conFile = false)
    {
        Ufficio u = UfficioDi(f);
        Registro r = Registro.Da(f.Registro);

        // il SIECIC non identifica il fascicolo col numero come il SICID, ma
        // con l'"alias informatico" (idDFA); per ogni altro registro e la
        // Cassazione restano i parametri del numero.
        List<Parametro> baseParametri;
        List<Parametro> prof;
        if (r.ServizioProxy == "JPW_SIECIC")
        {
            string idDfa = f.IdDfa ?? await IdDfaAsync(u, r, f, ct);
            baseParametri = new(4) { Parametro.Testo("idUfficio", u.Codice),
                Parametro.Testo("idRuoloJPW", "AVV"),
                Parametro.Testo("registro", r.Codice),
                Parametro.Testo("idDfa", idDfa) };
            prof = new(1) { new("scadTermini", "true", "boolean") };
        }
        else
        {
            // Example: "1234-1" gives numero 1234 and subpro 1. A non-numeric part makes
            // long.Parse throw FormatException.
            string[] np = f.Numero.Split('-', 2);
            baseParametri = new(3) { Parametro.Testo("idUfficio", u.Codice),
                Parametro.Testo("anno", f.Anno),
                Parametro.Intero("numero", long.Parse(np[0])) };
            if (np.Length > 1) baseParametri.Add(Parametro.Intero("subpro", long.Parse(np[1])));
            prof = new(2) { new("fascPrecedente", "true", "boolean"),
                new("scadTermini", "true", "boolean") };
        }

        Risultato scheda = await Cli.EseguiAsync(u.CodiceGL, u.Codice, r, "ProfiloFascicolo",
            [.. baseParametri, .. prof], null, "AVV", false, ct);
        if (scheda.Righe.Count == 0)
            throw new ErrorePct($"Il Ministero non restituisce il fascicolo {f.Rg} (non costituiti o fascicolo chiuso).", null, null);
        // The history takes only the identifying parameters, without the profile flags.
        Risultato storico = await Cli.EseguiAsync(u.CodiceGL, u.Codice, r, "StoricoFascicolo",
            baseParametri, null, "AVV", false, ct);

        LetturaPct lettura = new(_archivio.Fascicoli());
        Fascicolo agg = lettura.ApplicaProfilo(u, r, scheda.Righe[0], storico.Righe);
        (List<Novita> nov, string file) = _archivio.Registra(lettura.Toccati);
        List<string> avvisi = new();
        if (conFile)
            try { await ElencoFileAsync(agg, ct); }
            catch (ErrorePct e) { avvisi.Add("Elenco dei file non letto: " + e.Message); }
        return new EsitoAggiornamento(1, nov, avvisi, file);
    }

    /// <summary>
    /// La ricerca nazionale sugli uffici indicati, in tutti i registri che
    /// ciascuno consente. È resumibile: ogni ufficio finito
    /// finisce in <paramref name="fatti"/> e l'interruzione lascia tutto quello
    /// già letto nell'archivio. Restituisce per ufficio i codici di registro
    /// in cui il servizio ha restituito fascicoli.
    /// </summary>
    public async Task<Dictionary<string, List<string>>> CercaInTuttaItaliaAsync(
        IReadOnlyList<Ufficio> uffici, ISet<string> fatti,
        Action<int, int, int> avanzamento, CancellationToken ct)
    {
        Dictionary<string, List<string>> trovati = new();
        int n = 0;
        try
        {
        foreach (Ufficio u in uffici)
        {
            n++;
            // Skipped offices still advance n, so progress shows the position in the full list.
            // The third progress value is the number of offices with finds in this run.
            if (fatti.Contains(u.Codice)) continue;
            ct.ThrowIfCancellationRequested();
            avanzamento(n, uffici.Count, trovati.Count);
            LetturaPct lettura = new(_archivio.Fascicoli());
            foreach (Registro r in Registri(u))
            {
                try
                {
                    DescrittoreServizio d = await DescrittoreAsync(u, r,
                        "RicercaInformazioniFascicoloPerPartiGiudiceDate", ct);
                    Risultato elenco = await Cli.EseguiAsync(u.CodiceGL, u.Codice, r,
                        d.Nome, ParametriElenco(d, u, r), null, "AVV", false, ct);
                    if (elenco.Righe.Count == 0) continue;
                    lettura.ApplicaElencoFascicoli(u, r, elenco.Righe);
                    if (!trovati.TryGetValue(u.Codice, out List<string>? rs))
                        trovati[u.Codice] = rs = new();
                    rs.Add(r.Codice);
                }
                catch (ErrorePct) { /* il servizio non serve questo registro a questo ufficio */ }
            }
            // Each office is registered before it goes into fatti. An office interrupted midway is
            // neither registered nor marked, so a resumed search repeats it whole.
            if (lettura.Toccati.Count > 0) _archivio.Registra(lettura.Toccati);
            fatti.Add(u.Codice);
        }
        }
        catch (OperationCanceledException) { }
        // On cancellation the method returns normally with partial results. The returned map holds
        // only offices found in this run, not those already in fatti.
        return trovati;
    }

    /// <summary>
    /// I parametri delle getlist di elenco si deducono dal descrittore: il
    /// codice dell'ufficio, il ruolo (AVV) e il registro vanno riempiti, e le
    /// date delle iscrizioni coprono tutta la storia dell'avvocato.
    /// </summary>
    public static List<Parametro> ParametriElenco(DescrittoreServizio d, Ufficio u, Registro r)
    {
        List<Parametro> vs = new();
        foreach ((string nome, string tipo) in d.Parametri)
        {
            string n = nome.ToLowerInvariant();
            // Checks run in order, so "idUfficio" is caught here before any later rule. Parameters
            // of other types that match nothing are left out.
            if (n.Contains("ufficio")) vs.Add(Parametro.Testo(nome, u.Codice));
            else if (n.Contains("idruolo")) vs.Add(Parametro.Testo(nome, "AVV"));
            else if (n == "registro") vs.Add(Parametro.Testo(nome, r.Codice));
            else if (tipo == "date" && n.Contains("iscrizione"))
                vs.Add(Parametro.Data(nome, n.EndsWith("dal") ? new(1990, 1, 1) : DateTime.Today));
            else if (tipo == "string") vs.Add(Parametro.Testo(nome, ""));
        }
        return vs;
    }

    /// <summary>
    /// Il riferimento al fascicolo nel registro SIECIC, che
    /// non e' il numero: la getlist di elenco restituisce l'"alias informatico"
    /// (IDDFA), l'unico identificativo che rilegge la stessa pratica.
    /// </summary>
    async Task<string> IdDfaAsync(Ufficio u, Registro r, Fascicolo f, CancellationToken ct)
    {
        Risultato elenco = await Cli.EseguiAsync(u.CodiceGL, u.Codice, r,
            "RicercaInformazioniFascicoloPerNumero",
            [ Parametro.Testo("idUfficio", u.Codice),
                Parametro.Testo("idRuoloJPW", "AVV"),
                Parametro.Testo("registro", r.Codice),
                Parametro.Testo("tipo", ""),
                Parametro.Intero("numero", long.Parse(f.Numero.Split('-')[0])),
                Parametro.Testo("anno", f.Anno),
                Parametro.Testo("numeroUnitario", "") ],
            null, "AVV", false, ct);
        // The first non-blank IDDFA across the rows is taken, trimmed.
        string? id = elenco.Righe.Select(x => x["IDDFA"]).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
        if (id is null)
            throw new ErrorePct($"Fascicolo {f.Rg} non trovato nel registro {r.Descrizione}.", null, null);
        return id;
    }

    /// <summary>Il deposito e i file di un documento, con l'aggiornamento dell'archivio.</summary>
    public async Task<DepositoMinistero> DepositoAsync(Fascicolo f, string idDoc, CancellationToken ct)
    {
        Ufficio u = UfficioDi(f);
        DepositoMinistero dep = await Cli.DepositoAsync(u.CodiceGL, u.Codice,
            Registro.Da(f.Registro), idDoc, "AVV", ct);
        // The document and its former attachments are dropped and rebuilt from this response, so
        // attachments the Ministry no longer returns disappear.
        List<DocumentoPct> ds = f.Documenti.Where(d => d.Id != idDoc && d.IdPrincipale != idDoc).ToList();
        ds.Add(new DocumentoPct
        {
            Id = idDoc, NomeFile = dep.Principale.NomeFile,
            Parte = dep.Depositante, Data = dep.DataDeposito,
            Dimensione = dep.Principale.Dimensione, Tipo = dep.Principale.TipoDocumento
        });
        // An attachment uses IdDocumento, or else IdCat. Those with neither, or with the
        // principal's own id, are skipped.
        ds.AddRange(dep.Allegati.Select(a => new { a, id = a.IdDocumento.Length > 0 ? a.IdDocumento : a.IdCat })
            .Where(x => x.id.Length > 0 && x.id != idDoc)
            .Select(x => new DocumentoPct
            {
                Id = x.id, IdPrincipale = idDoc, NomeFile = x.a.NomeFile,
                Dimensione = x.a.Dimensione, Data = dep.DataDeposito
            }));
        f.Documenti = ds;
        if (!string.IsNullOrEmpty(dep.Principale.IdFascicolo)) f.IdRepFascicolo ??= dep.Principale.IdFascicolo;

        List<Fascicolo> fs = _archivio.Fascicoli();
        // The stored copy is found by Chiave and updated only if present. A case missing from the
        // archive is changed in memory only.
        int i = fs.FindIndex(x => x.Chiave == f.Chiave);
        if (i >= 0)
        {
            fs[i].Documenti = f.Documenti;
            fs[i].IdRepFascicolo ??= f.IdRepFascicolo;
            _archivio.Scrivi("stato.json", fs);
        }

        return dep;
    }

    /// <summary>L'impronta del documento come la calcola il ministero.</summary>
    public Task<string?> CodiceHashAsync(Fascicolo f, string idDoc, CancellationToken ct)
    {
        Ufficio u = UfficioDi(f);
        return Cli.CalcolaHashAsync(u.CodiceGL, u.Codice, Registro.Da(f.Registro), idDoc, "AVV", ct);
    }

    /// <summary>
    /// Aggiorna l'elenco dei depositi di un fascicolo (i suoi file) senza
    /// toccare gli eventi.
    /// </summary>
    public async Task<Fascicolo> ElencoFileAsync(Fascicolo f, CancellationToken ct)
    {
        // One deposit call per distinct event document. For a large case this is slow.
        IEnumerable<string> ids = f.Eventi.Select(e => e.IdDocumento).OfType<string>()
            .Distinct().ToList();
        foreach (string id in ids)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await DepositoAsync(f, id, ct);
            }
            catch (ErrorePct)
            {
                // si tiene il documento com'e' registrato, se non c'e' del tutto
                // si aggiunge il minimo perche' si veda.
                if (!f.Documenti.Any(d => d.Id == id))
                    f.Documenti.Add(new DocumentoPct { Id = id });
            }
        }

        return f;
    }

    /// <summary>
    /// Scarica i file del deposito di un evento del fascicolo in una sottocartella
    /// sotto <paramref name="cartellaFascicolo"/>, che la chiamata rende concreta.
    /// </summary>
    public async Task<(List<string> File, List<string> Errori, string Cartella)> ScaricaDepositoAsync(
        Fascicolo f, Evento ev, bool originale, string cartellaFascicolo, CancellationToken ct)
    {
        if (ev.IdDocumento is null)
            return (new(), new() { "evento senza documento" }, cartellaFascicolo);
        // Empty Documenti triggers a full file listing first, which costs one call per event.
        if (f.Documenti.Count == 0) f = await ElencoFileAsync(f, ct);
        string cartella = Path.Combine(cartellaFascicolo, NomeCartellaDeposito(ev));
        List<string> file = new();
        List<string> errori = new();
        foreach (DocumentoPct d in f.FileDeposito(ev.IdDocumento))
        {
            ct.ThrowIfCancellationRequested();
            try { file.Add((await ScaricaAsync(f, d.Id, originale, cartella, ct)).Percorso); }
            catch (ErrorePct e) { errori.Add((d.NomeFile.Length > 0 ? d.NomeFile : d.Id) + ": " + e.Message); }
        }

        return (file, errori, cartella);
    }

    /// <summary>
    /// Il nome della cartella del deposito di un evento: data e descrizione,
    /// senza caratteri non validi, al massimo 60 caratteri.
    /// </summary>
    public static string NomeCartellaDeposito(Evento ev)
    {
        // Invalid characters are removed, not replaced. With no date the leading space is trimmed
        // away.
        string da = string.Concat($"{ev.Giorno?.ToString("yyyy-MM-dd") ?? ""} {ev.Descrizione}"
            .Split(Path.GetInvalidFileNameChars())).Trim();
        // Truncation can leave a trailing space, which the second Trim removes, so the result may
        // be shorter than 60.
        return da.Length <= 60 ? da : da[..60].Trim();
    }

    /// <summary>
    /// Scarica un documento del fascicolo e dice se coincide con l'impronta
    /// dichiarata dallo stesso ministero.
    /// </summary>
    public async Task<(string Percorso, bool? Integro)> ScaricaAsync(Fascicolo f, string idDoc,
        bool originale, string cartella, CancellationToken ct,
        // la chiamata dichiara se registrarlo nell'archivio
        bool registra = true,
        // il nome del file gia' noto; se manca si cerca fra i documenti del fascicolo
        string? nomeNoto = null)
    {
        Ufficio u = UfficioDi(f);
        Registro r = Registro.Da(f.Registro);
        if (string.IsNullOrWhiteSpace(nomeNoto))
            nomeNoto = f.Documenti.FirstOrDefault(d => d.Id == idDoc)?.NomeFile;
        ProfiloDocumento? profilo = null;
        try { profilo = await Cli.ProfiloDocumentoAsync(u.CodiceGL, u.Codice, r, idDoc, "AVV", ct); }
        catch (ErrorePct) { /* documento senza profilo: il nome si ricava dal file */ }
        string? hash = null;
        if (originale)
            try { hash = await Cli.CalcolaHashAsync(u.CodiceGL, u.Codice, r, idDoc, "AVV", ct); }
            catch (ErrorePct) { /* impronta non disponibile */ }

        // The download uses the profile's IdCat when present, but registration and the returned
        // name refer to idDoc.
        string id = string.IsNullOrWhiteSpace(profilo?.IdCat) ? idDoc : profilo!.IdCat;
        DocumentoScaricato doc = await Cli.ScaricaDocumentoAsync(u.CodiceGL, u.Codice, r,
            id, originale, "AVV", ct);
        Directory.CreateDirectory(cartella);
        string percorso = FileLibero(Path.Combine(cartella,
            NomeDocumento(string.IsNullOrWhiteSpace(profilo?.NomeFile) ? nomeNoto : profilo!.NomeFile, doc, idDoc)));
        await File.WriteAllBytesAsync(percorso, doc.Dati, ct);
        // il fascicolo del profilo del documento, altrimenti quello della pratica
        if (registra)
            _archivio.RegistraScaricato(profilo?.IdFascicolo ?? f.IdRepFascicolo ?? f.IdFascicolo, idDoc, percorso);
        // Integro is null when no fingerprint was requested (originale false) or none was
        // obtained.
        return (percorso, hash is null ? null : doc.StessaImpronta(hash));
    }

    /// <summary>
    /// Il nome da dare al file scaricato: quello del deposito, con il suffisso
    /// <c>.p7m</c> solo se il contenuto e' una busta firmata, e con
    /// l'estensione aggiunta se manca.
    /// </summary>
    public static string NomeDocumento(string? nomeMinistero, DocumentoScaricato doc, string id)
    {
        string nome = !string.IsNullOrWhiteSpace(nomeMinistero) ? nomeMinistero.Trim()
            : !string.IsNullOrWhiteSpace(doc.NomeFile) ? doc.NomeFile.Trim() : id;
        nome = string.Concat(nome.Split(Path.GetInvalidFileNameChars()));
        // The .p7m suffix is removed or added first, so "atto.pdf.p7m" with unsigned content
        // becomes "atto.pdf", and a signed "atto" becomes "atto.p7m", which then needs no
        // extension.
        bool pdf = doc.Dati.AsSpan().StartsWith("%PDF"u8);
        bool p7m = doc.Dati.Length > 0 && doc.Dati[0] == 0x30;
        // un XML puo' iniziare con il BOM e con spazi
        ReadOnlySpan<byte> contenuto = doc.Dati;
        // The UTF-8 BOM and leading whitespace are skipped before looking for "<".
        if (contenuto.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) contenuto = contenuto[3..];
        bool xml = contenuto.TrimStart(" \t\r\n"u8).StartsWith("<"u8);
        if (!p7m && nome.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase))
            nome = nome[..^4];
        if (p7m && !nome.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase))
            nome += ".p7m";
        if (Path.GetExtension(nome).Length == 0)
            nome += pdf ? ".pdf" : xml ? ".xml" : ".bin";
        return nome;
    }

    /// <summary>Non sostituisce: un download ripetuto produce accanto la copia con numero.</summary>
    public static string FileLibero(string file)
    {
        if (!File.Exists(file)) return file;
        string cartella = Path.GetDirectoryName(file)!;
        string nome = Path.GetFileNameWithoutExtension(file);
        string estensione = Path.GetExtension(file);
        // Example: if "atto.pdf" exists, this tries "atto (2).pdf", then "atto (3).pdf", and so on
        // until a free name turns up.
        for (int i = 2; ; i++)
        {
            string candidato = Path.Combine(cartella, $"{nome} ({i}){estensione}");
            if (!File.Exists(candidato)) return candidato;
        }
    }
}
