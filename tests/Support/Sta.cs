using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace PctTests;

/// <summary>
/// Runs the form tests one after another on one single-threaded apartment, as WinForms needs. It is one thread
/// for all of them because Mono's WinForms sends every await back to the first thread that made a UI context.
/// </summary>
public static class Sta
{
    private static readonly BlockingCollection<(Action Azione, TaskCompletionSource<bool> Fine)> Coda = new();

    static Sta()
    {
        var t = new Thread(() =>
        {
            foreach (var (azione, fine) in Coda.GetConsumingEnumerable())
            {
                try { azione(); fine.SetResult(true); }
                catch (Exception e) { fine.SetException(e); }
            }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    public static void Run(Action azione)
    {
        var fine = new TaskCompletionSource<bool>();
        Coda.Add((azione, fine));
        try { fine.Task.Wait(); }
        catch (AggregateException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
    }

    /// <summary>Lets the message loop run until <paramref name="fatto"/> holds or the time is up.</summary>
    public static bool Attendi(Func<bool> fatto, int millisecondi = 20000)
    {
        var fine = DateTime.Now.AddMilliseconds(millisecondi);
        while (!fatto() && DateTime.Now < fine) { Application.DoEvents(); Thread.Sleep(20); }
        return fatto();
    }
}
