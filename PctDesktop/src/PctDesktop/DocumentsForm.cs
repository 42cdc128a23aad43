/*
 * Shows one filing's documents in a grid and lets the operator view, hash or export them. The grid
 * is built once in the constructor, and each row's Tag holds the document reference that later
 * hash and download calls rely on. The command buttons run their work through RunBusy, which
 * allows one operation at a time, disables the buttons while it runs and reports errors. The
 * target rows come from the «richiedi» flags, the grid selection or every row, depending on the
 * button pressed and the chosen option. Closing the form cancels the shared token so that a
 * running operation stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PctCore;
using PctCore.Dati;

namespace PctDesktop;

/// <summary>
/// Finestra di consultazione di un deposito: mostra data, depositante e descrizione dell'evento e l'elenco
/// dei documenti, ciascuno con il flag «richiedi». I documenti si possono visualizzare, sottoporre al
/// calcolo dell'hash oppure scaricare in una cartella a scelta dell'operatore.
/// </summary>
public sealed partial class DocumentsForm : Form
{
    private readonly Consultazione consultazione;
    private readonly Fascicolo fascicolo;
    /// <summary>
    /// Called with the form as owner to get a destination folder; a null result means no folder,
    /// and callers then do nothing.
    /// </summary>
    private readonly Func<IWin32Window, string> pickFolder;
    private readonly DataGridView grid = new();
    private readonly RadioButton selectedOption = new() { Text = "Selezionati", AutoSize = true, Checked = true, Margin = new Padding(0, 6, 24, 0) };
    private readonly RadioButton allOption = new() { Text = "Tutti", AutoSize = true, Margin = new Padding(0, 6, 24, 0) };
    private readonly RadioButton hashOption = new() { Text = "Per hash", AutoSize = true, Margin = new Padding(0, 6, 24, 0) };
    private readonly Label statusLabel = new() { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 8, 0, 0) };
    private readonly CheckBox selectAllBox = new() { Text = "Tutti", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
    private readonly Label selectionLabel = new() { AutoSize = true, Font = Theme.Regular(9.5f), Margin = new Padding(0, 7, 16, 0) };
    /// <summary>
    /// Only buttons made by CreateButton are listed here, so the Esci button stays enabled while an
    /// operation runs.
    /// </summary>
    private readonly List<GlyphButton> buttons = new();
    /// <summary>
    /// Cancelled in OnFormClosing; every operation passed to RunBusy receives this token.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Stops UpdateSelectionStatus from triggering OnSelectAllChanged; otherwise unticking one row
    /// would clear the box and then untick every row.
    /// </summary>
    private bool updatingSelectAll;
    /// <summary>
    /// Set by RunBusy; while true, further operations return at once without running.
    /// </summary>
    private bool busy;

    public DocumentsForm(Consultazione cons, Fascicolo f, Evento ev, DepositoMinistero dep, Func<IWin32Window, string> cartella)
    {
        consultazione = cons; fascicolo = f; pickFolder = cartella;
        Text = $"Consultazione del deposito — {ev.Data} — {f.CorteBreve} n. {f.Rg}";
        Theme.Apply(this);
        try { Icon = AppIcons.Main(); } catch { /* icona non reperibile */ }
        Size = new Size(1000, 640);
        MinimumSize = new Size(760, 420);
        StartPosition = FormStartPosition.CenterParent;
        Padding = new Padding(14);

        var meta = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.PageBackground };
        meta.Controls.Add(new Label
        {
            Text = "Depositato il " + dep.DataDeposito + (dep.Depositante.Length > 0 ? " — " + dep.Depositante : ""),
            AutoSize = true, Font = Theme.Regular(11f), Margin = new Padding(0, 0, 0, 4)
        });
        meta.Controls.Add(new Label { Text = ev.Descrizione, AutoSize = true, MaximumSize = new Size(940, 0), ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 8) });

        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = true;
        GridStyler.StyleGrid(grid);
        GridBorderPainter.ApplyBorders(grid);
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Richiedi", HeaderText = "", SortMode = DataGridViewColumnSortMode.NotSortable, ReadOnly = false });
        foreach (var (nome, titolo) in new[] { ("Nome", "Documento"), ("Tipo", "Tipo"), ("Dimensione", "Dimensione"), ("Hash", "Codice hash"), ("Scaricato", "Scaricato") })
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nome, HeaderText = titolo, SortMode = DataGridViewColumnSortMode.NotSortable, ReadOnly = true });
        }
        grid.Columns["Dimensione"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        GridStyler.AutoSizeColumns(grid, new[] { 4f, 44f, 12f, 10f, 20f, 10f });
        // The first entry of dep.File is labelled the main file and every later one an attachment.
        bool primo = true;
        foreach (ProfiloDocumento documento in dep.File)
        {
            // The reference stored in the row Tag falls back to IdCat when IdDocumento is empty,
            // and it also stands in for the name when NomeFile is blank.
            string riferimento = string.IsNullOrEmpty(documento.IdDocumento) ? documento.IdCat : documento.IdDocumento; // l'Id del documento, quando c'è
            DataGridViewRow r = grid.Rows[grid.Rows.Add(false, documento.NomeFile.Length > 0 ? documento.NomeFile : riferimento, primo ? "file principale" : "allegato", FormatSize(documento.Dimensione), "—", "—")];
            r.Tag = riferimento;
            if (primo) r.DefaultCellStyle.Font = Theme.Regular(9.5f); // il file principale del deposito
            primo = false;
        }
        grid.CurrentCellDirtyStateChanged += OnCurrentCellDirtyStateChanged;
        grid.CellValueChanged += OnCellValueChanged;
        grid.ColumnHeaderMouseClick += OnColumnHeaderMouseClick;
        grid.CellDoubleClick += OnCellDoubleClick;

        var riquadro = new DockedPanel { Dock = DockStyle.Fill };
        riquadro.Controls.Add(grid);

        var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.PageBackground, Padding = new Padding(0, 8, 0, 0) };
        var barraInferiore = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.PageBackground };
        selectAllBox.CheckedChanged += OnSelectAllChanged;
        barraInferiore.Controls.AddRange(new Control[]
        {
            selectAllBox, selectionLabel,
            new Label { Text = "Scarica:", AutoSize = true, Font = Theme.Regular(9.5f), Margin = new Padding(0, 7, 16, 0) },
            selectedOption, allOption, hashOption
        });
        UpdateSelectionStatus();
        var barraApplicazioni = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.PageBackground, Margin = new Padding(0, 6, 0, 0) };
        barraApplicazioni.Controls.AddRange(new Control[]
        {
            CreateButton("Documentazione", PttStile.Glifo.Cerca, OpenSelectedDocument, vuoto: true),
            CreateButton("Salva nel cursore", PttStile.Glifo.Salva, SaveSelected),
            CreateButton("Scarica", PttStile.Glifo.Scarica, DownloadAll),
            CreateButton("Apri cartella", PttStile.Glifo.Cartella, OpenFolder),
        });
        var chiudi = new GlyphButton("Esci", PttStile.Glifo.Esci) { DialogResult = DialogResult.Cancel };
        barraApplicazioni.Controls.Add(chiudi);
        CancelButton = chiudi;
        barra.Controls.AddRange(new Control[] { barraInferiore, barraApplicazioni, statusLabel });

        // Docking is laid out from the last added control to the first, so meta and barra take
        // their edges and the grid panel, added first, fills what remains.
        Controls.Add(riquadro);
        Controls.Add(barra);
        Controls.Add(meta);
        // The folder callback is called once with no owner, only to fill the status line; a
        // non-null result is shown as the current destination.
        statusLabel.Text = pickFolder(null!) is { } pre ? "Cartella di destinazione: " + pre : "Cartella non impostata (si chiederà di scegliere come destinazione, oppure di salvarne una nelle impostazioni).";
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// Crea un pulsante della barra che esegue l'azione al clic e lo registra fra quelli da disabilitare
    /// durante le operazioni.
    /// </summary>
    private GlyphButton CreateButton(string testo, PttStile.Glifo glifo, Func<Task> azione, bool vuoto = false)
    {
        var pulsante = new GlyphButton(testo, glifo) { Hollow = vuoto, Margin = new Padding(0, 0, 8, 0) };
        // The click handler awaits the action; errors in actions that go through RunBusy are
        // caught there.
        pulsante.Click += async (_, _) => await azione();
        buttons.Add(pulsante);
        return pulsante;
    }

    /// <summary>
    /// Sizes of zero or less show a dash, under 1048576 bytes they are whole kilobytes, and above
    /// that megabytes with one decimal: 2048 gives 2 KB and 5242880 gives 5.0 MB, with the
    /// separator set by the current culture.
    /// </summary>
    private static string FormatSize(long dimensione) => dimensione <= 0 ? "—" : dimensione < 1048576 ? $"{dimensione / 1024.0:N0} KB" : $"{dimensione / 1024.0 / 1024.0:N1} MB";

    /// <summary>Righe richieste: il flag dell'operatore, oppure, in assenza di spunta, le righe selezionate.</summary>
    private List<DataGridViewRow> CandidateRows()
    {
        var spuntate = CheckedRows();
        // Ticked rows take precedence; without any, the selected rows are sorted by grid position
        // so work follows the list order rather than the order of selection.
        return spuntate.Count > 0 ? spuntate : grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(c => c.Index).ToList();
    }

    /// <summary>Righe richieste tramite il flag «richiedi».</summary>
    private List<DataGridViewRow> CheckedRows() => grid.Rows.Cast<DataGridViewRow>().Where(c => c.Cells["Richiedi"].Value is true).ToList();

    private List<DataGridViewRow> AllRows() => grid.Rows.Cast<DataGridViewRow>().ToList();

    /// <summary>
    /// Cells whose value is not a string show as a dash.
    /// </summary>
    private string RowName(DataGridViewRow r) => r.Cells["Nome"].Value as string ?? "—";

    /// <summary>Spunta o deseleziona il flag «richiedi» di tutti i documenti.</summary>
    private void SetAllChecked(bool spunta)
    {
        // Ends any pending edit first, so a half-edited checkbox cell does not overwrite the new
        // value.
        grid.EndEdit();
        foreach (DataGridViewRow c in grid.Rows) c.Cells["Richiedi"].Value = spunta;
        UpdateSelectionStatus();
    }

    private void UpdateSelectionStatus()
    {
        int spuntate = CheckedRows().Count;
        // With no ticks the label gives the total, such as "5 file"; with 2 of 5 ticked it reads
        // "2 di 5 selezionati".
        selectionLabel.Text = spuntate == 0 ? $"{grid.Rows.Count} file" : $"{spuntate} di {grid.Rows.Count} selezionati";
        updatingSelectAll = true;
        // The select-all box is ticked only when every row is ticked and there is at least one, so
        // an empty grid leaves it unticked.
        selectAllBox.Checked = spuntate == grid.Rows.Count && spuntate > 0;
        updatingSelectAll = false;
    }

    /// <summary>Esegue un'operazione protetta: comandi disabilitati e consultazione chiusa su chiavetta scollegata.</summary>
    private async Task RunBusy(Func<CancellationToken, Task> operazione)
    {
        // A second click while an operation runs is ignored, not queued.
        if (busy) return;
        busy = true;
        foreach (GlyphButton pulsante in buttons) pulsante.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            await operazione(closing.Token);
        }
        catch (ChiavettaScollegata errore)
        {
            // A disconnected key ends the consultation: the warning is shown and the form closes,
            // which also cancels the token.
            if (!IsDisposed) { MessageBox.Show(this, errore.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); Close(); }
        }
        catch (OperationCanceledException) { /* chiusura: nessun avviso */ }
        catch (Exception errore)
        {
            if (!IsDisposed) MessageBox.Show(this, errore.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The form may already be disposed when a long operation ends, so controls are touched
            // only if it still exists, while the busy flag is always reset.
            if (!IsDisposed)
            {
                foreach (GlyphButton pulsante in buttons) pulsante.Enabled = true;
                Cursor = Cursors.Default;
            }
            busy = false;
        }
    }

    private Task ComputeHashes(List<DataGridViewRow> righe)
    {
        // Rows are hashed one at a time in order, and the status line names each document as it
        // goes.
        return RunBusy(async token =>
        {
            foreach (DataGridViewRow riga in righe)
            {
                statusLabel.Text = "Calcolo dell'hash di " + riga.Cells["Nome"].Value + " …";
                try
                {
                    riga.Cells["Hash"].Value = await consultazione.CodiceHashAsync(fascicolo, (string)riga.Tag!, token);
                }
                catch (ErrorePct erroreCalcoloHash)
                {
                    // An ErrorePct is written into that row's hash cell and the loop moves on; any
                    // other exception ends the whole pass through RunBusy.
                    riga.Cells["Hash"].Value = "errore: " + erroreCalcoloHash.Message;
                }
            }
            statusLabel.Text = "Calcolo dell'hash completato.";
        });
    }

    /// <summary>
    /// Writes the downloaded marker into the row, with the full path as tooltip and the success
    /// colour.
    /// </summary>
    private static void MarkDownloaded(DataGridViewRow riga, string percorso)
    {
        riga.Cells["Scaricato"].Value = "scaricato";
        riga.Cells["Scaricato"].ToolTipText = percorso;
        riga.Cells["Scaricato"].Style.ForeColor = Theme.Success;
    }

    /// <summary>Apre nel visualizzatore il documento della riga corrente, oppure ne calcola l'hash.</summary>
    private async Task OpenSelectedDocument()
    {
        // The row is the first selected one, otherwise the current row, otherwise the first ticked
        // row.
        DataGridViewRow? r = grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault() ?? grid.CurrentRow ?? CheckedRows().FirstOrDefault();
        if (r is null) return;
        string? salvato = null;
        if (hashOption.Checked)
        {
            await ComputeHashes(new List<DataGridViewRow> { r });
        }
        else
        {
            // No folder is passed here; if RunBusy skips the call because another operation runs,
            // salvato stays null and nothing opens.
            await RunBusy(async token => salvato = await ResolveRowPathAsync(r, null!, token));
        }
        // After hashing, salvato is still null, so the hash path ends here without opening the
        // viewer.
        if (salvato is null || IsDisposed) return;
        statusLabel.Text = "Cursore aperto: " + Path.GetFileName(salvato);
        string rifer = (string)r.Tag!; // l'Id del file oggetto del download
        string intest = r.Cells["Nome"].Value + " — fascicolo " + fascicolo.CorteBreve + " n. " + fascicolo.Rg;
        using var viewer = new DocumentViewerDialog(intest, salvato, false, pickFolder, percorso =>
        {
            // Runs when the viewer saves the file: the save is recorded in the archive under
            // IdRepFascicolo, or IdFascicolo when that is null, and the row is marked "salvato".
            consultazione.Archivio.RegistraScaricato(fascicolo.IdRepFascicolo ?? fascicolo.IdFascicolo, rifer, percorso);
            r.Cells["Scaricato"].Value = "salvato";
        });
        viewer.ShowDialog(this);
    }

    private Task ExportRows(List<DataGridViewRow> righe)
    {
        // Nothing to export leaves a hint in the status line and finishes at once.
        if (righe.Count == 0) { statusLabel.Text = "Seleziona il documento sulla riga o indica ciò da scaricare."; return Task.CompletedTask; }
        // With the hash option chosen, the same rows are hashed instead of downloaded, and no
        // folder is asked for.
        if (hashOption.Checked) return ComputeHashes(righe);
        // The folder is chosen before the busy state starts; cancelling the choice ends the export
        // with no message.
        string? cartella = pickFolder(this);
        if (cartella is null) return Task.CompletedTask;
        return RunBusy(async token =>
        {
            statusLabel.Text = "Download verso " + cartella + " …";
            var salvati = new List<string>();
            foreach (DataGridViewRow riga in righe)
            {
                // A null path counts the row as not available; it is not an error and does not
                // stop the loop.
                string? percorso = await ResolveRowPathAsync(riga, cartella, token);
                if (percorso is not null)
                {
                    salvati.Add(percorso);
                    riga.Cells["Scaricato"].ToolTipText = percorso;
                }
            }
            // For example, 5 rows with 3 saved leave 2 missing, and the extra note is added to the
            // status line.
            int mancanti = righe.Count - salvati.Count;
            statusLabel.Text = $"{salvati.Count} di {righe.Count} scaricati in {cartella}" + (allOption.Checked ? ". I file cifrati seguono il principale." : ".") + (mancanti > 0 ? $" Non disponibili: {mancanti} (Aruba non è ancora tenuta a restituirne di arrivati con altra infosegnalazione, se non al centro)." : "");
            // Opens the folder of the last saved file, with the file selected.
            if (salvati.Count > 0) ShellOpen.Open(salvati[^1], select: true);
        });
    }

    /// <summary>
    /// Commits the checkbox column at once, so CellValueChanged and the counters update on the
    /// click instead of when the cell loses focus.
    /// </summary>
    private void OnCurrentCellDirtyStateChanged(object? sender, EventArgs e) { if (grid.IsCurrentCellDirty && grid.CurrentCell?.ColumnIndex == 0) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); }

    private void OnCellValueChanged(object? sender, DataGridViewCellEventArgs e) { if (e.ColumnIndex == 0) UpdateSelectionStatus(); }

    /// <summary>
    /// Clicking the checkbox header ticks all rows if any is unticked, and unticks all when every
    /// row is already ticked.
    /// </summary>
    private void OnColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e) { if (e.ColumnIndex == 0) SetAllChecked(CheckedRows().Count < grid.Rows.Count); }

    private async void OnCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header double clicks have RowIndex -1 and are ignored, as are double clicks on the flag
        // column.
        if (e.RowIndex < 0 || e.ColumnIndex == 0) return; // cliccare sul flag non conferma
        await OpenSelectedDocument();
    }

    private void OnSelectAllChanged(object? sender, EventArgs e) { if (!updatingSelectAll) SetAllChecked(selectAllBox.Checked); }

    private async Task SaveSelected()
    {
        await ExportRows(CandidateRows());
    }

    private async Task DownloadAll()
    {
        // With "Selezionati" this uses the same rows as SaveSelected; with "Tutti" or "Per hash"
        // every row is used, so the hash option hashes the whole list.
        await ExportRows(selectedOption.Checked ? CandidateRows() : AllRows());
    }

    private Task OpenFolder()
    {
        string? cartella = pickFolder(this);
        if (cartella is not null)
        {
            // The folder is created if it does not exist yet, so the shell always has a folder to
            // open; this does not go through RunBusy.
            Directory.CreateDirectory(cartella);
            ShellOpen.Open(cartella);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the shared token so a running operation sees the cancellation and ends without
    /// showing a message.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e) => closing.Cancel();
}
