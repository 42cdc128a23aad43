using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace StudioDesk.Scadenze;

/// <summary>Le regole ordinate per un evento e un testo di ricerca; gli articoli citati in un testo.</summary>
public static class Suggerimenti
{
    private const string Suffissi = "bis|ter|quater|quinquies|sexies|septies|octies|novies|decies|undecies|duodecies|terdecies|quaterdecies";

    private static readonly Regex Citazione = new(
        $@"\bart(?:t|icol[oi])?\.?\s*(\d+(?:[\s-]*(?:{Suffissi})\b)?(?:\s*(?:,|\be\b)\s*\d+(?:[\s-]*(?:{Suffissi})\b)?)*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Numero = new($@"\d+(?:[\s-]*(?:{Suffissi})\b)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Punteggio: 20 per ogni parola della ricerca trovata nella regola (con una ricerca, le regole che non
    /// ne hanno nessuna restano fuori), 25 se la ricerca cita un articolo della regola, 30 se la regola è
    /// adatta all'evento (tipo e rito), 20 se l'evento cita un suo articolo, 5 per parola dell'evento.
    /// </summary>
    public static List<RegolaSuggerita> Ordina(IEnumerable<Regola> regole, EventoStorico? evento, string filtro, string rito)
    {
        var cercate = Parole(filtro);
        var articoliCercati = Articoli(filtro);
        var tipo = evento is null ? (TipoEvento?)null : Classifica(evento.Descrizione + " " + evento.Tipo);
        var articoliEvento = evento is null ? [] : Articoli(evento.Descrizione);
        var paroleEvento = evento is null ? [] : Parole(evento.Descrizione).ToHashSet();
        var risultato = new List<RegolaSuggerita>();
        foreach (var regola in regole)
        {
            var testo = Normalizza(regola.Titolo + " " + regola.Id + " " + string.Join(" ", regola.Parole) + " " +
                                   string.Join(" ", regola.Fonti.Select(f => f.Riferimento)));
            var articoli = regola.Fonti.SelectMany(f => Articoli(f.Riferimento)).ToHashSet();
            var trovate = cercate.Count(parola => testo.Contains(parola));
            var citata = articoliCercati.Overlaps(articoli);
            if (cercate.Length > 0 && trovate == 0 && !citata)
            {
                continue;
            }
            var ritoAdatto = regola.Riti.Count == 0 || regola.Riti.Contains(rito);
            var adatta = tipo is { } t && ritoAdatto && (t == regola.Innesco.TipoEvento || t == regola.Innesco.Udienza);
            var punti = 20 * trovate + (citata ? 25 : 0) + (adatta ? 30 : 0) + (articoliEvento.Overlaps(articoli) ? 20 : 0) +
                        5 * Math.Min(3, regola.Parole.Select(Normalizza).Count(paroleEvento.Contains));
            risultato.Add(new RegolaSuggerita(regola, punti, adatta));
        }
        return risultato.OrderByDescending(r => r.Punteggio).ThenBy(r => r.Regola.Titolo, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>Gli articoli citati: «art. 171-ter c.p.c.» dà «171ter», «artt. 325 e 327» dà «325» e «327».</summary>
    public static HashSet<string> Articoli(string testo)
    {
        var articoli = new HashSet<string>();
        foreach (Match citazione in Citazione.Matches(testo ?? ""))
        {
            foreach (Match numero in Numero.Matches(citazione.Groups[1].Value))
            {
                articoli.Add(Regex.Replace(numero.Value, @"[\s-]", "").ToLowerInvariant());
            }
        }
        return articoli;
    }

    /// <summary>Il tipo di un evento (o di un'udienza) dalle sue parole.</summary>
    internal static TipoEvento Classifica(string testo)
    {
        var t = Normalizza(testo);
        var udienza = t.TrimStart().StartsWith("udienza", StringComparison.Ordinal);
        if (t.Contains("prima comparizione"))
        {
            return TipoEvento.EUdienzaPrimaComparizione;
        }
        if (t.Contains("decisione") || t.Contains("precisazione delle conclusioni") || t.Contains("precisazione conclusioni"))
        {
            return udienza ? TipoEvento.EUdienzaDecisione : TipoEvento.EOrdinanzaDepositata;
        }
        if (!udienza && (t.Contains("ordinanza") || t.Contains("decreto")))
        {
            return TipoEvento.EOrdinanzaDepositata;
        }
        return !udienza && t.Contains("sentenza") ? TipoEvento.ESentenzaPubblicata : TipoEvento.Altro;
    }

    private static string[] Parole(string testo) =>
        Normalizza(testo).Split([' ', ',', ';', '.', '-', '(', ')', '/', '\'', ':'], StringSplitOptions.RemoveEmptyEntries)
            .Where(parola => (parola.Length >= 3 || parola.All(char.IsDigit)) && !Vuote.Contains(parola)).ToArray();

    /// <summary>Parole che ogni regola cita e che non distinguono nulla.</summary>
    private static readonly HashSet<string> Vuote = ["art", "artt", "articolo", "cpc", "del", "della", "dei", "per", "con"];

    /// <summary>Minuscolo e senza accenti.</summary>
    private static string Normalizza(string testo) =>
        new((testo ?? "").Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .Select(char.ToLowerInvariant).ToArray());
}
