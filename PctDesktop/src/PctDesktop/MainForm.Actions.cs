/*
 * Partial main-window logic that connects the user interface to the archive and settings. It
 * registers the parties from a new filing in the address book, starts notifications with or
 * without a case, shows the subscription, resolves and opens case folders, and asks for the key
 * PIN. The event handlers at the end only forward to these actions, mostly passing the case
 * selected in caseList. Most actions read or write the shared archive and settings, and report to
 * the user through statusLabel.
 */
using System.Diagnostics;
using App.CalendarSync;
using Localization;
using PctCore;
using PctCore.Dati;
using PctCore.Deposito;
using Evento = PctCore.Dati.Evento;

namespace PctDesktop;

/// <summary>
/// Finestra principale di PCT Deposito/Consultazione.
/// </summary>
public sealed partial class MainForm : Form
{
    static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(30);
    /// <summary>
    /// Two line breaks in a row, which leave one blank line between blocks of text.
    /// </summary>
    static readonly string Separator = Environment.NewLine + Environment.NewLine;

    void SaveSettings()
    {
        settings.Save(archive);
    }

    IEnumerable<Fascicolo> GetCases() => caseList.Fascicoli;


    // =====================================================================
    //  Rubrica delle parti
    // =====================================================================
    void RegisterParties(NewCaseFilingForm modulo, Ufficio ufficio, string registro)
    {
        var rubrica = RubricaParti.Carica(archive);
        // The act name is the first space-separated word of the register's schema name, so a
        // schema named "Ricorso per decreto" gives "Ricorso". When the register has no schema, the
        // generic act text is used.
        string atto = Introduttivi.SchemaDi(registro)?.Nome.Split(' ', StringSplitOptions.None)[0] ?? Texts.GenericAct();

        // Every party list is recorded under the same act name but with its own role label.
        foreach (var parte in modulo.PartiUsate)
            rubrica.Registra(parte, atto, Texts.PartyRole());
        foreach (var parte in modulo.ContropartiUsate)
            rubrica.Registra(parte, atto, Texts.CounterpartyRole());
        foreach (var parte in modulo.AltriUsati)
            rubrica.Registra(parte, atto, Texts.OtherPartyRole());
        // The address book is saved once, after all three lists have been recorded.
        rubrica.Salva(archive);

        // The office code is added only if it is missing. The register is added only when the
        // office already has a list in settings.Registri, so an office with no list gets no
        // register recorded.
        if (!settings.Uffici.Contains(ufficio.Codice)) settings.Uffici.Add(ufficio.Codice);
        if (settings.Registri.TryGetValue(ufficio.Codice, out var registri) && !registri.Contains(registro)) registri.Add(registro);
        // Settings are saved before calendarPanel reloads them, so the panel picks up the new
        // office.
        settings.Save(archive);
        calendarPanel.LoadSettings();
        statusLabel.Text = ufficio.Descrizione + Texts.OfficeRegisteredSuffix();
    }

    void EditParties()
    {
        var rubrica = RubricaParti.Carica(archive);
        using var finestra = new ContactsForm(rubrica);
        finestra.ShowDialog(this);
        // The book is written back only when the dialog reports changes. The dialog's result is
        // ignored.
        if (finestra.Modificata) rubrica.Salva(archive);
    }


