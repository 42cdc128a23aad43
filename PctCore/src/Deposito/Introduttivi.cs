using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace PctCore.Deposito;

/// <summary>Atti introduttivi di iscrizione a ruolo per i registri CC/LAV/VG (SICID), ESM/ESIM (SIECIC) e SIGP:
/// tipi ricavati dagli XSD, creazione dell'XML dell'atto e validazione sullo schema.</summary>
public static class Introduttivi
{
    /// <summary>Schema SICID v7 (CC/LAV/VG).</summary>
    public static readonly SchemaAtti Sicid = new SchemaAtti("SICID introduttivi v7", "Schemi.XSD_SICI.zip",
        "Atti/sici/sicid_v7/Introduttivi.xsd",
        "http://schemi.processotelematico.giustizia.it/sicid/introduttivi/v7",
        "http://schemi.processotelematico.giustizia.it/tipi/atti/v7",
        "http://schemi.processotelematico.giustizia.it/tipi/allegati/v2");

    /// <summary>Schema SIECIC v8 delle esecuzioni (ESM/ESIM).</summary>
    public static readonly SchemaAtti Siecic = new SchemaAtti("SIECIC esecuzioni introduttivi v8", "Schemi.XSD_SICI.zip",
        "Atti/sici/siecic_v8/Introduttivi-siecic-esecuzioni.xsd",
        "http://schemi.processotelematico.giustizia.it/siecic/esecuzioni/introduttivi/v8",
        "http://schemi.processotelematico.giustizia.it/tipi/atti/v7",
        "http://schemi.processotelematico.giustizia.it/tipi/allegati/v2");

    /// <summary>SIGP v3 del giudice di pace.</summary>
    public static readonly SchemaAtti Sigp = new SchemaAtti("SIGP introduttivi v3", "Schemi.XSD_SIGP.zip",
        "schema/sigp_v3/Introduttivi.xsd",
        "http://schemi.processotelematico.giustizia.it/sigp/cartabia/introduttivi/v3",
        "http://schemi.processotelematico.giustizia.it/sigp/tipi/atti/v3",
        "http://schemi.processotelematico.giustizia.it/sigp/tipi/allegati/v3");

    private static readonly XNamespace SiecicTipi = "http://schemi.processotelematico.giustizia.it/siecic/tipibase/v4";
    private static readonly Dictionary<string, IReadOnlyList<AttoIntroduttivo>> Cache = new Dictionary<string, IReadOnlyList<AttoIntroduttivo>>();
    private static readonly Dictionary<string, IReadOnlyList<CodiceOggetto>> CacheCodici = new Dictionary<string, IReadOnlyList<CodiceOggetto>>();

    /// <summary>Per il portale ESM/ESIM iscrive dallo schema SIECIC.</summary>
    public static SchemaAtti? SchemaDi(string registro) => registro switch
    {
        "CC" or "LAV" or "VG" or "ESM" or "ESIM" or "SIGP" => registro switch
        {
            "CC" or "LAV" or "VG" => Sicid,
            "ESIM" or "ESM" => Siecic,
            "SIGP" => Sigp,
            _ => null,
        },
        _ => null,
    };

    /// <summary>
    /// Identity comparison: only the Sigp instance itself counts as giudice di pace.
    /// </summary>
    private static bool Gdp(SchemaAtti s) => ReferenceEquals(s, Sigp);

    /// <summary>
    /// Throws if the schema set has no global element of that name in the schema's namespace.
    /// </summary>
    public static XmlSchemaElement Elemento(AttoIntroduttivo tipo) =>
        DatiAtto.Schemi(tipo.Schema).GlobalElements[new XmlQualifiedName(tipo.Elemento, tipo.Schema.Ns)] as XmlSchemaElement
        ?? throw new InvalidOperationException(tipo.Elemento + ": elemento non trovato nello schema " + tipo.Schema.Nome);

    /// <summary>I campi propri del tipo atto: la griglia da chiedere prima del deposito.</summary>
    public static CampoSchema Campi(AttoIntroduttivo tipo) => DatiSchema.Campi(Elemento(tipo));

