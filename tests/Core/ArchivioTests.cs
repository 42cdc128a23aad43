/*
 * Checks that Archivio keeps a history of cases across Registra calls and reports only what
 * changed since the stored copy. Each instance works in its own temporary folder, deleted in
 * Dispose, so no stored history leaks from one test into another.
 */
using PctCore;
using PctCore.Dati;

namespace PctTests.Core;

public class ArchivioTests : IDisposable
{
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-test-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(_cartella)) Directory.Delete(_cartella, true); }

    /// <summary>
    /// Court, register, number and year are fixed, so every case built here lands on the same
    /// stored entry and only stato and the events differ between calls.
    /// </summary>
    private static Fascicolo Caso(string stato, params (string Data, string Desc)[] eventi) => new()
    {
        Corte = "TRIBUNALE ORDINARIO - MILANO", Registro = "CC", Numero = "100", Anno = "2025", Stato = stato,
        Eventi = eventi.Select(e => new Evento { Data = e.Data, Descrizione = e.Desc }).ToList(),
    };

    [Fact]
    public void UnNuovoEventoTraDueLettureEUnaNovitaEIlPrimoVistoResta()
    {
        var archivio = new Archivio(_cartella);
        string oggi = DateTime.Today.ToString("dd/MM/yyyy");
        // La prima lettura della corte entra nello storico senza novità.
        var (prima, _) = archivio.Registra([Caso("ATTIVO", (oggi, "Deposito atto"))]);
        Assert.Empty(prima);
        // The second reading repeats the first event and adds one line, so exactly one AGGIORNATO
        // novelty is expected, with the added line among its reasons, plus an existing summary
        // file.
        var (seconda, riepilogo) = archivio.Registra([Caso("ATTIVO", (oggi, "Deposito atto"), (oggi, "Udienza 01/02/2027 ore 10:00"))]);
        var n = Assert.Single(seconda);
        Assert.Equal("AGGIORNATO", n.Tipo);
        Assert.Contains(n.Motivi, m => m.Contains("Udienza 01/02/2027"));
        Assert.True(File.Exists(riepilogo));
        // Il primo evento non prende una marca nuova alla seconda lettura.
        Assert.True(string.IsNullOrEmpty(archivio.Fascicoli().Single().Eventi.Single(e => e.Descrizione == "Deposito atto").PrimaVista));
    }

    [Fact]
    public void LUdienzaRinviataAllaDataSiLeggeDalRegistro()
    {
        Fascicolo f = Caso("ATTIVO", ("10/01/2027", "RINVIO UDIENZA ALL'08/06/2027 ORE 10.30"));
        Assert.Equal(new DateTime(2027, 6, 8, 10, 30, 0), f.UdienzaDalRegistro()?.Data);
    }

    [Fact]
    public void UnCambioDiStatoEUnaNovita()
    {
        var archivio = new Archivio(_cartella);
        // The first call only seeds the history; the second, with a different stato, must yield
        // one novelty whose reason shows the old and the new state.
        archivio.Registra([Caso("ATTIVO")]);
        var (novita, _) = archivio.Registra([Caso("DEFINITO")]);
        Assert.Contains("Stato: 'ATTIVO' -> 'DEFINITO'", Assert.Single(novita).Motivi);
    }
}
