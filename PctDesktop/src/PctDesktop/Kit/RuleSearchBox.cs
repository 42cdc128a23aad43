/*
 * Draws a rounded, bordered search field with a magnifier glyph and hosts a borderless TextBox
 * inside it. The outer control paints, and the inner box takes the typing. Focus changes on the
 * box trigger a repaint because the border colour depends on whether the box has focus. Clicks and
 * focus on the outer control are passed on to the box.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PttStile;

namespace PctDesktop;

/// <summary>Casella di ricerca arrotondata con la lente; il testo si legge e si ascolta su <see cref="Input"/>.</summary>
public class RuleSearchBox : Control
{
    public readonly TextBox Input = new() { BorderStyle = BorderStyle.None, BackColor = Color.White };

    public RuleSearchBox(string cueText)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        Input.Font = Theme.Regular(10f);
        Input.PlaceholderText = cueText;
        Controls.Add(Input);
        Size = new Size(260, 34);
        Margin = new Padding(4);
        Input.GotFocus += (_, _) => Invalidate();
        Input.LostFocus += (_, _) => Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        float s = Theme.ScaleFactor(this);
        // The 32-unit left inset leaves room for the 15-unit glyph drawn at 10. At scale 1 on the
        // default 260-wide control, the box is 260 - 32 - 10 = 218 pixels wide, and never less
        // than 10.
        int sinistra = (int)(32f * s), destra = (int)(10f * s);
        Input.SetBounds(sinistra, (Height - Input.Height) / 2, Math.Max(10, Width - sinistra - destra), Input.Height);
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Input.Focus(); }
    protected override void OnClick(EventArgs e) { base.OnClick(e); Input.Focus(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing with the parent's colour makes the corners outside the rounded path blend into
        // the surroundings.
        g.Clear(Parent?.BackColor ?? Theme.PageBackground);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Theme.ScaleFactor(this);
        using (GraphicsPath path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6f * s))
        {
            using (var b = new SolidBrush(BackColor)) g.FillPath(b, path);
            using (var p = new Pen(Input.Focused ? Theme.Info : Theme.Border)) g.DrawPath(p, path);
        }
        float icona = 15f * s;
        IconFactory.Draw(g, Glifo.Cerca, new RectangleF(10f * s, (Height - icona) / 2f, icona, icona), Theme.Muted);
    }
}
