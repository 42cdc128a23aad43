namespace PctTests;

/// <summary>Answers the modal windows a form opens while a test acts, as a person at the screen would.</summary>
public static class Finestre
{
    /// <summary>
    /// Runs <paramref name="azione"/>, then pumps messages until <paramref name="fatto"/> holds; every modal window that
    /// opens meanwhile goes to <paramref name="risposta"/> (by default it is closed). Returns the windows' types in order.
    /// </summary>
    public static List<Type> Durante(Action azione, Func<bool> fatto, Func<Form, bool>? risposta = null, int millisecondi = 30000)
    {
        var viste = new List<Type>();
        var gestite = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (f.Modal && f.Visible && gestite.Add(f))
                {
                    viste.Add(f.GetType());
                    if (risposta?.Invoke(f) != true) f.Close();
                }
        };
        timer.Start();
        azione();
        Sta.Attendi(fatto, millisecondi);
        return viste;
    }

    /// <summary>The controls of <paramref name="c"/> and all those inside it.</summary>
    public static IEnumerable<Control> Tutti(Control c) => c.Controls.Cast<Control>().SelectMany(x => Tutti(x).Prepend(x));
}
