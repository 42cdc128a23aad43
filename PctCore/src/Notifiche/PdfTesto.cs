using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace PctCore.Notifiche;

/// <summary>
/// Scrive un atto di solo testo come PDF A4: paragrafi a capo sulla larghezza della pagina, in grassetto o centrati,
/// con il titolo nelle informazioni del documento. Usa un carattere TrueType del sistema, che ha le lettere accentate.
/// </summary>
public static class PdfTesto
{
    private const double Margine = 56.7, Corpo = 11, Interlinea = 14.5;

    /// <summary>DejaVu Sans su Linux (fonts-dejavu-core), Arial su Windows.</summary>
    private static byte[] Carattere(bool grassetto)
    {
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        string[] nomi = grassetto
            ? ["/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf", Path.Combine(win, "arialbd.ttf")]
            : ["/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(win, "arial.ttf")];
        return File.ReadAllBytes(nomi.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("Nessun carattere TrueType per il PDF.", nomi[0]));
    }

    public static byte[] Crea(string titolo, IEnumerable<Paragrafo> paragrafi)
    {
        var doc = new PdfDocumentBuilder();
        doc.DocumentInformation.Title = titolo;
        var normale = doc.AddTrueTypeFont(Carattere(false));
        var grassetto = doc.AddTrueTypeFont(Carattere(true));
        PdfPageBuilder pagina = doc.AddPage(PageSize.A4);
        double larghezza = pagina.PageSize.Width - 2 * Margine, y = pagina.PageSize.Height - Margine;

        double Larghezza(string s, PdfDocumentBuilder.AddedFont f) =>
            s.Length == 0 ? 0 : pagina.MeasureText(s, Corpo, new PdfPoint(0, 0), f).Max(l => l.EndBaseLine.X);

        foreach (Paragrafo p in paragrafi)
        {
            var font = p.Grassetto ? grassetto : normale;
            y -= p.SpazioPrima;
            foreach (string riga in Righe(p.Testo, larghezza, s => Larghezza(s, font)))
            {
                if (y - Interlinea < Margine)
                {
                    pagina = doc.AddPage(PageSize.A4);
                    y = pagina.PageSize.Height - Margine;
                }
                y -= Interlinea;
                double x = p.Centrato ? Margine + (larghezza - Larghezza(riga, font)) / 2 : Margine;
                if (riga.Length > 0) pagina.AddText(riga, Corpo, new PdfPoint(x, y), font);
            }
        }
        return doc.Build();
    }

    /// <summary>Le righe del testo: a capo dove il testo va a capo, e tra le parole quando la riga supera la larghezza.</summary>
    private static IEnumerable<string> Righe(string testo, double larghezza, Func<string, double> misura)
    {
        foreach (string linea in testo.Replace("\r\n", "\n").Split('\n'))
        {
            string riga = "";
            foreach (string parola in linea.Split(' '))
            {
                string prova = riga.Length == 0 ? parola : riga + " " + parola;
                if (riga.Length > 0 && misura(prova) > larghezza)
                {
                    yield return riga;
                    riga = parola;
                }
                else riga = prova;
            }
            yield return riga;
        }
    }
}
