/*
 * Builds a modal form for editing one record held as a string dictionary, then hands the edited
 * copy to an asynchronous save callback. The form shows one text box per field, a read-only label
 * and a type drop-down. On save it trims every box, adds the chosen type and the read-only value,
 * and checks the required fields. It then awaits the callback. A null result copies the values
 * into Dati and closes the form with OK; any message, or a thrown exception's message, is shown in
 * esito and the form stays open for another try.
 */
using Localization;
using PttStile;

namespace PctDesktop;

/// <summary>Maschera di modifica di una voce a campi, con scelta del tipo e salvataggio asincrono.</summary>
public sealed class ConfigDialog : Form
{
    /// <summary>
    /// Keyed by each field's data name, the first element of the pairs in campo; SalvaClick reads
    /// the boxes back through these keys.
    /// </summary>
    private readonly Dictionary<string, TextBox> campi = new();
    private readonly ComboBox tipo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    /// <summary>
    /// The same label shows the validation message, the progress text and the save error, switching
    /// between Theme.Alert and Theme.Muted.
    /// </summary>
    private readonly Label esito = new() { AutoSize = false, Height = 40, Dock = DockStyle.Bottom, ForeColor = Theme.Alert, Padding = new Padding(16, 4, 16, 0) };

    /// <summary>Voci della tendina: valore salvato ed etichetta mostrata.</summary>
    public static readonly (string valore, string etichetta)[] TypeOptions =
    [
        (Texts.EmptyValue(), Texts.Cn()),
        (Texts.CO(), Texts.Co()),
        (Texts.CP(), Texts.Cp()),
        (Texts.CQ(), Texts.Cq()),
        (Texts.CR(), Texts.Cr())
    ];

    /// <summary>Dati salvati, aggiornati dopo un salvataggio riuscito.</summary>
    public Dictionary<string, string> Dati { get; } = new();