    // =====================================================================
    //  Notifiche
    // =====================================================================
    void SendNotification(Fascicolo? fascicolo, bool conDestinatari = false)
    {
        // With no case, the user must confirm and then pick a folder. Cancelling either step
        // abandons the notice. The notice gets the empty-value text as its case and the chosen
        // folder.
        if (fascicolo == null)
        {
            if (MessageBox.Show(this, Texts.NotifyWithoutCaseQuestion(), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            using var scelta = new FolderBrowserDialog { Description = Texts.ChooseNotificationFolder(), UseDescriptionForTitle = true };
            if (scelta.ShowDialog(this) != DialogResult.OK) return;
            DispatchNotice(new Notifica { Fascicolo = Texts.EmptyValue(), CartellaScelta = scelta.SelectedPath });
            return;
        }

        var notifica = new Notifica { Fascicolo = fascicolo.Chiave };
        // The respondent field is split on commas, trimmed, stripped of blanks and de-duplicated,
        // so "A, B,, A" gives PEC recipients A and B.
        if (conDestinatari)
            foreach (var nome in fascicolo.Resistente.Split(',', StringSplitOptions.None)
                         .Select(s => s.Trim())
                         .Where(s => !string.IsNullOrEmpty(s))
                         .Distinct())
                notifica.Destinatari.Add(new DestinatarioNotifica { Nome = nome, Modalita = ModalitaNotifica.PEC });
        DispatchNotice(notifica);
    }

    void SaveNotice(Notifica notifica)
    {
        var notifiche = archive.Notifiche();
        // Any stored notice with the same Id is removed first, so saving replaces the notice
        // instead of duplicating it.
        notifiche.RemoveAll(n => n.Id == notifica.Id);
        // A notice with no documents and no recipients is not added back, so saving an empty
        // notice deletes it.
        if (notifica.Documenti.Count > 0 || notifica.Destinatari.Count > 0) notifiche.Add(notifica);
        archive.SalvaNotifiche(notifiche);
    }

    /// <summary>
    /// The flag false selects CAdES signing; the PAdES wrapper below passes true.
    /// </summary>
    Task<IReadOnlyList<byte[]>> SignDocumentsCades(IReadOnlyList<byte[]> documenti) => SignDocumentsAsync(documenti, false);

    Task<IReadOnlyList<byte[]>> SignDocumentsPades(IReadOnlyList<byte[]> documenti) => SignDocumentsAsync(documenti, true);


    // =====================================================================
    //  Abbonamento
    // =====================================================================
    void ShowSubscription()
    {
        if (Abbonamento == null) { MessageBox.Show(this, Texts.NoSubscription(), Text); return; }

        OperationResult? catalogo = null;
        // The catalog is fetched by blocking on the task. Any exception leaves it null, and the
        // dialog is still shown.
        try { catalogo = Abbonamento.catalogo().GetAwaiter().GetResult(); } catch { }
        var finestra = new SubscriptionDialog(Abbonamento, catalogo);
        try
        {
            finestra.ShowDialog(this);

            // If the subscription is still unregistered after the dialog closes, the main window
            // closes too.
            if (!Abbonamento.Registrato) { MessageBox.Show(this, Texts.SubscriptionNotRegistered(), Text); Close(); }
        }
        finally { finestra.Dispose(); }
    }


    // =====================================================================
    //  Cartelle dei fascicoli
    // =====================================================================
    string? ResolveCaseFolder(IWin32Window? w, Fascicolo f, bool aggiornaPrima = false)
    {
        // Without a window, only an already linked folder is looked up. With one, ResolveFolder is
        // called with true and aggiornaPrima.
        var cartella = w == null
            ? FolderResolver.LookupLinkedFolder(archive, f)
            : FolderResolver.ResolveFolder(w, archive, f, settings, SaveSettings, true, aggiornaPrima);
        // Linked keys are refreshed only on the path that takes a window.
        if (w != null) caseList.RefreshLinkedKeys();
        // The configured subfolder is appended to the resolved case folder; null stays null.
        return cartella == null ? null : FolderResolver.CombineSubfolder(cartella, settings);
    }

    string? ResolveEventFolder(IWin32Window w, Fascicolo f, Evento evento)
    {
        var cartella = ResolveCaseFolder(w, f, false);
        // The event's deposit folder name is placed inside the case folder.
        return cartella == null ? null : Path.Combine(cartella, PctCore.Consultazione.NomeCartellaDeposito(evento));
    }

    Fascicolo? GetCurrentCase() => caseList.SelectedCase();

    void OpenCaseFolder(bool aggiornare, Fascicolo? selezionato = null)
    {
        // An explicitly passed case takes precedence over the list selection.
        var sceltoFascicolo = selezionato ?? GetCurrentCase();
        if (sceltoFascicolo == null) { statusLabel.Text = Texts.SelectCaseFirst(); return; }
        // This path passes false, unlike ResolveCaseFolder.
        var cartella = FolderResolver.ResolveFolder(this, archive, sceltoFascicolo, settings, SaveSettings, false, aggiornare);
        caseList.RefreshLinkedKeys();
        if (cartella != null) OpenFolder(cartella);
    }

    static void OpenFolder(string cartella)
    {
        // The folder is created first, so a folder that does not exist yet can still be opened.
        Directory.CreateDirectory(cartella);
        ShellOpen.Open(cartella);
    }

    string PromptKey(InfoChiavetta chiavetta)
    {
        // The default cursor is restored before the PIN prompt appears.
        Cursor = Cursors.Default;
        var pin = KeyPinDialog.Prompt(this, chiavetta);
        // While capturing is set, the entered PIN is also stored in captured.
        if (capturing) captured = pin;
        return pin;
    }


    // =====================================================================
    //  Gestori degli eventi
    // =====================================================================
    void OnOpenFolderClick(object? sender, EventArgs e) => OpenCaseFolder(false, null);

    void OnEditParties(object? sender, EventArgs e) => EditParties();

    void OnSubscription(object? sender, EventArgs e) => ShowSubscription();

    /// <summary>
    /// Cancels the running operation's token, if there is one.
    /// </summary>
    void OnCancel(object? sender, EventArgs e) => cancellation?.Cancel();

    void OnNewNotificationRequested(object? sender, EventArgs e) => SendNotification(caseList.SelectedCase(), false);

    void OnOpenNotificationRequested(object? sender, Notifica notifica) => DispatchNotice(notifica);

    void OnNewNotificationWithoutCaseRequested(object? sender, EventArgs e) => SendNotification(null, false);

    void OnNotificationRequested(object? sender, (Fascicolo, bool) x) => SendNotification(x.Item1, x.Item2);

    async void OnOfficesRequested(object? sender, EventArgs e)
    {
        // The calendar reloads its settings only after office selection has finished.
        await SelectOfficesAsync();
        calendarPanel.LoadSettings();
    }

    async void OnConnectCalendarRequested(object? sender, EventArgs e)
    {
        await SyncCalendarAsync();
    }

    async void OnSyncRequested(object? sender, EventArgs e)
    {
        await SyncCasesAsync(true);
    }

    void OnExportRequested(object? sender, EventArgs e) => ExportFascicoliFile();

    async void OnChooseCalendarRequested(object? sender, EventArgs e)
    {
        await SelectCalendarAsync();
    }

    void OnDeadlinesRequested(object? sender, Fascicolo fascicolo) => OpenScadenzaDialog(fascicolo, null);

    void OnDeadlinesChanged(object? sender, EventArgs e) => RefreshDeadlinesViewAsync();

    void OnCaseFolderRequested(object? sender, bool aggiornare) => OpenCaseFolder(aggiornare, null);

    void OnTabChanged(object? sender, EventArgs e) => UpdateTabVisibility();

    void OnCountChanged(object? sender, EventArgs e) => countLabel.Text = caseList.Conteggio;

    void OnEventDeadlinesRequested(object? sender, (Fascicolo, Evento) x) => OpenScadenzaDialog(x.Item1, x.Item2);

    void OnCaseRequested(object? sender, string chiave)
    {
        // The cases tab is selected before the case is looked up by its key.
        mainTabs.SelectedTab = casesTab;
        caseList.SelectCaseByKey(chiave);
    }

    void OnShownLoadArchive(object? sender, EventArgs e)
    {
        UpdateConnectionButtons();
        UpdateTabVisibility();
        try
        {
            // The temporary folder is deleted along with its contents. Any error is swallowed so
            // that startup continues.
            if (Directory.Exists(TempPaths.CartellaTemporanea)) Directory.Delete(TempPaths.CartellaTemporanea, true);
        }
        catch { }
        RefreshFascicoli();
        // The status shows the archive folder when at least one case is loaded, and a no-cases
        // message otherwise.
        statusLabel.Text = caseList.Fascicoli.Any() ? Texts.ArchiveFolderPrefix() + archive.Cartella : Texts.NoCases();
    }

    void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        // Any running operation is cancelled before the session is disposed.
        cancellation?.Cancel();
        session?.Dispose();
    }


    /// <summary>
    /// Mutable result holder. Both collections start empty, so they can be filled without null
    /// checks, while Completata stays null until it is set.
    /// </summary>
    sealed class RicercaResult
    {
        public List<string> Fatti { get; set; } = new();
        public Dictionary<string, List<string>> Trovati { get; set; } = new();
        public string? Completata { get; set; }
    }
}
