using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace PctCore.Deposito;

/// <summary>Un campo dello schema del deposito.</summary>
public sealed class CampoSchema
{
    /// <summary>Nome qualificato dell’elemento o dell’attributo.</summary>
    public XName? Nome { get; init; }
    public bool Attributo { get; init; }
    public required string Etichetta { get; init; }
    public string? Aiuto { get; init; }
    public GenereCampo Genere { get; init; }
    /// <summary>0 = facoltativo (minOccurs="0").</summary>
    public int Min { get; init; }
    /// <summary>1 = singolo, oltre = ripetibile (maxOccurs).</summary>
    public int Max { get; init; } = 1;
    /// <summary>Per <c>Scelta</c>/<c>SiNo</c>: (valore, descrizione).</summary>
    public IReadOnlyList<(string Valore, string Descrizione)> Valori { get; init; } = [];
    public List<CampoSchema> Figli { get; } = [];
    public string? Riferisce { get; set; }

    public bool Automatico { get; set; }
    public bool Semplice => this.Genere is not (GenereCampo.Gruppo or GenereCampo.Scelta);
    public bool Ripetibile => this.Max > 1;
    public override string ToString() => this.Etichetta;
}

/// <summary>Un valore inserito: per i campi semplici è <c>Testo</c>, per i
/// gruppi ha sotto di sé un posto per ogni campo dello schema.</summary>
public sealed class ValoreCampo
{
    public required CampoSchema Campo { get; init; }
    public string Testo { get; set; } = "";
    /// <summary>Per i gruppi a scelta: l’alternativa scelta.</summary>
    public int Scelta { get; set; }
    public List<PostoCampo> Figli { get; } = [];

    public static ValoreCampo Nuovo(CampoSchema c)
    {
        var n = new ValoreCampo { Campo = c };
        // A required yes/no starts as "false", so a new entry for it is already not empty.
        if (c.Genere == GenereCampo.SiNo && c.Min > 0) n.Testo = "false";
        foreach (var f in c.Figli)
            n.Figli.Add(PostoCampo.Nuovo(f, alternativa: c.Genere == GenereCampo.Scelta));
        return n;
    }

    /// <summary>
    /// Blank or whitespace text counts as empty. Child instances are checked recursively.
    /// </summary>
    public bool Vuoto => this.Testo.Trim().Length == 0 && this.Figli.All(p => p.Istanze.All(i => i.Vuoto));
}

/// <summary>Il posto di un campo dentro un gruppo: ne raccoglie le istanze
/// e dice se il campo è attivo.</summary>
public sealed class PostoCampo
{
    public required CampoSchema Campo { get; init; }
    public List<ValoreCampo> Istanze { get; } = [];
    public bool Attivo { get; set; }

    public static PostoCampo Nuovo(CampoSchema c, bool alternativa)
    {
        // Every alternative of a choice starts active. Which alternative is picked is kept in the
        // parent's Scelta.
        var p = new PostoCampo { Campo = c, Attivo = c.Min > 0 || alternativa };
        // A repeatable field starts with Min entries (Min=0, Max=5 gives none; Min=2, Max=3 gives
        // two). A single field always gets one entry, even when optional.
        var n = c.Ripetibile ? c.Min : 1;
        for (var i = 0; i < n; i++) p.Istanze.Add(ValoreCampo.Nuovo(c));
        return p;
    }

    /// <summary>
    /// Only single optional groups or choices can be switched on or off.
    /// </summary>
    public bool Facoltativo => this.Campo.Min == 0 && !this.Campo.Ripetibile && !this.Campo.Semplice;
}

/// <summary>Il genere di un campo dello schema dell'atto.</summary>
public enum GenereCampo { Testo, Gruppo, Scelta, SiNo, Elenco, Data, Decimale, Intero, Importo, OraDelGiorno }
