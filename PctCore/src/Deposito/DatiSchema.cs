using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace PctCore.Deposito;

/// <summary>
/// Legge lo schema XSD del tipo di atto e produce i campi da compilare; scrive il
/// dato raccolto in XML valido per quello schema.
/// </summary>
public static partial class DatiSchema
{
    /// <summary>Elementi dei dati comuni dell'atto: restano fuori dai dati specifici.</summary>
    public static readonly HashSet<string> Comuni = new()
    {
        "destinazione", "Oggetto", "ValoreCausa", "ContributoUnificato",
        "IndiceBusta", "AnagraficaProcedimento",
    };

    // ---------- schema → campi ----------

    /// <summary>I campi del tipo di atto (ciò che sta dentro i5), dall'elemento radice.</summary>
    public static CampoSchema Campi(XmlSchemaElement radice)
    {
        var dati = new CampoSchema { Etichetta = "Dati specifici dell'atto", Genere = GenereCampo.Gruppo, Min = 1 };
        if (radice.ElementSchemaType is XmlSchemaComplexType tipo)
        {
            // Gli attributi vengono PRIMA del contenuto.
            foreach (XmlSchemaAttribute at in tipo.AttributeUses.Values)
                if (at.QualifiedName.Name != "RefId")   // riferimento ai dati comuni
                    dati.Figli.Add(DaAttributo(at));
            // Passing -1 makes the direct children start at level 0 of the depth limit.
            foreach (var f in Contenuto(tipo.ContentTypeParticle, -1))
                if (f.Nome is not { } n || !Comuni.Contains(n.LocalName))
                    dati.Figli.Add(f);
        }
        // Runs after the fields are built, because it only marks fields that already exist.
        Vincoli(radice, dati);
        return dati;
    }

    /// <summary>
    /// Identity constraints dello schema: xs:unique dà le chiavi, xs:keyref dice qual
    /// è il campo che le richiama. Il campo ID delle chiavi su tutti gli elementi
    /// («*») si compila da sé. Il keyref può venire prima del suo unique nello
    /// schema — i riferimenti si raccolgono nel primo passaggio e si applicano dopo.
    /// </summary>
    static void Vincoli(XmlSchemaElement radice, CampoSchema g)
    {
        // "./parti/tns:parte" becomes ["parti", "parte"]: prefixes and "." steps are dropped.
        static string[] Passi(string xpath) => xpath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(q => q != ".").Select(r => r.Split(':').Last()).ToArray();
        // "@tns:ID" becomes "ID".
        static string Campo(string xpath) => xpath.TrimStart('@').Split(':').Last();

        Func<List<string>, bool> Selettore(string[] t) => t.Length == 0 ? _ => false
            : t[^1] == "*" ? (t.Length > 1 ? path => path.Count >= 2 && path[^2] == t[^2] : _ => false)
            : (path => path.Count >= 1 && path[^1] == t[^1]);

        string Nome(string[] cf) => cf.Length == 0 ? "" : cf[^1] == "*" && cf.Length > 1 ? cf[^2] : cf[^1];

        var chiavi = new Dictionary<string, string>();                  // unique → "parte/campo" radice
        var rif = new List<(string[], string, string)>();               // selettore, campo, unique
        foreach (var o in radice.Constraints)
        {
            // Only constraints with a selector and exactly one field are handled; the rest are
            // skipped.
            if (o is not XmlSchemaIdentityConstraint c || c.Selector?.XPath is not { } cp || c.Fields.Count != 1
                || c.Fields[0] is not XmlSchemaXPath campo || campo.XPath is null) continue;
            var percorso = Passi(cp);
            // Keyrefs are only collected here, because their unique may be declared later in the
            // schema.
            if (c is XmlSchemaKeyref kr) { rif.Add((percorso, Campo(campo.XPath), kr.Refer.Name)); continue; }
            chiavi[c.QualifiedName.Name] = Nome(percorso) + "/" + Campo(campo.XPath);
            if (campo.XPath == "@ID" && percorso.Length > 0 && percorso[^1] == "*")
            {
                var scelto = Selettore(percorso);
                Segna(g, [], (path, c) => c.Attributo && c.Nome?.LocalName == "ID" && scelto(path), c => c.Automatico = true);
            }
        }
        foreach (var (percorso, campo, unique) in rif)
        {
            if (!chiavi.TryGetValue(unique, out var dest)) continue;
            var scelto = Selettore(percorso);
            // With ??= the first keyref that reaches a field wins, and later keyrefs never
            // overwrite it.
            Segna(g, [], (path, c) => c.Nome?.LocalName == campo && scelto(path), c => c.Riferisce ??= dest);
        }
    }

