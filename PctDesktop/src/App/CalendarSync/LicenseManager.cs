using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Texts = Localization.Texts;

namespace App.CalendarSync
{
    /// <summary>
    /// Client del server licenze (HTTP/JSON): identità, accesso, registrazione, piani, fatturazione,
    /// acquisto e aggiornamenti. L'indirizzo del server viene dalla variabile d'ambiente
    /// <see cref="VariabileServer"/>; senza di essa ogni richiesta è rifiutata.
    /// </summary>
    /// <remarks>
    /// Every request that yields an OperationResult turns a network or protocol error into a refusal
    /// and never throws: Program.Main blocks on cgu() before the message loop. The local state
    /// (registered or not, the holder's login) only says whom to ask the server about; it grants
    /// nothing by itself.
    /// </remarks>
    public sealed class LicenseManager
    {
        /// <summary>Variabile d'ambiente con l'indirizzo base del server licenze.</summary>
        public const string VariabileServer = "PCT_LICENZE_URL";

        private const string FileStato = "abbonamento.json";
        private const string TipoJson = "application/json";

        private static readonly JsonSerializerOptions Opzioni = new() { PropertyNameCaseInsensitive = true };

        private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
        private readonly string fileStato;
        private StatoLocale stato;

        public LicenseManager()
        {
            // Without a valid address there is no base address, so every request fails and becomes
            // a refusal.
            if (Uri.TryCreate(Environment.GetEnvironmentVariable(VariabileServer)?.Trim().TrimEnd('/') + "/", UriKind.Absolute, out Uri? indirizzo))
                http.BaseAddress = indirizzo;
            fileStato = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Texts.bZ(), Texts.bz(), FileStato);
            stato = Leggi(fileStato);
        }

        /// <summary>L'installazione ha un abbonamento registrato presso il server.</summary>
        public bool Registrato => stato.Registrato;

        /// <summary>Login (email) del titolare, vuoto se non registrato.</summary>
        public string Email => stato.Email;

        /// <summary>Verifica dell'identità e della licenza del titolare presso il server.</summary>
        public Task<OperationResult> cgu() => Invia("identita", new { stato.Email, Macchina = Environment.MachineName });

        /// <summary>Piani in vendita; la risposta li porta in Dettagli.</summary>
        public Task<OperationResult> catalogo() => Invia<object?>("catalogo", null);

        /// <summary>Accesso con le credenziali; se il server consente, l'installazione risulta registrata.</summary>
        public async Task<OperationResult> Accedi(string email, string password)
        {
            OperationResult esito = await Invia("accesso", new { Email = email, Password = password, Macchina = Environment.MachineName }).ConfigureAwait(false);
            if (esito.Consentito) Salva(email);
            return esito;
        }

        /// <summary>Registrazione di un nuovo titolare; se il server consente, l'installazione risulta registrata.</summary>
        public async Task<OperationResult> Registra(RegistrationRequest dati)
        {
            OperationResult esito = await Invia("registrazione", dati).ConfigureAwait(false);
            if (esito.Consentito) Salva(dati.Email);
            return esito;
        }

        /// <summary>Invia i dati di fatturazione del titolare (i campi di ConfigDialog).</summary>
        public Task<OperationResult> SalvaFatturazione(Dictionary<string, string> dati) => Invia("fatturazione", new { stato.Email, Dati = dati });

        /// <summary>Acquisto del piano indicato dal suo codice.</summary>
        public Task<OperationResult> Acquista(string piano) => Invia("acquisto", new { stato.Email, Piano = piano, Macchina = Environment.MachineName });

        /// <summary>Dati del titolare portati da una risposta del server, null se non ce ne sono.</summary>
        public RegistrationRequest? A(OperationResult risultato)
        {
            try { return risultato.Dettagli?.Deserialize<RegistrationRequest>(Opzioni); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// La versione più recente se è più nuova di quella in uso, null altrimenti. A failure also
        /// gives null: the update check never throws into the UI.
        /// </summary>
        public async Task<JsonObject?> GetLatestVersionAsync(string versioneCorrente)
        {
            try
            {
                using HttpResponseMessage risposta = await http.GetAsync("versione?corrente=" + Uri.EscapeDataString(versioneCorrente ?? string.Empty)).ConfigureAwait(false);
                // 204 No Content means there is no newer version.
                if (risposta.StatusCode != HttpStatusCode.OK) return null;
                return JsonNode.Parse(await risposta.Content.ReadAsStringAsync().ConfigureAwait(false)) as JsonObject;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Scarica l'installatore della versione indicata nella cartella temporanea e ne restituisce
        /// il percorso. Unlike the other calls this one throws; the caller shows the error.
        /// </summary>
        public async Task<string> DownloadInstallerAsync(JsonObject versione, string nomeFile)
        {
            string percorso = Path.Combine(Path.GetTempPath(), nomeFile);
            using HttpResponseMessage risposta = await http.GetAsync("installer?versione=" + Uri.EscapeDataString(versione[Texts.LatestVersionKey()]?.ToString() ?? string.Empty),
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            risposta.EnsureSuccessStatusCode();
            using (Stream file = File.Create(percorso))
                await risposta.Content.CopyToAsync(file).ConfigureAwait(false);
            return percorso;
        }

        /// <summary>
        /// GET when corpo is null, else POST of corpo as JSON. The answer must be an OperationResult;
        /// anything else, an HTTP error claiming consent included, and any exception become a
        /// refusal whose Stato is the HTTP status (0 without one).
        /// </summary>
        private async Task<OperationResult> Invia<T>(string percorso, T corpo)
        {
            try
            {
                using HttpResponseMessage risposta = corpo is null
                    ? await http.GetAsync(percorso).ConfigureAwait(false)
                    : await http.PostAsync(percorso, new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, TipoJson)).ConfigureAwait(false);
                string testo = await risposta.Content.ReadAsStringAsync().ConfigureAwait(false);
                OperationResult? esito = null;
                try { esito = JsonSerializer.Deserialize<OperationResult>(testo, Opzioni); }
                catch (JsonException) { }
                if (esito is null || (esito.Consentito && !risposta.IsSuccessStatusCode))
                    throw new OperationException(risposta.ReasonPhrase ?? ((int)risposta.StatusCode).ToString(), (int)risposta.StatusCode);
                return esito;
            }
            catch (Exception ex)
            {
                return new OperationResult(false, ((ex as OperationException)?.Status ?? 0).ToString(), Texts.ErrorPrefix() + ex.GetBaseException().Message, new JsonObject());
            }
        }

        private void Salva(string email)
        {
            stato = new StatoLocale { Registrato = true, Email = email };
            // A state that cannot be written only means the next start asks to log in again.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileStato)!);
                File.WriteAllText(fileStato, JsonSerializer.Serialize(stato));
            }
            catch (Exception) { }
        }

        private static StatoLocale Leggi(string file)
        {
            // A missing or unreadable file is an unregistered installation.
            try { return File.Exists(file) ? JsonSerializer.Deserialize<StatoLocale>(File.ReadAllText(file)) ?? new StatoLocale() : new StatoLocale(); }
            catch (Exception) { return new StatoLocale(); }
        }

        /// <summary>Stato locale salvato in FileStato.</summary>
        private sealed class StatoLocale
        {
            public bool Registrato { get; set; }
            public string Email { get; set; } = string.Empty;
        }
    }
}
