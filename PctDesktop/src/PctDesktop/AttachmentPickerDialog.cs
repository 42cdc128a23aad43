using PctCore.Dati;
using PttStile;

namespace PctDesktop;

/// <summary>
/// Scelta dei documenti del fascicolo da notificare: i file dei depositi, evento per evento, ciascuno con la
/// spunta «notifica» e quella «duplicato» (scarica l'originale, che si notifica come duplicato informatico).
/// L'elenco dei file si aggiorna dal fascicolo telematico con <c>leggiElenco</c>.
/// </summary>
public sealed class AttachmentPickerDialog : Form
{
    /// <summary>Un documento scelto: il file del deposito, l'evento a cui appartiene e se scaricarlo come duplicato.</summary>
    public sealed record Scelta(DocumentoPct File, Evento Evento, bool Duplicato);

    private readonly Func<Task<Fascicolo?>>? leggiElenco;
    private readonly DataGridView grid = new();
    private readonly Label stato = new() { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 8, 0, 0) };
    private readonly GlyphButton aggiorna = new("Aggiorna l'elenco dei file", Glifo.Aggiorna) { Margin = new Padding(0, 0, 8, 0) };

    /// <summary>I documenti spuntati, nell'ordine dell'elenco; vuoto finché il dialogo non è confermato.</summary>
    public List<Scelta> Scelti { get; } = new();

    public AttachmentPickerDialog(Fascicolo f, Func<Task<Fascicolo?>>? leggiElenco)
    {
        this.leggiElenco = leggiElenco;
        Text = "Documenti dal fascicolo — " + f.CorteBreve + " " + f.Rg;
        Theme.Apply(this);
        try { Icon = AppIcons.a(); } catch { /* icona opzionale */ }
        Size = new Size(900, 560);
        MinimumSize = new Size(640, 360);
        StartPosition = FormStartPosition.CenterParent;
        Padding = new Padding(14);

        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        GridStyler.StyleGrid(grid);
        GridBorderPainter.ApplyBorders(grid);
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Notifica", HeaderText = "Notifica" });
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Duplicato", HeaderText = "Duplicato" });
        foreach (var (nome, titolo) in new[] { ("Data", "Data"), ("Evento", "Evento"), ("File", "File") })
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nome, HeaderText = titolo, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
        GridStyler.AutoSizeColumns(grid, 10f, 10f, 12f, 38f, 30f);
        // La spunta conta subito, senza aspettare che la cella perda il fuoco.
        grid.CurrentCellDirtyStateChanged += (_, _) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };

        var riquadro = new DockedPanel("File dei depositi", Glifo.Documenti);
        riquadro.Controls.Add(grid);

        var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Theme.PageBackground, Padding = new Padding(0, 8, 0, 0) };
        aggiorna.Click += async (_, _) => await AggiornaElenco();
        aggiorna.Visible = leggiElenco is not null;
        var conferma = new GlyphButton("Aggiungi alla notifica", Glifo.Verifica) { Primary = true, Margin = new Padding(0, 0, 8, 0) };
        conferma.Click += (_, _) => Conferma();
        var esci = new GlyphButton("Annulla", Glifo.Esci) { DialogResult = DialogResult.Cancel };
        CancelButton = esci;
        barra.Controls.AddRange([aggiorna, conferma, esci, stato]);

        Controls.Add(riquadro);
        Controls.Add(barra);
        Mostra(f);
        // Se il fascicolo ha depositi ma l'elenco dei loro file non è mai stato letto, lo si legge all'apertura.
        Shown += async (_, _) =>
        {
            if (f.Documenti.Count == 0 && grid.Rows.Count > 0 && leggiElenco is not null)
                await AggiornaElenco();
        };
    }

    /// <summary>Una riga per file di ogni deposito; un deposito di cui non si conoscono i file è una riga sola col nome dell'evento.</summary>
    private void Mostra(Fascicolo f)
    {
        grid.Rows.Clear();
        foreach (Evento ev in f.Eventi.Where(e => !string.IsNullOrEmpty(e.IdDocumento)))
            foreach (DocumentoPct d in f.FileDeposito(ev.IdDocumento!))
            {
                var riga = grid.Rows[grid.Rows.Add(false, false, ev.Data, ev.Descrizione, d.NomeFile.Length > 0 ? d.NomeFile : "—")];
                riga.Tag = new Scelta(d, ev, false);
            }
        stato.Text = grid.Rows.Count == 0 ? "Il fascicolo non ha depositi con documenti." : grid.Rows.Count + " file nei depositi del fascicolo.";
    }

    private async Task AggiornaElenco()
    {
        aggiorna.Enabled = false;
        Cursor = Cursors.WaitCursor;
        stato.Text = "Lettura dell'elenco dei file dal fascicolo telematico…";
        try
        {
            if (await leggiElenco!() is { } aggiornato)
                Mostra(aggiornato);
            else
                stato.Text = "Elenco dei file non disponibile: nessun collegamento al fascicolo telematico.";
        }
        catch (Exception e)
        {
            stato.Text = "Elenco dei file non letto: " + e.Message;
        }
        finally
        {
            Cursor = Cursors.Default;
            aggiorna.Enabled = true;
        }
    }

    private void Conferma()
    {
        grid.EndEdit();
        Scelti.Clear();
        foreach (DataGridViewRow riga in grid.Rows)
            if (riga.Tag is Scelta s && riga.Cells["Notifica"].Value is true)
                Scelti.Add(s with { Duplicato = riga.Cells["Duplicato"].Value is true });
        if (Scelti.Count == 0)
        {
            stato.Text = "Spuntare almeno un documento.";
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
