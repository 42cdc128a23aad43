/*
 * Mutable holder for the fields of a filing draft. Strings start empty and lists and the
 * dictionary start as new empty instances, so callers can read or add to them without creating
 * them first. ModoCu is 0, CuManuale false, and Invii collects the SubmissionStatus entries.
 */
using System.Collections.Generic;

namespace PctDesktop;

public sealed class FilingDraft
{
    public string Tipo { get; set; } = "";
    public string Oggetto { get; set; } = "";
    public string Valore { get; set; } = "";
    public int ModoCu { get; set; }
    public string ImportoCu { get; set; } = "";
    public bool CuManuale { get; set; }
    /// <summary>
    /// Each party is a string array; no fixed length is enforced here.
    /// </summary>
    public List<string[]> Parti { get; set; } = new();
    public string Atto { get; set; } = "";
    public List<string> Procure { get; set; } = new();
    public List<string> Allegati { get; set; } = new();
    public string Ricevuta { get; set; } = "";
    public List<PctCore.Deposito.DifensoreDeposito> Codifensori { get; set; } = new();
    /// <summary>
    /// Unlike the other members, DatiPropri starts null and stays null until it is assigned.
    /// </summary>
    public PctCore.Deposito.NodoBozza? DatiPropri { get; set; }
    public List<string[]> Buste { get; set; } = new();
    public List<SubmissionStatus> Invii { get; set; } = new();
    public Dictionary<string, long> Posizioni { get; set; } = new();
    public string Salvata { get; set; } = "";
}
