using System.Text.Json;

namespace StudioDesk.Scadenze;

/// <summary>
/// Calendari festivi, politiche di computo e regole, con i loro stati e le approvazioni. Una regola
/// passa da Bozza/Approvabile ad Approvato e poi a Vigente (se i controlli di attivazione sono
/// superati); una regola vigente si può sospendere. Ogni passaggio rifiutato solleva
/// <see cref="ErroreScadenze"/>.
/// </summary>
public sealed class Catalogo
{
    private readonly DatiCatalogo _dati;

    internal Catalogo(DatiCatalogo dati) => _dati = dati;

    public IReadOnlyList<CalendarioFestivo> Calendari => _dati.Calendari;
    public IReadOnlyList<PoliticaComputo> Politiche => _dati.Politiche;
    public IReadOnlyList<Regola> Regole => _dati.Regole;

    public CalendarioFestivo? Calendario(string id, int versione) =>
        _dati.Calendari.FirstOrDefault(c => c.Id == id && c.Versione == versione);

    public Regola? Regola(string id, int versione) =>
        _dati.Regole.FirstOrDefault(r => r.Id == id && r.Versione == versione);

    /// <summary>La politica con quell'Id: l'ultima versione approvata, altrimenti l'ultima.</summary>
    internal PoliticaComputo? Politica(string id) =>
        _dati.Politiche.Where(p => p.Id == id).OrderByDescending(p => p.Approvata).ThenByDescending(p => p.Versione).FirstOrDefault();

    /// <summary>Cosa impedisce di rendere vigente la regola; vuoto se nulla.</summary>
    public List<string> ControlliAttivazione(Regola regola)
    {
        var problemi = new List<string>();
        if (regola.Fonti.Count == 0)
        {
            problemi.Add("nessuna fonte");
        }
        problemi.AddRange(regola.Fonti.Where(f => f.Revisore is null || f.VerificataIl is null)
            .Select(f => $"fonte non verificata: {f.Riferimento}"));
        var politica = Politica(regola.Vincolo.PoliticaId);
        if (politica is null)
        {
            problemi.Add($"politica di computo assente: {regola.Vincolo.PoliticaId}");
        }
        else
        {
            if (!politica.Approvata)
            {
                problemi.Add($"politica non approvata: {politica.Titolo}");
            }
            if (politica.CalendarioId is { } idCalendario && Calendario(idCalendario, politica.CalendarioVersione) is not { Approvato: true })
            {
                problemi.Add($"calendario festivo non approvato: {idCalendario}");
            }
        }
        return problemi;
    }

    public void ApprovaCalendario(string id, int versione, string utente, string aut, string nota)
    {
        var calendario = Calendario(id, versione) ?? throw new ErroreScadenze($"Calendario inesistente: {id}@{versione}");
        if (calendario.Approvato)
        {
            throw new ErroreScadenze($"Il calendario «{calendario.Titolo}» è già approvato");
        }
        calendario.Approvato = true;
        calendario.Approvazioni.Add(new Approvazione("approvato", utente, aut, DateTime.Now, nota));
    }

    /// <summary>Una politica si approva solo con il suo calendario approvato e i casi attesi tutti verificati.</summary>
    public void ApprovaPolitica(string id, int versione, string utente, string aut, string nota)
    {
        var politica = _dati.Politiche.FirstOrDefault(p => p.Id == id && p.Versione == versione)
                       ?? throw new ErroreScadenze($"Politica inesistente: {id}@{versione}");
        if (politica.Approvata)
        {
            throw new ErroreScadenze($"La politica «{politica.Titolo}» è già approvata");
        }
        var calendario = politica.CalendarioId is null ? null : Calendario(politica.CalendarioId, politica.CalendarioVersione);
        if (politica.CalendarioId is not null && calendario is not { Approvato: true })
        {
            throw new ErroreScadenze($"«{politica.Titolo}»: il calendario {politica.CalendarioId}@{politica.CalendarioVersione} non è approvato");
        }
        var difetti = Motore.VerificaCasiAttesi(politica, calendario);
        if (difetti.Count > 0)
        {
            throw new ErroreScadenze($"«{politica.Titolo}»: casi attesi non verificati: {string.Join("; ", difetti)}");
        }
        politica.Approvata = true;
        politica.Approvazioni.Add(new Approvazione("approvata", utente, aut, DateTime.Now, nota));
    }

