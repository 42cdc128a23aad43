/*
 * Sends SOAP requests to the Ministry's telematic services over HTTPS, using a client certificate
 * either given directly or supplied through the TlsChiavetta handler. Each public method builds an
 * operation element with Soap, FascicoloInformatico or OperazioneServizi. It then passes that
 * element down through InviaAsync and InviaConAllegatiAsync to InviaUrlAsync. There the key check,
 * request spacing, envelope, logging, single retry, MIME splitting and HTTP error mapping all take
 * place, and the result is the response body plus any attachments. Instance state shared across
 * calls is the HttpClient, the spacing timestamp with its semaphore, and the ReGIndE URL cached
 * after its first success.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace PctCore;

/// <summary>
/// Cliente del Portale dei Servizi Telematici del Ministero.
/// </summary>
public sealed class ClientePct : IDisposable
{
    /// <summary>
    /// Stored trimmed and upper-cased by the constructor. It is sent as the X-WASP-User header on
    /// every request and also passed into each FascicoloInformatico request.
    /// </summary>
    public string CodiceFiscale { get; }

    /// <summary>Verifica che la chiavetta sia collegata; se non è impostato, niente controllo sullo stato.</summary>
    public Func<bool>? ChiavettaCollegata { get; set; }

    /// <summary>
    /// A single client serves the whole lifetime of the instance and is released only by Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ConfigurazionePct _cfg;
    public ConfigurazionePct Configurazione => _cfg;
    private readonly TlsChiavetta? _tls;   // quando c'è: le richieste vanno all'indirizzo interno (vedi TlsChiavetta)
    public const string NsServiziGenerici = "http://www.giustizia.it/serviziTelematici/serviziGenerici";
    public const string NsReginde = "http://www.giustizia.it/serviziTelematici/reginde/interrogazioniExt";
    /// <summary>
    /// Candidate paths on the services host, tried in this order by RegindeAsync until one answers
    /// without an ErrorePct.
    /// </summary>
    private static readonly string[] PercorsiReginde =
    {
        "/ServiziInterrogazioneRegindeExt/ServiziInterrogazioneSoggetto",
        "/servizi/ServiziInterrogazioneRegindeExt/ServiziInterrogazioneSoggetto",
    };
    /// <summary>
    /// Holds the first ReGIndE URL that answered; from then on only that URL is tried, with no
    /// fallback to the list.
    /// </summary>
    private string? _urlReginde;

    /// <summary>
    /// Creates the operation in NsServiziGenerici and declares the "ser" prefix on it. The children
    /// are added in the given order with no namespace, so ("distretto", "X") becomes a plain
    /// distretto element containing "X".
    /// </summary>
    internal static XElement OperazioneServizi(string nome, params (string Campo, string Valore)[] parti)
    {
        var op = new XElement(XName.Get(nome, NsServiziGenerici), new XAttribute(XNamespace.Xmlns + "ser", NsServiziGenerici));
        foreach (var (c, v) in parti) op.Add(new XElement(XName.Get(c), v));
        return op;
    }

    /// <summary>
    /// Matches the first direct child by local name alone, ignoring namespace, and returns its
    /// trimmed text. It returns "" when the element is null or no child matches, so callers can
    /// pass a missing soggetto or ruolo without checking.
    /// </summary>
    internal static string ValoreFiglio(XElement? e, string nome) =>
        e?.Elements().FirstOrDefault(x => x.Name.LocalName == nome)?.Value.Trim() ?? "";

    /// <summary>
    /// When a handler is supplied it is used as is, and both the certificate and Protocolli are
    /// ignored. Only without one is a handler built with a manual client certificate, the
    /// configured TLS protocols and gzip/deflate decompression.
    /// </summary>
    public ClientePct(string codiceFiscale, X509Certificate2 certificato, ConfigurazionePct? cfg = null, HttpMessageHandler? gestore = null)
    {
        CodiceFiscale = codiceFiscale.Trim().ToUpperInvariant();
        _cfg = cfg ?? new ConfigurazionePct();
        if (gestore is null)
        {
            var handler = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                SslProtocols = _cfg.Protocolli,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };
            // The key constructor passes a null certificate, so this check lets the handler be
            // built without one.
            if (certificato is not null)
                handler.ClientCertificates.Add(certificato);
            gestore = handler;
        }
        _http = new HttpClient(gestore) { Timeout = _cfg.Timeout };
    }

    /// <summary>Client sulla chiavetta: il certificato è gestito da TlsChiavetta.</summary>
    public ClientePct(string codiceFiscale, TlsChiavetta tls, ConfigurazionePct? cfg = null)
        : this(codiceFiscale, null!, cfg, tls.Gestore())
    {
        // Assigned only after the chained constructor has built the HttpClient around
        // tls.Gestore(); from this point InviaUrlAsync rewrites addresses.
        _tls = tls;
    }

    /// <summary>
    /// The header always uses role "JPW"; the office value "jpwusers" is sent except for Cassazione
    /// registers, which get null. With anonimo set, Namespace throws if the register has no
    /// anonymous namespace.
    /// </summary>
    public async Task<IReadOnlyList<string>> NomiServiziAsync(string gl, Registro r, bool anonimo = false, CancellationToken ct = default)
    {
        var ns = Namespace(r, anonimo);
        var op = Soap.GetServiceNames(ns);
        var risposta = await InviaAsync(gl, r, "getServiceNames", Soap.Intestazione("JPW", r.Cassazione ? null : "jpwusers"), op, ct);
        return Soap.LeggiNomiServizi(risposta);
    }

    public async Task<DescrittoreServizio> DescrittoreAsync(string gl, Registro r, string servizio, bool anonimo = false, CancellationToken ct = default)
    {
        var ns = Namespace(r, anonimo);
        var op = Soap.GetServiceDescriptor(ns, servizio);
        var risposta = await InviaAsync(gl, r, "getServiceDescriptor", Soap.Intestazione("JPW", r.Cassazione ? null : "jpwusers"), op, ct);
        return Soap.LeggiDescrittoreServizio(servizio, risposta);
    }

    public async Task<DescrittoreClasse> DescrittoreClasseAsync(string gl, Registro r, string classe, bool anonimo = false, CancellationToken ct = default)
    {
        var ns = Namespace(r, anonimo);
        var op = Soap.GetRowClassDescriptor(ns, classe);
        var risposta = await InviaAsync(gl, r, "getRowClassDescriptor", Soap.Intestazione("JPW", r.Cassazione ? null : "jpwusers"), op, ct);
        return Soap.LeggiDescrittoreClasse(classe, risposta);
    }

    /// <summary>
    /// The role is checked against r.Ruoli before any network activity. codiceUfficio is placed in
    /// the header except for Cassazione, and the service name replaces "execute" in the log file
    /// name.
    /// </summary>
    public async Task<Risultato> EseguiAsync(string gl, string codiceUfficio, Registro r, string servizio,
        IEnumerable<Parametro> parametri, IEnumerable<Ordinamento>? ordine = null, string ruolo = "AVV",
        bool anonimo = false, CancellationToken ct = default)
    {
        if (!r.Ruoli.Contains(ruolo)) throw new ArgumentException($"Ruolo {ruolo} non ammesso per {r.Descrizione}.");
        var ns = Namespace(r, anonimo);
        var op = Soap.Execute(ns, servizio, parametri, ordine);
        var risposta = await InviaAsync(gl, r, "execute", Soap.Intestazione(ruolo, r.Cassazione ? null : codiceUfficio), op, ct, servizio);
        return Soap.LeggiRisultato(risposta);
    }

    /// <summary>
    /// Returns the normal namespace unless anonimo is set. In that case NamespaceAnonimo is
    /// required and its absence raises ArgumentException.
    /// </summary>
    private static string Namespace(Registro r, bool anonimo)
    {
        if (!anonimo) return r.Namespace;
        return r.NamespaceAnonimo ?? throw new ArgumentException($"{r.Descrizione}: consultazione anonima non disponibile.");
    }

    /// <summary>
    /// Keeps only the SOAP body and discards any MIME attachments of the response.
    /// </summary>
    private async Task<XElement> InviaAsync(string gl, Registro r, string azione, XElement intestazione, XElement corpo, CancellationToken ct, string? etichetta = null)
        => (await InviaConAllegatiAsync(gl, r, azione, intestazione, corpo, ct, etichetta)).Corpo;

    /// <summary>
    /// The URL is resolved from the configuration by gl and register, and r.Codice becomes the
    /// register part of the log file names.
    /// </summary>
    private Task<(XElement Corpo, IReadOnlyList<ParteMime> Allegati)> InviaConAllegatiAsync(string gl, Registro r, string azione, XElement intestazione, XElement corpo, CancellationToken ct, string? etichetta = null)
        => InviaUrlAsync(_cfg.Url(gl, r), r.Codice, azione, intestazione, corpo, ct, etichetta);

    // Le richieste passano una alla volta, distanziate di almeno Ritmo.
    private readonly SemaphoreSlim _turno = new(1, 1);

    /// <summary>
    /// UTC start of the last granted slot; MinValue makes the first call wait zero.
    /// </summary>
    private DateTime _ultimaRichiesta = DateTime.MinValue;

    /// <summary>
    /// Minimum gap between request starts. With the default 700 ms, a previous slot at 10.000 s and
    /// a call at 10.300 s, the call waits 400 ms. A zero or negative value disables the wait.
    /// </summary>
    public TimeSpan Ritmo { get; set; } = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// The semaphore is held only while computing and sleeping, then released before the HTTP call,
    /// so request starts are spaced by Ritmo but their responses may still overlap. If cancellation
    /// interrupts the delay, finally releases the semaphore and the timestamp stays unchanged.
    /// </summary>
    private async Task AttendiTurnoAsync(CancellationToken ct)
    {
        await _turno.WaitAsync(ct);
        try
        {
            var attesa = _ultimaRichiesta + Ritmo - DateTime.UtcNow;
            if (attesa > TimeSpan.Zero) await Task.Delay(attesa, ct);
            _ultimaRichiesta = DateTime.UtcNow;
        }
        finally { _turno.Release(); }
    }

    private async Task<(XElement Corpo, IReadOnlyList<ParteMime> Allegati)> InviaUrlAsync(string url, string codiceLog, string azione, XElement intestazione, XElement corpo, CancellationToken ct, string? etichetta = null)
    {
        // The key check runs before queuing, so a removed key fails at once without consuming a
        // slot.
        if (ChiavettaCollegata is { } c && !c()) throw new ChiavettaScollegata();
        await AttendiTurnoAsync(ct);
        var busta = Soap.Busta(intestazione, corpo);
        // With the key the request goes to the internal URI from TlsChiavetta, while the Host
        // header below keeps the original host so the server sees the intended name.
        var indirizzo = _tls is not null ? TlsChiavetta.UrlInterno(url) : new Uri(url);
        // Local-time stamp with milliseconds, then the register or "PST"/"REGINDE" code, then the
        // label or action; request, response and error files share this prefix.
        var nomeLog = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}_{codiceLog}_{etichetta ?? azione}";
        Registra(nomeLog + "_richiesta.xml",
            $"POST {url}\nX-WASP-User: {CodiceFiscale}\nSOAPAction: {azione}\n\n{busta}");
        // Un solo tentativo in più e solo per il difetto del canale, non per il rifiuto.
        HttpResponseMessage risp;
        // A new HttpRequestMessage is built on each pass because one cannot be sent twice. The
        // first HttpRequestException, unless cancellation was requested, is logged and followed by
        // a 2-second pause before a second attempt. A second failure becomes an ErrorePct carrying
        // the innermost message. Other exceptions, including a timeout's cancellation, propagate
        // unchanged.
        for (int tentativo = 1; ; tentativo++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, indirizzo);
            // UTF-8 without BOM; the content type is then replaced so the charset is spelled
            // exactly "utf-8".
            req.Content = new StringContent(busta, new System.Text.UTF8Encoding(false), "text/xml");
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
            // The action is sent quoted; the calls that pass "" send an empty quoted value.
            req.Headers.TryAddWithoutValidation("SOAPAction", "\"" + azione + "\"");
            req.Headers.TryAddWithoutValidation("X-WASP-User", CodiceFiscale);
            req.Headers.Host = new Uri(url).Host;
            try { risp = await _http.SendAsync(req, ct); break; }
            catch (HttpRequestException e) when (tentativo == 1 && !ct.IsCancellationRequested)
            {
                Registra(nomeLog + "_errore-tentativo1.txt", e.ToString());
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
            catch (HttpRequestException e)
            {
                Registra(nomeLog + "_errore.txt", e.ToString());
                throw new ErrorePct("Collegamento al Ministero non riuscito: " + Radice(e).Message, e.ToString());
            }
        }
        // The whole body is read as bytes first because it may be a multipart MIME message rather
        // than plain text.
        using (risp)
        {
            var bytes = await risp.Content.ReadAsByteArrayAsync(ct);
            var tipo = risp.Content.Headers.ContentType?.ToString() ?? "";
            // When Mime finds no parts, the body is decoded as text with the response charset and
            // there are no attachments.
            var parti = Mime.Parti(bytes, tipo);
            string testo; IReadOnlyList<ParteMime> allegati;
            if (parti.Count > 0)
            {
                // Il documento è la parte xml (o la prima); le altre sono allegati.
                var xml = parti.FirstOrDefault(p => p.TipoContenuto.Contains("xml", StringComparison.OrdinalIgnoreCase)) ?? parti[0];
                // The first part whose content type mentions xml is the SOAP document, falling
                // back to the first part; every other part is returned as an attachment.
                testo = xml.Testo();
                allegati = parti.Where(p => !ReferenceEquals(p, xml)).ToList();
            }
            else { testo = Mime.Testo(bytes, risp.Content.Headers.ContentType?.CharSet); allegati = Array.Empty<ParteMime>(); }
            // Attachments are listed in the log only by id, type and byte count; their bytes are
            // never written.
            var avvisoAllegati = allegati.Count == 0 ? "" : "\n\n<!-- allegati (contenuto non registrato): "
                + string.Join("; ", allegati.Select(a => $"{a.Id} {a.TipoContenuto} {a.Dati.Length} byte")) + " -->";
            Registra(nomeLog + "_risposta.xml",
                $"HTTP {(int)risp.StatusCode} {risp.ReasonPhrase}\n\n{testo}{avvisoAllegati}");
            // Only failures whose body does not start with '<' are raised here. An error status
            // with an XML body, such as a SOAP fault, reaches Soap.CorpoRisposta together with the
            // status code.
            if (!risp.IsSuccessStatusCode && !testo.TrimStart().StartsWith('<'))
                throw new ErrorePct($"Il Ministero ha risposto HTTP {(int)risp.StatusCode} {risp.ReasonPhrase}.",
                    testo, (int)risp.StatusCode);
            return (Soap.CorpoRisposta(testo, (int)risp.StatusCode), allegati);
        }
    }

    /// <summary>
    /// Sends getListaUfficiGiudiziari with no header and an empty action. If the response has 100
    /// or more "return" children it is returned unformatted. Otherwise getDistretti is called and
    /// each district's list, excluding suppressed offices, is appended. For example, 40 returns
    /// trigger the per-district path, whose result is a run of concatenated body elements with no
    /// common root.
    /// </summary>
    public async Task<string> CatalogoUfficiXmlAsync(CancellationToken ct = default)
    {
        var url = _cfg.ModelloUrlServizi.Replace("{SERVIZIO}", "CatalogoServizi");
        var risp = await InviaUrlAsync(url, "PST", "", null, OperazioneServizi("getListaUfficiGiudiziari"), ct, "getListaUfficiGiudiziari");
        if (risp.Corpo.Elements().Count(e => e.Name.LocalName == "return") >= 100) return risp.Corpo.ToString(SaveOptions.DisableFormatting);
        // Lista troppo corta: si interroga distretto per distretto.
        var sb = new System.Text.StringBuilder();
        var distretti = await InviaUrlAsync(url, "PST", "", null, OperazioneServizi("getDistretti"), ct, "getDistretti");
        foreach (var d in distretti.Corpo.Elements().Where(e => e.Name.LocalName == "return"))
        {
            var cod = d.Elements().FirstOrDefault(e => e.Name.LocalName == "codiceDistretto")?.Value.Trim();
            // Districts without a code are skipped rather than queried with an empty value.
            if (string.IsNullOrEmpty(cod)) continue;
            // Esclusi gli uffici soppressi.
            var l = await InviaUrlAsync(url, "PST", "", null, OperazioneServizi("getListaUfficiGiudiziariDistretto", ("distretto", cod), ("filtraSoppressi", "true")), ct, "getListaUfficiGiudiziariDistretto");
            sb.Append(l.Corpo.ToString(SaveOptions.DisableFormatting));
        }
        return sb.ToString();
    }

    /// <summary>Il certificato dell'ufficio, decodificato dal base64; null se assente.</summary>
    public async Task<byte[]?> CertificatoUfficioAsync(string codiceUfficio, CancellationToken ct = default)
    {
        // Targets the same CatalogoServizi endpoint as the office list.
        var url = _cfg.ModelloUrlServizi.Replace("{SERVIZIO}", "CatalogoServizi");
        var op = new XElement(XName.Get("getCertificato", NsServiziGenerici),
            new XAttribute(XNamespace.Xmlns + "ser", NsServiziGenerici), new XElement(XName.Get("codiceUfficio"), codiceUfficio.Trim()));
        var risp = await InviaUrlAsync(url, "PST", "", null, op, ct, "getCertificato");
        // Searches the whole body for the first "return" element. An empty or missing value yields
        // null, while text that is not valid base64 makes Convert throw FormatException.
        var b64 = risp.Corpo.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "return")?.Value.Trim();
        return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
    }

    /// <summary>
    /// The tax code is trimmed and upper-cased before the query; the PEC address below is only
    /// trimmed.
    /// </summary>
    public async Task<SoggettoReginde?> RegindePerCodiceAsync(string codiceFiscale, CancellationToken ct = default)
        => LeggiSoggetto(await RegindeAsync("dettagliSoggettoPerCodice", ("codiceFiscale", codiceFiscale.Trim().ToUpperInvariant()), ct));

    public async Task<SoggettoReginde?> RegindePerIndirizzoAsync(string pec, CancellationToken ct = default)
        => LeggiSoggetto(await RegindeAsync("dettagliSoggettoPerIndirizzo", ("indirizzo", pec.Trim()), ct));

    /// <summary>
    /// Builds the host by filling the placeholder with "x" and keeping only scheme and authority,
    /// then tries the cached URL or each candidate path. Only ErrorePct moves on to the next URL;
    /// any other exception, such as ChiavettaScollegata, stops the search at once.
    /// </summary>
    private async Task<XElement> RegindeAsync(string operazione, (string Nome, string Valore) parametro, CancellationToken ct)
    {
        ErrorePct? ultimo = null;
        var host = new Uri(_cfg.ModelloUrlServizi.Replace("{SERVIZIO}", "x")).GetLeftPart(UriPartial.Authority);
        var prova = _urlReginde is not null ? new[] { _urlReginde } : PercorsiReginde.Select(p => host + p).ToArray();
        foreach (var url in prova)
        {
            var op = new XElement(XName.Get(operazione, NsReginde),
                new XAttribute(XNamespace.Xmlns + "reg", NsReginde), new XElement(XName.Get(parametro.Nome), parametro.Valore));
            try
            {
                var risp = await InviaUrlAsync(url, "REGINDE", "", null, op, ct, operazione);
                _urlReginde = url; return risp.Corpo;
            }
            catch (ErrorePct e) { ultimo = e; }
        }
        // Rethrows the last failure. The generic message applies only if no URL was tried.
        throw ultimo ?? new ErrorePct("ReGIndE non raggiungibile");
    }

    /// <summary>
    /// Returns null when there is no "return" element, or when it has neither a soggetto nor a
    /// ruoliente child. Because OrderByDescending on a bool puts true first and keeps document
    /// order among equals, the chosen role is the first one whose stato contains "ATTIV", or else
    /// the first role.
    /// </summary>
    private static SoggettoReginde? LeggiSoggetto(XElement risposta)
    {
        var ret = risposta.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "return");
        if (ret is null) return null;
        XElement? Figlio(string nome) => ret.Elements().FirstOrDefault(x => x.Name.LocalName == nome);
        var soggetto = Figlio("soggetto");
        // Tra i ruoli si preferisce quello attivo.
        var ruolo = ret.Elements().Where(x => x.Name.LocalName == "ruoliente")
            .OrderByDescending(x => ValoreFiglio(x, "stato").Contains("ATTIV", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (soggetto is null && ruolo is null) return null;
        // The PEC is taken from soggetto, then from the chosen role, then from soggetto's
        // IndirizzoDigitale, stopping at the first non-empty value.
        var pec = ValoreFiglio(soggetto, "pec"); if (pec.Length == 0) pec = ValoreFiglio(ruolo, "pec");
        if (pec.Length == 0) pec = ValoreFiglio(soggetto, "IndirizzoDigitale");
        var indirizzi = Figlio("indirizzi");
        return new SoggettoReginde(ValoreFiglio(soggetto, "codFisc"), ValoreFiglio(soggetto, "cognome"), ValoreFiglio(soggetto, "nome"),
            pec, ValoreFiglio(ruolo, "descrizione"), ValoreFiglio(ruolo, "codice"), ValoreFiglio(ruolo, "ruolo"), ValoreFiglio(ruolo, "stato"),
            ValoreFiglio(indirizzi, "comune"), ValoreFiglio(indirizzi, "indirizzo"), ValoreFiglio(indirizzi, "cap"), ValoreFiglio(indirizzi, "prov"));
    }

    /// <summary>
    /// The FascicoloInformatico calls send an empty SOAPAction and always put codiceUfficio in the
    /// header, even for Cassazione. The operation name is also used as the log label.
    /// </summary>
    public async Task<ProfiloDocumento> ProfiloDocumentoAsync(string gl, string codiceUfficio, Registro r, string idDoc,
                string ruolo = "AVV", CancellationToken ct = default)
    {
        var ns = FascicoloInformatico.Namespace(r);
        var op = FascicoloInformatico.Operazione(ns, "estraiProfiloDocumento",
            FascicoloInformatico.Parti(r, "estraiProfiloDocumento", CodiceFiscale, idDoc, ruolo));
        var risposta = await InviaAsync(gl, r, "", Soap.Intestazione(ruolo, codiceUfficio), op, ct, "estraiProfiloDocumento");
        return FascicoloInformatico.LeggiProfilo(risposta);
    }

    public async Task<List<ProfiloDocumento>> ListaAttiAsync(string gl, string codiceUfficio, Registro r, string idFascicolo,
                string ruolo = "AVV", CancellationToken ct = default)
    {
        var ns = FascicoloInformatico.Namespace(r);
        var op = FascicoloInformatico.Operazione(ns, "estraiListaAttiFascicolo",
            FascicoloInformatico.Parti(r, "estraiListaAttiFascicolo", CodiceFiscale, idFascicolo, ruolo));
        var risposta = await InviaAsync(gl, r, "", Soap.Intestazione(ruolo, codiceUfficio), op, ct, "estraiListaAttiFascicolo");
        return FascicoloInformatico.LeggiListaAtti(risposta);
    }

    /// <summary>
    /// Sends the same estraiMasterDetailAtto request as AttoConAllegatiAsync but reads the response
    /// with LeggiDeposito instead of LeggiMasterDetail.
    /// </summary>
    public async Task<DepositoMinistero> DepositoAsync(string gl, string codiceUfficio, Registro r, string idDoc,
                string ruolo = "AVV", CancellationToken ct = default)
    {
        var ns = FascicoloInformatico.Namespace(r);
        var op = FascicoloInformatico.Operazione(ns, "estraiMasterDetailAtto",
            FascicoloInformatico.Parti(r, "estraiMasterDetailAtto", CodiceFiscale, idDoc, ruolo));
        var risposta = await InviaAsync(gl, r, "", Soap.Intestazione(ruolo, codiceUfficio), op, ct, "estraiMasterDetailAtto");
        return FascicoloInformatico.LeggiDeposito(risposta);
    }

    /// <summary>L'atto richiesto e i suoi allegati.</summary>
    public async Task<(ProfiloDocumento Atto, List<ProfiloDocumento> Allegati)> AttoConAllegatiAsync(string gl, string codiceUfficio, Registro r, string idDoc,
                string ruolo = "AVV", CancellationToken ct = default)
    {
        // Same request as DepositoAsync; LeggiMasterDetail separates the requested act from its
        // attachments.
        var ns = FascicoloInformatico.Namespace(r);
        var op = FascicoloInformatico.Operazione(ns, "estraiMasterDetailAtto",
            FascicoloInformatico.Parti(r, "estraiMasterDetailAtto", CodiceFiscale, idDoc, ruolo));
        var risposta = await InviaAsync(gl, r, "", Soap.Intestazione(ruolo, codiceUfficio), op, ct, "estraiMasterDetailAtto");
        return FascicoloInformatico.LeggiMasterDetail(risposta);
    }

    /// <summary>Impronta del documento calcolata dal Ministero.</summary>
    public async Task<string> CalcolaHashAsync(string gl, string codiceUfficio, Registro r, string idDoc,
                string ruolo = "AVV", CancellationToken ct = default)
    {
        var ns = FascicoloInformatico.Namespace(r);
        var op = FascicoloInformatico.Operazione(ns, "calcolaHash",
            FascicoloInformatico.Parti(r, "calcolaHash", CodiceFiscale, idDoc, ruolo));
        var risposta = await InviaAsync(gl, r, "", Soap.Intestazione(ruolo, codiceUfficio), op, ct, "calcolaHash");
        return FascicoloInformatico.Valore(risposta);
    }

    /// <summary>Scarica atto, ricevuta o attestazione, con gli allegati della risposta.</summary>
    public async Task<DocumentoScaricato> ScaricaDocumentoAsync(string gl, string codiceUfficio, Registro r, string idCat,
                bool originale, string ruolo = "AVV", CancellationToken ct = default)
    {
        // The originale flag is passed on to FascicoloInformatico.Parti, the only request here
        // that carries it.
        var ns = FascicoloInformatico.Namespace(r);
        var op = FascicoloInformatico.Operazione(ns, "downloadDocumento",
            FascicoloInformatico.Parti(r, "downloadDocumento", CodiceFiscale, idCat, ruolo, originale));
        // Uses the attachment-preserving path because the downloaded content may arrive as MIME
        // parts, which LeggiDocumento receives together with the body.
        var (risposta, allegati) = await InviaConAllegatiAsync(gl, r, "", Soap.Intestazione(ruolo, codiceUfficio), op, ct, "downloadDocumento");
        return FascicoloInformatico.LeggiDocumento(risposta, allegati);
    }

    /// <summary>
    /// Does nothing when CartellaLog is null or empty. Otherwise it creates the folder and writes
    /// UTF-8 without BOM, overwriting a file of the same name. Any exception is swallowed.
    /// </summary>
    private void Registra(string nome, string contenuto)
    {
        if (string.IsNullOrEmpty(_cfg.CartellaLog)) return;
        try
        {
            Directory.CreateDirectory(_cfg.CartellaLog);
            File.WriteAllText(Path.Combine(_cfg.CartellaLog, nome), contenuto, new System.Text.UTF8Encoding(false));
        }
        catch { /* il log non deve mai far fallire la chiamata */ }
    }

    /// <summary>
    /// Follows InnerException to the end so the error message reports the lowest-level cause rather
    /// than a wrapper.
    /// </summary>
    private static Exception Radice(Exception e)
    { while (e.InnerException is not null) e = e.InnerException; return e; }

    /// <summary>
    /// Disposing the HttpClient built with the single-argument constructor also disposes its
    /// handler, including one passed in or obtained from TlsChiavetta.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
