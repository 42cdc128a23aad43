/*
 * A top-docked header that paints its title in a fixed 44-unit band and places a row of buttons
 * below it. The top padding equals the title band, so the fill-docked button row starts under the
 * title. The height is recomputed whenever a button is added or removed, and it grows by 48 units
 * only while the row holds at least one control.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PctDesktop;

/// <summary>
/// Testata di finestra agganciata in alto: il titolo (<see cref="Control.Text"/>) e, sotto, la fila
/// di pulsanti <see cref="ButtonPanel"/>, che occupa spazio solo se contiene qualcosa.
/// </summary>
public class SummaryForm : Panel
{
    public readonly FlowLayoutPanel ButtonPanel = new() { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White };

    public SummaryForm()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        Dock = DockStyle.Top;
        Controls.Add(ButtonPanel);
        ButtonPanel.ControlAdded += (_, _) => Impagina();
        ButtonPanel.ControlRemoved += (_, _) => Impagina();
        Impagina();
    }

    private void Impagina()
    {
        float s = Theme.ScaleFactor(this);
        int titolo = (int)(44f * s);
        Padding = new Padding((int)(12f * s), titolo, (int)(12f * s), 0);
        // Example at scale 1.5: 66 pixels with no buttons, and 66 + 72 = 138 with any.
        Height = titolo + (ButtonPanel.Controls.Count > 0 ? (int)(48f * s) : 0);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        float s = Theme.ScaleFactor(this);
        using (Font f = Theme.Semibold(13f))
            TextRenderer.DrawText(g, Text, f, new Rectangle((int)(16f * s), 0, Width - (int)(32f * s), (int)(44f * s)), Theme.Text,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The bottom border is drawn at Height - 1 so it stays inside the client area.
        using (var linea = new Pen(Theme.Border)) g.DrawLine(linea, 0, Height - 1, Width, Height - 1);
    }
}
