/*
 * Shows notifications in a read-only grid and turns user actions into events for the host form.
 * LoadNotifications fills the grid, matching each notification to one of the passed fascicoli by
 * key. Each row stores its Notifica in Tag, and the double click, open and folder handlers read it
 * back from there. Every button except the folder one only raises an event for the host to handle.
 * ActionPanel is built here but never added to this control, so the caller must place it and make
 * it visible.
 */
using Localization;
using PctCore.Dati;
using PctDesktop;

namespace App.CalendarSync
{
    /// <summary>
    /// Vista dell'elenco delle notifiche, con il fascicolo di riferimento, i destinatari e il loro stato.
    /// Il doppio clic su una riga ne chiede l'apertura.
    /// </summary>
    public sealed class NotificationListControl : UserControl
    {
        /// <summary>
        /// Holds one row per notification, and each row carries its Notifica in Tag.
        /// </summary>
        private readonly DataGridView grid;
        /// <summary>
        /// Shows the row count, which LoadNotifications sets after each reload.
        /// </summary>
        private readonly Label countLabel;

        /// <summary>Barra superiore con i bottoni della vista, nascosta finché il chiamante non la mostra.</summary>
        public readonly FlowLayoutPanel ActionPanel;

        public NotificationListControl()
        {
            grid = new DataGridView();
            countLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(20, 13, 0, 0),
                Font = Theme.Semibold(9.5F),
            };
            ActionPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                WrapContents = false,
                BackColor = Theme.PageBackground,
                Padding = new Padding(12, 12, 12, 2),
                Visible = false,
            };
            Dock = DockStyle.Fill;
            BackColor = Theme.PageBackground;

