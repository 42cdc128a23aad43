/*
 * Parses an XML text into a list of Ufficio entries, keeping one entry per office code, and
 * answers lookups by code and free-text searches over that list. DaFile reads the file and hands
 * its text to DaXml, which picks the office elements and maps each through Leggi; Figlio and Testo
 * do every child lookup by local name, so XML namespaces are ignored.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

namespace PctCore;

/// <summary>Catalogo degli uffici giudiziari telematici del Ministero (XML ufficiale del dominio).</summary>
public sealed class CatalogoUffici
{
    public IReadOnlyList<Ufficio> Uffici { get; }

    public CatalogoUffici(IEnumerable<Ufficio> uffici) { Uffici = uffici.ToList(); }

    public static CatalogoUffici DaFile(string percorso) => DaXml(File.ReadAllText(percorso));

    public static CatalogoUffici DaXml(string xml)
    {
        // A leading XML declaration is cut off because the text is then wrapped in a synthetic
        // root element, where a declaration is not allowed; the wrapper also lets the input hold
        // several top-level elements.
        string puro = xml.TrimStart();
        if (puro.StartsWith("<?xml", StringComparison.Ordinal))
            puro = puro[(puro.IndexOf("?>", StringComparison.Ordinal) + 2)..];
        XElement radice = XElement.Parse($"<radice>{puro}</radice>");
        // Any element named return at any depth counts as an office, but only when it has a direct
        // codiceUfficio child.
        List<Ufficio> lista = radice.Descendants().Where(e => e.Name.LocalName == "return" && Figlio(e, "codiceUfficio") is not null)
            .Select(Leggi).ToList();
        // il catalogo può riportare più righe per uno stesso ufficio: si tiene la prima
        return new CatalogoUffici(lista.GroupBy(u => u.Codice).Select(g => g.First()));
    }

    private static Ufficio Leggi(XElement r)
    {
        // Service codes come only from non-empty codice children, while register codes are
        // gathered across all services and deduplicated.
        var servizi = r.Elements().Where(e => e.Name.LocalName == "servizi").ToList();
        return new Ufficio(
            Testo(r, "codiceUfficio"), Testo(r, "codiceGL"), Testo(r, "descrizione"), Testo(r, "tipoUfficio"),
            Testo(r, "comune"), Testo(r, "provincia"), Testo(r, "distretto"), Testo(r, "indirizzoPec"),
            servizi.Select(s => Testo(s, "codice")).Where(c => c.Length > 0).ToList(),
            servizi.SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "registri")).Select(x => Testo(x, "codice")).Distinct().ToList());
    }

    /// <summary>
    /// Exact, case-sensitive match on the code; null when no office has it.
    /// </summary>
    public Ufficio? Per(string codice) => Uffici.FirstOrDefault(u => u.Codice == codice);

    /// <summary>
    /// Description and comune match as case-insensitive substrings, the code only exactly; an empty
    /// text matches every office.
    /// </summary>
    public IEnumerable<Ufficio> Cerca(string testo) => Uffici.Where(u =>
        u.Descrizione.Contains(testo, StringComparison.OrdinalIgnoreCase)
        || u.Comune.Contains(testo, StringComparison.OrdinalIgnoreCase)
        || u.Codice == testo);

    private static XElement? Figlio(XElement e, string nome) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == nome);

    /// <summary>
    /// A missing child gives an empty string, so the Ufficio fields filled from here are never
    /// null.
    /// </summary>
    private static string Testo(XElement e, string nome) => Figlio(e, nome)?.Value.Trim() ?? "";
}
