/*
 * Draws a small set of glyphs as GDI+ lines and shapes, with coordinates in a unit square mapped
 * onto the target rectangle, so one shape fits any size and colour. Draw is the core routine, and
 * it restores the caller's smoothing mode when it returns. Create renders through Draw into a new
 * bitmap, one pixel in from each edge. GlyphButton and GroupPanel call Draw directly while they
 * paint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using PttStile;

namespace PctDesktop;

/// <summary>Glifi vettoriali semplici disegnati con GDI+ nel riquadro dato, senza file di immagine.</summary>
public static class IconFactory
{
    /// <summary>Il glifo come immagine quadrata di <paramref name="px"/> pixel su fondo trasparente.</summary>
    public static Image Create(Glifo glyph, int px, Color color)
    {
        // The caller owns the returned bitmap and must dispose it.
        var bmp = new Bitmap(px, px);
        using Graphics g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The one-pixel inset keeps antialiased strokes inside the image; 16 pixels give a 14x14
        // area at (1, 1).
        Draw(g, glyph, new RectangleF(1f, 1f, px - 2f, px - 2f), color);
        return bmp;
    }

    public static void Draw(Graphics g, Glifo glyph, RectangleF r, Color color)
    {
        // Nessuno, or a rectangle with no area, draws nothing and leaves the smoothing mode
        // untouched.
        if (glyph == Glifo.Nessuno || r.Width <= 0f || r.Height <= 0f) return;
        // Coordinate in un quadrato unitario, riportate nel riquadro.
        PointF P(float x, float y) => new(r.X + x * r.Width, r.Y + y * r.Height);
        // In a 16-pixel box at (0, 0), R(0.1f, 0.1f, 0.55f, 0.55f) becomes an 8.8-pixel square at
        // (1.6, 1.6).
        RectangleF R(float x, float y, float w, float h) => new(r.X + x * r.Width, r.Y + y * r.Height, w * r.Width, h * r.Height);
        // The caller's mode is saved here and restored at the end, so drawing a glyph never
        // changes the Graphics state.
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The stroke is one eleventh of the box width, but at least 1.2: 16 pixels give about
        // 1.45, and 11 pixels or fewer give 1.2.
        using var pen = new Pen(color, Math.Max(1.2f, r.Width / 11f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        // Outlines a unit-square rectangle through R, with the same pen as every other stroke.
        void Riquadro(float x, float y, float w, float h) { RectangleF q = R(x, y, w, h); g.DrawRectangle(pen, q.X, q.Y, q.Width, q.Height); }
        switch (glyph)
        {
            case Glifo.Aggiorna:
                // An arc from -60 degrees sweeping 300 degrees leaves a gap at the upper right,
                // where the filled triangle sits as the arrowhead.
                g.DrawArc(pen, R(0.15f, 0.15f, 0.7f, 0.7f), -60f, 300f);
                g.FillPolygon(brush, new[] { P(0.62f, 0.05f), P(0.92f, 0.2f), P(0.64f, 0.38f) });
                break;
            case Glifo.Calendario:
                Riquadro(0.1f, 0.18f, 0.8f, 0.72f);
                g.DrawLine(pen, P(0.1f, 0.4f), P(0.9f, 0.4f));
                g.DrawLine(pen, P(0.32f, 0.08f), P(0.32f, 0.26f));
                g.DrawLine(pen, P(0.68f, 0.08f), P(0.68f, 0.26f));
                g.FillRectangle(brush, R(0.26f, 0.55f, 0.14f, 0.12f));
                g.FillRectangle(brush, R(0.6f, 0.55f, 0.14f, 0.12f));
                break;
            case Glifo.Carta:
                Riquadro(0.2f, 0.08f, 0.6f, 0.84f);
                // Text lines fall at y 0.3, 0.46, 0.62 and 0.78; the next step, 0.94, ends the
                // loop.
                for (float y = 0.3f; y < 0.8f; y += 0.16f) g.DrawLine(pen, P(0.32f, y), P(0.68f, y));
                break;
            case Glifo.Cartella:
                g.DrawPolygon(pen, new[] { P(0.08f, 0.2f), P(0.38f, 0.2f), P(0.48f, 0.32f), P(0.92f, 0.32f), P(0.92f, 0.82f), P(0.08f, 0.82f) });
                break;
            case Glifo.Cerca:
                g.DrawEllipse(pen, R(0.1f, 0.1f, 0.55f, 0.55f));
                g.DrawLine(pen, P(0.58f, 0.58f), P(0.9f, 0.9f));
                break;
            case Glifo.Chiave:
                g.DrawEllipse(pen, R(0.08f, 0.3f, 0.38f, 0.38f));
                g.DrawLine(pen, P(0.46f, 0.49f), P(0.92f, 0.49f));
                g.DrawLine(pen, P(0.78f, 0.49f), P(0.78f, 0.68f));
                g.DrawLine(pen, P(0.9f, 0.49f), P(0.9f, 0.64f));
                break;
            case Glifo.Corte:
                g.FillPolygon(brush, new[] { P(0.5f, 0.06f), P(0.92f, 0.3f), P(0.08f, 0.3f) });
                // Three columns under the filled pediment, with a base line beneath them.
                foreach (float x in new[] { 0.22f, 0.5f, 0.78f }) g.DrawLine(pen, P(x, 0.38f), P(x, 0.76f));
                g.DrawLine(pen, P(0.08f, 0.88f), P(0.92f, 0.88f));
                break;
            case Glifo.Documenti:
                g.DrawLines(pen, new[] { P(0.14f, 0.72f), P(0.14f, 0.1f), P(0.56f, 0.1f) });
                // An open corner behind suggests a second sheet, and a full sheet is drawn offset
                // to (0.3, 0.24).
                Foglio(g, pen, P, 0.3f, 0.24f);
                break;
            case Glifo.Documento:
                Foglio(g, pen, P, 0.2f, 0.08f);
                break;
            case Glifo.Esci:
                g.DrawLines(pen, new[] { P(0.5f, 0.12f), P(0.12f, 0.12f), P(0.12f, 0.88f), P(0.5f, 0.88f) });
                g.DrawLine(pen, P(0.36f, 0.5f), P(0.9f, 0.5f));
                g.DrawLines(pen, new[] { P(0.72f, 0.32f), P(0.9f, 0.5f), P(0.72f, 0.68f) });
                break;
            case Glifo.Google:
                g.DrawArc(pen, R(0.1f, 0.1f, 0.8f, 0.8f), 20f, 300f);
                g.DrawLine(pen, P(0.52f, 0.52f), P(0.9f, 0.52f));
                break;
            case Glifo.Impostazioni:
                for (int k = 0; k < 8; k++)
                {
                    double a = k * Math.PI / 4;
                    // Eight spokes at 45-degree steps run from radius 0.28 to 0.42 around the
                    // centre, outside the ring drawn next.
                    g.DrawLine(pen, P(0.5f + 0.28f * (float)Math.Cos(a), 0.5f + 0.28f * (float)Math.Sin(a)), P(0.5f + 0.42f * (float)Math.Cos(a), 0.5f + 0.42f * (float)Math.Sin(a)));
                }
                g.DrawEllipse(pen, R(0.24f, 0.24f, 0.52f, 0.52f));
                g.DrawEllipse(pen, R(0.41f, 0.41f, 0.18f, 0.18f));
                break;
            case Glifo.Letto:
                g.DrawEllipse(pen, R(0.08f, 0.08f, 0.84f, 0.84f));
                g.DrawLines(pen, new[] { P(0.3f, 0.52f), P(0.45f, 0.66f), P(0.72f, 0.36f) });
                break;
            case Glifo.Licenza:
                Riquadro(0.08f, 0.14f, 0.84f, 0.56f);
                g.DrawLine(pen, P(0.2f, 0.32f), P(0.56f, 0.32f));
                g.DrawLine(pen, P(0.2f, 0.5f), P(0.46f, 0.5f));
                g.FillEllipse(brush, R(0.6f, 0.5f, 0.26f, 0.26f));
                g.DrawLines(pen, new[] { P(0.64f, 0.92f), P(0.73f, 0.74f), P(0.82f, 0.92f) });
                break;
            case Glifo.Salva:
                g.DrawPolygon(pen, new[] { P(0.1f, 0.1f), P(0.74f, 0.1f), P(0.9f, 0.26f), P(0.9f, 0.9f), P(0.1f, 0.9f) });
                Riquadro(0.28f, 0.1f, 0.4f, 0.24f);
                Riquadro(0.26f, 0.56f, 0.48f, 0.34f);
                break;
            case Glifo.Scarica:
                g.DrawLine(pen, P(0.5f, 0.08f), P(0.5f, 0.62f));
                g.DrawLines(pen, new[] { P(0.28f, 0.42f), P(0.5f, 0.64f), P(0.72f, 0.42f) });
                g.DrawLines(pen, new[] { P(0.1f, 0.7f), P(0.1f, 0.9f), P(0.9f, 0.9f), P(0.9f, 0.7f) });
                break;
            case Glifo.Segnale:
                g.FillEllipse(brush, R(0.2f, 0.2f, 0.6f, 0.6f));
                break;
            case Glifo.Stop:
                // The filled square's corner radius is 10% of the box width.
                using (GraphicsPath quadrato = Theme.RoundedRectangle(R(0.16f, 0.16f, 0.68f, 0.68f), r.Width * 0.1f)) g.FillPath(brush, quadrato);
                break;
            case Glifo.TuttiLetti:
                g.DrawLines(pen, new[] { P(0.04f, 0.52f), P(0.22f, 0.7f), P(0.56f, 0.3f) });
                g.DrawLines(pen, new[] { P(0.4f, 0.62f), P(0.48f, 0.7f), P(0.92f, 0.3f) });
                break;
            case Glifo.Verifica:
                g.DrawLines(pen, new[] { P(0.14f, 0.52f), P(0.4f, 0.76f), P(0.88f, 0.26f) });
                break;
        }
        g.SmoothingMode = mode;
    }

    // Foglio con l'angolo piegato e le righe del testo, dall'angolo (x, y) fino al bordo del glifo.
    private static void Foglio(Graphics g, Pen pen, Func<float, float, PointF> P, float x, float y)
    {
        // The right edge is capped at 0.9: from x 0.2 it is 0.8, and from x 0.3 it is 0.9.
        float right = Math.Min(x + 0.6f, 0.9f), bottom = 0.92f;
        // The outline cuts a 0.2-wide corner at the top right for the fold.
        g.DrawPolygon(pen, new[] { P(x, y), P(right - 0.2f, y), P(right, y + 0.2f), P(right, bottom), P(x, bottom) });
        // The fold marks go from the cut's top point down and across to the right edge.
        g.DrawLines(pen, new[] { P(right - 0.2f, y), P(right - 0.2f, y + 0.2f), P(right, y + 0.2f) });
        // Text lines start 0.34 below the top and stay 0.08 above the bottom; from y 0.24 they
        // fall at 0.58 and 0.72.
        for (float ly = y + 0.34f; ly < bottom - 0.08f; ly += 0.14f) g.DrawLine(pen, P(x + 0.12f, ly), P(right - 0.12f, ly));
    }
}
