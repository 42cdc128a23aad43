using System.Globalization;
using System.Xml.Linq;

namespace PctCore;

/// <summary>
/// Fascicolo Informatico PCT (SICID/SIECIC): le operazioni di scambio documenti col Ministero.
/// Chiamate document/literal-wrapped con encodingStyle di SOAP 1.1 e parametri tipizzati
/// (xsd:string, xsd:long, xsd:boolean).
/// </summary>
public static class FascicoloInformatico
{
    public const string NsSicid = "urn:BEAFascicoloInformatico-distr";
    public const string NsSiecic = "http://elsagdatamat.com/bea/pct/siecic/ws/fascicolo";
    public const string NsEncoding = "http://schemas.xmlsoap.org/soap/encoding/";
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    const string Xsd = "http://www.w3.org/2001/XMLSchema";

    /// <summary>Namespace delle operazioni del servizio/dominio (campo «ServizioProxy» del registro).</summary>
    public static string Namespace(Registro r) => r.ServizioProxy switch
    {
        "JPW_SICID" or "JPW_SIGP" => NsSicid,
        "JPW_SIECIC" => NsSiecic,
        _ => throw new NotSupportedException(r.Descrizione + ": download dei documenti non gestito per " + r.ServizioProxy + "."),
    };

    /// <summary>
    /// Parti (elemento, valore) del corpo di ciascuna operazione.
    /// Il SIECIC non usa gli stessi campi del SICID (niente idUtenteCorrente, ruoloApplicativo e registro).
    /// </summary>
    public static (string Nome, object Valore)[] Parti(Registro r, string operazione,
        string cf, string id, string ruolo, bool? originale = null)
    {
        // Each array's order becomes the element order in the request body.
        switch (operazione)
        {
            // SIECIC takes idDoc with no user; SICID takes idCat. A null originale is sent as
            // false.
            case "downloadDocumento": return r.ServizioProxy == "JPW_SIECIC"
                ? [("idDoc", id), ("original", originale ?? false)]
                : [("idUtenteCorrente", cf), ("idCat", id), ("original", originale ?? false)];
            case "calcolaHash": return r.ServizioProxy == "JPW_SIECIC"
                ? [("idDoc", id)]
                : [("idUtenteCorrente", cf), ("idDoc", id)];
            case "estraiListaAttiFascicolo": return r.ServizioProxy is "JPW_SIECIC"
                ? [("idFascicolo", id)]
                : [("idUtenteCorrente", cf), ("idFascicolo", id), ("ruoloApplicativo", ruolo), ("registro", r.Codice)];
            // Covers every other operation. Here SICID puts registro before ruoloApplicativo, the
            // reverse of the list-of-acts call.
            default: return r.ServizioProxy is "JPW_SIECIC"
                ? [("idDoc", id)]
                : [("idUtenteCorrente", cf), ("idDoc", id), ("registro", r.Codice), ("ruoloApplicativo", ruolo)];
        }
    }

    /// <summary>Elemento dell'operazione di una chiamata document/literal-wrapped con encodingStyle di SOAP 1.1.</summary>
    public static XElement Operazione(string ns, string nome, params (string Nome, object Valore)[] parti)
    {
        XNamespace env = "http://schemas.xmlsoap.org/soap/envelope/";
        // The prefixes are declared on the operation element because the xsi:type values are
        // "xsd:…" text, which needs the xsd prefix bound in scope.
        var op = new XElement(XName.Get(nome, ns),
            new XAttribute(XNamespace.Xmlns + "ns1", ns),
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XAttribute(env + "encodingStyle", NsEncoding));
        foreach (var (n, v) in parti)
        {
            // int is also typed xsd:long, in invariant culture. Booleans are written lowercase,
            // and null becomes an empty xsd:string.
            var (tipo, testo) = v switch
            {
                bool b => ("xsd:boolean", b ? "true" : "false"),
                long or int => ("xsd:long", Convert.ToString(v, CultureInfo.InvariantCulture)!),
                _ => ("xsd:string", v?.ToString() ?? ""),
            };
            // Parameter elements carry no namespace.
            op.Add(new XElement(XName.Get(n), new XAttribute(Xsi + "type", tipo), testo));
        }
        return op;
    }

    /// <summary>Valore testuale (trimmato) della risposta a una chiamata con un singolo parametro di ritorno.</summary>
    public static string Valore(XElement risposta)
        => (risposta.Elements().FirstOrDefault() is { } v ? Risolvi(v) : risposta).Value.Trim();

    /// <summary>Serializzazioni con referenze incrociate (href="#id"): risolte per id nel documento (max 5).</summary>
    public static XElement Risolvi(XElement e)
    {
        // Follows at most 5 hops. A longer or cyclic chain returns the element reached after the
        // fifth.
        for (int salto = 0; salto < 5; salto++)
        {
            var href = (string?)e.Attribute("href");
            // Only same-document "#id" references are followed. Other hrefs, such as "cid:", and
            // detached elements are returned unchanged.
            if (href is null || !href.StartsWith('#') || e.Document is null) return e;
            var target = e.Document.Descendants().FirstOrDefault(x => (string?)x.Attribute("id") == href[1..]);
            // A dangling reference yields the element carrying the href, not null.
            if (target is null) return e;
            e = target;
        }
        return e;
    }

