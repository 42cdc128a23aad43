/*
 * Two static helpers drive modal WinForms pickers. CalendarPicker shows a list of calendars and
 * returns the chosen name, `Texts.EmptyValue()` for an entry flagged `EMio`, or null on cancel or
 * an empty list. FolderResolver maps a fascicolo to a local folder. It reuses the link stored in
 * the archivio when that folder still exists. Otherwise it makes sure `settings.CartellaPratiche`
 * holds a practices root, asking once and calling `onSaved`. It then ranks that root's subfolders
 * with CaseNameMatcher, lets the user pick one or browse for one, and writes the new link back to
 * the archivio.
 */
using System.Drawing;
using System.Windows.Forms;
using App.CalendarSync;
using Localization;
using PttStile;

namespace PctDesktop;

/// <summary>
/// Scelta dell'elemento del calendario dell'udienza. Restituisce null se la
/// scelta e' annullata.
/// </summary>
public static class CalendarPicker
{
    public static string? ChooseCalendar(IWin32Window owner, List<(string Nome, bool EMio)> calendari, string? search)
    {
        // An empty list only shows a message and returns null, so no form is built.
        if (calendari.Count == 0)
        {
            MessageBox.Show(owner, Texts.EmptyListMessage(), Texts.EmptyListTitle());
            return null;
        }
        using var form = new Form
        {
            Text = Texts.PickerTitle(),
            Size = new Size(620, 420),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, Padding = new Padding(10)
        };
        Theme.Apply(form);
        form.Controls.Add(new Label
        {
            Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(580, 0),
            Padding = new Padding(2, 0, 2, 8),
            Text = Texts.PickerPrompt()
        });
        var list = new ListBox();
        list.Dock = DockStyle.Fill;
        list.IntegralHeight = false; list.Font = Theme.Regular(10.5f); list.BorderStyle = BorderStyle.FixedSingle;
        // Rows are added in the same order as `calendari`, so `SelectedIndex` indexes straight
        // back into it later. The marker is added to the display text only.
        foreach (var c in calendari)
            list.Items.Add(c.EMio ? c.Nome + Texts.DefaultMarker() : c.Nome);
        // A blank search preselects the first `EMio` entry. Otherwise the trimmed search must
        // equal a `Nome` exactly; for example, " Studio " finds "Studio". FindIndex gives -1 when
        // nothing matches, and `Math.Max` turns that into the first row.
        var index = string.IsNullOrWhiteSpace(search)
            ? calendari.FindIndex(c => c.EMio)
            : calendari.FindIndex(c => c.Nome == search!.Trim());
        list.SelectedIndex = Math.Max(0, index);
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft
        };
        var cancel = new GlyphButton(Texts.CancelLabel(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
        var confirm = new GlyphButton(Texts.ConfirmLabel(), Glifo.Calendario)
        {
            DialogResult = DialogResult.OK, Primary = true
        };
        buttons.Controls.AddRange(new Control[] {
            cancel, confirm });
        // Double-click confirms like the OK button, but only when a row is selected.
        list.DoubleClick += (_, _) =>
        {
            if (list.SelectedIndex >= 0)
            {
                form.DialogResult = DialogResult.OK;
                form.Close();
            }
        };
        form.Controls.Add(list);
        form.Controls.Add(buttons);
        // Bringing the Fill-docked list to the front makes it take only the space left between the
        // top label and the bottom button bar.
        list.BringToFront();
        form.AcceptButton = confirm;
        form.CancelButton = cancel;
        // Cancel, closing the window or having no selection all give null.
        if (form.ShowDialog(owner) != DialogResult.OK || list.SelectedIndex < 0) return null;
        var scelta = calendari[list.SelectedIndex];
        // The flagged entry is reported as `Texts.EmptyValue()` instead of its own name.
        return scelta.EMio ? Texts.EmptyValue() : scelta.Nome;
    }
}

/// <summary>
/// Cartella di lavoro di un fascicolo sul PC: l'utente la sceglie la prima
/// volta, l'app poi la ricorda.
/// </summary>
public static class FolderResolver
{
    /// <summary>Ricerca della cartella radice delle pratiche.</summary>
    private static string? FindSavedPracticesFolder()
    {
        // Matching settings files are searched in every subfolder under the app-data folder. The
        // first one whose path property names an existing directory wins. Any exception, such as
        // unreadable JSON or a non-string property, ends the whole scan and yields null.
        try
        {
            var settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Texts.AppDataFolderName());
            if (!Directory.Exists(settingsFolder)) return null;
            foreach (var file in Directory.EnumerateFiles(settingsFolder, Texts.SettingsFileFilter(), SearchOption.AllDirectories))
            {
                var root = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                if (root.TryGetProperty(Texts.PathPropertyName(), out var property) && property.GetString() is { } path && Directory.Exists(path))
                    return path;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Cartella radice delle pratiche dell'utente, ricercata o scelta una volta sola.</summary>
    public static string? PickFolder(IWin32Window owner, PctSettings settings, Action onSaved)
    {
        // A saved root is reused without a dialog, as long as it still exists on disk.
        if (!string.IsNullOrWhiteSpace(settings.CartellaPratiche) && Directory.Exists(settings.CartellaPratiche))
            return settings.CartellaPratiche;
        using var dialog = new FolderBrowserDialog
        {
            Description = Texts.FolderDialogDescription()
        };
        // The browser opens on the parent of the found folder, so the user starts one level above
        // it.
        dialog.SelectedPath = FindSavedPracticesFolder() is { } found ? (Path.GetDirectoryName(found) ?? Texts.EmptyValue()) : Texts.EmptyValue();
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        // The root is stored and `onSaved` is called only after OK, so the caller can persist the
        // settings.
        settings.CartellaPratiche = dialog.SelectedPath;
        onSaved();
        return settings.CartellaPratiche;
    }

    /// <summary>
    /// Cartella del fascicolo se e' gia' abbinata e ancora presente,
    /// altrimenti null (senza mostrare dialoghi).
    /// </summary>
    public static string? LookupLinkedFolder(PctCore.Dati.Archivio archivio, PctCore.Dati.Fascicolo fascicolo)
    {
        // A link whose folder was deleted counts as missing but stays in the map; no dialog is
        // shown.
        if (!archivio.CartelleAbbinate().TryGetValue(fascicolo.Chiave, out var folder) || !Directory.Exists(folder))
            return null;
        return folder;
    }

    /// <summary>Cartella da cui il PC legge/scrive le pratiche, data quella radice.</summary>
    public static string CombineSubfolder(string baseFolder, PctSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.Sottocartella) ? Path.Combine(baseFolder, settings.Sottocartella.Trim()) : baseFolder;

    /// <summary>
    /// Cartella del fascicolo: quella gia' abbinata se c'e', altrimenti la
    /// cerca (o chiede una volta) tra le pratiche dell'utente e la ricorda.
    /// null se l'utente annulla la scelta.
    /// </summary>
    public static string? ResolveFolder(IWin32Window owner, PctCore.Dati.Archivio archivio, PctCore.Dati.Fascicolo fascicolo, PctSettings settings, Action onSaved, bool relink, bool forceChoice = false)
    {
        var linked = archivio.CartelleAbbinate();
        // `forceChoice` skips a stored link even when it is still valid, so the user can choose a
        // folder again.
        if (!forceChoice && linked.TryGetValue(fascicolo.Chiave, out var existing) && Directory.Exists(existing))
            return existing;
        var baseFolder = PickFolder(owner, settings, onSaved);
        if (baseFolder == null) return null;
        // Only direct subfolder names of the root are matched. `OfType<string>` drops any null
        // name.
        var names = Directory.GetDirectories(baseFolder).Select(Path.GetFileName).OfType<string>().ToList();
        var match = CaseNameMatcher.BuildCaseMatch(fascicolo, names);
        // The title falls back to `Parti` when the matcher offers no name.
        var caseName = CaseNameMatcher.FirstCandidateName(fascicolo) ?? fascicolo.Parti;
        var title = $"{Texts.CaseTitlePrefix()}{fascicolo.CorteBreve}{Texts.CaseSeparator()}{fascicolo.Rg}{Texts.ReferenceLabel()}{caseName}{Texts.CaseFolderSuffix()}";
        var candidates = match.Candidate.ToList();
        // A unique match is moved to the front because ChooseCaseFolder preselects row 0.
        if (match.Unica != null) { candidates.Remove(match.Unica); candidates.Insert(0, match.Unica); }
        // Candidates become full paths under the root. `relink` chooses the confirm wording, and
        // the last argument tells the prompt whether exactly one match was found.
        var chosen = ChooseCaseFolder(owner, title, candidates.Select(name => Path.Combine(baseFolder, name)).ToList(), baseFolder,
            relink ? Texts.SelectDisplayText() : Texts.ChooseDisplayText(), match.Unica != null);
        if (chosen == null) return null;
        // The whole map is rewritten with the new or replaced link and then saved.
        linked[fascicolo.Chiave] = chosen;
        archivio.SalvaCartelleAbbinate(linked);
        return chosen;
    }

    /// <summary>Scelta della sottocartella del fascicolo dal PC dell'utente.</summary>
    private static string? ChooseCaseFolder(IWin32Window owner, string title, List<string> candidates, string baseFolder, string confirmLabel, bool singleCandidate)
    {
        // With no candidates the list form is skipped and the folder browser opens directly.
        if (candidates.Count > 0)
        {
            using var form = new Form
            {
                Text = title, Size = new Size(760, 440), StartPosition = FormStartPosition.CenterParent,
                TopMost = true, Padding = new Padding(10)
            };
            Theme.Apply(form);
            form.Controls.Add(new Label
            {
                Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(720, 0),
                Padding = new Padding(2, 0, 2, 8),
                Text = Texts.CandidatePromptStart() + (singleCandidate ? Texts.SingleCandidateText() : Texts.MultipleCandidateText()) + Texts.CandidatePromptEnd()
            });
            var list = new ListBox();
            list.Dock = DockStyle.Fill;
            list.IntegralHeight = false; list.Font = Theme.Regular(10f); list.BorderStyle = BorderStyle.FixedSingle;
            list.Items.AddRange(candidates.Select(Path.GetFileName).Cast<object>().ToArray());
            // Row 0 is preselected, so a unique match from ResolveFolder is ready to confirm.
            list.SelectedIndex = 0;
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft
            };
            var cancel = new GlyphButton(Texts.CancelLabel(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
            var confirm = new GlyphButton(confirmLabel, Glifo.Cartella) { DialogResult = DialogResult.OK, Primary = true };
            // The browse button closes the form with Retry, which falls through to the folder
            // browser below.
            var browse = new GlyphButton(Texts.SearchLabel(), Glifo.Cerca) { DialogResult = DialogResult.Retry };
            buttons.Controls.AddRange(new Control[] {
                cancel, confirm, browse });
            // Double-click confirms without checking the selection; the index check after
            // ShowDialog guards the result instead.
            list.DoubleClick += (_, _) =>
            {
                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            form.Controls.Add(list);
            form.Controls.Add(buttons);
            list.BringToFront();
            form.AcceptButton = confirm;
            form.CancelButton = cancel;
            var result = form.ShowDialog(owner);
            if (result == DialogResult.OK && list.SelectedIndex >= 0)
                return candidates[list.SelectedIndex];
            // Any result other than OK or Retry, such as Cancel or closing the window, gives null.
            if (result != DialogResult.Retry) return null;
        }
        using var dialog = new FolderBrowserDialog
        {
            Description = (candidates.Count > 0 ? title : Texts.BrowsePromptStart() + baseFolder + Texts.BrowsePromptMiddle() + title) + Texts.BrowsePromptEnd(),
            SelectedPath = baseFolder, ShowNewFolderButton = true
        };
        // The browser reopens until the user picks a folder other than the root or cancels.
        while (true)
        {
            if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
            // Rejects the practices root itself: full paths are compared case-insensitively,
            // ignoring a trailing separator. Any other folder is accepted, even one outside the
            // root.
            if (!string.Equals(Path.GetFullPath(dialog.SelectedPath).TrimEnd('\\', '/'), Path.GetFullPath(baseFolder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return dialog.SelectedPath;
            // The message names only the root's last path segment.
            MessageBox.Show(owner, Texts.DuplicateFolderPrefix() +
                Path.GetFileName(baseFolder) + Texts.DuplicateFolderSuffix(), title);
            // The selection is cleared so the reopened browser does not start on the rejected
            // root.
            dialog.SelectedPath = Texts.EmptyValue();
        }
    }
}
