/*
 * Turns rows read from the PCT into Fascicolo records and their Evento lists, merging them over an
 * archive given at construction. Each Applica method builds a case key from the row through
 * NumeroDaRiga and RegistroRiga, then calls Prendi, which returns the same working object for
 * every later row with that key. Profile, calendar, case-list and agenda readings therefore all
 * build on one object per case. Archived cases are only read: Prendi copies them into _toccati
 * first, and Toccati exposes those objects. ApplicaProfilo replaces details and the event list,
 * while the case-list and agenda readers only fill gaps, so the calling order decides which source
 * wins.
 */
using System.Text.RegularExpressions;
using System.Text.Json;

namespace PctCore.Dati;

/// <summary>
/// Lettura delle righe del PCT (profilo, storico, calendario, elenco fascicoli e agenda)
/// negli oggetti <see cref="Fascicolo"/> e <see cref="Evento"/>.
/// </summary>
public sealed class LetturaPct
{
    /// <summary>
    /// Read-only source: entries are looked up and copied by Prendi, never modified.
    /// </summary>
    private readonly Dictionary<string, Fascicolo> _archivio;
    /// <summary>
    /// Working objects created or reused during this reading, keyed by Chiave; every Applica method
    /// writes only to these.
    /// </summary>
    private readonly Dictionary<string, Fascicolo> _toccati = new();

