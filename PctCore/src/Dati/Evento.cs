/*
 * Holds one entry of a case history as text fields; Giorno turns Data into a date through
 * Testi.Data, and Chiave joins date and description with "|" to identify an event, both kept out
 * of JSON.
 */
namespace PctCore.Dati;

public sealed class Evento
{
    public string Data { get; set; } = "";
    public string Descrizione { get; set; } = "";

    public string? PrimaVista { get; set; }
    public string? IdDocumento { get; set; }
    public string? Tipo { get; set; }
    public string? DataRegistrazione { get; set; }
    /// <summary>Evento arrivato dall'agenda: il suo contenuto va letto dal fascicolo.</summary>
    public bool ContenutoDaLeggere { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime? Giorno => Testi.Data(Data);
    [System.Text.Json.Serialization.JsonIgnore]
    public string Chiave => Data + "|" + Descrizione;
}
