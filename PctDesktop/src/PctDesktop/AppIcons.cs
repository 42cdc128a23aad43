using System.Drawing;

namespace PctDesktop;

/// <summary>
/// Le icone del programma. Manca la grafica: tutti i nomi rendono la stessa icona vuota, disegnata in codice.
/// </summary>
internal static class AppIcons
{
    /// <summary>Impostato all'avvio (Program.Main); nessuno lo legge.</summary>
    public static int afa;

    private static readonly Lazy<Icon> Vuota = new(() =>
    {
        using Bitmap bitmap = new(32, 32);
        return Icon.FromHandle(bitmap.GetHicon());
    });

    public static Icon Product() => Vuota.Value;

    public static Icon Main() => Vuota.Value;

    public static Icon a() => Vuota.Value;
}
