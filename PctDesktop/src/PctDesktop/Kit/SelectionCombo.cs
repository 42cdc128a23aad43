using System.Windows.Forms;

namespace PctDesktop;

/// <summary>Tendina di sola scelta, piatta, nel carattere del tema.</summary>
public class SelectionCombo : ComboBox
{
    public SelectionCombo()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        Font = Theme.Regular(9.5f);
        Margin = new Padding(4);
    }
}
