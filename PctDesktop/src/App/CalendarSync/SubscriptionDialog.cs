using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using PctDesktop;
using PttStile;
using Texts = Localization.Texts;

namespace App.CalendarSync
{
    /// <summary>
    /// Finestra dell'abbonamento: stato della licenza, accesso e registrazione presso il server
    /// licenze, piani in vendita, acquisto e dati di fatturazione.
    /// </summary>
    /// <remarks>
    /// Licenza is set only from a server answer with Consentito, and only then does the dialog close
    /// with OK; a refusal stays on screen and the dialog stays open.
    /// </remarks>
    public sealed class SubscriptionDialog : Form
    {
        // Campi di Dettagli nella risposta del catalogo.
        private const string ChiavePiani = "Piani";
        private const string ChiaveCodice = "Codice";
        private const string ChiaveDescrizione = "Descrizione";

        private readonly LicenseManager abbonamento;
        private readonly Label esito = new() { Name = "esito", AutoSize = false, Height = 40, Dock = DockStyle.Bottom, ForeColor = Theme.Alert, Padding = new Padding(16, 4, 16, 0) };
        private readonly Label messaggioPiani = new() { Name = "messaggioPiani", AutoSize = true, MaximumSize = new Size(320, 0), ForeColor = Theme.Muted, Margin = new Padding(0, 6, 0, 6) };
        private readonly ListBox piani = new() { Name = "piani", Width = 320, Height = 220 };
        private readonly List<string> codiciPiani = new();
        private readonly TextBox email = Casella("email"), password = Casella("password"), nome = Casella("nome", 180), cognome = Casella("cognome", 180),
            codiceFiscale = Casella("codiceFiscale"), partitaIva = Casella("partitaIva"), sdiOPec = Casella("sdiOPec"), studio = Casella("studio"),
            indirizzo = Casella("indirizzo", 300), cap = Casella("cap", 70), comune = Casella("comune", 170), provincia = Casella("provincia", 40);
        private readonly CheckBox accetta = new() { Name = "accettaCondizioni", Text = Texts.AcceptConditionsLabel(), AutoSize = true };
        private readonly CheckBox approva = new() { Name = "approvaClausole", Text = Texts.ApproveClausesLabel(), AutoSize = true };
        private readonly Panel contenuto = new() { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly FlowLayoutPanel colonnaPiani = new() { Dock = DockStyle.Right, Width = 360, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12, 14, 12, 0), BackColor = Theme.PageBackground };

        /// <summary>Licenza concessa dal server in questa finestra, null finché non c'è.</summary>
        public License? Licenza { get; private set; }

        /// <summary>
        /// stato is the last answer of the server (identity or catalogue), null for an unregistered
        /// installation; its Messaggio is shown at the top.
        /// </summary>
        public SubscriptionDialog(LicenseManager abbonamento, OperationResult? stato)
        {
            this.abbonamento = abbonamento;
            Text = Texts.Iz();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 640);
            BackColor = Color.White;
            Font = Theme.Regular(9.5f);

