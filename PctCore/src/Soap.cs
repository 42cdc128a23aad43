/*
 * Builds SOAP 1.1 requests for the registry service and reads its replies. A caller makes a header
 * with Intestazione and a body with one of the message builders, then serializes both with Busta.
 * The reply text goes to CorpoRisposta, which turns unparsable XML, a missing or empty Body and
 * SOAP faults into ErrorePct and otherwise returns the first Body element for the Leggi readers.
 * Readers match elements by local name only, so response prefixes and namespaces are ignored.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PctCore;

/// <summary>Errore applicativo del registro MInterno o del servizio (fault SOAP).</summary>
public sealed class ErrorePct : Exception
{
    /// <summary>
    /// Set by CorpoRisposta to the fault's detail XML, the first 300 characters of non-XML text, or
    /// the whole reply when Body is missing or empty.
    /// </summary>
    public string? Dettaglio { get; }
    public int? StatoHttp { get; }

    public ErrorePct(string messaggio, string? dettaglio = null, int? statoHttp = null) : base(messaggio)
    {
        Dettaglio = dettaglio;
        StatoHttp = statoHttp;
    }

    /// <summary>
    /// Tests the message in a fixed order and the first match wins; every test ignores case, and an
    /// unknown message yields an empty string, not null.
    /// </summary>
    public string Suggerimento
    {
        get
        {
            string m = Message;
            if (m.Contains("non puo' eseguire", StringComparison.OrdinalIgnoreCase))
                return "Ufficio o ruolo non accettati: controllare il codice ufficio (group) e il ruolo (role), e che il registro sia attivo per quell'ufficio.";
            if (m.Contains("Parameter not resolved", StringComparison.OrdinalIgnoreCase))
                return "Manca un parametro obbligatorio: vedere il descrittore dell'interrogazione.";
            if (m.Contains("Can not set value type", StringComparison.OrdinalIgnoreCase)
                || m.Contains("Unsupported value type", StringComparison.OrdinalIgnoreCase))
                return "Tipo di un parametro errato (string/integer/date): vedere il descrittore dell'interrogazione.";
            // Unlike the other tests, this needs the whole trimmed message to equal the word, not
            // just contain it.
            if (m.Trim().Equals("CODICEFISCALE", StringComparison.OrdinalIgnoreCase))
                return "Manca l'header X-WASP-User con il codice fiscale.";
            if (m.Contains("non trovato", StringComparison.OrdinalIgnoreCase))
                return "Nome dell'interrogazione errato.";
            if (m.Contains("apertura cursore", StringComparison.OrdinalIgnoreCase)
                || m.Contains("Erroreaperturacursore", StringComparison.OrdinalIgnoreCase))
                return "Errore interno del registro del Ministero: riprovare piu' tardi.";
            return "";
        }
    }
}

/// <summary>Busta SOAP e messaggi del registro MInterno.</summary>
public static class Soap
{
    public const string NsEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
    public const string NsSicurezza = "http://www.netserv.it/anag/security";
    /// <summary>
    /// Used as the header's SOAP actor, the standard URI for the next node on the message path.
    /// </summary>
    public const string Attore = "http://schemas.xmlsoap.org/soap/actor/next";

    /// <summary>
    /// Formato delle date nei parametri di tipo date (notazione .NET: "dd/MM/yyyy", "yyyy-MM-dd", ...).
    /// </summary>
    public static string FormatoData { get; set; } = "dd/MM/yyyy";

    /// <summary>UTF-8 esplicito nella dichiarazione XML (il writer predefinito scriverebbe UTF-16).</summary>
    private sealed class Utf8StringWriter(StringBuilder sb) : StringWriter(sb)
    {
        /// <summary>
        /// XmlWriter over a TextWriter writes the writer's Encoding into the XML declaration, so
        /// this makes it say UTF-8, with no byte order mark.
        /// </summary>
        public override Encoding Encoding => new UTF8Encoding(false);
    }

    /// <summary>Intestazione WS-Security: nessun username/password, solo l'indicatore JPW.</summary>
    public static XElement Intestazione(string ruolo, string gruppo)
    {
        XNamespace env = NsEnvelope;
        var dominio = new XElement(XNamespace.Get(NsSicurezza) + "InvocationDomain",
            new XAttribute(XNamespace.Xmlns + "ws", NsSicurezza),
            new XAttribute("name", "JPW"),
            new XAttribute("role", ruolo));
        // A null or empty group leaves the attribute out entirely rather than sending an empty
        // value.
        if (!string.IsNullOrEmpty(gruppo))
            dominio.Add(new XAttribute("group", gruppo));
        // mustUnderstand=1 obliges the receiver to process this header or return a fault.
        dominio.Add(
            new XAttribute(env + "mustUnderstand", "1"),
            new XAttribute(env + "actor", Attore));
        return new XElement(env + "Header", dominio);
    }

    /// <summary>Busta SOAP completa, con la dichiarazione XML in testa.</summary>
    public static string Busta(XElement intestazione, XElement corpo)
    {
        XNamespace env = NsEnvelope;
        // A null standalone value keeps the standalone flag out of the declaration.
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement(env + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", NsEnvelope),
                intestazione,
                new XElement(env + "Body", corpo)));
        var sb = new StringBuilder();
        // Indent false gives the envelope on a single line; the declared encoding comes from
        // Utf8StringWriter, not from this setting.
        var scrittura = new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false) };
        // Disposing the writer flushes it, so sb is complete only after this block ends.
        using (var w = XmlWriter.Create(new Utf8StringWriter(sb), scrittura))
            doc.Save(w);
        return sb.ToString();
    }

    // ---------------------------------------------------------------- messaggi verso il servizio

    public static XElement GetServiceNames(string ns) =>
        new(XName.Get("getServiceNames", ns), new XAttribute("xmlns", ns));

    /// <summary>
    /// The name child is in no namespace, so under the default namespace declaration it is written
    /// with xmlns="" and stays unqualified.
    /// </summary>
    public static XElement GetServiceDescriptor(string ns, string servizio) =>
        new(XName.Get("getServiceDescriptor", ns),
            new XAttribute("xmlns", ns),
            NonQualificato("name", servizio));

    public static XElement GetRowClassDescriptor(string ns, string classe) =>
        new(XName.Get("getRowClassDescriptor", ns),
            new XAttribute("xmlns", ns),
            NonQualificato("name", classe));

    /// <summary>execute con parametri e ordinamento. valueSet e orderBy sono senza namespace.</summary>
    public static XElement Execute(string ns, string servizio, IEnumerable<Parametro> parametri,
        IEnumerable<Ordinamento>? ordine = null)
    {
        var rq = new XElement(XName.Get("execute", ns),
            new XAttribute("xmlns", ns),
            NonQualificato("name", servizio));
        // valueSet is always sent, empty when there are no parameters.
        XElement valueSet = NonQualificato("valueSet");
        // Each parameter becomes a value element with name and type attributes and the value as
        // its content, in the order given.
        foreach (Parametro p in parametri)
            valueSet.Add(new XElement(XName.Get("value", ""),
                new XAttribute("name", p.Nome),
                new XAttribute("type", p.Tipo),
                p.Valore));
        rq.Add(valueSet);
        // orderBy is always sent too; a null or empty ordine leaves it empty, and Crescente true
        // gives mode "asc", false gives "desc".
        XElement sort = NonQualificato("orderBy");
        foreach (Ordinamento o in ordine ?? [])
            sort.Add(new XElement(XName.Get("entry", ""),
                new XAttribute("property", o.Proprieta),
                new XAttribute("mode", o.Crescente ? "asc" : "desc")));
        rq.Add(sort);
        return rq;
    }

    /// <summary>
    /// A null content gives an empty element in no namespace.
    /// </summary>
    private static XElement NonQualificato(string nome, object? contenuto = null)
    {
        var e = new XElement(XName.Get(nome, ""));
        if (contenuto is not null) e.Add(contenuto);
        return e;
    }

    // ----------------------------------------------------------- risposte

    /// <summary>Il contenuto del Body, oppure l'errore SOAP se il body e' un fault.</summary>
    public static XElement CorpoRisposta(string xml, int? statoHttp = null)
    {
        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml);
        }
        catch (XmlException ex)
        {
            // For example a 1000-character reply keeps its first 300 characters followed by "...".
            string inizio = xml.Length > 300 ? xml[..300] + "..." : xml;
            // A null status prints as empty text inside the parentheses.
            throw new ErrorePct($"Risposta non XML dal Ministero (HTTP {statoHttp}): {ex.Message}", inizio, statoHttp);
        }
        // Body is sought at any depth, in document order, whatever its namespace.
        XElement? body = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Body")
            ?? throw new ErrorePct("Risposta SOAP senza Body.", xml, statoHttp);
        // A Fault is recognized only as a direct child of Body.
        XElement? fault = body.Elements().FirstOrDefault(e => e.Name.LocalName == "Fault");
        if (fault is not null)
        {
            // A fault without faultstring still throws, with the generic message.
            string messaggio = Figlio(fault, "faultstring")?.Value.Trim() ?? "Errore SOAP";
            // detail is kept as serialized XML, tags included.
            string? dettaglio = Figlio(fault, "detail")?.ToString();
            throw new ErrorePct(messaggio, dettaglio, statoHttp);
        }
        // Only the first element of Body is returned; any later siblings are ignored.
        return body.Elements().FirstOrDefault()
            ?? throw new ErrorePct("Body SOAP vuoto.", xml, statoHttp);
    }

    /// <summary>I nomi dagli elementi item o string; in mancanza, dai valori degli elementi foglia.</summary>
    public static IReadOnlyList<string> LeggiNomiServizi(XElement risposta)
    {
        // item and string elements at any depth are collected; blank values are dropped and
        // duplicates removed.
        List<string> nomi = Discendenti(risposta, "item").Concat(Discendenti(risposta, "string"))
            .Select(e => e.Value.Trim()).Where(v => v.Length > 0).Distinct().ToList();
        if (nomi.Count > 0) return nomi;
        // Fallback: every leaf element with non-blank text counts as a name.
        return risposta.Descendants().Where(e => !e.HasElements && e.Value.Trim().Length > 0)
            .Select(e => e.Value.Trim()).Distinct().ToList();
    }

    public static DescrittoreServizio LeggiDescrittoreServizio(string nome, XElement risposta)
    {
        // Missing attributes become an empty name and type "string"; parameters with empty names
        // are kept.
        var parametri = Discendenti(risposta, "params")
            .Select(p => ((string?)p.Attribute("name") ?? "", (string?)p.Attribute("type") ?? "string")).ToList();
        // Row classes with no name are dropped here, while classRef entries below keep empty
        // names.
        var classi = Discendenti(risposta, "rowClass")
            .Select(c => (string?)c.Attribute("name") ?? "").Where(n => n.Length > 0).ToList();
        return new DescrittoreServizio(nome, parametri, classi);
    }

    public static DescrittoreClasse LeggiDescrittoreClasse(string nome, XElement risposta)
    {
        var proprieta = Discendenti(risposta, "property")
            .Select(p => ((string?)p.Attribute("name") ?? "", (string?)p.Attribute("type") ?? "string")).ToList();
        var classi = Discendenti(risposta, "classRef")
            .Select(c => (string?)c.Attribute("name") ?? "").ToList();
        return new DescrittoreClasse(nome, proprieta, classi);
    }

    /// <summary>
    /// Le righe del risultato di execute. available e time sono attributi dell'elemento che contiene le righe;
    /// se available manca si conta qui il numero di righe lette.
    /// </summary>
    public static Risultato LeggiRisultato(XElement risposta)
    {
        // The search tests the reply itself first, then its descendants in document order, taking
        // the first element that is a rowList, has an available attribute or has a row child.
        XElement? insieme = new[] { risposta }.Concat(risposta.Descendants())
            .FirstOrDefault(e => e.Name.LocalName == "rowList" || e.Attribute("available") is not null
                || e.Elements().Any(x => x.Name.LocalName == "row"));
        // No such container yields no rows, available "0" and empty time.
        if (insieme is null) return new Risultato(Array.Empty<Riga>(), "0", "");
        // Only direct row children are read; deeper rows are reached through subRows.
        var righe = insieme.Elements().Where(e => e.Name.LocalName == "row").Select(LeggiRiga).ToList();
        // available is kept as text; when absent it falls back to the count read, so three rows
        // give "3".
        return new Risultato(righe,
            (string?)insieme.Attribute("available") ?? righe.Count.ToString(),
            (string?)insieme.Attribute("time") ?? "");
    }

    private static Riga LeggiRiga(XElement row)
    {
        var riga = new Riga { Classe = (string?)row.Attribute("class") ?? "" };
        foreach (XElement figlio in row.Elements())
        {
            // The property's text is its full element value; a missing type defaults to "string".
            if (figlio.Name.LocalName == "property")
            {
                riga.Proprieta.Add(new Proprieta(
                    (string?)figlio.Attribute("name") ?? "",
                    (string?)figlio.Attribute("type") ?? "string",
                    figlio.Value));
            }
            else if (figlio.Name.LocalName == "subRows")
            {
                riga.SottoRighe.Add((
                    (string?)figlio.Attribute("class") ?? "",
                    figlio.Elements().Where(x => x.Name.LocalName == "row").Select(LeggiRiga).ToList()));
            }
        }
        return riga;
    }

    /// <summary>
    /// Looks only at direct children, by local name in any namespace.
    /// </summary>
    private static XElement? Figlio(XElement e, string locale) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == locale);

    /// <summary>
    /// Searches all depths below e, excluding e itself, by local name in any namespace.
    /// </summary>
    private static IEnumerable<XElement> Discendenti(XElement e, string locale) =>
        e.Descendants().Where(x => x.Name.LocalName == locale);
}
