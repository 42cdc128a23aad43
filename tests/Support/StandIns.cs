using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PctCore;

namespace PctTests;

/// <summary>
/// The stand-ins the tests run against: the softhsm2 test card made by stubs/token/setup.sh and the ministry
/// gateway of stubs/gateway, started on a free port over a copy of its data (a test may change the copy).
/// </summary>
public sealed class StandIns : IDisposable
{
    public static readonly string Radice = TrovaRadice();
    public string Stato { get; } = Path.Combine(Radice, "stubs", "token", "state");
    public string Dati { get; } = Path.Combine(Path.GetTempPath(), "pct-gateway-" + Guid.NewGuid().ToString("N"));
    public int Porta { get; } = PortaLibera();
    public string Pin => Environment.GetEnvironmentVariable("PCT_PIN")!;
    public string CodiceFiscale => Environment.GetEnvironmentVariable("PCT_CF")!;
    private readonly Process _gateway;

    public StandIns()
    {
        Esegui("bash", Path.Combine(Radice, "stubs", "token", "setup.sh"), Stato);
        // env.sh: SOFTHSM2_CONF, PCT_PKCS11_MODULE, PCT_CA_AGGIUNTIVA, PCT_PIN, PCT_CF...
        foreach (string riga in File.ReadAllLines(Path.Combine(Stato, "env.sh")).Where(r => r.StartsWith("export ")))
        {
            string[] kv = riga.Substring(7).Split(['='], 2);
            if (!kv[1].Contains('$')) Environment.SetEnvironmentVariable(kv[0], kv[1].Trim('"'));
        }
        // Mono's file dialog opens on the desktop folder when the folder it remembers (~/.mono/mwf_config) is gone, and
        // refuses every name while that folder does not exist.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.GetTempPath());
        CopiaCartella(Path.Combine(Radice, "stubs", "gateway", "data"), Dati);
        _gateway = Avvia(Porta, Path.Combine("gateway", "gateway.py"), "--stato", Stato, "--port", Porta.ToString(), "--data", Dati);
    }

    /// <summary>Starts a stand-in of stubs/ (a Python script) and waits until it listens on <paramref name="porta"/>.</summary>
    public static Process Avvia(int porta, string script, params string[] argomenti)
    {
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(Radice, "stubs", script));
        foreach (string a in argomenti) psi.ArgumentList.Add(a);
        Process p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        AttendiPorta(porta);
        return p;
    }

    public ConfigurazionePct Configurazione(string? cartellaLog = null) => new()
    {
        ModelloUrl = $"https://localhost:{Porta}/pda/pycons/{{GL}}/{{SERVIZIO}}",
        ModelloUrlServizi = $"https://localhost:{Porta}/servizi/{{SERVIZIO}}",
        UrlCertificatoUfficio = $"https://localhost:{Porta}/PST/do/ufficiepda/uffici/ricerca/download.action?codiceUfficio=",
        CartellaLog = cartellaLog,
    };

    /// <summary>The card session against the gateway stand-in, without the pause the client keeps between ministry requests.</summary>
    public SessionePct Sessione(string? cartellaLog = null)
    {
        SessionePct sessione = SessionePct.Apri(_ => Pin, Configurazione(cartellaLog));
        sessione.Cliente.Ritmo = TimeSpan.Zero;
        return sessione;
    }

    public void Dispose()
    {
        try { _gateway.Kill(); } catch (InvalidOperationException) { }
        Directory.Delete(Dati, true);
    }

    /// <summary>Puts the desktop's file opener stand-in (stubs/shell) first on PATH, logging what it is asked to open.</summary>
    public static void Shell(string log)
    {
        string shell = Path.Combine(Radice, "stubs", "shell");
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(shell))
            Environment.SetEnvironmentVariable("PATH", shell + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("PCT_SHELL_LOG", log);
    }

    /// <summary>Points the program at the Thunderbird stand-in, logging its compose calls.</summary>
    public static void Thunderbird(string log)
    {
        Environment.SetEnvironmentVariable("PCT_THUNDERBIRD", Path.Combine(Radice, "stubs", "thunderbird", "thunderbird"));
        Environment.SetEnvironmentVariable("PCT_THUNDERBIRD_LOG", log);
    }

    public static void CopiaCartella(string da, string a)
    {
        foreach (string d in Directory.GetDirectories(da, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(d.Replace(da, a));
        Directory.CreateDirectory(a);
        foreach (string f in Directory.GetFiles(da, "*", SearchOption.AllDirectories))
            File.Copy(f, f.Replace(da, a), true);
    }

    public static string Esegui(string programma, params string[] argomenti)
    {
        var psi = new ProcessStartInfo(programma) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in argomenti) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string uscita = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{programma} {string.Join(" ", argomenti)}: {uscita}");
        return uscita;
    }

    public static int PortaLibera()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    public static void AttendiPorta(int porta)
    {
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", porta); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException($"Nessuno in ascolto sulla porta {porta}.");
    }

    private static string TrovaRadice()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "PctDesk.slnx"))) return d.FullName;
        throw new DirectoryNotFoundException("PctDesk.slnx");
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandIns>;
