/*
 * Builds the ASCII MIME message of a filing and encrypts it for a court office's certificate.
 * AttoMsg writes a multipart/mixed message with one Base64 part per attachment, passing each name
 * through NomeAscii so the headers stay ASCII. Cifra takes those bytes and wraps them in CMS
 * enveloped data for the key in the office's DER certificate. ProblemaCertificato inspects the
 * same kind of certificate and reports an expired or not-yet-valid date, or a missing
 * keyEncipherment usage. The methods keep no shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace PctCore.Deposito;

/// <summary>
/// Busta di invio degli atti: messaggio MIME con gli allegati, cifrato con il certificato
/// dell'ufficio giudiziario.
/// </summary>
public static class BustaTelematica
{
    // dimensione massima del contenuto di un deposito: 60 MB
    public const long DimensioneMassima = 60 * 1024 * 1024;

    // Content-ID dell'XML con i dati dell'atto
    public const string IdDatiAtto = "DatiAtto.xml";

    /// <summary>Il messaggio SMTP (testo ASCII) con gli allegati, ciascuno in Base64.</summary>
    /// <param name="parti">Per ogni allegato: nome come pubblicato, Content-ID, contenuto.</param>
    public static byte[] AttoMsg(IEnumerable<(string Nome, string ContentId, byte[] Contenuto)> parti)
    {
        // The boundary is random per message, and no Base64 body line can begin with two hyphens,
        // so no attachment line can match a delimiter.
        var confine = "----=_Part_0_" + Guid.NewGuid().ToString("N");
        var sb = new StringBuilder();
        var adesso = DateTimeOffset.Now;
        // The TimeSpan "hhmm" format prints the magnitude without a sign, so the sign is added by
        // hand: an offset of -05:30 becomes "-0530".
        string offset = (adesso.Offset < TimeSpan.Zero ? "-" : "+") + adesso.Offset.ToString(@"hhmm", CultureInfo.InvariantCulture);
        // InvariantCulture yields English day and month abbreviations whatever the machine's
        // culture.
        sb.Append($"Date: {adesso.ToString("ddd, d MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)} {offset}\r\n");
        sb.Append($"Message-ID: <{Guid.NewGuid():N}@pctdesk>\r\n");
        sb.Append("MIME-Version: 1.0\r\n");
        sb.Append($"Content-Type: multipart/mixed; boundary=\"{confine}\"\r\n\r\n");
        foreach (var (nome, id, datiAllegato) in parti)
        {
            var nomeAscii = NomeAscii(nome);
            // The type is chosen from the sanitized name: a .p7m part becomes pkcs7-mime unless
            // its Content-ID is the DatiAtto one, and every other part is octet-stream.
            var mime = id != IdDatiAtto && nomeAscii.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase)
                ? "application/x-pkcs7-mime" : "application/octet-stream";
            sb.Append($"--{confine}\r\n");
            sb.Append($"Content-Type: {mime}; name=\"{nomeAscii}\"\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n");
            sb.Append($"Content-Disposition: attachment; filename=\"{nomeAscii}\"\r\n");
            // A null id writes no Content-ID header.
            if (id is not null) sb.Append($"Content-ID: {id}\r\n");
            sb.Append("\r\n");
            var b64 = Convert.ToBase64String(datiAllegato);
            // Base64 is split into lines of at most 76 characters: 200 characters give lines of
            // 76, 76 and 48, and an empty attachment gives no body lines.
            for (int i = 0; i < b64.Length; i += 76)
                sb.Append(b64, i, Math.Min(76, b64.Length - i)).Append("\r\n");
        }
        sb.Append($"--{confine}--\r\n");
        // Encoding.ASCII turns any non-ASCII character left in an id into '?'.
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>Cifra il messaggio (CMS/PKCS#7, RSA, AES-256-CBC) con il certificato dell'ufficio.</summary>
    public static byte[] Cifra(byte[] attoMsg, byte[] certificatoUfficioDer)
    {
        var cert = new X509CertificateParser().ReadCertificate(certificatoUfficioDer);
        var gen = new CmsEnvelopedDataGenerator();
        // There is a single key-transport recipient, so only the holder of this certificate's
        // private key can open the envelope.
        gen.AddKeyTransRecipient(cert);
        // A random AES-256-CBC key encrypts the content, and GetEncoded returns the DER of the
        // whole enveloped structure.
        return gen.Generate(new CmsProcessableByteArray(attoMsg), CmsEnvelopedDataGenerator.Aes256Cbc).GetEncoded();
    }

    /// <summary>Cosa non va col certificato dell'ufficio (scaduto, non per la cifratura), o null.</summary>
    public static string? ProblemaCertificato(byte[] der, DateTime? oggi = null)
    {
        var c = new X509CertificateParser().ReadCertificate(der);
        // When oggi is given, it replaces the current UTC time in the check.
        var ora = oggi ?? DateTime.UtcNow;
        if (ora < c.NotBefore || ora > c.NotAfter)
            return $"certificato dell'ufficio non valido oggi (valido dal {c.NotBefore:dd/MM/yyyy} al {c.NotAfter:dd/MM/yyyy})";
        var u = c.GetKeyUsage();
        // GetKeyUsage returns null when the extension is absent, and such a certificate passes;
        // index 2 is the keyEncipherment bit.
        if (u is not null && u.Length > 2 && !u[2])   // keyEncipherment
            return "il certificato dell'ufficio non e' per la cifratura (keyEncipherment)";
        return null;
    }

    /// <summary>Nome semplificato in ASCII: accenti tolti.</summary>
    public static string NomeAscii(string nome)
    {
        var sb = new StringBuilder();
        // FormD splits an accented letter into its base and a combining mark, and the mark is
        // dropped, so "è" becomes "e".
        foreach (var c in nome.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c is ' ' or '.' or '-' or '_' or '(' or ')') ? c : '_');
        var r = sb.ToString().Trim();
        // A name that is empty or only spaces falls back to "documento".
        return r.Length > 0 ? r : "documento";
    }

    private static string TipoMime(string nome) => Path.GetExtension(nome).ToLowerInvariant() switch
    {
        ".p7m" => "application/pkcs7-mime",
        ".pdf" => "application/pdf",
        ".xml" => "application/xml",
        ".txt" => "text/plain",
        ".rtf" => "application/rtf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".tif" or ".tiff" => "image/tiff",
        ".gif" => "image/gif",
        ".eml" => "message/rfc822",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };
}
