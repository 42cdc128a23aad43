using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PctCore.Deposito;

/// <summary>Ricevuta del gestore letta da una casella di posta.</summary>
public sealed record RicevutaLetta(
    TipoRicevuta Tipo, string Oggetto, int? Codice, string Testo, DateTime Letta);

/// <summary>
/// Nelle ricevute del Ministero la parola pronunciata è fissata dal gestore: «ACCETTAZIONE: <oggetto>», «CONSEGNA: <oggetto>»,
/// «ESITO CONTROLLI AUTOMATICI … : <oggetto>»; la busta d'ESITO le racchiude sotto «POSTA CERTIFICATA: ». Fuori da queste forme non si riconosce nulla.
/// Lette dalle caselle gestore.
/// </summary>
public sealed partial class RicevuteDeposito
{
    /// <summary>Posizione di lettura raggiunta per ogni casella.</summary>
    public Dictionary<string, long> Posizioni { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sovrapposizione a ogni lettura: un messaggio può restare a cavallo tra due letture.</summary>
    private const int Sovrapposizione = 64 * 1024;
    /// <summary>Limite per lettura: una casella rimasta ferma a lungo non va letta tutta di seguito.</summary>
    private const long MassimoPerLettura = 256L << 20;

    /// <summary>Caselle non scritte da più di tanti giorni non si ascoltano.</summary>
    private const int GiorniMassimi = 60;

    /// <summary>Le caselle dove conviene ascoltare: le INBOX dei profili Thunderbird, scritte di recente.</summary>
    public static List<string> Caselle()
    {
        // ApplicationData is the user's roaming profile folder on Windows; on Linux Thunderbird keeps
        // its profiles in ~/.thunderbird. Only mail profiles under these are searched.
        string radice = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Thunderbird", "Profiles");
        string linux = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".thunderbird");
        var trovate = new List<string>();
        foreach (string profilo in new[] { radice, linux }.Where(Directory.Exists).SelectMany(Directory.GetDirectories))
            foreach (string cartella in new[] { "ImapMail", "Mail" })
            {
                string casa = Path.Combine(profilo, cartella);
                if (!Directory.Exists(casa)) continue;
                foreach (string dominio in Directory.GetDirectories(casa))
                {
                    string inbox = Path.Combine(dominio, "INBOX");
                    // The cutoff compares local times. A mailbox that drops out keeps its stored
                    // position and resumes from it if written again.
                    if (File.Exists(inbox) && File.GetLastWriteTime(inbox) > DateTime.Now.AddDays(-GiorniMassimi))
                        trovate.Add(inbox);
                }
            }
        return trovate;
    }

    /// <summary>Registra la posizione corrente delle caselle, senza leggerle: da qui in poi nulla del passato.</summary>
    public static RicevuteDeposito DaOra()
    {
        var r = new RicevuteDeposito();
        foreach (string p in Caselle())
        {
            // A mailbox that cannot be measured is left out here. Leggi then records its length on
            // first sight, so nothing before that point is reported.
            try { r.Posizioni[p] = new FileInfo(p).Length; } catch { }
        }
        return r;
    }

