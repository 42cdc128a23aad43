using System.Text;
using Org.BouncyCastle.Cms;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace App.CalendarSync;

/// <summary>Lettura dei documenti da controllare prima della notifica: busta .p7m, PDF e suo testo.</summary>
internal static class LetturaDocumenti
{
    /// <summary>Il contenuto firmato di una busta CAdES (.p7m); null se non è una busta leggibile o non contiene il documento.</summary>
    internal static byte[]? ContenutoFirmato(byte[] p7m)
    {
        try
        {
            if (new CmsSignedData(p7m).SignedContent is not { } contenuto)
                return null;
            using var uscita = new MemoryStream();
            contenuto.Write(uscita);
            return uscita.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Il tratto da "%PDF-" all'ultimo "%%EOF" compreso; se non c'è, i dati così come sono.</summary>
    internal static byte[] TrattoPdf(byte[] dati)
    {
        string testo = Encoding.Latin1.GetString(dati);
        int inizio = testo.IndexOf("%PDF-", StringComparison.Ordinal);
        int fine = testo.LastIndexOf("%%EOF", StringComparison.Ordinal);
        return inizio >= 0 && fine > inizio ? dati.AsSpan(inizio, fine + 5 - inizio).ToArray() : dati;
    }

    /// <summary>Le righe di testo delle pagine del PDF; un PDF illeggibile solleva l'eccezione della libreria.</summary>
    internal static IEnumerable<string> RigheTesto(byte[] pdf)
    {
        using var documento = PdfDocument.Open(pdf);
        return documento.GetPages()
            .SelectMany(p => ContentOrderTextExtractor.GetText(p).Split('\n'))
            .Select(r => r.Trim())
            .ToList();
    }
}
