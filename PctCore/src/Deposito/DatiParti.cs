using System.Collections.Generic;

namespace PctCore.Deposito;

/// <summary>
/// Le parti costituite di un deposito, con l'avvocato che deposita e gli eventuali codifensori.
/// </summary>
/// <param name="Parti">Le parti costituite.</param>
/// <param name="Avvocato">L'avvocato che deposita.</param>
public sealed record DatiParti(IReadOnlyList<ParteCostituita> Parti,
                               DifensoreDeposito Avvocato)
{
    /// <summary>
    /// Empty by default, so a filing without co-defenders can leave it unset.
    /// </summary>
    public IReadOnlyList<DifensoreDeposito> Codifensori { get; init; } = Array.Empty<DifensoreDeposito>();

    /// <summary>
    /// Sample filing: one party with an empty Nome, and a lawyer with a full address, so
    /// ConIndirizzo holds.
    /// </summary>
    public static readonly DatiParti Prova = new(
        Parti: new[] { new ParteCostituita("PGI", "PROVA SPA", "", "01234567890") },
        Avvocato: new DifensoreDeposito("ROSSI", "MARIO", "RSSMRA80A01H224U",
                                        "Via Roma", "1", "89100", "Reggio Calabria", "RC"));
}
