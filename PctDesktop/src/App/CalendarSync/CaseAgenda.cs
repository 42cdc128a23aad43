using PctCore.Dati;
using StudioDesk.Scadenze;
using Texts = Localization.Texts;

namespace App.CalendarSync;

/// <summary>
/// Collegamento tra le scadenze (<see cref="ServizioApp"/>) e l'archivio dei fascicoli:
/// traduce i fascicoli in dati per il registro delle scadenze e tiene le udienze
/// allineate all'agenda.
/// </summary>
public static class CaseAgenda
{
    /// <summary>
    /// Shared by every caller and replaced whenever the folder or the normalised user differs from
    /// the cached one.
    /// </summary>
    private static ServizioApp? current;

    /// <summary>
    /// Il servizio delle scadenze, creato al primo uso e riusato; se la cartella o
    /// l'utente cambiano, lo ricrea.
    /// </summary>
    public static ServizioApp GetOrCreateService(string folder, string user)
    {
        // A blank user is compared as Environment.UserName and any other user is trimmed. A call
        // that differs only in surrounding spaces keeps the cached service.
        if ((current == null) || (current.Cartella != folder) || (current.Utente != (string.IsNullOrWhiteSpace(user) ? Environment.UserName : user.Trim())))
        {
            current = new ServizioApp(folder, Sistema.Pct, user);
        }
        return current;
    }

    /// <summary>Il servizio delle scadenze, se è già stato creato.</summary>
    public static ServizioApp? Attivo
    {
        get
        {
            return current;
        }
    }

    /// <summary>
    /// Traduce un fascicolo in dati per il registro delle scadenze: le udienze, gli
    /// eventi datati (separando quelli con il prefisso) e le righe di dettaglio marcate.
    /// </summary>
    public static DatiFascicolo BuildDatiFascicolo(Fascicolo fascicolo)
    {
        var hearings = fascicolo.Udienze().Select(ToHearingRecord).ToList();
        // This filter and the next one split dated events on the same case-insensitive prefix, so
        // each dated event lands in exactly one list. Undated events are dropped.
        var events = fascicolo.Eventi.Where(IsPlainDatedEvent).Select(ToEventRecord).ToList();
        var prefixedEvents = fascicolo.Eventi.Where(IsPrefixedDatedEvent).Select(ToPrefixedEventRecord).ToList();
        // Only detail lines starting with a marker are kept. The result is empty when none match.
        var details = string.Join(Texts.CaseSeparator(), fascicolo.Dettaglio.Where(StartsWithMarker));
        return new DatiFascicolo(Sistema.Pct, fascicolo.Corte, fascicolo.Registro, fascicolo.Numero, fascicolo.Anno, fascicolo.Parti, fascicolo.Depositato, hearings, events, prefixedEvents, details);
    }

    /// <summary>
    /// Riallinea le udienze del registro delle scadenze con i fascicoli indicati.
    /// Gli errori sono ignorati: il registro resta com'è.
    /// </summary>
    public static void SyncHearings(IEnumerable<Fascicolo> fascicoli, string folder, string user)
    {
        try
        {
            var service = GetOrCreateService(folder, user);
            // The list is built inside the try, so a failure while translating a case is swallowed
            // too.
            service.AllineaUdienze(fascicoli.Select(BuildDatiFascicolo).ToList(), DateOnly.FromDateTime(DateTime.Today), Texts.ih());
        }
        catch { }
    }

    /// <summary>
    /// Le voci d'agenda del fascicolo; vuoto se il servizio delle scadenze non è ancora stato creato.
    /// </summary>
    public static IEnumerable<VoceAgenda> AgendaEntriesFor(Fascicolo fascicolo)
    {
        // Yields an empty sequence rather than null when no service exists yet.
        return Attivo?.Voci().Where(entry => entry.ChiaveFascicolo == fascicolo.Chiave) ?? [];
    }

    /// <summary>Una riga del riquadro per la voce d'agenda.</summary>
    public static string FormatAgendaLine(VoceAgenda entry)
    {
        string marker = entry.DaRivedere ? Texts.ns() : Texts.EmptyValue();
        string name = entry.NomeBreve;
        // The date part is added only when the entry has a hearing day. Otherwise it is the empty
        // value.
        string date = entry.Udienza is { } day ? Texts.nT() + day.ToString(Texts.Y()) + Texts.T() : Texts.EmptyValue();
        return marker + name + date;
    }

    private static UdienzaRegistro ToHearingRecord(Udienza hearing)
    {
        DateOnly day = DateOnly.FromDateTime(hearing.Data);
        // The time is kept only when ConOra is set. Otherwise it is null, whatever time Data
        // carries.
        TimeOnly? time = hearing.ConOra ? TimeOnly.FromDateTime(hearing.Data) : null;
        return new UdienzaRegistro(day, time, Udienza.Testo(hearing.Data, hearing.ConOra, hearing.Sezione, hearing.Discussione), Texts.EmptyValue(), hearing.Esito);
    }

    private static bool IsPlainDatedEvent(Evento evento)
    {
        return evento.Giorno.HasValue && !evento.Descrizione.StartsWith(Texts.kK(), StringComparison.OrdinalIgnoreCase);
    }

    private static EventoStorico ToEventRecord(Evento evento)
    {
        // Only called after IsPlainDatedEvent, so Giorno has a value. A null Tipo becomes the
        // empty value.
        return new EventoStorico(DateOnly.FromDateTime(evento.Giorno!.Value), evento.Descrizione, evento.Tipo ?? Texts.EmptyValue());
    }

    private static bool IsPrefixedDatedEvent(Evento evento)
    {
        return evento.Giorno.HasValue && evento.Descrizione.StartsWith(Texts.kK(), StringComparison.OrdinalIgnoreCase);
    }

    private static EventoStorico ToPrefixedEventRecord(Evento evento)
    {
        // The type is always the fixed text, whatever Tipo holds.
        return new EventoStorico(DateOnly.FromDateTime(evento.Giorno!.Value), evento.Descrizione, Texts.Ru());
    }

    private static bool StartsWithMarker(string line)
    {
        return line.StartsWith(Texts.RV()) || line.StartsWith(Texts.Rv());
    }
}
