using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;

namespace PctCore;

/// <summary>
/// Connessione TLS mutua con il certificato client della chiavetta. La negoziazione TLS 1.2 la esegue qui il client
/// con BouncyCastle: la firma del CertificateVerify passa per il driver PKCS#11 e la chiave privata resta sulla
/// chiavetta.
/// </summary>
public sealed partial class TlsChiavetta
{
    private readonly Pkcs11 _token;
    private readonly CertificatoToken _cert;

    public TlsChiavetta(Pkcs11 token, CertificatoToken certificato)
    {
        _token = token;
        _cert = certificato;
        // PCT_CA_AGGIUNTIVA: file (PEM o DER) della CA di collaudo da accettare.
        if (Environment.GetEnvironmentVariable("PCT_CA_AGGIUNTIVA") is { Length: > 0 } ca) RadiciAggiuntive.Import(ca);
    }

    /// <summary>
    /// Gestore HTTP per HttpClient: ogni connessione passa per BouncyCastle TLS 1.2, che firma la prova di
    /// possesso per la chiavetta. System.Net.Http non espone il socket, quindi la negoziazione va fatta qui.
    /// Le connessioni restano allo stato aperto e sono riusate (Keep-Alive).
    /// </summary>
    public HttpMessageHandler Gestore() => new GestoreHttp11(this);

