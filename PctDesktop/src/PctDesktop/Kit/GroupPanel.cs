/*
 * A white rounded panel that paints its own frame. When it has a title or a glyph, it adds a
 * 32-pixel header strip with the glyph, the title and a rule beneath. Impagina sets the top
 * padding to 38 scaled pixels when there is a header and to 10 otherwise, so docked children start
 * below the strip. It runs in the constructor and again whenever Text changes, followed by a
 * repaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PttStile;

namespace PctDesktop;

/// <summary>
/// Riquadro bianco arrotondato con titolo e glifo nella striscia in alto. I controlli agganciati
/// stanno dentro il margine interno, sotto il titolo. Cambiare <see cref="Control.Text"/> ridisegna il titolo.
/// </summary>
public class GroupPanel : Panel
{
    private readonly Glifo glyph;

    /// <summary>
    /// With no title and no glyph the panel gets no header strip and only the even 10-pixel
    /// padding.
    /// </summary>
    public GroupPanel() : this("", Glifo.Nessuno) { }

    public GroupPanel(string title, Glifo glyph)
    {
        this.glyph = glyph;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        ForeColor = Theme.Text;
        Margin = new Padding(4);
        Text = title;
        Impagina();
    }

    /// <summary>Il titolo è visibile (Panel lo nasconde al designer).</summary>
    [System.ComponentModel.Browsable(true)]
    public override string Text { get => base.Text; set => base.Text = value; }

    /// <summary>
    /// A glyph alone still counts as a header.
    /// </summary>
    private bool ConTitolo => Text.Length > 0 || glyph != Glifo.Nessuno;

    private void Impagina()
    {
        float s = Theme.ScaleFactor(this);
        int bordo = (int)(10f * s);
        // At scale 1.5 the padding is 15 on three sides and 57 on top when there is a header.
        Padding = new Padding(bordo, ConTitolo ? (int)(38f * s) : bordo, bordo, bordo);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Impagina();
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing with the parent's colour fills the corners outside the rounded frame.
        g.Clear(Parent?.BackColor ?? Theme.PageBackground);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Theme.ScaleFactor(this);
        using (GraphicsPath path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8f * s))
        {
            using (var b = new SolidBrush(BackColor)) g.FillPath(b, path);
            using (var p = new Pen(Theme.Border)) g.DrawPath(p, path);
        }
        if (!ConTitolo) return;
        float x = 12f * s, icona = 16f * s, striscia = 32f * s;
        if (glyph != Glifo.Nessuno)
        {
            // The glyph sits vertically centred in the strip, 2 scaled pixels lower, and the title
            // then starts 8 pixels after it.
            IconFactory.Draw(g, glyph, new RectangleF(x, (striscia - icona) / 2f + 2f * s, icona, icona), Theme.AccentDeep);
            x += icona + 8f * s;
        }
        // The title font is created for each paint and disposed; EndEllipsis cuts long titles, and
        // NoPrefix shows "&" literally.
        using (Font titolo = Theme.Semibold(10f))
            TextRenderer.DrawText(g, Text, titolo, new Rectangle((int)x, (int)(2f * s), Width - (int)x - (int)(10f * s), (int)striscia),
                Theme.Text, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The rule runs under the strip, 10 scaled pixels in from each side.
        using (var linea = new Pen(Theme.Border))
            g.DrawLine(linea, 10f * s, striscia + 2f * s, Width - 10f * s, striscia + 2f * s);
    }
}