    /// <summary>Approva una regola in bozza: chi approva ne verifica anche le fonti non ancora verificate.</summary>
    public void Approva(string id, int versione, string utente, string aut, string nota)
    {
        var regola = Trova(id, versione);
        if (regola.Stato is not (StatoEditoriale.Bozza or StatoEditoriale.Approvabile))
        {
            throw new ErroreScadenze($"«{regola.Titolo}» è {regola.Stato}: si approvano solo regole in bozza o approvabili");
        }
        if (regola.Fonti.Count == 0)
        {
            throw new ErroreScadenze($"«{regola.Titolo}» non cita alcuna fonte");
        }
        foreach (var fonte in regola.Fonti.Where(f => f.Revisore is null))
        {
            fonte.Revisore = utente;
            fonte.VerificataIl = DateOnly.FromDateTime(DateTime.Today);
        }
        regola.Stato = StatoEditoriale.Approvato;
        regola.Approvazioni.Add(new Approvazione("approvata", utente, aut, DateTime.Now, nota));
    }

    /// <summary>Rende vigente una regola approvata; un'altra versione vigente della stessa regola è revocata.</summary>
    public void Attiva(string id, int versione, string utente, string aut)
    {
        var regola = Trova(id, versione);
        if (regola.Stato != StatoEditoriale.Approvato)
        {
            throw new ErroreScadenze($"«{regola.Titolo}» è {regola.Stato}: si attivano solo regole approvate");
        }
        var problemi = ControlliAttivazione(regola);
        if (problemi.Count > 0)
        {
            throw new ErroreScadenze($"«{regola.Titolo}» non si può attivare: {string.Join("; ", problemi)}");
        }
        foreach (var vecchia in _dati.Regole.Where(r => r.Id == id && r.Versione != versione && r.Stato == StatoEditoriale.Vigente))
        {
            vecchia.Stato = StatoEditoriale.Revocata;
            vecchia.Approvazioni.Add(new Approvazione("revocata", utente, aut, DateTime.Now, $"sostituita dalla versione {versione}"));
        }
        regola.Stato = StatoEditoriale.Vigente;
        regola.Approvazioni.Add(new Approvazione("attivata", utente, aut, DateTime.Now, ""));
    }

    public void Sospendi(string id, int versione, string utente, string aut, string motivo)
    {
        var regola = Trova(id, versione);
        if (regola.Stato != StatoEditoriale.Vigente)
        {
            throw new ErroreScadenze($"«{regola.Titolo}» è {regola.Stato}: si sospendono solo regole vigenti");
        }
        regola.Stato = StatoEditoriale.Sospesa;
        regola.Approvazioni.Add(new Approvazione("sospesa", utente, aut, DateTime.Now, motivo));
    }

    private Regola Trova(string id, int versione) => Regola(id, versione) ?? throw new ErroreScadenze($"Regola inesistente: {id}@{versione}");
}

/// <summary>Il contenuto di un catalogo, com'è nel file del catalogo civile e nell'archivio delle scadenze.</summary>
internal sealed class DatiCatalogo
{
    public List<CalendarioFestivo> Calendari { get; set; } = [];
    public List<PoliticaComputo> Politiche { get; set; } = [];
    public List<Regola> Regole { get; set; } = [];
    /// <summary>Le regole proposte insieme, in ordine.</summary>
    public List<List<string>> Serie { get; set; } = [];
}

/// <summary>Il catalogo civile di serie, che il programma porta con sé (catalogo-civile.json).</summary>
public static class CatalogoCivile
{
    private static DatiCatalogo? _serie;

    /// <summary>Una copia nuova del catalogo di serie, con tutti gli oggetti da approvare.</summary>
    internal static DatiCatalogo Carica()
    {
        var assembly = typeof(CatalogoCivile).Assembly;
        var nome = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("catalogo-civile.json", StringComparison.Ordinal))
                   ?? throw new ErroreScadenze("Il catalogo civile non è nel programma");
        using var flusso = assembly.GetManifestResourceStream(nome)!;
        return JsonSerializer.Deserialize<DatiCatalogo>(flusso, ServizioApp.Opzioni)!;
    }

    /// <summary>Le regole proposte con la regola data, lei compresa, in ordine.</summary>
    public static IReadOnlyList<string> SerieDi(string regolaId) =>
        (_serie ??= Carica()).Serie.FirstOrDefault(serie => serie.Contains(regolaId)) ?? [regolaId];

    /// <summary>Il rito del fascicolo nei valori del catalogo: lavoro, semplificato, cautelare o ordinario.</summary>
    public static string RitoFascicolo(string registro, string? rito)
    {
        var testo = (rito ?? "").ToLowerInvariant();
        if (registro.Equals("LAV", StringComparison.OrdinalIgnoreCase) || testo.Contains("lavoro") || testo.Contains("previdenz"))
        {
            return "lavoro";
        }
        if (testo.Contains("semplificat") || testo.Contains("sommari"))
        {
            return "semplificato";
        }
        return testo.Contains("cautelar") ? "cautelare" : "ordinario";
    }
}