    /// <summary>Profilo da un elemento col Risolvi già fatto; i singoli campi sono risolti a loro volta.</summary>
    public static ProfiloDocumento ProfiloDa(XElement r)
    {
        // Fields are matched by local name, ignoring namespace, and a missing field reads as "".
        string Campo(string nome) => r.Elements().FirstOrDefault(e => e.Name.LocalName == nome) is { } c ? Risolvi(c).Value.Trim() : "";
        // A missing or non-numeric size stays 0.
        long.TryParse(Campo("dimensioneFile"), out var dim);
        return new(Campo("idDocumento"), Campo("idCat"), Campo("idFascicolo"), Campo("nomeFileOriginale"), Campo("tipoMIME"), dim,
            Campo("dataDeposito"), Campo("idDocSuperiore"), Campo("tipoDocumento"), Campo("autore"));
    }

    /// <summary>Profilo di un documento da una risposta di <c>profiloDocumento</c>.</summary>
    public static ProfiloDocumento LeggiProfilo(XElement risposta)
        => ProfiloDa(Risolvi(risposta.Elements().FirstOrDefault() ?? risposta));

    /// <summary>Deposito al Ministero: il profilo del documento primario (docPrimario) + tutti gli
    /// allegati (docsSecondari) + mittente/data del deposito.</summary>
    public static DepositoMinistero LeggiDeposito(XElement risposta)
    {
        var (primario, allegati) = LeggiMasterDetail(risposta);
        var master = Risolvi(risposta.Elements().FirstOrDefault() ?? risposta);
        // FiglioRisolto on null yields null, so a missing step anywhere in the chain leaves these values
        // empty.
        var dati = FiglioRisolto(FiglioRisolto(FiglioRisolto(master, "docPrimario"), "datiSGR"), "depositante");
        // Falls back to codFiscMittente of docPrimario when the depositante has no fiscal code.
        string cf = TestoFiglio(dati, "codiceFiscale"); if (cf.Length == 0) cf = TestoFiglio(FiglioRisolto(master, "docPrimario"), "codFiscMittente");
        string nomeCognome = (TestoFiglio(dati, "nome") + " " + TestoFiglio(dati, "cognome")).Trim();
        // Gives the name plus " (C.F. …)" when both exist, the name or the code alone when only
        // one exists, and "" when neither does.
        string mittente = nomeCognome.Length > 0 ? nomeCognome + (cf.Length > 0 ? " (C.F. " + cf + ")" : "") : cf;
        string data = TestoFiglio(FiglioRisolto(master, "docPrimario"), "dataDeposito");
        // Parsable dates are shown in local time as dd/MM/yyyy HH:mm; anything else goes to
        // Dati.Testi.GiornoMeseAnno unchanged.
        string quando = DateTimeOffset.TryParse(data, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto)
            ? dto.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : Dati.Testi.GiornoMeseAnno(data);
        return new(primario, allegati, quando, mittente);
    }

    /// <summary>Lista atti di un fascicolo: un profilo per voce, con l'idCat.</summary>
    public static List<ProfiloDocumento> LeggiListaAtti(XElement risposta)
        => (Risolvi(risposta.Elements().FirstOrDefault() ?? risposta).Elements())
            .Select(e => ProfiloDa(Risolvi(e))).Where(d => d.IdDocumento.Length > 0 || d.IdCat.Length > 0).ToList();

    /// <summary>Master/detail del profilo: docPrimario e docsSecondari sono serializzazioni
    /// con href, risolte sul documento.</summary>
    public static (ProfiloDocumento Primario, List<ProfiloDocumento> Secondari) LeggiMasterDetail(XElement risposta)
    {
        var master = Risolvi(risposta.Elements().FirstOrDefault() ?? risposta);
        XElement? FiglioMaster(string nome) => master.Elements().FirstOrDefault(e => e.Name.LocalName == nome) is { } c ? Risolvi(c) : null;
        // A missing docPrimario gives an all-empty profile with size 0, not null.
        var primario = FiglioMaster("docPrimario") is { } p ? ProfiloDa(p) : new("", "", "", "", "", 0, "", "", "", "");
        // Entries with neither idDocumento nor idCat are dropped.
        var secondari = FiglioMaster("docsSecondari") is { } c2
            ? c2.Elements().Select(e => ProfiloDa(Risolvi(e))).Where(d => d.IdDocumento.Length > 0 || d.IdCat.Length > 0).ToList()
            : new List<ProfiloDocumento>();
        return (primario, secondari);
    }

