/*
 * Maps every object number of a PDF to where it is stored and returns an object's raw text. The
 * constructor starts from the last startxref and walks the xref sections backwards through /Prev,
 * folding in /XRefStm streams. Every entry goes through TryAdd, so the newest section that
 * mentions an object wins. Oggetto then reads an object either at its file offset or inside a
 * decoded object stream, and OggettoStream handles FlateDecode and PNG predictors. Latin1 maps
 * each byte to one char, so indexes into _testo are also byte offsets into _dati.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace PctCore.Notifiche;

/// <summary>Lettura minimale di un PDF: trailer, tabella xref, attraversamento object stream, filtro FlateDecode.</summary>
internal sealed partial class LettorePdf
{
    private readonly byte[] _dati;
    private readonly string _testo;                 // vista a byte singolo dell'intero file
    /// <summary>
    /// For tipo 2, posizione holds the number of the containing object stream and generazione holds
    /// the object's index within it.
    /// </summary>
    private readonly Dictionary<int, (int tipo, long posizione, int generazione)> _xref = new();   // tipo: 0 libero, 1 in chiaro, 2 in object stream
    public string Trailer { get; }              // dizionario del trailer piu' recente
    public int Root { get; }
    public int Size { get; }
    public long StartXref { get; }
    public bool XrefStream { get; }             // la sezione xref piu' recente e' un cross-reference stream (xref non esportabile come tabella)

    public LettorePdf(byte[] b)
    {
        _dati = b;
        _testo = Encoding.Latin1.GetString(b);
        int p = _testo.LastIndexOf("startxref", StringComparison.Ordinal);
        if (p < 0) throw new InvalidDataException("PDF non valido: manca startxref.");
        // Skips the 9 characters of the keyword; the first digit run after it is the offset of the
        // newest xref section.
        StartXref = long.Parse(RegexNumero().Match(_testo, p + 9).Value, CultureInfo.InvariantCulture);
        string? trailer = null;
        HashSet<long> visti = [];
        long? prossimo = StartXref;
        // The loop ends when /Prev is absent or points to an offset already read, so a cyclic
        // chain cannot loop forever.
        while (prossimo is { } pos && visti.Add(pos))
        {
            var (dict, prev, haStream) = Sezione(pos);
            // Il trailer effettivo e' quello della sezione piu' recente: le precedenti aggiungono solo le voci mancanti.
            if (trailer == null)
            {
                trailer = dict;
                XrefStream = haStream;
            }
            prossimo = prev;
        }
        Trailer = trailer ?? throw new InvalidDataException("PDF non valido: trailer non trovato.");
        // Only the object number of the reference is kept, such as 1 in '1 0 R'.
        Root = int.Parse(RegexRif().Match(Dizionari.Valore(Trailer, "Root") ?? "").Groups[1].Value,
            CultureInfo.InvariantCulture);
        Size = int.Parse(Dizionari.Valore(Trailer, "Size") ?? "0", CultureInfo.InvariantCulture);
    }

    /// <summary>Legge una sezione xref (tabella o stream): aggiorna la mappa e restituisce trailer, Prev e la presenza di un xref stream.</summary>
    private (string trailer, long? prev, bool haStream) Sezione(long pos)
    {
        if (pos < 0 || pos >= _testo.Length) throw new InvalidDataException($"PDF non valido: sezione xref fuori dal file ({pos}).");
        int i = (int)pos;
        while (i < _testo.Length && char.IsWhiteSpace(_testo[i])) i++;
        if (string.CompareOrdinal(_testo, i, "xref", 0, 4) == 0)
        {
            i += 4;
            int f = _testo.IndexOf("trailer", i, StringComparison.Ordinal);
            if (f < 0) throw new InvalidDataException("PDF non valido: trailer della tabella xref non trovato.");
            string tabella = _testo[i..f];
            foreach (Match s in RegexSottosezione().Matches(tabella))
            {
                int primo = int.Parse(s.Groups[1].Value, CultureInfo.InvariantCulture);
                int conteggio = int.Parse(s.Groups[2].Value, CultureInfo.InvariantCulture);
                // Entries are matched from just after their header and limited to its count, so
                // entry k describes object primo + k; for example, header '5 2' covers objects 5
                // and 6.
                var voci = RegexVoce().Matches(tabella, s.Index + s.Length).Take(conteggio).ToList();
                // TryAdd keeps what a newer section already recorded; free entries are stored as
                // tipo 0 so that an older section cannot revive a deleted object.
                for (int k = 0; k < voci.Count; k++)
                    if (voci[k].Groups[3].Value == "n")
                        _xref.TryAdd(primo + k, (1, long.Parse(voci[k].Groups[1].Value, CultureInfo.InvariantCulture),
                            int.Parse(voci[k].Groups[2].Value, CultureInfo.InvariantCulture)));
                    else _xref.TryAdd(primo + k, (0, 0, 0));
            }
            int inizioTrailer = _testo.IndexOf("<<", f, StringComparison.Ordinal);
            if (inizioTrailer < 0) throw new InvalidDataException("PDF non valido: dizionario del trailer non trovato.");
            string trailer = Dizionari.Leggi(_testo, inizioTrailer);
            // Hybrid-reference: le voci dello stream complementare si aggiungono a quelle della tabella, prima della sezione Prev.
            string? stm = Dizionari.Valore(trailer, "XRefStm");
            // Only the xref entries from the recursive call are used; its trailer and Prev are
            // discarded.
            if (stm != null) Sezione(long.Parse(stm, CultureInfo.InvariantCulture));
            string? prev = Dizionari.Valore(trailer, "Prev");
            return (trailer, prev == null ? null : long.Parse(prev, CultureInfo.InvariantCulture), false);
        }

        var (dict, dati) = OggettoStream(i);
        int[] w = RegexNumero().Matches(Dizionari.Valore(dict, "W") ?? "")
            .Select(x => int.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
        // Campo packs each field into a long, so no width may exceed 8 bytes, and a zero total
        // would mean empty rows.
        if (w.Length < 3 || w.Any(x => x > 8) || w.Sum() == 0)
            throw new InvalidDataException("PDF non valido: /W dello stream xref non valido.");
        int size = int.Parse(Dizionari.Valore(dict, "Size") ?? "0", CultureInfo.InvariantCulture);
        int[] indice = RegexNumero().Matches(Dizionari.Valore(dict, "Index") ?? $"[0 {size}]")
            .Select(x => int.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
        int lung = w.Sum();
        int riga = 0;
        // Reads field g of the current row big-endian. With W [1 2 1] and riga 3, field 1 starts
        // at 3*4+1 = 13 and combines bytes 13 and 14.
        long Campo(int g)
        {
            long v = 0;
            int d = riga * lung + w.Take(g).Sum();
            for (int k = 0; k < w[g]; k++) v = (v << 8) | dati[d + k];
            return v;
        }
        // /Index holds (first, count) pairs and defaults to [0 Size]. riga keeps counting across
        // pairs because rows are stored back to back, and reading stops when no full row is left.
        for (int k = 0; k + 1 < indice.Length; k += 2)
            for (int r = 0; r < indice[k + 1] && (riga + 1) * lung <= dati.Length; r++, riga++)
            {
                int tipo = w[0] == 0 ? 1 : (int)Campo(0);   // tipo omesso = 1 per default
                _xref.TryAdd(indice[k] + r, (tipo, Campo(1), (int)Campo(2)));
            }
        string? prv = Dizionari.Valore(dict, "Prev");
        return (dict, prv == null ? null : long.Parse(prv, CultureInfo.InvariantCulture), true);
    }

    /// <summary>Decodifica uno stream (eventualmente FlateDecode + predittore PNG) e restituisce dizionario e dati.</summary>
    private (string dict, byte[] dati) OggettoStream(int pos)
    {
        if (pos < 0 || pos >= _testo.Length) throw new InvalidDataException($"PDF non valido: stream fuori dal file ({pos}).");
        int a = _testo.IndexOf("<<", pos, StringComparison.Ordinal);
        if (a < 0) throw new InvalidDataException("PDF non valido: dizionario dello stream non trovato.");
        string dict = Dizionari.Leggi(_testo, a);
        // Searching only after the whole dictionary keeps text inside it from matching 'stream'.
        int s = _testo.IndexOf("stream", a + dict.Length, StringComparison.Ordinal);
        if (s < 0) throw new InvalidDataException("PDF non valido: stream non trovato.");
        // Skips the keyword and one CRLF or LF so that the data starts at its first content byte.
        s += 6;
        if (s < _testo.Length && _testo[s] == '\r') s++;
        if (s < _testo.Length && _testo[s] == '\n') s++;
        // /Length is either a number or an indirect reference read through Oggetto. Without it,
        // the data runs to the next 'endstream'; if that is missing too, the negative length is
        // rejected below.
        int lung = Dizionari.Valore(dict, "Length") is { } l
            ? RegexRif().IsMatch(l.Trim()) ? Intero(Oggetto(int.Parse(l.Split(' ')[0], CultureInfo.InvariantCulture))) : int.Parse(l, CultureInfo.InvariantCulture)
            : _testo.IndexOf("endstream", s, StringComparison.Ordinal) - s;
        if (lung < 0) throw new InvalidDataException("PDF non valido: lunghezza dello stream non valida.");
        byte[] dati = _dati.AsSpan(s, Math.Min(lung, _dati.Length - s)).ToArray();
        string filtro = Dizionari.Valore(dict, "Filter") ?? "";
        if (filtro.Contains("FlateDecode"))
        {
            using var z = new ZLibStream(new MemoryStream(dati), CompressionMode.Decompress);
            using var raw = new MemoryStream();
            try { z.CopyTo(raw); }
            catch (InvalidDataException) when (raw.Length > 0) { } // zlib troncato: teniamo cio' che e' stato decodificato
            dati = raw.ToArray();
            // A predictor of 10 or above selects the PNG filters, which Png undoes row by row;
            // Columns defaults to 1.
            if (Dizionari.Valore(dict, "DecodeParms") is { } p && Dizionari.Valore(p, "Predictor") is { } pr && int.Parse(pr, CultureInfo.InvariantCulture) >= 10)
                dati = Png(dati, int.Parse(Dizionari.Valore(p, "Columns") ?? "1", CultureInfo.InvariantCulture));
        }
        else if (filtro.Length > 0) throw new InvalidDataException("Filtro " + filtro + " non gestito nella tabella xref.");
        return (dict, dati);
    }

    private static int Intero(string s) => int.Parse(s.Trim(), CultureInfo.InvariantCulture);

    /// <summary>Annulla il predittore PNG.</summary>
    private static byte[] Png(byte[] d, int colonne)
    {
        // Picks whichever of left, above and upper-left is closest to left + above - upper-left,
        // with ties going to left and then above. For 10, 20, 15 the estimate is 15, which is
        // nearest upper-left, so 15 is returned.
        static byte Paeth(byte p, byte q, byte r)
        {
            int s = p + q - r, a = Math.Abs(s - p), b = Math.Abs(s - q), c = Math.Abs(s - r);
            return a <= b && a <= c ? p : b <= c ? q : r;
        }
        if (colonne < 1) throw new InvalidDataException("PDF non valido: /Columns del predittore non valido.");
        // Each row is a filter byte plus colonne data bytes; when there is no room for a full row
        // nothing is returned, and a trailing partial row is dropped.
        if (colonne >= d.Length) return [];
        int rc = colonne + 1;
        byte[] o = new byte[d.Length / rc * colonne], prec = new byte[colonne];
        for (int r = 0; r < d.Length / rc; r++)
        {
            byte pred = d[r * rc];
            var cur = new byte[colonne];
            for (int c = 0; c < colonne; c++)
            {
                // Neighbours are single bytes and prec starts zeroed, so the first row and first
                // column see 0; byte casts wrap modulo 256. With Up (2), previous row [0 5] and
                // input 02 01 01 give [1 6]; unknown filter bytes copy the data unchanged.
                byte x = d[r * rc + 1 + c], sx = c > 0 ? cur[c - 1] : (byte)0, su = prec[c], ob = c > 0 ? prec[c - 1] : (byte)0;
                cur[c] = pred switch { 1 => (byte)(x + sx), 2 => (byte)(x + su), 3 => (byte)(x + (sx + su) / 2), 4 => (byte)(x + Paeth(sx, su, ob)), _ => x };
            }
            cur.CopyTo(o, r * colonne);
            prec = cur;
        }
        return o;
    }

    public bool Esiste(int n) => _xref.TryGetValue(n, out var v) && v.tipo != 0;
    /// <summary>
    /// Objects inside object streams always report generation 0.
    /// </summary>
    public int Generazione(int n) => _xref.TryGetValue(n, out var v) && v.tipo == 1 ? v.generazione : 0;

    /// <summary>Testo dell'oggetto indiretto: da offset per gli oggetti in chiaro, dallo stream per quelli compressi.</summary>
    public string Oggetto(int n)
    {
        if (!_xref.TryGetValue(n, out var r) || r.tipo == 0) throw new InvalidDataException($"Oggetto {n} non trovato nel PDF.");
        if (r.tipo == 1)
        {
            if (r.posizione < 0 || r.posizione >= _testo.Length) throw new InvalidDataException($"Oggetto {n} fuori dal file PDF.");
            // The body runs from after 'obj' to 'endobj', or to 'stream' when that comes first, so
            // a stream object yields only its dictionary.
            int a = _testo.IndexOf("obj", (int)r.posizione, StringComparison.Ordinal);
            if (a < 0) throw new InvalidDataException($"Oggetto {n} non trovato nel PDF.");
            a += 3;
            int f = _testo.IndexOf("endobj", a, StringComparison.Ordinal);
            if (f < 0) throw new InvalidDataException($"Oggetto {n} non terminato nel PDF.");
            int s = _testo.IndexOf("stream", a, StringComparison.Ordinal);
            if (s >= 0 && s < f) f = s;
            return _testo[a..f].Trim();
        }
        // The container named by posizione must itself be stored in the clear; it is decoded again
        // on every call.
        if (r.posizione < 0 || r.posizione > int.MaxValue || !_xref.TryGetValue((int)r.posizione, out var contenitore) || contenitore.tipo != 1
            || contenitore.posizione < 0 || contenitore.posizione >= _testo.Length)
            throw new InvalidDataException($"Object stream {r.posizione} non trovato nel PDF.");
        var (dict, dati) = OggettoStream((int)contenitore.posizione);
        string testo = Encoding.Latin1.GetString(dati);
        int count = int.Parse(Dizionari.Valore(dict, "N") ?? "0", CultureInfo.InvariantCulture);
        int first = int.Parse(Dizionari.Valore(dict, "First") ?? "0", CultureInfo.InvariantCulture);
        if (first < 0 || first > testo.Length) throw new InvalidDataException($"Object stream {r.posizione} non valido: /First fuori dai dati.");
        // The text before /First holds pairs of object number and offset, with offsets relative to
        // /First. Each object ends where the next one starts, and the last ends at the end of the
        // data. With First 20 and pairs 7 0 9 15, object 7 spans 20 to 35 and object 9 runs from
        // 35 to the end.
        int[] coppie = RegexNumero().Matches(testo[..first]).Select(x => int.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
        for (int k = 0; k < count && 2 * k + 1 < coppie.Length; k++)
            if (coppie[2 * k] == n)
            {
                long s = (long)first + coppie[2 * k + 1];
                long f = k + 1 < count && 2 * k + 3 < coppie.Length ? (long)first + coppie[2 * k + 3] : testo.Length;
                if (s > testo.Length || f < s || f > testo.Length)
                    throw new InvalidDataException($"Oggetto {n} fuori dai dati dell'object stream {r.posizione}.");
                return testo[(int)s..(int)f].Trim();
            }
        throw new InvalidDataException($"Oggetto {n} non trovato nell'object stream {r.posizione}.");
    }

    public string Dizionario(int n)
    {
        string o = Oggetto(n);
        int k = o.IndexOf("<<", StringComparison.Ordinal);
        return k < 0 ? throw new InvalidDataException($"L'oggetto {n} non e' un dizionario.") : Dizionari.Leggi(o, k);
    }

    /// <summary>Numero dell'oggetto della prima pagina dell'albero Pages.</summary>
    public int PrimaPagina()
    {
        int oggetto = int.Parse(RegexRif().Match(Dizionari.Valore(Dizionario(Root), "Pages") ?? "").Groups[1].Value, CultureInfo.InvariantCulture);
        // At most 64 levels are descended, so a cyclic or very deep tree still returns the node
        // reached.
        for (int profondita = 0; profondita < 64; profondita++)
        {
            string? kids = Dizionari.Valore(Dizionario(oggetto), "Kids");
            if (kids == null) return oggetto;                       // e' gia' una foglia: pagina
            // /Kids may be a reference to the array, which is then loaded first. The first
            // reference found in the array is the child followed, and an array without one ends
            // the descent.
            string testo = RegexRif().IsMatch(kids.Trim()) ? Oggetto(int.Parse(kids.Trim().Split(' ')[0], CultureInfo.InvariantCulture)) : kids;
            var m = RegexRifInterno().Match(testo);
            if (!m.Success) return oggetto;
            oggetto = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        return oggetto;
    }

    /// <summary>
    /// Runs of digits, used for numbers and number lists.
    /// </summary>
    [GeneratedRegex(@"\d+")] private static partial Regex RegexNumero();
    private static partial Regex RegexNumero() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
    /// <summary>
    /// Matches an indirect reference at the start of the text and captures the object number;
    /// RegexRifInterno finds the same pattern anywhere.
    /// </summary>
    [GeneratedRegex(@"^(\d+)\s+\d+\s+R")] private static partial Regex RegexRif();
    private static partial Regex RegexRif() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
    [GeneratedRegex(@"(\d+)\s+\d+\s+R")] private static partial Regex RegexRifInterno();
    private static partial Regex RegexRifInterno() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
    /// <summary>
    /// Subsection header: first object number and count, then end of line. RegexVoce matches a
    /// ten-digit offset, a five-digit generation and an n or f flag.
    /// </summary>
    [GeneratedRegex(@"(\d+)\s+(\d+)\s*[\r\n]")] private static partial Regex RegexSottosezione();
    private static partial Regex RegexSottosezione() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
    [GeneratedRegex(@"(\d{10})\s(\d{5})\s([nf])")] private static partial Regex RegexVoce();
    private static partial Regex RegexVoce() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);
}