            var messaggio = new Label
            {
                Name = "messaggio", Text = stato?.Messaggio ?? string.Empty, Dock = DockStyle.Top, AutoSize = false, Height = 48,
                Padding = new Padding(16, 12, 16, 0), Font = Theme.Semibold(10f), ForeColor = stato is { Consentito: true } ? Theme.Success : Theme.Alert, BackColor = Theme.PageBackground
            };

            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(16, 14, 16, 0), Location = Point.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            void Riga(string testo, params Control[] controlli)
            {
                int riga = layout.RowCount++;
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(new Label { Text = testo, AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 9, 8, 0) }, 0, riga);
                var fila = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 3, 0, 0) };
                foreach (Control controllo in controlli)
                {
                    controllo.Margin = new Padding(controllo.Margin.Left, 0, 8, 0);
                    fila.Controls.Add(controllo);
                }
                layout.Controls.Add(fila, 1, riga);
            }

            email.Text = abbonamento.Email;
            password.UseSystemPasswordChar = true;
            codiceFiscale.CharacterCasing = CharacterCasing.Upper;
            codiceFiscale.MaxLength = 16;
            cap.MaxLength = 5;
            provincia.MaxLength = 2;
            provincia.CharacterCasing = CharacterCasing.Upper;
            var accedi = new GlyphButton(Texts.LoginButton(), Glifo.Chiave) { Name = "accedi", Primary = true };
            var registra = new GlyphButton(Texts.RegisterButton(), Glifo.Verifica) { Name = "registra" };

            // Accesso: email e password bastano; la registrazione usa gli stessi due campi.
            Riga(Texts.EmailLabel(), email);
            Riga(Texts.PasswordLabel(), password, accedi);
            Riga(Texts.Jh(), cognome, nome);
            Riga(Texts.CB(), codiceFiscale);
            Riga(Texts.VatNumberLabel(), partitaIva);
            Riga(Texts.SdiOrPecLabel(), sdiOPec);
            Riga(Texts.StudioLabel(), studio);
            Riga(Texts.JI(), indirizzo);
            Riga(Texts.Ji(), cap, comune, provincia);
            Riga(string.Empty, accetta);
            Riga(string.Empty, approva);
            Riga(string.Empty, registra);
            contenuto.Controls.Add(layout);

            // Piani, acquisto e dati di fatturazione.
            var acquista = new GlyphButton(Texts.BuyButton(), Glifo.Carta) { Name = "acquista", Enabled = false };
            var fatturazione = new GlyphButton(Texts.BillingDataButton(), Glifo.Documento) { Name = "fatturazione" };
            colonnaPiani.Controls.Add(messaggioPiani);
            colonnaPiani.Controls.Add(piani);
            var bottoniPiani = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            bottoniPiani.Controls.Add(acquista);
            bottoniPiani.Controls.Add(fatturazione);
            colonnaPiani.Controls.Add(bottoniPiani);

            var chiudi = new GlyphButton(Texts.CancelLabel(), Glifo.Esci) { Name = "chiudi", DialogResult = DialogResult.Cancel };
            var azioni = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 4, 12, 10) };
            azioni.Controls.Add(chiudi);

            // The Fill panel goes in first so the docked edges take their space before it fills the rest.
            Controls.Add(contenuto);
            Controls.Add(colonnaPiani);
            Controls.Add(messaggio);
            Controls.Add(esito);
            Controls.Add(azioni);
            CancelButton = chiudi;

            piani.SelectedIndexChanged += (_, _) => acquista.Enabled = piani.SelectedIndex >= 0;
            accedi.Click += async (_, _) =>
            {
                // Empty required fields are refused before anything is sent.
                if (email.Text.Trim().Length == 0 || password.Text.Length == 0) { esito.Text = Texts.rG(); return; }
                await Esegui(() => abbonamento.Accedi(email.Text.Trim(), password.Text));
            };
            registra.Click += async (_, _) =>
            {
                var dati = new RegistrationRequest(nome.Text.Trim(), cognome.Text.Trim(), email.Text.Trim(), codiceFiscale.Text.Trim(), partitaIva.Text.Trim(),
                    sdiOPec.Text.Trim(), studio.Text.Trim(), indirizzo.Text.Trim(), accetta.Checked, approva.Checked,
                    cap.Text.Trim(), comune.Text.Trim(), provincia.Text.Trim(), password.Text);
                // Nome, cognome, email, codice fiscale e password are required, and both the
                // conditions and the clauses must be accepted.
                if (dati.Nome.Length == 0 || dati.Cognome.Length == 0 || dati.Email.Length == 0 || dati.CodiceFiscale.Length == 0
                    || dati.Password.Length == 0 || !dati.AccettaCondizioni || !dati.ApprovaClausole)
                {
                    esito.Text = Texts.rG();
                    return;
                }
                await Esegui(() => abbonamento.Registra(dati));
            };
            acquista.Click += async (_, _) =>
            {
                if (piani.SelectedIndex >= 0) await Esegui(() => abbonamento.Acquista(codiciPiani[piani.SelectedIndex]));
            };
            fatturazione.Click += (_, _) =>
            {
                // ConfigDialog shows the fiscal code and edits the billing fields; the server
                // decides whether they are accepted.
                var dati = new Dictionary<string, string> { [Texts.Cb()] = codiceFiscale.Text.Trim() };
                using var finestra = new ConfigDialog(Texts.BillingDataButton(), dati, async valori =>
                {
                    OperationResult risposta = await abbonamento.SalvaFatturazione(valori);
                    return risposta.Consentito ? null : risposta.Messaggio;
                });
                finestra.ShowDialog(this);
            };

            // The plans come with the state when the main window passes the catalogue; otherwise
            // they are asked for once the dialog is shown.
            if (stato?.Dettagli?[ChiavePiani] is not null) MostraPiani(stato);
            else Shown += async (_, _) =>
            {
                OperationResult catalogo = await abbonamento.catalogo();
                if (!IsDisposed) MostraPiani(catalogo);
            };
        }

        /// <summary>
        /// Runs a request with the inputs disabled. Only an answer with Consentito sets Licenza and
        /// closes with OK; a refusal shows its message.
        /// </summary>
        private async Task Esegui(Func<Task<OperationResult>> richiesta)
        {
            contenuto.Enabled = colonnaPiani.Enabled = false;
            esito.Text = string.Empty;
            OperationResult risposta = await richiesta();
            if (IsDisposed) return;
            if (risposta.Consentito)
            {
                Licenza = new License(true, risposta.Messaggio, abbonamento.A(risposta));
                DialogResult = DialogResult.OK;
                return;
            }
            esito.ForeColor = Theme.Alert;
            esito.Text = risposta.Messaggio;
            contenuto.Enabled = colonnaPiani.Enabled = true;
        }

        /// <summary>Mostra il messaggio del catalogo e, se il server li concede, i piani.</summary>
        private void MostraPiani(OperationResult catalogo)
        {
            piani.Items.Clear();
            codiciPiani.Clear();
            messaggioPiani.Text = catalogo.Messaggio;
            messaggioPiani.ForeColor = catalogo.Consentito ? Theme.Muted : Theme.Alert;
            if (!catalogo.Consentito || catalogo.Dettagli?[ChiavePiani] is not JsonArray elenco) return;
            foreach (JsonNode? piano in elenco)
            {
                codiciPiani.Add(piano?[ChiaveCodice]?.ToString() ?? string.Empty);
                piani.Items.Add(piano?[ChiaveDescrizione]?.ToString() ?? string.Empty);
            }
        }

        private static TextBox Casella(string nome, int larghezza = 240) => new() { Name = nome, Width = larghezza };
    }
}
