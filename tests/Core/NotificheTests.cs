/*
 * Checks notification documents. The relata built from Esempio keeps its text readable, and its
 * PAdES signature made on the card verifies over the /ByteRange. IPA search against a local Python
 * server returns PEC addresses by name or by fiscal code. Esempio returns notification, case and
 * recipient together, so the three refer to one another.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Cms;
using PctCore.Dati;
using PctCore.Notifiche;

namespace PctTests.Core;

[Collection("stand-ins")]
public class NotificheTests(StandIns s)
{
    internal static (Notifica, Fascicolo, DestinatarioNotifica) Esempio()
    {
        var f = new Fascicolo { Corte = "Tribunale Ordinario di Valcolle", Registro = "CC", Numero = "1234", Anno = "2025", Proponente = "ROSSI MARIO", Resistente = "Comune di Valcolle" };
        var d = new DestinatarioNotifica { Nome = "Comune di Valcolle", CodiceFiscale = "80012340581", Pec = "protocollo@pec.comune.valcolle.example.it", Elenco = "IPA" };
        var n = new Notifica
        {
            Fascicolo = f.Chiave, Avvocato = "Anna Bianchi", CodiceFiscaleAvvocato = "BNCNNA80A41H501U", PecAvvocato = "anna.bianchi@pec.example.it",
            Parte = "Mario Rossi", Oggetto = "atto di citazione", Luogo = "Valcolle", FirmaPades = true,
            Documenti = [new DocumentoNotifica { NomeFile = "citazione.pdf", Descrizione = "atto di citazione per la CONFORMITÀ", Sha256 = new string('A', 64) }],
            Destinatari = [d],
        };
        return (n, f, d);
    }

    [Fact]
    public void LaRelataSiRileggeESiFirmaInPadesSullaChiavetta()
    {
        var (n, f, d) = Esempio();
        byte[] pdf = PdfTesto.Crea("Relata di notificazione", AttiNotifica.Relata(n, f, d));

        using (var letto = UglyToad.PdfPig.PdfDocument.Open(pdf))
            Assert.Contains("CONFORMITÀ", string.Concat(letto.GetPages().Select(p => p.Text)));

        // FirmaPades legge il PDF col LettorePdf del core (xref, pagine) per aggiungervi la firma.
        using var sessione = s.Sessione();
        byte[] firmato = sessione.FirmaPades(pdf, () => s.Pin);
        Assert.True(FirmaPades.Firmato(firmato));
        Assert.True(FirmaPades.ImprontaCorretta(firmato));
        // La firma CMS copre i byte indicati dal /ByteRange e si verifica col certificato che porta con sé.
        string testo = Encoding.GetEncoding(28591).GetString(firmato);
        // The four numbers are start and length of the first covered range, then start and length
        // of the second. The last /ByteRange in the file is used.
        long[] r = Regex.Matches(testo, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]").Cast<Match>().Last()
            .Groups.Cast<Group>().Skip(1).Select(g => long.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
        // Covered bytes are [0, r1) followed by [r2, r2 + r3). The gap between them holds the hex
        // signature.
        byte[] coperti = firmato.Take((int)r[1]).Concat(firmato.Skip((int)r[2]).Take((int)r[3])).ToArray();
        // Skips the opening bracket at offset r1 and stops before the closing one at r2 - 1. With
        // r1 = 100 and r2 = 200, that reads 98 hex chars from offset 101.
        byte[] cms = Convert.FromHexString(testo.Substring((int)r[1] + 1, (int)(r[2] - r[1] - 2)));
        // The signature is detached, so the covered bytes are supplied separately as the signed
        // content.
        var firma = new CmsSignedData(new CmsProcessableByteArray(coperti), cms);
        var firmatario = firma.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        var certificato = firma.GetCertificates().EnumerateMatches(firmatario.SignerID).Cast<Org.BouncyCastle.X509.X509Certificate>().Single();
        Assert.True(firmatario.Verify(certificato));
    }

    [Fact]
    public async Task LaRicercaIpaTrovaLeCaselleDegliEnti()
    {
        // Starts the IPA server on a free port and waits for it. PCT_IPA_URL points the search at
        // it; in finally the variable is cleared and the process is killed.
        int porta = StandIns.PortaLibera();
        using var ipa = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(StandIns.Radice, "stubs", "ipa", "server.py"), "--port", porta.ToString() },
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        try
        {
            StandIns.AttendiPorta(porta);
            Environment.SetEnvironmentVariable("PCT_IPA_URL", $"http://127.0.0.1:{porta}/ipa-dati/api/3/action/datastore_search");
            // Per nome: la stessa casella scritta con altre maiuscole conta una volta, l'ente senza casella non c'è.
            var trovati = await PubbliciElenchi.CercaIpaAsync("valcolle");
            // Results keep this order. An address repeated with different capitals counts once,
            // and an entity without a PEC is absent.
            Assert.Equal(["protocollo@pec.comune.valcolle.example.it", "legale@pec.comune.valcolle.example.it", "asl.valcollenord@pec.example.it"],
                trovati.Select(t => t.Pec));
            Assert.All(trovati, t => Assert.Equal(PubbliciElenchi.ElencoIpa, t.Elenco));
            // Undici cifre sono un codice fiscale, cercato esattamente.
            Assert.Equal(["asl.valcollenord@pec.example.it"], (await PubbliciElenchi.CercaIpaAsync("92055550123")).Select(t => t.Pec));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PCT_IPA_URL", null);
            ipa.Kill();
        }
    }
}
