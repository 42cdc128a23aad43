/*
 * Drives Consultazione as the main window does. Apri opens a session, downloads and parses the
 * office catalogue, and joins session, a fresh Archivio in this instance's temporary folder and
 * the catalogue in one Consultazione. Tests that read stored cases first call
 * AggiornaScadenzeAsync, since that call is what fills the archive.
 */
using System.Text.Json.Nodes;
using PctCore;
using PctCore.Dati;

namespace PctTests.Core;

/// <summary>The consultation jobs as the main window runs them, against the gateway stand-in with the softhsm2 card.</summary>
[Collection("stand-ins")]
public class ConsultazioneTests(StandIns s) : IDisposable
{
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-archivio-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(_cartella)) Directory.Delete(_cartella, true); }

    private const string Roma = "0580910098", GdpRoma = "0580910201";

    /// <summary>
    /// cartellaLog is only forwarded to s.Sessione. Every Apri in one test shares the same archive
    /// folder, because _cartella belongs to the instance.
    /// </summary>
    private async Task<(SessionePct, Consultazione)> Apri(string? cartellaLog = null)
    {
        SessionePct sessione = s.Sessione(cartellaLog);
        var catalogo = CatalogoUffici.DaXml(await sessione.Cliente.CatalogoUfficiXmlAsync());
        return (sessione, new Consultazione(sessione, new Archivio(_cartella), catalogo));
    }

    /// <summary>
    /// The ! only silences the nullable warning: a code missing from the catalogue yields a null
    /// entry in the list.
    /// </summary>
    private static List<Ufficio> Uffici(Consultazione c, params string[] codici) => codici.Select(k => c.Catalogo.Per(k)!).ToList();

    [Fact]
    public async Task IlCatalogoDegliUfficiSiScaricaESiRilegge()
    {
        var (sessione, c) = await Apri();
        using (sessione)
        {
            Assert.Contains(c.Catalogo.Uffici, u => u.Codice == Roma && u.CodiceGL == "roma");
            // Ostia e' chiuso nei dati del gateway: il catalogo non lo tiene.
            Assert.DoesNotContain(c.Catalogo.Uffici, u => u.Codice == "0580880095");
            // Parsing a second download must give the same number of offices, so reading the
            // catalogue is repeatable.
            Assert.Equal(c.Catalogo.Uffici.Count, CatalogoUffici.DaXml(await sessione.Cliente.CatalogoUfficiXmlAsync()).Uffici.Count);
        }
    }

    [Fact]
    public async Task UnCertificatoDellUfficioNonValidoNonSiUsaNeSiConserva()
    {
        const string Appello = "0580910001";
        // Both the ministry and the public download give a certificate that is not for encryption.
        Directory.CreateDirectory(Path.Combine(s.Dati, "certificati"));
        // Puts the signing certificate, which is not meant for encryption, under the data folder's
        // certificati for this office code, so CertificatoUfficioAsync must throw.
        File.Copy(Path.Combine(s.Stato, "sign.der"), Path.Combine(s.Dati, "certificati", Appello + ".der"), true);
        var (sessione, c) = await Apri();
        using (sessione)
            await Assert.ThrowsAsync<InvalidOperationException>(() => c.CertificatoUfficioAsync(c.Catalogo.Per(Appello)!));
        // GetFiles throws if the folder is missing, so the certificati-uffici folder must exist
        // and must stay empty after a rejected certificate.
        Assert.Empty(Directory.GetFiles(Path.Combine(_cartella, "certificati-uffici")));
    }

    [Fact]
    public async Task AggiornaTuttoLeggeIFascicoliDegliUfficiScelti()
    {
        string log = Path.Combine(_cartella, "log");
        var (sessione, c) = await Apri(log);
        using (sessione)
        {
            EsitoAggiornamento esito = await c.AggiornaScadenzeAsync(Uffici(c, Roma, GdpRoma), 90, null, default, null, 30, true);
            List<Fascicolo> archivio = c.Archivio.Fascicoli();
            Fascicolo f = Assert.Single(archivio, x => x.Registro == "CC" && x.Numero.StartsWith("1234"));
            Assert.Contains(f.Eventi, e => e.Descrizione == "RINVIO UDIENZA");
            // The Giudice di Pace case may be recognised either by office code or by court name.
            // On failure, the message lists every stored case.
            Assert.True(archivio.Any(x => x.CodiceUfficio == GdpRoma || x.Corte.Contains("GIUDICE DI PACE", StringComparison.OrdinalIgnoreCase)), string.Join("; ", archivio.Select(x => x.Corte + "|" + x.CodiceUfficio + "|" + x.Registro)));
            // Il fascicolo di Milano e' di un altro avvocato: non c'e'.
            Assert.DoesNotContain(archivio, x => x.Corte.Contains("MILANO", StringComparison.OrdinalIgnoreCase));
            // The left side is compared with itself when esito.Fascicoli is positive and with -1
            // otherwise, so in effect this requires the update to report at least one case.
            Assert.Equal(archivio.Select(x => x.Corte).Distinct().Count(), esito.Fascicoli > 0 ? archivio.Select(x => x.Corte).Distinct().Count() : -1);
            // Il log di trasporto e' scritto nella cartella indicata.
            Assert.NotEmpty(Directory.GetFiles(log, "*", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public async Task UnEventoNuovoTraDueAggiornamentiDaUnaNovita()
    {
        var (sessione, c) = await Apri();
        // The gateway's case file is edited in place between two updates and restored in finally,
        // so later tests see the original data even when an assertion fails.
        string dati = Path.Combine(s.Dati, "fascicoli.json");
        string originale = File.ReadAllText(dati);
        using (sessione)
        try
        {
            await c.AggiornaScadenzeAsync(Uffici(c, Roma), 90, null, default, null, 30, true);
            var json = JsonNode.Parse(originale)!;
            var caso = json["fascicoli"]!.AsArray().First(f => (int)f!["numero"]! == 1234)!;
            // Adds one event to case 1234. The second update must report it as the single
            // AGGIORNATO novelty and write a summary file.
            caso["eventi"]!.AsArray().Add(new JsonObject { ["data"] = "oggi", ["desc"] = "DEPOSITO NOTA SPESE", ["tipo"] = "ATTO", ["dataRegistrazione"] = "oggi 09:00" });
            File.WriteAllText(dati, json.ToJsonString());
            EsitoAggiornamento esito = await c.AggiornaScadenzeAsync(Uffici(c, Roma), 90, null, default, null, 30, false);
            Novita n = Assert.Single(esito.Novita);
            Assert.Equal("AGGIORNATO", n.Tipo);
            Assert.Contains(n.Motivi, m => m.Contains("DEPOSITO NOTA SPESE"));
            Assert.True(File.Exists(esito.FileRiepilogo));
        }
        finally { File.WriteAllText(dati, originale); }
    }

    [Fact]
    public async Task AggiornaUnFascicoloLeggeProfiloStoricoEFile()
    {
        var (sessione, c) = await Apri();
        using (sessione)
        {
            await c.AggiornaScadenzeAsync(Uffici(c, Roma), 90, null, default, null, 30, true);
            Fascicolo f = c.Archivio.Fascicoli().First(x => x.Registro == "CC" && x.Numero.StartsWith("1234"));
            // After the deadline update at least one event is flagged ContenutoDaLeggere. Reading
            // the case in full must clear every such flag and store its profile and documents.
            Assert.Contains(f.Eventi, e => e.ContenutoDaLeggere);
            await c.AggiornaFascicoloAsync(f, default, true);
            // Re-reads by Chiave from the archive rather than using f, so the checks apply to what
            // was persisted.
            Fascicolo letto = c.Archivio.Fascicoli().First(x => x.Chiave == f.Chiave);
            Assert.NotEmpty(letto.ProfiloLetto);
            Assert.Contains(letto.Documenti, d => d.IdPrincipale == "11001");
            Assert.DoesNotContain(letto.Eventi, e => e.ContenutoDaLeggere);
        }
    }

    [Fact]
    public async Task UnDocumentoCheNonCeDaErrorePct()
    {
        var (sessione, c) = await Apri();
        using (sessione)
        {
            await c.AggiornaScadenzeAsync(Uffici(c, Roma), 90, null, default, null, 30, true);
            Fascicolo f = c.Archivio.Fascicoli().First(x => x.Registro == "CC" && x.Numero.StartsWith("1234"));
            await Assert.ThrowsAsync<ErrorePct>(() => c.ScaricaAsync(f, "11030", false, Path.Combine(_cartella, "doc"), default));
        }
    }

    [Fact]
    public async Task LaRicercaInTuttaItaliaTrovaGliUfficiConFascicoliESiRiprende()
    {
        var (sessione, c) = await Apri();
        using (sessione)
        {
            // fatti holds the office codes already searched. The search skips them and adds each
            // office it finishes, which lets an interrupted search resume.
            var fatti = new HashSet<string> { Roma };
            var trovati = await c.CercaInTuttaItaliaAsync(c.Catalogo.Uffici, fatti, (_, _, _) => { }, default);
            // Roma era gia' fatto: la ricerca ripresa non lo ripete.
            Assert.DoesNotContain(Roma, trovati.Keys);
            Assert.Contains(GdpRoma, trovati.Keys);
            Assert.Contains(GdpRoma, fatti);
        }
    }

    [Fact]
    public async Task RegindeTrovaPerPecESconosciutoNonTrovaNulla()
    {
        using SessionePct sessione = s.Sessione();
        SoggettoReginde? io = await sessione.Cliente.RegindePerIndirizzoAsync("MARIO.ROSSI@pec.avvocatiroma.test");
        Assert.Equal(s.CodiceFiscale, io?.CodiceFiscale);
        // An unknown fiscal code gives null rather than an exception.
        Assert.Null(await sessione.Cliente.RegindePerCodiceAsync("XXXXXX00X00X000X"));
    }
}
