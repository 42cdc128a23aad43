using System.Runtime.ExceptionServices;

namespace PctTests;

/// <summary>Runs a piece of a test on its own single-threaded apartment, as WinForms needs.</summary>
public static class Sta
{
    public static void Run(Action azione)
    {
        Exception? errore = null;
        var t = new Thread(() => { try { azione(); } catch (Exception e) { errore = e; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (errore is not null) ExceptionDispatchInfo.Capture(errore).Throw();
    }

    /// <summary>Lets the message loop run until <paramref name="fatto"/> holds or the time is up.</summary>
    public static bool Attendi(Func<bool> fatto, int millisecondi = 20000)
    {
        var fine = DateTime.Now.AddMilliseconds(millisecondi);
        while (!fatto() && DateTime.Now < fine) { Application.DoEvents(); Thread.Sleep(20); }
        return fatto();
    }
}