    /// <summary>Applica l'azione ai campi scelti, col percorso dei nomi degli elementi che li contengono.</summary>
    static void Segna(CampoSchema c, List<string> path, Func<List<string>, CampoSchema, bool> scelto, Action<CampoSchema> azione)
    {
        foreach (var f in c.Figli)
        {
            if (scelto(path, f)) azione(f);
            // Attributes have no children. Unnamed choices and groups add nothing to the path, so
            // the path holds element names only.
            if (!f.Attributo) Segna(f, f.Nome is { } n ? [..path, n.LocalName] : path, scelto, azione);
        }
    }

    static IEnumerable<CampoSchema> Contenuto(XmlSchemaParticle? p, int livello)
    {
        if (p is XmlSchemaSequence or XmlSchemaAll)
        {
            foreach (var e in Appiattisci((XmlSchemaGroupBase)p))
                if (Da(e, livello + 1) is { } c) yield return c;
        }
        else if (p != null)
            if (Da(p, livello + 1) is { } c) yield return c;
    }

    /// <summary>
    /// Una sequenza annidata che compare esattamente una volta non è un gruppo da
    /// compilare: è parte del flusso degli elementi.
    /// </summary>
    static IEnumerable<XmlSchemaParticle> Appiattisci(XmlSchemaGroupBase g)
    {
        foreach (XmlSchemaObject o in g.Items)
            if (o is XmlSchemaSequence s && s.MinOccurs == 1 && s.MaxOccurs == 1)
                foreach (var x in Appiattisci(s)) yield return x;
            else if (o is XmlSchemaParticle p) yield return p;
    }

    /// <summary>Quante volte può comparire, al più int.MaxValue.</summary>
    private static int Max(XmlSchemaParticle p) => p.MaxOccurs > int.MaxValue ? int.MaxValue : (int)p.MaxOccurs;

    static CampoSchema? Da(XmlSchemaParticle p, int livello)
    {
        // Past 12 nested levels a particle returns null and is left out of its parent.
        if (livello > 12) return null;      // tipi ricorsivi: si tronca
        switch (p)
        {
            case XmlSchemaElement e:
                return DaElemento(e, livello);
            case XmlSchemaChoice ch:
                var scelta = new CampoSchema { Etichetta = "Scegliere", Genere = GenereCampo.Scelta, Min = (int)ch.MinOccurs, Max = Max(ch) };
                foreach (var o in ch.Items.OfType<XmlSchemaParticle>())
                    if (Da(o, livello + 1) is { } f) scelta.Figli.Add(f);
                // A choice with no usable branch is dropped altogether.
                return scelta.Figli.Count > 0 ? scelta : null;
            case XmlSchemaSequence sq:
                var gruppo = new CampoSchema { Etichetta = "Gruppo", Genere = GenereCampo.Gruppo, Min = (int)sq.MinOccurs, Max = Max(sq) };
                foreach (var o in sq.Items.OfType<XmlSchemaParticle>())
                    if (Da(o, livello + 1) is { } f) gruppo.Figli.Add(f);
                return gruppo.Figli.Count > 0 ? gruppo : null;
            default:
                return null;
        }
    }

