namespace PctCore.Notifiche;

/// <summary>Dati del notificante.</summary>
public static class Notificante
{
    /// <summary>Il nome con le iniziali maiuscole: "ROSSI MARIO" → "Rossi Mario", "D'ANGELO" → "D'Angelo".</summary>
    public static string Proprio(string nome)
    {
        char[] c = (nome ?? "").Trim().ToLowerInvariant().ToCharArray();
        for (int i = 0; i < c.Length; i++)
            if (i == 0 || c[i - 1] is ' ' or '\'' or '’' or '-') c[i] = char.ToUpperInvariant(c[i]);
        return new string(c);
    }
}
