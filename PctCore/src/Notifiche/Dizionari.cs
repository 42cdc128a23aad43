/*
 * Finds, reads and rewrites the top-level entries of a PDF dictionary held as text. Fine and Salta
 * call each other to step over one whole token at a time, including nested dictionaries, arrays,
 * strings and comments. Because of this, text inside a nested value is not mistaken for an outer
 * key or for the closing '>>'.
 */
namespace PctCore.Notifiche;

/// <summary>Lettura e modifica del primo livello dei dizionari PDF (/Chiave valore).</summary>
internal static class Dizionari
{
    public static string Leggi(string t, int i) => t[i..Fine(t, i)];

    private static int Fine(string t, int i)
    {
        if (t.AsSpan(i).StartsWith("<<"))
        {
            // Salta consumes nested dictionaries whole, so the first '>>' met here closes this
            // one; unterminated text ends at the string length.
            for (int d = i + 2; d < t.Length; d = Salta(t, d))
                if (t.AsSpan(d).StartsWith(">>")) return d + 2;
            return t.Length;
        }
        return Salta(t, i);
    }

    private static int Salta(string t, int j)
    {
        char c = t[j];
        if (char.IsWhiteSpace(c)) return j + 1;
        if (c == '%') { while (j < t.Length && t[j] != '\n' && t[j] != '\r') j++; return j; }
        if (t.AsSpan(j).StartsWith("<<")) return Fine(t, j);
        if (c == '<') { int k = t.IndexOf('>', j); return k < 0 ? t.Length : k + 1; }
        // Depth starts at 1 on the opening parenthesis and a backslash skips the next character,
        // so (a\)b) ends only at its last ')'.
        if (c == '(') { int d = 0; for (int k = j; k < t.Length; k++) { if (t[k] == '\\') k++; else if (t[k] == '(') d++; else if (t[k] == ')' && --d == 0) return k + 1; } return t.Length; }
        if (c == '[') { int k = j + 1; for (; k < t.Length && t[k] != ']'; k = Salta(t, k)); return k + 1; }
        if (c is ')' or '>' or ']') return j + 1;
        if (c == '/') { int k = j + 1; for (; k < t.Length && !Delimitatore(t[k]); k++); return k; }
        int i = j; for (; i < t.Length && !Delimitatore(t[i]); i++); return Math.Max(i, j + 1);
    }

    private static bool Delimitatore(char c) => char.IsWhiteSpace(c) || c is '%' or '(' or ')' or '/' or '<' or '>' or '[' or ']';

    /// <summary>Elenca (chiave, pos-chiave, pos-fine-valore) del primo livello di un dizionario pieno.</summary>
    private static List<(string chiave, int inizio, int fine)> Voci(string dict)
    {
        var o = new List<(string, int, int)>();
        int i = 2;
        while (i < dict.Length)
        {
            if (dict.AsSpan(i).StartsWith(">>")) break;
            if (char.IsWhiteSpace(dict[i])) { i++; continue; }
            if (dict[i] != '/') { i = Salta(dict, i); continue; }
            int p = i;
            int fk = Salta(dict, i);
            string chiave = dict[(i + 1)..fk];
            int v = fk;
            while (v < dict.Length && char.IsWhiteSpace(dict[v])) v++;
            int fv = Salta(dict, v);
            // A reference is three tokens and Salta stops after the first; for '/Root 1 0 R' the
            // match '1 0 R' moves fv 5 characters past v.
            var rif = System.Text.RegularExpressions.Regex.Match(dict[v..], @"^\d+\s+\d+\s+R");
            if (rif.Success) fv = v + rif.Length;
            o.Add((chiave, p, fv));
            i = fv;
        }
        return o;
    }

    public static string? Valore(string dict, string chiave)
    {
        foreach (var (k, inizio, fine) in Voci(dict))
            if (k == chiave) return dict[(inizio + 1 + k.Length)..fine].Trim();
        return null;
    }

    public static string Imposta(string dict, string chiave, string valore)
    {
        foreach (var (k, inizio, fine) in Voci(dict))
            if (k == chiave) return dict[..inizio] + $"/{chiave} {valore}" + dict[fine..];
        int f = dict.LastIndexOf(">>", StringComparison.Ordinal);
        return dict[..f].TrimEnd() + $"\n/{chiave} {valore}\n>>";
    }
}
