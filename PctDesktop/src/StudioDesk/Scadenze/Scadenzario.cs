namespace StudioDesk.Scadenze;

/// <summary>
/// Le operazioni sulle proposte. Chi passa una revisione deve avere l'ultima: se un altro ha cambiato la
/// proposta nel frattempo l'operazione è rifiutata con <see cref="ErroreScadenze"/>. Ogni cambiamento
/// aumenta la revisione e lascia una voce nello storico della proposta.
/// </summary>
public sealed class Scadenzario
{
    internal const string AzioneDaRivedere = "da rivedere";

    private readonly ServizioApp _servizio;

    internal Scadenzario(ServizioApp servizio) => _servizio = servizio;

    private List<Proposta> Proposte => _servizio.Stato.Proposte;

    /// <summary>Ricalcola la proposta (la stessa istanza) con il catalogo e i fatti di adesso.</summary>
    public void Ricalcola(string utente, string id)
    {
        var proposta = Trova(id);
        var prima = proposta.Data;
        var validaPrima = proposta.Validita;
        Calcola(proposta);
        if (proposta.Data == prima && proposta.Validita == validaPrima)
        {
            return;
        }
        proposta.Revisione++;
        proposta.Storico.Add(new VoceStorico(DateTime.Now, utente, "ricalcolata",
            $"{(prima is { } p ? Dati.Testo(p) : "senza data")} → {(proposta.Data is { } d ? Dati.Testo(d) : "senza data")}"));
        if (proposta.Calendario != StatoCalendario.Nessuno)
        {
            // The agenda entry follows the new date and must be looked at again.
            proposta.Calendario = StatoCalendario.Aggiornabile;
        }
    }

    /// <summary>Conferma una proposta registrata e la mette in agenda; false (con <see cref="Proposta.ErroreCalendario"/>) se non può.</summary>
    public bool ConfermaEInserisci(string utente, string id, int revisione, Agenda agenda, string nota)
    {
        var proposta = Controlla(id, revisione);
        proposta.ErroreCalendario = proposta.Data is null
            ? "la scadenza non ha una data"
            : proposta.Istruttoria != StatoIstruttoria.Registrata
                ? $"la proposta è {proposta.Istruttoria}, non registrata"
                : null;
        if (proposta.ErroreCalendario is not null)
        {
            return false;
        }
        agenda.Metti(proposta, utente, nota);
        return true;
    }

    /// <summary>Il termine variabile dichiarato a mano (in giorni) e la sua nota; la data si ricalcola.</summary>
    public void ImpostaDurataDichiarata(string utente, string id, int revisione, int giorni, string nota)
    {
        var proposta = Controlla(id, revisione);
        proposta.DurataDichiarata = giorni;
        proposta.NotaDurata = nota;
        proposta.DaCorrezioneManuale = true;
        proposta.Revisione++;
        proposta.Storico.Add(new VoceStorico(DateTime.Now, utente, "durata dichiarata", $"{giorni} giorni {nota}".Trim()));
        Ricalcola(utente, id);
    }

    /// <summary>Memorizza un fatto del fascicolo e ricalcola le sue proposte.</summary>
    public void ImpostaFatto(string utente, RiferimentoFascicolo rif, string chiave, string valore)
    {
        var fatti = _servizio.Stato.Fatti;
        if (!fatti.TryGetValue(rif.ChiaveArchivio, out var delFascicolo))
        {
            fatti[rif.ChiaveArchivio] = delFascicolo = new FattiFascicolo();
        }
        delFascicolo[chiave] = valore.Trim();
        foreach (var proposta in Proposte.Where(p => p.ChiaveFascicolo == rif.ChiaveArchivio && p.Istruttoria != StatoIstruttoria.Annullata))
        {
            Ricalcola(utente, proposta.Id);
        }
    }

    public void TogliDallAgenda(string utente, string id, Agenda agenda, string motivo) => agenda.Togli(Trova(id), utente, motivo);

