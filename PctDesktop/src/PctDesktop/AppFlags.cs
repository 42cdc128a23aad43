/*
 * Holds two process-wide boolean switches, Deposito and Notifiche, as static properties over
 * private static fields. Both start false. Any code can read or change them, with no locking and
 * no change notification.
 */
namespace PctDesktop
{
    // Impostazioni globali dell'applicazione.
    public static class AppFlags
    {
        private static bool deposito;

        private static bool notifiche;

        public static bool Deposito
        {
            get
            {
                return deposito;
            }
            set
            {
                deposito = value;
            }
        }

        public static bool Notifiche
        {
            get
            {
                return notifiche;
            }
            set
            {
                notifiche = value;
            }
        }
    }
}
