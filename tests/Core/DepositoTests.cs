/*
 * Tests filing preparation: the encrypted envelope built from a request, DatiAtto with a
 * co-counsel, MIME part parsing, refusal of a disallowed file type, the court fee table, and
 * matching PEC receipts in a local mailbox to a filing. PreparaAsync takes the office certificate
 * and a signing callback. The tests either sign on the card or pass a callback that throws.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using PctCore;
using PctCore.Dati;
using PctCore.Deposito;
using PctCore.Notifiche;

namespace PctTests.Core;

[Collection("stand-ins")]
public class DepositoTests(StandIns s)
{
    public static string NuovaCartella()
    {
        string d = Path.Combine(Path.GetTempPath(), "pct-deposito-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Pdf(string cartella, string nome)
    {
        string p = Path.Combine(cartella, nome);
        // Writes a real one-paragraph PDF through PdfTesto, because the act is later signed and
        // compared byte for byte after decryption.
        File.WriteAllBytes(p, PdfTesto.Crea(nome, [new Paragrafo("Atto di prova " + nome, false, false, 0)]));
        return p;
    }

    public static Fascicolo Causa() => new()
        { Corte = "Tribunale di Roma", Registro = "CC", Numero = "398-4", Anno = "2024", Proponente = "ROSSI MARIO", Resistente = "BIANCHI SPA" };

    /// <summary>
    /// Uses the Memoria183 type of the CC register. The envelope goes into a busta subfolder, where
    /// the format test looks for Atto.enc.
    /// </summary>
    private RichiestaDeposito Richiesta(string cartella, params string[] allegati) => new()
    {
        Tipo = DatiAtto.Tipi("CC").First(t => t.Elemento == "Memoria183"),
        Fascicolo = Causa(),
        CodiceUfficio = "0580910098",
        AttoPrincipale = Pdf(cartella, "memoria.pdf"),
        Allegati = allegati,
        Cartella = Path.Combine(cartella, "busta"),
    };

    /// <summary>
    /// Read from disk on each access. Its private key is ufficio.p8, which the envelope test uses
    /// to decrypt.
    /// </summary>
    private byte[] CertificatoUfficio => File.ReadAllBytes(Path.Combine(s.Stato, "ufficio.der"));

    [Fact]
    public async Task LaBustaSiApreConLaChiaveDellUfficioEPortaIlDatiAttoValidoEGliAttiFirmati()
    {
        string dir = NuovaCartella();
        string doc = Pdf(dir, "documento 1.pdf"), nota = Path.Combine(dir, "nota spese.txt");
        File.WriteAllText(nota, "Spese: 100 euro");
        RichiestaDeposito r = Richiesta(dir, doc, nota);
        using SessionePct sessione = s.Sessione();

        BustaPronta b = await PreparazioneDeposito.PreparaAsync(r, CertificatoUfficio,
            d => Task.FromResult<IReadOnlyList<byte[]>>(d.Select(x => sessione.FirmaCades(x, () => s.Pin)).ToList()));

        Assert.Empty(DatiAtto.Valida(XDocument.Load(b.DatiAttoXml), r.Tipo.Schema));
        var busta = new CmsEnvelopedData(File.ReadAllBytes(b.AttoEnc));
        RecipientInformation destinatario = busta.GetRecipientInfos().GetRecipients().Cast<RecipientInformation>().Single();
        // There must be exactly one recipient, opened with the office private key matching the
        // certificate the envelope was encrypted for.
        byte[] messaggio = destinatario.GetContent(PrivateKeyFactory.CreateKey(File.ReadAllBytes(Path.Combine(s.Stato, "ufficio.p8"))));
        // The boundary is taken from the decrypted message's own Content-Type header, so
        // Mime.Parti splits it on that boundary.
        string tipo = Regex.Match(Encoding.ASCII.GetString(messaggio), "Content-Type: (multipart/mixed; boundary=\"[^\"]+\")").Groups[1].Value;
        List<ParteMime> parti = Mime.Parti(messaggio, tipo);
        // Signed main act first, then signed DatiAtto, then the attachments in request order,
        // unsigned and with their names unchanged, spaces included.
        Assert.Equal(["memoria.pdf.p7m", "DatiAtto.xml.p7m", "documento 1.pdf", "nota spese.txt"], parti.Select(p => p.NomeFile).ToArray());
        // The DatiAtto part must carry the fixed content id BustaTelematica.IdDatiAtto.
        Assert.Equal(BustaTelematica.IdDatiAtto, parti[1].Id);
        // The main act and DatiAtto arrive signed on the card, with the content they were made from.
        Assert.Equal(File.ReadAllBytes(r.AttoPrincipale), Contenuto(parti[0].Dati));
        Assert.Equal(File.ReadAllBytes(b.DatiAttoXml), Contenuto(parti[1].Dati));
        Assert.Equal(File.ReadAllBytes(doc), parti[2].Dati);
    }

    /// <summary>
    /// Requires exactly one signer and one matching embedded certificate, verifies the signature,
    /// and returns the enveloped content so callers can compare it with the source file.
    /// </summary>
    private static byte[] Contenuto(byte[] p7m)
    {
        var firmato = new CmsSignedData(p7m);
        var signer = firmato.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        var certificato = firmato.GetCertificates().EnumerateMatches(signer.SignerID).Cast<Org.BouncyCastle.X509.X509Certificate>().Single();
        Assert.True(signer.Verify(certificato));
        using var ms = new MemoryStream();
        firmato.SignedContent.Write(ms);
        return ms.ToArray();
    }

    [Fact]
    public void UnCodifensoreENominatoNellIstanzaEHaIlDomicilioNelDatiAtto()
    {
        var codifensore = new DifensoreDeposito("VERDI", "ANNA", "VRDNNA80A41H501X", "Via Po", "2", "00198", "Roma", "RM");
        // With one co-counsel the request switches to the plural opening and names the
        // co-counsel's fiscal code.
        string istanza = IstanzaVisibilita.Componi(IstanzaVisibilita.ModelloPredefinito, new DatiIstanzaVisibilita("Tribunale di Roma",
            "Contenzioso civile", "398-4/2024", "", DatiParti.Prova.Parti, DatiParti.Prova.Avvocato, [codifensore], Pec: "", Luogo: "Roma", Allegati: []));
        Assert.Contains("I sottoscritti Avv. ", istanza);
        Assert.Contains("VRDNNA80A41H501X", istanza);

        TipoAtto tipo = DatiAtto.Tipi("CC").First(t => t.ConParti);
        // The same co-counsel, added to DatiParti.Prova through with, must still leave DatiAtto
        // valid against the schema of the first CC type with parties.
        var atto = DatiAtto.Crea(tipo, Causa(), "0580910098", [new FileBusta("atto.pdf", "atto.pdf", "AttoPrincipale", "ID1")], "",
            DatiParti.Prova with { Codifensori = [codifensore] });
        Assert.Empty(DatiAtto.Valida(atto, tipo.Schema));
    }

    [Fact]
    public void UnaParteSenzaCorpoNonFermaLaLetturaDelMessaggio()
    {
        // The first part has headers and a blank line followed directly by the next boundary, so
        // its body is empty. The parser must still reach the second part, whose body "abc" is 3
        // bytes long without the CRLF before the boundary.
        byte[] messaggio = Encoding.ASCII.GetBytes("--b\r\nContent-ID: <vuota>\r\n\r\n--b\r\nContent-ID: <piena>\r\n\r\nabc\r\n--b--\r\n");
        List<ParteMime> parti = Mime.Parti(messaggio, "multipart/mixed; boundary=\"b\"");
        Assert.Equal([("vuota", 0), ("piena", 3)], parti.Select(p => (p.Id, p.Dati.Length)));
    }

    [Fact]
    public async Task UnFileDiFormatoNonAmmessoFermaIlDeposito()
    {
        string dir = NuovaCartella();
        string eseguibile = Path.Combine(dir, "programma.exe");
        File.WriteAllText(eseguibile, "MZ");
        // The callback's message does not name the file. So a message containing programma.exe
        // shows the format check fails before any signing, and no Atto.enc is written.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => PreparazioneDeposito.PreparaAsync(
            Richiesta(dir, eseguibile), CertificatoUfficio, _ => throw new InvalidOperationException("nessuna firma")));
        Assert.Contains("programma.exe", e.Message);
        Assert.False(File.Exists(Path.Combine(dir, "busta", "Atto.enc")));
    }

    /// <summary>
    /// Each row gives register, act type, declared value and expected fee. 1100.00 → 43 and 1100.01
    /// → 98 show that a band limit belongs to the lower band. Appeal at 10000: band fee 237 plus
    /// half = 355.50. Injunction at 10000: half of 237 = 118.50. Labour appeal: 237 × 1.5 = 355.50,
    /// then halved = 177.75. Null takes the top 1686; zero takes 518, or 237 for SIGP.
    /// </summary>
    [Theory]
    [InlineData("CC", "AttoCitazione", 1100.00, 43.00)]             // lett. a, limite compreso
    [InlineData("CC", "AttoCitazione", 1100.01, 98.00)]             // lett. b
    [InlineData("CC", "AttoCitazione", 5200.01, 237.00)]            // lett. c
    [InlineData("CC", "AttoCitazione", 26000.01, 518.00)]           // lett. d
    [InlineData("CC", "AttoCitazione", 52000.01, 759.00)]           // lett. e
    [InlineData("CC", "AttoCitazione", 260000.01, 1214.00)]         // lett. f
    [InlineData("CC", "AttoCitazione", 520000.01, 1686.00)]         // lett. g
    [InlineData("CC", "AttoCitazione", null, 1686.00)]              // valore non dichiarato (c. 6)
    [InlineData("CC", "AttoCitazione", 0.0, 518.00)]                // indeterminabile
    [InlineData("SIGP", "AttoCitazione", 0.0, 237.00)]              // indeterminabile davanti al giudice di pace
    [InlineData("CC", "CitazioneAppello", 10000.0, 355.50)]         // impugnazione: la metà in più (c. 1-bis)
    [InlineData("CC", "RicorsoDecretoIngiuntivo", 10000.0, 118.50)] // procedimento speciale: la metà (c. 3)
    [InlineData("LAV", "RicorsoAppello", 10000.0, 177.75)]          // lavoro: aumento, poi la metà
    [InlineData("VG", "Ricorso", 10000.0, 98.00)]                   // importi fissi
    [InlineData("ESIM", "PignoramentoImmobiliare", 10000.0, 278.00)]
    [InlineData("ESM", "PignoramentoMobiliare", 2500.00, 43.00)]
    [InlineData("ESM", "PignoramentoMobiliare", 2500.01, 139.00)]
    public void IlContributoUnificatoSegueScaglioniEMaggiorazioni(string registro, string atto, double? valore, double atteso)
    {
        // The doubles from InlineData become decimal before comparing, so the amounts are checked
        // exactly.
        Assert.Equal((decimal)atteso, ContributoUnificato.Calcola(registro, atto, (decimal?)valore).Importo);
    }

    [Fact]
    public void LeRicevuteDellaCasellaSiAbbinanoAlDepositoESiLeggonoSoloLeNuove()
    {
        // Points XDG_CONFIG_HOME at a temporary folder holding a mail profile tree, so
        // RicevuteDeposito reads this INBOX. The previous value is restored in finally.
        string config = NuovaCartella(), prima = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string inbox = Path.Combine(config, "Thunderbird", "Profiles", "prova.default", "Mail", "pec.example.it", "INBOX");
        Directory.CreateDirectory(Path.GetDirectoryName(inbox)!);
        string Casella(string nome) => File.ReadAllText(Path.Combine(StandIns.Radice, "tests", "data", "mailbox", nome));
        // The subject comes from PreparazioneDeposito.Oggetto for the first CC type and a case;
        // receipts are matched against it.
        string[] oggetti = [PreparazioneDeposito.Oggetto(DatiAtto.Tipi("CC")[0], new Fascicolo
            { Proponente = "ROSSI MARIO, VERDI ANNA", Resistente = "BIANCHI SPA", Numero = "1234-1", Anno = "2024" })];
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            File.WriteAllText(inbox, Casella("0-prima-del-deposito.mbox"));
            // Messages already in the mailbox when DaOra is called are ignored. Each Leggi then
            // returns only what was appended since the previous read.
            RicevuteDeposito ricevute = RicevuteDeposito.DaOra();
            File.AppendAllText(inbox, Casella("1-accettazione-consegna.mbox"));
            Assert.Equal([TipoRicevuta.Accettazione, TipoRicevuta.Consegna], ricevute.Leggi(oggetti).Select(r => r.Tipo));
            // Nothing was appended since the last read, so this read must return nothing.
            Assert.Empty(ricevute.Leggi(oggetti));
            File.AppendAllText(inbox, Casella("2-esito-accettazione-deposito.mbox"));
            List<RicevutaLetta> esiti = ricevute.Leggi(oggetti).Where(r => r.Codice is not null).ToList();
            // Of the receipts with a code, the Esito must carry 0 and the AccettazioneDeposito 1,
            // and all must carry the filing's subject.
            Assert.Equal([(TipoRicevuta.Esito, 0), (TipoRicevuta.AccettazioneDeposito, 1)], esiti.Select(r => (r.Tipo, r.Codice!.Value)));
            Assert.All(esiti, r => Assert.Equal(oggetti[0], r.Oggetto));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", prima); }
    }
}
