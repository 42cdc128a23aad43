using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace PctCore;

/// <summary>Configurazione del client PCT (URL, timeout, cartella dei log).</summary>
public sealed class ConfigurazionePct
{
    /// <summary>Modello dell'endpoint del proxy PyCons (ufficio giudiziario e servizio nel path).</summary>
    public string ModelloUrl { get; set; } =
        "https://ext.processotelematico.giustizia.it/pda/pycons/{GL}/{SERVIZIO}";

    /// <summary>Modello dell'URL dei servizi.</summary>
    public string ModelloUrlServizi { get; set; } =
        "https://ext.processotelematico.giustizia.it/servizi/{SERVIZIO}";

    /// <summary>Indirizzo del PST da cui scaricare il certificato di un ufficio (segue il codice ufficio).</summary>
    public string UrlCertificatoUfficio { get; set; } =
        "https://servizipst.giustizia.it/PST/do/ufficiepda/uffici/ricerca/download.action?codiceUfficio=";

    /// <summary>Costruisce l'URL del proxy PyCons per il registro indicato.</summary>
    public string Url(string gl, Registro r) => ModelloUrl.Replace("{GL}", gl).Replace("{SERVIZIO}", r.ServizioProxy);

    /// <summary>Timeout delle operazioni.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(90);

    /// <summary>Protocolli TLS ammessi (predefinito: solo TLS 1.2).</summary>
    public SslProtocols Protocolli { get; set; } = SslProtocols.Tls12;

    /// <summary>Cartella per i log di trasporto (facoltativa).</summary>
    public string? CartellaLog { get; set; }
}
