using System.Xml.Linq;
using PctCore.Notifiche;

namespace PctCore.Deposito;

/// <summary>
/// La preparazione del deposito: la busta cifrata con il suo DatiAtto firmato, divisa in depositi complementari quando supera i 60 MB (ST art. 17), e la bozza della PEC in Thunderbird. Ogni passo si ferma e dice perché.
/// </summary>
public static class PreparazioneDeposito
{
    const string Pst = "http://schemi.processotelematico.giustizia.it/";

        public static string Oggetto(TipoAtto t, Dati.Fascicolo f)
    {
        static string Primo(string s) => s.Split(',')[0].Trim();
        // Only the text before the first comma of each party is kept. The case number keeps its
        // part before '-' with leading zeros dropped, so "00123-1" gives "123". Empty pieces are
        // skipped, and the act description is used when none are left.
        var inChiaro = string.Join("-", new[] { Primo(f.Proponente), Primo(f.Resistente), f.Numero.Split('-')[0].TrimStart('0'), f.Anno }
            .Where(x => x.Length > 0));
        // Commas and apostrophes become spaces because the subject is later placed inside single
        // quotes in Thunderbird's comma-separated compose argument.
        return $"DEPOSITO ({(inChiaro.Length > 0 ? inChiaro : t.Descrizione)})".Replace('\'', ' ').Replace(',', ' ');
    }

    /// <summary>Lo schema del deposito complementare secondo il registro.</summary>
        public static SchemaAtti SchemaComplementare(string registro)
        => registro is "ESM" or "ESIM" or "FALL" ? ComplementareSiecic
         : registro == "SIGP" ? ComplementareSigp
         : ComplementareSicid;

    public static readonly SchemaAtti ComplementareSicid = new(
        "SICID deposito complementare v3", "Schemi.XSD_SICI.zip",
        "Atti/sici/base_v3/Sistema-pubbl-sicid.xsd",
        "http://schemi.processotelematico.giustizia.it/sicid/sistema/pubblico/v3",
        "http://schemi.processotelematico.giustizia.it/tipi/atti/v7",
        "http://schemi.processotelematico.giustizia.it/tipi/allegati/v2");

    public static readonly SchemaAtti ComplementareSiecic = new(
        "SIECIC deposito complementare v3", "Schemi.XSD_SICI.zip",
        "Atti/sici/base_v3/Sistema-pubbl-siecic.xsd",
        "http://schemi.processotelematico.giustizia.it/siecic/sistema/pubblico/v3",
        "http://schemi.processotelematico.giustizia.it/tipi/atti/v7",
        "http://schemi.processotelematico.giustizia.it/tipi/allegati/v2");

    public static readonly SchemaAtti ComplementareSigp = new(
        "SIGP deposito complementare v3", "Schemi.XSD_SIGP.zip",
        "schema/sigp_v3/Sistema-pubbl-sigp.xsd",
        "http://schemi.processotelematico.giustizia.it/sigp/sistema/pubblico/v3",
        "http://schemi.processotelematico.giustizia.it/sigp/tipi/atti/v3",
        "http://schemi.processotelematico.giustizia.it/sigp/tipi/allegati/v3");

