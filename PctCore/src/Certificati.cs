using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace PctCore;

/// <summary>Scelta del certificato di autenticazione della CNS incarico.</summary>
/// <remarks>
/// *Certificate selection for authentication on the CNS incarico token* — descrive un certificato trovato
/// nell'archivio di Windows, con il codice fiscale e l'indicazione se e' di autenticazione (non di firma).
/// </remarks>
public sealed record CertificatoUtente(X509Certificate2 Certificato, string CodiceFiscale, bool DiAutenticazione, string Motivo)
{
    public override string ToString() =>
        $"{CodiceFiscale}  {Certificato.GetNameInfo(X509NameType.SimpleName, false)}  " +
        $"scade {Certificato.NotAfter:dd/MM/yyyy}  {(DiAutenticazione ? "AUTENTICAZIONE" : "firma/altro")}  [{Motivo}]";
}

public static partial class Certificati
{
    private const string OidClientAuth = "1.3.6.1.5.5.7.3.2";
    /// <summary>
    /// Digit positions also accept L–V, the letters that replace digits in tax codes; the word
    /// boundaries reject a 16-character run inside a longer token.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{6}[0-9LMNPQRSTUV]{2}[A-Z][0-9LMNPQRSTUV]{2}[A-Z][0-9LMNPQRSTUV]{3}[A-Z]\b")]
    private static partial Regex RegexCf();
    private static partial Regex RegexCf() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);

    /// <summary>
    /// Elenca i certificati del magazzino CurrentUser che hanno chiave privata e validita' in corso.
    /// Per ciascuno indica se e' un certificato di *autenticazione* (EKU client auth, oppure key usage
    /// digitalSignature senza non-repudiation — criterio CNS) e il codice fiscale estratto dal soggetto.
    /// </summary>
    public static IReadOnlyList<CertificatoUtente> Candidati()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        var adesso = DateTime.Now;
        var lista = new List<CertificatoUtente>();
        foreach (var c in store.Certificates)
        {
            if (!c.HasPrivateKey) continue;
            if (c.NotAfter < adesso || c.NotBefore > adesso) continue;

            // il CF sta nel soggetto del certificato CNS (da solo oppure dopo "COGNOME NOME/")
            var cf = CodiceFiscale(c);
            if (cf is null) continue; // certificati TSA/SSL senza CF

            var (auth, motivo) = Valuta(c);
            lista.Add(new CertificatoUtente(c, cf, auth, motivo));
        }
        // Authentication certificates come first, then the latest expiry, so Scegli takes the
        // longest-lived match.
        return lista.OrderByDescending(x => x.DiAutenticazione).ThenByDescending(x => x.Certificato.NotAfter).ToList();
    }

    /// <summary>Sceglie il certificato di autenticazione da usare (preferendo quello del codice fiscale richiesto, se possibile).</summary>
    public static CertificatoUtente Scegli(string? codiceFiscale = null)
    {
        var elenco = Candidati();
        var autenticazione = elenco.Where(c => c.DiAutenticazione &&
            (string.IsNullOrWhiteSpace(codiceFiscale) || c.CodiceFiscale.Equals(codiceFiscale.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
        if (autenticazione.Count > 0) return autenticazione[0];
        // An empty list means no certificate had a tax code and private key; otherwise every
        // candidate is listed to show why none qualified.
        throw new InvalidOperationException(elenco.Count == 0
            ? "Nessun certificato con codice fiscale e chiave privata nell'archivio di Windows. Inserire la chiavetta e verificare che il software bit4id sia attivo."
            : "Nessun certificato di autenticazione trovato. Certificati presenti:\n  " + string.Join("\n  ", elenco));
    }

    /// <summary>
    /// Verifica che il certificato abbia una chiave privata *usabile* firmando un dato di prova.
    /// Se la chiave non e' utilizzabile, fallisce qui con un messaggio chiaro.
    /// </summary>
    public static string ProvaChiave(X509Certificate2 c)
    {
        var dati = System.Text.Encoding.ASCII.GetBytes("prova chiave PCT");
        try
        {
            // RSA is tried before ECDSA; the signature is discarded, and only a successful signing
            // counts.
            using var rsa = c.GetRSAPrivateKey();
            if (rsa is not null)
            {
                rsa.SignData(dati, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                return $"chiave RSA {rsa.KeySize} bit utilizzabile ({rsa.GetType().Name})";
            }
            using var ecdsa = c.GetECDsaPrivateKey();
            if (ecdsa is not null)
            {
                ecdsa.SignData(dati, System.Security.Cryptography.HashAlgorithmName.SHA256);
                return $"chiave EC utilizzabile ({ecdsa.GetType().Name})";
            }
            throw new InvalidOperationException("tipo di chiave non supportato");
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidOperationException("Windows non riesce a usare la chiave della chiavetta (" + ex.Message + "). " +
                "Verificare che la chiavetta sia inserita, che il PIN sia corretto e che il software bit4id sia aggiornato.", ex);
        }
    }

    public static string? CodiceFiscale(X509Certificate2 c)
    {
        // The subject is upper-cased first, so a lower-case tax code still matches the upper-case
        // pattern.
        var m = RegexCf().Match(c.Subject.ToUpperInvariant());
        return m.Success ? m.Value : null;
    }

    public static (bool auth, string motivo) Valuta(X509Certificate2 c)
    {
        // With no KeyUsage extension the flags are None, so only the EKU or a slash in the CN can
        // mark the certificate for authentication.
        var ku = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages ?? X509KeyUsageFlags.None;
        var eku = c.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        bool clientAuth = eku is not null && eku.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(o => o.Value == OidClientAuth);
        bool firma = ku.HasFlag(X509KeyUsageFlags.NonRepudiation);
        bool conSlash = c.GetNameInfo(X509NameType.SimpleName, false).Contains('/');
        // Order matters: client-auth EKU wins even with non-repudiation, and non-repudiation rules
        // a certificate out before the CN and digitalSignature checks.
        if (clientAuth) return (true, "EKU autenticazione client");
        if (firma) return (false, "certificato di firma (non ripudio)");
        if (conSlash) return (true, "CN in formato CNS");
        if (ku.HasFlag(X509KeyUsageFlags.DigitalSignature)) return (true, "firma digitale senza non ripudio");
        return (false, "uso non riconosciuto");
    }
}
