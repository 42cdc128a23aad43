using System.Security.Cryptography.X509Certificates;

namespace PctCore;

/// <summary>Errore PKCS#11 del token, col codice di ritorno CKR_*.</summary>
public sealed class ErrorePkcs11 : Exception
{
    /// <summary>
    /// Holds the raw CKR_* return value. 163 counts as neither a wrong nor a blocked PIN.
    /// </summary>
    public uint Codice { get; }

    public ErrorePkcs11(string funzione, uint codice)
        : base($"{funzione}: {Pkcs11.Descrizione(codice)} (CKR 0x{codice:X})") => Codice = codice;

    /// <summary>PIN errato, non valido o di lunghezza fuori intervallo.</summary>
    public bool PinErrato => Codice is >= Pkcs11.CKR_PIN_INCORRECT and <= Pkcs11.CKR_PIN_LEN_RANGE;

    /// <summary>PIN bloccato.</summary>
    public bool PinBloccato => Codice == Pkcs11.CKR_PIN_LOCKED;
}

/// <summary>Certificato letto dal token, con l'id dell'oggetto PKCS#11 e il motivo della classificazione.</summary>
public sealed record CertificatoToken(X509Certificate2 Certificato, byte[] Id, string Etichetta, string? CodiceFiscale,
    bool DiAutenticazione, string Motivo)
{
    /// <summary>
    /// "-" stands for a missing fiscal code, and NotAfter is shown in local time.
    /// </summary>
    public override string ToString() =>
        $"{CodiceFiscale ?? "-"}  {Certificato.GetNameInfo(X509NameType.SimpleName, false)}  scade {Certificato.NotAfter:dd/MM/yyyy}  {(DiAutenticazione ? "AUTENTICAZIONE" : "firma/altro")}  [{Motivo}]";
}
