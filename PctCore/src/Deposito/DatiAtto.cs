/*
 * Builds the XML documents for court filings and checks them against XSD schemas that are embedded
 * in the program as ZIP resources. Tipi gives each registry a catalogue of filing types. It starts
 * from a fixed list, then adds every other root element of the schema. Each added element is tried
 * by building a sample document with Crea, validating it with Valida, and adjusting its flags
 * according to the error messages. Crea builds the root element with procedimento, IndiceBusta
 * and, depending on the flags, the parties and lawyers produced by ModificheAnagrafica, Avvocato
 * and Avvocati. Schemi compiles schema sets through RisolutoreZip, and both the catalogues and the
 * compiled sets are kept in static dictionaries under locks.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using PctCore.Dati;

namespace PctCore.Deposito;

/// <summary>
/// Tipi di atto e XML conformi all'XSD del deposito telematico.
/// </summary>
public static class DatiAtto
{
    /// <summary>
    /// Common prefix; each namespace below is this string plus a suffix.
    /// </summary>
    private const string Pst = "http://schemi.processotelematico.giustizia.it/";

    /// <summary>
    /// Sicid and Siecic read from the same ZIP resource and share the same types and attachments
    /// namespaces, while Sigp has its own. These instances are compared with == elsewhere to pick
    /// the output layout.
    /// </summary>
    public static readonly SchemaAtti Sicid = new(
        "SICID parte v7",
        "Schemi.XSD_SICI.zip",
        "Atti/sici/sicid_v7/Parte.xsd",
        Pst + "sicid/parte/v7",
        Pst + "tipi/atti/v7",
        Pst + "tipi/allegati/v2");

    public static readonly SchemaAtti Siecic = new(
        "SIECIC esecuzioni parte v8",
        "Schemi.XSD_SICI.zip",
        "Atti/sici/siecic_v8/Parte-siecic-esecuzioni.xsd",
        Pst + "siecic/esecuzioni/parte/v8",
        Pst + "tipi/atti/v7",
        Pst + "tipi/allegati/v2");

    public static readonly SchemaAtti Sigp = new(
        "SIGP corsocausa v3",
        "Schemi.XSD_SIGP.zip",
        "schema/sigp_v3/CorsoCausa.xsd",
        Pst + "sigp/cartabia/corsocausa/v3",
        Pst + "sigp/tipi/atti/v3",
        Pst + "sigp/tipi/allegati/v3");

    /// <summary>
    /// Keyed by registry code, including unknown codes, which are stored as empty lists. It is
    /// guarded by locking on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<TipoAtto>> CacheTipi = new();

    /// <summary>
    /// Matching is case-sensitive: "cc" falls into the default arm and yields an empty catalogue.
    /// The list returned is the cached one, sorted case-insensitively by element name.
    /// </summary>
    public static IReadOnlyList<TipoAtto> Tipi(string registro)
    {
        // The whole build, including schema compilation and probe validations, runs inside the
        // lock, so concurrent callers wait and each registry is built once. Schemi takes its own
        // lock while this one is held, always in that order.
        lock (CacheTipi)
        {
            if (CacheTipi.TryGetValue(registro, out var pronto))
                return pronto;

            var (schema, tipi) = registro switch
            {
                "SIGP" => (Sigp, new List<TipoAtto>
                {
                    new("DepositoNoteScritteSostUdie", "Note scritte in sostituzione dell'udienza", Sigp,
                        false, false, false),
                    new("IstanzaGenerica", "Istanza generica", Sigp, true, false, true),
                    new("ProduzioneDocumentiRichiesti", "Produzione di documenti richiesti", Sigp,
                        false, false, false),
                    new("DepositoMemorie", "Memoria", Sigp, false, false, false),
                    new("DepositoNoteConclusionali", "Note conclusionali", Sigp, false, false, false)
                }),

                // Esecuzioni civili e immobiliari.
                "ESM" or "ESIM" => (Siecic, new List<TipoAtto>
                {
                    new("AttoGenerico", "Atto generico (non codificato)", Siecic, false, true, true)
                }),

                // CC, LAV e VG condividono il catalogo.
                "CC" or "LAV" or "VG" => (Sicid, new List<TipoAtto>
                {
                    new("DepositoNoteScritteSostUdie", "Note scritte in sostituzione dell'udienza",
                        Sicid, false, false, false),
                    new("IstanzaGenerica", "Istanza generica", Sicid, true, false, true),
                    new("ComparsaConclusionaleReplica190", "Memoria di replica (art. 190 c.p.c.)",
                        Sicid, false, false, false),
                    new("ProduzioneDocumentiRichiesti", "Produzione di documenti richiesti", Sicid,
                        false, false, false),
                    new("AttoNonCodificato", "Atto non codificato", Sicid, false, false, true),
                    new("MemoriaReplicaProvaContraria183",
                        "Memoria di replica e prova contraria art. 183 c.p.c.", Sicid, false, false,
                        false),
                    new("ComparsaConclusionale190", "Comparsa conclusionale (art. 190 c.p.c.)",
                        Sicid, false, false, false),
                    new("PrecisazioneConclusioni", "Precisazione delle conclusioni", Sicid, false,
                        false, false),
                    new("Memoria183", "Memoria art. 183 c.p.c.", Sicid, false, false, false),
                    new("MemoriaReplica183", "Memoria di replica art. 183 c.p.c.", Sicid, false,
                        false, false),
                    new("MemorieCartabia", "Memorie integrative (art. 171-ter c.p.c.)", Sicid, false,
                        false, false),
                    new("Comparsa180", "Comparsa art. 180 c.p.c.", Sicid, false, false, false),
                    new("ScrittiDifensivi", "Scritti difensivi", Sicid, false, false, false),
                    new("DepositoDocumentiAutorizzatoInUdienza",
                        "Deposito di documenti autorizzato in udienza", Sicid, false, false, false),
                    new("MemoriaDifensivaCA", "Memoria difensiva (Corte d'Appello)", Sicid, false,
                        false, false),
                    new("OsservazioniIntegrazioniCA", "Osservazioni e integrazioni (Corte d'Appello)",
                        Sicid, false, false, false),
                    new("AccordoConciliativoTransattivoCA",
                        "Accordo conciliativo o transattivo (Corte d'Appello)", Sicid, false, false,
                        false)
                }),

                _ => ((SchemaAtti?)null, new List<TipoAtto>())
            };

            // Gli altri elementi radice dello schema si aggiungono al catalogo, con l'elenco dei
            // dati che richiedono oltre a quelli che il programma sa già compilare.
            if (schema != null)
            {
                // Compiled set for the registry's schema, loaded once through Schemi's cache.
                var schemi = Schemi(schema);
                // Names of the fixed entries, so schema elements with the same name are not added
                // twice.
                var presenti = tipi.Select(x => x.Elemento).ToHashSet();
                // Candidates are collected here and appended only after the loop, so presenti
                // stays the fixed list only.
                var dallSchema = new List<TipoAtto>();

                // Only elements in the schema's own target namespace are candidates; global
                // elements pulled in from imported namespaces are skipped.
                foreach (var el in schemi.GlobalElements.Values.Cast<XmlSchemaElement>())
                {
                    if (el.QualifiedName.Namespace != schema.Ns || presenti.Contains(el.QualifiedName.Name))
                        continue;

                    var candidato = new TipoAtto(
                        el.QualifiedName.Name, "", schema, false, false, false);

                    // Placeholder case data used only for probing. Registro is the real one so
                    // Ruolo does not throw, and Numero "1" yields number "1" with no sub.
                    var fascicoloProva = new Fascicolo { Corte = "x", Registro = registro, Numero = "1", Anno = "2026" };

                    // Builds a sample document for a variant, with one main-act file, no note and
                    // DatiParti.Prova, and returns the messages from the validation handler. An
                    // empty list means the variant validates.
                    List<string> Prova(TipoAtto t) => Valida(
                        Crea(t, fascicoloProva, "0", new[] { new FileBusta("a", "a", "AttoPrincipale", "part1") },
                            "", DatiParti.Prova),
                        schema);

                    // First try with every flag off; the error messages decide which flags to try
                    // next.
                    var errori = Prova(candidato);

                    // Messages naming ModificheAnagrafica mean the schema wants parties and
                    // lawyers, so the parties variant is tried.
                    if (errori.Any(e => e.Contains("'ModificheAnagrafica'")))
                    {
                        // Records allow with-expressions, so each trial gets a changed copy and
                        // the current candidate stays as it was until a trial is accepted.
                        var conParti = candidato with { ConParti = true };
                        // The messages of this trial decide whether ChiamataTerzo is tried next.
                        var errPart = Prova(conParti);
                        // If ChiamataTerzo is named, it is switched on and the trial is rerun. Its
                        // messages replace errPart whatever they are.
                        if (errPart.Any(e => e.Contains("'ChiamataTerzo'")))
                        {
                            // The rerun's messages replace errPart.
                            conParti = conParti with { ChiamataTerzo = true };
                            errPart = Prova(conParti);
                        }
                        else if (schema == Sicid &&
                                 Prova(conParti with { ChiamataTerzo = true }) is { Count: 0 } &&
                                 errPart.Count == 0)
                        {
                            // For SICID only: when the parties variant already validates and also
                            // validates with ChiamataTerzo, the version with ChiamataTerzo is
                            // kept.
                            conParti = conParti with { ChiamataTerzo = true };
                        }

                        // The parties variant is kept if it validates, or at least no longer
                        // complains about ModificheAnagrafica. Otherwise the plain candidate and
                        // its messages stay.
                        if (errPart.Count == 0 || !errPart.Any(e => e.Contains("'ModificheAnagrafica'")))
                        {
                            candidato = conParti;
                            errori = errPart;
                        }
                    }

                    // A message naming Parte leads to a trial with the visibility block. Unlike
                    // the parties variant, it is kept only if it validates with no messages at
                    // all.
                    if (errori.Any(e => e.Contains("'Parte'")))
                    {
                        var conVis = Prova(candidato with { Visibilita = true });
                        if (conVis is { Count: 0 })
                        {
                            candidato = candidato with { Visibilita = true };
                            errori = conVis;
                        }
                    }

                    // For SIECIC, a message about deposito leads to a trial with the event found
                    // by EventoUnico. The is-var pattern always matches and only captures the
                    // messages. The event is kept if the document validates, or if neither
                    // deposito nor the event name is mentioned any longer.
                    if (schema == Siecic && errori.Any(e => e.Contains("'deposito'")) &&
                        EventoUnico(el) is { } evento &&
                        Prova(candidato with { EventoSiecic = evento }) is var errEv &&
                        (errEv.Count == 0 || (!errEv.Any(e => e.Contains("'deposito'")) &&
                                              !errEv.Any(e => e.Contains("'" + evento + "'")))))
                    {
                        candidato = candidato with { EventoSiecic = evento };
                        errori = errEv;
                    }

                    // Pulls quoted element names out of messages containing "in namespace", a
                    // pattern that relies on the wording of the .NET validation messages. The
                    // candidate's own name is dropped, each name goes through NomeDato, and
                    // duplicates are removed.
                    var err = errori
                        .SelectMany(e => Regex.Matches(e, "'(\\w+)' in namespace").Select(m => m.Groups[1].Value))
                        .Where(n => n != el.QualifiedName.Name)
                        .Select(NomeDato)
                        .Distinct()
                        .ToList();
                    // Richiede is "" when the final trial validates. Otherwise it lists the
                    // missing data, or falls back to "altri dati" when no names could be
                    // extracted. The schema annotation is preferred over the name built from the
                    // identifier.
                    dallSchema.Add(candidato with
                    {
                        Descrizione = Documentazione(el) ?? Leggibile(el.QualifiedName.Name),
                        Richiede = errori.Count == 0 ? "" :
                                   err.Count > 0 ? string.Join(", ", err) : "altri dati"
                    });
                }

                tipi.AddRange(dallSchema);
            }

            // The sorted copy is stored and returned, so later calls get the same list instance.
            return CacheTipi[registro] = tipi.OrderBy(x => x.Elemento, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>Atto di richiesta di visibilità del registro, se disponibile.</summary>
    public static TipoAtto? Visibilita(string registro) =>
        Tipi(registro).FirstOrDefault(t => t.Elemento == "AttoRichiestaVisibilita" && t.Visibilita && t.Disponibile);

    /// <summary>Evento SIECIC da indicare in `deposito`: l'unico previsto dallo schema, o `costituzioneAvvocato`.</summary>
    private static string? EventoUnico(XmlSchemaElement radice)
    {
        // Walks the root's content model to the child element named deposito and takes its complex
        // type. It stays null when the root has no complex type or no such child.
        var deposito = (radice.ElementSchemaType as XmlSchemaComplexType)?.ContentTypeParticle is { } pc
            ? Elementi(pc).FirstOrDefault(e => e.QualifiedName.Name == "deposito")
                ?.ElementSchemaType as XmlSchemaComplexType
            : null;

        // Elementi returns nothing for a null particle, so a missing deposito gives an empty list
        // and the method returns null.
        var eventi = Elementi(deposito?.ContentTypeParticle)
            .Where(e => e.QualifiedName.Namespace == "http://schemi.processotelematico.giustizia.it/siecic/eventi")
            .Select(e => e.QualifiedName.Name)
            .ToList();

        // costituzioneAvvocato wins whenever it is one of the allowed events, however many others
        // there are.
        if (eventi.Contains("costituzioneAvvocato"))
            return "costituzioneAvvocato";

        // Otherwise an event is chosen only if it is the sole choice. For example, two events such
        // as "a" and "b" give null.
        return eventi.Count == 1 ? eventi[0] : null;
    }

    /// <summary>Testo dell'annotazione XSD, per chi sceglie l'atto.</summary>
    private static string? Documentazione(XmlSchemaElement el)
    {
        // Falls back to the annotation on the element's complex type when the element itself has
        // none.
        var ann = el.Annotation ?? (el.ElementSchemaType as XmlSchemaComplexType)?.Annotation;
        // Takes the first documentation node whose text is not blank; later documentation entries
        // are ignored.
        var testo = ann?.Items.OfType<XmlSchemaDocumentation>().SelectMany(d => d.Markup ?? Array.Empty<XmlNode>())
            .Select(n => n?.InnerText).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

        if (testo is null)
            return null;

        // Whitespace runs collapse to one space and the first letter is capitalised. For example,
        // "  atto  di\n deposito" becomes "Atto di deposito". Texts of 2 characters or fewer, or
        // 120 or more, return null, so the readable name is used instead.
        var d = Regex.Replace(testo.Trim(), "\\s+", " ");
        return d.Length is > 2 and < 120
            ? char.ToUpper(d[0]) + d[1..]
            : null;
    }

    /// <summary>Nome leggibile dall'identificatore: "MemoriaReplica183" → "Memoria replica 183".</summary>
    private static string Leggibile(string elemento)
    {
        // Splits at lower-to-upper and letter-to-digit boundaries. Later words of two or more
        // letters whose remaining letters are lowercase become lowercase. So "MemoriaDifensivaCA"
        // gives "Memoria difensiva CA", because "CA" is left alone.
        var parole = Regex.Replace(elemento, "(?<=[a-z])(?=[A-Z])|(?<=[A-Za-z])(?=\\d)", " ").Split(' ');
        // The first word keeps its case; only later words are lowercased.
        for (int i = 1; i < parole.Length; i++)
            if (parole[i].Length > 1 && parole[i][1..].All(char.IsLower))
                parole[i] = parole[i].ToLowerInvariant();
        // For example, "DepositoExArt" splits into "Deposito Ex Art", is lowercased to "Deposito
        // ex art" and ends as "Deposito ex art.".
        return string.Join(' ', parole).Replace(" ex art", " ex art.").Replace("C A", "CA");
    }

    /// <summary>Nome del dato in chiaro, per il prospetto di ciò che manca.</summary>
    private static string NomeDato(string elemento) => elemento switch
    {
        "ModificheAnagrafica" or "CostituzioneParti" or "Partecipanti" or "Soggetti" => "parti e difensori",
        "Parte" or "parte" => "dati della parte",
        "creditore" => "dati del creditore",
        "debitore" => "dati del debitore",
        "domanda" => "testo della domanda",
        "istanze" => "istanze",
        "deposito" => "dati del deposito",
        "Immobile" => "dati dell'immobile",
        "CFAggiudicatario" => "codice fiscale dell'aggiudicatario",
        "soggettoEsterno" => "soggetto esterno",
        "accesso" => "dati dell'accesso",
        "Sportello" => "sportello",
        "procedimento" => "procedimento",
        "note" => "nota",
        _ => elemento
    };

    /// <summary>Ruolo del procedimento: valore dell'attributo `ruolo`.</summary>
    public static string Ruolo(string registro) => registro switch
    {
        "CC" => "Contenzioso",
        "LAV" => "Lavoro",
        "VG" => "VolontariaGiurisdizione",
        "ESM" => "EsecuzioniCivili",
        "ESIM" => "EspropriazioniImmobiliari",
        "SIGP" => "GiudiceDiPace",
        _ => throw new ArgumentException(
            "Registro " + registro + ": deposito non ancora previsto in BririRa PCT.")
    };

    /// <summary>
    /// Numero del procedimento senza zeri iniziali e, per CC, LAV e VG, il sub-procedimento
    /// indicato dopo il trattino.
    /// </summary>
    public static (string Num, string? Sub) Numero(Fascicolo f)
    {
        // Splits only at the first hyphen. For example, "00123-2" in CC gives ("123", "2"). A
        // non-numeric suffix such as "123-x" gives no sub, and the suffix is dropped for
        // registries other than CC, LAV and VG.
        var parti = f.Numero.Split('-', 2);
        // Leading zeros are removed, and an all-zero number such as "000" becomes "0" on the next
        // line.
        var num = parti[0].TrimStart('0');
        num = num.Length > 0 ? num : "0";
        var sub = parti.Length == 2 && f.Registro is "CC" or "LAV" or "VG" &&
                  int.TryParse(parti[1], out _) ? parti[1] : null;
        return (num, sub);
    }

    /// <summary>
    /// Xml conforme allo XSD.
    /// </summary>
    /// <param name="file">File della busta: nell'indice vanno nell'ordine atto principale,
    /// procura alle liti, allegati semplici.</param>
    public static XDocument Crea(
        TipoAtto tipo, Fascicolo f, string codiceUfficio,
        IReadOnlyList<FileBusta> file, string note = "", DatiParti? parti = null)
    {
        // The root element lives in the schema namespace; procedimento and the index use the types
        // namespace, and the index entries use the attachments namespace.
        XNamespace pt = tipo.Schema.Ns;
        XNamespace tipi = tipo.Schema.NsTipi;
        XNamespace all = tipo.Schema.NsAllegati;
        var (num, sub) = Numero(f);

        // Ruolo throws ArgumentException for registries it does not know, so Crea fails for those
        // too. A null sub leaves the attribute out, because XElement skips null content.
        var procedimento = new XElement(tipi + "procedimento",
            new XAttribute("ruolo", Ruolo(f.Registro)),
            new XAttribute("ufficio", codiceUfficio),
            new XElement(tipi + "numero", num,
                sub != null ? new XAttribute("sub", sub) : null),
            new XElement(tipi + "anno", f.Anno.Trim()));

        // Entries are grouped by role, whatever the order of the input. For example, [allegato,
        // atto] is written as atto then allegato. Files with any other role are left out of the
        // index.
        var indice = new XElement(tipi + "IndiceBusta",
            file.Where(x => x.Ruolo == "AttoPrincipale").Select(
                x => new XElement(all + "AttoPrincipale", new XAttribute("id", x.Id))),
            file.Where(x => x.Ruolo == "ProcuraLiti").Select(
                x => new XElement(all + "ProcuraLiti", new XAttribute("id", x.Id))),
            file.Where(x => x.Ruolo == "AllegatoSemplice").Select(
                x => new XElement(all + "AllegatoSemplice", new XAttribute("id", x.Id))));

        // Declares pt for the types namespace and all for the attachments namespace on the root.
        // The order of the later Add calls fixes the order of the children in the output.
        var atto = new XElement(pt + tipo.Elemento,
            new XAttribute(XNamespace.Xmlns + "pt", tipi.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "all", all.NamespaceName),
            procedimento,
            indice);

        // Parties are written only when both the flag and the data are present; a missing
        // DatiParti silently leaves the block out.
        if (tipo.ConParti && parti != null)
            atto.Add(ModificheAnagrafica(tipo, parti));

        // The visibility block uses only the first party, with ID 1, so Parti must not be empty.
        // Only the main lawyer is written, linked to that ID.
        if (tipo.Visibilita && parti != null)
        {
            bool gdp = tipo.Schema == Sigp;
            var namespaceAt = NsAnagrafiche(gdp);
            atto.Add(new XAttribute(XNamespace.Xmlns + "at", namespaceAt.NamespaceName),
                     new XElement(pt + "Parte",
                         new XAttribute("ID", 1),
                         new XAttribute("codiceFiscale", Maiuscolo(parti.Parti[0].CodiceFiscale))),
                     Avvocato(pt, namespaceAt, gdp, parti.Avvocato, new[] { 1 }));
        }

        // The element is always written with the value "false".
        if (tipo.ChiamataTerzo)
        {
            XNamespace evp = "http://schemi.processotelematico.giustizia.it/eventi/parte";
            atto.Add(
                new XAttribute(XNamespace.Xmlns + "evp", evp.NamespaceName),
                new XElement(evp + "ChiamataTerzo", "false"));
        }

        // The note is used only for types that accept one, and only when it is not blank; it is
        // trimmed.
        var notaDeposito = string.IsNullOrWhiteSpace(note) || !tipo.ConNota ? null : note.Trim();
        // For SIECIC uncoded acts the note is not written as an element; it becomes the
        // descrizione attribute further down.
        if (notaDeposito != null && !tipo.AttoNonCodificatoSiecic)
            atto.Add(new XElement(pt + "note", notaDeposito));

        // Some types need an empty deposito element.
        if (tipo.DepositoVuoto)
            atto.Add(new XElement(pt + "deposito"));

        // An empty or null EventoSiecic writes nothing; otherwise deposito wraps one element named
        // after the event.
        if (tipo.EventoSiecic is { Length: > 0 } evento)
        {
            XNamespace evt = "http://schemi.processotelematico.giustizia.it/siecic/eventi";
            atto.Add(
                new XAttribute(XNamespace.Xmlns + "evt", evt.NamespaceName),
                new XElement(pt + "deposito", new XElement(evt + evento)));
        }

        // When the note is missing, the attribute is null and is left out.
        if (tipo.AttoNonCodificatoSiecic)
        {
            XNamespace evt = "http://schemi.processotelematico.giustizia.it/siecic/eventi";
            atto.Add(
                new XAttribute(XNamespace.Xmlns + "evt", evt.NamespaceName),
                new XElement(pt + "deposito",
                    new XElement(evt + "attoNonCodificato",
                        notaDeposito == null ? null : new XAttribute("descrizione", notaDeposito))));
        }

        // The declaration states UTF-8; Byte writes the bytes in the same encoding.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), atto);
    }

    // Parti e difensori: in SICID dentro `CostituzioneParti`, in SIGP e SIECIC direttamente.
    private static XElement ModificheAnagrafica(TipoAtto tipo, DatiParti d)
    {
        // Parties get IDs 1 to n in list order. Every lawyer in Soggetti refers to all of those
        // IDs.
        XNamespace pt = tipo.Schema.Ns;
        XNamespace tp = tipo.Schema.NsTipi;
        bool gdp = tipo.Schema == Sigp;
        XNamespace at = NsAnagrafiche(gdp);

        var parti = new XElement(tp + "Partecipanti");
        for (int i = 0; i < d.Parti.Count; i++)
            parti.Add(Partecipante(tp + "Parte", i + 1, d.Parti[i], at, gdp));

        var soggetti = new XElement(tp + "Soggetti", Avvocati(tp, at, gdp, d.Avvocato, d.Codifensori, Enumerable.Range(1, d.Parti.Count).ToList()));

        // For SIGP and SIECIC the wrapper is in the types namespace, with parties and lawyers
        // directly inside it.
        if (gdp || tipo.Schema == Siecic)
            return new XElement(tp + "ModificheAnagrafica",
                new XAttribute(XNamespace.Xmlns + "at", at.NamespaceName),
                parti,
                soggetti);

        // For SICID the wrapper is in the schema namespace and has an extra CostituzioneParti
        // level.
        return new XElement(pt + "ModificheAnagrafica",
            new XAttribute(XNamespace.Xmlns + "at", at.NamespaceName),
            new XElement(pt + "CostituzioneParti", parti, soggetti));
    }

    /// <summary>
    /// SIGP uses its own personal-data namespace; every other schema shares the second one.
    /// </summary>
    internal static XNamespace NsAnagrafiche(bool gdp) => gdp
        ? "http://schemi.processotelematico.giustizia.it/sigp/tipi/anagrafiche/v2"
        : "http://schemi.processotelematico.giustizia.it/tipi/anagrafiche/v4";

    /// <summary>
    /// Trims before uppercasing with the invariant culture, so results do not depend on the
    /// machine's locale.
    /// </summary>
    private static string Maiuscolo(string x) => x.Trim().ToUpperInvariant();

    /// <summary>
    /// Nome and codice fiscale are left out when blank. The address is written as empty child
    /// elements, named indirizzo and nazione for SIGP and via and stato otherwise.
    /// </summary>
    internal static XElement Partecipante(XName nome, int id, ParteCostituita p, XNamespace at, bool gdp) =>
        new(nome,
            new XAttribute("ID", id),
            new XAttribute("naturaGiuridica", p.Natura),
            new XElement(at + "denominazione", Maiuscolo(p.Denominazione)),
            p.Nome.Trim().Length > 0 ? new XElement(at + "nome", Maiuscolo(p.Nome)) : null,
            p.CodiceFiscale.Trim().Length > 0 ? new XElement(at + "codiceFiscale", Maiuscolo(p.CodiceFiscale)) : null,
            gdp
                ? new XElement(at + "indirizzo",
                    new XElement(at + "indirizzo"), new XElement(at + "cap"), new XElement(at + "localita"),
                    new XElement(at + "provincia"), new XElement(at + "nazione"))
                : new XElement(at + "indirizzo",
                    new XElement(at + "via"), new XElement(at + "cap"), new XElement(at + "localita"),
                    new XElement(at + "provincia"), new XElement(at + "stato")));

    /// <summary>
    /// Used for the main lawyer, whose address is always written, with the country fixed to ITALIA.
    /// The XName for Avvocato is built from the namespace passed in as pt.
    /// </summary>
    internal static XElement Avvocato(XNamespace pt, XNamespace at, bool gdp, DifensoreDeposito a, IEnumerable<int> rappresentate)
    {
        var el = new XElement(pt + "Avvocato",
            new XElement(at + "cognome", Maiuscolo(a.Cognome)),
            new XElement(at + "nome", Maiuscolo(a.Nome)),
            new XElement(at + "codiceFiscale", Maiuscolo(a.CodiceFiscale)));

        // GDP: via e civico in un campo unico (`indirizzo`), con la nazione.
        var via = a.Via.Trim();
        // For example, via "Via Roma" with civico "5" gives "Via Roma, 5", and a blank civico
        // gives just "Via Roma". Outside SIGP, a blank civico leaves out the civico element.
        el.Add(gdp
            ? new XElement(at + "indirizzo",
                new XElement(at + "indirizzo", a.Civico.Trim().Length > 0 ? $"{via}, {a.Civico.Trim()}" : via),
                new XElement(at + "cap", a.Cap.Trim()),
                new XElement(at + "localita", a.Localita.Trim()),
                new XElement(at + "provincia", Maiuscolo(a.Provincia)),
                new XElement(at + "nazione", "ITALIA"))
            : new XElement(at + "domicilio",
                new XElement(at + "via", via),
                a.Civico.Trim().Length > 0 ? new XElement(at + "civico", a.Civico.Trim()) : null,
                new XElement(at + "cap", a.Cap.Trim()),
                new XElement(at + "localita", a.Localita.Trim()),
                new XElement(at + "provincia", Maiuscolo(a.Provincia)),
                new XElement(at + "stato", "ITALIA")));

        // One parteRappresentata per ID, in the order given.
        foreach (var r in rappresentate)
            el.Add(new XElement(at + "parteRappresentata", new XAttribute("ref", r)));

        return el;
    }

    /// <summary>
    /// A lazy iterator: the lawyers are built only when the sequence is enumerated, for example
    /// when it is added to an XElement. The main lawyer always comes first.
    /// </summary>
    internal static IEnumerable<XElement> Avvocati(
        XNamespace pt, XNamespace at, bool gdp,
        DifensoreDeposito principale, IEnumerable<DifensoreDeposito> codifensori,
        IReadOnlyList<int> rappresentate)
    {
        yield return Avvocato(pt, at, gdp, principale, rappresentate);

        // Co-defenders are skipped if their codice fiscale is blank or matches the main lawyer's
        // (trimmed, case-insensitive). Among duplicates by uppercased codice fiscale only the
        // first is kept.
        foreach (var c in codifensori.Where(
                     c => c.CodiceFiscale.Trim().Length > 0 &&
                          !string.Equals(c.CodiceFiscale.Trim(), principale.CodiceFiscale.Trim(), StringComparison.OrdinalIgnoreCase))
                 .DistinctBy(c => c.CodiceFiscale.Trim().ToUpperInvariant()))
        {
            var el = new XElement(pt + "Avvocato",
                new XElement(at + "cognome", Maiuscolo(c.Cognome)),
                new XElement(at + "nome", Maiuscolo(c.Nome)),
                new XElement(at + "codiceFiscale", Maiuscolo(c.CodiceFiscale)));

            // A co-defender's address is written only when ConIndirizzo is set. For SIGP the
            // Indirizzo value is used as it is, not rebuilt from via and civico.
            if (c.ConIndirizzo)
                el.Add(gdp
                    ? new XElement(at + "indirizzo",
                        new XElement(at + "indirizzo", c.Indirizzo),
                        new XElement(at + "cap", c.Cap.Trim()),
                        new XElement(at + "localita", c.Localita.Trim()),
                        new XElement(at + "provincia", Maiuscolo(c.Provincia)),
                        new XElement(at + "nazione", "ITALIA"))
                    : new XElement(at + "domicilio",
                        new XElement(at + "via", c.Via.Trim()),
                        c.Civico.Trim().Length > 0 ? new XElement(at + "civico", c.Civico.Trim()) : null,
                        new XElement(at + "cap", c.Cap.Trim()),
                        new XElement(at + "localita", c.Localita.Trim()),
                        new XElement(at + "provincia", Maiuscolo(c.Provincia)),
                        new XElement(at + "stato", "ITALIA")));

            // Every co-defender represents the same parties as the main lawyer.
            foreach (var r in rappresentate)
                el.Add(new XElement(at + "parteRappresentata", new XAttribute("ref", r)));
            yield return el;
        }
    }

    /// <summary>Errori di validazione rispetto agli schemi ufficiali.</summary>
    public static List<string> Valida(XDocument x, SchemaAtti schema)
    {
        // The handler receives warnings as well as errors, and both end up in the list. An empty
        // list is the only sign of success.
        var errori = new List<string>();
        // With a handler supplied, problems are collected instead of being thrown.
        x.Validate(Schemi(schema), (_, e) => errori.Add(e.Message));
        return errori;
    }

    /// <summary>
    /// Writes UTF-8 without a byte-order mark, with indentation.
    /// </summary>
    public static byte[] Byte(XDocument x)
    {
        using var ms = new MemoryStream();
        // The writer sits in its own using block so it is disposed, and its output flushed, before
        // ToArray reads the stream.
        using (var wr = XmlWriter.Create(ms, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false), Indent = true
        }))
        {
            x.Save(wr);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Keyed by the path of the root XSD, so SICID and SIECIC get separate compiled sets even
    /// though they share a ZIP.
    /// </summary>
    private static readonly Dictionary<string, XmlSchemaSet> Cache = new();

    /// <summary>
    /// Returns the compiled set, building it on first use. It throws FileNotFoundException if the
    /// resource or any schema entry is missing, and then nothing is cached.
    /// </summary>
    internal static XmlSchemaSet Schemi(SchemaAtti s)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(s.Xsd, out var pronto))
                return pronto;

            using var risorsa = typeof(DatiAtto).Assembly.GetManifestResourceStream(s.Zip)
                ?? throw new FileNotFoundException("Schemi XSD non trovati nel programma: " + s.Zip);

            // Lo schema e i suoi import si leggono dallo ZIP incorporato, mai dalla rete.
            var ms = new MemoryStream();
            // The archive reads from a copy because the resource stream is disposed when the
            // method returns, while the archive lives on inside the resolver.
            risorsa.CopyTo(ms);
            ms.Position = 0;
            var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            var set = new XmlSchemaSet
            {
                XmlResolver = new RisolutoreZip(zip)
            };
            set.Add(null, XmlReader.Create(
                new MemoryStream(RisolutoreZip.Leggi(zip, s.Xsd)),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore },
                "zip://schemi/" + s.Xsd));
            // Compiling loads the imports through the resolver now, so a broken or missing import
            // throws here, before the set is cached.
            set.Compile();
            return Cache[s.Xsd] = set;
        }
    }

    // Risolve gli schemi importati leggendoli dallo ZIP.
    private sealed class RisolutoreZip(ZipArchive zip) : XmlResolver
    {
        /// <summary>
        /// A missing base falls back to the ZIP root, and a missing relative part resolves to the
        /// base itself.
        /// </summary>
        public override Uri ResolveUri(Uri? baseUri, string? relativeUri) =>
            new(baseUri ?? new Uri("zip://schemi/"), relativeUri ?? "");

        /// <summary>
        /// The host part of the URI is not in AbsolutePath. Escapes such as %20 are decoded and the
        /// leading slash is removed to match entry names. The role and the requested type are
        /// ignored; a stream is always returned.
        /// </summary>
        public override object GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn) =>
            new MemoryStream(Leggi(zip, Uri.UnescapeDataString(absoluteUri.AbsolutePath).TrimStart('/')));

        /// <summary>
        /// Reads a whole entry into memory, or throws FileNotFoundException when the path is not in
        /// the archive.
        /// </summary>
        public static byte[] Leggi(ZipArchive zip, string percorso)
        {
            var entry = zip.GetEntry(percorso) ?? throw new FileNotFoundException("Schema non trovato: " + percorso);
            using var s = entry.Open();
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Flattens sequences, choices and all-groups recursively into their element particles. A null
    /// particle, or any other kind such as a wildcard, yields nothing.
    /// </summary>
    internal static IEnumerable<XmlSchemaElement> Elementi(XmlSchemaParticle? p) => p switch
    {
        XmlSchemaElement e => [e],
        XmlSchemaGroupBase g => g.Items.OfType<XmlSchemaParticle>().SelectMany(Elementi),
        _ => []
    };
}
