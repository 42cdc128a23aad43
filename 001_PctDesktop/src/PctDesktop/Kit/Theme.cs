using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PctDesktop;

/// <summary>
/// Tema dell'applicazione: caratteri, scala, tracciati arrotondati e colori.
/// Ogni carattere e ogni tracciato è nuovo a ogni chiamata: lo libera chi lo riceve.
/// I nomi descrittivi rimandano ai membri brevi che reggono il valore.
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
    public static Font A(float size) => new(famiglia, size);
    public static Font A(float size, FontStyle style) => new(famiglia, size, style);
    /// <summary>Seminero: Segoe UI Semibold se installato, altrimenti grassetto.</summary>
    public static Font a(float size) => semibold ? new Font("Segoe UI Semibold", size) : new Font(famiglia, size, FontStyle.Bold);
    public static Font UiFont(float size) => A(size);
    public static Font UI(float size) => A(size);
    public static Font Regular(float size) => A(size);
    public static Font Semibold(float size) => a(size);

    // Scala: 1 a 96 dpi, letta una volta dai dpi della grafica del controllo (o dello schermo se non ha ancora handle).
    public static float A(Control control)
    {
        if (scala is null)
        {
            try { using Graphics g = control.IsHandleCreated ? control.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero); scala = g.DpiX / 96f; }
            catch { scala = 1f; }
        }
        return scala.Value;
    }
    public static int A(Control control, float px) => (int)Math.Round(px * A(control));
    public static int Scale(Control control, float px) => A(control, px);

    /// <summary>Rettangolo con angoli arrotondati di raggio <paramref name="radius"/>.</summary>
    public static GraphicsPath A(RectangleF r, float radius)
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
    public static void A(Form form)
    {
        form.Font = A(9.5f);
        form.BackColor = aey;
        form.ForeColor = E;
    }
    public static void Apply(Form form) => A(form);

    // Superfici e testo.
    public static readonly Color aey = Color.FromArgb(243, 245, 248);   // sfondo di pagina e barre
    public static Color PageBackground => aey;
    public static Color Background => aey;
    public static Color Panel => aey;
    public static readonly Color E = Color.FromArgb(31, 41, 55);        // testo
    public static readonly Color e = Color.FromArgb(107, 114, 128);     // testo secondario
    public static Color Muted => e;
    public static readonly Color D = Color.FromArgb(222, 226, 232);     // filetti
    public static readonly Color f = Color.FromArgb(219, 234, 254);     // sfondo selezione
    public static readonly Color G = Color.FromArgb(249, 250, 252);     // righe alterne
    public static readonly Color F = Color.FromArgb(156, 163, 175);     // pallino neutro
    // Accento.
    public static readonly Color aew = Color.FromArgb(30, 64, 175);     // accento scuro
    public static Color AccentDeep => aew;
    public static readonly Color aex = Color.FromArgb(96, 165, 250);    // informazione
    public static readonly Color l = Color.FromArgb(37, 99, 235);       // pallino non letto
    public static readonly Color m = Color.FromArgb(37, 99, 235);       // scarica, collegamenti
    public static readonly Color M = Color.FromArgb(59, 130, 246);      // riempimento avanzamento
    public static readonly Color N = Color.FromArgb(239, 246, 255);     // sfondo evento nuovo
    public static readonly Color n = Color.FromArgb(29, 78, 216);       // testo evento evidenziato
    public static readonly Color O = Color.FromArgb(4, 120, 87);        // testo esito positivo, scadenze
    // Successo: testo, fondo, bordo.
    public static readonly Color j = Color.FromArgb(21, 128, 61);
    public static Color Success => j;
    public static readonly Color i = Color.FromArgb(236, 253, 243);
    public static readonly Color J = Color.FromArgb(167, 223, 190);
    // Avviso: testo, fondo, bordo.
    public static readonly Color K = Color.FromArgb(180, 83, 9);
    public static Color Alert => K;
    public static readonly Color k = Color.FromArgb(255, 251, 235);
    public static readonly Color L = Color.FromArgb(252, 226, 150);
    // Errore: testo, fondo, bordo.
    public static readonly Color I = Color.FromArgb(185, 28, 28);
    public static readonly Color H = Color.FromArgb(254, 242, 242);
    public static readonly Color h = Color.FromArgb(252, 202, 202);
}
