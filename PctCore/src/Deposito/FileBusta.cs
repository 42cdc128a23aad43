namespace PctCore.Deposito;

/// <summary>
/// Un file da inserire nella busta, con il nome che vi assume, il suo ruolo e il suo Id.
/// </summary>
/// <param name="NomeNellaBusta">Il nome con cui il file compare nella busta.</param>
public sealed record FileBusta(string Percorso, string NomeNellaBusta, string Ruolo,
                               string Id)
{
    /// <summary>
    /// Un nuovo Id univoco per un file della busta.
    /// </summary>
    public static string NuovoId() => "part" + Guid.NewGuid().ToString("D");
}
