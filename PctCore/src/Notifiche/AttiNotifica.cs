/*
 * Builds the texts of a notification by certified e-mail from a Notifica, its Fascicolo and one
 * recipient. The notification report (Relata) and the request to the UNEP office
 * (Dichiarazione137) are built as lists of Paragrafo, and the message subject and body as strings.
 * Shared private helpers turn the case, the parties, the lawyer's role, the recipient and each
 * document's nature into phrase fragments, so the same wording recurs across outputs. Document
 * names come from NomeNotificato, which relies on the FirmaPades and FirmaCades naming to give the
 * name a signed file carries.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using PctCore.Dati;

namespace PctCore.Notifiche;

/// <summary>Composizione degli atti della notificazione a mezzo PEC.</summary>
public static class AttiNotifica
{
    /// <summary>
    /// Read on each access, so the two documents stamp the date current when they are built.
    /// </summary>
    private static string Oggi => DateTime.Today.ToString("dd/MM/yyyy");

    /// <summary>Descrizione testuale dell'ufficio a partire dal fascicolo.</summary>
    private static string Ufficio(Fascicolo f)
    {
        // Turns the court field into prose: "Tribunale - Roma" becomes "Tribunale di Roma" with
        // the prefix "al "; a name starting with Corte takes "alla " instead, as in "alla Corte
        // d'Appello di Milano".
        string u = f.Corte.Replace(" - ", " di ").Trim();
        return (u.StartsWith("Corte", StringComparison.OrdinalIgnoreCase) ? "alla " : "al ") + u;
    }

    /// <summary>
    /// Both number and year must be non-blank before a case reference is printed; otherwise the
    /// subject and the default proceeding text leave it out.
    /// </summary>
    private static bool ConRuolo(Fascicolo f) => !string.IsNullOrWhiteSpace(f.Numero) && !string.IsNullOrWhiteSpace(f.Anno);

    /// <summary>Frase standard d'identificazione del procedimento dal fascicolo.</summary>
    private static string Procedimento(Fascicolo f) => Ufficio(f)
        + (string.IsNullOrWhiteSpace(f.Sezione) ? "" : ", sezione " + f.Sezione.Trim())
        + $", procedimento n. {f.Numero.Split('-')[0]}/{f.Anno} R.G."
        + (f.Registro.Length > 0 ? " (registro " + f.Registro + ")" : "");

    /// <summary>Suggerimento per il campo procedimento del dialogo: ruolo del fascicolo, se disponibile.</summary>
    public static string ProcedimentoPredefinito(Fascicolo f) =>
        ConRuolo(f) ? "pendente innanzi " + Procedimento(f) : "";

    /// <summary>
    /// Text typed for the notification wins, trimmed; otherwise the case-based default is used,
    /// which is empty when the case has no number or year.
    /// </summary>
    private static string TestoProcedimento(Notifica n, Fascicolo f) =>
        !string.IsNullOrWhiteSpace(n.Procedimento) ? n.Procedimento.Trim() : ProcedimentoPredefinito(f);

    private static string NelProcedimento(Notifica n, Fascicolo f)
    {
        string p = TestoProcedimento(n, f);
        // The leading comma and words are added only when there is some text, so a notification
        // without any proceeding reference reads without a dangling clause.
        return p?.Length > 0 ? ", nel procedimento " + p : "";
    }

    /// <summary>Parti al plurale, con identificativi: «A, codice fiscale …, e B, codice fiscale ….».</summary>
    public static string Parti(Notifica n)
    {
        var lista = new List<string>();
        // The main party goes first and is identified by name and tax code only; its VAT number is
        // never printed here.
        if (!string.IsNullOrWhiteSpace(n.Parte)) lista.Add(Identifica(n.Parte, n.CodiceFiscaleParte, ""));
        // Other parties with a blank name are skipped, the same filter PiuParti applies.
        lista.AddRange(n.AltreParti.Where(p => p.Nome.Trim().Length > 0)
            .Select(p => Identifica(p.Nome, p.CodiceFiscale, p.PartitaIva)));
        // All names but the last are joined with "; " and the last one added with " e ": parties
        // A, B, C give "A; B e C". One party gives just that party, none gives an empty string.
        return lista.Count > 1 ? string.Join("; ", lista.Take(lista.Count - 1)) + " e " + lista[^1]
                               : lista.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// This counts the parties as Parti lists them, so the plural verb agrees with the list that is
    /// printed.
    /// </summary>
    private static bool PiuParti(Notifica n) =>
        (string.IsNullOrWhiteSpace(n.Parte) ? 0 : 1) + n.AltreParti.Count(p => p.Nome.Trim().Length > 0) > 1;

    /// <summary>Nome con cui il documento viaggia: la versione firmata, per i documenti firmati digitalmente.</summary>
    public static string NomeNotificato(Notifica n, DocumentoNotifica d)
    {
        // When MessaggioPec returns a signed version of the file, its name is used as is.
        string? firmata = MessaggioPec.VersioneFirmata(d.Percorso);
        if (firmata is not null) return Path.GetFileName(firmata);
        // Otherwise the explicit name wins over the file name taken from the path.
        string f = d.NomeFile.Length > 0 ? d.NomeFile : Path.GetFileName(d.Percorso);
        // For an original PDF the name is the one the signed file gets in the chosen format, e.g.
        // with CAdES "atto.pdf" becomes "atto.pdf.p7m"; copies, scans, duplicates and non-PDF
        // files keep their name.
        return d.Natura == "originale" && f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? (n.FirmaPades ? FirmaPades.NomeFirmato(f) : FirmaCades.NomeFirmato(f))
            : f;
    }

    private static string Qualifica(Notifica n)
    {
        string parti = Parti(n);
        // Delegate and custodian add the parties only when the main party is filled in, but then
        // list all of them; any other role is treated as counsel, naming the parties even when the
        // list is empty and adding the power of attorney when given.
        return n.Qualifica switch
        {
            "delegato alla vendita" => "quale professionista delegato alle operazioni di vendita"
                + (string.IsNullOrWhiteSpace(n.Parte) ? "" : ", nell'interesse di " + parti),
            "custode giudiziario" => "quale custode giudiziario"
                + (string.IsNullOrWhiteSpace(n.Parte) ? "" : ", nell'interesse di " + parti),
            _ => "quale difensore di " + parti
                + (string.IsNullOrWhiteSpace(n.Procura) ? "" : ", in virtù di procura alle liti " + n.Procura.Trim())
        };
    }

    /// <summary>Destinatario con tutti gli identificativi, referente e domicilio eletto/ufficio.</summary>
    private static string Destinatario(DestinatarioNotifica d)
    {
        string soggetto = d.Nome;
        string cf = string.IsNullOrWhiteSpace(d.CodiceFiscale) ? "" : ", codice fiscale " + d.CodiceFiscale;
        // The VAT number is dropped when it equals the tax code after trimming.
        string piva = string.IsNullOrWhiteSpace(d.PartitaIva) || d.PartitaIva.Trim() == d.CodiceFiscale.Trim()
            ? "" : ", partita IVA " + d.PartitaIva.Trim();
        // Leading commas are stripped so a representative typed as ", legale rappresentante" does
        // not produce two commas in a row.
        string referente = string.IsNullOrWhiteSpace(d.Rappresentante) ? ""
            : ", " + d.Rappresentante.Trim().TrimStart(',').Trim();
        // Without a Presso value no domicile is written, whatever the Domicilio kind; unknown
        // kinds get a plain ", presso ".
        string domicilio = string.IsNullOrWhiteSpace(d.Presso) ? "" :
               d.Domicilio switch
               {
                   "eletto"   => ", presso il domicilio eletto " + d.Presso.Trim(),
                   "difensore" => ", presso il difensore " + d.Presso.Trim(),
                   _ => ", presso " + d.Presso.Trim()
               };
        // Each fragment carries its own leading ", ", so empty ones vanish from the joined text.
        return soggetto + cf + piva + referente + domicilio;
    }

    /// <summary>Natura del documento, in forma di dichiarazione.</summary>
    private static string Natura(DocumentoNotifica d) => d.Natura switch
    {
        "copia" => "copia informatica, conforme ai sensi dell'attestazione in calce",
        "scansione" => "copia informatica di originale analogico, conforme ai sensi dell'attestazione in calce",
        "duplicato" => "duplicato informatico",
        _ => "originale informatico"
    };

    /// <summary>Relata in prosa, formula di rito (art. 3-bis, comma 5, l. 53/1994).</summary>
    public static List<Paragrafo> Relata(Notifica n, Fascicolo f, DestinatarioNotifica d)
    {
        // Fixed opening: title, legal basis, the declarant with role and proceeding, the heading
        // and the statement of what was notified, ending with the sender's certified address; the
        // last Paragrafo argument is the space before, in points.
        var p = new List<Paragrafo>
        {
            new("RELAZIONE DI NOTIFICAZIONE", true, true, 0),
            new("ai sensi dell'art. 3-bis della legge 21 gennaio 1994, n. 53", false, true, 2),
            new($"Io sottoscritto Avv. {n.Avvocato}, codice fiscale {n.CodiceFiscaleAvvocato}, {Qualifica(n)}{NelProcedimento(n, f)},",
                false, false, 18),
            new("HO NOTIFICATO", true, true, 12),
            new("i seguenti documenti informatici, allegati al messaggio di posta elettronica certificata inviato dall'indirizzo " + n.PecAvvocato + ":",
                false, false, 10)
        };
        // Documents are numbered from 1 in the order of n.Documenti, the same order and names used
        // in the message body.
        int i = 0;
        // The SHA-256 hash is printed in lowercase only when RiportaImpronte is set and the
        // document has a hash.
        foreach (var doc in n.Documenti)
            p.Add(new($"{++i}. {doc.Descrizione} - file \"{NomeNotificato(n, doc)}\" ({Natura(doc)})"
                + (n.RiportaImpronte && doc.Sha256.Length > 0 ? ", impronta SHA-256 " + doc.Sha256.ToLowerInvariant() : "") + ";",
                false, false, 3));
        // The recipient line ends with the address and the public register it came from; the
        // consultation date is appended only when present.
        p.Add(new($"a {Destinatario(d)}, all'indirizzo di posta elettronica certificata {d.Pec}, estratto dal pubblico elenco {d.Elenco}"
            + (string.IsNullOrWhiteSpace(d.ConsultatoIl) ? "." : ", consultato il " + d.ConsultatoIl + "."), false, false, 10));

        // Copies and scans each get their own attestation section with a different formula;
        // originals and duplicates get none.
        var copie = n.Documenti.Where(x => x.Natura == "copia").ToList();
        if (copie.Count > 0)
        {
            p.Add(new("ATTESTAZIONE DI CONFORMITÀ", true, true, 18));
            p.Add(new("Io sottoscritto Avv. " + n.Avvocato + ", ai sensi dell'art. 3-bis, commi 2 e 5, della legge 21 gennaio 1994, n. 53, "
                + "dell'art. 196-undecies delle disposizioni di attuazione del codice di procedura civile e dell'art. 27, comma 3, delle specifiche tecniche "
                + "di cui all'art. 34 del D.M. 21 febbraio 2011, n. 44, attesto che i seguenti documenti informatici, allegati al messaggio di posta "
                + "elettronica certificata, sono conformi agli originali da cui sono stati estratti:", false, false, 6));
            foreach (var doc in copie) p.Add(new($"- {doc.Descrizione}, file \"{NomeNotificato(n, doc)}\";", false, false, 3));
        }
        var scansioni = n.Documenti.Where(x => x.Natura == "scansione").ToList();
        if (scansioni.Count > 0)
        {
            // When both sections appear, the scan heading is made more specific so that the two
            // headings differ.
            p.Add(new(copie.Count > 0 ? "ATTESTAZIONE DI CONFORMITÀ DELLE COPIE DI ORIGINALI ANALOGICI" : "ATTESTAZIONE DI CONFORMITÀ",
                      true, true, 18));
            p.Add(new("Io sottoscritto Avv. " + n.Avvocato + ", ai sensi dell'art. 3-bis, commi 2 e 5, della legge 21 gennaio 1994, n. 53, "
                + "dell'art. 196-undecies delle disposizioni di attuazione del codice di procedura civile e dell'art. 27, comma 3, delle specifiche tecniche "
                + "di cui all'art. 34 del D.M. 21 febbraio 2011, n. 44, attesto che i seguenti documenti informatici, allegati al messaggio di posta "
                + "elettronica certificata, sono ciascuno copia informatica conforme al rispettivo originale analogico:", false, false, 6));
            foreach (var doc in scansioni) p.Add(new($"- {doc.Descrizione}, file \"{NomeNotificato(n, doc)}\";", false, false, 3));
        }
        // The place is optional; the date is always today's, not a stored one.
        p.Add(new((string.IsNullOrWhiteSpace(n.Luogo) ? "" : n.Luogo + ", ") + Oggi, false, false, 18));
        p.Add(new("Avv. " + n.Avvocato, false, false, 10));
        p.Add(new("(documento sottoscritto con firma digitale)", false, false, 2));
        return p;
    }

    /// <summary>
    /// "Richiesta di notificazione e dichiarazione ex art. 137, comma 7, c.p.c." per i casi in cui
    /// la notifica a mezzo PEC non sia possibile o non abbia avuto esito positivo per cause non
    /// imputabili al destinatario, da presentare all'UNEP competente sul luogo di
    /// residenza/domicilio/dimora/sede del destinatario.
    /// </summary>
    public static List<Paragrafo> Dichiarazione137(Notifica n, Fascicolo f, DestinatarioNotifica d, string unep)
    {
        // Without a stated reason, the default says no digital domicile was found in the public
        // registers, adding the consultation date when known; a reason typed by the user replaces
        // it entirely.
        string causale = string.IsNullOrWhiteSpace(d.MotivoUnep)
            ? "il destinatario non risulta titolare di un domicilio digitale nei pubblici elenchi (INI-PEC, INAD, ReGIndE, Registro delle pubbliche amministrazioni, IPA)"
                + (string.IsNullOrWhiteSpace(d.ConsultatoIl) ? "" : ", consultati il " + d.ConsultatoIl)
            : d.MotivoUnep.Trim();
        // The Trim removes the trailing space when unep is empty.
        var p = new List<Paragrafo>
        {
            new(("All'Ufficio Notificazioni, Esecuzioni e Protesti " + unep).Trim(), true, false, 0),
            new("RICHIESTA DI NOTIFICAZIONE", true, true, 22),
            new("e dichiarazione ai sensi dell'art. 137, comma 7, c.p.c. e dell'art. 3-ter, comma 3, della legge 21 gennaio 1994, n. 53",
                false, true, 2),
            new($"Il sottoscritto Avv. {n.Avvocato}, codice fiscale {n.CodiceFiscaleAvvocato}, domicilio digitale {n.PecAvvocato}, {Qualifica(n)}{NelProcedimento(n, f)},",
                false, false, 18),
            new("CHIEDE", true, true, 12),
            new("la notificazione dei seguenti atti:", false, false, 8)
        };
        int i = 0;
        // Documents are listed by description only, without file names, natures or hashes.
        foreach (var doc in n.Documenti)
            p.Add(new($"{++i}. {doc.Descrizione};", false, false, 3));
        // The physical address, when present, follows the recipient's identifiers.
        p.Add(new($"a {Destinatario(d)}" + (string.IsNullOrWhiteSpace(d.Indirizzo) ? "" : ", " + d.Indirizzo.Trim()) + ".", false, false, 10));
        p.Add(new("DICHIARA", true, true, 14));
        p.Add(new("ai sensi dell'art. 137, comma 7, c.p.c. e dell'art. 3-ter, comma 3, della legge 21 gennaio 1994, n. 53, che la notificazione a mezzo di posta elettronica certificata o servizio elettronico di recapito certificato qualificato non è possibile o non ha avuto esito positivo per cause non imputabili al destinatario, in quanto " + causale + ".",
            false, false, 8));
        p.Add(new("Chiede che della presente dichiarazione si dia atto nella relazione di notificazione.", false, false, 8));
        // Unlike the Relata, this ends with the name alone, with no digital-signature note.
        p.Add(new((string.IsNullOrWhiteSpace(n.Luogo) ? "" : n.Luogo + ", ") + Oggi, false, false, 18));
        p.Add(new("Avv. " + n.Avvocato, false, false, 10));
        return p;
    }

    /// <summary>
    /// Fixed prefix, then the user's subject and the case reference when present: Corte "Tribunale
    /// - Roma" with Numero "1234-1" adds " - Tribunale di Roma R.G. n. 1234/" followed by the year.
    /// </summary>
    public static string OggettoMessaggio(Notifica n, Fascicolo f) =>
        "notificazione ai sensi della legge n. 53 del 1994"
        + (string.IsNullOrWhiteSpace(n.Oggetto) ? "" : " - " + n.Oggetto.Trim())
        + (ConRuolo(f) ? $" - {f.Corte.Replace(" - ", " di ")} R.G. n. {f.Numero.Split('-')[0]}/{f.Anno}" : "");

    public static string TestoMessaggio(Notifica n, Fascicolo f, DestinatarioNotifica d, IEnumerable<string> allegati)
    {
        // The verb is made plural or singular through PiuParti, and the proceeding clause comes
        // from NelProcedimento as in the two documents.
        var r = new List<string>
        {
            "Spett.le " + d.Nome + ",",
            "",
            "ai sensi dell'art. 3-bis della legge 21 gennaio 1994, n. 53, su istanza di " + Parti(n) + ", "
                + (PiuParti(n) ? "rappresentate e difese" : "rappresentata e difesa") + " dal sottoscritto Avv. " + n.Avvocato + NelProcedimento(n, f)
                + ", si notificano i seguenti documenti, allegati al presente messaggio:",
            ""
        };
        int i = 0;
        // Same numbering and names as in the Relata, so the two lists line up.
        foreach (var doc in n.Documenti)
            r.Add($"{++i}. {doc.Descrizione} (file \"{NomeNotificato(n, doc)}\")");
        r.Add("");
        r.Add("Si allega la relazione di notificazione sottoscritta digitalmente.");
        // The attachment names are read once into a list, since they are scanned three times
        // below.
        List<string> file = allegati.ToList();
        // A reading note is added only for a format actually present among the attachments,
        // recognised by its file suffix.
        if (file.Any(a => a.EndsWith("_signed.pdf", StringComparison.OrdinalIgnoreCase)))
            r.Add("I documenti firmati digitalmente in formato PAdES (file \"_signed.pdf\") si aprono con un comune lettore PDF; la firma si verifica con i programmi di verifica della firma digitale.");
        if (file.Any(a => a.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase)))
            r.Add("I documenti firmati digitalmente in formato CAdES (file \".p7m\") si aprono con i comuni programmi di verifica della firma digitale.");
        r.Add("");
        r.Add("Allegati:");
        r.AddRange(file.Select(a => "- " + a));
        r.Add("");
        // A custom signature is split into lines with carriage returns removed and trailing spaces
        // trimmed; otherwise the lawyer's name and, if any, the certified address close the
        // message.
        if (!string.IsNullOrWhiteSpace(n.FirmaMessaggio))
            r.AddRange(n.FirmaMessaggio.Replace("\r", "").Split('\n').Select(x => x.TrimEnd()));
        else
        {
            r.Add("Avv. " + n.Avvocato);
            if (!string.IsNullOrWhiteSpace(n.PecAvvocato)) r.Add(n.PecAvvocato);
        }
        // Lines are joined with CRLF, the line ending used in e-mail bodies.
        return string.Join("\r\n", r);
    }

    public static string NomeFile(string s)
    {
        // Removes every character the platform forbids in file names, e.g. "atto/1" becomes
        // "atto1", then trims; results longer than 80 characters are cut to 80 and trimmed again,
        // and an empty result becomes "documento".
        string t = string.Concat(s.Split(Path.GetInvalidFileNameChars())).Trim();
        return t.Length > 0 ? (t.Length <= 80 ? t : t[..80].Trim()) : "documento";
    }

    /// <summary>
    /// Same rules as Destinatario for tax code and VAT: each is added only when non-blank, and the
    /// VAT number is left out when it equals the tax code.
    /// </summary>
    internal static string Identifica(string nome, string cf, string piva) =>
        nome.Trim() + (string.IsNullOrWhiteSpace(cf) ? "" : ", codice fiscale " + cf.Trim())
        + (string.IsNullOrWhiteSpace(piva) || piva.Trim() == cf.Trim() ? "" : ", partita IVA " + piva.Trim());
}

/// <summary>Un paragrafo di un atto in PDF: il testo, in grassetto e/o centrato, con lo spazio prima in punti.</summary>
public sealed record Paragrafo(string Testo, bool Grassetto, bool Centrato, float SpazioPrima);