    /// <summary>Respinge la proposta: annullata, e fuori dall'agenda.</summary>
    public void Rivedi(string utente, string id, int revisione, Decisione decisione, string motivo)
    {
        var proposta = Controlla(id, revisione);
        proposta.Calendario = StatoCalendario.Nessuno;
        proposta.Istruttoria = StatoIstruttoria.Annullata;
        proposta.Revisione++;
        proposta.Storico.Add(new VoceStorico(DateTime.Now, utente, decisione == Decisione.Ripudia ? "ripudiata" : "respinta", motivo));
    }

    /// <summary>Mette la proposta nell'archivio al posto di quella con lo stesso Id, di cui tiene storico e revisione.</summary>
    internal void Sostituisci(Proposta proposta, string utente, string nota)
    {
        var vecchia = Proposte.FirstOrDefault(p => p.Id == proposta.Id);
        if (vecchia is not null)
        {
            Proposte.Remove(vecchia);
            proposta.Storico.AddRange(vecchia.Storico);
            proposta.Revisione = vecchia.Revisione + 1;
        }
        proposta.Storico.Add(new VoceStorico(DateTime.Now, utente, "proposta", nota));
        Proposte.Add(proposta);
    }

    /// <summary>Segna da rivedere la voce in agenda della proposta.</summary>
    internal void DaRivedere(Proposta proposta, string utente, string motivo)
    {
        if (proposta.Calendario != StatoCalendario.Nessuno)
        {
            proposta.Calendario = StatoCalendario.Aggiornabile;
        }
        proposta.Revisione++;
        proposta.Storico.Add(new VoceStorico(DateTime.Now, utente, AzioneDaRivedere, motivo));
    }