    /// <summary>
    /// Returns the child by local name, resolved through Risolvi, or null when e or the child is
    /// missing.
    /// </summary>
    internal static XElement? FiglioRisolto(XElement? e, string nome)
        => e?.Elements().FirstOrDefault(x => x.Name.LocalName == nome) is { } c ? Risolvi(c) : null;
    /// <summary>
    /// Returns the trimmed text, or "" when missing.
    /// </summary>
    internal static string TestoFiglio(XElement? e, string nome) => FiglioRisolto(e, nome)?.Value.Trim() ?? "";

    /// <summary>
    /// Contenuto di <c>downloadDocumento</c> dalla busta: l'allegato il cui Content-ID è referenziato
    /// dalla risposta (href="cid:…"), altrimenti l'unico allegato, altrimenti il base64 in linea.
    /// </summary>
    public static DocumentoScaricato LeggiDocumento(XElement risposta, IReadOnlyList<ParteMime> allegati)
    {
        var e = risposta.Elements().FirstOrDefault() ?? risposta;
        // Tries the href on the first child, then the first href anywhere in the response, itself
        // included.
        var href = (string?)e.Attribute("href")
                   ?? (string?)risposta.DescendantsAndSelf().Select(x => x.Attribute("href")).FirstOrDefault(a => a is not null);
        ParteMime? parte = null;
        // The "cid:" prefix and the Content-ID are both compared case-insensitively.
        if (href is not null && href.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
            parte = allegati.FirstOrDefault(a => a.Id.Equals(href[4..], StringComparison.OrdinalIgnoreCase));
        // Without a matching reference, a lone attachment is used; with several attachments, none
        // is picked.
        parte ??= allegati.Count == 1 ? allegati[0] : null;
        if (parte is not null) return new(parte.Dati, parte.NomeFile, parte.TipoContenuto);
        var testo = e.Value.Trim();
        // Text that isn't valid base64 is ignored and ends in one of the errors below.
        if (testo.Length > 0)
            try { return new(Convert.FromBase64String(testo), null, ""); } catch (FormatException) { }
        // xsi:nil="true" gets its own message pointing at the idCat.
        if ((string?)e.Attribute(Xsi + "nil") == "true")
            throw new ErrorePct("Il Ministero non ha restituito il documento (risposta vuota): verificare l'identificativo (idCat).");
        throw new ErrorePct("Risposta di downloadDocumento senza documento allegato.");
    }
}

/// <summary>Mappatura valore→parametro per campo dei servizi di consultazione.</summary>
public static class ParametriRicerca
{
    /// <summary>
    /// Parametri di un servizio per il periodo dal/al: valori per TIPO (date) e
    /// per nome del parametro (inizio/dal/da → dal; fine/al → al). I parametri non coperti
    /// ritornano nel "Pendente".
    /// </summary>
    public static (List<Parametro> Ok, List<string> Pendente) PerDate(
        DescrittoreServizio d, Registro r, string cf, DateTime dal, DateTime al, string? codiceUfficio = null)
    {
        var ok = new List<Parametro>();
        var pendente = new List<string>();
        // Unmatched parameters are not sent; they come back as "name:type".
        foreach (var (n, tipo) in d.Parametri)
        {
            // Lowercasing makes every name test below case-insensitive.
            var low = n.ToLowerInvariant();
            // Rules are tried in order and the first match wins. Without codiceUfficio, an
            // "ufficio" name falls through to the later tests.
            if (tipo == "date")
            {
                // Removes "data" first; otherwise every "dataX" name would start with "da" and
                // count as a start date. So "dataFine" becomes "fine" and maps to al.
                var k = low.Replace("data", "");
                // These are substring tests, so one name can match both lists. For example, "dal"
                // also matches the "da" prefix.
                bool inizio = k.Contains("iniz") || k.StartsWith("da") || k.Contains("dal") || k.Contains("from") || k.Contains("min");
                bool fine = k.Contains("fin") || k is "a" or "al" || k.StartsWith("al") || k.Contains("to") || k.Contains("max");
                // A clear start gets dal and a clear end gets al. A name matching both or neither
                // gets dal if no date has been added yet, else al, so such pairs follow
                // declaration order.
                ok.Add(Parametro.Data(n, inizio && !fine ? dal : (fine && !inizio ? al : (ok.All(p => p.Tipo != "date") ? dal : al))));
            }
            else if (low.Contains("ufficio") && codiceUfficio is not null) ok.Add(Parametro.Testo(n, codiceUfficio));
            else if (low == "registro") ok.Add(Parametro.Testo(n, r.Codice));
            else if (low.Contains("filtroscadenza")) ok.Add(Parametro.Testo(n, ""));
            else if (low.Contains("idruolo")) ok.Add(Parametro.Testo(n, "AVV"));
            else if (low.Contains("codicefiscale") || low == "cf" || low.Contains("idutente")) ok.Add(Parametro.Testo(n, cf));
            else pendente.Add(n + ":" + tipo);
        }
        return (ok, pendente);
    }
}
