using System.Diagnostics;
using System.Text;
using PctCore.Dati;

namespace PctCore.Notifiche;

/// <summary>Il messaggio PEC di una notifica: versioni firmate degli allegati, file .eml e bozza di Thunderbird.</summary>
public static class MessaggioPec
{
    /// <summary>
    /// Il programma di posta: PCT_THUNDERBIRD se indicato, poi Thunderbird nella cartella dei programmi (Windows)
    /// o "thunderbird" nel PATH. Null se non c'è.
    /// </summary>
    public static string? Thunderbird()
    {
        var candidati = new List<string?> { Environment.GetEnvironmentVariable("PCT_THUNDERBIRD") };
        foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            candidati.Add(Path.Combine(Environment.GetFolderPath(pf), "Mozilla Thunderbird", "thunderbird.exe"));
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (dir.Length > 0) candidati.Add(Path.Combine(dir, "thunderbird"));
        return candidati.FirstOrDefault(c => !string.IsNullOrEmpty(c) && Path.IsPathRooted(c) && File.Exists(c));
    }

    /// <summary>La versione firmata già presente del file: PAdES ("_signed.pdf") o CAdES (".p7m"); null se non c'è.</summary>
    public static string? VersioneFirmata(string percorso) =>
        string.IsNullOrEmpty(percorso) ? null
            : new[] { FirmaPades.NomeFirmato(percorso), FirmaCades.NomeFirmato(percorso) }.FirstOrDefault(File.Exists);

    /// <summary>Gli allegati del messaggio: i documenti (firmati, dove lo sono) e la relata.</summary>
    private static List<string> Allegati(Notifica n, string relata) =>
        n.Documenti.Select(d => VersioneFirmata(d.Percorso) ?? d.Percorso).Append(relata).ToList();

    /// <summary>Scrive il messaggio al destinatario come .eml non inviato nella cartella; restituisce il percorso.</summary>
    public static string Crea(Notifica n, Fascicolo f, DestinatarioNotifica d, string relata, string cartella)
    {
        List<string> allegati = Allegati(n, relata);
        string confine = "----=_" + Guid.NewGuid().ToString("N");
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        static string Parola(string s) => $"=?utf-8?B?{B64(s)}?=";
        static string Righe76(string b64) => string.Join("\r\n", Enumerable.Range(0, (b64.Length + 75) / 76)
            .Select(i => b64.Substring(i * 76, Math.Min(76, b64.Length - i * 76))));
        var sb = new StringBuilder();
        sb.Append($"From: {n.PecAvvocato}\r\nTo: {d.Pec}\r\nSubject: {Parola(AttiNotifica.OggettoMessaggio(n, f))}\r\n");
        sb.Append($"Date: {DateTime.Now.ToUniversalTime():R}\r\nX-Unsent: 1\r\nMIME-Version: 1.0\r\n");
        sb.Append($"Content-Type: multipart/mixed; boundary=\"{confine}\"\r\n\r\n");
        sb.Append($"--{confine}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
        sb.Append(Righe76(B64(AttiNotifica.TestoMessaggio(n, f, d, allegati.Select(Path.GetFileName)!)))).Append("\r\n");
        foreach (string a in allegati)
        {
            string nome = Parola(Path.GetFileName(a));
            sb.Append($"--{confine}\r\nContent-Type: application/octet-stream; name=\"{nome}\"\r\nContent-Transfer-Encoding: base64\r\n");
            sb.Append($"Content-Disposition: attachment; filename=\"{nome}\"\r\n\r\n");
            sb.Append(Righe76(Convert.ToBase64String(File.ReadAllBytes(a)))).Append("\r\n");
        }
        sb.Append($"--{confine}--\r\n");
        Directory.CreateDirectory(cartella);
        string file = Path.Combine(cartella, $"Messaggio PEC - {string.Concat(d.Nome.Split(Path.GetInvalidFileNameChars()))}.eml");
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
        return file;
    }

    /// <summary>Apre in Thunderbird la bozza del messaggio al destinatario, con la stessa sintassi di composizione del deposito.</summary>
    public static void ApriInThunderbird(string thunderbird, Notifica n, Fascicolo f, DestinatarioNotifica d, string relata, string cartella)
    {
        static string Url(string p) => new Uri(p).AbsoluteUri.Replace(",", "%2C").Replace("'", "%27");
        List<string> allegati = Allegati(n, relata);
        string testo = Path.Combine(cartella, $"Testo messaggio - {string.Concat(d.Nome.Split(Path.GetInvalidFileNameChars()))}.txt");
        File.WriteAllText(testo, AttiNotifica.TestoMessaggio(n, f, d, allegati.Select(Path.GetFileName)!), new UTF8Encoding(false));
        string oggetto = AttiNotifica.OggettoMessaggio(n, f).Replace("'", "");
        var comp = $"to='{d.Pec}',from='{n.PecAvvocato}',subject='{oggetto}',format=2,message='{testo}',attachment='{string.Join(",", allegati.Select(Url))}'";
        Process.Start(new ProcessStartInfo(thunderbird) { ArgumentList = { "-compose", comp }, UseShellExecute = false });
    }
}