    /// <summary>
    /// Tempo massimo per ogni lettura e scrittura bloccante sul socket.
    /// </summary>
    public TimeSpan AttesaMassima { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Radici aggiuntive accettate nella verifica del certificato del server (per l'ambiente di collaudo, la cui CA
    /// non è nei depositi del sistema), senza controllo di revoca dei certificati.
    /// </summary>
    public X509Certificate2Collection RadiciAggiuntive { get; } = [];

    /// <summary>
    /// Soggetto e validità dell'ultimo certificato ricevuto dal server. Null finché la connessione non è stata
    /// negoziata.
    /// </summary>
    public string? UltimoServer { get; private set; }

    private sealed partial class ClientTls : DefaultTlsClient
    {
        private readonly TlsChiavetta _padre;
        private readonly string _host;
        private readonly Action _chiudi;

        /// <summary>
        /// TLS 1.3 would require RSA-PSS in CertificateVerify, which the PKCS#1 v1.5 signature made
        /// by the token cannot provide.
        /// </summary>
        protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.TLSv12.Only();

        /// <summary>
        /// The host name is encoded as ASCII, so an internationalised name must already be in its
        /// ASCII form.
        /// </summary>
        protected override IList<ServerName> GetSniServerNames() =>
        [
            new ServerName(NameType.host_name, Encoding.ASCII.GetBytes(_host)),
        ];

        public override TlsAuthentication GetAuthentication() =>
            new Autenticazione(_padre, _host, m_context, Crypto, _chiudi);
    }

    private sealed class Autenticazione : TlsAuthentication
    {
        private readonly TlsChiavetta _padre;
        private readonly string _host;
        private readonly TlsClientContext _contesto;
        private readonly TlsCrypto _crypto;
        private readonly Action _chiudi;

        public Autenticazione(TlsChiavetta padre, string host, TlsClientContext contesto, TlsCrypto crypto, Action chiudi)
        {
            this._padre = padre;
            this._host = host;
            this._contesto = contesto;
            this._crypto = crypto;
            this._chiudi = chiudi;
        }

        public void NotifyServerCertificate(TlsServerCertificate certificatoServer)
        {
            Certificate catena = certificatoServer.Certificate;
            List<byte[]> binari = Enumerable.Range(0, catena.Length)
                .Select(i => catena.GetCertificateAt(i).GetEncoded())
                .ToList();

            try
            {
                _padre.VerificaServer(_host, binari);
            }
            catch (ErrorePct ex)
            {
                // The socket is shut down in both directions before the alert propagates, so no
                // further handshake traffic follows a rejected certificate.
                _chiudi.Invoke();
                // The ErrorePct stays as the inner exception, which SpiegaAllarme shows instead of
                // the bare alert name.
                throw new TlsFatalAlert(AlertDescription.bad_certificate, ex.Message, ex);
            }
        }

        public TlsCredentials GetClientCredentials(Org.BouncyCastle.Tls.CertificateRequest richiesta)
        {
            // Only RSA is offered because the token signs with RSA PKCS#1. SHA-256 is tried first
            // and SHA-1 last, and the first one the server accepts wins.
            short[] preferenze = [HashAlgorithm.sha256, HashAlgorithm.sha384,
                HashAlgorithm.sha512, HashAlgorithm.sha1];
            IList<SignatureAndHashAlgorithm> supportate = richiesta.SupportedSignatureAlgorithms;
            SignatureAndHashAlgorithm? scelta = null;
            foreach (short hash in preferenze)
            {
                SignatureAndHashAlgorithm candidato = SignatureAndHashAlgorithm.GetInstance(hash, SignatureAlgorithm.rsa);
                // A null list means the server named no algorithms, so the first preference,
                // SHA-256, is taken.
                if (supportate is null || supportate.Contains(candidato))
                {
                    scelta = candidato;
                    break;
                }
            }
            if (scelta is null)
            {
                throw new TlsFatalAlert(AlertDescription.handshake_failure, "Nessun algoritmo di firma RSA accettato dal server.");
            }

            // Only the token's leaf certificate is sent, with no intermediates.
            Certificate cert = new([_crypto.CreateCertificate(_padre._cert.Certificato.RawData)]);
            // La chiave sulla chiavetta non si divide: la firma avviene dentro il token (RSA PKCS#1).
            TlsCryptoParameters parametri = new(_contesto);
            return new DefaultTlsCredentialedSigner(
                parametri, new FirmaChiavetta(_padre), cert, scelta);
        }
    }

    private sealed class FirmaChiavetta : TlsSigner
    {
        private readonly TlsChiavetta _padre;

        public FirmaChiavetta(TlsChiavetta padre) => this._padre = padre;

        public byte[] GenerateRawSignature(SignatureAndHashAlgorithm? algoritmo, byte[] hash)
        {
            byte[] materiale;
            if (algoritmo is null)
            {
                // TLS 1.1 e precedenti: la parte di hash della firma RSA PKCS#1 non ha ambiguità e la chiavetta la
                // riceve già pronta.
                materiale = hash;
            }
            else
            {
                DerObjectIdentifier codice = algoritmo.Hash switch
                {
                    HashAlgorithm.sha256 => NistObjectIdentifiers.IdSha256,
                    HashAlgorithm.sha384 => NistObjectIdentifiers.IdSha384,
                    HashAlgorithm.sha512 => NistObjectIdentifiers.IdSha512,
                    HashAlgorithm.sha1 => OiwObjectIdentifiers.IdSha1,
                    _ => throw new TlsFatalAlert(AlertDescription.internal_error, "hash non supportato"),
                };
                // The token signs raw PKCS#1 v1.5, so the hash must be wrapped in a DigestInfo
                // with its algorithm identifier. For SHA-256 the 32-byte hash becomes 51 bytes.
                materiale = new DigestInfo(new AlgorithmIdentifier(codice, DerNull.Instance), hash).GetEncoded("DER");
            }

            try
            {
                return _padre._token.FirmaRsaPkcs1(_padre._cert.Id, materiale, null);
            }
            catch (Exception ex)
            {
                // Any token failure aborts the handshake with internal_error, and the token's
                // message is kept.
                throw new TlsFatalAlert(AlertDescription.internal_error, "Firma sulla chiavetta non riuscita: " + ex.Message, ex);
            }
        }

        public TlsStreamSigner GetStreamSigner(SignatureAndHashAlgorithm? algoritmo) => null!;
    }

    /// <summary>
    /// Percorso interno dei servizi: lo stesso indirizzo interrogato in HTTP senza TLS, sulla stessa porta.
    /// </summary>
    public static Uri UrlInterno(string urlHttps)
    {
        Uri u = new(urlHttps);
        return u.Scheme == Uri.UriSchemeHttps
            ? new UriBuilder(u) { Scheme = Uri.UriSchemeHttp, Port = u.Port }.Uri
            : u;
    }

    /// <summary>
    /// Verifica la catena di certificati del server, senza controllo di revoca, e il nome ospite, e ne annota
    /// l'identità. Invocata durante la negoziazione di ogni connessione.
    /// </summary>
    internal void VerificaServer(string host, IReadOnlyList<byte[]> catena)
    {
        if (catena.Count == 0)
        {
            throw new ErrorePct("Il server non ha presentato un certificato.");
        }
        X509Certificate2 foglia = new(catena[0]);
        // This is set before any check, so a rejection can still report which certificate was
        // received.
        UltimoServer = $"{foglia.Subject}  (emesso da {foglia.Issuer}, scade {foglia.NotAfter:dd/MM/yyyy})";
        using X509Chain chain = new();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        foreach (byte[] intermedio in catena.Skip(1))
        {
            // Intermediates only help build the path and are never trusted as roots.
            chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(intermedio));
        }
        // Once any extra root is present, the chain must end in one of them: it replaces the
        // system roots entirely, and system-trusted servers are then rejected unless their root
        // is added too.
        if (RadiciAggiuntive.Count > 0)
        {
            chain.ChainPolicy.ExtraStore.AddRange(RadiciAggiuntive);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        }
        bool valida = chain.Build(foglia);
        string radice = chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint;
        if (!valida || RadiciAggiuntive.Count > 0 && !RadiciAggiuntive.Cast<X509Certificate2>().Any(r => r.Thumbprint == radice))
        {
            // Blank and repeated status texts are dropped, and the rest are joined with "; ".
            string motivo = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => s.Length > 0).Distinct());
            if (valida) motivo = "radice non tra quelle aggiunte";
            throw new ErrorePct("Certificato del server non attendibile: " + motivo, UltimoServer);
        }
        // The host name is checked only after the chain is trusted, so an untrusted chain is
        // reported first.
        if (!CorrispondeHost(foglia, host))
        {
            throw new ErrorePct("Il certificato del server non corrisponde a " + host + ".", UltimoServer);
        }
    }

    /// <summary>
    /// Apre la connessione TCP, negozia TLS con il certificato della chiavetta e restituisce il flusso cifrato.
    /// </summary>
    public async Task<Stream> ConnettiAsync(string host, int porta, CancellationToken ct)
    {
        Socket socket = new(SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true,
            ReceiveTimeout = (int)AttesaMassima.TotalMilliseconds,
            SendTimeout = (int)AttesaMassima.TotalMilliseconds,
        };
        try
        {
            using (ct.Register(socket.Dispose)) await socket.ConnectAsync(host, porta);
            // The stream owns the socket, so disposing the TLS stream also closes the socket.
            NetworkStream canale = new(socket, ownsSocket: true);

            TlsClientProtocol protocollo = new(canale);
            ClientTls client = new(this, host, () =>
            {
                try { socket.Shutdown(SocketShutdown.Both); } catch { /* già chiusa */ }
            });
            // Connect blocks. The token only prevents the handshake from starting, and once it is
            // running only the socket timeouts stop it.
            await Task.Run(() => protocollo.Connect(client), ct);

            // The socket is passed along so that cancellation can close it under a blocked read or
            // write.
            return new FlussoTls(protocollo.Stream, socket);
        }
        catch (TlsFatalAlert ex)
        {
            // No stream was returned to own the socket, so every failure path disposes it here.
            socket.Dispose();
            throw new ErrorePct("Connessione protetta rifiutata: " + SpiegaAllarme(ex), ex.ToString());
        }
        catch (TlsFatalAlertReceived ex)
        {
            // Allarme ricevuto dal server: AlertDescription è un numero di allarme TLS.
            socket.Dispose();
            throw new ErrorePct("Il server ha rifiutato la connessione protetta: " + SpiegaAllarme(ex.AlertDescription), ex.ToString());
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// La verifica del certificato del server lascia il motivo come eccezione interna del TlsFatalAlert: se c'è,
    /// si usa quello al posto della sola descrizione dell'allarme.
    /// </summary>
    private static string SpiegaAllarme(TlsFatalAlert ex) =>
        ex.InnerException is ErrorePct p ? p.Message : SpiegaAllarme(ex.AlertDescription);

    /// <summary>
    /// Alerts not listed fall back to BouncyCastle's own text for the number.
    /// </summary>
    private static string SpiegaAllarme(short a) => a switch
    {
        AlertDescription.bad_certificate => "certificato non accettato (bad_certificate)",
        AlertDescription.certificate_unknown => "certificato sconosciuto (certificate_unknown)",
        AlertDescription.unknown_ca => "autorita' di certificazione non riconosciuta (unknown_ca)",
        AlertDescription.handshake_failure => "negoziazione non riuscita (handshake_failure)",
        AlertDescription.access_denied => "accesso negato (access_denied)",
        AlertDescription.protocol_version => "versione TLS non supportata (protocol_version)",
        _ => AlertDescription.GetText(a),
    };

    private sealed class FlussoTls(Stream interno, Socket socket) : Stream
    {
        private Stream? _interno = interno;
        private Socket? _socket = socket;
        /// <summary>
        /// A value of -1 means no byte is held, and 0 to 255 is a byte read during a zero-length
        /// wait that is not yet delivered.
        /// </summary>
        private int _sospeso = -1;
        /// <summary>
        /// Reads are serialised so that the held byte and the TLS stream are never consumed
        /// concurrently.
        /// </summary>
        private readonly SemaphoreSlim _lettura = new(1, 1);

        /// <summary>
        /// Interrompe lettura e scrittura bloccanti quando il token va in annullamento, chiudendo il socket.
        /// </summary>
        private CancellationTokenRegistration Collega(CancellationToken ct)
        {
            // A token that can never cancel needs no registration, and the default registration
            // disposes as a no-op.
            if (!ct.CanBeCanceled)
            {
                return default;
            }
            return ct.Register(() =>
            {
                try { _socket?.Shutdown(SocketShutdown.Both); } catch { /* già chiuso */ }
                try { _socket?.Close(); } catch { /* già chiuso */ }
            });
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<byte> buffer)
        {
            _lettura.Wait();
            try { return LeggiInterno(buffer); }
            finally { _lettura.Release(); }
        }

        public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            await _lettura.WaitAsync(ct);
            try
            {
                using var reg = Collega(ct);
                // The TLS stream only blocks, so the read runs on the pool. Cancellation acts by
                // closing the socket, not through Task.Run.
                try { return await Task.Run(() => LeggiInterno(buffer.Span)); }
                catch (Exception ex) when (ct.IsCancellationRequested) { throw new OperationCanceledException("Lettura annullata", ex, ct); }
            }
            finally { _lettura.Release(); }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        /// <summary>
        /// Una lettura con buffer vuoto attende il primo byte disponibile e lo tiene da parte per la lettura
        /// successiva, senza segnalare la fine del flusso.
        /// </summary>
        private int LeggiInterno(Span<byte> buffer)
        {
            if (buffer.Length == 0)
            {
                // Si attende che arrivino dati, conservando il byte letto
                if (_sospeso < 0)
                {
                    int b = _interno!.ReadByte();
                    if (b < 0)
                    {
                        // The end of the stream was reached while waiting, so nothing is held and
                        // the next read also sees the end.
                        return 0;
                    }
                    _sospeso = b;
                }
                return 0;
            }
            // A held byte is returned alone, so a read after a zero-length wait yields exactly 1
            // byte and callers must keep reading.
            if (_sospeso >= 0)
            {
                buffer[0] = (byte)_sospeso;
                _sospeso = -1;
                return buffer.Length > 0 ? 1 : 0;
            }
            return _interno!.Read(buffer);
        }

        public override void Write(byte[] buffer, int offset, int count) => _interno!.Write(buffer, offset, count);
        public void Write(ReadOnlySpan<byte> buffer) => _interno!.Write(buffer);

        public async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            using var reg = Collega(ct);
            await Task.Run(() => _interno!.Write(buffer.Span));
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            return WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
        }

        public override void Flush() => _interno!.Flush();
        public override Task FlushAsync(CancellationToken ct) => Task.Run(_interno!.Flush, ct);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the TLS stream closes the NetworkStream and with it the socket.
                try { _interno!.Dispose(); } catch { /* stream TLS già chiuso */ }
                _lettura.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
