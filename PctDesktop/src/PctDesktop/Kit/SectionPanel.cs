using System.Drawing;
using System.Windows.Forms;
using PttStile;

namespace PctDesktop;

/// <summary>Sezione titolata a tutta larghezza, alta quanto le righe che contiene in <see cref="Rows"/>, dall'alto in basso.</summary>
public class SectionPanel : GroupPanel
{
    public readonly FlowLayoutPanel Rows = new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.White,
    };

    public SectionPanel(string title, Glifo glyph) : base(title, glyph)
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Rows.Location = new Point(Padding.Left, Padding.Top);
        Controls.Add(Rows);
    }
}
