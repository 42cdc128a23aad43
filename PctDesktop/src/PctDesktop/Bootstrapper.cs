using System.Net;
using System.Windows.Forms;

namespace PctDesktop;

/// <summary>Preparazione del processo prima che si apra una finestra.</summary>
internal static class Bootstrapper
{
    /// <summary>Stili visivi, rendering del testo GDI e TLS 1.2 per le connessioni HTTP.</summary>
    public static void Configure()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }
}
