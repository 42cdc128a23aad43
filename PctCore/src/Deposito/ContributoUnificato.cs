/*
 * Computes the unified court fee and a text explaining it from a registry code, an act type and an
 * optional declared value. Registries VG, ESIM and ESM return fixed amounts at once, ignoring the
 * act. Every other registry takes a base amount from the value: the top bracket when no value is
 * given, a fixed amount when it is zero, otherwise the first matching bracket. It then multiplies
 * by 1.5 for appeals and halves for the special procedures or the LAV registry, appending each
 * reason to the text. The result is rounded to cents.
 */
using System.Collections.Generic;
using System.Linq;

namespace PctCore.Deposito;

public sealed record CalcoloContributo(decimal Importo, string Spiegazione);

/// <summary>
/// Contributo unificato - D.P.R. 30 maggio 2002 n. 115 (testo unico spese di giustizia), art. 13.
/// </summary>
public static class ContributoUnificato
{
    // co. 1: fino a 1.100 euro 43 / fino a 5.200 euro 98 / fino a 26.000 euro 237 /
    //        fino a 52.000 euro 518 / fino a 260.000 euro 759 / fino a 520.000 euro
    //        1.214 / oltre 1.686
    static readonly (decimal Fino, decimal Cu, string Lettera)[] Scaglioni =
    {
        (1_100m, 43m, "a"), (5_200m, 98m, "b"), (26_000m, 237m, "c"), (52_000m, 518m, "d"),
        (260_000m, 759m, "e"), (520_000m, 1_214m, "f"), (decimal.MaxValue, 1_686m, "g"),
    };

    // co. 3: contributo dimezzato per i procedimenti sommari, speciali e cautelari
    static readonly HashSet<string> Dimezzati = new()
    {
        "RicorsoDecretoIngiuntivo", "OpposizioneDecretoIngiuntivo", "RicorsoOpposizioneDecretoIngiuntivo",
        "OpposizioneLocazioni", "CitazioneSfratto",
        "RicorsoCautelareAnteCausam", "RicorsoSequestroConservativo", "RicorsoSequestroGiudiziario",
        "Ricorso702Bis", "RicorsoRitoSemplificatoCartabia", "RicorsoCAeInibitoria",
    };

    // co. 1-bis: aumento della meta' per i procedimenti d'impugnazione
    static readonly HashSet<string> Impugnazioni = new()
    {
        "CitazioneAppello", "RicorsoAppello", "RicorsoRiassunzioneAppello", "RicorsoAppelloMinorenni",
    };

    /// <summary>
    /// A null valore means not declared and zero means indeterminable, while a negative value falls
    /// into the lowest bracket (43).
    /// </summary>
    public static CalcoloContributo Calcola(string registro, string atto, decimal? valore)
    {
        if (registro == "VG") return new(98, "art. 13 c. 1 lett. b) D.P.R. 115/2002: volontaria giurisdizione");
        if (registro == "ESIM") return new(278, "art. 13 c. 2 D.P.R. 115/2002: espropriazione immobiliare");
        if (registro == "ESM")
        {
            // Only a value between 0 and 2,500 inclusive of the upper bound gets 43; a null, zero
            // or larger value gets 139.
            if (valore is > 0 and <= 2500m)
                return new(43, "art. 13 c. 2 D.P.R. 115/2002: esecuzione mobiliare di valore fino a 2.500 euro");
            return new(139, "art. 13 c. 2 D.P.R. 115/2002: esecuzione mobiliare (meta' di 278 euro)");
        }

        decimal cu;
        string lettera;
        if (valore is null) { cu = 1_686m; lettera = "valore non dichiarato: si presume lo scaglione piu' alto (art. 13 c. 6)"; }
        else if (valore == 0)
        {
            // valore indeterminabile -> 518; davanti al giudice di pace -> 237
            if (registro == "SIGP") { cu = 237m; lettera = "valore indeterminabile davanti al giudice di pace (art. 13 c. 1 lett. c)"; }
            else { cu = 518m; lettera = "valore indeterminabile (art. 13 c. 1 lett. d)"; }
        }
        else
        {
            (_, cu, lettera) = Scaglioni.First(x => valore <= x.Fino);
            // Upper bounds are inclusive: 1,100 gives 43 and 1,100.01 gives 98, and the
            // decimal.MaxValue bound means First always finds a match. N2 formats the value with
            // the current culture.
            lettera = $"valore {valore:N2} euro: art. 13 c. 1 lett. {lettera})";
        }

        if (Impugnazioni.Contains(atto))
        {
            // With a value of 30,000 the base is 518, and an appeal raises it to 777.
            cu *= 1.5m;
            lettera += ", aumentato della meta' per l'impugnazione (c. 1-bis)";
        }
        // The increase comes first, so an appeal in the LAV registry combines both: 518 × 1.5 / 2
        // = 388.50.
        if (Dimezzati.Contains(atto) || registro == "LAV")
        {
            cu /= 2;
            lettera += registro == "LAV"
                ? ", ridotto alla meta' per le controversie di lavoro (c. 3)"
                : ", ridotto alla meta' per il procedimento speciale (c. 3)";
        }
        // decimal.Round with two places rounds a midpoint to the even cent.
        return new(decimal.Round(cu, 2), lettera);
    }
}
