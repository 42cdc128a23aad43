using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using Localization;

using PctCore.Dati;

using PctDesktop;

namespace App.CalendarSync;

/// <summary>Esito di una sincronizzazione del calendario: eventi creati, aggiornati, invariati, tolti, e gli errori.</summary>
public sealed class EsitoSincronizzazione
{
    public int Creati { get; set; }
    public int Aggiornati { get; set; }
    public int Invariati { get; set; }
    public int Tolti { get; set; }
    public List<string> Errori { get; } = [];

    public override string ToString() =>
        Texts.QG() + Creati + Texts.nH() + Aggiornati + Texts.nh() + Invariati + Texts.nI() + Tolti + Texts.ni()
        + string.Concat(Errori.Select(errore => Environment.NewLine + errore));
}

/// <summary>
/// Credenziali e collegamento a Google Calendar, tenuti nella cartella <see cref="Cartella"/>:
/// il file del client OAuth importato, il token e gli eventi già sincronizzati. Parla JSON via HTTP
/// con il servizio dei calendari (indirizzo da PCT_GOOGLE_API) e con il token_uri del client.
/// </summary>
public sealed class CredentialStore
{
    /// <summary>Cartella dello stato del collegamento; la imposta la finestra principale.</summary>
    public static string Cartella { get; set; } = "";

    const string FileCredenziali = "credenziali.json", FileToken = "token.json", FileEventi = "eventi.json";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Indirizzo dell'API dei calendari: PCT_GOOGLE_API se impostata.</summary>
    static string Api => Environment.GetEnvironmentVariable("PCT_GOOGLE_API") is { Length: > 0 } api
        ? api.TrimEnd('/')
        : "https://www.googleapis.com/calendar/v3";

    static Archivio Stato => new(Cartella);

