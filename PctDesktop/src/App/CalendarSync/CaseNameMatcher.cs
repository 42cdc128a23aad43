using System.Text.RegularExpressions;
using PctCore.Dati;
using Texts = Localization.Texts;

namespace App.CalendarSync;

/// <summary>
/// Esito della ricerca di nomi tra le parti di un fascicolo.
/// </summary>
public sealed record CaseMatch(string? Unica, List<string> Candidate);

/// <summary>
/// Matches known names against a case's parties by whole-word tokens.
/// </summary>
public static class CaseNameMatcher
{
    private static readonly Regex NoiseRegex = new Regex(Texts.nX());

    private static IEnumerable<string> PartyNames(Fascicolo fascicolo)
    {
        // Proponent and respondent come first, then Parti split on two separators and on commas.
        // Parts are trimmed and empty ones dropped.
        return (new string[] { fascicolo.Proponente, fascicolo.Resistente }).Concat(fascicolo.Parti.Split(new string[] { Texts.Kp(), Texts.nV() }, StringSplitOptions.None)).SelectMany(part => part.Split(',')).Select(part => part.Trim()).Where(part => part.Length > 0);
    }

    /// <summary>Il primo nome tra le parti del fascicolo che non è un termine da scartare.</summary>
    public static string? FirstCandidateName(Fascicolo fascicolo)
    {
        return PartyNames(fascicolo).FirstOrDefault(IsNotNoise);
    }

    /// <summary>
    /// Cerca i nomi <paramref name="names"/> tra le parti del fascicolo. <c>Unica</c> è non null
    /// se un solo nome corrisponde (o uno solo contiene il primo termine della corte);
    /// <c>Candidate</c> elenca fino a 40 nomi, prima le corrispondenze piene e poi le parziali.
    /// </summary>
    public static CaseMatch BuildCaseMatch(Fascicolo fascicolo, IReadOnlyList<string> names)
    {
        if (names.Count == 0)
        {
            return new CaseMatch(null, []);
        }
        // Target is the first upper-case word of at least four characters in the cleaned short
        // court name. Shorter words are skipped, with a fixed fallback when none qualifies.
        string target = Regex.Replace(fascicolo.CorteBreve, Texts.nv(), Texts.EmptyValue()).ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(word => word.Length >= 4) ?? Texts.nW();
        var matches = new List<string>();
        var secondary = new List<string>();
        // Non-noise parties are processed first, keeping their original order otherwise.
        foreach (string party in PartyNames(fascicolo).OrderByDescending(IsNotNoise))
        {
            // At most two keyword tokens per party. Parties with none contribute nothing.
            List<string> tokens = [.. Regex.Replace(party.ToUpperInvariant(), Texts.nw(), Texts.CaseSeparator()).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(IsKeywordToken).Take(2)];
            if (tokens.Count == 0)
            {
                continue;
            }
            // A full match needs every token (one or two) as a whole word.
            matches.AddRange(names.Where(candidate => tokens.All(token => MatchesWholeWord(candidate, token)) && !matches.Contains(candidate)));
            secondary.AddRange(names.Where(candidate => MatchesWholeWord(candidate, tokens[0]) && !matches.Contains(candidate) && !secondary.Contains(candidate)));
        }
        // Drops names that became full matches through a later party.
        secondary.RemoveAll(matches.Contains);
        List<string> inCourt = [.. matches.Where(candidate => candidate.ToUpperInvariant().Contains(target))];
        // A single result comes from one full match, or else from exactly one full match that
        // contains the court target.
        string? single = (matches.Count == 1) ? matches[0] : (inCourt.Count == 1) ? inCourt[0] : null;
        return new CaseMatch(single, [.. OrderMatches(matches, target).Concat(OrderMatches(secondary, target)).Take(40)]);
    }

    /// <summary>
    /// Vero se <paramref name="word"/> compare come parola intera in <paramref name="text"/>,
    /// confrontato in maiuscolo.
    /// </summary>
    internal static bool MatchesWholeWord(string text, string word)
    {
        return Regex.IsMatch(text.ToUpperInvariant(), Texts.nx() + Regex.Escape(word) + Texts.nY());
    }

    private static List<string> OrderMatches(IEnumerable<string> candidates, string target)
    {
        // Names containing the court target come first, then case-insensitive alphabetical order.
        return candidates.OrderByDescending(candidate => candidate.ToUpperInvariant().Contains(target)).ThenBy(candidate => candidate, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool IsNotNoise(string text)
    {
        return !NoiseRegex.IsMatch(text.ToUpperInvariant());
    }

    private static bool IsKeywordToken(string token)
    {
        // Tokens of two characters or fewer, and the listed words, never count.
        return token.Length > 2
            && !(token == Texts.RW() || token == Texts.Rw() || token == Texts.RX() || token == Texts.Rx() || token == Texts.Ny()
                || token == Texts.RY() || token == Texts.NZ() || token == Texts.na() || token == Texts.Ry() || token == Texts.RZ());
    }
}
