namespace PctCore.Dati;

using PctCore.Deposito;
public sealed class ParteRubrica
{
    /// <summary>Intestazione della voce (denominazione e nome) e, accanto, il codice fiscale.</summary>
    public string NomeCompleto => Nome.Length > 0 ? $"{Denominazione} {Nome}" : Denominazione;
    /// <summary>
    /// Also what ToString shows. The tax code part is left out when it is empty.
    /// </summary>
    public string Etichetta => NomeCompleto + (CodiceFiscale.Length > 0 ? "  ·  " + CodiceFiscale : "");

    /// <summary>Quante volte la voce è stata usata.</summary>
    public int Usi { get; set; }
    /// <summary>
    /// Kept next to Usi as a separate counter.
    /// </summary>
    public int UsiTotali { get; set; }
    /// <summary>Vero se la voce non ha ruoli o ha il ruolo «assistita».</summary>
    public bool Assistita => Ruoli.Count == 0 || Ruoli.Contains("assistita");

    public override string ToString() => Etichetta;

    /// <summary>Natura del soggetto per la famiglia indicata, o quella generale.</summary>
    public string NaturaPerFamiglia(string famiglia) =>
        NaturaPer.TryGetValue(famiglia, out var n) ? n : Natura;

    /// <summary>
    /// The nature comes from NaturaPer for that family, falling back to Natura. The key lookup uses
    /// the default, case-sensitive string comparison.
    /// </summary>
    public ParteCostituita Parte(string famiglia) =>
        new(NaturaPerFamiglia(famiglia), Denominazione, Nome, CodiceFiscale);

    public string Denominazione { get; set; } = "";
    public string Nome { get; set; } = "";
    public string CodiceFiscale { get; set; } = "";
    public string PartitaIva { get; set; } = "";
    /// <summary>Natura del soggetto nei depositi (PGI, …).</summary>
    public string Natura { get; set; } = "PGI";
    /// <summary>Natura del soggetto per singola famiglia di procedimento.</summary>
    public Dictionary<string, string> NaturaPer { get; set; } = [];
    public string Pec { get; set; } = "";
    public string Elenco { get; set; } = "";
    public string ConsultatoIl { get; set; } = "";
    /// <summary>Rappresentante, presso, domicilio e indirizzo come nella rubrica del PCT.</summary>
    public string Rappresentante { get; set; } = "";
    public string Presso { get; set; } = "";
    public string Domicilio { get; set; } = "";
    public string Indirizzo { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>Ruoli della voce (per esempio «assistita»).</summary>
    public List<string> Ruoli { get; set; } = [];

    public string Ultimo { get; set; } = "";
}
