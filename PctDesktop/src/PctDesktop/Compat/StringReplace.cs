/*
 * Adds a string replace with a chosen comparison as an extension method, copying the text between
 * matches and the replacement into a StringBuilder.
 */
namespace PctDesktop;

/// <summary><c>string.Replace(string, string, StringComparison)</c>, che net48 non ha.</summary>
public static class StringReplaceShim
{
    public static string Replace(this string testo, string vecchio, string? nuovo, StringComparison confronto)
    {
        var esito = new System.Text.StringBuilder();
        int da = 0, trovato;
        // An empty vecchio returns the text unchanged, and matches never overlap: replacing "aa"
        // in "aaa" with "b" gives "ba".
        while (vecchio.Length > 0 && (trovato = testo.IndexOf(vecchio, da, confronto)) >= 0)
        {
            esito.Append(testo, da, trovato - da).Append(nuovo);
            da = trovato + vecchio.Length;
        }
        return esito.Append(testo, da, testo.Length - da).ToString();
    }
}