    /// <summary>
    /// salva must return null on success or an error text. dati is only read here; Dati stays empty
    /// unless a save succeeds.
    /// </summary>
    public ConfigDialog(string titolo, Dictionary<string, string> dati, Func<Dictionary<string, string>, Task<string>> salva)
    {
        Text = titolo;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 560);
        BackColor = Color.White;
        Font = Theme.Regular(9.5f);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16, 14, 16, 0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Appends one row with the caption in column 0 and the control in column 1, so the order
        // of calls is the order of rows on screen.
        void Riga(string nome, Control controllo)
        {
            int riga = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = nome, AutoSize = true, Font = Theme.Semibold(9.5f), Padding = new Padding(0, 6, 0, 0) }, 0, riga);
            controllo.Margin = new Padding(0, 3, 0, 3);
            layout.Controls.Add(controllo, 1, riga);
        }

        // A read-only first row showing dati's value under Texts.Cb(); SalvaClick copies the same
        // value into the result.
        Riga(Texts.CB(), new Label { Text = dati.GetValueOrDefault(Texts.Cb(), Texts.EmptyValue()), AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Theme.Muted });

        // Each pair is (key in dati and campi, caption shown in the row).
        var campo = new (string nome, string dato)[]
        {
            (Texts.CC(), Texts.Cc()),
            (Texts.CD(), Texts.Cd()),
            (Texts.CE(), Texts.Ce()),
            (Texts.CF(), Texts.Cf()),
            (Texts.CG(), Texts.Cg()),
            (Texts.CH(), Texts.Ch()),
            (Texts.CI(), Texts.Ci()),
            (Texts.CJ(), Texts.Cj()),
            (Texts.CK(), Texts.Ck()),
            (Texts.CL(), Texts.Cl())
        };
        foreach (var voce in campo)
        {
            string nome = voce.nome;
            string dato = voce.dato;
            // MaxLength depends on the key: 300 for Texts.CF(), 5 for Texts.CG(), 2 for
            // Texts.CI(), 200 for every other field.
            var casella = new TextBox { Text = dati.GetValueOrDefault(nome, Texts.EmptyValue()), Anchor = AnchorStyles.Left | AnchorStyles.Right, MaxLength = nome == Texts.CF() ? 300 : nome == Texts.CG() ? 5 : nome == Texts.CI() ? 2 : 200 };
            if (nome == Texts.CI()) casella.CharacterCasing = CharacterCasing.Upper;
            campi[nome] = casella;
            Riga(dato, casella);
        }
        // Items keep the order of TypeOptions, so SelectedIndex maps straight back to an option.
        // The option whose value equals Texts.EmptyValue() shows only its label; the others show
        // label, Texts.N(), value and Texts.T().
        tipo.Items.AddRange(TypeOptions.Select(s => (object)(s.valore == Texts.EmptyValue() ? s.etichetta : s.etichetta + Texts.N() + s.valore + Texts.T())).ToArray());
        // FindIndex returns -1 when the stored value matches no option; Math.Max turns that into
        // 0, the first option.
        tipo.SelectedIndex = Math.Max(0, Array.FindIndex(TypeOptions, s => s.valore == dati.GetValueOrDefault(Texts.OT(), Texts.EmptyValue())));
        Riga(Texts.CM(), tipo);
        // An extra row filled only in column 1 puts a note under the drop-down, wrapped at 360
        // pixels.
        layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = Texts.Cm(), AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = Theme.Muted, Padding = new Padding(0, 6, 0, 0) }, 1, layout.RowCount - 1);

        var pulsanteSalva = new GlyphButton(Texts.CN(), Glifo.Salva) { Primary = true };
        var annulla = new GlyphButton(Texts.CancelLabel(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
        var azioni = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 4, 12, 10) };
        azioni.Controls.Add(annulla);
        azioni.Controls.Add(pulsanteSalva);

        // Docking starts from the last-added control, so azioni takes the bottom edge, esito sits
        // above it, and layout fills the rest.
        Controls.Add(layout);
        Controls.Add(esito);
        Controls.Add(azioni);
        CancelButton = annulla;

        async void SalvaClick(object? sender, EventArgs e)
        {
            var valori = campi.ToDictionary(kv => kv.Key, kv => kv.Value.Text.Trim());
            valori[Texts.OT()] = TypeOptions[Math.Max(0, tipo.SelectedIndex)].valore;
            valori[Texts.Cb()] = dati.GetValueOrDefault(Texts.Cb(), Texts.EmptyValue());
            // Nine of the ten fields are required; Texts.CE() is not checked. The comparison runs
            // on the trimmed text.
            if (valori[Texts.CC()] == Texts.EmptyValue() || valori[Texts.CD()] == Texts.EmptyValue() || valori[Texts.CJ()] == Texts.EmptyValue()
                || valori[Texts.CK()] == Texts.EmptyValue() || valori[Texts.CL()] == Texts.EmptyValue()
                || valori[Texts.CF()] == Texts.EmptyValue() || valori[Texts.CG()] == Texts.EmptyValue()
                || valori[Texts.CH()] == Texts.EmptyValue() || valori[Texts.CI()] == Texts.EmptyValue())
            {
                esito.Text = Texts.rG();
                return;
            }
            // Disabling the button keeps a second click from starting another save while this one
            // is awaited.
            pulsanteSalva.Enabled = false;
            esito.ForeColor = Theme.Muted;
            esito.Text = Texts.rg();
            string? errore;
            // The await resumes on the UI thread, so the controls below can be updated directly.
            try { errore = await salva(valori); }
            catch (Exception ex) { errore = ex.Message; }
            if (errore is null)
            {
                // Dati gets the field keys plus Texts.OT() and Texts.Cb().
                foreach (var kv in valori) Dati[kv.Key] = kv.Value;
                DialogResult = DialogResult.OK;
            }
            else
            {
                esito.ForeColor = Theme.Alert;
                esito.Text = errore;
                // The typed values stay in place, so the user can fix them and save again.
                pulsanteSalva.Enabled = true;
            }
        }
        pulsanteSalva.Click += SalvaClick;
    }
}
