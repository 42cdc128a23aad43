using System.Windows.Forms;
using PttStile;

namespace PctDesktop;

/// <summary>Riquadro titolato che riempie lo spazio del contenitore.</summary>
public class DockedPanel : GroupPanel
{
    public DockedPanel() : this("", Glifo.Nessuno) { }

    public DockedPanel(string title, Glifo glyph) : base(title, glyph)
    {
        Dock = DockStyle.Fill;
    }
}
