/*
 * Drives a PKCS#11 module through raw pointers: functions are fetched by slot position from the
 * function list at _funzioni, and CK_ATTRIBUTE arrays are built by hand with offsets that differ
 * between Windows (packed structs, 4-byte CK_ULONG) and other platforms (pointer-sized CK_ULONG).
 * Return codes pass through Verifica, which turns any non-zero value into ErrorePkcs11, and
 * Descrizione gives an Italian text for the codes it knows. Certificati takes the instance lock,
 * calls Apri and Trova, reads each certificate object's value, ID and label through Attributo, and
 * returns the results sorted. TrovaLibreria chooses the module path.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PctCore;

/// <summary>Signing con carta/token PKCS#11 (CNS, smart card, HSM).</summary>
public sealed partial class Pkcs11 : IDisposable
{
    // Gli attributi PKCS#11 e le struct hanno layout diverso tra piattaforme:
    // su Linux/macOS CK_ULONG ha la dimensione di un puntatore; su Windows 4 byte.
    private static readonly bool Win = OperatingSystem.IsWindows();
    /// <summary>
    /// Worked CK_ATTRIBUTE layout (type, pointer, length): on 64-bit Windows the offsets are 0, 4
    /// and 12 with size 16; on 64-bit Linux they are 0, 8 and 16 with size 24.
    /// </summary>
    private static readonly int UL = Win ? 4 : IntPtr.Size;
    private static readonly int OffPtr = Win ? 4 : IntPtr.Size;
    private static readonly int OffLen = Win ? 4 + IntPtr.Size : 2 * IntPtr.Size;
    private static readonly int DimStruct = Win ? 8 + IntPtr.Size : 3 * IntPtr.Size;

    /// <summary>
    /// Fills element indice of a caller-supplied CK_ATTRIBUTE array, so the buffer must hold at
    /// least (indice+1)*DimStruct bytes; for example, index 2 on 64-bit Linux starts at byte 48.
    /// </summary>
    private static unsafe void ScriviAttributo(byte* baseStruct, int indice, uint tipo, nint valore, int lunghezza)
    {
        byte* a = baseStruct + indice * DimStruct;
        ScriviUl(a, 0, tipo);
        *(nint*)(a + OffPtr) = valore;
        ScriviUl(a, OffLen, (ulong)lunghezza);
    }

    /// <summary>
    /// Writes a CK_ULONG as 4 bytes on Windows, truncating the value to 32 bits, and as 8 bytes on
    /// every other platform.
    /// </summary>
    private static unsafe void ScriviUl(byte* p, int off, ulong v)
    {
        if (Win) *(uint*)(p + off) = (uint)v; else *(long*)(p + off) = (long)v;
    }

    private static unsafe nuint LeggiUl(byte* p) => Win ? *(uint*)p : (nuint)(*(long*)p);

    /// <summary>
    /// Follows the same width rule as the pointer overload, for a managed buffer; off must leave 4
    /// or 8 readable bytes, or BitConverter throws.
    /// </summary>
    private static nuint LeggiUl(byte[] b, int off) =>
        Win ? BitConverter.ToUInt32(b, off) : (nuint)BitConverter.ToUInt64(b, off);

    // CK_FUNCTION_LIST: il campo "version" (CK_VERSION, 2 byte) precede i
    // puntatori; su Windows le struct sono impacchettate, altrove il primo
    // puntatore è allineato. C_Initialize è il primo puntatore.
    private static readonly int OffFunzioni = Win ? 2 : IntPtr.Size;
    /// <summary>
    /// With OffFunzioni, on 64-bit Linux F_Sign (43) is read at 8 + 43*8 = 352 bytes from the start
    /// of the list.
    /// </summary>
    private nint PuntatoreFunzione(int indice) => Marshal.ReadIntPtr(_funzioni, OffFunzioni + indice * IntPtr.Size);

    // CK_RV è un CK_ULONG: si considerano i 32 bit bassi come codice di ritorno PKCS#11.
    private static uint Rv(nuint rv) => (uint)rv;
    /// <summary>
    /// Every non-zero code throws, including the already-initialized and already-logged-in codes,
    /// so a caller that tolerates those has to test Rv before calling this.
    /// </summary>
    private static void Verifica(string funzione, nuint rv)
    {
        uint r = Rv(rv);
        if (r != 0) throw new ErrorePkcs11(funzione, r);
    }
    /// <summary>
    /// Codes that are not listed fall back to the generic text.
    /// </summary>
    internal static string Descrizione(uint c) => c switch
    {
        0x03 => "slot non valido", 0x05 => "errore generico della libreria", 0x06 => "funzione non riuscita",
        0x30 => "errore del dispositivo", 0x31 => "memoria del dispositivo esaurita", 0x32 => "dispositivo rimosso",
        0x82 => "oggetto non valido", 0xA0 => "PIN errato", 0xA1 => "PIN non valido",
        0xA2 => "lunghezza del PIN non valida", 0xA4 => "PIN bloccato", 0xB3 => "sessione non valida",
        0xE0 => "chiavetta non presente", 0xE1 => "chiavetta non riconosciuta",
        0x101 => "accesso non effettuato (serve il PIN)", 0x190 => "libreria non inizializzata",
        _ => "errore PKCS#11"
    };

    public string Percorso { get; }

    /// <summary>Librerie PKCS#11 dei vendor, nell'ordine in cui vengono cercate.</summary>
    public static IReadOnlyList<string> LibrerieNote { get; } = new[]
    {
        @"C:\Windows\System32\bit4xpki.dll",
        @"C:\Windows\System32\bit4ipki.dll",
        @"C:\Windows\System32\bit4p11.dll",
        @"C:\Windows\System32\incryptoki2.dll",
        @"C:\Windows\System32\cnsPKCS11.dll",
        @"C:\Windows\System32\asepkcs.dll",
        @"C:\Windows\System32\cmP11.dll",
        @"C:\Windows\System32\IDPrimePKCS1164.dll",
        "/usr/lib/libbit4xpki.so",
        "/usr/lib/x86_64-linux-gnu/opensc-pkcs11.so",
        "/usr/lib/softhsm/libsofthsm2.so",
    };

    /// <summary>Percorso della libreria indicata da PCT_PKCS11_MODULE, o della prima installata, o null.</summary>
    public static string? TrovaLibreria() =>
        Environment.GetEnvironmentVariable("PCT_PKCS11_MODULE") is { Length: > 0 } m ? m : LibrerieNote.FirstOrDefault(File.Exists);

    public bool Autenticato => _autenticato;

    /// <summary>Certificati del token (tutti; stato firmabile/autenticazione per ognuno).</summary>
    public IReadOnlyList<CertificatoToken> Certificati()
    {
        // The lock serializes the whole enumeration with other users of _blocco, because the
        // session in _sessione belongs to the instance.
        lock (_blocco)
        {
            Apri(null);
            var lista = new List<CertificatoToken>();
            foreach (nuint obj in Trova(CKO_CERTIFICATE))
            {
                // An object with no value, or whose bytes do not parse as a certificate, is
                // skipped instead of failing the whole list.
                var derRaw = Attributo(obj, CKA_VALUE);
                if (derRaw == null || derRaw.Length == 0) continue;
                X509Certificate2 cert;
                try { cert = new X509Certificate2(derRaw); }
                catch { continue; }
                // A missing CKA_ID becomes an empty array, never null.
                var id = Attributo(obj, CKA_ID) ?? Array.Empty<byte>();
                var labelRaw = Attributo(obj, CKA_LABEL);
                // The label is decoded as UTF-8 and trailing NUL and space characters are trimmed;
                // a missing label gives an empty string.
                string label = labelRaw == null ? ""
                    : System.Text.Encoding.UTF8.GetString(labelRaw).TrimEnd('\0', ' ');
                var (valido, motivo) = PctCore.Certificati.Valuta(cert);
                lista.Add(new CertificatoToken(cert, id, label, PctCore.Certificati.CodiceFiscale(cert), valido, motivo));
            }
            // Authentication certificates come first, and within each group the certificate with
            // the latest NotAfter comes first.
            return lista.OrderByDescending(x => x.DiAutenticazione).ThenByDescending(x => x.Certificato.NotAfter).ToList();
        }
    }

    // --------------------------------------------------------------- impl

    private readonly nint _lib;
    /// <summary>
    /// Base address of the module's CK_FUNCTION_LIST; PuntatoreFunzione reads all function pointers
    /// from it.
    /// </summary>
    private readonly nint _funzioni;
    private readonly object _blocco = new();
    private nuint _sessione;
    private bool _inizializzata;
    private bool _autenticato;

    private const uint CKF_SERIAL_SESSION = 0x0004;
    private const uint CKU_USER = 1;
    private const uint CKA_CLASS = 0x0000;
    private const uint CKA_LABEL = 0x0003;
    private const uint CKA_VALUE = 0x0011;
    private const uint CKA_ID = 0x0102;
    private const uint CKA_KEY_TYPE = 0x0100;
    private const uint CKA_ALWAYS_AUTHENTICATE = 0x0202;
    private const uint CKU_CONTEXT_SPECIFIC = 2;
    private const uint CKO_CERTIFICATE = 1;
    private const uint CKO_PRIVATE_KEY = 3;
    public const uint CKM_RSA_PKCS = 1;

    /// <summary>
    /// Slot positions in CK_FUNCTION_LIST, counted from C_Initialize as zero, for use with
    /// PuntatoreFunzione.
    /// </summary>
    private const int F_Initialize = 0, F_Finalize = 1, F_GetSlotList = 4, F_GetTokenInfo = 6,
        F_OpenSession = 12, F_CloseSession = 13, F_GetSessionInfo = 15, F_Login = 18, F_Logout = 19,
        F_GetAttributeValue = 24, F_FindObjectsInit = 26, F_FindObjects = 27, F_FindObjectsFinal = 28,
        F_SignInit = 42, F_Sign = 43;

    /// <summary>
    /// These codes are decimal, so they compare directly with Rv results; for example, 401 is 0x191
    /// and 256 is 0x100.
    /// </summary>
    public const uint CKR_OK = 0;
    public const uint CKR_CRYPTOKI_ALREADY_INITIALIZED = 401;
    public const uint CKR_USER_ALREADY_LOGGED_IN = 256;
    public const uint CKR_PIN_INCORRECT = 160;
    public const uint CKR_PIN_INVALID = 161;
    public const uint CKR_PIN_LEN_RANGE = 162;
    public const uint CKR_PIN_LOCKED = 164;
}