    public static IReadOnlyList<AttoIntroduttivo> Tipi(string registro)
    {
        var schema = SchemaDi(registro);
        // An unknown registry returns an empty list without touching the cache.
        if (schema is null) return Array.Empty<AttoIntroduttivo>();
        lock (Cache)
        {
            // The key includes the registry as well as the schema, because the trial filing and
            // its first error depend on the registry, even for registries that share the SICID
            // schema.
            if (Cache.TryGetValue(schema.Xsd + registro, out var gia)) return gia;

            var set = DatiAtto.Schemi(schema);
            var trovati = new List<AttoIntroduttivo>();
            foreach (XmlSchemaElement el in set.GlobalElements.Values)
            {
                if (el.QualifiedName.Namespace != schema.Ns) continue;   // solo quelli propri dello schema
                if (el.IsAbstract) continue;
                var previsti = Previsti(el);
                // Only non-abstract elements of the schema's own namespace whose content has a
                // "destinazione" child count as filing types.
                if (!previsti.Contains("destinazione")) continue;
                var tipo = new AttoIntroduttivo(el.QualifiedName.Name, Documentazione(el) ?? DatiSchema.Leggibile(el.QualifiedName.Name), schema);
                // Iscrizione di prova del registro, compilata sui campi propri, per sapere cosa richiede il tipo.
                var p = DatiSchema.Campi(el);
                var v = ValoreCampo.Nuovo(p);
                var d = Prova(registro);
                CompilaDiProva(v, d);
                // A single envelope file in the AttoPrincipale role is enough for the trial. The
                // first validation error, cut to 90 characters, becomes Richiede. An empty
                // Richiede means the trial filing passed.
                List<string> e = DatiAtto.Valida(Crea(tipo, d, new[] { new FileBusta("a", "a", "AttoPrincipale", "part1") }, v), schema);
                trovati.Add(tipo with
                {
                    DatiPropri = DatiSchema.Riepilogo(p),
                    Richiede = e.Count == 0 ? "" : e[0].Length > 90 ? e[0][..90] + "..." : e[0],
                });
            }
            var ordinato = trovati.OrderBy(x => x.Elemento, StringComparer.OrdinalIgnoreCase).ToList();
            Cache[schema.Xsd + registro] = ordinato;
            return ordinato;
        }
    }

    /// <summary>Descrizione del tipo atto dall'xs:documentation dello schema, se di lunghezza utile.</summary>
    private static string? Documentazione(XmlSchemaElement el)
    {
        // Documentation on the element comes first, then that of its complex type.
        var ann = el.Annotation ?? (el.ElementSchemaType as XmlSchemaComplexType)?.Annotation;
        if (ann is null) return null;
        string? testo = ann.Items.OfType<XmlSchemaDocumentation>().SelectMany(d => d.Markup ?? Array.Empty<XmlNode>()).Select(n => n?.InnerText).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        if (testo is null) return null;
        // Runs of whitespace collapse to one space, so "  ricorso\n  per decreto " becomes
        // "Ricorso per decreto". Only texts of 3 to 139 characters are kept.
        testo = System.Text.RegularExpressions.Regex.Replace(testo.Trim(), @"\s+", " ");
        // Troppo corta o troppo lunga non serve.
        return testo.Length <= 2 || testo.Length >= 140 ? null : char.ToUpper(testo[0]) + testo[1..];
    }

    /// <summary>Dati di prova dell'iscrizione per il registro scelto.</summary>
    private static DatiIscrizione Prova(string registro) => new()
    {
        Registro = registro,
        CodiceUfficio = "0800630097",
        CodiceOggetto = registro == "ESM" ? "510002" : registro == "ESIM" ? "610001" : registro == "SIGP" ? "010001" : "230999",
        ValoreCausa = 1000m,
        Contributo = 43m,
        Parti = new List<ParteCostituita> { new ParteCostituita("PFI", "ROSSI", "MARIO", "RSSMRA80A01H224U") },
        Controparti = new List<ParteCostituita> { new ParteCostituita("PGI", "PROVA SPA", "", "01234567890") },
        Altri = new List<ParteCostituita> { new ParteCostituita("PGI", "TERZO SPA", "", "09876543210") },
        Avvocato = DatiParti.Prova.Avvocato,
    };