    public sealed class Token
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTime ScadeAccesso { get; set; }
        /// <summary>Fine della validità del collegamento (del refresh token), se il servizio la comunica.</summary>
        public DateTime? Scadenza { get; set; }
    }

    public sealed class Sincronizzato
    {
        public string Impronta { get; set; } = "";
        public string Etag { get; set; } = "";
        public DateTime Inizio { get; set; }
    }

    public sealed class Sincronizzati
    {
        public string Calendario { get; set; } = "";
        public Dictionary<string, Sincronizzato> Eventi { get; set; } = [];
    }

    sealed record Client(string Id, string Segreto, string TokenUri);

    /// <summary>Il client del file importato (formato «installed» o «web» delle app Google), o null.</summary>
    static Client? LeggiClient(string json)
    {
        try
        {
            JsonNode? radice = JsonNode.Parse(json);
            JsonNode? app = radice?["installed"] ?? radice?["web"];
            string? id = (string?)app?["client_id"], segreto = (string?)app?["client_secret"];
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(segreto)) return null;
            return new Client(id!, segreto!, (string?)app!["token_uri"] is { Length: > 0 } uri ? uri : "https://oauth2.googleapis.com/token");
        }
        catch { return null; }
    }

    static Client? ClientSalvato()
    {
        string percorso = Path.Combine(Cartella, FileCredenziali);
        return File.Exists(percorso) ? LeggiClient(File.ReadAllText(percorso)) : null;
    }

    static Token? TokenSalvato() => Stato.Leggi<Token?>(FileToken, null) is { RefreshToken.Length: > 0 } token ? token : null;

    static Sincronizzati EventiSalvati() => Stato.Leggi(FileEventi, new Sincronizzati());

    public static bool CredenzialiPresenti => ClientSalvato() != null;

    public static bool Collegato => CredenzialiPresenti && TokenSalvato() != null;

    public static DateTime? Scadenza => TokenSalvato()?.Scadenza;

    /// <summary>Nessun client viaggia col programma: le credenziali si importano.</summary>
    public static bool AppIncorporata => false;

    /// <summary>Importa il file delle credenziali del client; il collegamento precedente decade.</summary>
    public static void ImportaCredenziali(string file)
    {
        if (LeggiClient(File.ReadAllText(file)) == null)
            throw new InvalidDataException("Il file non contiene le credenziali di un'app Google (client_id e client_secret).");
        Directory.CreateDirectory(Cartella);
        File.Copy(file, Path.Combine(Cartella, FileCredenziali), true);
        Scollega();
    }

    /// <summary>Scollega: dimentica il token. Gli eventi già sincronizzati restano noti.</summary>
    public static void Scollega()
    {
        string percorso = Path.Combine(Cartella, FileToken);
        if (File.Exists(percorso)) File.Delete(percorso);
    }

    /// <summary>Identificativi delle voci già sul calendario.</summary>
    public static HashSet<string> IdSincronizzati() => [.. EventiSalvati().Eventi.Keys];

    /// <summary>Collega: chiede un token al token_uri del client.</summary>
    public async Task CollegaAsync(CancellationToken ct)
    {
        Client client = ClientSalvato() ?? throw new InvalidOperationException(Texts.CredentialsMissing());
        SalvaToken(await RichiediTokenAsync(client, new() { ["grant_type"] = "client_credentials" }, ct).ConfigureAwait(false), null);
    }

    static async Task<JsonNode> RichiediTokenAsync(Client client, Dictionary<string, string> campi, CancellationToken ct)
    {
        campi["client_id"] = client.Id;
        campi["client_secret"] = client.Segreto;
        using var risposta = await Http.PostAsync(client.TokenUri, new FormUrlEncodedContent(campi), ct).ConfigureAwait(false);
        string testo = await risposta.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!risposta.IsSuccessStatusCode) throw new OperationException(Errore(testo, risposta), (int)risposta.StatusCode);
        return JsonNode.Parse(testo) ?? throw new OperationException(testo);
    }

    static Token SalvaToken(JsonNode risposta, Token? precedente)
    {
        DateTime adesso = DateTime.Now;
        var token = new Token
        {
            AccessToken = (string?)risposta["access_token"] ?? "",
            // A refresh answer carries no new refresh token: the old one stays valid.
            RefreshToken = (string?)risposta["refresh_token"] ?? precedente?.RefreshToken ?? "",
            ScadeAccesso = adesso.AddSeconds(((int?)risposta["expires_in"] ?? 3600) - 60),
            Scadenza = (int?)risposta["refresh_token_expires_in"] is { } durata ? adesso.AddSeconds(durata) : precedente?.Scadenza
        };
        Stato.Scrivi(FileToken, token);
        return token;
    }

    static async Task<string> AccessoAsync(CancellationToken ct)
    {
        Token token = TokenSalvato() ?? throw new InvalidOperationException(Texts.Qc());
        if (token.ScadeAccesso > DateTime.Now) return token.AccessToken;
        Client client = ClientSalvato() ?? throw new InvalidOperationException(Texts.CredentialsMissing());
        JsonNode risposta = await RichiediTokenAsync(client, new() { ["grant_type"] = "refresh_token", ["refresh_token"] = token.RefreshToken }, ct).ConfigureAwait(false);
        return SalvaToken(risposta, token).AccessToken;
    }

    static string Errore(string testo, HttpResponseMessage risposta)
    {
        try
        {
            JsonNode? errore = JsonNode.Parse(testo)?["error"];
            // The API nests {code, message}; the token endpoint gives a code and a description.
            if (errore is JsonObject oggetto) return (string?)oggetto["message"] ?? testo;
            if (errore != null) return (string?)errore + ((string?)JsonNode.Parse(testo)!["error_description"] is { } d ? ": " + d : "");
        }
        catch { }
        return (int)risposta.StatusCode + " " + risposta.ReasonPhrase;
    }

    static async Task<JsonNode?> ChiamaAsync(HttpMethod metodo, string percorso, JsonNode? corpo, CancellationToken ct)
    {
        using var richiesta = new HttpRequestMessage(metodo, Api + percorso);
        richiesta.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessoAsync(ct).ConfigureAwait(false));
        if (corpo != null) richiesta.Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json");
        using var risposta = await Http.SendAsync(richiesta, ct).ConfigureAwait(false);
        string testo = await risposta.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!risposta.IsSuccessStatusCode) throw new OperationException(Errore(testo, risposta), (int)risposta.StatusCode);
        return testo.Trim().Length == 0 ? null : JsonNode.Parse(testo);
    }

    /// <summary>Tutte le voci di un elenco dell'API, pagina per pagina.</summary>
    static async Task<List<JsonNode>> ElencoAsync(string percorso, CancellationToken ct)
    {
        var voci = new List<JsonNode>();
        string? pagina = null;
        do
        {
            JsonNode? risposta = await ChiamaAsync(HttpMethod.Get, percorso + (pagina == null ? "" : "?pageToken=" + Uri.EscapeDataString(pagina)), null, ct).ConfigureAwait(false);
            voci.AddRange((risposta?["items"] as JsonArray ?? []).OfType<JsonNode>());
            pagina = (string?)risposta?["nextPageToken"];
        } while (pagina != null);
        return voci;
    }

    /// <summary>Calendari in cui si può scrivere: id, nome, e se è il calendario principale dell'utente.</summary>
    static async Task<List<(string Id, string Nome, bool EMio)>> CalendariAsync(CancellationToken ct) =>
        (await ElencoAsync("/users/me/calendarList", ct).ConfigureAwait(false))
            .Where(c => (string?)c["accessRole"] is null or "owner" or "writer")
            .Select(c => ((string?)c["id"] ?? "", (string?)c["summary"] ?? "", (bool?)c["primary"] == true)).ToList();

    /// <summary>I calendari dell'utente, per la scelta.</summary>
    public async Task<List<(string Nome, bool EMio)>> ElencoCalendariAsync() =>
        (await CalendariAsync(CancellationToken.None).ConfigureAwait(false)).Select(c => (c.Nome, c.EMio)).ToList();

    /// <summary>
    /// Allinea il calendario scelto alle voci dei fascicoli (<see cref="CalendarExport.BuildAgendaItems"/>),
    /// confrontate per <see cref="AgendaItem.Id"/>: crea le nuove, aggiorna quelle cambiate qui o sul
    /// calendario, lascia le altre, toglie quelle sparite dal periodo. Gli errori di una voce non fermano le altre.
    /// </summary>
    public async Task<EsitoSincronizzazione> SincronizzaAsync(List<Fascicolo> fascicoli, PctSettings impostazioni)
    {
        CancellationToken ct = CancellationToken.None;
        DateTime dal = DateTime.Today.AddDays(impostazioni.SincronizzaPassate ? -impostazioni.GiorniStorico : 0);
        // Two hearings of a case on one day share an id: the first one stands for both.
        List<AgendaItem> voci = [.. CalendarExport.BuildAgendaItems(fascicoli, dal, impostazioni).GroupBy(voce => voce.Id).Select(gruppo => gruppo.First())];
        string calendario = string.IsNullOrWhiteSpace(impostazioni.Calendario)
            ? "primary"
            : (await CalendariAsync(ct).ConfigureAwait(false)).FirstOrDefault(c => c.Nome == impostazioni.Calendario.Trim()).Id
              ?? throw new OperationException("Calendario non trovato: " + impostazioni.Calendario, 404);
        string percorso = "/calendars/" + Uri.EscapeDataString(calendario) + "/events";
        Sincronizzati stato = EventiSalvati();
        // Events synced into another calendar stay there and are no longer tracked.
        if (stato.Calendario != calendario) stato = new Sincronizzati { Calendario = calendario };
        Dictionary<string, string> remoti = (await ElencoAsync(percorso, ct).ConfigureAwait(false))
            .Where(e => (string?)e["status"] != "cancelled" && (string?)e["id"] != null)
            .ToDictionary(e => (string)e["id"]!, e => (string?)e["etag"] ?? "");
        var esito = new EsitoSincronizzazione();
        try
        {
            foreach (AgendaItem voce in voci)
            {
                try
                {
                    JsonObject corpo = CorpoEvento(voce, impostazioni);
                    string impronta = CalendarExport.StableId(corpo.ToJsonString());
                    JsonNode? risposta;
                    if (remoti.TryGetValue(voce.Id, out string? etag))
                    {
                        // Unchanged means: same content sent last time, and nobody edited it on the calendar since.
                        if (stato.Eventi.TryGetValue(voce.Id, out Sincronizzato? noto) && noto.Impronta == impronta && noto.Etag == etag)
                        {
                            esito.Invariati++;
                            continue;
                        }
                        risposta = await ChiamaAsync(HttpMethod.Put, percorso + "/" + voce.Id, corpo, ct).ConfigureAwait(false);
                        esito.Aggiornati++;
                    }
                    else
                    {
                        try { risposta = await ChiamaAsync(HttpMethod.Post, percorso, corpo, ct).ConfigureAwait(false); }
                        // A deleted event keeps its id on the calendar: it is brought back by an update.
                        catch (OperationException ex) when (ex.Status == 409) { risposta = await ChiamaAsync(HttpMethod.Put, percorso + "/" + voce.Id, corpo, ct).ConfigureAwait(false); }
                        esito.Creati++;
                    }
                    stato.Eventi[voce.Id] = new Sincronizzato { Impronta = impronta, Etag = (string?)risposta?["etag"] ?? "", Inizio = voce.Inizio };
                }
                catch (Exception ex) { esito.Errori.Add(voce.Titolo + ": " + ex.Message); }
            }
            var attuali = voci.Select(voce => voce.Id).ToHashSet();
            foreach (var (id, noto) in stato.Eventi.ToList())
            {
                // Items before the period are past, not gone: they stay on the calendar.
                if (attuali.Contains(id) || noto.Inizio.Date < dal.Date) continue;
                try
                {
                    if (remoti.ContainsKey(id))
                    {
                        await ChiamaAsync(HttpMethod.Delete, percorso + "/" + id, null, ct).ConfigureAwait(false);
                        esito.Tolti++;
                    }
                    stato.Eventi.Remove(id);
                }
                catch (Exception ex) { esito.Errori.Add(id + ": " + ex.Message); }
            }
        }
        finally { Stato.Scrivi(FileEventi, stato); }
        return esito;
    }

    /// <summary>L'evento del calendario per la voce: orario (ora italiana) o di un giorno intero, promemoria e colore dalle impostazioni.</summary>
    static JsonObject CorpoEvento(AgendaItem voce, PctSettings impostazioni)
    {
        DateTime fine = voce.ConOra ? voce.Inizio.AddMinutes(Math.Max(5, impostazioni.DurataMinuti)) : voce.Inizio.Date.AddDays(1);
        JsonObject Quando(DateTime t) => voce.ConOra
            ? new() { ["dateTime"] = t.ToString("yyyy-MM-dd'T'HH:mm:ss"), ["timeZone"] = "Europe/Rome" }
            : new() { ["date"] = t.ToString("yyyy-MM-dd") };
        List<int>? minuti = CalendarExport.ParseReminderMinutes(impostazioni.Promemoria, !voce.ConOra);
        var evento = new JsonObject
        {
            ["id"] = voce.Id,
            ["status"] = "confirmed",
            ["summary"] = voce.Titolo,
            ["location"] = voce.Luogo,
            ["description"] = voce.Descrizione.Replace(Texts.DescriptionSeparator(), "\n"),
            ["start"] = Quando(voce.Inizio),
            ["end"] = Quando(fine),
            ["reminders"] = minuti == null
                ? new JsonObject { ["useDefault"] = true }
                : new JsonObject { ["useDefault"] = false, ["overrides"] = new JsonArray([.. minuti.Select(m => (JsonNode)new JsonObject { ["method"] = "popup", ["minutes"] = m })]) }
        };
        if (!string.IsNullOrWhiteSpace(impostazioni.Colore)) evento["colorId"] = impostazioni.Colore;
        return evento;
    }
}
