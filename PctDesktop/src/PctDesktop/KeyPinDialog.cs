using System.Drawing;
using System.Windows.Forms;
using Localization;
using PctCore;
using PttStile;

namespace PctDesktop
{
    /// <summary>Richiesta PIN della chiavetta attiva, mostra la scheda identificativa della
    /// firma così l'operatore capisce quale dispositivo sta sbloccando.</summary>
    public sealed class KeyPinDialog : Form
    {
        readonly TextBox campoPin = new TextBox { UseSystemPasswordChar = true, Width = 220, Font = Theme.Regular(12) };

        /// <summary>
        /// Private, so the dialog is only built through Prompt.
        /// </summary>
        KeyPinDialog(InfoChiavetta info)
        {
            Text = Texts.IQ();
            Theme.Apply(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(20);

            var pannello = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                BackColor = Theme.PageBackground,
            };
            pannello.Controls.Add(CreateLabel(Texts.Iq(), Theme.Semibold(12)));
            pannello.Controls.Add(CreateLabel(Texts.IR() + info.Titolare));
            pannello.Controls.Add(CreateLabel(Texts.Ir() + info.CodiceFiscale));
            pannello.Controls.Add(CreateLabel(Texts.IS() + info.Dispositivo));
            pannello.Controls.Add(CreateLabel($"{Texts.Is()}{info.Scadenza.ToString(Texts.Y())}", null, Theme.Muted));
            pannello.Controls.Add(CreateLabel(Texts.IT(), Theme.Semibold(9.5f)));
            pannello.Controls.Add(campoPin);
            pannello.Controls.Add(CreateLabel(Texts.It(), null, Theme.Error));

            var ok = new GlyphButton(Texts.IU(), Glifo.Chiave) { Primary = true };
            var annulla = new GlyphButton(Texts.CancelLabel(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
            var bottoni = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 10, 0, 0), BackColor = Theme.PageBackground };
            bottoni.Controls.AddRange(new Control[] { ok, annulla });
            pannello.Controls.Add(bottoni);

            Controls.Add(pannello);
            // Enter acts as OK and Esc as cancel.
            AcceptButton = ok; CancelButton = annulla;
            // OK closes the dialog only when a PIN was typed, so it never returns an empty PIN; the
            // button carries no DialogResult, which Mono would act on before this handler runs.
            ok.Click += (sender, e) => { if (campoPin.Text.Length > 0) DialogResult = DialogResult.OK; else campoPin.Focus(); };
            // Focus is set on Shown because the field cannot take focus before the form is
            // visible.
            Shown += delegate { campoPin.Focus(); };
        }

        /// <summary>PIN richiesto per info, null se annullato.</summary>
        public static string Prompt(IWin32Window owner, InfoChiavetta info)
        {
            using (var dlg = new KeyPinDialog(info))
            {
                // Any result other than OK returns null, including closing from the title bar or
                // pressing Esc.
                if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
                var pin = dlg.campoPin.Text;
                // The PIN is read first, then the field is emptied before the dialog is disposed.
                dlg.campoPin.Clear();
                return pin;
            }
        }

        /// <summary>Etichetta di corpo con font e colore della palette.</summary>
        internal static Label CreateLabel(string text, Font font = null, Color? color = null) => new Label
        {
            Text = text, AutoSize = true,
            Font = font ?? Theme.Regular(9.5f), ForeColor = color ?? Theme.Text, Margin = new Padding(0, 0, 0, 6),
        };
    }
}
