using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PttStile;

namespace PctDesktop;

/// <summary>Casella di ricerca arrotondata con la lente; il testo si legge e si ascolta su <see cref="aft"/>.</summary>
public class RuleSearchBox : Control
{
    public readonly TextBox aft = new() { BorderStyle = BorderStyle.None, BackColor = Color.White };

    public RuleSearchBox(string cueText)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        aft.Font = Theme.A(10f);
        aft.PlaceholderText = cueText;
        Controls.Add(aft);
        Size = new Size(260, 34);
        Margin = new Padding(4);
        aft.GotFocus += (_, _) => Invalidate();
        aft.LostFocus += (_, _) => Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        float s = Theme.A(this);
        int sinistra = (int)(32f * s), destra = (int)(10f * s);
        aft.SetBounds(sinistra, (Height - aft.Height) / 2, Math.Max(10, Width - sinistra - destra), aft.Height);
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); aft.Focus(); }
    protected override void OnClick(EventArgs e) { base.OnClick(e); aft.Focus(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.aey);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Theme.A(this);
        using (GraphicsPath path = Theme.A(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6f * s))
        {
            using (var b = new SolidBrush(BackColor)) g.FillPath(b, path);
            using (var p = new Pen(aft.Focused ? Theme.aex : Theme.D)) g.DrawPath(p, path);
        }
        float icona = 15f * s;
        IconFactory.A(g, Glifo.Cerca, new RectangleF(10f * s, (Height - icona) / 2f, icona, icona), Theme.e);
    }
}
