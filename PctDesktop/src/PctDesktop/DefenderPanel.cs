/*
 * Shows the act's co-defenders as a list box with add and remove buttons, or as a muted label when
 * the list is empty. The private `defenders` list is the single source of truth. Every user change
 * rewrites it, calls RefreshList to rebuild the list box in the same order, and then raises
 * Modificato. Adding and editing go through a modal dialog built in EditDefender. The dialog can
 * prefill its fields from previously stored co-defenders or from the lookup delegate, and it
 * validates input before changing the list. SaveDefenders merges the current list into a JSON
 * store through the archive, newest first, keeping at most 50 entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;
using PctCore;
using PctCore.Deposito;
using PctCore.Dati;
using PctCore.Notifiche;

namespace PctDesktop
{
    /// <summary>
    /// Elenco dei codifensori dell'atto. I codifensori inseriti sono
    /// memorizzati per riuso.
    /// </summary>
    public sealed class DefenderPanel : FlowLayoutPanel
    {
        /// <summary>
        /// File name shared by LoadStored and SaveDefenders for reading and writing the stored
        /// co-defenders.
        /// </summary>
        const string StoreFileName = "codifensori.json";
        /// <summary>
        /// Its order matches the list box items one to one, so Rimuovi and OnListDoubleClick can
        /// use SelectedIndex directly as an index into it.
        /// </summary>
        readonly List<DifensoreDeposito> defenders = new List<DifensoreDeposito>();
        readonly ListBox defenderList;
        readonly Label emptyLabel;
        readonly GlyphButton removeButton;
        readonly Archivio? archive;
        readonly Func<string, Task<SoggettoReginde>> subjectLookup;
        /// <summary>
        /// Called when a co-defender is confirmed rather than read once here, so the comparison
        /// always uses the depositor's current fiscal code.
        /// </summary>
        readonly Func<string> depositorFiscalCode;

        /// <summary>Scatta quando l'elenco dei codifensori viene modificato.</summary>
        public event EventHandler? Modificato;

        /// <summary>
        /// Returns the live list through a read-only interface, so callers also see later changes.
        /// </summary>
        public IReadOnlyList<DifensoreDeposito> Codifensori => defenders;

        public DefenderPanel(Archivio arch, Func<string, Task<SoggettoReginde>> reginde, Func<string> cfDepositante)
        {
            defenderList = new ListBox { Width = 560, Height = 48, Font = Theme.Regular(9.5f), IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            emptyLabel = new Label
            {
                AutoSize = true,
                ForeColor = Theme.Muted,
                Margin = new Padding(0, 6, 0, 0),
                Text = Texts.JD()
            };
            removeButton = new GlyphButton(Texts.dF(), PttStile.Glifo.Nessuno) { Margin = new Padding(8, 0, 0, 0) };
            archive = arch; subjectLookup = reginde; depositorFiscalCode = cfDepositante;
            AutoSize = true; WrapContents = false;
            BackColor = Color.White;
            Margin = new Padding(0, 3, 0, 0);

            GlyphButton addButton = new GlyphButton(Texts.Jd(), PttStile.Glifo.Nessuno) { Margin = new Padding(8, 0, 0, 0) };
            addButton.Click += OnAddClick;
            removeButton.Click += OnRemoveClick;
            defenderList.KeyDown += OnListKeyDown;
            defenderList.DoubleClick += OnListDoubleClick;
            // The order in this array sets the left-to-right order inside the flow panel.
            Controls.AddRange(new Control[] { defenderList, addButton, removeButton, emptyLabel });
            // Starts empty, so the list box and remove button are hidden and only the empty label
            // shows.
            RefreshList();
        }

        /// <summary>
        /// Replaces the whole contents but does not raise Modificato; only user actions in this
        /// panel raise it.
        /// </summary>
        public void SetDefenders(IEnumerable<DifensoreDeposito> codifensori)
        {
            defenders.Clear(); defenders.AddRange(codifensori);
            RefreshList();
        }

        void RefreshList()
        {
            defenderList.Items.Clear();
            foreach (DifensoreDeposito x in defenders) defenderList.Items.Add(x.ToString());
            // The list box and remove button appear only when there is at least one defender; the
            // empty label is shown exactly in the opposite case.
            defenderList.Visible = removeButton.Visible = defenders.Count > 0;
            emptyLabel.Visible = defenders.Count == 0;
        }

        void Rimuovi()
        {
            // With no selection SelectedIndex is -1, so nothing is removed and no event is raised.
            if (defenderList.SelectedIndex < 0) return;
            defenders.RemoveAt(defenderList.SelectedIndex); RefreshList();
            Modificato?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Passes a new empty list to Leggi as its default, and also returns an empty list when
        /// there is no archive.
        /// </summary>
        List<DifensoreDeposito> LoadStored() => archive?.Leggi<List<DifensoreDeposito>>(StoreFileName, new List<DifensoreDeposito>()) ?? new List<DifensoreDeposito>();

        /// <summary>Memorizza i codifensori per riuso futuro.</summary>
        public void SaveDefenders()
        {
            // An empty panel never writes, so it cannot overwrite the store with a shorter list.
            if (archive == null || defenders.Count == 0) return;
            try
            {
                List<DifensoreDeposito> stored = LoadStored();
                // Drops stored entries whose fiscal code, compared without case, matches a current
                // defender, so reinserting them adds no duplicates. Example: stored [A,B,C] and
                // panel [B,D] become [A,C], then [B,D,A,C] after the insert.
                stored.RemoveAll(IsInPanel);
                stored.InsertRange(0, defenders); // più recenti per primi
                // Keeps only the first 50, which are the most recent.
                archive.Scrivi(StoreFileName, stored.Take(50).ToList());
            }
            catch { }
        }

        /// <summary>
        /// Null opens the dialog for a new entry; an existing instance opens it for editing. The
        /// list changes only on confirm, and the panel refreshes and raises Modificato only when
        /// the dialog returns OK.
        /// </summary>
        void EditDefender(DifensoreDeposito? editedDefender = null)
        {
            Form dialog = new Form
            {
                Text = editedDefender == null ? Texts.JF() : Texts.Je(),
                Size = new Size(680, 400),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog
            };
            try
            {
            Theme.Apply(dialog); dialog.BackColor = Color.White;
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14, 12, 14, 6), BackColor = Color.White };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Combo per scegliere/modificare un codifensore già memorizzato
            ComboBox existingDefenderCombo = new ComboBox { Width = 460, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Regular(9.5f), FlatStyle = FlatStyle.System };
            List<DifensoreDeposito> stored = LoadStored();
            // Index 0 is a text placeholder and not a DifensoreDeposito, so choosing it leaves the
            // fields unchanged in the handler below.
            existingDefenderCombo.Items.Add(Texts.Jf());
            foreach (DifensoreDeposito x in stored) existingDefenderCombo.Items.Add(x);
            existingDefenderCombo.SelectedIndex = 0;
            TextBox fiscalCodeBox = CreateTextBox(190, upper: true);  // CF
            TextBox surnameBox = CreateTextBox(220, upper: true);     // Cognome
            TextBox nameBox = CreateTextBox(220, upper: true);        // Nome
            TextBox addressBox = CreateTextBox(330);                  // Indirizzo
            TextBox postalCodeBox = CreateTextBox(70);                // CAP
            TextBox cityBox = CreateTextBox(200);                     // Comune
            TextBox provinceBox = CreateTextBox(50, upper: true);     // Provincia
            Label statusLabel = new Label { AutoSize = true, ForeColor = Theme.Muted, MaximumSize = new Size(480, 0), Margin = new Padding(0, 6, 0, 0), Text = Texts.Jg() };
            GlyphButton lookupButton = new GlyphButton(Texts.JG(), PttStile.Glifo.Nessuno) { Margin = new Padding(10, 0, 0, 0), Visible = (subjectLookup != null) };

            void FillFields(DifensoreDeposito x) { fiscalCodeBox.Text = x.CodiceFiscale; surnameBox.Text = x.Cognome; nameBox.Text = x.Nome; addressBox.Text = x.Indirizzo; postalCodeBox.Text = x.Cap; cityBox.Text = x.Localita; provinceBox.Text = x.Provincia; }
            // TableLayoutPanel fills its cells in order, so each call adds the label in column one
            // and the row in column two. The order of the AddRow calls therefore sets the row
            // order.
            void AddRow(string text, params Control[] controls)
            {
                layout.Controls.Add(new Label { Text = text, AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 9, 8, 0) });
                FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.White, Margin = new Padding(0, 3, 0, 0) };
                foreach (Control control in controls)
                {
                    // Keeps each control's own left margin, clears the top margin and sets the
                    // right margin to 8.
                    control.Margin = new Padding(control.Margin.Left, 0, 8, 0);
                    row.Controls.Add(control);
                }
                layout.Controls.Add(row);
            }
            if (editedDefender != null) FillFields(editedDefender);
            existingDefenderCombo.SelectedIndexChanged += (_, __) => { if (existingDefenderCombo.SelectedItem is DifensoreDeposito sel) FillFields(sel); };
            lookupButton.Click += async (_, __) =>
            {
                // The trimmed fiscal code must be 16 characters before the lookup is called.
                if (fiscalCodeBox.Text.Trim().Length != 16) { statusLabel.Text = Texts.Qj(); statusLabel.ForeColor = Theme.Alert; return; }
                // The button stays disabled during the await so lookups cannot overlap; the
                // finally block re-enables it even when the lookup throws.
                lookupButton.Enabled = false; statusLabel.Text = Texts.Sb(); statusLabel.ForeColor = Theme.Muted;
                try
                {
                    SoggettoReginde? x = await subjectLookup(fiscalCodeBox.Text.Trim());
                    if (x != null)
                    {
                        surnameBox.Text = x.Cognome; nameBox.Text = x.Nome;
                        // Address fields are overwritten only when the result has a postal code,
                        // so a result without one keeps whatever the user typed.
                        if (x.Cap.Length > 0) { addressBox.Text = x.Indirizzo; postalCodeBox.Text = x.Cap; cityBox.Text = Notificante.Proprio(x.Comune); provinceBox.Text = x.Provincia; }
                        statusLabel.Text = $"{Texts.oy()}{x.Cognome}{Texts.CaseSeparator()}{x.Nome}{Texts.P()}{x.Ente}{Texts.N()}{x.Stato}{Texts.SC()}"; statusLabel.ForeColor = Theme.Success;
                    }
                    else { statusLabel.Text = Texts.Sc(); statusLabel.ForeColor = Theme.Alert; }
                }
                catch (Exception ex) { statusLabel.Text = Texts.pQ() + ex.Message; statusLabel.ForeColor = Theme.Alert; }
                finally { lookupButton.Enabled = true; }
            };

            // The row for stored co-defenders appears only when at least one is stored.
            if (stored.Count > 0) AddRow(Texts.JH(), existingDefenderCombo);
            AddRow(Texts.CB(), fiscalCodeBox, lookupButton);
            AddRow(Texts.Jh(), surnameBox, nameBox);
            AddRow(Texts.JI(), addressBox);
            AddRow(Texts.Ji(), postalCodeBox, cityBox, provinceBox);
            // An empty label fills the first column so the status label lands in the second.
            layout.Controls.Add(new Label { AutoSize = true });
            layout.Controls.Add(statusLabel);
            GlyphButton confirmButton = new GlyphButton(Texts.JJ(), PttStile.Glifo.Verifica) { Primary = true };
            GlyphButton cancelButton = new GlyphButton(Texts.CancelLabel(), PttStile.Glifo.Esci) { DialogResult = DialogResult.Cancel, Margin = new Padding(8, 0, 0, 0) };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(14, 6, 14, 12), BackColor = Color.White };
            buttons.Controls.Add(confirmButton); buttons.Controls.Add(cancelButton);
            // Lets Escape close the dialog with Cancel.
            dialog.CancelButton = cancelButton;
            confirmButton.Click += (_, __) =>
            {
                DifensoreDeposito x = DifensoreDeposito.Da(surnameBox.Text, nameBox.Text, fiscalCodeBox.Text, addressBox.Text, postalCodeBox.Text, cityBox.Text, provinceBox.Text);
                // The checks run in order; each failure shows a message and returns, which leaves
                // the dialog open.
                if (x.CodiceFiscale.Length != 16) { statusLabel.Text = Texts.Qj(); statusLabel.ForeColor = Theme.Alert; return; }
                if (x.Cognome.Length == 0 || x.Nome.Length == 0) { statusLabel.Text = Texts.QK(); statusLabel.ForeColor = Theme.Alert; return; }
                // A co-defender may not have the same fiscal code as the depositor.
                if (string.Equals(x.CodiceFiscale, depositorFiscalCode(), StringComparison.OrdinalIgnoreCase)) { statusLabel.Text = Texts.Qk(); statusLabel.ForeColor = Theme.Alert; return; }
                // Removes the edited entry by reference first, then any entry with the same fiscal
                // code, and appends the new one at the end. Example: in [A,B], editing A to B's
                // code removes both, leaving [A'].
                if (editedDefender != null) defenders.Remove(editedDefender);
                defenders.RemoveAll(q => string.Equals(q.CodiceFiscale, x.CodiceFiscale, StringComparison.OrdinalIgnoreCase));
                defenders.Add(x);
                // Setting DialogResult closes the modal dialog.
                dialog.DialogResult = DialogResult.OK;
            };
            dialog.Controls.Add(layout); dialog.Controls.Add(buttons);
            // Cancel or closing the dialog returns here, and the list is unchanged because only
            // the confirm handler modifies it.
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            RefreshList();
            Modificato?.Invoke(this, EventArgs.Empty);
            }
            finally { dialog?.Dispose(); }
        }

        void OnAddClick(object? sender, EventArgs e) => EditDefender(null);
        void OnRemoveClick(object? sender, EventArgs e) => Rimuovi();
        /// <summary>
        /// Handled stops further processing of the Delete key after the removal.
        /// </summary>
        void OnListKeyDown(object? sender, KeyEventArgs e) { if (e.KeyCode == Keys.Delete) { Rimuovi(); e.Handled = true; } }
        /// <summary>
        /// Passes the instance itself so the confirm handler can remove it by reference.
        /// </summary>
        void OnListDoubleClick(object? sender, EventArgs e) { if (defenderList.SelectedIndex >= 0) EditDefender(defenders[defenderList.SelectedIndex]); }
        /// <summary>
        /// Matches on fiscal code without regard to case.
        /// </summary>
        bool IsInPanel(DifensoreDeposito defender) => defenders.Any(x => string.Equals(defender.CodiceFiscale, x.CodiceFiscale, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Width is in pixels; with upper set, typed text is forced to upper case.
        /// </summary>
        internal static TextBox CreateTextBox(int larg, bool upper = false) => new TextBox { Width = larg, Font = Theme.Regular(10f), CharacterCasing = upper ? CharacterCasing.Upper : CharacterCasing.Normal };
    }
}
