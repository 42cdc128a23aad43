/*
 * Exercises the card session: opening it with the PIN, a wrong PIN, a CAdES signature checked back
 * with BouncyCastle, and a REGINDE call made over the card's certificate. The tests share the
 * StandIns fixture through the collection, and each opens its own SessionePct and disposes it.
 */
using Org.BouncyCastle.Cms;
using PctCore;

namespace PctTests.Core;

[Collection("stand-ins")]
public class ChiavettaTests(StandIns s)
{
    [Fact]
    public void LaSessioneSiApreColPinELeggeIlCodiceFiscale()
    {
        using SessionePct sessione = s.Sessione();
        Assert.Equal(s.CodiceFiscale, sessione.CodiceFiscale);
        Assert.True(sessione.Collegata);
    }

    [Fact]
    public void UnPinErratoDaErrorePkcs11ColCodice()
    {
        using var token = new Pkcs11(Environment.GetEnvironmentVariable("PCT_PKCS11_MODULE")!);
        // A wrong PIN must surface as ErrorePkcs11 carrying the raw PKCS#11 return code, asserted
        // together with the PinErrato flag.
        var e = Assert.Throws<ErrorePkcs11>(() => token.Accedi("00000000"));
        Assert.Equal(0xA0u, e.Codice);
        Assert.True(e.PinErrato);
    }

    [Fact]
    public void LaFirmaCadesSiVerificaColCertificatoDiFirma()
    {
        using SessionePct sessione = s.Sessione();
        byte[] dati = "atto da firmare"u8.ToArray();
        // The CMS must hold one signer that verifies with its embedded certificate and carries the
        // original bytes as signed content. That certificate must match, byte for byte, the one
        // the session reports from CertificatoFirma.
        var cms = new CmsSignedData(sessione.FirmaCades(dati, () => s.Pin));
        SignerInformation firmatario = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        var certificato = cms.GetCertificates().EnumerateMatches(firmatario.SignerID).Cast<Org.BouncyCastle.X509.X509Certificate>().Single();
        Assert.True(firmatario.Verify(certificato));
        using var contenuto = new MemoryStream();
        cms.SignedContent.Write(contenuto);
        Assert.Equal(dati, contenuto.ToArray());
        Assert.Equal(sessione.CertificatoFirma()!.Certificato.RawData, certificato.GetEncoded());
    }

    [Fact]
    public async Task IlGatewayChiedeIlCertificatoEVedeQuelloDellaChiavetta()
    {
        using SessionePct sessione = s.Sessione();
        // REGINDE risponde per il codice fiscale dell'intestazione: la connessione e' passata con il certificato della chiavetta.
        SoggettoReginde? io = await sessione.Cliente.RegindePerCodiceAsync(sessione.CodiceFiscale);
        Assert.NotNull(io);
        Assert.Equal(s.CodiceFiscale, io!.CodiceFiscale, ignoreCase: true);
    }
}
