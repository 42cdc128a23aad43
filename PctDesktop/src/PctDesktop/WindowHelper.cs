using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PctDesktop;

/// <summary>
/// Finestre di lavoro accostate lato a lato sul monitor su cui cade la finestra chiamante.
/// </summary>
public static class WindowHelper
{
    // Posizione e ripristino delle finestre di altre applicazioni.
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint over, int x, int y, int w, int h, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    // Finestra in primo piano e processo a cui appartiene.
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processo);

    /// <summary>Sulla metà a sinistra o a destra dello schermo corrente.</summary>
    public static void DockToHalfScreen(Form form, bool sinistra)
    {
        Rectangle area = Screen.FromControl(form).WorkingArea;
        // Setting Bounds on a maximized form would not move it on screen, so the form is restored
        // first.
        form.WindowState = FormWindowState.Normal;
        // For a working area 1921 wide, the left half is x=Left, width 960. The right half starts
        // at Left+960.
        form.Bounds = new Rectangle(sinistra ? area.Left : area.Left + area.Width / 2, area.Top, area.Width / 2, area.Height);
    }

    /// <summary>Apre il documento con l'applicazione di sistema e mette quella finestra dall'altra parte rispetto a PctDesk.</summary>
    public static async Task OpenFileAndFocusAsync(Form form, string? file, string? cartella)
    {
        // With no usable path the user is asked for a file. Cancelling returns before PctDesk is
        // docked.
        if (file is null || !File.Exists(file))
        {
            using (OpenFileDialog dialogo = new()
            {
                Title = Localization.Texts.Or(),
                Filter = Localization.Texts.OS(),
                InitialDirectory = cartella ?? Localization.Texts.EmptyValue()
            })
            {
                if (dialogo.ShowDialog(form) != DialogResult.OK) return;
                file = dialogo.FileName;
            }
        }
        DockToHalfScreen(form, true);
        uint nostroProcesso = (uint)Environment.ProcessId;
        Process? processo;
        try
        {
            // UseShellExecute per aprire il file con l'app predefinita del sistema; Mono non lo fa per un
            // documento, e fuori da Windows lo apre il programma del desktop.
            processo = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })
                : ShellOpen.Open(file);
        }
        catch (Exception errore)
        {
            MessageBox.Show(form, Localization.Texts.Os() + errore.Message, form.Text);
            return;
        }
        // The process handle is released when this method ends.
        using Process? avviato = processo;
        // Without user32 (Linux, Mono) the document is open and the windows are left where they are.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;

        Rectangle area = Screen.FromControl(form).WorkingArea;
        // La finestra del documento appare dopo l'avvio del processo: si riprova fino a trovare
        // una finestra che non sia di PctDesk.
        for (int tentativo = 0; tentativo < 40; tentativo++)
        {
            await Task.Delay(250);
            // Prima la finestra principale del processo avviato; altrimenti quella in primo piano,
            // purché appartenga a un altro processo.
            nint finestra = IntPtr.Zero;
            try
            {
                // Exceptions from a process that is exiting are swallowed, so this try falls
                // through to the foreground window.
                if (processo is { HasExited: false }) { processo.Refresh(); finestra = processo.MainWindowHandle; }
            }
            catch { }
            if (finestra == IntPtr.Zero)
            {
                nint primoPiano = GetForegroundWindow();
                GetWindowThreadProcessId(primoPiano, out uint pid);
                // Windows owned by PctDesk are never chosen, so the app itself is not moved to the
                // right.
                if (primoPiano != IntPtr.Zero && pid != nostroProcesso) finestra = primoPiano;
            }
            if (finestra != IntPtr.Zero)
            {
                ShowWindow(finestra, 9); // SW_RESTORE se era ridotta a icona
                // Width minus half covers an odd pixel: 1921 gives 961. 0x40 is SWP_SHOWWINDOW.
                SetWindowPos(finestra, IntPtr.Zero, area.Left + area.Width / 2, area.Top, area.Width - area.Width / 2, area.Height, 0x40);
                return;
            }
        }
    }
}