    /// <summary>Compila con valori di prova i campi obbligatori ancora vuoti.</summary>
    public static void CompilaDiProva(ValoreCampo v, DatiIscrizione? d = null)
    {
        var p = v.Campo;
        // I campi che riferiscono parti, avvocati o beni prendono il primo valore dell'iscrizione.
        if (p.Riferisce is { } rif && d is not null && v.Testo.Length == 0)
        {
            var id = Riferimenti(rif, d, 1);
            if (id is not null && id.Count > 0) v.Testo = id[0].Codice;
        }
        // Only required simple fields that are still empty are filled. Values already set are
        // kept. An Elenco with no values stays empty.
        if (p.Semplice && v.Testo.Length == 0 && p.Min > 0)
            v.Testo = p.Genere switch
            {
                GenereCampo.Data => "01/01/2026",
                GenereCampo.Intero => "1",
                GenereCampo.Decimale => "1,00",
                GenereCampo.SiNo => "false",
                GenereCampo.Elenco => p.Valori.Count > 0 ? p.Valori[0].Valore : "",
                _ => p.Nome?.LocalName.Contains("odiceFiscale", StringComparison.OrdinalIgnoreCase) == true ? "RSSMRA80A01H224U"
                    : p.Nome?.LocalName is "ufficio" or "CodiceUfficio" ? "0800630097"
                    : p.Nome?.LocalName is "ID" or "ref" ? "1" : "PROVA",
            };
        // Optional children are not visited, so their subtrees stay unfilled.
        foreach (var f in v.Figli)
            if (!f.Facoltativo) foreach (var istanza in f.Istanze) CompilaDiProva(istanza, d);
    }

