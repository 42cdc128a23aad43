namespace StudioDesk.Scadenze;

/// <summary>
/// Computo dei termini processuali (artt. 155 e 163-bis c.p.c., L. 742/1969): giorni senza il giorno
/// iniziale, giorni liberi, mesi secondo il calendario, termini a ritroso, sospensione feriale e
/// proroga al primo giorno non festivo. Ogni passaggio si annota nei passi.
/// </summary>
public static class Motore
{
    /// <summary>Ricalcola i casi attesi della politica: un messaggio per ogni caso che non torna.</summary>
    public static List<string> VerificaCasiAttesi(PoliticaComputo politica, CalendarioFestivo? calendario)
    {
        var difetti = new List<string>();
        foreach (var caso in politica.CasiAttesi)
        {
            try
            {
                var calcolata = Calcola(caso.Evento, caso.Quantita, caso.Unita, caso.Direzione, caso.GiorniLiberi,
                    caso.Sospensione, politica, calendario, []);
                if (calcolata != caso.Atteso)
                {
                    difetti.Add($"{caso.Id}: attesa {Dati.Testo(caso.Atteso)}, calcolata {Dati.Testo(calcolata)}");
                }
            }
            catch (ErroreScadenze errore)
            {
                difetti.Add($"{caso.Id}: {errore.Message}");
            }
        }
        return difetti;
    }

    internal static DateOnly Calcola(DateOnly evento, int n, Unita unita, Direzione direzione, bool giorniLiberi,
        bool sospensione, PoliticaComputo politica, CalendarioFestivo? calendario, List<string> passi)
    {
        var verso = direzione == Direzione.Avanti ? 1 : -1;
        var misura = unita == Unita.Mesi ? "mesi" : "giorni";
        passi.Add($"Evento del {Dati.Testo(evento)}: {n} {misura} {(verso > 0 ? "dopo" : "prima (a ritroso)")}, senza contare il giorno iniziale (art. 155 c.p.c.)");
        var inizio = evento;
        if (sospensione && evento.Month == 8)
        {
            // An event inside the August suspension starts the term at its end (forward) or its
            // start (backward).
            inizio = new DateOnly(evento.Year, 8, verso > 0 ? 31 : 1);
            passi.Add($"L'evento cade nella sospensione feriale: il termine decorre come dal {Dati.Testo(inizio)}");
        }
        DateOnly fine;
        if (unita == Unita.Giorni)
        {
            var giorni = n + (giorniLiberi ? 1 : 0);
            if (giorniLiberi)
            {
                passi.Add("Giorni liberi: esclusi sia il giorno iniziale sia quello finale (+1 giorno)");
            }
            fine = Conta(inizio, giorni, verso, sospensione);
            if (sospensione && Agosto(inizio, fine) > 0)
            {
                passi.Add($"Sospensione feriale (1-31 agosto, L. 742/1969): {Agosto(inizio, fine)} giorni di agosto non computati");
            }
        }
        else
        {
            fine = inizio.AddMonths(verso * n);
            passi.Add($"{n} mesi secondo il calendario comune: {Dati.Testo(fine)}");
            if (giorniLiberi)
            {
                fine = fine.AddDays(verso);
                passi.Add("Giorni liberi: escluso anche il giorno finale (+1 giorno)");
            }
            var agosto = sospensione ? Agosto(inizio, fine) : 0;
            if (agosto > 0)
            {
                fine = Conta(fine, agosto, verso, true);
                passi.Add($"Sospensione feriale (1-31 agosto, L. 742/1969): {agosto} giorni di agosto aggiunti");
            }
        }
        passi.Add($"Termine computato: {Dati.Testo(fine)}");
        if (calendario is not null && (fine.Year < calendario.ValidoDalAnno || fine.Year > calendario.ValidoAlAnno))
        {
            throw new ErroreScadenze($"Il calendario «{calendario.Titolo}» vale dal {calendario.ValidoDalAnno} al {calendario.ValidoAlAnno}: il {Dati.Testo(fine)} ne è fuori");
        }
        while (Festivo(fine, politica, calendario) is { } festa)
        {
            var prossimo = fine.AddDays(verso);
            passi.Add($"Il {Dati.Testo(fine)} è festivo ({festa}): {(verso > 0 ? "prorogato" : "anticipato")} al {Dati.Testo(prossimo)}");
            fine = prossimo;
        }
        return fine;
    }

    /// <summary>Conta i giorni uno a uno nel verso dato; con la sospensione i giorni d'agosto non contano.</summary>
    private static DateOnly Conta(DateOnly da, int giorni, int verso, bool sospensione)
    {
        var giorno = da;
        while (giorni > 0)
        {
            giorno = giorno.AddDays(verso);
            if (!sospensione || giorno.Month != 8)
            {
                giorni--;
            }
        }
        return giorno;
    }

    /// <summary>I giorni d'agosto tra i due estremi, esclusi il primo e compreso l'ultimo.</summary>
    private static int Agosto(DateOnly da, DateOnly a)
    {
        var (primo, ultimo) = da < a ? (da.AddDays(1), a) : (a, da.AddDays(-1));
        var conta = 0;
        for (var giorno = primo; giorno <= ultimo; giorno = giorno.AddDays(1))
        {
            if (giorno.Month == 8)
            {
                conta++;
            }
        }
        return conta;
    }

    /// <summary>Il motivo per cui il giorno è festivo, o null se è lavorativo.</summary>
    private static string? Festivo(DateOnly giorno, PoliticaComputo politica, CalendarioFestivo? calendario)
    {
        if (giorno.DayOfWeek == DayOfWeek.Saturday && politica.SabatoFestivo)
        {
            return "sabato, art. 155 co. 5 c.p.c.";
        }
        if (calendario is null)
        {
            return null;
        }
        if (giorno.DayOfWeek == DayOfWeek.Sunday && calendario.DomenicaFestiva)
        {
            return "domenica";
        }
        if (calendario.FesteFisse.Contains(giorno.ToDateTime(TimeOnly.MinValue).ToString("MM-dd", System.Globalization.CultureInfo.InvariantCulture)))
        {
            return "festa nazionale";
        }
        return calendario.LunediDellAngelo && giorno == Pasqua(giorno.Year).AddDays(1) ? "Lunedì dell'Angelo" : null;
    }

    /// <summary>La domenica di Pasqua (computo gregoriano anonimo).</summary>
    private static DateOnly Pasqua(int anno)
    {
        int a = anno % 19, b = anno / 100, c = anno % 100, d = b / 4, e = b % 4;
        int f = (b + 8) / 25, g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
        int mese = (h + l - 7 * m + 114) / 31, giorno = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(anno, mese, giorno);
    }
}
