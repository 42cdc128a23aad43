/*
 * Modal dialog for choosing the destination office, a registry and, for an existing case, its
 * number and year. Typing in the search box rebuilds the office list, and choosing an office fills
 * the registry combo through AggiornaRegistri. That fill is filtered by Valido according to which
 * radio option is checked, so a mode change refills it too. Apri checks the input and, only when
 * it passes, sets Ufficio, Registro, Numero and Anno and closes the form with OK, so the caller
 * reads those properties together with NuovoProcedimento and Visibilita after ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Localization;
using PctCore;

namespace PctDesktop;

/// <summary>
/// Selezione dell'ufficio destinatario.
/// </summary>
public sealed class FilingDialog : Form
{
    /// <summary>
    /// Kept for RefreshOfficeList, which searches it or scans its full office list on each rebuild.
    /// </summary>
    private readonly CatalogoUffici catalog;
    private readonly RuleSearchBox searchBox = new(Texts.go());
    private readonly ListBox officeList = new()
    {
        Dock = DockStyle.Fill, IntegralHeight = false, Font = Theme.Regular(10f),
        BorderStyle = BorderStyle.None, FormattingEnabled = true, ItemHeight = 22,
    };
    private readonly SelectionCombo registryCombo = new() { Width = 220 };
    /// <summary>
    /// Takes a case number as "number" or "number-sub", which Apri splits and checks.
    /// </summary>
    private readonly TextBox numberBox = new() { Width = 110, Font = Theme.Regular(10f) },
        yearBox = new() { Width = 80, Font = Theme.Regular(10f), Text = DateTime.Today.Year.ToString() };
    private readonly Label messageLabel = new() { AutoSize = true, MaximumSize = new Size(640, 0),
        ForeColor = Theme.Alert, Margin = new Padding(0, 6, 0, 0) };
    /// <summary>
    /// Codes of offices from consulted folders; duplicates collapse. With an empty search only
    /// these offices are listed, and in a search they sort first.
    /// </summary>
    private readonly HashSet<string> allowedOfficeCodes;

    /// <summary>
    /// Ufficio scelto dall'utente.
    /// </summary>
    public Ufficio? Ufficio { get; private set; }

    /// <summary>
    /// Registro scelto (codice).
    /// </summary>
    /// <remarks>
    /// Registro, Numero and Anno stay empty until Apri accepts the input. After a new-case confirmation,
    /// Numero and Anno remain empty.
    /// </remarks>
    public string Registro { get; private set; } = string.Empty;

    /// <summary>
    /// Numero del procedimento.
    /// </summary>
    public string Numero { get; private set; } = string.Empty;

    /// <summary>
    /// Anno del procedimento.
    /// </summary>
    public string Anno { get; private set; } = string.Empty;

    /// <summary>
    /// True se si apre un nuovo procedimento.
    /// </summary>
    public bool NuovoProcedimento => newCaseOption.Checked;

    /// <summary>
    /// True se è scelta la richiesta di visibilità.
    /// </summary>
    public bool Visibilita => visibilityOption.Checked;

    /// <summary>
    /// All three radios sit in the same panel, so checking one unchecks the others; actOption
    /// starts checked, so the default mode is filing an act in an existing case.
    /// </summary>
    private readonly RadioButton visibilityOption = new() { Text = Texts.gP(), AutoSize = true,
            Margin = new Padding(0, 6, 0, 0) },
        actOption = new() { Text = Texts.gp(), AutoSize = true, Checked = true,
            Margin = new Padding(0, 6, 24, 0) },
        newCaseOption = new() { Text = Texts.gQ(), AutoSize = true,
            Margin = new Padding(0, 6, 0, 0) };

    /// <param name="cat">Catalogo degli uffici.</param>
    /// <param name="ufficiConsultati">Uffici noti dalle cartelle già consultate.</param>
    public FilingDialog(CatalogoUffici cat, IEnumerable<string> ufficiConsultati)
    {
        catalog = cat;
        Text = "Seleziona l'ufficio e il registro";
        Theme.Apply(this);
        // A failure loading the icon is swallowed so the dialog still opens.
        try { Icon = AppIcons.a(); } catch { }
        Size = new Size(860, 660);
        MinimumSize = new Size(780, 580);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.PageBackground;

        var titolo = new SummaryForm { Text = "Dove lavorare" };

        // Ufficio.
        var barra = new GroupPanel(
            "Cerca un tribunale, un giudice di pace o una procura", PttStile.Glifo.Corte)
            { Dock = DockStyle.Fill };
        searchBox.Dock = DockStyle.Top;
        searchBox.Height = 36;
        var areaLista = new Panel { Dock = DockStyle.Fill, BackColor = Color.White,
            Padding = new Padding(0, 8, 0, 0) };
        areaLista.Controls.Add(officeList);
        barra.Controls.Add(areaLista);
        // areaLista is added before searchBox because WinForms docks the last-added control first:
        // the search box takes its top strip and the list fills what is left.
        barra.Controls.Add(searchBox);
        // Must be built before the first RefreshOfficeList call below, which reads it both to
        // filter and to sort.
        allowedOfficeCodes = ufficiConsultati.ToHashSet();
        // The Format event is raised only because FormattingEnabled is true on the list; items
        // stay Ufficio objects and only their shown text changes.
        officeList.Format += (_, arg) =>
        {
            if (arg.ListItem is Ufficio u)
                arg.Value = Etichetta(u) + " (" + u.Comune + ")";
        };
        searchBox.Input.TextChanged += (_, _) => RefreshOfficeList();
        officeList.SelectedIndexChanged += (_, _) => AggiornaRegistri();

        // Registri e numero.
        var barraReg = new GroupPanel("Tipo di atto", PttStile.Glifo.Documento)
            { Dock = DockStyle.Bottom, Height = 220 };

        var grigliaRegistri = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White,
            WrapContents = true };
        // actOption has no handler of its own: checking it unchecks whichever of these two was
        // checked, which raises that one's CheckedChanged and so still refreshes the mode.
        newCaseOption.CheckedChanged += (_, _) => ModalitaRegistro();
        visibilityOption.CheckedChanged += (_, _) => ModalitaRegistro();
        grigliaRegistri.Controls.AddRange(new Control[] { actOption, newCaseOption });
        // Flow breaks give one row for act/new case, one for visibility, then the registry, number
        // and year row; the break after yearBox puts the help text on its own line.
        grigliaRegistri.SetFlowBreak(newCaseOption, true);
        grigliaRegistri.Controls.Add(visibilityOption);
        grigliaRegistri.SetFlowBreak(visibilityOption, true);
        grigliaRegistri.Controls.AddRange(new Control[]
        {
            Etichetta("Registro"), registryCombo, Etichetta("Numero"), numberBox, Etichetta("Anno"), yearBox,
        });
        numberBox.PlaceholderText = "123-4";
        var aiuto = new Label { Text = "Tribunale - sezione: 3987-4. Il registro scelto deve coincidere con quello della sezione.", AutoSize = true,
            MaximumSize = new Size(640, 0), ForeColor = Theme.Muted,
            Margin = new Padding(0, 8, 0, 0) };
        grigliaRegistri.Controls.Add(aiuto);
        grigliaRegistri.SetFlowBreak(yearBox, true);
        grigliaRegistri.Controls.Add(messageLabel);
        barraReg.Controls.Add(grigliaRegistri);

        // Pulsanti.
        var avanti = new GlyphButton("Vai all'invio", PttStile.Glifo.Verifica){Primary = true, Margin = new Padding(0, 0, 8, 0) };
        // The button sets no DialogResult itself, so a failed check in Apri leaves the form open;
        // only Apri setting OK closes it.
        avanti.Click += (_, _) => Apri();
        var annulla = new GlyphButton("Annulla", PttStile.Glifo.Esci) { DialogResult = DialogResult.Cancel };
        AcceptButton = avanti;
        CancelButton = annulla;
        var pulsanti = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
            BackColor = Theme.PageBackground, Padding = new Padding(0, 10, 0, 0) };
        pulsanti.Controls.AddRange(new Control[] { avanti, annulla });

        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 12),
            BackColor = Theme.PageBackground };
        corpo.Controls.Add(barra);
        // Added after barra and before pulsanti so the buttons dock at the very bottom, this panel
        // sits above them and barra fills the rest.
        corpo.Controls.Add(barraReg);
        corpo.Controls.Add(pulsanti);
        Controls.Add(corpo);
        Controls.Add(titolo);

        // Gli uffici delle cartelle sono in cima.
        RefreshOfficeList();
        // With the search empty, only consulted offices are listed here; selecting the first
        // raises SelectedIndexChanged and so fills the registry combo at once.
        if (officeList.Items.Count > 0) officeList.SelectedIndex = 0;
    }

    /// <summary>
    /// Appends the short court name and a suffix when CorteBreve returns a non-empty string; a null
    /// or empty result leaves the description alone.
    /// </summary>
    private static string Etichetta(Ufficio u)
    {
        var breve = PctCore.Dati.Testi.CorteBreve(u.Descrizione);
        return breve is { Length: > 0 } ? u.Descrizione + " - " + breve + Texts.T() : u.Descrizione;
    }

    private static Label Etichetta(string testo) =>
        new() { Text = testo, AutoSize = true, ForeColor = Theme.Muted,
            Margin = new Padding(0, 10, 8, 0) };

    /// <summary>
    /// Clears the combo before the office check so no registries from a previous office or mode
    /// remain when nothing is selected.
    /// </summary>
    private void AggiornaRegistri()
    {
        // Si riempie solo dopo aver scelto un ufficio.
        registryCombo.Items.Clear();
        if (officeList.SelectedItem is not Ufficio u) return;
        // Only registries that fit the current mode are offered; the shown text comes from
        // ToDisplayLabel while the code is kept for Apri.
        foreach (var r in Consultazione.Registri(u).Where(Valido))
            registryCombo.Items.Add(new RegistryItem(r.Codice, CaseDeskControl.ToDisplayLabel(r.Codice)));
        if (registryCombo.Items.Count > 0) registryCombo.SelectedIndex = 0;
    }

    /// <summary>Nasconde gli uffici senza PEC o senza registri utilizzabili e mette in cima quelli delle cartelle.</summary>
    private void RefreshOfficeList()
    {
        // A non-empty search queries the whole catalog; an empty one lists only consulted offices.
        var testo = searchBox.Input.Text.Trim();
        var candidati = testo.Length > 0
            ? catalog.Cerca(testo)
            : catalog.Uffici.Where(u => allowedOfficeCodes.Contains(u.Codice));
        // An office is kept only with a non-empty PEC and at least one registry with act types,
        // whatever the mode. True sorts before false, so consulted offices lead, then alphabetical
        // order; e.g. 350 matches are cut to the first 200.
        var elenco = candidati
            .Where(u => Consultazione.Registri(u).Any(HasActTypes) && u.Pec.Length > 0)
            .OrderByDescending(u => allowedOfficeCodes.Contains(u.Codice))
            .ThenBy(u => u.Descrizione)
            .Take(200).ToList();
        // BeginUpdate/EndUpdate stop the list repainting once per added item.
        officeList.BeginUpdate();
        officeList.Items.Clear();
        officeList.Items.AddRange(elenco.Cast<object>().ToArray());
        officeList.EndUpdate();
    }

    private void ModalitaRegistro()
    {
        // A new case has no number or year yet, so both boxes are disabled; the registries are
        // refilled because Valido depends on the mode.
        numberBox.Enabled = yearBox.Enabled = !newCaseOption.Checked;
        AggiornaRegistri();
    }

    /// <summary>Verifica i dati e conclude il dialogo.</summary>
    private void Apri()
    {
        // Cleared first so a message from an earlier failed attempt does not stay after a later
        // one.
        messageLabel.Text = "";
        if (officeList.SelectedItem is not Ufficio u)
        { messageLabel.Text = "Scegli un ufficio e un registro."; return; }
        if (registryCombo.SelectedItem is not RegistryItem r)
        { messageLabel.Text = newCaseOption.Checked ? Texts.gw() : Texts.gW(); return; }
        // A new case skips the number and year checks and leaves Numero and Anno untouched.
        if (newCaseOption.Checked)
        {
            Ufficio = u;
            Registro = r.Codice;
            DialogResult = DialogResult.OK;
            return;
        }
        {
            // Numero e anno del procedimento.
            var p = numberBox.Text.Trim().Split('-', 2);
            // The main number must be a positive integer; the part after the dash is optional but
            // must parse as an integer.
            if (!int.TryParse(p[0], out var numero) || numero <= 0 || (p.Length == 2 && !int.TryParse(p[1], out _)))
            { messageLabel.Text = "Inserisci il numero del procedimento."; return; }
            // Accepts years from 1990 up to the current year, both inclusive.
            if (!int.TryParse(yearBox.Text.Trim(), out var anno) || anno < 1990 || anno > DateTime.Today.Year)
            { messageLabel.Text = "Inserisci un anno valido."; return; }
            // Properties are written only after every check passes, so rejected input leaves them
            // as they were.
            Ufficio = u;
            Registro = r.Codice;
            // Rewritten from the parsed values as stored cases spell them, dropping leading zeros
            // and a zero sub: "0398-04" gives "398-4", "398-0" gives "398".
            Numero = int.Parse(p[0]) + (p.Length == 2 && int.Parse(p[1]) != 0 ? "-" + int.Parse(p[1]) : "");
            Anno = anno.ToString();
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Used for the office filter independent of mode, so an office can be listed yet yield an
    /// empty combo in new-case or visibility mode; Apri then shows its mode-specific message.
    /// </summary>
    private static bool HasActTypes(Registro r) =>
        PctCore.Deposito.DatiAtto.Tipi(r.Codice).Count > 0;

    /// <summary>
    /// New case is tested before visibility, and act filing is the fallback when neither is
    /// checked.
    /// </summary>
    private bool Valido(Registro r)
    {
        if (newCaseOption.Checked)
            return PctCore.Deposito.Introduttivi.Tipi(r.Codice).Count > 0;
        if (visibilityOption.Checked)
            return PctCore.Deposito.DatiAtto.Visibilita(r.Codice) is not null;
        return PctCore.Deposito.DatiAtto.Tipi(r.Codice).Count > 0;
    }

    /// <summary>
    /// A record, so two items with the same code and label compare equal; ToString returns Nome for
    /// the shown text.
    /// </summary>
    private sealed record RegistryItem(string Codice, string Nome)
    { public override string ToString() => Nome; }
}
