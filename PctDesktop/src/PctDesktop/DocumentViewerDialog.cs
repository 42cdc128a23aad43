/*
 * Shows a read-only text preview of a downloaded file in a dialog, with buttons to open it in the
 * system program and to copy it into a chosen folder. The constructor builds the layout and loads
 * the preview at once through Anteprima. The save button asks pickFolder for a folder, copies the
 * file under the name from Consultazione.FileLibero, reports the copy's path to onSaved, then
 * disables itself so the file is copied only once.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PctCore;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace PctDesktop;

/// <summary>
/// Visione di un documento scaricato: il testo del PDF (o del file), con l'apertura nel programma di sistema
/// e il salvataggio di una copia nella cartella scelta.
/// </summary>
public sealed class DocumentViewerDialog : Form
{
    private readonly string path;
    /// <summary>
    /// Returns the chosen folder, or null when the user picks none.
    /// </summary>
    private readonly Func<IWin32Window, string> pickFolder;
    private readonly Action<string> onSaved;
    private readonly Label statusLabel = new() { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(12, 8, 0, 0) };
    private readonly GlyphButton saveButton = new("Salva nella cartella", PttStile.Glifo.Salva) { Margin = new Padding(0, 0, 8, 0) };

    public DocumentViewerDialog(string title, string path, bool alreadySaved, Func<IWin32Window, string> pickFolder, Action<string> onSaved)
    {
        this.path = path; this.pickFolder = pickFolder; this.onSaved = onSaved;
        Text = title;
        Theme.Apply(this);
        Size = new Size(900, 680);
        MinimumSize = new Size(600, 400);
        StartPosition = FormStartPosition.CenterParent;
        Padding = new Padding(14);

        var intestazione = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.PageBackground };
        intestazione.Controls.Add(new Label { Text = title, AutoSize = true, Font = Theme.Regular(11f), Margin = new Padding(0, 0, 0, 4) });
        intestazione.Controls.Add(new Label { Text = path, AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 8) });

        var testo = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None, BackColor = Color.White, Font = Theme.Regular(9.5f), Text = Anteprima(path)
        };
        var riquadro = new DockedPanel { Dock = DockStyle.Fill };
        riquadro.Controls.Add(testo);

        var apri = new GlyphButton("Apri", PttStile.Glifo.Documento) { Margin = new Padding(0, 0, 8, 0) };
        apri.Click += (_, _) => ShellOpen.Open(path);
        // A file that is already saved starts with the save button disabled.
        saveButton.Enabled = !alreadySaved;
        saveButton.Click += OnSaveClick;
        var chiudi = new GlyphButton("Chiudi", PttStile.Glifo.Esci) { DialogResult = DialogResult.Cancel };
        // Makes Esc close the dialog through the Chiudi button.
        CancelButton = chiudi;
        var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Theme.PageBackground, Padding = new Padding(0, 8, 0, 0) };
        barra.Controls.AddRange(new Control[] { apri, saveButton, chiudi, statusLabel });

        // WinForms docks controls in reverse order of the collection, so the header and button bar
        // take their space first and the fill panel gets the rest.
        Controls.Add(riquadro);
        Controls.Add(barra);
        Controls.Add(intestazione);
    }

    /// <summary>Il testo delle pagine di un PDF; per gli altri file, o se il PDF non si legge, il testo del file.</summary>
    private static string Anteprima(string file)
    {
        try
        {
            using PdfDocument pdf = PdfDocument.Open(file);
            // Pages are separated by a blank line; line ends are reduced to LF and then expanded
            // to CRLF, so existing CRLF pairs are not doubled and the multiline TextBox breaks
            // every line.
            return string.Join("\r\n\r\n", pdf.GetPages().Select(pagina => ContentOrderTextExtractor.GetText(pagina).Replace("\r\n", "\n").Replace("\n", "\r\n")));
        }
        catch (Exception)
        {
            // Any failure opening or reading the PDF falls back to the raw file text, and an error
            // reading the file itself is not caught.
            return File.ReadAllText(file);
        }
    }

    /// <summary>Copia il file nella cartella scelta, con un nome libero, e lo comunica al chiamante.</summary>
    private void OnSaveClick(object? sender, EventArgs e)
    {
        string? cartella = pickFolder(this);
        if (cartella is null) return;
        Directory.CreateDirectory(cartella);
        string copia = Consultazione.FileLibero(Path.Combine(cartella, Path.GetFileName(path)));
        // File.Copy does not overwrite, so an existing file with the chosen name makes the copy
        // throw.
        File.Copy(path, copia);
        onSaved(copia);
        saveButton.Enabled = false;
        statusLabel.Text = "Salvato in " + copia;
    }
}