            grid.Dock = DockStyle.Fill;
            // Read-only rows with single full-row selection, so the current row always stands for
            // exactly one notification.
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            GridStyler.StyleGrid(grid);
            GridBorderPainter.ApplyBorders(grid);
            // Pairs of column name and header text; all but the first column use the same text for
            // both.
            var colonne = new (string Nome, string Testata)[]
            {
                (Texts.je(), Texts.ls()),
                (Texts.di(), Texts.di()),
                (Texts.dK(), Texts.dK()),
                (Texts.FU(), Texts.FU()),
                (Texts.fk(), Texts.fk()),
                (Texts.d(), Texts.d()),
            };
            foreach (var colonna in colonne)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = colonna.Nome,
                    HeaderText = colonna.Testata,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                });
            }

            // Six width weights, one for each column in the order they were added.
            GridStyler.AutoSizeColumns(grid, new float[] { 10, 14, 10, 26, 26, 14 });
            grid.ShowCellToolTips = true;
            grid.CellDoubleClick += OnGridCellDoubleClick;

            var nuova = new GlyphButton(Texts.lT(), PttStile.Glifo.Documento) { Primary = true, Margin = new Padding(4, 4, 4, 4) };
            nuova.Click += OnNewClick;
            var apri = new GlyphButton(Texts.KB(), PttStile.Glifo.Cerca) { Margin = new Padding(4, 4, 4, 4) };
            apri.Click += OnOpenClick;
            var cartella = new GlyphButton(Texts.DY(), PttStile.Glifo.Cartella) { Margin = new Padding(4, 4, 4, 4) };
            cartella.Click += OnFolderClick;
            var senzaFascicolo = new GlyphButton(Texts.lt(), PttStile.Glifo.Documento) { Margin = new Padding(4, 4, 4, 4) };
            senzaFascicolo.Click += OnNewWithoutFascicoloClick;
            var anagrafica = new GlyphButton(Texts.IZ(), PttStile.Glifo.Chiave) { Margin = new Padding(4, 4, 4, 4) };
            anagrafica.Click += OnAnagraficaClick;
            // The order of this list sets the left-to-right order in the flow panel, so the count
            // and the trailing label come after the buttons.
            ActionPanel.Controls.AddRange([
                nuova,
                senzaFascicolo,
                apri,
                cartella,
                anagrafica,
                countLabel,
                new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(20, 13, 0, 0), Text = Texts.lU() },
            ]);
            // The grid sits inside a GroupPanel, which fills the control.
            var riquadro = new GroupPanel { Dock = DockStyle.Fill };
            riquadro.Controls.Add(grid);
            Controls.Add(riquadro);
        }

        /// <summary>Richiesta di creazione di una nuova notifica.</summary>
        public event EventHandler? NuovaRichiesta;

        /// <summary>Richiesta di apertura di una notifica: passa la notifica selezionata.</summary>
        public event EventHandler<Notifica>? ApriRichiesta;

        /// <summary>Richiesta di apertura dell'anagrafica.</summary>
        public event EventHandler? AnagraficaRichiesta;

        /// <summary>Richiesta di creazione di una nuova notifica senza fascicolo.</summary>
        public event EventHandler? NuovaSenzaFascicoloRichiesta;

        /// <summary>
        /// Aggiorna l'elenco, dalla notifica più recente: se il fascicolo della notifica è tra quelli noti ne mostra
        /// ufficio e RG, altrimenti il valore grezzo.
        /// </summary>
        public void LoadNotifications(IEnumerable<Notifica> notifiche, IEnumerable<Fascicolo> fascicoli)
        {
            // Grouping before ToDictionary stops duplicate keys from throwing: with two fascicoli
            // sharing a key, the first one wins.
            var perChiave = fascicoli.GroupBy(f => f.Chiave).ToDictionary(g => g.Key, g => g.First());
            grid.Rows.Clear();
            // This sorts on the raw Creata strings, not on parsed dates.
            var ordinate = notifiche.OrderByDescending(n => n.Creata).ToList();
            foreach (var notifica in ordinate)
            {
                // On a miss, fascicolo stays null, and the fallbacks in the row below take over.
                perChiave.TryGetValue(notifica.Fascicolo, out var fascicolo);
                // Joins each recipient's name, adding a suffix only for recipients in PEC mode.
                var destinatari = string.Join(Texts.P(), notifica.Destinatari.Select(d => d.Nome + (d.Modalita == ModalitaNotifica.PEC ? Texts.QS() : Texts.EmptyValue())));
                // Riepilogo per stato: se più destinatari sono nello stesso stato, col loro numero.
                var stati = string.Join(Texts.P(), notifica.Destinatari.GroupBy(d => d.Stato).Select(g => g.Count() > 1 ? $"{g.Key}{Texts.N()}{g.Count()}{Texts.T()}" : g.Key));
                // The date is reformatted only if Creata parses, and is otherwise shown raw. For
                // an unknown key such as "A|B", the second cell shows "A" and the third shows
                // "A|B". An empty key shows the notification's Ufficio and a fixed text instead.
                var riga = grid.Rows.Add(
                    DateTime.TryParse(notifica.Creata, out var data) ? data.ToString(Texts.s()) : notifica.Creata,
                    fascicolo?.CorteBreve ?? (notifica.Fascicolo.Length == 0 ? notifica.Ufficio : notifica.Fascicolo.Split('|')[0]),
                    fascicolo?.Rg ?? (notifica.Fascicolo.Length == 0 ? Texts.lu() : notifica.Fascicolo),
                    notifica.Oggetto, destinatari, stati);
                grid.Rows[riga].Tag = notifica;
            }
            // Leaves no row highlighted after a reload.
            if (grid.Rows.Count > 0) grid.ClearSelection();
            // One notification gets a dedicated text; any other count, zero included, gets the
            // number followed by a suffix.
            countLabel.Text = ordinate.Count == 1 ? Texts.lv() : $"{ordinate.Count}{Texts.lV()}";
        }

        private void OnGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // A double click on a header gives RowIndex -1, so it is ignored along with rows that
            // have no Notifica.
            if (e.RowIndex >= 0 && grid.Rows[e.RowIndex].Tag is Notifica notifica)
                ApriRichiesta?.Invoke(this, notifica);
        }

        private void OnNewClick(object? sender, EventArgs e) => NuovaRichiesta?.Invoke(this, EventArgs.Empty);

        private void OnOpenClick(object? sender, EventArgs e)
        {
            // Does nothing when there is no current row.
            if (grid.CurrentRow?.Tag is not Notifica notifica) return;
            ApriRichiesta?.Invoke(this, notifica);
        }

        /// <summary>Apre la cartella su disco della notifica selezionata, se esiste.</summary>
        private void OnFolderClick(object? sender, EventArgs e)
        {
            if (grid.CurrentRow?.Tag is not Notifica notifica) return;
            var percorso = notifica.Cartella;
            // An empty path or a folder that no longer exists is ignored without any message.
            if (!string.IsNullOrEmpty(percorso) && Directory.Exists(percorso))
            {
                ShellOpen.Open(percorso);
            }
        }

        private void OnNewWithoutFascicoloClick(object? sender, EventArgs e) => NuovaSenzaFascicoloRichiesta?.Invoke(this, EventArgs.Empty);

        private void OnAnagraficaClick(object? sender, EventArgs e) => AnagraficaRichiesta?.Invoke(this, EventArgs.Empty);
    }
}
