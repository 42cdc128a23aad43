using System.IO;
using System.Text.RegularExpressions;

namespace PctCore;

/// <summary>
/// Una parte di una busta MIME: le sue intestazioni e il suo corpo.
/// </summary>
public sealed class ParteMime
{
    /// <summary>
    /// Header names ignore case, so "Content-ID" and "Content-Id" find the same entry.
    /// </summary>
    public Dictionary<string, string> Intestazioni { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Il corpo, già decodificato dal suo trasferimento.</summary>
    public byte[] Dati { get; init; } = Array.Empty<byte>();

    public string TipoContenuto
        => Intestazioni.TryGetValue("Content-Type", out var v) ? v : "";

    /// <summary>
    /// Il Content-ID senza le parentesi angolari, o una stringa vuota se manca.
    /// </summary>
    public string Id
        => Intestazioni.TryGetValue("Content-Id", out var v) ? v.Trim().Trim('<', '>') : "";

    /// <summary>Il nome con cui la parte si è presentata, se ne ha uno.</summary>
    public string? NomeFile
    {
        get
        {
            if (Intestazioni.TryGetValue("Content-Disposition", out var dispo))
            {
                // This also matches filename*. The value is taken as written up to a quote or
                // semicolon, so filename*=UTF-8''a.pdf gives "UTF-8''a.pdf".
                var m = Regex.Match(dispo, "filename\\*?=\"?([^\";]+)\"?",
                    RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    return m.Groups[1].Value.Trim();
                }
            }

            if (Intestazioni.TryGetValue("Content-Location", out var loc) && loc.Length > 0)
            {
                // Only the last path segment of the location is used as the name.
                return Path.GetFileName(loc.Trim());
            }
            return null;
        }
    }

    /// <summary>Il corpo letto come testo, rispettando il charset dichiarato.</summary>
    public string Testo()
    {
        // The capture stops at the first character that is not a word character or a hyphen, so
        // quotes and parameters after it are left out.
        var m = Regex.Match(TipoContenuto, @"charset=""?([\w-]+)", RegexOptions.IgnoreCase);
        var charset = m.Success ? m.Groups[1].Value : null;
        return Mime.Testo(Dati, charset);
    }
}
