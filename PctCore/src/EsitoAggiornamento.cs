using PctCore.Dati;

namespace PctCore;

/// <summary>Esito di un aggiornamento fascicolo: novita', avvisi e riepilogo scritto su disco.</summary>
public sealed record EsitoAggiornamento(int Fascicoli, List<Novita> Novita, List<string> Avvisi,
    string FileRiepilogo);
