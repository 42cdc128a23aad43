/*
 * Turns the raw bytes of a MIME envelope into text or into a list of parts. Parti reads the
 * boundary from the content type and walks the data from one delimiter to the next. It splits each
 * segment at its first blank line into headers and body, base64-decodes the body when the headers
 * ask for it, and stores it in a ParteMime. Testo decodes bytes with the named charset, falling
 * back to UTF-8.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PctCore;

/// <summary>
/// Lo strato MIME della busta: lettura del testo secondo il charset e
/// scomposizione di un <c>multipart/*</c> nelle sue parti.
/// </summary>
public static class Mime
{
    /// <summary>Il corpo come testo, secondo il charset dichiarato (UTF-8 in difetto).</summary>
    public static string Testo(byte[] dati, string? charset)
    {
        Encoding enc;
        try
        {
            // Quotes around the charset are stripped. An unknown name makes GetEncoding throw, and
            // the catch falls back to UTF-8.
            enc = string.IsNullOrEmpty(charset) ? new UTF8Encoding(false)
                : Encoding.GetEncoding(charset.Trim('"'));
        }
        catch
        {
            enc = new UTF8Encoding(false);
        }

        var s = enc.GetString(dati);
        // A leading byte order mark is dropped from the decoded text.
        return s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
    }

    /// <summary>Le parti di un <c>multipart/*</c>, nell'ordine in cui arrivano.</summary>
    public static List<ParteMime> Parti(byte[] dati, string tipoContenuto)
    {
        var lista = new List<ParteMime>();
        if (!tipoContenuto.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
        {
            return lista;
        }

        // The boundary is either quoted (group 2) or bare up to a semicolon or whitespace (group
        // 3).
        var bm = Regex.Match(tipoContenuto, @"boundary=(""([^""]+)""|([^;\s]+))",
            RegexOptions.IgnoreCase);
        if (!bm.Success)
        {
            return lista;
        }
        var sep = Encoding.ASCII.GetBytes("--" +
            (bm.Groups[2].Success ? bm.Groups[2].Value : bm.Groups[3].Value));

        int start = Cerca(dati, sep, 0);
        while (start >= 0)
        {
            start += sep.Length;
            // A delimiter followed by "--" closes the envelope, so the loop stops there.
            if (start + 1 < dati.Length && dati[start] == '-' && dati[start + 1] == '-')
            {
                break;
            }
            start = SaltaFineRiga(dati, start);

            int fine = Cerca(dati, sep, start);
            if (fine < 0)
            {
                fine = dati.Length;
            }

            var f = fine;
            // The line break before the next delimiter belongs to that delimiter, so a segment
            // "abc\r\n--b" keeps the body "abc".
            if (f >= 2 && dati[f - 2] == '\r' && dati[f - 1] == '\n')
            {
                f -= 2;
            }
            else if (f >= 1 && dati[f - 1] == '\n')
            {
                f -= 1;
            }

            int sepTesta = Cerca(dati, "\r\n\r\n"u8.ToArray(), start);
            var lunghezzaSep = 4;
            // An LF-only blank line is tried when a CRLF blank line is missing or lies past the
            // part's end.
            if (sepTesta < 0 || sepTesta > f)
            {
                sepTesta = Cerca(dati, "\n\n"u8.ToArray(), start);
                lunghezzaSep = 2;
            }

            // A segment without a blank line inside it adds no part.
            if (sepTesta >= 0 && sepTesta <= f)
            {
                var testa = Encoding.ASCII.GetString(dati, start, sepTesta - start);
                // An empty body ends right at the blank line, before its own start.
                var corpo = dati.AsSpan()[Math.Min(sepTesta + lunghezzaSep, f)..f].ToArray();

                var parte = new ParteMime { Dati = Decodifica(corpo, testa) };
                foreach (var riga in testa.Replace("\r\n", "\n").Split('\n'))
                {
                    var i = riga.IndexOf(':');
                    if (i > 0)
                    {
                        // Header lines without a colon, or starting with one, are ignored, and a
                        // repeated header keeps its last value.
                        parte.Intestazioni[riga[..i].Trim()] = riga[(i + 1)..].Trim();
                    }
                }
                lista.Add(parte);
            }

            // The next pass starts at the delimiter just found; with none left, the loop ends.
            start = fine < dati.Length ? fine : -1;
        }

        return lista;
    }

    private static byte[] Decodifica(byte[] corpo, string intestazioni)
    {
        // The header text is searched for this exact spelling, ignoring case; any other transfer
        // encoding returns the bytes unchanged.
        var cte = intestazioni.Contains("Content-Transfer-Encoding: base64",
            StringComparison.OrdinalIgnoreCase);
        if (!cte)
        {
            return corpo;
        }

        // Line breaks are removed before decoding, and Convert.FromBase64String throws on invalid
        // input.
        var s = Encoding.ASCII.GetString(corpo).Replace("\r", "").Replace("\n", "");
        return Convert.FromBase64String(s);
    }

    private static int SaltaFineRiga(byte[] d, int i)
    {
        while (i < d.Length && (d[i] == ' ' || d[i] == '\t'))
        {
            i++;
        }
        if (i < d.Length && d[i] == '\r')
        {
            i++;
        }
        if (i < d.Length && d[i] == '\n')
        {
            i++;
        }
        return i;
    }

    private static int Cerca(byte[] d, byte[] cosa, int da)
    {
        var pos = d.AsSpan(da).IndexOf(cosa);
        // The offset found in the span is turned back into an index into d.
        return pos < 0 ? -1 : da + pos;
    }
}
