/*
 * Builds an attached CMS SignedData envelope with SHA-256 and an RSA signature algorithm
 * identifier, the content of a .p7m file. The signed attributes are assembled and DER-encoded,
 * their hash is wrapped in a DigestInfo and handed to the caller's callback, which returns the
 * signature. The result is then placed in a SignerInfo inside SignedData and an outer ContentInfo;
 * NomeFirmato gives the matching file name.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;

namespace PctCore.Notifiche;

/// <summary>Firma digitale CAdES: produce un file .p7m (CMS SignedData encapsulato).</summary>
public static class FirmaCades
{
    /// <summary>
    /// SHA-256 identifier with explicit NULL parameters, used both as digest algorithm in
    /// SignerInfo and SignedData and inside the DigestInfo that is signed.
    /// </summary>
    private static readonly AlgorithmIdentifier Sha256 =
        new(NistObjectIdentifiers.IdSha256, DerNull.Instance);

    /// <summary>Crea la busta CAdES-BES. La firma del digest è affidata a <paramref name="firmaDigestInfo"/>.</summary>
    public static byte[] Crea(byte[] contenuto, byte[] certificatoDer, Func<byte[], byte[]> firmaDigestInfo,
                              DateTime? quando = null)
    {
        // The certificate's issuer and serial are reused in the signing-certificate attribute and
        // in the signer identifier, so both point to the same certificate.
        X509CertificateStructure cert = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(certificatoDer));
        // Binds the signature to this certificate through the SHA-256 hash of its DER bytes.
        var essCert = new EssCertIDv2(SHA256.HashData(certificatoDer),
            new IssuerSerial(new GeneralNames(new GeneralName(cert.Issuer)), cert.SerialNumber));

        // quando lets the caller fix the signing time; by default it is the current UTC time.
        var attributi = new DerSet(new Attribute[]
        {
            new(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
            new(CmsAttributes.SigningTime, new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(quando ?? DateTime.UtcNow))),
            new(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(SHA256.HashData(contenuto)))),
            new(PkcsObjectIdentifiers.IdAASigningCertificateV2,
                new DerSet(new SigningCertificateV2(new EssCertIDv2[] { essCert })))
        });

        // The signature covers the DER encoding of the attribute set, not the content; the content
        // is bound only through the message digest attribute.
        byte[] daFirmare = attributi.GetEncoded(Asn1Encodable.Der);
        byte[] digestInfo = new DigestInfo(Sha256, SHA256.HashData(daFirmare)).GetEncoded(Asn1Encodable.Der);
        // The callback gets a ready DigestInfo, so it must sign these bytes as they are and not
        // hash them again.
        byte[] firma = firmaDigestInfo(digestInfo);

        var signer = new SignerInfo(
            new SignerIdentifier(new IssuerAndSerialNumber(cert.Issuer, cert.SerialNumber)),
            Sha256, attributi,
            new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance),
            new DerOctetString(firma), null);

        // The content is encapsulated and the signer certificate is included; no CRLs are added.
        var signedData = new SignedData(
            new DerSet(Sha256),
            new ContentInfo(CmsObjectIdentifiers.Data, new DerOctetString(contenuto)),
            new DerSet(cert), null,
            new DerSet(signer));

        return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
    }

    /// <summary>Nome da dare alla busta: "contratto.pdf" → "contratto.pdf.p7m".</summary>
    public static string NomeFirmato(string file) =>
        file.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase) ? file : file + ".p7m";
}
