using System.Drawing;
using System.Windows.Forms;
using PctCore.Deposito;

namespace PctDesktop;

/// <summary>
/// Modulo generato dallo schema, del tutto <i>generico</i>: nessun campo, nessun widget propri di un
/// modulo — tutto segue lo schema.
/// </summary>
public sealed class FieldEditorPanel : Panel
{
    /// <summary>
    /// Controls stack top to bottom with no wrapping, so each control added to the panel becomes
    /// its own row, and Contenuto gives each row its width.
    /// </summary>
    private readonly FlowLayoutPanel body = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        BackColor = Color.White,
        Padding = new Padding(0, 0, 0, 8),
    };

    /// <summary>Il suggerimento di tutti i campi con un aiuto: uno per il pannello, svuotato a ogni rigenerazione.</summary>
    private readonly ToolTip aiuti = new();

    /// <summary>Riferimenti proposti per il tipo di riferimento e la riga indicati, dal deposito.</summary>
    private Func<string, int, IReadOnlyList<(string Denominazione, string Valore)>> riferimenti = static (_, _) => [];

    public FieldEditorPanel()
    {
        BackColor = Color.White;
        Controls.Add(body);
        body.Resize += CorpoRidimensionato;
    }

    /// <summary>Si verifica a ogni modifica del contenuto.</summary>
    public event EventHandler? Modificato;

    /// <summary>Il valore in lavorazione.</summary>
    public ValoreCampo? Valore { get; private set; }

    /// <summary>
    /// Genera le maschere per lo schema indicato; <paramref name="prepara"/> riceve il valore nuovo
    /// prima che le maschere vengano generate.
    /// </summary>
    public void Bind(CampoSchema? radice,
        Func<string, int, IReadOnlyList<(string Denominazione, string Valore)>> riferimenti,
        Action<ValoreCampo>? prepara = null)
    {
        // Set before Genera, because building a reference field calls the provider straight away
        // to fill its list.
        this.riferimenti = riferimenti;
        // A null schema leaves no value, so Valore stays null and the panel shows only the hint
        // label.
        Valore = radice is null ? null : ValoreCampo.Nuovo(radice);
        // Runs before Genera, so whatever prepara writes into the new value appears in the fields
        // it builds.
        if (Valore is not null) prepara?.Invoke(Valore);
        Genera();
    }

    /// <summary>Le istanze contenute nella prima occorrenza dell'elemento indicato, attributi esclusi.</summary>
    public int CountNestedInstances(string elemento)
    {
        if (Valore is null) return 0;
        PostoCampo? posto = TrovaPosto(Valore, elemento);
        // Only the first occurrence counts, and attribute places are skipped: child places with 2
        // and 1 instances plus an attribute give 3.
        return posto is not null && posto.Istanze.Count != 0
               ? posto.Istanze[0].Figli.Where(p => !p.Campo.Attributo).Sum(p => p.Istanze.Count)
               : 0;
    }

    // ------------------------------------------------------------------
    // Generazione
    // ------------------------------------------------------------------

    private void EseguiModificato() => Modificato?.Invoke(this, EventArgs.Empty);

    private void Genera()
    {
        // Saved before the rebuild and restored after Contenuto has sized the new rows, clamped to
        // the new Maximum.
        int posizione = body.VerticalScroll.Value;
        body.SuspendLayout();
        // Il contenuto si rifa a ogni modifica di un elemento ripetibile o facoltativo; si ricostruisce
        // in toto, con quel che si era scritto ancora nei campi, invece di toccare qui e la i controlli.
        aiuti.RemoveAll();
        foreach (Control c in body.Controls.Cast<Control>().ToList()) c.Dispose();
        body.Controls.Clear();
        if (Valore is null || Valore.Figli.Count == 0)
        {
            body.Controls.Add(new Label
            {
                Text = "Apri o crea un documento: i campi si generano dal modulo dichiarato.",
                ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(4, 8, 0, 0),
            });
        }
        else
        {
            foreach (PostoCampo posto in Valore.Figli) Campo(posto, 0);
        }
        body.ResumeLayout();
        // Runs after ResumeLayout so the fresh rows get their width and height before the scroll
        // position is restored.
        Contenuto();
        try
        {
            body.VerticalScroll.Value = Math.Min(posizione, body.VerticalScroll.Maximum);
            body.PerformLayout();
        }
        catch
        {
            // Scorrimento non impostabile a ridimensionamento ancora in corso: la posizione si perde, nient'altro.
        }
        // Every rebuild raises Modificato, including the first one from Bind.
        EseguiModificato();
    }

    private void Contenuto()
    {
        // Leaves room for the scrollbar plus 6 pixels, never below 200: a client width of 700 with
        // a 17-pixel scrollbar gives 677.
        int larghezza = Math.Max(200, body.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6);
        body.SuspendLayout();
        foreach (Control c in body.Controls)
        {
            if (c is TableLayoutPanel riga)
            {
                // La riga smette di dimensionarsi da sola e prende la larghezza del pannello, così il
                // campo si allunga fino al margine destro.
                riga.AutoSize = false;
                riga.Width = larghezza - c.Margin.Left;
                // With AutoSize off the height no longer follows the content, so it is recomputed
                // for the new fixed width.
                riga.Height = riga.GetPreferredSize(new Size(riga.Width, 0)).Height;
            }
            else c.MaximumSize = new Size(larghezza - c.Margin.Left, 0);
        }
        body.ResumeLayout();
    }

    private void CorpoRidimensionato(object? sender, EventArgs e) => Contenuto();

    protected override void Dispose(bool disposing)
    {
        if (disposing) aiuti.Dispose();
        base.Dispose(disposing);
    }

    /// <param name="posto">Il posto-campo di un elemento <b>figlio</b> della sezione corrente.</param>
    /// <param name="rientro">Il rientro non e cumulativo col livello, ma dipende da chi mostra il campo.</param>
    private void Campo(PostoCampo posto, int rientro)
    {
        CampoSchema schema = posto.Campo;
        if (schema.Automatico) return;
        if (schema.Ripetibile)
        {
            // Una sezione per ogni istanza presente, con la rimozione se siamo sopra il minimo e un
            // pulsante «aggiungi» in coda se il massimo non e ancora raggiunto.
            for (int i = 0; i < posto.Istanze.Count; i++)
            {
                ValoreCampo istanza = posto.Istanze[i]; int indice = i;
                // With Min 1 and two instances, both show «rimuovi»; after one is removed the
                // rebuild hides the link on the other.
                bool rimovibile = posto.Istanze.Count > schema.Min;
                Sezione(schema.Etichetta + $" {indice + 1}", rientro,
                    rimovibile ? () => { posto.Istanze.Remove(istanza); Genera(); } : null);
                Istanza(istanza, rientro + 1, false);
            }
            if (posto.Istanze.Count < schema.Max)
                Aggiungi("+ aggiungi " + schema.Etichetta.ToLowerInvariant(), rientro, () => { posto.Istanze.Add(ValoreCampo.Nuovo(schema)); Genera(); });
            return;
        }
        if (posto.Facoltativo)
        {
            CheckBox inserito = new()
            {
                Text = "Inserisci: " + schema.Etichetta, Checked = posto.Attivo, AutoSize = true,
                Font = Theme.Semibold(9.5f), BackColor = Color.White, Margin = new Padding(4 + rientro * 18, 8, 0, 2),
            };
            if (schema.Aiuto is not null) aiuti.SetToolTip(inserito, schema.Aiuto);
            // Toggling rebuilds the whole form so the section's fields appear or vanish.
            inserito.CheckedChanged += (_, _) => { posto.Attivo = inserito.Checked; Genera(); };
            body.Controls.Add(inserito);
            // An active optional place is read through its first instance only.
            if (posto.Attivo) Istanza(posto.Istanze[0], rientro + 1, false);
            return;
        }
        Istanza(posto.Istanze[0], rientro, true);
    }

    /// <param name="titolo">Se mostrare l'intestazione della sezione.</param>
    private void Istanza(ValoreCampo valore, int rientro, bool titolo)
    {
        CampoSchema schema = valore.Campo;
        if (schema.Semplice) { Semplice(valore, rientro); return; }
        if (schema.Genere == GenereCampo.Scelta)
        {
            string[] etichette = valore.Figli.Select(p => p.Campo.Etichetta).ToArray();
            SelectionCombo tendina = new()
            {
                DropDownWidth = 420, Width = 420,
            };
            tendina.Items.AddRange(etichette);
            // Clamp keeps a stored choice that is out of range on a valid branch.
            tendina.SelectedIndex = Math.Clamp(valore.Scelta, 0, etichette.Length - 1);
            tendina.SelectedIndexChanged += (_, _) =>
            {
                // Without this guard, reselecting the same branch would rebuild the form.
                if (tendina.SelectedIndex == valore.Scelta) return;
                valore.Scelta = tendina.SelectedIndex;
                Genera();
            };
            Riga("Tipologia di riferimento", tendina, rientro, obbligatorio: true);
            // Il ramo prescelto.
            if (valore.Figli.Count > 0) Campo(valore.Figli[Math.Clamp(valore.Scelta, 0, valore.Figli.Count - 1)], rientro + 1);
            return;
        }
        int rientroFigli = rientro;
        if (titolo && schema.Nome is not null)
        {
            Sezione(schema.Etichetta, rientro, null, schema.Aiuto);
            rientroFigli = rientro + 1;
        }
        foreach (PostoCampo figlio in valore.Figli) Campo(figlio, rientroFigli);
    }

    /// <summary>
    /// I riferimenti si propongono dal deposito corrente e si aggiornano all'apertura della tendina,
    /// senza ricostruire il form.
    /// </summary>
    private void Semplice(ValoreCampo valore, int rientro)
    {
        CampoSchema schema = valore.Campo;
        string? tipo = schema.Riferisce;
        Control campo;
        if (tipo is not null)
        {
            ComboBox elenco = new() { DropDownStyle = ComboBoxStyle.DropDown, Font = Theme.Regular(10f), FlatStyle = FlatStyle.System, Width = 420, DropDownWidth = 480 };
            void Riempi()
            {
                // Types starting with "QL-" pass the count of instances under "quadro" as the
                // second argument; all other types pass 0.
                int istanzeQuadro = tipo.StartsWith("QL-", StringComparison.Ordinal) ? CountNestedInstances("quadro") : 0;
                string[] nomi = riferimenti(tipo, istanzeQuadro).Select(x => x.Denominazione + "  -  " + x.Valore).ToArray();
                // Clearing Items can change the text, so what the user typed is saved and put
                // back.
                string digitato = elenco.Text;
                elenco.Items.Clear();
                elenco.Items.AddRange(nomi);
                // Il testo digitato resta com'era.
                elenco.Text = digitato;
            }
            Riempi();
            if (valore.Testo.Length == 0 && elenco.Items.Count > 0)
                valore.Testo = elenco.Items[0].ToString()!.Split("  -  ")[0];
            elenco.Text = elenco.Items.Cast<string>().FirstOrDefault(n => n.StartsWith(valore.Testo + "  -  ", StringComparison.Ordinal)) ?? valore.Testo;
            elenco.DropDown += (_, _) => Riempi();
            // Only the name is stored: "ABC  -  12" is saved as "ABC".
            elenco.TextChanged += (_, _) => { valore.Testo = elenco.Text.Split("  -  ")[0].Trim(); EseguiModificato(); };
            campo = elenco;
        }
        else if (schema.Genere is GenereCampo.Elenco or GenereCampo.OraDelGiorno)
        {
            List<(string Codice, string Etichetta)> valori = schema.Genere == GenereCampo.Elenco
                ? schema.Valori.Select(x => (x.Item1, x.Item2.Length > 0 && x.Item2 != x.Item1 ? x.Item1 + "  -  " + x.Item2 : x.Item1)).ToList()
                : [("Mattina", "morning"), ("Pomeriggio", "afternoon")];
            // A field with Min 0 gets a blank first entry, which stores an empty code.
            if (schema.Min == 0) valori.Insert(0, ("", ""));
            SelectionCombo tendina = new() { DropDownWidth = 520, Width = schema.Genere == GenereCampo.Elenco ? 420 : 160 };
            tendina.Items.AddRange(valori.Select(x => (object)x.Etichetta).ToArray());
            int corrente = valori.FindIndex(x => x.Codice == valore.Testo);
            tendina.SelectedIndex = corrente >= 0 ? corrente : 0;
            // A stored code missing from the list falls back to the first entry, and the value is
            // overwritten with that entry's code.
            valore.Testo = valori[tendina.SelectedIndex].Codice;
            // SelectedIndex can be -1, so it is raised to 0 before indexing.
            tendina.SelectedIndexChanged += (_, _) => { valore.Testo = valori[Math.Max(0, tendina.SelectedIndex)].Codice; EseguiModificato(); };
            campo = tendina;
        }
        else
        {
            TextBox testo = new() { Text = valore.Testo, Font = Theme.Regular(10f) };
            testo.Width = schema.Genere switch { GenereCampo.Intero => 120, GenereCampo.Decimale => 110, GenereCampo.Importo => 140, _ => 420 };
            testo.PlaceholderText = schema.Genere switch { GenereCampo.Importo => "1234,56", _ => "" };
            // Il codice Belfiore si scrive in maiuscolo.
            if (schema.Nome?.LocalName is { } nome && nome.Contains("COD_BELFIORE", StringComparison.OrdinalIgnoreCase)) testo.CharacterCasing = CharacterCasing.Upper;
            testo.TextChanged += (_, _) => { valore.Testo = testo.Text; EseguiModificato(); };
            campo = testo;
        }
        Riga(schema.Etichetta, campo, rientro, schema.Min > 0, schema.Aiuto);
    }

    private void Riga(string etichetta, Control campo, int rientro, bool obbligatorio, string? aiuto = null)
    {
        TableLayoutPanel riga = new() { ColumnCount = 2, RowCount = 1, AutoSize = true, BackColor = Color.White, Margin = new Padding(4 + rientro * 18, 1, 0, 1) };
        // Label column is 260 pixels minus 18 per level, never below 140: level 3 gives 206, level
        // 7 gives 140.
        riga.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Math.Max(140, 260 - rientro * 18)));
        riga.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Label etichettaCampo = new()
        {
            Text = etichetta + (obbligatorio ? " *" : ""), AutoSize = true,
            MaximumSize = new Size(Math.Max(130, 250 - rientro * 18), 0), ForeColor = obbligatorio ? Theme.AccentDeep : Theme.Muted,
            Margin = new Padding(0, 7, 6, 0),
        };
        if (aiuto is not null)
        {
            aiuti.SetToolTip(etichettaCampo, aiuto);
            aiuti.SetToolTip(campo, aiuto);
        }
        campo.Margin = new Padding(0, 3, 0, 3);
        // Only full-width (420) fields stretch to the right edge; narrower ones keep their fixed
        // width.
        if (campo.Width >= 420) { campo.Anchor = AnchorStyles.Left | AnchorStyles.Right; campo.MinimumSize = new Size(120, 0); }
        riga.Controls.Add(etichettaCampo, 0, 0);
        riga.Controls.Add(campo, 1, 0);
        body.Controls.Add(riga);
    }

    /// <summary>Una sezione di campi senza valore: titolo in blu, azione alla destra se ne ha una.</summary>
    private void Sezione(string testo, int rientro, Action? azione, string? aiuto = null)
    {
        FlowLayoutPanel riga = new() { AutoSize = true, WrapContents = false, BackColor = Color.White, Margin = new Padding(4 + rientro * 18, 10, 0, 2) };
        Label titolo = new() { Text = testo, AutoSize = true, Font = Theme.Semibold(9.5f), ForeColor = Theme.AccentDeep, Margin = new Padding(0, 4, 10, 0) };
        if (aiuto is not null) aiuti.SetToolTip(titolo, aiuto);
        riga.Controls.Add(titolo);
        if (azione is not null)
        {
            LinkLabel togli = new() { Text = "rimuovi", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            togli.LinkClicked += (_, _) => azione();
            riga.Controls.Add(togli);
        }
        body.Controls.Add(riga);
    }

    private void Aggiungi(string testo, int rientro, Action azione)
    {
        LinkLabel aggiungi = new() { Text = testo, AutoSize = true, Margin = new Padding(4 + rientro * 18, 4, 0, 6) };
        aggiungi.LinkClicked += (_, _) => azione();
        body.Controls.Add(aggiungi);
    }

    // ------------------------------------------------------------------
    // Ricerca del posto del campo per nome, nell'albero del posto-radice
    // ------------------------------------------------------------------

    /// <summary>Il primo posto con il nome di elemento indicato, cercato in profondita fra i rami attivi.</summary>
    private static PostoCampo? TrovaPosto(ValoreCampo genitore, string elemento)
    {
        foreach (PostoCampo posto in genitore.Figli)
        {
            // Inactive optional sections are skipped, so nothing under them is found.
            if (posto.Facoltativo && !posto.Attivo) continue;
            // Tested before descending, so the search is depth first in document order and returns
            // the first match.
            if (posto.Campo.Nome?.LocalName == elemento) return posto;
            foreach (ValoreCampo istanza in posto.Istanze)
            {
                // Inside a choice, only the selected branch's instances are searched.
                IEnumerable<ValoreCampo> rami = posto.Campo.Genere == GenereCampo.Scelta && istanza.Figli.Count > 0
                    ? istanza.Figli[Math.Clamp(istanza.Scelta, 0, istanza.Figli.Count - 1)].Istanze
                    : [istanza];
                foreach (ValoreCampo ramo in rami)
                {
                    PostoCampo? trovato = TrovaPosto(ramo, elemento);
                    if (trovato is not null) return trovato;
                }
            }
        }
        return null;
    }
}
