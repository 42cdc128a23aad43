using System.Text;
using System.Text.RegularExpressions;

namespace PctCore;

/// <summary>Le chiamate che il codice fa su API di .NET piu' recenti e che net48 non ha (ne' Polyfill).</summary>
internal static class Net48
{
    public static IEnumerable<T> Select<T>(this MatchCollection m, Func<Match, T> f) => m.Cast<Match>().Select(f);
    public static Match? LastOrDefault(this MatchCollection m) => m.Cast<Match>().LastOrDefault();
    public static IEnumerable<Match> Take(this MatchCollection m, int n) => m.Cast<Match>().Take(n);

    public static StringBuilder Append(this StringBuilder sb, IFormatProvider p, FormattableString s) => sb.Append(s.ToString(p));

    public static ReadOnlySpan<byte> TrimStart(this ReadOnlySpan<byte> s, ReadOnlySpan<byte> via)
    {
        while (s.Length > 0 && via.IndexOf(s[0]) >= 0) s = s[1..];
        return s;
    }
}
