using PctCore.Deposito;

namespace PctCore.Dati;

/// <summary>La rubrica delle parti usate nei depositi e nelle notifiche, in un file JSON dell'archivio.</summary>
public sealed class RubricaParti
{
    private const string File = "rubrica-parti.json";

    public List<ParteRubrica> Parti { get; set; } = [];

    public static RubricaParti Carica(Archivio archivio) => archivio.Leggi(File, new RubricaParti());
    public void Salva(Archivio archivio) => archivio.Scrivi(File, this);

    /// <summary>Tutte le voci, in ordine di nome.</summary>
    public IEnumerable<ParteRubrica> Tutti() => Parti.OrderBy(p => p.NomeCompleto, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Le voci più usate per prime, poi per nome.</summary>
    public IEnumerable<ParteRubrica> Ordinate() => Tutti().OrderByDescending(p => p.Usi);

    /// <summary>La voce con il codice fiscale, poi con la partita IVA, poi con il nome indicati (senza badare alle maiuscole).</summary>
    public ParteRubrica? Trova(string denominazione, string nome, string codiceFiscale, string partitaIva)
    {
        static bool Pari(string a, string b) => a.Trim().Length > 0 && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        string completo = $"{denominazione} {nome}".Trim();
        return Parti.FirstOrDefault(p => Pari(codiceFiscale, p.CodiceFiscale))
            ?? Parti.FirstOrDefault(p => Pari(partitaIva, p.PartitaIva))
            ?? Parti.FirstOrDefault(p => Pari(completo, p.NomeCompleto) || Pari(completo, p.Denominazione));
    }

    /// <summary>La parte del fascicolo già in rubrica: la voce più usata tra quelle che il fascicolo nomina, prima le assistite.</summary>
    public ParteRubrica? Proposta(Fascicolo f) => Ordinate()
        .Where(p => p.Denominazione.Length > 0 &&
                    (f.Proponente.IndexOf(p.Denominazione, StringComparison.OrdinalIgnoreCase) >= 0 ||
                     f.Parti.IndexOf(p.Denominazione, StringComparison.OrdinalIgnoreCase) >= 0))
        .OrderByDescending(p => p.Assistita).FirstOrDefault();

    /// <summary>Registra una parte di un deposito: la aggiorna se c'è già, con la natura per la famiglia e il ruolo.</summary>
    public void Registra(ParteCostituita parte, string famiglia, string ruolo)
    {
        ParteRubrica p = Voce(parte.Denominazione, parte.Nome, parte.CodiceFiscale, "");
        p.Natura = parte.Natura;
        p.NaturaPer[famiglia] = parte.Natura;
        Usata(p, ruolo, famiglia);
    }

    /// <summary>Registra le parti assistite e i destinatari di una notifica.</summary>
    public void Registra(Notifica n)
    {
        if (n.Parte.Trim().Length > 0) Usata(Voce(n.Parte, "", n.CodiceFiscaleParte, ""), "assistita", "notifica");
        foreach (ParteAssistita a in n.AltreParti.Where(a => a.Nome.Trim().Length > 0))
            Usata(Voce(a.Nome, "", a.CodiceFiscale, a.PartitaIva), "assistita", "notifica");
        foreach (DestinatarioNotifica d in n.Destinatari.Where(d => d.Nome.Trim().Length > 0))
        {
            ParteRubrica p = Voce(d.Nome, "", d.CodiceFiscale, d.PartitaIva);
            if (d.Pec.Length > 0) { p.Pec = d.Pec; p.Elenco = d.Elenco; p.ConsultatoIl = d.ConsultatoIl; }
            if (d.Rappresentante.Length > 0) p.Rappresentante = d.Rappresentante;
            if (d.Presso.Length > 0) p.Presso = d.Presso;
            if (d.Domicilio.Length > 0) p.Domicilio = d.Domicilio;
            if (d.Indirizzo.Length > 0) p.Indirizzo = d.Indirizzo;
            Usata(p, "destinatario", "notifica");
        }
    }

    /// <summary>La voce esistente (per codice fiscale, partita IVA o nome) completata con i dati nuovi, o una voce nuova.</summary>
    private ParteRubrica Voce(string denominazione, string nome, string codiceFiscale, string partitaIva)
    {
        ParteRubrica? p = Trova(denominazione, nome, codiceFiscale, partitaIva);
        if (p is null) Parti.Add(p = new ParteRubrica { Denominazione = denominazione.Trim(), Nome = nome.Trim() });
        if (codiceFiscale.Trim().Length > 0) p.CodiceFiscale = codiceFiscale.Trim().ToUpperInvariant();
        if (partitaIva.Trim().Length > 0) p.PartitaIva = partitaIva.Trim();
        return p;
    }

    private static void Usata(ParteRubrica p, string ruolo, string atto)
    {
        if (!p.Ruoli.Contains(ruolo)) p.Ruoli.Add(ruolo);
        p.Usi++;
        p.UsiTotali++;
        p.Ultimo = $"{DateTime.Now:dd/MM/yyyy} {atto}";
    }
}
