using System.Globalization;
using System.Text.Json.Serialization;

namespace StudioDesk.Scadenze;

/// <summary>Sistema di provenienza del fascicolo.</summary>
public enum Sistema { Pct }

public enum Unita { Giorni, Mesi }

/// <summary>Avanti: dall'evento in poi; Indietro: a ritroso, prima dell'evento (es. l'udienza).</summary>
public enum Direzione { Avanti, Indietro }

/// <summary>Tipi di evento che fanno scattare una regola; gli eventi del registro vi si classificano per parole.</summary>
public enum TipoEvento { Altro, EUdienzaPrimaComparizione, EUdienzaDecisione, EOrdinanzaDepositata, ESentenzaPubblicata }

/// <summary>Termine: durata fissata dalla regola; ComunicazioneVariabile: durata data dal giudice, decorre dalla comunicazione.</summary>
public enum TipoVincolo { Termine, ComunicazioneVariabile }

public enum StatoEditoriale { Bozza, Approvabile, Approvato, Vigente, Sospesa, Revocata }

/// <summary>Incompleta: mancano dati (o la data è solo ipotetica); Demandata: ha conflitti da vagliare;
/// Registrata: calcolata e pronta; Calendarizzata: in agenda; Annullata: respinta.</summary>
public enum StatoIstruttoria { Incompleta, Demandata, Registrata, Calendarizzata, Annullata }

public enum StatoCalendario { Nessuno, Impostazione, Aggiornabile, Google, GoogleErrore }

public enum Validita { Certa, Ipotetica }

public enum Decisione { Respinta, Ripudia }

/// <summary>Errore del motore delle scadenze: transizione rifiutata, revisione superata, calcolo impossibile.</summary>
public sealed class ErroreScadenze : Exception
{
    public ErroreScadenze(string messaggio) : base(messaggio) { }
}

/// <summary>Chiavi dei dati che una proposta può chiedere (in <see cref="Esito.DatiMancanti"/>, nelle conferme e
/// nei fatti del fascicolo) e valori del fatto sì/no: gli stessi della finestra delle scadenze (Texts).</summary>
internal static class Dati
{
    /// <summary>Data della comunicazione del provvedimento (dd/MM/yyyy).</summary>
    public static readonly string Comunicazione = Localization.Texts.BN();
    /// <summary>Se al fascicolo si applica la sospensione feriale: <see cref="Si"/> o <see cref="No"/>.</summary>
    public static readonly string Sospensione = Localization.Texts.Bp();
    /// <summary>Durata in giorni del termine assegnato dal giudice.</summary>
    public static readonly string Durata = Localization.Texts.BQ();
    /// <summary>Data della notificazione (dd/MM/yyyy).</summary>
    public const string Notifica = "data_notifica";
    public static readonly string Si = Localization.Texts.q();
    public static readonly string No = Localization.Texts.Q();

