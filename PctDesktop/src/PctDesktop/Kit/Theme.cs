using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PctDesktop;

/// <summary>
/// Tema dell'applicazione: caratteri, scala, tracciati arrotondati e colori.
/// Ogni carattere e ogni tracciato è nuovo a ogni chiamata: lo libera chi lo riceve.
/// </summary>
public static class Theme
{
    // Segoe UI dove c'è (Windows); altrove il sans-serif del sistema.
    private static readonly string famiglia = Installato("Segoe UI") ? "Segoe UI" : FontFamily.GenericSansSerif.Name;
    private static readonly bool semibold = Installato("Segoe UI Semibold");
    private static float? scala;

    private static bool Installato(string nome)
    {
        try { return FontFamily.Families.Any(f => f.Name == nome); } catch { return false; }
    }

    // Caratteri.
    public static Font Regular(float size) => new(famiglia, size);
    public static Font Regular(float size, FontStyle style) => new(famiglia, size, style);
    /// <summary>Seminero: Segoe UI Semibold se installato, altrimenti grassetto.</summary>
    public static Font Semibold(float size) => semibold ? new Font("Segoe UI Semibold", size) : new Font(famiglia, size, FontStyle.Bold);

    // Scala: 1 a 96 dpi, letta una volta dai dpi della grafica del controllo (o dello schermo se non ha ancora handle).
    public static float ScaleFactor(Control control)
    {
        if (scala is null)
        {
            try { using Graphics g = control.IsHandleCreated ? control.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero); scala = g.DpiX / 96f; }
            catch { scala = 1f; }
        }
        return scala.Value;
    }
    public static int Scale(Control control, float px) => (int)Math.Round(px * ScaleFactor(control));

    /// <summary>Rettangolo con angoli arrotondati di raggio <paramref name="radius"/>.</summary>
    public static GraphicsPath RoundedRectangle(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
        if (d <= 0f) { path.AddRectangle(r); return path; }
        path.AddArc(r.X, r.Y, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>Carattere e colori del tema su una finestra.</summary>
    public static void Apply(Form form)
    {
        form.Font = Regular(9.5f);
        form.BackColor = PageBackground;
        form.ForeColor = Text;
    }

    // Superfici e testo.
    public static readonly Color PageBackground = Color.FromArgb(243, 245, 248);   // sfondo di pagina e barre
    public static readonly Color Text = Color.FromArgb(31, 41, 55);        // testo
    public static readonly Color Muted = Color.FromArgb(107, 114, 128);     // testo secondario
    public static readonly Color Border = Color.FromArgb(222, 226, 232);     // filetti
    public static readonly Color SelectionBackground = Color.FromArgb(219, 234, 254);     // sfondo selezione
    public static readonly Color AlternateRow = Color.FromArgb(249, 250, 252);     // righe alterne
    public static readonly Color NeutralDot = Color.FromArgb(156, 163, 175);     // pallino neutro
    // Accento.
    public static readonly Color AccentDeep = Color.FromArgb(30, 64, 175);     // accento scuro
    public static readonly Color Info = Color.FromArgb(96, 165, 250);    // informazione
    public static readonly Color UnreadDot = Color.FromArgb(37, 99, 235);       // pallino non letto
    public static readonly Color Link = Color.FromArgb(37, 99, 235);       // scarica, collegamenti
    public static readonly Color ProgressFill = Color.FromArgb(59, 130, 246);      // riempimento avanzamento
    public static readonly Color NewEventBackground = Color.FromArgb(239, 246, 255);     // sfondo evento nuovo
    public static readonly Color HighlightText = Color.FromArgb(29, 78, 216);       // testo evento evidenziato
    public static readonly Color PositiveText = Color.FromArgb(4, 120, 87);        // testo esito positivo, scadenze
    // Successo: testo, fondo, bordo.
    public static readonly Color Success = Color.FromArgb(21, 128, 61);
    public static readonly Color SuccessBackground = Color.FromArgb(236, 253, 243);
    public static readonly Color SuccessBorder = Color.FromArgb(167, 223, 190);
    // Avviso: testo, fondo, bordo.
    public static readonly Color Alert = Color.FromArgb(180, 83, 9);
    public static readonly Color AlertBackground = Color.FromArgb(255, 251, 235);
    public static readonly Color AlertBorder = Color.FromArgb(252, 226, 150);
    // Errore: testo, fondo, bordo.
    public static readonly Color Error = Color.FromArgb(185, 28, 28);
    public static readonly Color ErrorBackground = Color.FromArgb(254, 242, 242);
    public static readonly Color ErrorBorder = Color.FromArgb(252, 202, 202);
}
