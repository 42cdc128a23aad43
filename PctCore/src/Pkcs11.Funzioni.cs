/*
 * Loads a PKCS#11 module with LoadLibrary on Windows or dlopen elsewhere, takes its function list
 * from C_GetFunctionList, and calls list entries through delegates built by Fn. Public methods
 * lock _blocco and call Inizializza, so C_Initialize runs once per instance. Apri opens one
 * session on the first initialized token and keeps it in _sessione for later object searches,
 * attribute reads and signatures. Dispose logs out when Accedi succeeded, closes the session,
 * finalizes the module and unloads the library, in that order.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PctCore;

/// <summary>Caricamento della libreria PKCS#11 e chiamate alle funzioni della CK_FUNCTION_LIST.</summary>
public sealed partial class Pkcs11
{
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint LoadLibrary(string nome);
    [DllImport("kernel32", CharSet = CharSet.Ansi)] private static extern nint GetProcAddress(nint lib, string nome);
    [DllImport("kernel32")] private static extern bool FreeLibrary(nint lib);
    /// <summary>
    /// The dl entry points come from libdl.so.2 and are used whenever Win is false.
    /// </summary>
    [DllImport("libdl.so.2")] private static extern nint dlopen(string nome, int modo);
    [DllImport("libdl.so.2")] private static extern nint dlsym(nint lib, string nome);
    [DllImport("libdl.so.2")] private static extern int dlclose(nint lib);
    [DllImport("libdl.so.2")] private static extern nint dlerror();
    /// <summary>
    /// RTLD_NOW resolves every symbol at load time, so a missing one fails inside dlopen instead of
    /// at its first call.
    /// </summary>
    private const int RTLD_NOW = 2;
    /// <summary>
    /// Tested in the token flags by Apri to prefer a slot whose token is initialized.
    /// </summary>
    private const uint CKF_TOKEN_INITIALIZED = 0x400;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DGetFunctionList(out nint lista);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DPuntatore(nint p);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DSessione(nuint sessione);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DGetSlotList(byte presenti, byte[]? slot, ref nuint numero);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DInfo(nuint id, byte[] info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DOpenSession(nuint slot, nuint flag, nint app, nint notifica, ref nuint sessione);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DLogin(nuint sessione, nuint utente, byte[] pin, nuint lunghezza);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DGetAttributeValue(nuint sessione, nuint obj, nint modello, nuint numero);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DModello(nuint sessione, nint modello, nuint numero);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DFindObjects(nuint sessione, byte[] obj, nuint max, ref nuint numero);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DSignInit(nuint sessione, nint meccanismo, nuint chiave);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint DSign(nuint sessione, byte[] dati, nuint lunghezza, byte[]? firma, ref nuint lunghezzaFirma);

    /// <summary>
    /// Builds a new delegate for entry indice of the function list through PuntatoreFunzione on
    /// every call.
    /// </summary>
    private T Fn<T>(int indice) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(PuntatoreFunzione(indice));

    public Pkcs11(string percorso)
    {
        Percorso = percorso;
        // The library stays loaded until Dispose; a load failure reports the Win32 error code on
        // Windows or the dlerror text elsewhere.
        _lib = Win ? LoadLibrary(percorso) : dlopen(percorso, RTLD_NOW);
        if (_lib == 0)
            throw new DllNotFoundException($"Libreria della chiavetta non caricabile: {percorso} " +
                (Win ? $"(errore {Marshal.GetLastWin32Error()})" : $"({Marshal.PtrToStringAnsi(dlerror())})"));
        // C_GetFunctionList is the only symbol looked up by name; every other function comes from
        // the list it writes into _funzioni.
        nint f = Win ? GetProcAddress(_lib, "C_GetFunctionList") : dlsym(_lib, "C_GetFunctionList");
        if (f == 0) throw new EntryPointNotFoundException($"{percorso} non e' una libreria PKCS#11 (manca C_GetFunctionList).");
        Verifica("C_GetFunctionList", Marshal.GetDelegateForFunctionPointer<DGetFunctionList>(f)(out _funzioni));
    }

    private void Inizializza()
    {
        if (_inizializzata) return;
        // CKR_CRYPTOKI_ALREADY_INITIALIZED counts as success, so a module already initialized
        // elsewhere in the process is accepted.
        uint rv = Rv(Fn<DPuntatore>(F_Initialize)(0));
        if (rv != CKR_CRYPTOKI_ALREADY_INITIALIZED) Verifica("C_Initialize", rv);
        _inizializzata = true;
    }

    /// <summary>Slot con un token presente.</summary>
    public IReadOnlyList<nuint> Slot()
    {
        lock (_blocco)
        {
            Inizializza();
            var getSlotList = Fn<DGetSlotList>(F_GetSlotList);
            nuint n = 0;
            // Two-call pattern: a null buffer first to learn the count, then a buffer sized for n
            // entries; the argument 1 asks only for slots with a token present.
            Verifica("C_GetSlotList", getSlotList(1, null, ref n));
            var buf = new byte[(int)n * UL];
            Verifica("C_GetSlotList", getSlotList(1, buf, ref n));
            // The second call updates n, so only the entries it reports are read.
            return Enumerable.Range(0, (int)n).Select(i => LeggiUl(buf, i * UL)).ToList();
        }
    }

    private byte[] TokenInfo(nuint slot)
    {
        // CK_TOKEN_INFO: label[32], manufacturerID[32], model[16], serialNumber[16], flags, ...
        var info = new byte[512];
        // The buffer is larger than the structure, so the module has room for the whole
        // CK_TOKEN_INFO.
        lock (_blocco) { Inizializza(); Verifica("C_GetTokenInfo", Fn<DInfo>(F_GetTokenInfo)(slot, info)); }
        return info;
    }

    public (string Descrizione, string Numero, string Tipo) InfoToken(nuint slot)
    {
        var info = TokenInfo(slot);
        string Testo(int da, int n) => Encoding.UTF8.GetString(info, da, n).TrimEnd(' ', '\0');
        // Offsets follow the layout in TokenInfo: label at 0, model at 64, serial number at 80,
        // each trimmed of space and NUL padding; Numero is the serial and Tipo the model.
        return (Testo(0, 32), Testo(80, 16), Testo(64, 16));
    }

    /// <summary>Apre la sessione sul primo token inizializzato; con il PIN esegue anche l'accesso.</summary>
    private void Apri(string? pin)
    {
        lock (_blocco)
        {
            // The session is opened once and then reused; later calls only perform the login.
            if (_sessione == 0)
            {
                var slot = Slot();
                // No slot with a token present raises ErrorePkcs11 naming C_GetSlotList.
                if (slot.Count == 0) throw new ErrorePkcs11("C_GetSlotList", 0xE0);
                // softhsm aggiunge uno slot vuoto: si preferisce un token inizializzato.
                nuint scelto = slot.Where(x => (LeggiUl(TokenInfo(x), 96) & CKF_TOKEN_INITIALIZED) != 0).DefaultIfEmpty(slot[0]).First();
                nuint s = 0;
                Verifica("C_OpenSession", Fn<DOpenSession>(F_OpenSession)(scelto, CKF_SERIAL_SESSION, 0, 0, ref s));
                _sessione = s;
            }
            // Without a PIN only the session is ensured, which is how FirmaRsaPkcs1 calls Apri.
            if (pin is null) return;
            var b = Encoding.UTF8.GetBytes(pin);
            uint rv = Rv(Fn<DLogin>(F_Login)(_sessione, CKU_USER, b, (nuint)b.Length));
            // CKR_USER_ALREADY_LOGGED_IN counts as success, so Accedi can be called again on the
            // same session.
            if (rv != CKR_USER_ALREADY_LOGGED_IN) Verifica("C_Login", rv);
        }
    }

    public void Accedi(string pin)
    {
        // _autenticato is set only after Apri returns without error, and tells Dispose to call
        // C_Logout.
        lock (_blocco) { Apri(pin); _autenticato = true; }
    }

    private unsafe IEnumerable<nuint> Trova(uint cko, byte[]? id = null)
    {
        lock (_blocco)
        {
            // Eight bytes leave room for the class value at either native width.
            var classe = new byte[8];
            id ??= Array.Empty<byte>();
            var modello = new byte[2 * DimStruct];
            var trovati = new List<nuint>();
            fixed (byte* m = modello, c = classe, i = id)
            {
                ScriviUl(c, 0, cko);
                ScriviAttributo(m, 0, CKA_CLASS, (nint)c, UL);
                ScriviAttributo(m, 1, CKA_ID, (nint)i, id.Length);
                // The template always holds CKA_CLASS and adds CKA_ID only when an id is given, so
                // an empty id matches every object of that class.
                Verifica("C_FindObjectsInit", Fn<DModello>(F_FindObjectsInit)(_sessione, (nint)m, id.Length > 0 ? 2u : 1u));
            }
            // C_FindObjectsFinal runs even when a fetch fails, so the session is not left with a
            // search in progress.
            try
            {
                var buf = new byte[16 * UL];
                var findObjects = Fn<DFindObjects>(F_FindObjects);
                // Up to 16 handles are fetched per call until a call returns none; n starts at 16
                // only to enter the loop.
                for (nuint n = 16; n > 0;)
                {
                    Verifica("C_FindObjects", findObjects(_sessione, buf, 16, ref n));
                    for (int k = 0; k < (int)n; k++) trovati.Add(LeggiUl(buf, k * UL));
                }
            }
            finally { Fn<DSessione>(F_FindObjectsFinal)(_sessione); }
            return trovati;
        }
    }

    /// <summary>Valore dell'attributo, o null se l'oggetto non lo ha o non lo rende leggibile.</summary>
    private unsafe byte[]? Attributo(nuint obj, uint cka)
    {
        lock (_blocco)
        {
            var getAttributeValue = Fn<DGetAttributeValue>(F_GetAttributeValue);
            var modello = new byte[DimStruct];
            fixed (byte* m = modello)
            {
                // The first call passes a null value pointer to ask only for the length, read back
                // from the attribute's length field at OffLen.
                ScriviAttributo(m, 0, cka, 0, 0);
                // Any error code, such as a missing or sensitive attribute, yields null.
                if (Rv(getAttributeValue(_sessione, obj, (nint)m, 1)) != CKR_OK) return null;
                nuint n = LeggiUl(m + OffLen);
                // CK_UNAVAILABLE_INFORMATION is (CK_ULONG)-1, 4 or 8 bytes wide.
                if (n > int.MaxValue) return null;
                var valore = new byte[(int)n];
                fixed (byte* v = valore)
                {
                    // The second call passes a buffer of the reported length to receive the value.
                    ScriviAttributo(m, 0, cka, (nint)v, valore.Length);
                    if (Rv(getAttributeValue(_sessione, obj, (nint)m, 1)) != CKR_OK) return null;
                }
                return valore;
            }
        }
    }

    /// <summary>
    /// Firma RSA PKCS#1 v1.5 (CKM_RSA_PKCS) con la chiave privata di id indicato: i dati sono gia' il DigestInfo.
    /// Se la chiave chiede il PIN a ogni firma (CKA_ALWAYS_AUTHENTICATE) lo si chiede con pin.
    /// </summary>
    public unsafe byte[] FirmaRsaPkcs1(byte[] id, byte[] dati, Func<string>? pin)
    {
        lock (_blocco)
        {
            Apri(null);
            // Takes the first private key whose CKA_ID matches; no match leaves 0, which raises
            // ErrorePkcs11 for C_FindObjects.
            nuint chiave = Trova(CKO_PRIVATE_KEY, id).FirstOrDefault();
            if (chiave == 0) throw new ErrorePkcs11("C_FindObjects", 0x82);
            // The per-signature PIN is asked only when a callback was given and the attribute's
            // first byte is non-zero; a null or empty attribute counts as false.
            bool pinOgniFirma = pin is not null && Attributo(chiave, CKA_ALWAYS_AUTHENTICATE) is [not 0, ..];
            var meccanismo = new byte[DimStruct];
            fixed (byte* m = meccanismo)
            {
                // CK_MECHANISM has the same three fields as CK_ATTRIBUTE, so the attribute writer
                // fills it with no parameter and zero length.
                ScriviAttributo(m, 0, CKM_RSA_PKCS, 0, 0);
                Verifica("C_SignInit", Fn<DSignInit>(F_SignInit)(_sessione, (nint)m, chiave));
            }
            var sign = Fn<DSign>(F_Sign);
            nuint n = 0;
            // Il PIN di firma va dato subito dopo C_SignInit. Se l'accesso non riesce, un C_Sign senza accesso
            // (che fallisce) chiude l'operazione, altrimenti le firme successive troverebbero CKR_OPERATION_ACTIVE.
            if (pinOgniFirma)
                try { var b = Encoding.UTF8.GetBytes(pin!()); Verifica("C_Login", Fn<DLogin>(F_Login)(_sessione, CKU_CONTEXT_SPECIFIC, b, (nuint)b.Length)); }
                catch { n = 1024; sign(_sessione, dati, (nuint)dati.Length, new byte[1024], ref n); throw; }
            // Two-call pattern again: a null output learns the length, then the real signature is
            // produced, and n may shrink, hence Take.
            Verifica("C_Sign", sign(_sessione, dati, (nuint)dati.Length, null, ref n));
            var firma = new byte[(int)n];
            Verifica("C_Sign", sign(_sessione, dati, (nuint)dati.Length, firma, ref n));
            return firma.Take((int)n).ToArray();
        }
    }

    /// <summary>La sessione e' aperta e il token risponde (false se la chiavetta e' stata tolta).</summary>
    public bool SessioneValida()
    {
        // Any error from C_GetSessionInfo, including one caused by a removed token, gives false.
        lock (_blocco)
            return _sessione != 0 && Rv(Fn<DInfo>(F_GetSessionInfo)(_sessione, new byte[8 * 8])) == CKR_OK;
    }

    public void Dispose()
    {
        lock (_blocco)
        {
            // A second Dispose finds the session closed, the module finalized and _liberata set,
            // so it only returns.
            if (_sessione != 0)
            {
                if (_autenticato) Fn<DSessione>(F_Logout)(_sessione);
                Fn<DSessione>(F_CloseSession)(_sessione);
                _sessione = 0;
                _autenticato = false;
            }
            if (_inizializzata) Fn<DPuntatore>(F_Finalize)(0);
            _inizializzata = false;
            if (_liberata) return;
            _liberata = true;
            if (Win) FreeLibrary(_lib); else dlclose(_lib);
        }
    }

    /// <summary>
    /// Keeps FreeLibrary or dlclose to a single call per instance.
    /// </summary>
    private bool _liberata;
}
