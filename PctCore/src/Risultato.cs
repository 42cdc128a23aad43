/*
 * Holds a query result as rows, each with a class, name/value properties and nested row groups,
 * plus the available count and time text, and describes a service's parameters and row classes or
 * a row class's properties.
 */
namespace PctCore;

public sealed class Riga
{
    public string Classe { get; init; } = "";
    public List<Proprieta> Proprieta { get; } = [];
    public List<(string Classe, List<Riga> Righe)> SottoRighe { get; } = [];
    /// <summary>
    /// Matches the name ignoring case; with repeated names the first one wins, and an absent name
    /// gives null.
    /// </summary>
    public string? this[string nome] =>
        Proprieta.FirstOrDefault(p => p.Nome.Equals(nome, StringComparison.OrdinalIgnoreCase))?.Valore;
    public override string ToString() =>
        Classe + ": " + string.Join("; ", Proprieta.Where(p => p.Valore.Length > 0).Select(p => p.Nome + "=" + p.Valore));
}

public sealed record Risultato(IReadOnlyList<Riga> Righe, string Disponibili, string Tempo);

public sealed record DescrittoreServizio(
    string Nome,
    IReadOnlyList<(string Nome, string Tipo)> Parametri,
    IReadOnlyList<string> ClassiRighe);

public sealed record DescrittoreClasse(
    string Nome,
    IReadOnlyList<(string Nome, string Tipo)> Proprieta,
    IReadOnlyList<string> ClassiAnnidate);