    private static readonly string[] Formati = ["dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "dd-MM-yyyy", "yyyy-MM-dd"];

    public static DateOnly? Data(string? testo) =>
        DateTime.TryParseExact((testo ?? "").Trim(), Formati, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? DateOnly.FromDateTime(d)
            : null;

    public static string Testo(DateOnly data) => data.ToDateTime(TimeOnly.MinValue).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
}

/// <summary>Un evento dello storico del fascicolo. Record: i confronti sono per valore.</summary>
public sealed record EventoStorico(DateOnly Data, string Descrizione, string Tipo)
{
    public override string ToString() => Dati.Testo(Data) + " - " + Descrizione;
}

/// <summary>Un'udienza come la dà il registro.</summary>
public sealed record UdienzaRegistro(DateOnly Data, TimeOnly? Ora, string Testo, string Nota, string Esito);

/// <summary>Riferimento del fascicolo: numero di ruolo e chiave negli archivi.</summary>
public sealed record RiferimentoFascicolo(string Rg, string ChiaveArchivio);

/// <summary>I dati di un fascicolo che servono alle scadenze.</summary>
public sealed class DatiFascicolo
{
    public DatiFascicolo(Sistema sistema, string corte, string registro, string numero, string anno, string parti,
        string depositato, List<UdienzaRegistro> udienze, List<EventoStorico> storico,
        List<EventoStorico> scadenzeRegistro, string dettagli)
    {
        Sistema = sistema;
        Corte = corte;
        Registro = registro;
        Parti = parti;
        Depositato = depositato;
        Udienze = udienze;
        Storico = storico;
        ScadenzeRegistro = scadenzeRegistro;
        // The same key as PctCore's Fascicolo.Chiave, so agenda entries can be matched to cases.
        Chiave = $"{corte}|{registro}|{numero}/{anno}";
        Rif = new RiferimentoFascicolo($"{registro} {numero}/{anno}", Chiave);
        // The rite is the text after "Rito:" in the detail lines, up to the next marked line.
        var rito = dettagli.IndexOf("Rito:", StringComparison.OrdinalIgnoreCase);
        if (rito >= 0)
        {
            var resto = dettagli.Substring(rito + 5);
            var oggetto = resto.IndexOf("Oggetto:", StringComparison.OrdinalIgnoreCase);
            Rito = (oggetto >= 0 ? resto.Substring(0, oggetto) : resto).Trim();
        }
    }

    public Sistema Sistema { get; }
    public string Corte { get; }
    public string Registro { get; }
    public string Parti { get; }
    public string Chiave { get; }
    public RiferimentoFascicolo Rif { get; }
    public string? Rito { get; }
    internal string Depositato { get; }
    internal List<UdienzaRegistro> Udienze { get; }
    public IReadOnlyList<EventoStorico>? Storico { get; }
    public IReadOnlyList<EventoStorico>? ScadenzeRegistro { get; }
}

/// <summary>Una voce dell'agenda delle scadenze.</summary>
public sealed class VoceAgenda
{
    public DateOnly Data { get; set; }
    public string Attivita { get; set; } = "";
    public string NomeBreve { get; set; } = "";
    public string Codice { get; set; } = "";
    public DateOnly? Udienza { get; set; }
    public string ChiaveFascicolo { get; set; } = "";
    public Sistema Sistema { get; set; }
    public string Obbligato { get; set; } = "";
    public string Descrizione { get; set; } = "";
    /// <summary>Stabile: è l'Id della proposta, che non cambia quando la data si ricalcola.</summary>
    public string Chiave { get; set; } = "";
    public bool DaRivedere { get; set; }
    public string? PropostaId { get; set; }
}

/// <summary>Un evento registrato nell'archivio delle scadenze: un'udienza del registro o l'evento da cui si
/// sono messe in agenda delle proposte.</summary>
public sealed class EventoProcessuale
{
    public string Id { get; set; } = "";
    public string ChiaveFascicolo { get; set; } = "";
    public DateOnly Data { get; set; }
    public TipoEvento Tipo { get; set; }
    public bool Udienza { get; set; }
    public string Descrizione { get; set; } = "";
}

public sealed record RegolaSuggerita(Regola Regola, int Punteggio, bool Adatta);

public sealed record Approvazione(string Azione, string Attore, string Autorita, DateTime Quando, string Nota);

/// <summary>Calendario delle festività: feste fisse «MM-dd», Lunedì dell'Angelo, domeniche.</summary>
public sealed class CalendarioFestivo
{
    public string Id { get; set; } = "";
    public int Versione { get; set; }
    public string Titolo { get; set; } = "";
    public string Chiave { get; set; } = "";
    public int ValidoDalAnno { get; set; }
    public int ValidoAlAnno { get; set; }
    public List<string> FesteFisse { get; set; } = [];
    public bool LunediDellAngelo { get; set; }
    public bool DomenicaFestiva { get; set; }
    public string Note { get; set; } = "";
    public bool Approvato { get; set; }
    public List<Approvazione> Approvazioni { get; set; } = [];
}

/// <summary>Un caso di prova di una politica: il calcolo deve dare la data attesa.</summary>
public sealed class CasoAtteso
{
    public string Id { get; set; } = "";
    public int Quantita { get; set; }
    public Unita Unita { get; set; }
    public bool GiorniLiberi { get; set; }
    public Direzione Direzione { get; set; }
    public DateOnly Evento { get; set; }
    public bool Sospensione { get; set; }
    public DateOnly Atteso { get; set; }
    public string Nota { get; set; } = "";
}

/// <summary>Politica di computo (art. 155 c.p.c.): il calendario festivo e se il sabato conta come festivo.</summary>
public sealed class PoliticaComputo
{
    public string Id { get; set; } = "";
    public int Versione { get; set; }
    public string Titolo { get; set; } = "";
    public string Chiave { get; set; } = "";
    public string Note { get; set; } = "";
    public bool SabatoFestivo { get; set; }
    public string? CalendarioId { get; set; }
    public int CalendarioVersione { get; set; }
    public List<CasoAtteso> CasiAttesi { get; set; } = [];
    public bool Approvata { get; set; }
    public List<Approvazione> Approvazioni { get; set; } = [];
}

public sealed class Fonte
{
    public string Riferimento { get; set; } = "";
    public string Testo { get; set; } = "";
    public string? Url { get; set; }
    public DateOnly? ConsultataIl { get; set; }
    public string ConsultataDa { get; set; } = "";
    public string? Revisore { get; set; }
    public DateOnly? VerificataIl { get; set; }
}

/// <summary>Cosa fa scattare la regola; <see cref="Udienza"/> è il tipo d'udienza che la propone da sola.</summary>
public sealed class Innesco
{
    public TipoEvento TipoEvento { get; set; }
    public TipoEvento? Udienza { get; set; }
}

/// <summary>Il termine della regola. <see cref="DatoInizio"/>: la chiave del dato da cui decorre, se non
/// dall'evento.</summary>
public sealed class Termine
{
    public TipoVincolo Tipo { get; set; }
    public int Quantita { get; set; }
    public int? DurataMassima { get; set; }
    public Unita Unita { get; set; }
    public bool GiorniLiberi { get; set; }
    public Direzione Direzione { get; set; }
    public bool Sospensione { get; set; }
    public string PoliticaId { get; set; } = "";
    public string? DatoInizio { get; set; }
}

public sealed class Condizione
{
    public string Descrizione { get; set; } = "";
}

/// <summary>Da quando la regola si applica: ai fascicoli depositati dal giorno <see cref="Dal"/>.</summary>
public sealed class Regime
{
    public string Nota { get; set; } = "";
    public DateOnly? Dal { get; set; }
}

/// <summary>Una regola del catalogo: evento, termine, fonti e stato di approvazione.</summary>
public sealed class Regola
{
    public string Id { get; set; } = "";
    public int Versione { get; set; }
    public string Chiave { get; set; } = "";
    public string Codice { get; set; } = "";
    public string Titolo { get; set; } = "";
    public string NomeAgenda { get; set; } = "";
    public string Giurisdizione { get; set; } = "";
    public string Obbligato { get; set; } = "";
    /// <summary>Riti cui si applica (valori di <see cref="CatalogoCivile.RitoFascicolo"/>); vuoto: tutti.</summary>
    public List<string> Riti { get; set; } = [];
    /// <summary>Parole che la avvicinano a un evento o a una ricerca.</summary>
    public List<string> Parole { get; set; } = [];
    public Innesco Innesco { get; set; } = new();
    public Termine Vincolo { get; set; } = new();
    public List<Fonte> Fonti { get; set; } = [];
    public List<Condizione> Condizioni { get; set; } = [];
    public Regime? Regime { get; set; }
    public List<string> QuestioniAperte { get; set; } = [];
    public bool Dimostrativa { get; set; }
    public StatoEditoriale Stato { get; set; }
    public List<Approvazione> Approvazioni { get; set; } = [];

    [JsonIgnore] public bool AutomaticaDaUdienza => Innesco.Udienza is not null;
}

/// <summary>I fatti noti di un fascicolo; un fatto assente vale null.</summary>
public sealed class FattiFascicolo : Dictionary<string, string>
{
    public new string? this[string chiave]
    {
        get => TryGetValue(chiave, out var valore) ? valore : null;
        set => base[chiave] = value!;
    }
}

public sealed record Conferma(string Attore, DateTime Quando);

public sealed record VoceStorico(DateTime Quando, string Attore, string Azione, string Dettaglio);

/// <summary>L'esito di un calcolo: la regola usata («id@versione»), i passi, i motivi e i dati mancanti.</summary>
public sealed class Esito
{
    public string Regola { get; set; } = "";
    public List<string> Passi { get; set; } = [];
    public List<string> Motivi { get; set; } = [];
    public List<string> DatiMancanti { get; set; } = [];
}

/// <summary>Una scadenza proposta da una regola per un fascicolo, con i dati da cui si ricalcola.</summary>
public sealed class Proposta
{
    public string Id { get; set; } = "";
    public string ChiaveFascicolo { get; set; } = "";
    public string RegolaId { get; set; } = "";
    public int RegolaVersione { get; set; }
    public string Attivita { get; set; } = "";
    public string Obbligato { get; set; } = "";
    public DateOnly DataEvento { get; set; }
    public string Soggetto { get; set; } = "";
    public int? Durata { get; set; }
    public int? DurataDichiarata { get; set; }
    public string NotaDurata { get; set; } = "";
    public string Rito { get; set; } = "";
    public string Depositato { get; set; } = "";
    public Dictionary<string, string> Conferme { get; set; } = new();
    public DateOnly? Data { get; set; }
    public bool DaCorrezioneManuale { get; set; }
    public Esito? Esito { get; set; }
    public List<string> Conflitti { get; set; } = [];
    public StatoIstruttoria Istruttoria { get; set; }
    public StatoCalendario Calendario { get; set; }
    public Validita Validita { get; set; }
    public int Revisione { get; set; }
    public List<string> EventiIds { get; set; } = [];
    public string? ErroreCalendario { get; set; }
    public Conferma? Conferma { get; set; }
    public List<VoceStorico> Storico { get; set; } = [];
}