    /// <summary>Formati ammessi dall'art. 16 delle specifiche tecniche (le estensioni minuscolo e maiuscolo equivalgono).</summary>
    public static readonly ISet<string> FormatiAmmessi = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".rtf", ".jpg", ".jpeg", ".tif", ".tiff", ".gif", ".dcm", ".mp4", ".m4v", ".mov",
        ".mpg", ".mpeg", ".avi", ".mp3", ".flac", ".raw", ".wav", ".aiff", ".aif", ".txt", ".xml",
        ".html", ".htm", ".eml", ".msg", ".zip", ".rar", ".arj", ".p7m",
    };

    /// <summary>
    /// A PDF that does not exist on disk counts as unsigned. An existing PDF is read whole to look
    /// for a PAdES signature.
    /// </summary>
    public static bool GiaFirmato(string p)
        => p.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase)
        || (p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            && File.Exists(p)
            && FirmaPades.Firmato(File.ReadAllBytes(p)));

    /// Il nome del file come finisce nella busta: chi arriva già firmato porta il nome tale e quale, gli altri prendono .p7m.
    internal static string NomeInBusta(string p) => GiaFirmato(p) ? Path.GetFileName(p) : Path.GetFileName(p) + ".p7m";
    /// <summary>Per un .p7m conta l'estensione che sta prima di .p7m.</summary>
    public static bool FormatoAmmesso(string file)
    {
        var nome = Path.GetFileName(file);
        if (nome.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase))
        {
            var sotto = Path.GetExtension(nome[..^4]);
            // The four characters of ".p7m" are removed so the inner extension is checked:
            // "a.pdf.p7m" is judged as ".pdf".
            return sotto.Length == 0 || FormatiAmmessi.Contains(sotto) || sotto.Length > 5;
        }
        return FormatiAmmessi.Contains(Path.GetExtension(nome));
    }

    internal static long Dimensione(string p) => new FileInfo(p).Length;
    /// <summary>Il peso del file dentro la busta: il Base64 CDATA cresce di un terzo e a capo ogni 76 caratteri, più l'intestazione.</summary>
        public static long PesoInBusta(long n)
    {
        // Base64 turns every 3 bytes, rounded up, into 4 characters, and each started line of 76
        // characters adds a 2-byte CRLF. The 400 covers the part header. For n = 100: b64 =
        // 102/3*4 = 136, lines = 211/76 = 2, so 136 + 4 + 400 = 540.
        var b64 = (n + 2) / 3 * 4;
        return b64 + (b64 + 75) / 76 * 2 + 400;
    }

    /// <summary>
    /// ST art. 17 c. 4: busta ≤ 60 MB. Gli allegati riempiono il deposito principale e poi, uno dopo l'altro, i depositi complementari; un file che da solo non entra in una busta ferma il deposito.
    /// </summary>
        public static List<List<string>> DividiAllegati(long pesoFisso,
        IReadOnlyList<(string Percorso, long Peso)> allegati, long limite = BustaTelematica.DimensioneMassima)
    {
        var gruppi = new List<List<string>> { new() };
        var riempimento = pesoFisso;
        foreach (var (percorso, peso) in allegati)
        {
            var b = PesoInBusta(peso);
            // This is the same 64 KB overhead used for a fresh complementary envelope. A file that
            // fails this test would fail in any group, so it stops the filing instead of opening
            // an endless run of envelopes.
            if (64 * 1024 + b > limite - Margine)
                throw new InvalidOperationException($"{Path.GetFileName(percorso)}: {peso / 1024.0 / 1024:0.0} MB, da solo supera i 60 MB della busta (ST art. 17 c. 4). Dividere o comprimere il file.");
            if (riempimento + b > limite - Margine)
            {
                gruppi.Add(new());
                // A new complementary envelope starts from 64 KB, not from pesoFisso, because it
                // carries only a cover page and its attachments, never the main act, the powers of
                // attorney or the receipt.
                riempimento = 64 * 1024;
            }
            gruppi[^1].Add(percorso);
            riempimento += b;
        }
        return gruppi;
    }

    /// <summary>
    /// Every estimate is kept 512 KB under the limit, so 60 MB becomes 62,390,272 bytes. The
    /// weights are only estimates, and Busta checks the real encrypted size again.
    /// </summary>
    const long Margine = 512 * 1024;

    /// <summary>
    /// Prepara il deposito e i suoi eventuali complementari; la firma si chiede una volta sola per tutti i file da firmare.
    /// </summary>
    public static async Task<BustaPronta> PreparaAsync(RichiestaDeposito r, byte[] certificatoUfficio,
        Func<IReadOnlyList<byte[]>, Task<IReadOnlyList<byte[]>>> firma)
    {
        if (!File.Exists(r.AttoPrincipale)) throw new FileNotFoundException($"Atto principale non trovato: {r.AttoPrincipale}");
        // The court certificate is checked before any folder or file is written.
        var certProblema = BustaTelematica.ProblemaCertificato(certificatoUfficio, null);
        if (certProblema is not null) throw new InvalidOperationException(certProblema);
        Directory.CreateDirectory(r.Cartella);

        var formatiNo = r.Allegati.Where(a => !FormatoAmmesso(a)).Select(Path.GetFileName).ToList();
        if (formatiNo.Count > 0)
            throw new InvalidOperationException("Formato non ammesso dall'art. 16 delle specifiche tecniche (il Ministero scarterebbe la busta): " + string.Join(", ", formatiNo) + ". Convertirli in PDF o toglierli.");

        // Le procure alle liti entrano in busta come ProcuraLiti.
        var procure = new[] { r.Procura }.Concat(r.Procure).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Il registro dell'iscrizione, se c'è, prevale su quello del fascicolo.
        var registro = r.Iscrizione?.Registro ?? r.Fascicolo.Registro;
        // Each file that gets signed is counted with an extra 8 KB before its Base64 weight. The
        // receipt is not signed and gets no extra.
        var pesoFisso = PesoInBusta(Dimensione(r.AttoPrincipale) + 8 * 1024) + procure.Sum(p => PesoInBusta(Dimensione(p) + 8 * 1024))
                      + 64 * 1024                           // IndiceBusta e il XML del DatiAtto
                      + (string.IsNullOrWhiteSpace(r.RicevutaPagamento) ? 0 : PesoInBusta(Dimensione(r.RicevutaPagamento)));
        if (pesoFisso > BustaTelematica.DimensioneMassima - Margine)         // ST art. 17 c. 4: massimo 60 MB
            throw new InvalidOperationException("Atto principale e procure superano da soli i 60 MB della busta (ST art. 17 c. 4).");

        // Attachments fill the groups in the order given and are never reordered to pack them
        // better.
        var gruppi = DividiAllegati(pesoFisso, r.Allegati.Select(a => (a, Dimensione(a))).ToList(), BustaTelematica.DimensioneMassima);

        // A RefId exists only when the filing is split. The main envelope and every complementary
        // share it, and the result carries "" when there is no split.
        var refId = gruppi.Count > 1 ? Guid.NewGuid().ToString("N") : null;
        var files = new List<FileBusta>
        {
            new(r.AttoPrincipale, NomeInBusta(r.AttoPrincipale), "AttoPrincipale", FileBusta.NuovoId()),
        };
        foreach (var p in procure) files.Add(new(p, NomeInBusta(p), "ProcuraLiti", FileBusta.NuovoId()));

        // Ogni allegato ha il suo id: l'IndiceBusta deve averlo.
        foreach (var a in gruppi[0]) files.Add(new(a, Path.GetFileName(a), "AllegatoSemplice", FileBusta.NuovoId()));
        if (!string.IsNullOrWhiteSpace(r.RicevutaPagamento)) files.Add(new(r.RicevutaPagamento, Path.GetFileName(r.RicevutaPagamento), "RicevutaPagamento", FileBusta.NuovoId()));

        // Lo stesso nome non è ammesso due volte, neppure a meno di maiuscole o nei depositi complementari.
        var nomi = files.Concat(gruppi.Skip(1).SelectMany(g => g).Select(a => new FileBusta(a, Path.GetFileName(a), "AllegatoSemplice", "")))
            .GroupBy(x => BustaTelematica.NomeAscii(x.NomeNellaBusta), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        // Names are compared after NomeAscii and without regard to case. Complementary attachments
        // join with an empty id because only names matter for this check.
        if (nomi.Count > 0) throw new InvalidOperationException("Due file con lo stesso nome nel deposito: " + string.Join(", ", nomi));

        if (r.Tipo.ConParti || r.Tipo.Visibilita)
        {
            if (r.Parti is null) throw new InvalidOperationException("Per questo atto servono la parte assistita e il difensore.");
        }
        // The introductory path needs both Introduttivo and Iscrizione. With only one of them, the
        // act is built through DatiAtto.Crea like any other.
        var introduttivo = r.Introduttivo is not null && r.Iscrizione is not null;
        // L'atto introduttivo con iscrizione ha il suo DatiAtto; gli altri atti seguono il tipo di atto.
        var dati = introduttivo
            ? Introduttivi.Crea(r.Introduttivo!, r.Iscrizione!, files, r.DatiPropri)
            : DatiAtto.Crea(r.Tipo, r.Fascicolo, r.CodiceUfficio, files, r.Note, r.Parti);
        if (refId is not null) dati.Root!.SetAttributeValue("RefId", refId);
        var schema = introduttivo ? r.Introduttivo!.Schema : r.Tipo.Schema;
        var errori = DatiAtto.Valida(dati, schema);
        if (errori.Count > 0) throw new InvalidOperationException("DatiAtto.xml non conforme allo schema del Ministero: " + string.Join("; ", errori.Take(3)));
        var datiByte = DatiAtto.Byte(dati);
        var datiFile = Path.Combine(r.Cartella, "DatiAtto.xml");
        await File.WriteAllBytesAsync(datiFile, datiByte);

        // Ogni complementare ha il suo DatiAtto, firmato allo stesso modo.
        var compl = new List<(string Dir, List<FileBusta> Files, byte[] DatiByte, string Copertina)>();
        // Complementary folders are numbered from 1 (DepCompl1, DepCompl2, …). Group 0 is the main
        // filing.
        for (var k = 1; k < gruppi.Count; k++)
        {
            var dir = Path.Combine(r.Cartella, $"DepCompl{k}");
            Directory.CreateDirectory(dir);
            // L'atto principale di ogni complementare è una copertina.
            var copertina = Path.Combine(dir, $"AttoPrinc_DepCompl{k}.pdf");
            await File.WriteAllBytesAsync(copertina, PdfTesto.Crea("Atto principale deposito complementare",
                new[] { new Paragrafo("Atto principale deposito complementare", true, true, 0f),
                        new Paragrafo($"Deposito complementare n. {k} di {gruppi.Count - 1}", false, true, 12f) }));
            var fc = new List<FileBusta> { new(copertina, NomeInBusta(copertina), "AttoPrincipale", FileBusta.NuovoId()) };
            fc.AddRange(gruppi[k].Select(a => new FileBusta(a, Path.GetFileName(a), "AllegatoSemplice", FileBusta.NuovoId())));
            // refId is non-null here, since this loop runs only when there is more than one group.
            var d = Complementare(registro, r.CodiceUfficio, fc, refId!);
            var e = DatiAtto.Valida(d, SchemaComplementare(registro));
            if (e.Count > 0) throw new InvalidOperationException($"DatiAtto.xml del deposito complementare {k} non conforme: " + string.Join("; ", e.Take(3)));
            var db = DatiAtto.Byte(d);
            await File.WriteAllBytesAsync(Path.Combine(dir, "DatiAtto.xml"), db);
            compl.Add((dir, fc, db, copertina));
        }

        // Un solo giro di firma per tutti i DatiAtto.xml (deposito e complementari): nella furia del deposito l'avvocato aspetta la chiavetta una sola volta.
        var daFirmare = new List<(string Percorso, byte[] Byte)> { (Path.Combine(r.Cartella, "DatiAtto.xml.p7m"), datiByte) };
        // Only the main act and the powers of attorney are signed here. Attachments and the
        // payment receipt go into the envelope as they are.
        foreach (var x in files.Where(x => (x.Ruolo is "AttoPrincipale" or "ProcuraLiti") && !GiaFirmato(x.Percorso)))
            daFirmare.Add((Path.Combine(r.Cartella, x.NomeNellaBusta), await File.ReadAllBytesAsync(x.Percorso)));
        foreach (var c in compl)
        {
            daFirmare.Add((Path.Combine(c.Dir, "DatiAtto.xml.p7m"), c.DatiByte));
            daFirmare.Add((c.Copertina + ".p7m", await File.ReadAllBytesAsync(c.Copertina)));
        }

        // firma must return exactly one blob per input, in the same order. Results are matched to
        // paths by index only.
        var firmati = await firma(daFirmare.Select(x => x.Byte).ToList());
        for (var k = 0; k < daFirmare.Count; k++)
            await File.WriteAllBytesAsync(daFirmare[k].Percorso, firmati[k]);
        // Keys are the exact paths built above. Busta looks them up as Path.Combine(cartella,
        // NomeNellaBusta). For a cover page, c.Copertina + ".p7m" gives the same path, because an
        // unsigned cover's name in the envelope is its file name plus ".p7m".
        var firmato = daFirmare.Select((x, i) => (x.Percorso, i)).ToDictionary(x => x.Percorso, x => firmati[x.i], StringComparer.OrdinalIgnoreCase);

        var oggetto = Oggetto(r.Tipo, r.Fascicolo);
        var principale = await Busta(r.Cartella, files, firmato[Path.Combine(r.Cartella, "DatiAtto.xml.p7m")], oggetto, r.Tipo, firmato, certificatoUfficio);
        var complementari = new List<BustaPronta>();
        for (var k = 0; k < compl.Count; k++)
        {
            var c = compl[k];
            complementari.Add(await Busta(c.Dir, c.Files, firmato[Path.Combine(c.Dir, "DatiAtto.xml.p7m")],
                $"{oggetto} - DEPOSITO COMPLEMENTARE {k + 1} DI {compl.Count}", r.Tipo, firmato, certificatoUfficio));
        }
        return principale with { DatiAttoXml = datiFile, Complementari = complementari, RefId = refId ?? "" };
    }

    /// <summary>
    /// ST art. 17 c. 3: quando la busta supera i 60 MB, il deposito è diviso in più buste tutte con lo stesso RefId. I complementari portano solo l'atto principale e gli allegati.
    /// </summary>
    public static XDocument Complementare(string registro, string ufficio, IReadOnlyList<FileBusta> files, string refId)
    {
        var s = SchemaComplementare(registro);
        XNamespace ns = s.Ns, tipi = s.NsTipi, all = s.NsAllegati;
        var indice = new XElement(tipi + "IndiceBusta");
        foreach (var ruolo in new[] { "AttoPrincipale", "AllegatoSemplice" })
            foreach (var f in files.Where(x => x.Ruolo == ruolo))
                indice.Add(new XElement(all + ruolo, new XAttribute("id", f.Id)));
        return new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(ns + "DepositoComplementare",
                new XAttribute(XNamespace.Xmlns + "all", all.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "pt", tipi.NamespaceName),
                new XElement(tipi + "destinazione",
                    new XAttribute("ruolo", DatiAtto.Ruolo(registro)),
                    new XAttribute("ufficio", ufficio)),
                indice,
                new XElement(ns + "RefId", refId)));
    }

    /// <summary>
    /// Cifra una busta, scrive il suo Atto.enc e il riepilogo del suo contenuto.
    /// </summary>
    static async Task<BustaPronta> Busta(string cartella, List<FileBusta> files, byte[] datiFirmati,
        string oggetto, TipoAtto tipo, Dictionary<string, byte[]> firmato, byte[] certificatoUfficio)
    {
        var parti = new List<(string Nome, string Id, byte[] Byte)>();
        foreach (var f in files)
        {
            var pathPostFirma = Path.Combine(cartella, f.NomeNellaBusta);
            byte[] contenuto;
            // `is "AttoPrincipale" or "ProcuraLiti"` binds tighter than &&. Files that arrived
            // already signed were never put in daFirmare, so they miss the lookup and are read
            // from disk unchanged.
            if (f.Ruolo is "AttoPrincipale" or "ProcuraLiti" && firmato.TryGetValue(pathPostFirma, out var giaFirmatoP7m))
                contenuto = giaFirmatoP7m; // il PDF è già il .p7m firmato in questa stessa firma
            else
                contenuto = await File.ReadAllBytesAsync(f.Percorso);
            parti.Add((f.NomeNellaBusta, f.Id, contenuto));
            // Il DatiAtto firmato segue l'atto principale.
            if (f.Ruolo == "AttoPrincipale") parti.Add(("DatiAtto.xml.p7m", "DatiAtto.xml", datiFirmati));
        }
        var enc = BustaTelematica.Cifra(BustaTelematica.AttoMsg(parti), certificatoUfficio);
        // This checks the actual Atto.enc, since the split in DividiAllegati rests on estimated
        // sizes.
        if (enc.Length > BustaTelematica.DimensioneMassima) throw new InvalidOperationException($"Busta di {enc.Length / 1024.0 / 1024:0.0} MB in {cartella}: oltre i 60 MB ammessi (ST art. 17 c. 4).");
        var encFile = Path.Combine(cartella, "Atto.enc");
        await File.WriteAllBytesAsync(encFile, enc);
        await File.WriteAllTextAsync(Path.Combine(cartella, "Contenuto della busta.txt"),
            $"{oggetto}\r\nPreparata il {DateTime.Now:dd/MM/yyyy HH:mm}\r\nTipo di atto: {tipo.Elemento} ({tipo.Schema.Nome})\r\n\r\n"
            + string.Join("\r\n", parti.Select(p => $"{p.Nome}  {p.Id}  {p.Byte.Length / 1024.0:0} KB"))
            + $"\r\n\r\nAtto.enc: {enc.Length / 1024.0:0} KB\r\n", new System.Text.UTF8Encoding(false));
        return new BustaPronta(encFile, Path.Combine(cartella, "DatiAtto.xml"),
            Path.Combine(cartella, "DatiAtto.xml.p7m"), parti.Select(p => p.Nome).ToList(), enc.Length, oggetto);
    }

    /// <summary>
    /// Porta la busta nella bozza di Thunderbird con destinatario, mittente e oggetto già compilati.
    /// </summary>
    public static void ApriInThunderbird(string thunderbird, string pecUfficio, string pecMittente, BustaPronta b)
    {
        // Commas and apostrophes are percent-encoded for the same compose syntax as the subject.
        static string Url(string p) => new Uri(p).AbsoluteUri.Replace(",", "%2C").Replace("'", "%27");
        var testo = Path.Combine(Path.GetDirectoryName(b.AttoEnc)!, "Testo messaggio.txt");
        File.WriteAllText(testo, "Deposito telematico.\r\n", new System.Text.UTF8Encoding(false));
        // Values are wrapped in single quotes and fields are separated by commas, which is why
        // those characters are removed or encoded upstream.
        var comp = $"to='{pecUfficio}',from='{pecMittente}',subject='{b.Oggetto}',format=2,message='{testo}',attachment='{Url(b.AttoEnc)}'";
        // ArgumentList passa l'argomento di composizione senza doverlo mettere tra virgolette.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(thunderbird) { ArgumentList = { "-compose", comp }, UseShellExecute = false });
    }
}
