/*
 * Checks a file and returns its warnings joined by a separator, or one message when reading fails
 * or the first five bytes don't match an expected header; an empty result means no warning.
 */
using System.Text;
using System.Text.RegularExpressions;
using Texts = Localization.Texts;

namespace App.CalendarSync;

public static class CaseFileInspector
{
    public static string InspectFile(string path, string kind)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            return Texts.ny() + ex.Message;
        }

        // When the first byte is 48, the bytes are replaced by what LetturaDocumenti extracts,
        // using TrattoPdf when ContenutoFirmato gives null.
        if (bytes.Length != 0 && bytes[0] == 48)
        {
            bytes = LetturaDocumenti.ContenutoFirmato(bytes) ?? LetturaDocumenti.TrattoPdf(bytes);
        }

        if (bytes.Length < 5 || Encoding.ASCII.GetString(bytes, 0, 5) != Texts.co())
        {
            return Texts.nZ();
        }

        // Latin-1 maps every byte to one character, so the substring searches below work on any
        // binary content.
        string text = Encoding.Latin1.GetString(bytes);
        var warnings = new List<string>();
        if (text.Contains(Texts.nz()))
        {
            warnings.Add(Texts.OA());
        }

        if (text.Contains(Texts.Oa()) || text.Contains(Texts.OB()) || text.Contains(Texts.Ob()) || text.Contains(Texts.OC()) || text.Contains(Texts.Oc()))
        {
            warnings.Add(Texts.OD());
        }

        if (text.Contains(Texts.Od()))
        {
            warnings.Add(Texts.OE());
        }
        else if (text.Contains(Texts.Oe()) && text.Contains(Texts.OF()) && !text.Contains(Texts.Of()) && Regex.IsMatch(text, Texts.OG()))
        {
            warnings.Add(Texts.Og());
        }

        if (kind == Texts.Em())
        {
            bool hasText;
            // If line extraction throws, the presence of a fixed marker string stands in for its
            // result.
            try
            {
                hasText = LetturaDocumenti.RigheTesto(bytes).Any(line => line.Any(char.IsLetter));
            }
            catch
            {
                hasText = text.Contains(Texts.OH());
            }

            if (!hasText && !text.Contains(Texts.OH()))
            {
                warnings.Add(Texts.Oh());
            }
        }

        return string.Join(Texts.al(), warnings);
    }
}
