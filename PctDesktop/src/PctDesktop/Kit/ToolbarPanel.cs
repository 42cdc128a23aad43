/*
 * A left-docked strip that draws one square glyph cell per tab of a bound TabControl and selects
 * the tab whose cell is clicked. Cells stack from the top, and each is as tall as the strip's
 * scaled 52-unit width. Only the first min(tab count, glyph count) cells are drawn, clickable or
 * given a tooltip. Until Bind is called, only the right border is drawn and clicks do nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using PttStile;

namespace PctDesktop;

/// <summary>Striscia verticale di glifi agganciata a sinistra: un glifo per scheda, il clic la seleziona.</summary>
public class ToolbarPanel : Control
{
    private readonly ToolTip suggerimento = new();
    private TabControl? schede;
    private Glifo[] glifi = Array.Empty<Glifo>();

    public ToolbarPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        Dock = DockStyle.Left;
        Width = Theme.Scale(this, 52f);
    }

    /// <summary>Collega la striscia alle schede: il glifo i-esimo va alla scheda i-esima.</summary>
    public void Bind(TabControl tabs, Glifo[] glyphs)
    {
        schede = tabs;
        glifi = glyphs;
        // Repaints on every selection change, wherever it is made, so the highlighted cell follows
        // the tabs.
        tabs.SelectedIndexChanged += (_, _) => Invalidate();
        Invalidate();
    }

    private int Lato => Theme.Scale(this, 52f);

    /// <summary>
    /// Integer division of Y by the cell size gives the row: with Lato 52, Y = 120 gives 2. The
    /// result is -1 when nothing is bound or when the row lies past the last cell that has both a
    /// tab and a glyph.
    /// </summary>
    private int Indice(Point p) => schede is null || p.Y / Lato >= Math.Min(schede.TabCount, glifi.Length) ? -1 : p.Y / Lato;

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int i = Indice(e.Location);
        if (i >= 0) schede!.SelectedIndex = i;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = Indice(e.Location);
        string testo = i >= 0 ? schede!.TabPages[i].Text : "";
        // The tooltip is set only when its text changes, not on every mouse move; an empty text
        // clears it outside the cells.
        if (suggerimento.GetToolTip(this) != testo) suggerimento.SetToolTip(this, testo);
        Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        float s = Theme.ScaleFactor(this);
        using (var linea = new Pen(Theme.Border)) g.DrawLine(linea, Width - 1, 0, Width - 1, Height);
        if (schede is null) return;
        int lato = Lato;
        for (int i = 0; i < Math.Min(schede.TabCount, glifi.Length); i++)
        {
            bool scelta = schede.SelectedIndex == i;
            var cella = new Rectangle(0, i * lato, Width - 1, lato);
            if (scelta)
            {
                using (var fondo = new SolidBrush(Theme.SelectionBackground)) g.FillRectangle(fondo, cella);
                using (var barra = new SolidBrush(Theme.AccentDeep)) g.FillRectangle(barra, 0, cella.Y, (int)(3f * s), lato);
            }
            float icona = 22f * s;
            IconFactory.Draw(g, glifi[i], new RectangleF((Width - icona) / 2f, cella.Y + (lato - icona) / 2f, icona, icona), scelta ? Theme.AccentDeep : Theme.Muted);
        }
    }
}
