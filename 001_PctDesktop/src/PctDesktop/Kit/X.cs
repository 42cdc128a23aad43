using System.Drawing;
using System.Windows.Forms;
using PttStile;

namespace PctDesktop;

/// <summary>Sezione titolata a tutta larghezza, alta quanto le righe che contiene in <see cref="A"/>, dall'alto in basso.</summary>
public class X : GroupPanel
{
    public readonly FlowLayoutPanel A = new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.White,
    };

    public X(string title, Glifo glyph) : base(title, glyph)
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        A.Location = new Point(Padding.Left, Padding.Top);
        Controls.Add(A);
    }
}