    /// <summary>Le ricevute comparse nelle caselle gestore dall'ultima volta, in ordine di arrivo.</summary>
    public List<RicevutaLetta> Leggi(IReadOnlyCollection<string> oggetti)
    {
        var trovate = new List<RicevutaLetta>();

        foreach (string percorso in Caselle())
        {
            try
            {
                long lunghezza = new FileInfo(percorso).Length;
                // On first sight of a mailbox only its length is stored, so messages already in it
                // are never reported.
                if (!Posizioni.TryGetValue(percorso, out long da)) { Posizioni[percorso] = lunghezza; continue; }
                if (lunghezza < da) da = 0; // ricompattata o svuotata: si riparte dall'inizio
                if (lunghezza == da) continue;

                // Example: stored 10 MiB and file 400 MiB. Reading starts at 10 MiB − 64 KiB and
                // takes 256 MiB, so the position becomes 266 MiB − 64 KiB and the rest comes on
                // later calls.
                long at = Math.Max(0, da - Sovrapposizione);
                int quanti = (int)Math.Min(lunghezza - at, MassimoPerLettura);
                var buffer = new byte[quanti];
                // Sharing ReadWrite and Delete lets the mail client keep writing or compacting the
                // file during the read.
                using (var s = new FileStream(percorso, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    s.Seek(at, SeekOrigin.Begin);
                    int preso = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or the file ends.
                    while (preso < quanti)
                    {
                        int n = s.Read(buffer, preso, quanti - preso);
                        if (n == 0) break;
                        preso += n;
                    }
                }
                // Latin-1 maps every byte to one char, so decoding never fails on mixed encodings
                // and ASCII header keywords still match.
                trovate.AddRange(Analizza(Encoding.Latin1.GetString(buffer), oggetti));
                // An IO or access error skips this line, so the same range is tried again on the
                // next call.
                Posizioni[percorso] = at + quanti;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // La sovrapposizione rilegge anche il messaggio che resta a cavallo; le caselle possono essere più d'una.
        return trovate.DistinctBy(r => (r.Tipo, r.Oggetto.ToUpperInvariant(), r.Codice, r.Testo)).ToList();
    }

    /// <summary>Legge le ricevute in un testo (un messaggio, o anche il corpo intero di una casella): per ognuna — tipo, a quale deposito, esito, data.</summary>
    public static List<RicevutaLetta> Analizza(string testo, IReadOnlyCollection<string> oggetti)
    {
        var trovate = new List<RicevutaLetta>();
        // With no submission subjects to look for, nothing can match.
        if (oggetti.Count == 0) return trovate;
        // Le intestazioni ripiegate su più righe si riportano su una riga sola.
        string tutto = RipiegateRegex().Replace(testo, " ");
        foreach (Match il in OggettoRegex().Matches(tutto))
        {
            var oggetto = il.Groups[1].Value.Trim();
            // The outer envelope prefix of an ESITO message is removed first, so the inner
            // prefixes below can be tested.
            if (oggetto.StartsWith("POSTA CERTIFICATA: ", StringComparison.OrdinalIgnoreCase)) oggetto = oggetto["POSTA CERTIFICATA: ".Length..].Trim();
            var ricevuta = oggetto.StartsWith("ACCETTAZIONE: ", StringComparison.OrdinalIgnoreCase)
                         ? ((TipoRicevuta.Accettazione, oggetto[14..]))
                         : oggetto.StartsWith("CONSEGNA: ", StringComparison.OrdinalIgnoreCase)
                         ? ((TipoRicevuta.Consegna, oggetto[10..]))
                         : oggetto.StartsWith("ESITO CONTROLLI AUTOMATICI ", StringComparison.OrdinalIgnoreCase)
                         ? ((TipoRicevuta.Esito, oggetto[(oggetto.IndexOf(": ", 27, StringComparison.Ordinal) is >= 0 and var c ? c + 2 : 27)..]))
                         : oggetto.StartsWith("ACCETTAZIONE DEPOSITO", StringComparison.OrdinalIgnoreCase)
                         ? ((TipoRicevuta.AccettazioneDeposito, oggetto[13..]))
                         : default((TipoRicevuta, string)?);
            if (ricevuta is null) continue;
            (TipoRicevuta tipo, string ogg) = ricevuta.Value;
            // The caller's subject string is stored, not the mail's, so spacing and case follow
            // the caller.
            string? nostro = oggetti.FirstOrDefault(o => string.Equals(o.Trim(), ogg.Trim(), StringComparison.OrdinalIgnoreCase));
            if (nostro is null) continue;
            int? codice = null; string descrizione = "";
            if (tipo is TipoRicevuta.Esito or TipoRicevuta.AccettazioneDeposito)
            {
                // The outcome code is sought only within 30,000 characters after the Subject line.
                // A receipt of these types without a code there is not reported.
                string dopo = tutto[il.Index..Math.Min(tutto.Length, il.Index + 30000)];
                Match cod = CodiceRegex().Match(dopo);
                if (!cod.Success) continue;
                codice = int.Parse(cod.Groups[1].Value, CultureInfo.InvariantCulture);
                // The search starts at the code, so text before it is never taken as the
                // description.
                Match des = DescrizioneRegex().Match(dopo, cod.Index);
                // Runs of whitespace, line breaks included, collapse to one space.
                descrizione = des.Success ? Regex.Replace(des.Groups[1].Value, @"\s+", " ").Replace("&apos;", "'").Trim() : "";
            }
            trovate.Add(new RicevutaLetta(tipo, nostro, codice, descrizione, DateTime.Now));
        }
        return trovate;
    }

    /// <summary>
    /// A header continuation line begins with a space or tab right after the line break.
    /// </summary>
    [GeneratedRegex(@"\r?\n[ \t]+")]
    private static partial Regex RipiegateRegex();
    private static partial Regex RipiegateRegex() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
    /// <summary>
    /// Multiline makes ^ and $ bound each line, and the lazy group stops before a trailing \r.
    /// </summary>
    [GeneratedRegex(@"^Subject: (.+?)\r?$", RegexOptions.Multiline)]
    private static partial Regex OggettoRegex();
    private static partial Regex OggettoRegex() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
    /// <summary>
    /// The code may be negative.
    /// </summary>
    [GeneratedRegex(@"Codice esito: (-?\d+)")]
    private static partial Regex CodiceRegex();
    private static partial Regex CodiceRegex() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
    // La descrizione finisce alla riga vuota o, in sua mancanza, a «Si prega».
    [GeneratedRegex(@"Descrizione esito: --\s*((?:.|\r?\n)*?)(?:\r?\n\r?\n|Si prega)")]
    private static partial Regex DescrizioneRegex();
    private static partial Regex DescrizioneRegex() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
}

/// <summary>Le ricevute PEC di un deposito, nell'ordine in cui arrivano.</summary>
public enum TipoRicevuta { Accettazione = 1, Consegna, Esito, AccettazioneDeposito }