    /// <summary>
    /// Calcola data, esito, validità e stato della proposta. La data decorre dall'evento, o dal dato che la
    /// regola indica; il termine variabile vuole la durata. Se non si sa se valga la sospensione feriale e
    /// cambia la data, la data (con la sospensione) è ipotetica e il fatto resta tra i dati mancanti.
    /// </summary>
    internal void Calcola(Proposta proposta)
    {
        var esito = new Esito();
        proposta.Esito = esito;
        proposta.Conflitti = [];
        proposta.Data = null;
        proposta.Validita = Validita.Certa;
        // A newer version in force replaces the one the proposal was made with.
        var regola = _servizio.RegoleAttive.FirstOrDefault(r => r.Id == proposta.RegolaId);
        if (regola is null)
        {
            proposta.Conflitti.Add($"la regola {proposta.RegolaId} non è vigente");
            Stato(proposta);
            return;
        }
        proposta.RegolaVersione = regola.Versione;
        esito.Regola = $"{regola.Id}@{regola.Versione}";
        var termine = regola.Vincolo;
        _servizio.Archivio.Fatti.TryGetValue(proposta.ChiaveFascicolo, out var fatti);
        string? Dato(string chiave) =>
            proposta.Conferme.TryGetValue(chiave, out var confermato) && !string.IsNullOrWhiteSpace(confermato) ? confermato : fatti?[chiave];

        var inizio = proposta.DataEvento;
        var datoInizio = termine.Tipo == TipoVincolo.ComunicazioneVariabile ? Dati.Comunicazione : termine.DatoInizio;
        if (datoInizio is not null)
        {
            if (Dati.Data(Dato(datoInizio)) is { } data)
            {
                inizio = data;
                esito.Passi.Add($"Decorre da {datoInizio.Replace('_', ' ')}: {Dati.Testo(data)}");
            }
            else
            {
                esito.DatiMancanti.Add(datoInizio);
            }
        }
        else
        {
            esito.Passi.Add($"{proposta.Soggetto}: {Dati.Testo(inizio)}".TrimStart());
        }
        var quantita = termine.Quantita;
        if (termine.Tipo == TipoVincolo.ComunicazioneVariabile)
        {
            if ((proposta.DurataDichiarata ?? proposta.Durata) is { } durata)
            {
                quantita = durata;
                if (proposta.NotaDurata.Length > 0)
                {
                    esito.Motivi.Add(proposta.NotaDurata);
                }
                if (termine.DurataMassima is { } massima && durata > massima)
                {
                    proposta.Conflitti.Add($"durata di {durata} giorni oltre il massimo di {massima}");
                }
            }
            else
            {
                esito.DatiMancanti.Add(Dati.Durata);
            }
        }
        if (regola.Riti.Count > 0 && !regola.Riti.Contains(proposta.Rito))
        {
            proposta.Conflitti.Add($"regola del rito {string.Join("/", regola.Riti)}, il fascicolo è di rito {proposta.Rito}");
        }
        if (regola.Regime?.Dal is { } dal && Dati.Data(proposta.Depositato) is { } depositato && depositato < dal)
        {
            proposta.Conflitti.Add($"{regola.Regime.Nota}: fascicolo depositato il {Dati.Testo(depositato)}");
        }
        var politica = _servizio.Catalogo.Politica(termine.PoliticaId);
        if (politica is null)
        {
            proposta.Conflitti.Add($"politica di computo assente: {termine.PoliticaId}");
        }
        // The labour rite is outside the August suspension (art. 3 L. 742/1969); otherwise the case's fact decides.
        bool? sospensione = !termine.Sospensione || proposta.Rito == "lavoro"
            ? false
            : Dato(Dati.Sospensione)?.ToLowerInvariant() is { } fatto && (fatto == Dati.Si || fatto == Dati.No) ? fatto == Dati.Si : null;
        if (esito.DatiMancanti.Count == 0 && politica is not null)
        {
            var calendario = politica.CalendarioId is null ? null : _servizio.Catalogo.Calendario(politica.CalendarioId, politica.CalendarioVersione);
            try
            {
                proposta.Data = Motore.Calcola(inizio, quantita, termine.Unita, termine.Direzione, termine.GiorniLiberi,
                    sospensione ?? true, politica, calendario, esito.Passi);
                if (sospensione is null)
                {
                    var senza = Motore.Calcola(inizio, quantita, termine.Unita, termine.Direzione, termine.GiorniLiberi,
                        false, politica, calendario, []);
                    if (senza != proposta.Data)
                    {
                        proposta.Validita = Validita.Ipotetica;
                        esito.DatiMancanti.Add(Dati.Sospensione);
                        esito.Motivi.Insert(0, $"Data ipotetica: con la sospensione feriale; senza, sarebbe il {Dati.Testo(senza)}");
                    }
                }
            }
            catch (ErroreScadenze errore)
            {
                proposta.Conflitti.Add(errore.Message);
            }
        }
        Stato(proposta);
    }

    private static void Stato(Proposta proposta)
    {
        if (proposta.Istruttoria is StatoIstruttoria.Calendarizzata or StatoIstruttoria.Annullata)
        {
            return;
        }
        proposta.Istruttoria = proposta.Conflitti.Count > 0
            ? StatoIstruttoria.Demandata
            : proposta.Data is not null && proposta.Validita == Validita.Certa
                ? StatoIstruttoria.Registrata
                : StatoIstruttoria.Incompleta;
    }

    private Proposta Trova(string id) =>
        Proposte.FirstOrDefault(p => p.Id == id) ?? throw new ErroreScadenze($"Proposta inesistente: {id}");

    private Proposta Controlla(string id, int revisione)
    {
        var proposta = Trova(id);
        if (proposta.Revisione != revisione)
        {
            throw new ErroreScadenze($"«{proposta.Attivita}» è stata modificata nel frattempo (revisione {proposta.Revisione}, non {revisione}): ricaricare");
        }
        return proposta;
    }
}
