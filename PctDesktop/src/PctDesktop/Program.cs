using System.Runtime.InteropServices;
using App.CalendarSync;
using PctCore.Dati;

namespace PctDesktop;

/// <summary>Punto d'ingresso del PctDesk.</summary>
internal static class Program
{
    /// <summary>
    /// WinForms dialogs and the message loop need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Bootstrapper.Configure();
        AppIcons.afa = 4;
        // This is registered before any window opens. An unhandled UI-thread exception shows a
        // warning, and the app keeps running.
        Application.ThreadException += (_, e) =>
            MessageBox.Show(Localization.Texts.OR() + e.Exception.Message, Localization.Texts.lR(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Pagina iniziale indicata sulla riga di comando.
        int indice = Array.IndexOf(args, Localization.Texts.bY());
        // The page is the argument after the flag. If the flag is last or absent, the page is
        // null.
        string? pagina = indice >= 0 && indice + 1 < args.Length ? args[indice + 1] : null;
        // La versione per il deposito si attiva da un comando di avvio o se il file di configurazione è presente.
        AppFlags.Deposito = args.Contains(Localization.Texts.by()) ||
            File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Localization.Texts.bZ(), Localization.Texts.bz(), Localization.Texts.CA()));
        AppFlags.Notifiche = AppFlags.Deposito;
        // Si verifica la licenza prima di aprire la finestra: senza una licenza valida non si entra nel Desk.
        License? licenza = null;
        LicenseManager? abbonamento = null;
        abbonamento = new LicenseManager();
        // The identity is checked only for a registered subscription. Main blocks on it before the
        // message loop starts.
        OperationResult? identita = abbonamento.Registrato ? abbonamento.cgu().GetAwaiter().GetResult() : null;
        if (identita is { Consentito: true })
            licenza = new License(true, Localization.Texts.EmptyValue(), abbonamento.A(identita));
        else
        {
            using (SubscriptionDialog licenze = new(abbonamento, identita))
            {
                // Cancelling or getting an invalid licence ends the program without creating
                // MainForm.
                if (licenze.ShowDialog() != DialogResult.OK || licenze.Licenza is not { Valida: true })
                    return;
                licenza = licenze.Licenza;
            }
        }
        Application.Run(new MainForm(pagina) { CercaItaliaAllAvvio = args.Contains(Localization.Texts.Ca()), Licenza = licenza, Abbonamento = abbonamento });
    }
}
