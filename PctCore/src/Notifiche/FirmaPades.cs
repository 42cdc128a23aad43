/*
 * Signs a PDF in place of its original bytes by appending an incremental update that adds a
 * signature dictionary, an invisible signature widget on the first page and the updated /AcroForm
 * and /Annots entries, followed by a cross-reference section chained with /Prev. Firma writes
 * placeholders first, then patches the real /ByteRange and computes SHA-256 over the bytes it
 * covers. It hands that digest to Cms, which builds a detached CAdES signature through the
 * caller's signing callback, and writes the signature as hex into the reserved gap.
 * ImprontaCorretta and Firmato read the finished file back with regular expressions over its
 * Latin-1 text, so string indexes equal byte offsets.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;

namespace PctCore.Notifiche;

/// <summary>
/// Firma PAdES (ETSI.CAdES.detached) sul PDF dell'atto, appesa come modifica incrementale,
/// e verifica locale dell'impronta sui byte coperti dal /ByteRange.
/// </summary>
public static partial class FirmaPades
{
    /// <summary>
    /// Bytes reserved for the DER signature; /Contents holds twice this as hex digits, so 32768
    /// characters.
    /// </summary>
    private const int Spazio = 16 * 1024;

    /// <summary>Il nome del file firmato: aggiunge "_signed.pdf" se non c'è già.</summary>
    public static string NomeFirmato(string file) =>
        !file.EndsWith("_signed.pdf", StringComparison.OrdinalIgnoreCase)
            ? Path.ChangeExtension(file, null) + "_signed.pdf"
            : file;

    /// <summary>
    /// Appende al PDF, con una sezione incrementale e /Prev, il dizionario di firma, il campo
    /// /Sig sulla prima pagina e l'/AcroForm aggiornato; poi calcola il digest sul /ByteRange
    /// e scrive il CMS nello spazio riservato.
    /// </summary>
    public static byte[] Firma(byte[] pdf, byte[] certificatoDer,
        Func<byte[], byte[]> firmaDigestInfo, string nome, DateTime? quando = null)
    {
        var doc = new LettorePdf(pdf);
        // Any /Encrypt entry in the trailer makes signing stop before anything is built.
        if (doc.Trailer.Contains("/Encrypt"))
            throw new InvalidOperationException(
                "PDF cifrato o protetto da password: non ammesso (ST art. 15 e 26) e non firmabile.");
        var adesso = quando ?? DateTime.Now;
        // New object numbers start at the old /Size: with Size 20, the signature dictionary is 20,
        // the field is 21 and n ends at 22.
        int n = doc.Size, firma = n++, campo = n++;
        // Keyed by object number and sorted, so objects are written in ascending order, and a
        // later rewrite of the same object replaces the earlier one.
        var nuovi = new SortedDictionary<int, string>();
        // /AcroForm e /Fields: si aggiornano dove sono, si creano dove mancano.
        string NuovoAcro(string a)
        {
            // Fields may be missing, an indirect array (rewritten as its own object) or an inline
            // array (rewritten inside the AcroForm dictionary).
            string? fd = Dizionari.Valore(a, "Fields");
            if (fd is null) a = Dizionari.Imposta(a, "Fields", $"[{campo} 0 R]");
            else if (Riferimento(fd) is { } rf) nuovi[rf] = AggiungiAdArray(doc.Oggetto(rf), $"{campo} 0 R");
            else a = Dizionari.Imposta(a, "Fields", AggiungiAdArray(fd, $"{campo} 0 R"));
            // SigFlags 3 sets the PDF flags SignaturesExist and AppendOnly.
            return Dizionari.Imposta(a, "SigFlags", "3");
        }
        string root = doc.Dizionario(doc.Root);
        int primaPagina = doc.PrimaPagina();
        string pagina = doc.Dizionario(primaPagina);
        // PDF date with local offset, e.g. D:20240105093000+01'00'.
        string data = $"D:{adesso:yyyyMMddHHmmss}{Fuso(adesso)}";
        // The ByteRange placeholder has three ten-digit fields, so the real values written later
        // with D10 keep the same length and no offset moves. The zeros in /Contents reserve the
        // space the hex signature will fill.
        nuovi[firma] = "<<\n/Type /Sig\n/Filter /Adobe.PPKLite\n/SubFilter /ETSI.CAdES.detached\n" +
            $"/Name {Testo(nome)}\n/M ({data})\n/ByteRange [0 0000000000 0000000000 0000000000]\n" +
            $"/Contents <{new string('0', Spazio * 2)}>\n>>";
        // The name counts the /FT /Sig occurrences in the raw bytes: with one already present the
        // field is "Firma2".
        string nomeCampo = "Firma" + (1 + Regex
            .Matches(Encoding.Latin1.GetString(pdf), @"/FT\s*/Sig")
            .Count)
            .ToString();
        // A zero rectangle makes the widget invisible. /F 132 is Print (4) plus Locked (128).
        nuovi[campo] = $"<<\n/Type /Annot\n/Subtype /Widget\n/FT /Sig\n/Rect [0 0 0 0]\n/F 132\n" +
            $"/T ({nomeCampo})\n/V {firma} 0 R\n/P {primaPagina} 0 R\n>>";
        string? annots = Dizionari.Valore(pagina, "Annots");
        if (annots is null) nuovi[primaPagina] = Dizionari.Imposta(pagina, "Annots", $"[{campo} 0 R]");
        else if (Riferimento(annots) is { } annotsObj) nuovi[annotsObj] = AggiungiAdArray(doc.Oggetto(annotsObj), $"{campo} 0 R");
        else nuovi[primaPagina] = Dizionari.Imposta(pagina, "Annots", AggiungiAdArray(annots, $"{campo} 0 R"));
        string? acro = Dizionari.Valore(root, "AcroForm");
        if (acro is null) nuovi[doc.Root] = Dizionari.Imposta(root, "AcroForm", NuovoAcro("<< >>"));
        else if (Riferimento(acro) is { } acroObj) nuovi[acroObj] = NuovoAcro(doc.Dizionario(acroObj));
        else nuovi[doc.Root] = Dizionari.Imposta(root, "AcroForm", NuovoAcro(acro));
        using var buffer = new MemoryStream();
        buffer.Write(pdf);
        if (pdf[^1] != '\n' && pdf[^1] != '\r') buffer.WriteByte((byte)'\n');
        var posizioni = new SortedDictionary<int, long>();
        foreach (var (num, corpo) in nuovi)
        {
            posizioni[num] = buffer.Position;
            // Rewritten objects keep their existing generation number, and new ones get 0.
            buffer.Write(Encoding.Latin1.GetBytes($"{num} {(doc.Esiste(num) ? doc.Generazione(num) : 0)} obj\n{corpo}\nendobj\n"));
        }

        // Sezione compatibile col sorgente, /Prev in coda e identità del file conservate.
        int size = Math.Max(n, doc.Size);
        long offset = buffer.Position;
        string? id = Dizionari.Valore(doc.Trailer, "ID");
        string? info = Dizionari.Valore(doc.Trailer, "Info");
        // The new section uses the same kind of cross-reference as the source: a stream if the
        // source has one, a classic table otherwise.
        if (doc.XrefStream)
        {
            // Cross-reference stream con /W [1 4 2].
            int xref = size++;
            // The cross-reference stream lists itself, at the offset where its own object starts.
            posizioni[xref] = offset;
            var sezioni = Sezioni(posizioni.Keys);
            using var ms = new MemoryStream();
            foreach (var (prima, n2) in sezioni)
                for (int c = prima; c < prima + n2; c++)
                {
                    ms.WriteByte(1);
                    uint off = (uint)posizioni[c];
                    // Offset as 4 big-endian bytes, matching the middle width of /W [1 4 2]. Each
                    // entry starts with type 1, meaning an object in use.
                    ms.Write(new[] { (byte)(off >> 24), (byte)(off >> 16), (byte)(off >> 8), (byte)off });
                    ushort gen = (ushort)(c == xref || !doc.Esiste(c) ? 0 : doc.Generazione(c));
                    ms.Write(new[] { (byte)(gen >> 8), (byte)gen });
                }
            string indice = string.Join(" ", sezioni.Select(s => $"{s.Prima} {s.N}"));
            string dizionarioXref = $"{xref} 0 obj\n<<\n/Type /XRef\n/Size {size}\n/Index [{indice}]\n" +
                $"/W [1 4 2]\n/Root {doc.Root} 0 R\n" +
                (info is not null ? $"/Info {info}\n" : "") +
                (id is not null ? $"/ID {id}\n" : "") +
                $"/Prev {doc.StartXref}\n/Length {ms.Length}\n>>\nstream\n";
            buffer.Write(Encoding.Latin1.GetBytes(dizionarioXref));
            buffer.Write(ms.ToArray());
            buffer.Write(Encoding.Latin1.GetBytes("\nendstream\nendobj\n"));
        }
        else
        {
            var xref = new StringBuilder("xref\n");
            foreach (var (prima, n2) in Sezioni(posizioni.Keys))
            {
                xref.Append(CultureInfo.InvariantCulture, $"{prima} {n2}\n");
                for (int c = prima; c < prima + n2; c++)
                    xref.Append(CultureInfo.InvariantCulture, $"{posizioni[c]:D10} {(doc.Esiste(c) ? doc.Generazione(c) : 0):D5} n\r\n");
            }
            xref.Append(CultureInfo.InvariantCulture, $"trailer\n<<\n/Size {size}\n/Root {doc.Root} 0 R\n");
            if (info is not null) xref.Append($"/Info {info}\n");
            if (id is not null) xref.Append($"/ID {id}\n");
            xref.Append(CultureInfo.InvariantCulture, $"/Prev {doc.StartXref}\n>>\n");
            buffer.Write(Encoding.Latin1.GetBytes(xref.ToString()));
        }
        // startxref points at the new section just written, which makes the appended objects take
        // effect.
        buffer.Write(Encoding.Latin1.GetBytes($"startxref\n{offset}\n%%EOF\n"));
        var bytes = buffer.ToArray();

        int obj = (int)posizioni[firma];
        // The window is large enough to hold the whole signature dictionary, including its 32768
        // hex zeros.
        string oggetto = Encoding.Latin1.GetString(bytes, obj,
            Math.Min(bytes.Length - obj, Spazio * 2 + 600));
        // Adding the length of "/Contents " to the start of the match lands on the '<', so
        // contenuto is the offset of the opening bracket.
        int contenuto = obj + oggetto.IndexOf("/Contents <", StringComparison.Ordinal) + "/Contents ".Length;
        // The gap is the hex plus both angle brackets. With contenuto 1000 and a file of 34500
        // bytes, mancante is 33770 and the range is [0 0000001000 0000033770 0000000730].
        int mancante = contenuto + Spazio * 2 + 2;
        string intervalli = $"[0 {contenuto:D10} {mancante:D10} {bytes.Length - mancante:D10}]";
        int br = obj + oggetto.IndexOf("[0 0000000000 0000000000 0000000000]", StringComparison.Ordinal);
        // Overwrites the placeholder in place. This must happen before hashing, because the
        // /ByteRange itself lies inside the signed bytes.
        Encoding.Latin1.GetBytes(intervalli).CopyTo(bytes, br);

        byte[] digest;
        using (var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            // Hashes everything except the bracketed hex gap, in the same two pieces the
            // /ByteRange declares.
            h.AppendData(bytes, 0, contenuto);
            h.AppendData(bytes, mancante, bytes.Length - mancante);
            digest = h.GetHashAndReset();
        }

        var cms = Cms(digest, certificatoDer, firmaDigestInfo);
        if (cms.Length > Spazio)
            throw new InvalidOperationException($"Firma troppo grande ({cms.Length} byte) per lo spazio riservato.");
        // The hex goes right after '<'. Any unused zeros remain as padding, and a DER reader
        // ignores them.
        Encoding.Latin1.GetBytes(Convert.ToHexString(cms)).CopyTo(bytes, contenuto + 1);
        return bytes;
    }

    /// <summary>CAdES-BES DER: attributi minimi + SigningCertificateV2, SHA-256/RSA.</summary>
    public static byte[] Cms(byte[] digestPdf, byte[] certificatoDer, Func<byte[], byte[]> firmaDigestInfo)
    {
        // SHA-256 with explicit NULL parameters, used both as the digest algorithm and inside
        // DigestInfo.
        var sha = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
        var cert = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(certificatoDer));
        // SigningCertificateV2 binds the signature to this exact certificate through its SHA-256
        // hash plus issuer and serial number.
        var essCert = new EssCertIDv2(
            SHA256.HashData(certificatoDer),
            new IssuerSerial(new GeneralNames(new GeneralName(cert.Issuer)), cert.SerialNumber));
        var firmati = new DerSet(
            new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType,
                new DerSet(CmsObjectIdentifiers.Data)),
            new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest,
                new DerSet(new DerOctetString(digestPdf))),
            new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2,
                new DerSet(new SigningCertificateV2(essCert))));
        // The signature covers the DER SET encoding of the signed attributes, not the PDF digest
        // directly. The callback receives this DER DigestInfo, and its result is stored as the
        // sha256WithRSAEncryption signature value.
        var digestInfo = new DigestInfo(sha, SHA256.HashData(firmati.GetEncoded("DER"))).GetEncoded("DER");
        var firma = new SignerInfo(
            new SignerIdentifier(new IssuerAndSerialNumber(cert.Issuer, cert.SerialNumber)),
            sha, firmati,
            new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance),
            new DerOctetString(firmaDigestInfo(digestInfo)), null);
        // Detached: the encapsulated content has type data and no content. The signer certificate
        // is embedded.
        var signed = new SignedData(new DerSet(sha),
            new ContentInfo(CmsObjectIdentifiers.Data, null), new DerSet(cert), null,
            new DerSet(firma));
        return new ContentInfo(CmsObjectIdentifiers.SignedData, signed).GetEncoded("DER");
    }

    /// <summary>Vero se il PDF contiene un dizionario /Type /Sig seguito da un /ByteRange.</summary>
    public static bool Firmato(byte[] pdf) => RegexFirma().IsMatch(Encoding.Latin1.GetString(pdf));

    /// <summary>Ricalcola il digest sui byte coperti dall'ultimo /ByteRange e lo confronta con quello firmato.</summary>
    public static bool ImprontaCorretta(byte[] pdf)
    {
        var doc = Encoding.Latin1.GetString(pdf);
        // Only the last /ByteRange is checked, the one belonging to the most recent signature.
        var m = RegexByteRange().Matches(doc).LastOrDefault();   // si tiene l'ultima firma
        if (m is null) return false;
        var r = m.Groups.Cast<Group>().Skip(1).Select(g => long.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
        // The range must start at 0 and end at the end of the file, so a file with bytes appended
        // after signing fails here.
        if (r[0] != 0 || r[2] + r[3] != pdf.Length) return false;
        // Skips both angle brackets. Trailing padding zeros decode to zero bytes, which are left
        // after the single ASN.1 object that is read.
        byte[] cms = Convert.FromHexString(doc.Substring((int)r[1] + 1, (int)(r[2] - r[1] - 2)));
        using var asn1 = new Asn1InputStream(cms);
        var signedData = SignedData.GetInstance(ContentInfo.GetInstance(asn1.ReadObject()).Content);
        // Takes the messageDigest attribute of the first signer. Only this digest is compared; the
        // signature value itself is not checked.
        byte[] attesa = Asn1OctetString
            .GetInstance(SignerInfo.GetInstance(signedData.SignerInfos[0]).SignedAttrs
                .Cast<Asn1Encodable>().Select(Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance)
                .First(a => a.AttrType.Equals(CmsAttributes.MessageDigest)).AttrValues[0])
            .GetOctets();
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(pdf, 0, (int)r[1]);
        h.AppendData(pdf, (int)r[2], (int)r[3]);
        return h.GetHashAndReset().AsSpan().SequenceEqual(attesa);
    }

    /// <summary>
    /// Lazy match, so the nearest /ByteRange after the dictionary type is found.
    /// </summary>
    [GeneratedRegex(@"/Type\s*/Sig\b[\s\S]{0,400}?/ByteRange")]
    private static partial Regex RegexFirma();
    private static partial Regex RegexFirma() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);

    /// <summary>
    /// Captures the four numbers of a /ByteRange.
    /// </summary>
    [GeneratedRegex(@"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]")]
    private static partial Regex RegexByteRange();
    private static partial Regex RegexByteRange() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);

    private static string Fuso(DateTime t)
    {
        var off = TimeZoneInfo.Local.GetUtcOffset(t);
        // Hours and minutes are printed as absolute values behind one sign: UTC-03:30 gives
        // -03'30'.
        char segno = off < TimeSpan.Zero ? '-' : '+';
        return $"{segno}{Math.Abs(off.Hours):D2}'{Math.Abs(off.Minutes):D2}'";
    }

    /// <summary>Stringa PDF literal: i caratteri oltre Latin-1 diventano '?', le parentesi e le barre si proteggono.</summary>
    private static string Testo(string s) =>
        "(" + new string(s.Select(c => c > 255 ? '?' : c).ToArray())
            .Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)") + ")";

    /// <summary>Il numero dell'oggetto da un riferimento "9 0 R", o null se non è un riferimento.</summary>
    private static int? Riferimento(string v)
    {
        // "12 0 R" gives 12. An inline array such as "[1 0 R]" gives null.
        var m = RegexRif().Match(v.Trim());
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    [GeneratedRegex(@"^(\d+)\s+\d+\s+R$")]
    private static partial Regex RegexRif();
    private static partial Regex RegexRif() => GeneratedRegexAttribute.Di(System.Reflection.MethodBase.GetCurrentMethod()!);

    /// <summary>Aggiunge una voce in coda a un array PDF, o ne crea uno nuovo.</summary>
    private static string AggiungiAdArray(string array, string voce)
    {
        string v = array.Trim();
        int fine = v.LastIndexOf(']');
        // "[3 0 R ]" plus "21 0 R" gives "[3 0 R 21 0 R]". Input without ']' is replaced by a
        // one-entry array.
        return fine >= 0 ? v[..fine].TrimEnd() + " " + voce + "]" : "[" + voce + "]";
    }

    /// <summary>Numeri consecutivi raggruppati in sezioni del cross-reference: (prima, quanti).</summary>
    private static List<(int Prima, int N)> Sezioni(IEnumerable<int> numeri)
    {
        var risultato = new List<(int Prima, int N)>();
        // Sorted runs: {5, 20, 21, 22} gives (5,1) and (20,3), which is the subsection layout
        // shared by the cross-reference table and /Index.
        foreach (int n in numeri.OrderBy(x => x))
        {
            if (risultato.Count > 0 && risultato[^1].Prima + risultato[^1].N == n)
                risultato[^1] = (risultato[^1].Prima, risultato[^1].N + 1);
            else
                risultato.Add((n, 1));
        }
        return risultato;
    }
}
