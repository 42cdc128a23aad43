/*
 * Opens a PIN-protected session on a PKCS#11 token and exposes an authenticated client together
 * with CAdES and PAdES signing. Apri finds the library and reads the first slot. It picks the
 * authentication certificate, asks for the PIN through the callback, logs in once and builds a
 * TLS-backed client. Each signing method chooses the signing certificate afresh and hands the
 * formatter a callback that signs on the token, passing pinFirma along. Dispose closes the client,
 * then the token.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using PctCore.Dati;
using PctCore.Notifiche;

namespace PctCore;

/// <summary>Identificazione della chiavetta collegata.</summary>
public sealed record InfoChiavetta(string Libreria, string Dispositivo, string Titolare, string CodiceFiscale,
    DateTime Scadenza, string Nome = "");

/// <summary>
/// Sessione sulla chiavetta collegata, aperta con il PIN: client autenticato con la chiavetta e firme digitali.
/// </summary>
public sealed class SessionePct : IDisposable
{
    /// <summary>
    /// The token behind both the TLS client and the signing calls. The session owns it and releases
    /// it in Dispose.
    /// </summary>
    private readonly Pkcs11 _token;

    public ClientePct    Cliente { get; }
    public InfoChiavetta Info    { get; }
    public string CodiceFiscale  => Info.CodiceFiscale;

    /// <summary>La sessione PKCS#11 e' ancora attiva: serve per firmare.</summary>
    public bool Collegata => _token.SessioneValida();

    /// <summary>
    /// Private, so a session can only come from Apri, after a successful login.
    /// </summary>
    private SessionePct(Pkcs11 token, ClientePct cliente, InfoChiavetta info)
    {
        _token = token;
        Cliente = cliente;
        Info = info;
    }

    // ---- firma digitale ----

    /// <summary>Il certificato di firma valido della chiavetta (prima quelli con non ripudio, poi il piu' recente).</summary>
    public CertificatoToken? CertificatoFirma() => _token.Certificati()
        .Where(c => !c.DiAutenticazione &&
                    string.Equals(c.CodiceFiscale, CodiceFiscale, StringComparison.OrdinalIgnoreCase) &&
                    c.Certificato.NotAfter > DateTime.Now)
        .OrderByDescending(c => c.Certificato.Extensions.OfType<X509KeyUsageExtension>()
                        .Any(k => k.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation)))
        .ThenByDescending(c => c.Certificato.NotAfter).FirstOrDefault();

    /// <summary>Busta p7m (CAdES-BES, contenuto incorporato) della propria chiavetta.</summary>
    public byte[] FirmaCades(byte[] contenuto, Func<string> pinFirma)
    {
        // With no valid signing certificate this throws before anything is asked of the token.
        var c = CertificatoFirma() ?? throw new InvalidOperationException(
            $"Sulla chiavetta non c'e' un certificato di firma digitale valido per {CodiceFiscale}.");
        // Crea gets the raw certificate and a callback that signs each digest with the token key
        // whose id is c.Id.
        return Notifiche.FirmaCades.Crea(contenuto, c.Certificato.RawData,
            di => _token.FirmaRsaPkcs1(c.Id, di, pinFirma));
    }

    /// <summary>PDF firmato (PAdES).</summary>
    public byte[] FirmaPades(byte[] pdf, Func<string> pinFirma)
    {
        var c = CertificatoFirma() ?? throw new InvalidOperationException(
            $"Sulla chiavetta non c'e' un certificato di firma digitale valido per {CodiceFiscale}.");
        // The signer's simple name is passed to FirmaPades together with the PDF.
        var nome = c.Certificato.GetNameInfo(X509NameType.SimpleName, false);
        return Notifiche.FirmaPades.Firma(pdf, c.Certificato.RawData,
            di => _token.FirmaRsaPkcs1(c.Id, di, pinFirma), nome);
    }

    /// <summary>
    /// Carica il token, prende il certificato di autenticazione (CNS), chiede il PIN e
    /// apre la sessione. libreria=null cerca il software della chiavetta sul PC.
    /// </summary>
    public static SessionePct Apri(Func<InfoChiavetta, string?> chiediPin,
                                   ConfigurazionePct? cfg = null, string? libreria = null,
                                   string? codiceFiscale = null)
    {
        // An explicit library path wins. Otherwise the search result is used, and a null result
        // becomes FileNotFoundException.
        var lib = libreria ?? Pkcs11.TrovaLibreria()
            ?? throw new FileNotFoundException("Libreria della chiavetta non trovata (es. C:\\Windows\\System32\\bit4xpki.dll): installare il software della chiavetta.");
        var token = new Pkcs11(lib);
        // Any failure from here on disposes the token and rethrows. On success the returned
        // session owns it.
        try
        {
            // Only the first slot is read, even when more tokens are inserted.
            var slot = token.Slot();
            if (slot.Count == 0) throw new InvalidOperationException("Nessuna chiavetta inserita.");

            var (desc, numero, tipo) = token.InfoToken(slot[0]);
            // Takes the first authentication certificate. A null codiceFiscale accepts any of
            // them, otherwise the tax code must match ignoring case.
            var auth = token.Certificati().FirstOrDefault(c => c.DiAutenticazione &&
                       (codiceFiscale is null || string.Equals(c.CodiceFiscale, codiceFiscale, StringComparison.OrdinalIgnoreCase)))
                ?? throw new InvalidOperationException("Sulla chiavetta non c'e' un certificato di autenticazione (CNS).");
            // CodiceFiscale falls back to empty when the certificate carries none, and Titolare is
            // the certificate's simple name.
            var info = new InfoChiavetta(
                lib, $"{desc} ({tipo}, n. {numero})",
                auth.Certificato.GetNameInfo(X509NameType.SimpleName, false),
                auth.CodiceFiscale ?? "", auth.Certificato.NotAfter, NomeTitolare(auth.Certificato));

            // The callback sees the token details before login. A null return means the user
            // cancelled.
            var pin = chiediPin(info) ?? throw new OperationCanceledException("Accesso annullato.");
            // Only wrong or blocked PIN errors are reworded. Other PKCS#11 errors reach the outer
            // catch unchanged.
            try { token.Accedi(pin); }
            catch (ErrorePkcs11 ex) when (ex.PinErrato || ex.PinBloccato)
            {
                throw new InvalidOperationException(ex.PinBloccato
                    ? "PIN bloccato: serve il PUK per sbloccarlo (software del produttore della chiavetta)."
                    : "PIN errato. Attenzione: dopo 3 tentativi errati la chiavetta si blocca. Per sicurezza non si riprova: riaprire il programma per un nuovo tentativo.");
            }

            var tls = new TlsChiavetta(token, auth);
            // ChiavettaCollegata receives a delegate, so the client can check later whether the
            // token session is still live.
            var cliente = new ClientePct(info.CodiceFiscale, tls, cfg)
                { ChiavettaCollegata = token.SessioneValida };
            return new SessionePct(token, cliente, info);
        }
        catch { token.Dispose(); throw; }
    }

    /// <summary>Nome e cognome del titolare, da SubjectName (2.5.4.42 givenName, 2.5.4.4 surname).</summary>
    private static string NomeTitolare(X509Certificate2 c)
    {
        // If a type repeats, the first one in the encoding wins.
        var dn = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(c).SubjectDN;
        // Example: given name "Anna" and no surname gives "Anna " after interpolation, which Trim
        // makes "Anna". If both are missing the result is empty.
        string nome = dn.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.GivenName).FirstOrDefault() ?? "";
        string cognome = dn.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.Surname).FirstOrDefault() ?? "";
        return ($"{nome} {cognome}").Trim();
    }

    public void Dispose()
    {
        // The client goes first because its TLS layer was built on the token.
        Cliente.Dispose();
        // Token disposal runs on a pool thread and is awaited for at most five seconds. If it
        // hangs, Dispose returns anyway while the disposal keeps running.
        Task.Run(_token.Dispose).Wait(TimeSpan.FromSeconds(5));
    }
}
