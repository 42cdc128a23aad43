using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PctCore.Notifiche;

/// <summary>Una PEC trovata su un elenco pubblico, con tutto cio' che serve mostrare.</summary>
public sealed record DomicilioTrovato(
    string Denominazione,
    string CodiceFiscale,
    string Pec,
    string Tipo,      // dall'elenco: giudiziario, accuse ricezione, ...
    string Ufficio,
    string Elenco)    // da dove viene: IPA, INI-PEC, INAD
{
    public override string ToString() =>
        Denominazione + "  ·  " + Pec
        + (Ufficio.Length > 0 ? "  ·  " + Ufficio : "")
        + (CodiceFiscale.Length > 0 ? "  ·  CF " + CodiceFiscale : "");
}

/// <summary>
/// Consultazione degli elenchi di indirizzi telematici. Le fonti PUBBLICHE si leggono in rete;
/// INI-PEC e INAD non hanno un servizio consentito agli utenti comuni: si apre il loro sito.
/// </summary>
public static class PubbliciElenchi
{
    // IPA: il censimento delle amministrazioni pubbliche, con i loro domicili digitali
    // (quelli che a un notificante servono davvero). PCT_IPA_URL, se indicato, punta a un altro servizio.
    static string Ipa => Environment.GetEnvironmentVariable("PCT_IPA_URL") is { Length: > 0 } url
        ? url : "https://www.indicepa.gov.it/ipa-dati/api/3/action/datastore_search";
    const string RisorsaDomicili = "0226284e-27e5-4fdd-8bf9-4deba9f4d239";

    /// <summary>
    /// All searches share one client. A request still running after 30 seconds is cancelled with an
    /// exception.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Cerca nell'IPA per denominazione o per codice fiscale (11 cifre).</summary>
    public static async Task<List<DomicilioTrovato>> CercaIpaAsync(string testo, CancellationToken ct = default)
    {
        testo = testo.Trim();
        // Texts shorter than three characters return an empty list without a network call.
        if (testo.Length < 3) return new List<DomicilioTrovato>();
        // An 11-digit text is taken as a tax code and matched exactly on Codice_fiscale_ente. Any
        // other text goes to the free-text search q.
        bool cf = testo.Length == 11 && testo.All(char.IsDigit);
        string query = $"{Ipa}?resource_id={RisorsaDomicili}&limit=1000&" +
            (cf
                ? $"filters={Uri.EscapeDataString(JsonSerializer.Serialize(new Dictionary<string, string> { ["Codice_fiscale_ente"] = testo }))}"
                : $"q={Uri.EscapeDataString(testo)}");
        using var r = await Http.GetAsync(query, ct);
        r.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
        // A reply without result or records gives an empty list rather than an exception.
        if (!doc.RootElement.TryGetProperty("result", out var result)
            || !result.TryGetProperty("records", out var records))
            return new List<DomicilioTrovato>();
        // Records with no '@' in the address are dropped. Addresses that differ only in letter
        // case keep the first record. If records is not an array, EnumerateArray throws.
        return records.EnumerateArray()
            .Select(e => new DomicilioTrovato(
                Campo(e, "Denominazione_ente"), Campo(e, "Codice_fiscale_ente"),
                Campo(e, "Domicilio_digitale"), Campo(e, "Tipo_domicilio_digitale"),
                Campo(e, "Descrizione_aoo"), ElencoIpa))
            .Where(d => d.Pec.Contains('@'))
            .DistinctBy(d => d.Pec.ToLowerInvariant())
            .ToList();
    }

    /// <summary>
    /// Missing or non-string fields become "", so the records built here never hold null fields.
    /// </summary>
    internal static string Campo(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";

    public const string ElencoIpa = "IPA (art. 6-ter CAD)";

    /// <summary>
    /// INI-PEC e INAD non offrono un servizio di consultazione a chi non e' ente convenzionato:
    /// non si calcolano indirizzi, si apre il loro sito di ricerca.
    /// </summary>
    public const string SitoIniPec = "https://www.inipec.gov.it/cerca-pec";
    public const string SitoInad = "https://www.domiciliodigitale.gov.it/";
}
