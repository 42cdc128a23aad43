using System.Collections.Concurrent;
using System.Reflection;

namespace System.Text.RegularExpressions;

/// <summary>
/// net48 ha no generatore di regex: l'attributo conserva il modello, e l'altra meta' del metodo parziale
/// crea (una volta) la Regex da qui.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
{
    private string Modello => pattern;
    private RegexOptions Opzioni => options;
    private static readonly ConcurrentDictionary<MethodBase, Regex> Cache = new();

    /// <summary>La Regex del metodo parziale <paramref name="metodo"/>, dal suo attributo.</summary>
    public static Regex Di(MethodBase metodo) => Cache.GetOrAdd(metodo, m =>
    {
        var a = m.GetCustomAttribute<GeneratedRegexAttribute>()!;
        return new Regex(a.Modello, a.Opzioni);
    });
}
