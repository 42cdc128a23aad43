namespace PctCore.Deposito;

/// <summary>
/// Una parte costituita nel deposito: natura, denominazione, nome e codice fiscale.
/// </summary>
public sealed record ParteCostituita(string Natura, string Denominazione,
                                     string Nome, string CodiceFiscale);