    public LetturaPct(IEnumerable<Fascicolo> archivio)
    {
        // On duplicate keys the first case of the input sequence is kept, so later duplicates are
        // ignored instead of making ToDictionary throw.
        _archivio = archivio.GroupBy(f => f.Chiave).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>Fascicoli toccati da questa lettura, nell'ordine di arrivo.</summary>
    public IReadOnlyCollection<Fascicolo> Toccati => _toccati.Values;

    /// <summary>Numero ruolo senza zeri a sinistra, con il sub in coda se diverso da zero.</summary>
    public static string NumeroRuolo(string? numero, string? sub)
    {
        // Strips surrounding spaces and leading zeros; an all-zero value such as "000" would
        // become empty, so it is kept as "0", while a blank input stays empty.
        string Senza(string s)
        {
            string v = s.Trim().TrimStart('0');
            return v.Length == 0 && s.Trim().Length > 0 ? "0" : v;
        }
        string n = Senza(numero ?? "");
        string sb = Senza(sub ?? "");
        // An empty or zero sub adds nothing. Example: numero "00123" with sub "002" gives "123-2",
        // and with sub "0" gives just "123".
        return n + (sb.Length == 0 || sb == "0" ? "" : "-" + sb);
    }

    /// <summary>
    /// Numero del fascicolo da una riga: i sub-procedimenti e i lotti restano
    /// ciascuno sotto un suo numero, con in coda l'IDDFA.
    /// </summary>
    public static string NumeroDaRiga(Riga x)
    {
        // NUMERO is preferred; NUMERORUOLO is used only when NUMERO is null.
        string numero = NumeroRuolo(x["NUMERO"] ?? x["NUMERORUOLO"], x["SUBPROCEDIMENTO"]);
        string tipo = (x["DESCRRITO"] ?? "").Trim().ToUpperInvariant();
        string sub = (x["IDDFA"] ?? "").Trim();
        // Example: NUMERO "0456", SUBPROCEDIMENTO "1", DESCRRITO "Lotto ..." and IDDFA "78" give
        // "456-1-78"; with another rito or a blank IDDFA the result stays "456-1".
        return sub.Length > 0 && (tipo.StartsWith("SUB-PROCEDIMENTO") || tipo.StartsWith("LOTTO"))
            ? numero + "-" + sub : numero;
    }

    /// <summary>
    /// Registro di una riga del PCT: DL vale come LAV. Si cerca il registro con
    /// quel codice nello stesso servizio di quello interrogato; se non c'e', resta
    /// quello interrogato.
    /// </summary>
    public static Registro RegistroRiga(string? codice, Registro interrogato)
    {
        // A null code becomes empty and is matched like any other code. The match needs both code
        // and ServizioProxy, so a register with the same code in another service is never chosen.
        string c = (codice ?? "").Trim().ToUpperInvariant();
        if (c == "DL") c = "LAV";
        return Registro.Tutti.FirstOrDefault(t => t.Codice == c && t.ServizioProxy == interrogato.ServizioProxy)
            ?? interrogato;
    }

    /// <summary>Fascicolo corrente da chiave: se gia' toccato in questa lettura prevale su quello dell'archivio.</summary>
    public Fascicolo Prendi(Ufficio u, Registro r, string numero, string anno)
    {
        // Built first only to obtain its Chiave; it becomes the case itself when neither map holds
        // that key.
        var f = new Fascicolo { Corte = u.Descrizione, Registro = r.Codice, Numero = numero, Anno = anno.Trim() };
        // Returning the existing instance lets several rows and several Applica calls accumulate
        // on one object.
        if (_toccati.TryGetValue(f.Chiave, out var gia)) return gia;
        if (_archivio.TryGetValue(f.Chiave, out var archiviato))
            f = JsonSerializer.Deserialize<Fascicolo>(JsonSerializer.Serialize(archiviato, Archivio.Opzioni), Archivio.Opzioni)!;
        // Set on every first take, for new and archived cases alike, so the copy carries the
        // querying office's code.
        f.CodiceUfficio = u.Codice;
        _toccati[f.Chiave] = f;
        return f;
    }

    /// <summary>Dalla riga profilo e dallo storico del fascicolo.</summary>
    public Fascicolo ApplicaProfilo(Ufficio u, Registro r, Riga profilo, IEnumerable<Riga> storico)
    {
        // The year falls back from ANNO to ANNORUOLO to empty; Prendi trims it.
        var f = Prendi(u, r, NumeroDaRiga(profilo), profilo["ANNO"] ?? profilo["ANNORUOLO"] ?? "");
        // Identifiers change only for non-blank values; otherwise the earlier value stays.
        f.IdFascicolo = Valore(profilo["IDFASCICOLO"]) ?? f.IdFascicolo;
        f.IdDfa = Valore(profilo["IDDFA"]) ?? f.IdDfa;
        f.IdRepFascicolo = Valore(profilo["IDREPFASCICOLO"]) ?? f.IdRepFascicolo;
        f.Tipo = Valore(profilo["DESCOGGETTO"]) ?? Valore(profilo["DESCRRITO"]) ?? f.Tipo;
        f.Depositato = Testi.GiornoMeseAnno(profilo["DATAISCRIZIONE"]);
        // Unlike the identifiers, Depositato is assigned unconditionally, and Sezione and Stato
        // take the raw column whenever it is non-null, even if it is blank or untrimmed.
        f.Sezione = profilo["DESCSEZIONE"] ?? f.Sezione;
        f.Stato = profilo["DESCSTATO"] ?? f.Stato;
        // Le parti stanno nel blocco annidato "InfoParte".
        var eparti = profilo.SottoRighe.Where(s => s.Classe.Equals("InfoParte", StringComparison.OrdinalIgnoreCase))
            .SelectMany(s => s.Righe).ToList();
        // Parties are split by TipoParte; rows with a blank name, or a type outside A and C, are
        // left out of both lists.
        var attori = eparti.Where(p => TipoParte(p) == "A").Select(NomeParte).Where(n => n.Length > 0).ToList();
        var conv = eparti.Where(p => TipoParte(p) == "C").Select(NomeParte).Where(n => n.Length > 0).ToList();
        // Only a non-empty list replaces the stored party, so a profile without InfoParte rows
        // keeps the earlier values.
        if (attori.Count > 0) f.Proponente = string.Join(", ", attori);
        if (conv.Count > 0) f.Resistente = string.Join(", ", conv);
        // CREDITORI e DEBITORI, se presenti, prevalgono sulle parti.
        var pCrediti = Valore(profilo["CREDITORI"]);
        if (pCrediti is not null) f.Proponente = pCrediti;
        var pDebiti = Valore(profilo["DEBITORI"]);
        if (pDebiti is not null) f.Resistente = pDebiti;
        f.Parti = PartiBreve(f.Proponente, f.Resistente);
        var det = new List<string>();
        // Adds "label: value" only for non-blank values, trimmed. det later replaces Dettaglio
        // wholesale, so Giudice lines inserted earlier by other readings are lost unless GIUDICE
        // is present here.
        void Riga(string etichetta, string? v) { if (!string.IsNullOrWhiteSpace(v)) det.Add(etichetta + ": " + v.Trim()); }
        Riga("Giudice", profilo["GIUDICE"]);
        // Oggetto is added only when both the description and the code are present, giving text
        // such as "Oggetto: desc (code)".
        if (Valore(profilo["DESCOGGETTO"]) is string ogg && Valore(profilo["IDOGGETTO"]) is string cod) Riga("Oggetto", $"{ogg} ({cod})");
        Riga("Ruolo", profilo["DESCRUOLO"]);
        Riga("Materia", profilo["DESCMATERIA"]);
        Riga("Rito", profilo["RITO"] ?? profilo["DESCRRITO"]);
        Riga("Numero unitario", profilo["NUMEROUNITARIO"]);
        Riga("Grado", profilo["GRADO"]);
        Riga("Atto introduttivo", profilo["ATTOINTRODUTTIVO"]);
        Riga("Costituzione", profilo["COSTITUZIONE"]);
        // Gives "number/year" when ANNOSEZIONALE is present, and the number alone otherwise.
        if (Valore(profilo["NUMEROSEZIONALE"]) is string ns) Riga("Sezionale", ns + (Valore(profilo["ANNOSEZIONALE"]) is string anno ? "/" + anno : ""));
        Riga("Prima comparizione", Testi.GiornoMeseAnno(profilo["DATAPRIMACOMPARIZIONE"]));
        Riga("Ultima udienza", Testi.GiornoMeseAnno(profilo["DATAULTIMAUDIENZA"]));
        // The time is shown only when the parsed value carries one.
        Riga("Ultima modifica", Testi.DataPct(profilo["DATAULTIMAMODIFICA"]) is var dm && dm is not null ? dm.Value.ora.ToString(dm.Value.conTempo ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy") : null);
        // Every InfoParte row gets a line whatever its type, with the lawyer appended when
        // AVVOCATO is non-blank.
        foreach (var p in eparti)
            Riga("Parte (" + p["TIPO"] + ")", NomeParte(p) + (string.IsNullOrWhiteSpace(p["AVVOCATO"]) ? "" : " - avv. " + p["AVVOCATO"].Trim()));
        f.Dettaglio = det;
        // Le scadenze e le udienze gia' note restano accanto agli eventi dello storico.
        var segnaposto = f.Eventi.Where(e => EventoScadenza.IsMatch(e.Descrizione)).ToList();
        // Eventi dello storico, con i loro sub-eventi complementari.
        var agenda = storico.SelectMany(e => new[] { e }.Concat(
            e.SottoRighe.Where(s => s.Classe.Equals("SubEventiComplementari", StringComparison.OrdinalIgnoreCase)).SelectMany(s => s.Righe)))
            .Select(e => new Evento { Data = Testi.GiornoMeseAnno(e["DATA"]), Descrizione = Testi.Pulisci(e["DESC"]),
                IdDocumento = Valore(e["IDDOCUMENTO"]), Tipo = Valore(e["TIPO"]), DataRegistrazione = DataRegistro(e) })
            .Where(e => e.Descrizione.Length > 0);
        // Ordina keeps the first event per Chiave, and storico events come before the kept
        // placeholders, so a storico event with the same key wins. Every other earlier event is
        // dropped. The result is sorted by Giorno, with undated events last.
        f.Eventi = Ordina(agenda.Concat(segnaposto));
        // Local time in the sortable yyyy-MM-ddTHH:mm:ss format.
        f.ProfiloLetto = DateTime.Now.ToString("s");
        return f;
    }

    /// <summary>
    /// Dal calendario delle scadenze: per i fascicoli dell'ufficio nei registri
    /// coperti, le scadenze e le udienze lette sostituiscono quelle gia' note
    /// nell'intervallo <paramref name="dal"/>-<paramref name="al"/>.
    /// </summary>
    public void ApplicaScadenze(Ufficio u, Registro r, IEnumerable<Riga> righe, DateTime dal, DateTime al)
    {
        // New calendar events per case key, filled in the first pass and applied in the second.
        var aggiunti = new Dictionary<string, List<Evento>>();
        // Il registro interrogato e quelli citati dalle righe.
        var coperti = new HashSet<string> { r.Codice };
        foreach (var d in righe)
        {
            // Rows whose DATASCADENZA does not parse are skipped entirely, ids and judge included.
            if (Testi.DataPct(d["DATASCADENZA"]) is { } q)
            {
                // The row's own register, resolved within the queried service, is recorded as
                // covered so that its cases are refreshed too.
                var reg = RegistroRiga(d["REGISTRO"], r);
                coperti.Add(reg.Codice);
                var f = Prendi(u, reg, NumeroDaRiga(d), d["ANNORUOLO"] ?? "");
                // Gli id mancanti si prendono dalla riga di calendario.
                f.IdFascicolo ??= Valore(d["IDFASCICOLO"]);
                f.IdDfa ??= Valore(d["IDDFA"]);
                // The judge goes to the top of Dettaglio, and only when no Giudice line exists
                // yet.
                if (!string.IsNullOrWhiteSpace(d["GIUDICE"]) && !f.Dettaglio.Any(s => s.StartsWith("Giudice:")))
                    f.Dettaglio.Insert(0, "Giudice: " + d["GIUDICE"].Trim());
                var desc = (d["DESCSCADENZA"] ?? "").Trim();
                // TIPOSCADENZA "S" gives a deadline text; any other value, blank included, is
                // treated as a hearing and formatted by Udienza.Testo.
                var testo = (d["TIPOSCADENZA"] ?? "").Trim().ToUpperInvariant() == "S"
                    ? $"Scadenza {q.ora:dd/MM/yyyy} - {desc}"
                    : Udienza.Testo(q.ora, q.conTempo, Testi.SezioneBreve(f.Sezione), desc);
                if (!aggiunti.TryGetValue(f.Chiave, out var lista)) aggiunti[f.Chiave] = lista = [];
                lista.Add(new Evento { Data = q.ora.ToString("dd/MM/yyyy"), Descrizione = testo });
            }
        }
        // An event is replaceable only when its description starts with Udienza or Scadenza and a
        // date, and its day falls between dal and al inclusive, compared by date alone. So with a
        // one-month interval, an old hearing in that month is removed while one in the next month
        // stays.
        bool NellIntervallo(Evento e) =>
            EventoScadenza.IsMatch(e.Descrizione) && e.Giorno is { } g && g >= dal.Date && g <= al.Date;
        // The archive comes before the touched objects and Last picks per key, so a touched object
        // wins. ToList materialises the set before Prendi adds to _toccati, which would otherwise
        // break the running enumeration of its Values.
        foreach (var f in _archivio.Values.Concat(_toccati.Values).Where(f => f.Corte == u.Descrizione && coperti.Contains(f.Registro))
                                            .GroupBy(f => f.Chiave).Select(g => g.Last()).ToList())
        {
            var nuove = aggiunti.TryGetValue(f.Chiave, out var x) ? x : null;
            // Cases with no new events and nothing in the interval are left alone. A case with old
            // entries in the interval but no new rows is still processed, so those entries are
            // removed.
            if (nuove is null && !f.Eventi.Any(NellIntervallo)) continue;
            // Prendi returns the working object, copying it from the archive if needed, so the
            // change never lands on f when f is the archived instance.
            var copia = Prendi(u, Registro.Da(f.Registro), f.Numero, f.Anno);
            copia.Eventi = Ordina(copia.Eventi.Where(e => !NellIntervallo(e)).Concat(nuove ?? new List<Evento>()));
        }
    }

    /// <summary>Dall'elenco fascicoli: completa id, parti, sezione, tipo e giudice dove mancano.</summary>
    public void ApplicaElencoFascicoli(Ufficio u, Registro r, IEnumerable<Riga> righe)
    {
        foreach (var x in righe)
        {
            var reg = RegistroRiga(x["REGISTRO"], r);
            string numero = NumeroDaRiga(x);
            // Rows without a number or a year are skipped, since no key could be built from them.
            if (numero.Length == 0 || string.IsNullOrWhiteSpace(x["ANNORUOLO"])) continue;
            var f = Prendi(u, reg, numero, x["ANNORUOLO"]!);
            f.IdFascicolo ??= Valore(x["IDFASCICOLO"]);
            f.IdDfa ??= Valore(x["IDDFA"]);
            // Parties are never overwritten here: ATTOREPRINCIPALE, or else CREDITORI, fills
            // Proponente only when it is empty, and the same holds for Resistente.
            if ((Valore(x["ATTOREPRINCIPALE"]) ?? Valore(x["CREDITORI"])) is string att && f.Proponente.Length == 0) f.Proponente = att;
            if ((Valore(x["CONVENUTOPRINCIPALE"]) ?? Valore(x["DEBITORI"])) is string conv && f.Resistente.Length == 0) f.Resistente = conv;
            f.Parti = PartiBreve(f.Proponente, f.Resistente);
            // Sezione and Tipo are likewise filled only when empty.
            if (f.Sezione.Length == 0 && Valore(x["SEZIONE"]) is string sez) f.Sezione = sez;
            if (f.Tipo.Length == 0 && Valore(x["DESCRRITO"]) is string rito) f.Tipo = rito;
            if (Valore(x["GIUDICE"]) is string giudice && !f.Dettaglio.Any(s => s.StartsWith("Giudice:")))
                f.Dettaglio.Insert(0, "Giudice: " + giudice);
        }
    }

    /// <summary>
    /// Dall'agenda: aggiunge l'evento al fascicolo, o completa quello con la
    /// stessa data e descrizione.
    /// </summary>
    public void ApplicaAgenda(Ufficio u, Registro r, IEnumerable<Riga> righe)
    {
        foreach (var x in righe)
        {
            string desc = Testi.Pulisci(x["DESC"]);
            string numero = NumeroDaRiga(x);
            // Rows with no cleaned description, number or year are skipped.
            if (desc.Length == 0 || numero.Length == 0 || string.IsNullOrWhiteSpace(x["ANNORUOLO"])) continue;
            var f = Prendi(u, RegistroRiga(x["REGISTRO"], r), numero, x["ANNORUOLO"]!);
            f.IdFascicolo ??= Valore(x["IDFASCICOLO"]);
            f.IdDfa ??= Valore(x["IDDFA"]);
            if ((Valore(x["ATTOREPRINCIPALE"]) ?? Valore(x["CREDITORI"])) is string att && f.Proponente.Length == 0) f.Proponente = att;
            if ((Valore(x["CONVENUTOPRINCIPALE"]) ?? Valore(x["DEBITORI"])) is string conv && f.Resistente.Length == 0) f.Resistente = conv;
            f.Parti = PartiBreve(f.Proponente, f.Resistente);
            // Agenda events are created with ContenutoDaLeggere set.
            var ev = new Evento { Data = Testi.GiornoMeseAnno(x["DATA"]), Descrizione = desc,
                IdDocumento = Valore(x["IDDOCUMENTO"]), Tipo = Valore(x["TIPO"]), DataRegistrazione = DataRegistro(x), ContenutoDaLeggere = true };
            // An existing event with the same Chiave keeps its values and its ContenutoDaLeggere
            // flag, gaining only fields it lacks; otherwise the new event is appended and the list
            // is re-sorted through Ordina.
            var gia = f.Eventi.FirstOrDefault(e => e.Chiave == ev.Chiave);
            if (gia is not null)
            {
                gia.IdDocumento ??= ev.IdDocumento;
                gia.Tipo ??= ev.Tipo;
                gia.DataRegistrazione ??= ev.DataRegistrazione;
            }
            else
                f.Eventi = Ordina(f.Eventi.Append(ev));
        }
    }

    /// <summary>
    /// Matches only at the start: "Udienza" or "Scadenza", a space, then a dd/dd/dddd date, with
    /// any text after it ignored. It selects both the placeholders kept by ApplicaProfilo and the
    /// replaceable events in ApplicaScadenze.
    /// </summary>
    private static readonly Regex EventoScadenza = new(@"^(Udienza|Scadenza) \d{2}/\d{2}/\d{4}", RegexOptions.Compiled);

    /// <summary>
    /// DATAREGISTRAZIONE is preferred; DATAREG is tried only when the first is missing or does not
    /// parse.
    /// </summary>
    private static string? DataRegistro(Riga r) => DataOra(r["DATAREGISTRAZIONE"]) ?? DataOra(r["DATAREG"]);
    /// <summary>
    /// Null when Testi.DataPct yields nothing; the time is included only when the parsed value has
    /// one.
    /// </summary>
    private static string? DataOra(string? s) => Testi.DataPct(s) is var d && d is not null ? d.Value.ora.ToString(d.Value.conTempo ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy") : null;

    /// <summary>Documenti depositati, dalla riga <c>Documenti</c>.</summary>
    public static List<DocumentoPct> Documenti(IEnumerable<Riga> righe)
        => righe.Select(d => new DocumentoPct { Parte = (d["AUTORE"] ?? "").Trim(), Tipo = (d["TIPO"] ?? "").Trim(),
                Data = Testi.GiornoMeseAnno(d["DATADEPOSITO"]), Id = (d["IDDOCUMENTO"] ?? "").Trim(),
                Stato = (d["STATO"] ?? "").Trim() })
            .Where(d => d.Id.Length > 0).OrderBy(d => Testi.Data(d.Data) ?? DateTime.MaxValue).ToList();

    /// <summary>Eventi senza doppioni (stessa data e descrizione: resta il primo), in ordine di data.</summary>
    private static List<Evento> Ordina(IEnumerable<Evento> e)
        => e.GroupBy(x => x.Chiave).Select(g => g.First()).OrderBy(x => x.Giorno ?? DateTime.MaxValue).ToList();

    /// <summary>
    /// Turns blank into null so that the ?? and ??= chains skip it, and trims whatever remains.
    /// </summary>
    private static string? Valore(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// A null COGNOME or NOME concatenates as empty, so either one alone still gives a name, and
    /// both missing give an empty string.
    /// </summary>
    private static string NomeParte(Riga p) => (p["COGNOME"] + " " + p["NOME"]).Trim();

    /// <summary>
    /// Tipo della parte: "A" per attori, ricorrenti, appellanti e istanti, "C" per
    /// convenuti, resistenti e appellati, vuoto altrimenti.
    /// </summary>
    private static string TipoParte(Riga p)
    {
        // Exact codes are tested before prefixes; for example "Ricorrente" becomes "RICORRENTE",
        // matches RICORR and gives "A".
        string t = (p["TIPO"] ?? "").Trim().ToUpperInvariant();
        if (t is "AP" or "A" or "ATT" or "R" or "RIC" || t.StartsWith("ATTOR") || t.StartsWith("RICORR")
            || t.StartsWith("APPELLANT") || t.StartsWith("ISTANT")) return "A";
        // APPELLAT does not match "APPELLANTE", whose next letter is N, so appellants and
        // appellees land on different sides.
        if (t is "CP" or "C" or "CONV" or "RES" || t.StartsWith("CONVENUT") || t.StartsWith("RESIST")
            || t.StartsWith("APPELLAT")) return "C";
        // Unrecognised or blank types give empty; such parties appear only in Dettaglio.
        return "";
    }

    /// <summary>
    /// For example "A" and "B" give "A contro B"; with one side empty the other is returned alone,
    /// and with both empty the result is empty.
    /// </summary>
    private static string PartiBreve(string proponente, string resistente)
        => proponente.Length > 0 && resistente.Length > 0 ? proponente + " contro " + resistente : proponente + resistente;
}
