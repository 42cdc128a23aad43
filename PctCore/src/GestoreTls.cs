/*
 * Checks a server certificate's names against the host and carries HTTP/1.1 over the TLS streams
 * that ConnettiAsync opens. GestoreHttp11.SendAsync takes an idle connection for host:port from
 * the pool or opens a new one, then ScambiaAsync writes the request and reads status, headers and
 * body through the Connessione buffer. The connection goes back to the pool only when the response
 * allows keep-alive. A failure on a reused connection before the status line is retried once on a
 * fresh one, and every other failure becomes an HttpRequestException. The pool is shared by all
 * requests and every access to it holds a lock on _libere.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace PctCore;

public sealed partial class TlsChiavetta
{
    private sealed partial class ClientTls
    {
        /// <summary>
        /// Keeps the owner, host name and close callback for the rest of the class; the base
        /// receives a Bouncy Castle crypto object seeded by a new SecureRandom.
        /// </summary>
        public ClientTls(TlsChiavetta padre, string host, Action chiudi) : base(new BcTlsCrypto(new SecureRandom()))
        {
            _padre = padre;
            _host = host;
            _chiudi = chiudi;
        }
    }

    /// <summary>
    /// Nome ospite nel certificato: voci DNS (un solo livello di "*.") e IP dell'estensione subjectAltName; il CN
    /// solo se l'estensione manca.
    /// </summary>
    private static bool CorrispondeHost(X509Certificate2 c, string host)
    {
        // A trailing dot marks a fully qualified name, so "host.example." is compared as
        // "host.example".
        host = host.TrimEnd('.');
        // The certificate is parsed again with Bouncy Castle to read its subjectAltName entries; a
        // null result is taken to mean the extension is absent.
        var nomi = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(c.RawData).GetSubjectAlternativeNames();
        // Tags 2 and 7 are the dNSName and iPAddress choices of GeneralName, so e-mail, URI and
        // other entries are ignored; the CN is used only when the extension is missing, even if it
        // lists no DNS name.
        IEnumerable<string> voci = nomi is null
            ? [c.GetNameInfo(X509NameType.SimpleName, false)]
            : nomi.Where(n => n[0] is 2 or 7).Select(n => n[1]?.ToString() ?? "");
        foreach (string v in voci)
        {
            if (string.Equals(v, host, StringComparison.OrdinalIgnoreCase)) return true;
            // The wildcard covers exactly one label: "*.a.b" matches "x.a.b" because the host from
            // its first dot is ".a.b", but not "y.x.a.b", whose tail is ".x.a.b"; punto > 0 rules
            // out hosts with no dot or a leading dot.
            int punto = host.IndexOf('.');
            if (v.StartsWith("*.") && punto > 0 && string.Equals(v.Substring(1), host.Substring(punto), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// HTTP/1.1 sul flusso TLS di ConnettiAsync: richiesta, risposta (Content-Length, chunked o fino alla chiusura,
    /// gzip/deflate) e connessioni tenute aperte per il riuso (10 s di inattivita', 10 minuti di vita).
    /// </summary>
    private sealed class GestoreHttp11(TlsChiavetta padre) : HttpMessageHandler
    {
        /// <summary>
        /// One pooled TLS stream with its own read buffer; bytes already buffered belong to the
        /// next read, so every read of a response must go through LeggiAsync and never straight to
        /// Flusso.
        /// </summary>
        private sealed class Connessione(Stream flusso)
        {
            public readonly Stream Flusso = flusso;
            /// <summary>
            /// Aperta and Usata drive the age limits in Prendi: a connection is reused only if
            /// opened less than 10 minutes ago and returned less than 10 seconds ago.
            /// </summary>
            public readonly DateTime Aperta = DateTime.UtcNow;
            public DateTime Usata = DateTime.UtcNow;
            private readonly byte[] _buf = new byte[16384];
            private int _pos, _fine;

            /// <summary>
            /// Returns at most n bytes and no more than the buffer still holds, refilling it with a
            /// single read only when empty; 0 means the peer closed the stream, and callers needing
            /// an exact count must loop.
            /// </summary>
            public async Task<int> LeggiAsync(byte[] dest, int off, int n, CancellationToken ct)
            {
                if (_pos == _fine)
                {
                    _pos = 0;
                    _fine = await Flusso.ReadAsync(_buf, 0, _buf.Length, ct);
                    if (_fine == 0) return 0;
                }
                n = Math.Min(n, _fine - _pos);
                Buffer.BlockCopy(_buf, _pos, dest, off, n);
                _pos += n;
                return n;
            }

            /// <summary>
            /// Reads byte by byte up to LF and drops a trailing CR, decoding as Latin-1 so each
            /// byte maps to one char; returns null on a close before any byte and throws if the
            /// stream ends mid-line.
            /// </summary>
            public async Task<string?> RigaAsync(CancellationToken ct)
            {
                var riga = new MemoryStream();
                var b = new byte[1];
                while (await LeggiAsync(b, 0, 1, ct) == 1)
                {
                    if (b[0] == '\n') return Encoding.Latin1.GetString(riga.ToArray()).TrimEnd('\r');
                    riga.WriteByte(b[0]);
                }
                return riga.Length == 0 ? null : throw new IOException("Risposta HTTP troncata.");
            }

            /// <summary>
            /// Copies exactly n bytes into dest; long.MaxValue means "until the server closes",
            /// where a 0-byte read ends the copy normally instead of throwing.
            /// </summary>
            public async Task CopiaAsync(Stream dest, long n, CancellationToken ct)
            {
                var b = new byte[16384];
                bool finoAllaChiusura = n == long.MaxValue;
                for (int letti; n > 0; n -= letti)
                {
                    letti = await LeggiAsync(b, 0, (int)Math.Min(n, b.Length), ct);
                    if (letti == 0)
                    {
                        if (finoAllaChiusura) return;
                        throw new IOException("Connessione chiusa prima della fine della risposta.");
                    }
                    dest.Write(b, 0, letti);
                }
            }
        }

        /// <summary>
        /// Idle connections keyed by "host:port", used as a stack so Prendi takes the most recently
        /// returned one.
        /// </summary>
        private readonly Dictionary<string, List<Connessione>> _libere = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            Uri u = req.RequestUri!;
            string chiave = u.Host + ":" + u.Port;
            // The body is read once into memory so the same bytes can be sent again on the retry.
            byte[] corpo = req.Content is null ? [] : await req.Content.ReadAsByteArrayAsync();
            // At most two attempts: only the first may take a pooled connection, and the second,
            // reached only after RiusoFallito, always opens a new one.
            for (int tentativo = 1; ; tentativo++)
            {
                Connessione? c = tentativo == 1 ? Prendi(chiave) : null;
                bool riusata = c is not null;
                try
                {
                    c ??= new Connessione(await padre.ConnettiAsync(u.Host, u.Port, ct));
                    var (risposta, tieni) = await ScambiaAsync(c, req, corpo, ct, riusata);
                    // The connection goes back with Usata refreshed, so the 10-second idle limit
                    // counts from this response.
                    if (tieni) { c.Usata = DateTime.UtcNow; lock (_libere) Lista(chiave).Add(c); }
                    else c.Flusso.Dispose();
                    return risposta;
                }
                catch (Exception e)
                {
                    // The stream is disposed on any failure, so a broken connection is never put
                    // back in the pool.
                    c?.Flusso.Dispose();
                    // Caller cancellation surfaces as OperationCanceledException even when it
                    // showed up as an I/O error.
                    if (e is OperationCanceledException) throw;
                    if (ct.IsCancellationRequested) throw new OperationCanceledException(e.Message, e, ct);
                    // Una connessione riusata che il server ha gia' chiuso si riprova una volta su una nuova.
                    if (e is RiusoFallito && tentativo == 1) continue;
                    // The RiusoFallito wrapper is removed so the caller sees the original error.
                    var causa = e is RiusoFallito ? e.InnerException! : e;
                    throw new HttpRequestException(causa.Message, causa);
                }
            }
        }

        /// <summary>
        /// Raised only by ScambiaAsync, for errors up to the status line on a reused connection;
        /// SendAsync uses it to decide the single retry.
        /// </summary>
        private sealed class RiusoFallito(Exception e) : Exception(e.Message, e);

        /// <summary>
        /// Creates a key's list on first use; callers must already hold the lock on _libere.
        /// </summary>
        private List<Connessione> Lista(string chiave) =>
            _libere.TryGetValue(chiave, out var l) ? l : _libere[chiave] = new List<Connessione>();

        /// <summary>
        /// Pops from the end, disposing each connection idle for 10 s or more or open for 10
        /// minutes or more; one last used 12 s ago is closed and the next is tried, and null is
        /// returned once the list is empty.
        /// </summary>
        private Connessione? Prendi(string chiave)
        {
            lock (_libere)
            {
                var l = Lista(chiave);
                while (l.Count > 0)
                {
                    var c = l[l.Count - 1];
                    l.RemoveAt(l.Count - 1);
                    if (DateTime.UtcNow - c.Usata < TimeSpan.FromSeconds(10) && DateTime.UtcNow - c.Aperta < TimeSpan.FromMinutes(10)) return c;
                    c.Flusso.Dispose();
                }
                return null;
            }
        }

        /// <summary>
        /// Sends the request and reads the whole response into memory; the bool tells SendAsync
        /// whether the connection may be reused.
        /// </summary>
        private static async Task<(HttpResponseMessage, bool)> ScambiaAsync(Connessione c, HttpRequestMessage req, byte[] corpo,
            CancellationToken ct, bool riusata)
        {
            var testa = new StringBuilder();
            // The request line carries PathAndQuery, so a URI fragment is never sent.
            testa.Append($"{req.Method} {req.RequestUri!.PathAndQuery} HTTP/1.1\r\n");
            testa.Append($"Host: {req.Headers.Host ?? req.RequestUri.Authority}\r\n");
            // Host and Content-Length are left out here because both are written explicitly; a
            // multi-valued header becomes one line joined with ", ".
            foreach (var h in req.Headers.Where(h => h.Key != "Host").Concat(req.Content?.Headers.Where(h => h.Key != "Content-Length") ?? []))
                testa.Append($"{h.Key}: {string.Join(", ", h.Value)}\r\n");
            // Content-Length is always sent, 0 for an empty body, and Accept-Encoding is always
            // offered, which is why gzip and deflate bodies are decoded below.
            testa.Append($"Content-Length: {corpo.Length}\r\nAccept-Encoding: gzip, deflate\r\n\r\n");
            // Header text is Latin-1, one byte per char, joined with the body so the request goes
            // out in one write.
            byte[] richiesta = Encoding.Latin1.GetBytes(testa.ToString()).Concat(corpo).ToArray();

            string? stato;
            try
            {
                await c.Flusso.WriteAsync(richiesta, 0, richiesta.Length, ct);
                await c.Flusso.FlushAsync(ct);
                // Only errors up to the status line become RiusoFallito, and only on a reused
                // connection without cancellation; later errors mean the server already answered,
                // so they are not retried.
                stato = await c.RigaAsync(ct) ?? throw new IOException("Connessione chiusa dal server senza risposta.");
            }
            catch (Exception e) when (riusata && !ct.IsCancellationRequested) { throw new RiusoFallito(e); }

            // "HTTP/1.1 200 OK"
            string[] parti = stato.Split([' '], 3);
            // The split stops at three parts so a reason phrase with spaces stays whole: "HTTP/1.1
            // 404 Not Found" gives code 404 and "Not Found".
            if (parti.Length < 2 || !parti[0].StartsWith("HTTP/") || !int.TryParse(parti[1], out int codice))
                throw new IOException("Risposta HTTP non valida: " + stato);
            var intestazioni = new List<(string Nome, string Valore)>();
            // Headers end at the empty line or at a close; lines with no colon, or starting with
            // one, are skipped.
            for (string? riga; !string.IsNullOrEmpty(riga = await c.RigaAsync(ct));)
            {
                int dp = riga!.IndexOf(':');
                if (dp > 0) intestazioni.Add((riga.Substring(0, dp).Trim(), riga.Substring(dp + 1).Trim()));
            }
            // When a header name repeats, its last value wins.
            string? Valore(string nome) => intestazioni.LastOrDefault(h => h.Nome.Equals(nome, StringComparison.OrdinalIgnoreCase)).Valore;

            var dati = new MemoryStream();
            // Reuse is refused when Connection contains "close", or for an HTTP/1.0 reply that
            // does not ask for keep-alive.
            bool chiudi = (Valore("Connection") ?? "").IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0
                || parti[0] == "HTTP/1.0" && (Valore("Connection") ?? "").IndexOf("keep-alive", StringComparison.OrdinalIgnoreCase) < 0;
            // HEAD replies and 204, 304 and 1xx statuses carry no body, so nothing is read for
            // them.
            if (req.Method == HttpMethod.Head || codice is 204 or 304 || codice < 200) { }
            else if ((Valore("Transfer-Encoding") ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Ogni blocco: dimensione esadecimale (con eventuali estensioni dopo ';'), dati, CRLF; 0 chiude, poi i trailer.
                for (long n; (n = Convert.ToInt64((await c.RigaAsync(ct) ?? "0").Split(';')[0].Trim(), 16)) > 0;)
                {
                    // The chunk size is hex with any ";" extension cut off, so "1a;x=y" gives 26
                    // bytes; after the data the CRLF is consumed as an empty line, and a close
                    // while reading the size counts as the last chunk.
                    await c.CopiaAsync(dati, n, ct);
                    await c.RigaAsync(ct);
                }
                // Trailer lines are read and discarded up to the empty line so the next response
                // starts on a line boundary.
                while (!string.IsNullOrEmpty(await c.RigaAsync(ct))) { }
            }
            else if (long.TryParse(Valore("Content-Length"), out long lunghezza)) await c.CopiaAsync(dati, lunghezza, ct);
            else { await c.CopiaAsync(dati, long.MaxValue, ct); chiudi = true; }

            // Without chunked encoding or Content-Length the body ran to the close, so chiudi is
            // forced on and the connection is not pooled.
            byte[] body = dati.ToArray();
            string codifica = (Valore("Content-Encoding") ?? "").Trim().ToLowerInvariant();
            if (body.Length > 0 && codifica is "gzip" or "deflate")
            {
                // "deflate" in HTTP e' zlib: si saltano i 2 byte di intestazione quando ci sono.
                int salta = codifica == "deflate" && body.Length > 1 && (body[0] & 0x0F) == 8 && (body[0] * 256 + body[1]) % 31 == 0 ? 2 : 0;
                var sorgente = new MemoryStream(body, salta, body.Length - salta);
                using Stream d = codifica == "gzip" ? new GZipStream(sorgente, CompressionMode.Decompress) : new DeflateStream(sorgente, CompressionMode.Decompress);
                var piano = new MemoryStream();
                d.CopyTo(piano);
                body = piano.ToArray();
            }
            else codifica = "";

            var risposta = new HttpResponseMessage((HttpStatusCode)codice)
            {
                ReasonPhrase = parti.Length > 2 ? parti[2] : "",
                RequestMessage = req,
                Version = new Version(1, 1),
                Content = new ByteArrayContent(body),
            };
            // Framing headers are dropped because the body is now a complete array;
            // Content-Encoding is dropped only when the body was decoded, since codifica is
            // emptied otherwise.
            foreach (var (nome, valore) in intestazioni)
            {
                if (nome.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || nome.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                    || codifica.Length > 0 && nome.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                // A header the response collection rejects, such as Content-Type, is tried on the
                // content headers instead.
                if (!risposta.Headers.TryAddWithoutValidation(nome, valore)) risposta.Content.Headers.TryAddWithoutValidation(nome, valore);
            }
            return (risposta, !chiudi);
        }

        /// <summary>
        /// Disposing the handler closes every idle pooled stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                lock (_libere)
                {
                    foreach (var c in _libere.Values.SelectMany(l => l)) c.Flusso.Dispose();
                    _libere.Clear();
                }
            base.Dispose(disposing);
        }
    }
}