    /// <summary>Importi dell'atto: formato xs:decimal, punto decimale senza separatore migliaia.</summary>
    private static string Importo(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>XML dell'atto introduttivo: destinazione, Oggetto, ValoreCausa, ContributoUnificato, IndiceBusta con i
    /// file di busta, AnagraficaProcedimento con le parti e infine i campi propri, ordinati secondo lo schema.</summary>
    public static XDocument Crea(AttoIntroduttivo tipo, DatiIscrizione d, IReadOnlyList<FileBusta> file, ValoreCampo? propri = null)
    {
        XNamespace ns = tipo.Schema.Ns, tipi = tipo.Schema.NsTipi, all = tipo.Schema.NsAllegati;
        var gdp = Gdp(tipo.Schema);
        XNamespace at = DatiAtto.NsAnagrafiche(gdp);
        var el = Elemento(tipo);
        var previsti = Previsti(el);
        bool Ha(string di) => previsti.Contains(di);

        // Per SIECIC si dichiara anche il prefisso st: dei tipi base.
        var radice = new XElement(ns + tipo.Elemento,
            new XAttribute(XNamespace.Xmlns + "pt", tipi.NamespaceName), new XAttribute(XNamespace.Xmlns + "all", all.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "at", at.NamespaceName));
        // The st: prefix is declared only on SIECIC documents.
        if (ReferenceEquals(tipo.Schema, Siecic)) radice.Add(new XAttribute(XNamespace.Xmlns + "st", SiecicTipi.NamespaceName));
        radice.Add(new XElement(tipi + "destinazione", new XAttribute("ruolo", DatiAtto.Ruolo(d.Registro)),
            new XAttribute("ufficio", d.CodiceUfficio)));
        // Oggetto precede ValoreCausa nella sequenza dello schema.
        if (Ha("Oggetto")) radice.Add(new XElement(tipi + "Oggetto", d.CodiceOggetto.Trim()));
        // 1000m is written as "1000.00" and 1234.5m as "1234.50".
        if (d.ValoreCausa is { } vc && Ha("ValoreCausa")) radice.Add(new XElement(tipi + "ValoreCausa", Importo(vc)));
        if (d.Contributo is { } cu && Ha("ContributoUnificato"))
        {
            var imp = new XElement(tipi + "Importo", Importo(cu));
            // The debito attribute is written only when true. Otherwise it is left out.
            if (d.ContributoADebito) imp.Add(new XAttribute("debito", "true"));
            radice.Add(new XElement(tipi + "ContributoUnificato", imp));
        }
        var busta = new XElement(tipi + "IndiceBusta");
        // The envelope lists files grouped by role in this fixed order, whatever their input
        // order. Files with any other role are left out. IndiceBusta is written even when it is
        // empty.
        foreach (var ruolo in new[] { "AttoPrincipale", "ProcuraLiti", "AllegatoSemplice", "RicevutaPagamento" })
            foreach (var f in file.Where(x => x.Ruolo == ruolo))
                busta.Add(new XElement(all + ruolo, new XAttribute("id", f.Id)));
        radice.Add(busta);
        // AnagraficaProcedimento: le parti sono numerate di seguito con un solo contatore.
        if (Ha("AnagraficaProcedimento"))
        {
            var parti = new XElement(tipi + "Partecipanti");
            // One counter runs across all groups, matching the bases in Riferimenti. With 2 parti,
            // 1 controparte and 1 altro, the ids are 1–2, 3 and 4. Only the Parte ids go to the
            // lawyers as the parties they assist.
            int n = 0;
            // Gli ID delle parti assistite dall'avvocato.
            var id = new List<int>();
            foreach (var p in d.Parti) { id.Add(++n); parti.Add(DatiAtto.Partecipante(tipi + "Parte", n, p, at, gdp)); }
            foreach (var p in d.Controparti) parti.Add(DatiAtto.Partecipante(tipi + "ControParte", ++n, p, at, gdp));
            foreach (var p in d.Altri) parti.Add(DatiAtto.Partecipante(tipi + "Altro", ++n, p, at, gdp));
            radice.Add(new XElement(tipi + "AnagraficaProcedimento", parti,
                new XElement(tipi + "Soggetti", DatiAtto.Avvocati(tipi, at, gdp, d.Avvocato, d.Codifensori, rappresentate: id))));
        }
        if (propri is not null)
        {
            var scritti = DatiSchema.Scrivi(propri);
            radice.Add(scritti);
            // Gli attributi ID vuoti dei campi propri si numerano dopo le parti.
            int num = Partecipanti(d);
            foreach (var attributo in scritti
                .OfType<XElement>().SelectMany(e => e.DescendantsAndSelf())
                .Select(e => e.Attribute("ID")).Where(x => x?.Value.Length == 0))
                attributo!.Value = (++num).ToString(CultureInfo.InvariantCulture);
        }
        // Children are appended in a fixed order and then reordered against the element's
        // declaration.
        DatiSchema.Ordina(radice, el);
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), radice);
    }

    /// <summary>Valori ammessi per un campo che riferisce avvocati, beni o parti: codice e descrizione.</summary>
    public static IReadOnlyList<(string Codice, string Descrizione)>? Riferimenti(string riferisce, DatiIscrizione d, int beni = 0)
    {
        // "Parte/ID" gives tipo "Parte" and campo "ID". Without a slash, both get the whole
        // string.
        string tipo = riferisce.Split('/')[0], campo = riferisce.Split('/').Last();
        // Gli identificativi delle parti costituite nell'atto numerano da 1 (salvo che per i beni, dopo le parti).
        var liste = new (string Tipo, IReadOnlyList<ParteCostituita> Parti, int Base)[]
            { ("Parte", d.Parti, 1), ("ControParte", d.Controparti, d.Parti.Count + 1), ("Altro", d.Altri, d.Parti.Count + d.Controparti.Count + 1) };
        // The main lawyer comes first. Blank fiscal codes are skipped, and co-counsel whose
        // trimmed, upper-cased code repeats an earlier one are dropped.
        if (tipo == "Avvocato") // un solo valore per codice fiscale
            return new[] { d.Avvocato }.Concat(d.Codifensori).Where(a => a.CodiceFiscale.Trim().Length > 0)
                .DistinctBy(a => a.CodiceFiscale.Trim().ToUpperInvariant()).Select(a => (a.CodiceFiscale.Trim().ToUpperInvariant(), "Avv. " + a.Cognome + " " + a.Nome)).ToList();
        // With 3 parties and beni = 2 this gives "4" ("bene n. 1") and "5" ("bene n. 2"). The
        // default beni = 0 gives an empty list.
        if (tipo == "Beni") // ID numerici dei beni atto: dopo quelli delle parti costituite
            return Enumerable.Range(Partecipanti(d) + 1, beni).Select((x, i) => (x.ToString(CultureInfo.InvariantCulture), $"bene n. {i + 1}")).ToList();
        // For fields other than ID the value is the upper-cased fiscal code, and parties without
        // one are dropped. An unknown type gives an empty list.
        foreach (var (t, parti, primo) in liste)
            if (t == tipo) return parti.Select((p, i) =>
                campo == "ID"
                    ? ((primo + i).ToString(CultureInfo.InvariantCulture), Nominativo(p))
                    : (p.CodiceFiscale.Trim().ToUpperInvariant(), Nominativo(p))).Where(x => x.Item1.Length > 0).ToList();
        return Array.Empty<(string, string)>();
    }

    /// <summary>Numero delle parti costituite che l'atto integra nell'anagrafica del procedimento.</summary>
    public static int Partecipanti(DatiIscrizione d) => d.Parti.Count + d.Controparti.Count + d.Altri.Count;

    /// <summary>Nomi degli elementi previsti nel contenuto del tipo dell'elemento.</summary>
    private static HashSet<string> Previsti(XmlSchemaElement el)
    {
        var s = new HashSet<string>();
        void Visita(XmlSchemaParticle p)
        {
            // Names are local only and are collected through nested sequences, choices and all
            // groups. Wildcards add nothing.
            if (p is XmlSchemaElement e) { s.Add(e.QualifiedName.Name); return; }
            if (p is XmlSchemaGroupBase g) foreach (var i in g.Items.OfType<XmlSchemaParticle>()) Visita(i);
        }
        if (el.ElementSchemaType is XmlSchemaComplexType t && t.ContentTypeParticle is { } top) Visita(top);
        return s;
    }

    /// <summary>I codici oggetto del registro dall'enumerazione CodiceOggetto dello schema, senza i deprecati.</summary>
    public static IReadOnlyList<CodiceOggetto> CodiciOggetto(string registro)
    {
        var s = SchemaDi(registro);
        if (s is null) return Array.Empty<CodiceOggetto>();
        // Contains tests the code's first character against each character of the prefix. So "10"
        // lets CC take codes starting with '1' or '0'. An empty prefix keeps every code.
        var prefissi = registro switch { "CC" => "10", "LAV" => "20", "VG" => "4", "ESM" => "5", "ESIM" => "6", _ => "" };
        return TuttiICodici(s).Where(c => (prefissi.Length == 0 || prefissi.Contains(c.Codice[0]))
            && !c.Descrizione.Contains("Deprecato", StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Codice, StringComparer.Ordinal).ToList();
    }

    private static IReadOnlyList<CodiceOggetto> TuttiICodici(SchemaAtti schema)
    {
        lock (CacheCodici)
        {
            // The cache holds the full, unfiltered list per XSD and is shared by every registry on
            // that schema. The registry filter and sorting run on each call.
            if (CacheCodici.TryGetValue(schema.Xsd, out var c)) return c;
            var set = DatiAtto.Schemi(schema);
            var codici = new List<CodiceOggetto>();
            var gia = new HashSet<string>();
            // Any global simple type named CodiceOggetto counts, in any namespace of the set. A
            // value seen twice keeps its first description. A value without documentation gets an
            // empty description.
            foreach (var t in set.GlobalTypes.Values.OfType<XmlSchemaSimpleType>().Where(t => t.QualifiedName.Name == "CodiceOggetto"))
                if (t.Content is XmlSchemaSimpleTypeRestriction r)
                    foreach (var f in r.Facets.OfType<XmlSchemaEnumerationFacet>())
                        if (f.Value is not null && gia.Add(f.Value))
                            codici.Add(new CodiceOggetto(f.Value,
                                System.Text.RegularExpressions.Regex.Replace((f.Annotation?.Items.OfType<XmlSchemaDocumentation>().SelectMany(x => x.Markup ?? Array.Empty<XmlNode>()).Select(n => n?.InnerText).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "").Trim(), @"\s+", " ")));
            CacheCodici[schema.Xsd] = codici;
            return codici;
        }
    }

    /// <summary>'Cognome Nome', o la sola denominazione per le persone giuridiche.</summary>
    internal static string Nominativo(ParteCostituita p) => p.Nome.Length > 0 ? p.Denominazione + " " + p.Nome : p.Denominazione;
}
