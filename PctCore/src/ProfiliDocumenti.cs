using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PctCore;

/// <summary>
/// Un deposito registrato dal ministero: il documento principale, gli allegati,
/// la data di deposito e il depositante.
/// </summary>
public sealed record DepositoMinistero(
    ProfiloDocumento Principale,
    List<ProfiloDocumento> Allegati,
    string DataDeposito,
    string Depositante)
{
    /// <summary>
    /// The main document always comes first, followed by the attachments in list order.
    /// </summary>
    public IEnumerable<ProfiloDocumento> File => new[] { Principale }.Concat(Allegati);
}

/// <summary>
/// Il "profilo documento" che il ministero restituisce per ogni documento di un
/// deposito: identificativo, riferimento <see cref="IdCat"/>, fascicolo
/// (<see cref="IdFascicolo"/>), nome, tipo MIME, dimensione, data di deposito,
/// documento superiore, tipologia e autore.
/// </summary>
public sealed record ProfiloDocumento(
    string IdDocumento,
    string IdCat,
    string IdFascicolo,
    string NomeFile,
    string TipoMime,
    long Dimensione,
    string DataDeposito,
    string IdDocSuperiore = "",
    string TipoDocumento = "",
    string Autore = "");

/// <summary>
/// Un documento scaricato dal ministero: i bytes, il nome e il tipo di contenuto.
/// Espone anche l'impronta MD5, per poterla confrontare con quella dichiarata.
/// </summary>
public sealed record DocumentoScaricato(
    byte[] Dati, string NomeFile, string TipoContenuto)
{
    /// <summary>MD5 in esadecimale minuscolo, come la stampa <c>md5sum</c>.</summary>
    public string Md5Esadecimale
        => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Dati)).ToLowerInvariant();

    /// <summary>
    /// Se l'impronta del file combacia con quella registrata dal ministero.
    /// Si accetta l'impronta sia in esadecimale sia in Base64.
    /// </summary>
    public bool StessaImpronta(string md5Ministero)
    {
        // A null or blank expected fingerprint never matches, even for empty data.
        var atteso = (md5Ministero ?? "").Trim();
        if (atteso.Length == 0) return false;
        // Hex is compared without regard to case. Base64 is compared exactly because case carries
        // meaning there.
        if (atteso.Equals(Md5Esadecimale, StringComparison.OrdinalIgnoreCase)) return true;
        // An MD5 is 16 bytes, so its Base64 form is 24 characters ending in "==".
        return atteso == Convert.ToBase64String(
            System.Security.Cryptography.MD5.HashData(Dati));
    }
}