    static CampoSchema DaElemento(XmlSchemaElement e, int livello)
    {
        var tipo = e.ElementSchemaType;
        var doc = Documentazione(e.Annotation);
        // Long documentation stays in Aiuto, and the label falls back to the readable name.
        var etichetta = doc is { Length: < 70 } ? doc : Leggibile(e.QualifiedName.Name);

        if (tipo is XmlSchemaSimpleType semplice)
        {
            var (genere, valori) = Genere(semplice);
            return new CampoSchema
            {
                Nome = NomeXml(e.QualifiedName), Etichetta = etichetta, Aiuto = doc,
                Genere = genere, Valori = valori, Min = (int)e.MinOccurs, Max = Max(e),
            };
        }
        var complesso = tipo as XmlSchemaComplexType;
        // A text-only complex type is a value with attributes, and its kind comes from the base
        // simple type.
        var conTesto = complesso is { ContentType: XmlSchemaContentType.TextOnly, Datatype: not null };
        var (g, v) = conTesto ? Genere(complesso!.BaseXmlSchemaType as XmlSchemaSimpleType, complesso.Datatype)
                              : ((GenereCampo, IReadOnlyList<(string, string)>))(GenereCampo.Gruppo, Array.Empty<(string, string)>());
        // Tipo non dichiarato (anyType): trattiene il testo, niente figli da compilare.
        if (complesso == null || complesso.QualifiedName == new XmlQualifiedName("anyType", XmlSchema.Namespace))
            g = GenereCampo.Testo;

        var campo = new CampoSchema
        {
            Nome = NomeXml(e.QualifiedName), Etichetta = etichetta, Aiuto = doc,
            Genere = g, Valori = v, Min = (int)e.MinOccurs, Max = Max(e),
        };
        // Attributes are added before the content, in the same order as Campi.
        if (complesso != null && g == GenereCampo.Gruppo)
        {
            foreach (XmlSchemaAttribute a in complesso.AttributeUses.Values)
                campo.Figli.Add(DaAttributo(a));
            foreach (var f in Contenuto(complesso.ContentTypeParticle, livello))
                campo.Figli.Add(f);
        }
        else if (complesso != null && conTesto)
            foreach (XmlSchemaAttribute a in complesso.AttributeUses.Values)
                campo.Figli.Add(DaAttributo(a));
        return campo;
    }

    static XName NomeXml(XmlQualifiedName q) => XName.Get(q.Name, q.Namespace);

    static CampoSchema DaAttributo(XmlSchemaAttribute a)
    {
        var (g, v) = Genere(a.AttributeSchemaType);
        return new CampoSchema
        {
            Nome = a.QualifiedName.Namespace.Length == 0 ? XName.Get(a.QualifiedName.Name)
                                                        : XName.Get(a.QualifiedName.Name, a.QualifiedName.Namespace),
            Attributo = true,
            Etichetta = Documentazione(a.Annotation) is { Length: < 60 } doc ? doc : Leggibile(a.QualifiedName.Name),
            Genere = g,
            Valori = v,
            Min = a.Use == XmlSchemaUse.Required ? 1 : 0,
        };
    }

    /// <summary>Dal tipo semplice al genere di campo: enumerazioni come elenco, i tipi
    /// numerici, le date e i booleani come quelli.</summary>
    static (GenereCampo Genere, IReadOnlyList<(string V, string Doc)> Valori) Genere(XmlSchemaSimpleType? st, XmlSchemaDatatype? dt = null)
    {
        var valori = new List<(string, string)>();
        // Walks up the base types and stops at the nearest one that has enumeration facets.
        for (var cur = st; cur != null && valori.Count == 0; cur = cur.BaseXmlSchemaType as XmlSchemaSimpleType)
            if (cur.Content is XmlSchemaSimpleTypeRestriction r)
                foreach (var f in r.Facets.OfType<XmlSchemaEnumerationFacet>())
                    valori.Add((f.Value ?? "", Documentazione(f.Annotation) ?? ""));
        if (valori.Count > 0) return (GenereCampo.Elenco, valori);

        // With no datatype the kind defaults to String, which becomes Testo.
        var tipo = (dt ?? st?.Datatype)?.TypeCode ?? XmlTypeCode.String;
        var g = tipo switch
        {
            XmlTypeCode.Date => GenereCampo.Data,
            XmlTypeCode.Boolean => GenereCampo.SiNo,
            XmlTypeCode.Decimal or XmlTypeCode.Float or XmlTypeCode.Double => GenereCampo.Decimale,
            XmlTypeCode.Integer or XmlTypeCode.Long or XmlTypeCode.Int or XmlTypeCode.Short
                or XmlTypeCode.NonNegativeInteger or XmlTypeCode.UnsignedLong or XmlTypeCode.UnsignedInt
                or XmlTypeCode.UnsignedShort or XmlTypeCode.PositiveInteger => GenereCampo.Intero,
            _ => GenereCampo.Testo,
        };
        return (g, Array.Empty<(string, string)>());
    }

