/*
 * Builds a modal themed dialog with a label, a single-line text box and two buttons, shows it
 * centred on the owner, and returns the typed text only when OK is pressed. The form is disposed
 * on return, but the text is read before that.
 */
using System.Windows.Forms;
using PttStile;

namespace PctDesktop;

/// <summary>Richiesta di una riga di testo in una piccola finestra del tema.</summary>
public static class InputDialogs
{
    /// <summary>Il testo confermato, anche vuoto; null se la finestra è annullata.</summary>
    public static string? Prompt(IWin32Window owner, string title, string prompt, string initial)
    {
        using var form = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16),
        };
        Theme.Apply(form);
        // The box and the label's maximum width share the same scaled 360 units, so a long prompt
        // wraps at the box edge instead of widening the dialog.
        var testo = new TextBox { Text = initial, Width = Theme.Scale(form, 360f), Margin = new Padding(0, 6, 0, 10) };
        var ok = new GlyphButton(Localization.Texts.CN(), Glifo.Verifica) { Primary = true, DialogResult = DialogResult.OK };
        var annulla = new GlyphButton(Localization.Texts.CancelLabel(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
        var bottoni = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.PageBackground };
        bottoni.Controls.AddRange(new Control[] { ok, annulla });
        var colonna = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Theme.PageBackground };
        colonna.Controls.AddRange(new Control[] { new Label { Text = prompt, AutoSize = true, MaximumSize = new System.Drawing.Size(Theme.Scale(form, 360f), 0) }, testo, bottoni });
        form.Controls.Add(colonna);
        // Enter confirms and Escape cancels; any result other than OK, including closing the
        // window, gives null.
        form.AcceptButton = ok;
        form.CancelButton = annulla;
        return form.ShowDialog(owner) == DialogResult.OK ? testo.Text : null;
    }
}
