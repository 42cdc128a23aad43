/*
 * A flat, owner-drawn button that paints a rounded shape with a glyph and text centred as one
 * block. Its colours come from the disabled, danger, primary, hollow or default state, in that
 * order of precedence. The size follows the text and glyph, scaled by Theme.ScaleFactor, and is
 * recomputed when the text or font changes while AutoSize is on. The hover flag and the style
 * setters only record state and invalidate; all drawing happens in OnPaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PttStile;

namespace PctDesktop;

/// <summary>
/// Pulsante piatto arrotondato con un glifo a sinistra del testo. Principale: pieno nel colore
/// d'accento; pericolo: pieno in rosso; vuoto: solo il bordo. Si misura da sé sul testo.
/// </summary>
public class GlyphButton : Button
{
    private Glifo glyph;
    /// <summary>
    /// sopra is true while the mouse is over the button; only OnPaint reads it.
    /// </summary>
    private bool primary, danger, hollow, sopra;

    public GlyphButton(string text, Glifo glyph)
    {
        this.glyph = glyph;
        Text = text;
        Font = Theme.Regular(9.5f);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        BackColor = Color.White;
        Cursor = Cursors.Hand;
        Margin = new Padding(4);
        AutoSize = true;
        // Sizes the button at once from its text and glyph.
        Size = GetPreferredSize(Size.Empty);
        // UserPaint hands all drawing to OnPaint; double buffering keeps hover repaints from
        // flickering.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public Glifo Glyph { get => glyph; set { glyph = value; Invalidate(); } }
    public bool Primary { get => primary; set { primary = value; Invalidate(); } }
    public bool Danger { get => danger; set { danger = value; Invalidate(); } }
    public bool Hollow { get => hollow; set { hollow = value; Invalidate(); } }

    public override Size GetPreferredSize(Size proposedSize)
    {
        float s = Theme.ScaleFactor(this);
        Size testo = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.SingleLine);
        int icona = glyph == Glifo.Nessuno ? 0 : (int)(22f * s);
        // At scale 1, a 60x15 text with a glyph gives a width of 60+22+26=108 and a height of
        // max(15+14, 32)=32.
        return new Size(testo.Width + icona + (int)(26f * s), Math.Max(testo.Height + (int)(14f * s), (int)(32f * s)));
    }

    /// <summary>
    /// A text change resizes first, so the new text fits, and then repaints.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); if (AutoSize) Size = GetPreferredSize(Size.Empty); Invalidate(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); if (AutoSize) Size = GetPreferredSize(Size.Empty); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); sopra = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); sopra = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing with the parent's colour fills the corners outside the rounded shape.
        g.Clear(Parent?.BackColor ?? Theme.PageBackground);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Theme.ScaleFactor(this);
        Color fondo, bordo, tinta;
        if (!Enabled) (fondo, bordo, tinta) = (Theme.AlternateRow, Theme.Border, Theme.NeutralDot);
        else if (danger) (fondo, bordo, tinta) = (Theme.Error, Theme.Error, Color.White);
        else if (primary) (fondo, bordo, tinta) = (Theme.AccentDeep, Theme.AccentDeep, Color.White);
        else if (hollow) (fondo, bordo, tinta) = (Color.Transparent, Theme.AccentDeep, Theme.AccentDeep);
        else (fondo, bordo, tinta) = (Color.White, Theme.Border, Theme.Text);
        // Hovering lightens the filled styles by 20% and gives the others the selection
        // background; a disabled button shows no hover.
        if (sopra && Enabled) fondo = (danger || primary) ? ControlPaint.Light(fondo, 0.2f) : Theme.SelectionBackground;
        // The half-pixel inset keeps the one-pixel border inside the control.
        using (GraphicsPath path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6f * s))
        {
            if (fondo != Color.Transparent) using (var b = new SolidBrush(fondo)) g.FillPath(b, path);
            // The border turns to Theme.Info while the button is focused and focus cues are shown.
            using (var p = new Pen(Focused && ShowFocusCues ? Theme.Info : bordo)) g.DrawPath(p, path);
        }
        float icona = glyph == Glifo.Nessuno ? 0f : 16f * s;
        Size testo = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.SingleLine);
        // For example, width 108, text 60 and glyph 16 give x = (108 - (60 + 16 + 6)) / 2 = 13.
        float x = (Width - (testo.Width + (icona > 0 ? icona + 6f * s : 0f))) / 2f;
        if (icona > 0) IconFactory.Draw(g, glyph, new RectangleF(x, (Height - icona) / 2f, icona, icona), tinta);
        // The text box is 2 pixels wider than the measured text, so the last character is not
        // clipped.
        var area = new Rectangle((int)(x + (icona > 0 ? icona + 6f * s : 0f)), 0, testo.Width + 2, Height);
        TextRenderer.DrawText(g, Text, Font, area, tinta, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
    }
}
