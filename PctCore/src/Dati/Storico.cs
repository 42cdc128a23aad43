using System.Text;

namespace PctCore.Dati;

/// <summary>Una novità di un fascicolo: <c>Tipo</c> è "NUOVO FASCICOLO" o "AGGIORNATO", con i motivi.</summary>
public sealed record Novita(Fascicolo Fascicolo, string Tipo, List<string> Motivi);

/// <summary>Unione delle letture con lo storico dell'archivio e riepilogo delle novità.</summary>
public static class Storico
{
    /// <summary>
    /// Per ogni fascicolo letto riporta dagli eventi già in archivio (stessa Chiave) la marca di prima vista e i campi
    /// che la nuova lettura non ha; un evento mai visto prende la marca di adesso, tranne che nei fascicoli
    /// <paramref name="senzaNovita"/>. Ogni fascicolo letto prende l'istante dell'aggiornamento.
    /// </summary>
    public static void Unisci(List<Fascicolo> archivio, IReadOnlyCollection<Fascicolo> letti, HashSet<string> senzaNovita)
    {
        string ora = DateTime.Now.ToString("s");
        var vecchi = archivio.GroupBy(f => f.Chiave).ToDictionary(g => g.Key, g => g.First());
        foreach (Fascicolo f in letti)
        {
            var eventi = vecchi.TryGetValue(f.Chiave, out Fascicolo? p)
                ? p.Eventi.GroupBy(e => e.Chiave).ToDictionary(g => g.Key, g => g.First()) : [];
            foreach (Evento ev in f.Eventi)
            {
                if (eventi.TryGetValue(ev.Chiave, out Evento? v))
                {
                    ev.PrimaVista = v.PrimaVista;
                    ev.IdDocumento ??= v.IdDocumento;
                    ev.Tipo ??= v.Tipo;
                    ev.DataRegistrazione ??= v.DataRegistrazione;
                }
                else if (!senzaNovita.Contains(f.Chiave))
                    ev.PrimaVista = ora;
            }
            f.Aggiornato = ora;
        }
    }

    /// <summary>Il testo del riepilogo: data e conteggi, poi ogni novità con i motivi, poi gli avvisi.</summary>
    public static string Riepilogo(List<Novita> novita, int letti, List<string> avvisi)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Aggiornamento del {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.AppendLine($"Fascicoli letti: {letti} - novità: {novita.Count}");
        foreach (Novita n in novita)
        {
            sb.AppendLine();
            sb.AppendLine($"{n.Tipo}  {n.Fascicolo.CorteBreve}  {n.Fascicolo.Rg}  {n.Fascicolo.Parti}");
            foreach (string m in n.Motivi) sb.AppendLine("    " + m);
        }
        if (avvisi.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Avvisi:");
            foreach (string a in avvisi) sb.AppendLine("    " + a);
        }
        return sb.ToString();
    }
}
