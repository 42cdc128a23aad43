/*
 * Adds a PlaceholderText extension property to TextBox: the text is kept per box in a weak table,
 * and on Windows it is also sent to the native control, at once if the handle exists or else when
 * it is created.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PctDesktop;

/// <summary>
/// <c>TextBox.PlaceholderText</c>, che net48 non ha. Su Windows diventa il suggerimento nativo
/// (EM_SETCUEBANNER); altrove (Mono) il valore è solo conservato.
/// </summary>
public static class PlaceholderTextShim
{
    /// <summary>
    /// Weak keys let a disposed box and its text be collected together.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, string> testi = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => testi.TryGetValue(box, out string? testo) ? testo : "";
            set
            {
                // Removed first because ConditionalWeakTable.Add throws when the key is already
                // present.
                testi.Remove(box);
                testi.Add(box, value ?? "");
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                if (box.IsHandleCreated) Suggerisci(box);
                else box.HandleCreated += (_, _) => Suggerisci(box);
            }
        }
    }

    private static void Suggerisci(TextBox box) => SendMessage(box.Handle, 0x1501, (IntPtr)1, box.PlaceholderText); // EM_SETCUEBANNER
}
