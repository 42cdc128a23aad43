/*
 * Tests RubricaParti: one party registered twice stays one entry with its use count and roles, and
 * saving and reloading through Archivio gives identical entries. Also checks Notificante.Proprio
 * on an apostrophe.
 */
using System.Text.Json;
using PctCore.Dati;
using PctCore.Deposito;
using PctCore.Notifiche;

namespace PctTests.Core;

public class RubricaTests : IDisposable
{
    private readonly string _cartella = Path.Combine(Path.GetTempPath(), "pct-test-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(_cartella)) Directory.Delete(_cartella, true); }

    [Fact]
    public void LaStessaParteRegistrataDueVolteResteUnaVoce()
    {
        var rubrica = new RubricaParti();
        rubrica.Registra(new ParteCostituita("PF", "ROSSI", "MARIO", "rssmra80a01h501u"), "contenzioso", "attore");
        rubrica.Registra(new ParteCostituita("PF", "Rossi", "Mario", "RSSMRA80A01H501U"), "lavoro", "ricorrente");
        // Names and fiscal code differ only in case, so the two calls merge: Usi is 2 and the
        // roles keep registration order.
        ParteRubrica voce = Assert.Single(rubrica.Parti);
        Assert.Equal(2, voce.Usi);
        Assert.Equal(["attore", "ricorrente"], voce.Ruoli);
    }

    [Fact]
    public void CaricaDopoSalvaRendeLeStesseVoci()
    {
        var archivio = new Archivio(_cartella);
        var rubrica = new RubricaParti();
        rubrica.Registra(new ParteCostituita("PF", "ROSSI", "MARIO", "RSSMRA80A01H501U"), "contenzioso", "attore");
        rubrica.Registra(new ParteCostituita("PNF", "VERDI COSTRUZIONI SPA", "", "01234567890"), "contenzioso", "convenuto");
        rubrica.Salva(archivio);
        // The reload goes through a new Archivio on the same folder and compares the JSON of both
        // lists, so the entries must have been written to disk.
        Assert.Equal(JsonSerializer.Serialize(rubrica.Parti), JsonSerializer.Serialize(RubricaParti.Carica(new Archivio(_cartella)).Parti));
    }

    [Fact]
    public void UnNomeMaiuscoloConApostrofoPrendeLeIniziali()
    {
        Assert.Equal("D'Angelo Maria", Notificante.Proprio("D'ANGELO MARIA"));
    }
}