    /// <summary>
    /// Takes the first non-blank documentation node and collapses whitespace. Lengths of 1 or 160
    /// and more give null; otherwise the first letter is uppercased.
    /// </summary>
    static string? Documentazione(XmlSchemaAnnotation? a) =>
        a?.Items.OfType<XmlSchemaDocumentation>().SelectMany(d => d.Markup ?? Array.Empty<XmlNode>())
            .Select(n => n?.InnerText).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) is { } t
        ? Spazi().Replace(t.Trim(), " ") is { Length: > 1 and < 160 } s ? char.ToUpper(s[0]) + s[1..] : null
        : null;

    /// <summary>Nessun documento: l'etichetta viene dal nome (numeroRepertorio → «Numero repertorio»).</summary>
    public static string Leggibile(string nome)
    {
        var r = Maiuscole().Replace(nome.Replace('-', ' ').Replace('_', ' '), " $1").Trim();
        r = Spazi().Replace(r, " ");
        // A word of two or more capitals is kept as an acronym: "CF_parte" becomes "CF parte".
        var parole = r.Split(' ').Select((w, i) => w.Length > 1 && w.All(char.IsUpper) ? w
            : i == 0 ? char.ToUpper(w[0]) + w[1..].ToLowerInvariant() : w.ToLowerInvariant());
        return string.Join(" ", parole);
    }

    [GeneratedRegex("\\s+")] private static partial Regex Spazi();
    private static partial Regex Spazi() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
    /// <summary>
    /// A run of capitals is not split: "IDParte" stays one word.
    /// </summary>
    [GeneratedRegex("(?<=[a-z0-9])([A-Z])")] private static partial Regex Maiuscole();
    private static partial Regex Maiuscole() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);

    // ---------- albero di valori → XML ----------

    /// <summary>Il contenuto di <c>i5</c> dall'albero dei valori (radice = i5 stesso).</summary>
    public static List<XObject> Scrivi(ValoreCampo radice) => radice.Figli.SelectMany(Scrivi).ToList();

    static IEnumerable<XObject> Scrivi(PostoCampo p)
    {
        // An optional place left unticked writes nothing.
        if (p.Facoltativo && !p.Attivo) yield break;
        foreach (var v in p.Istanze)
        {
            var c = v.Campo;
            // Figlio facoltativo con tutto vuoto e senza minimi: si salta intero, anche se
            // ha attributi obbligatori.
            if (c.Min == 0 && !c.Automatico && !p.Facoltativo && v.Vuoto && c.Genere != GenereCampo.Scelta) continue;
            foreach (var o in ScriviValore(v))
                yield return o;
        }
    }

    static IEnumerable<XObject> ScriviValore(ValoreCampo v)
    {
        var c = v.Campo;
        // Gli attributi facoltativi rimasti vuoti non si scrivono.
        if (c.Attributo)
        {
            // Automatic attributes are always written with an empty value, whatever Testo holds.
            if (c.Automatico) yield return new XAttribute(c.Nome!, "");
            else if (v.Testo.Trim().Length > 0 || c.Min > 0) yield return new XAttribute(c.Nome!, Converti(c, v.Testo));
        }
        else if (c.Genere == GenereCampo.Scelta)
        {
            if (v.Figli.Count == 0) yield break;
            // The clamp keeps a choice index that came from a draft inside the range of branches.
            foreach (var o in Scrivi(v.Figli[Math.Clamp(v.Scelta, 0, v.Figli.Count - 1)])) yield return o;
        }
        else
        {
            var contenuto = v.Figli.SelectMany(Scrivi).ToList();
            // An unnamed group emits its children inline, with no wrapper element.
            if (c.Nome == null)
                foreach (var o in contenuto) yield return o;
            else
            {
                var el = new XElement(c.Nome, contenuto);
                // The converted text follows the attributes already in the content.
                if (c.Semplice) el.Add(Converti(c, v.Testo));
                yield return el;
            }
        }
    }

    /// <summary>Date e importi nella forma dello schema; il resto com'è.</summary>
    public static string Converti(CampoSchema c, string testo)
    {
        var t = testo.Trim();
        switch (c.Genere)
        {
            case GenereCampo.Data:
                // A date that matches no format is passed on as typed, so the validator reports
                // it.
                return DateTime.TryParseExact(t, ["dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "ddMMyyyy"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd") : t;
            case GenereCampo.Decimale:
                // scritture comuni da registri italiani: € e spazi via, virgola decimale;
                // lo schema vuole il punto (xs:decimal) e due decimali
                var num = t.Replace("€", "").Replace(" ", "");
                // When a comma is present, or the dots group the digits by three, dots are
                // thousands separators: "€ 1.234,5" becomes "1234.5" and then "1234.50", "1.500"
                // becomes "1500.00".
                if (num.Contains(',') || Regex.IsMatch(num, @"^-?\d{1,3}(\.\d{3})+$")) num = num.Replace(".", "").Replace(',', '.');
                // Text that does not parse is returned trimmed but otherwise unchanged.
                return decimal.TryParse(num, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) ? x.ToString("0.00", CultureInfo.InvariantCulture) : t;
            case GenereCampo.Intero:
                // "1.200" becomes "1200"; no check is made that the rest is numeric.
                return t.Replace(".", "");
            case GenereCampo.SiNo:
                // Empty text counts as "false", and unrecognised text is kept as is.
                return t is "true" or "1" or "Si" or "Si'" or "Sì" or "si" ? "true"
                     : t.Length == 0 ? "false" : t is "false" or "0" or "No" or "no" ? "false" : t;
            default:
                return t;
        }
    }

    /// <summary>
    /// Sistema gli elementi figli nell'ordine dello schema, come chiede la validazione
    /// XSD: quelli che lo schema non conosce vanno in fondo, e tra elementi dello
    /// stesso posto resta l'ordine del documento.
    /// </summary>
    public static void Ordina(XElement radice, XmlSchemaElement schema)
    {
        // Only complex types whose content is a group are reordered.
        if (schema.ElementSchemaType is not XmlSchemaComplexType { ContentTypeParticle: XmlSchemaGroupBase gruppo }) return;
        var posto = new Dictionary<XName, int>();
        var n = 0;
        // Each flattened particle gets one position, shared by every element name inside it, such
        // as all the branches of a choice. TryAdd keeps the first position if a name appears
        // twice.
        foreach (var p in Appiattisci(gruppo)) { foreach (var nome in Nomi(p)) posto.TryAdd(nome, n); n++; }
        var figli = radice.Elements().ToList();
        // Names the schema does not know sort last; ties keep document order.
        var ordinati = figli.Select((e, i) => (e, i))
            .OrderBy(x => posto.TryGetValue(x.e.Name, out var p) ? p : int.MaxValue).ThenBy(x => x.i)
            .Select(x => x.e).ToList();
        // Children are detached before being added back, because LINQ to XML clones an element
        // that still has a parent, which would duplicate it. Only elements move; attributes and
        // text nodes stay where they are.
        foreach (var e in figli) e.Remove();
        radice.Add(ordinati);
    }

    static IEnumerable<XName> Nomi(XmlSchemaParticle p) => p switch
    {
        XmlSchemaElement e => [XName.Get(e.QualifiedName.Name, e.QualifiedName.Namespace)],
        XmlSchemaGroupBase g => g.Items.OfType<XmlSchemaParticle>().SelectMany(Nomi),
        _ => [],
    };

    /// <summary>Il riepilogo sotto il titolo del gruppo ripetuto: le prime parti obbligatorie.</summary>
    public static string Riepilogo(CampoSchema g) =>
        string.Join(", ", g.Figli.Where(f => f.Min > 0 && !f.Attributo)
            .Select(f => f.Nome?.LocalName ?? f.Figli.FirstOrDefault()?.Nome?.LocalName ?? "")
            .Where(x => x.Length > 0).Take(4));

    // ---------- predefiniti ----------

    /// <summary>
    /// Compila il campo solo se è ancora vuoto, e solo dentro il contenitore indicato:
    /// non sovrascrive chi ha digitato.
    /// </summary>
    public static void Predefinito(ValoreCampo radice, string contenitore, string campo, string valore)
    {
        void Visita(ValoreCampo v, bool dentro)
        {
            // Once inside the container, every descendant counts as inside.
            dentro |= v.Campo.Nome?.LocalName == contenitore;
            // Text that holds only spaces is not empty and is never replaced.
            if (dentro && v.Campo.Nome?.LocalName == campo && v.Testo.Length == 0) v.Testo = valore;
            foreach (var p in v.Figli) foreach (var i in p.Istanze) Visita(i, dentro);
        }
        Visita(radice, false);
    }

    // ---------- bozza ----------

    public static NodoBozza Esporta(ValoreCampo v) =>
        new() { T = v.Testo, S = v.Scelta, F = v.Figli.Select(p => new PostoBozza
        {
            A = p.Attivo, I = p.Istanze.Select(Esporta).ToList(),
        }).ToList() };

    public static void Importa(ValoreCampo v, NodoBozza? b)
    {
        if (b == null) return;
        v.Testo = b.T ?? "";
        v.Scelta = b.S;
        // Draft nodes are matched to places by position only, with no name check. Extra entries on
        // either side are ignored.
        for (var i = 0; i < Math.Min(v.Figli.Count, b.F.Count); i++)
        {
            var p = v.Figli[i];
            var pb = b.F[i];
            p.Attivo = pb.A || p.Campo.Min > 0;     // un posto aperto resta aperto, e ciò che è obbligatorio anche
            if (p.Campo.Ripetibile)
            {
                while (p.Istanze.Count < pb.I.Count && p.Istanze.Count < p.Campo.Max) p.Istanze.Add(ValoreCampo.Nuovo(p.Campo));
                while (p.Istanze.Count > Math.Max(pb.I.Count, p.Campo.Min)) p.Istanze.RemoveAt(p.Istanze.Count - 1);
            }
            // Instances beyond the draft keep their fresh values.
            for (var k = 0; k < Math.Min(p.Istanze.Count, pb.I.Count); k++)
                Importa(p.Istanze[k], pb.I[k]);
        }
    }

    // ---------- errori di validazione ----------

    /// <summary>Il messaggio del validatore XSD in parole comprensibili; se non lo riconosce, com'è.</summary>
    public static string Spiega(string e)
    {
        // At most three expected names are listed, joined with "o".
        static string Elenco(string nomi) => string.Join(" o ", nomi.Split(',').Select(x => Leggibile(x.Trim())).Take(3));

        Match m;
        if ((m = Regex.Match(e, @"The element '(\w[\w-]*)'.*has incomplete content\. List of possible elements expected: '([^']+)'")).Success)
            return Leggibile(m.Groups[1].Value) + ": manca " + Elenco(m.Groups[2].Value);
        if ((m = Regex.Match(e, @"The element '(\w[\w-]*)'.*has invalid child element '(\w[\w-]*)'.*expected: '([^']+)'")).Success)
            return $"{Leggibile(m.Groups[1].Value)}: prima di {Leggibile(m.Groups[2].Value)} serve {Elenco(m.Groups[3].Value)}";
        // The lazy prefix skips any namespace part, and an empty value is read as missing data.
        if ((m = Regex.Match(e, @"The '[^']*?:?(\w[\w-]*)' (element|attribute) is invalid - The value '([^']*)'")).Success)
            return m.Groups[3].Value.Length != 0
                ? Leggibile(m.Groups[1].Value) + ": valore \"" + m.Groups[3].Value + "\" non valido"
                : Leggibile(m.Groups[1].Value) + ": dato mancante";
        if ((m = Regex.Match(e, @"The required attribute '(\w[\w-]*)' is missing")).Success)
            return "manca " + Leggibile(m.Groups[1].Value);
        if ((m = Regex.Match(e, @"The key sequence '([^']*)' in '[^']*:(\w+)' Keyref fails")).Success)
            return $"il codice \"{m.Groups[1].Value}\" non corrisponde a nessuna parte, controparte o bene dell'atto ({m.Groups[2].Value})";
        if (e.Contains("identity constraint", StringComparison.Ordinal))
            return "un codice fiscale o un riferimento non corrisponde alle parti dell'atto (vincolo dello schema)";
        // A message that matches none of the patterns is returned unchanged.
        return e;
    }
}

/// <summary>
/// Draft form of a ValoreCampo: T is the text, S the choice index, F one entry per place in schema
/// order.
/// </summary>
public sealed class NodoBozza
{
    public string? T { get; set; }
    public int S { get; set; }
    public List<PostoBozza> F { get; set; } = [];
}

public sealed class PostoBozza
{
    /// <summary>Il posto facoltativo aperto (spuntato).</summary>
    public bool A { get; set; }
    public List<NodoBozza> I { get; set; } = [];
}
