/*
 * Shows every party in a RubricaParti in an editable grid, filtered by the text typed above it.
 * Aggiorna rebuilds all rows on each filter change and stores each ParteRubrica in its row's Tag.
 * CellBeginEdit records the cell's old value. CellEndEdit compares against it and, only on a
 * change, RiportaRiga writes the whole row back into that object. Deleting removes the object from
 * rubrica.Parti. Both paths set Modificata, which the owner can read after the form closes.
 */
using Localization;
using PctCore.Dati;
using PttStile;

namespace PctDesktop;

/// <summary>Archivio locale delle parti.</summary>
public sealed class ContactsForm : Form
{
    private readonly RubricaParti rubrica;
    public bool Modificata { get; private set; }
    private object? valoreIniziale; // il valore della cella quando ne comincia la modifica

    private readonly DataGridView griglia = new();
    private readonly TextBox filtro = new() { Width = 300, PlaceholderText = Texts.CS() };
    private readonly Label conto = new() { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(12, 7, 0, 0) };

    public ContactsForm(RubricaParti r)
    {
        rubrica = r;
        Text = Texts.Cs();
        Theme.Apply(this);
        try { Icon = AppIcons.a(); } catch { }
        // The size is capped at 1400×800 but never exceeds the working area of the screen under
        // the cursor.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size = new Size(Math.Min(1400, area.Width), Math.Min(800, area.Height));
        MinimumSize = new Size(900, 500);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PageBackground;

        var status = new CheckBadge { Text = Texts.CT() };

        GridStyler.StyleGrid(griglia);
        griglia.Dock = DockStyle.Fill;
        griglia.AllowUserToAddRows = false;
        griglia.RowHeadersVisible = false;
        griglia.EditMode = DataGridViewEditMode.EditOnEnter;

        // Each column's Name is the key Testo reads. Texts.Ct() and Texts.CU() are read-only, and
        // RiportaRiga never writes them back.
        foreach (var (nome, intestazione, peso) in Colonne)
        {
            griglia.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = nome, HeaderText = intestazione,
                ReadOnly = nome == Texts.Ct() || nome == Texts.CU()
            });
        }
        // Weights are passed in Colonne order and so line up with the columns just added.
        GridStyler.AutoSizeColumns(griglia, Colonne.Select(c => c.peso).ToArray());
        griglia.CellBeginEdit += (_, e) => valoreIniziale = griglia[e.ColumnIndex, e.RowIndex].Value;
        griglia.CellEndEdit += CellaModificata;

        var azionebar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Theme.PageBackground, Padding = new Padding(0, 8, 0, 0) };
        var elimina = new GlyphButton(Texts.Cu(), Glifo.Nessuno) { Margin = new Padding(0, 0, 8, 0) };
        elimina.Click += EliminaParte_Click;
        // Escape triggers this button too, so closing always yields DialogResult.OK.
        var esci = new GlyphButton(Texts.G(), Glifo.Esci) { DialogResult = DialogResult.OK };
        CancelButton = esci;
        azionebar.Controls.AddRange([elimina, esci,
            new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(12, 9, 0, 0), Text = Texts.CV() }]);

        var filtropannello = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.PageBackground, Padding = new Padding(0, 0, 0, 8) };
        filtropannello.Controls.AddRange([filtro, conto]);

        var griglia_sezione = new DockedPanel(Texts.Cv(), Glifo.Chiave) { Dock = DockStyle.Fill };
        griglia_sezione.Controls.Add(griglia);
        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 12), BackColor = Theme.PageBackground };
        corpo.Controls.Add(griglia_sezione);
        corpo.Controls.Add(filtropannello);
        corpo.Controls.Add(azionebar);
        Controls.Add(corpo);
        Controls.Add(status);

        filtro.TextChanged += Filtro_TextChanged;
        // The handler is attached before this first fill, so the grid is filled once on opening.
        Aggiorna();
    }

    /// <summary>Colonne: {nome del dato, intestazione, larghezza indicativa %}.</summary>
    private static readonly (string nome, string intestazione, float peso)[] Colonne =
    [
        (Texts.Cx(), Texts.cC(), 18f), (Texts.C(), Texts.C(), 9f),
        (Texts.CY(), Texts.CB(), 11f), (Texts.Cy(), Texts.cc(), 9f),
        (Texts.CZ(), Texts.CZ(), 5f),
        (Texts.Cz(), Texts.cD(), 14f), (Texts.cA(), Texts.cA(), 8f),
        (Texts.ca(), Texts.cd(), 10f), (Texts.cB(), Texts.cB(), 9f),
        (Texts.cb(), Texts.cE(), 11f),
        (Texts.Ct(), Texts.Ct(), 8f), (Texts.CU(), Texts.ce(), 8f),
        (Texts.Bb(), Texts.Bb(), 8f)
    ];

    private void Aggiorna()
    {
        griglia.Rows.Clear();
        // An empty query shows every party. Otherwise the query is a case-insensitive substring of
        // five fields joined by Texts.CaseSeparator().
        string q = filtro.Text.Trim();
        foreach (var p in rubrica.Tutti().Where(x => q.Length == 0 ||
            $"{x.Denominazione}{Texts.CaseSeparator()}{x.Nome}{Texts.CaseSeparator()}{x.CodiceFiscale}{Texts.CaseSeparator()}{x.PartitaIva}{Texts.CaseSeparator()}{x.Pec}".Contains(q, StringComparison.OrdinalIgnoreCase)))
        {
            // The values follow the order of Colonne. An empty Ruoli list shows Texts.CW();
            // otherwise the roles are joined with Texts.P().
            int riga = griglia.Rows.Add(
                p.Denominazione, p.Nome, p.CodiceFiscale, p.PartitaIva,
                p.Natura, p.Pec, p.Elenco, p.Rappresentante, p.Presso, p.Indirizzo,
                p.Ruoli.Count == 0 ? Texts.CW() : string.Join(Texts.P(), p.Ruoli),
                p.Ultimo, p.Note);
            // The Tag links the row to the live object that RiportaRiga and EliminaParte_Click
            // change.
            griglia.Rows[riga].Tag = p;
        }
        // Mono starts editing the first cell as its row is added, before the row has its values:
        // the editor would show (and, on leaving, write back) an empty name.
        if (griglia.IsCurrentCellInEditMode) { griglia.RefreshEdit(); valoreIniziale = griglia.CurrentCell.Value; }
        // Shows the visible rows against the total in rubrica.Parti.
        conto.Text = $"{griglia.Rows.Count}{Texts.Cw()}{rubrica.Parti.Count}{Texts.CX()}";
    }

    /// <summary>Solo una cella il cui valore è cambiato riporta la riga nella rubrica.</summary>
    private void CellaModificata(object? sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && !Equals(griglia[e.ColumnIndex, e.RowIndex].Value, valoreIniziale)) RiportaRiga(e.RowIndex); }

    /// <summary>Riscrive i dati della riga nella rubrica (campi maiuscoli dove tipici).</summary>
    private void RiportaRiga(int riga)
    {
        if (riga < 0 || griglia.Rows[riga].Tag is not ParteRubrica p) return;
        // Denominazione, Nome, CodiceFiscale and a non-empty Natura are upper-cased; the other
        // fields are stored trimmed as typed.
        p.Denominazione = Testo(Texts.Cx(), riga).ToUpperInvariant();
        p.Nome = Testo(Texts.C(), riga).ToUpperInvariant();
        p.CodiceFiscale = Testo(Texts.CY(), riga).ToUpperInvariant();
        p.PartitaIva = Testo(Texts.Cy(), riga);
        var natura = Testo(Texts.CZ(), riga);
        // An emptied Natura cell keeps the previous value instead of clearing it.
        p.Natura = natura.Length > 0 ? natura.ToUpperInvariant() : p.Natura;
        p.Pec = Testo(Texts.Cz(), riga);
        p.Elenco = Testo(Texts.cA(), riga);
        p.Rappresentante = Testo(Texts.ca(), riga);
        p.Presso = Testo(Texts.cB(), riga);
        p.Indirizzo = Testo(Texts.cb(), riga);
        p.Note = Testo(Texts.Bb(), riga);
        // Reached only from an edit that changed a cell (CellaModificata).
        Modificata = true;
    }

    private void EliminaParte_Click(object? sender, EventArgs e)
    {
        // Nothing happens without a current row or when its Tag holds no ParteRubrica.
        if (griglia.CurrentRow?.Tag is not ParteRubrica p) return;
        if (MessageBox.Show(this, Texts.cF() + p.NomeCompleto + Texts.cf(), Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        rubrica.Parti.Remove(p);
        Modificata = true;
        // The grid is rebuilt so no row still points to the removed object.
        Aggiorna();
    }

    /// <summary>
    /// Every keystroke rebuilds the whole grid.
    /// </summary>
    private void Filtro_TextChanged(object? sender, EventArgs e) => Aggiorna();

    /// <summary>
    /// Returns the trimmed cell text, falling back to Texts.EmptyValue() when Convert.ToString
    /// gives null.
    /// </summary>
    private string Testo(string colonna, int riga)
        => (Convert.ToString(griglia.Rows[riga].Cells[colonna].Value) ?? Texts.EmptyValue()).Trim();
}
