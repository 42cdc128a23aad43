/*
 * Runs the consultation, signing and filing workflows of the main window. Each entry point first
 * drops a session whose key reports not connected, then loads a consultation with
 * LoadConsultazioneAsync and stops if it yields null. RunConsultazioneAsync uses the cancellation
 * field as its busy flag and disables the action buttons while a query runs. ChooseOfficeAsync
 * routes the office dialog's choice to a new filing, a visibility request or an existing filing.
 * The visibility and new-filing paths pass SignDocumentsCades and the archive to their forms.
 * Settings are saved only once an envelope has been prepared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;
using PctCore;
using PctCore.Dati;
using PctCore.Deposito;

namespace PctDesktop;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows the stato text while the query runs, then shows the string the query returns; every
    /// failure ends up as status text.
    /// </summary>
    private async Task RunConsultazioneAsync(string stato, Func<Consultazione, CancellationToken, Task<string>> interrogazione)
    {
        // A non-null cancellation means a query is already running, so a second call returns at
        // once and only one query runs at a time.
        if (cancellation != null)
        {
            return;
        }
        if (session != null && !session.Collegata)
        {
            DisconnectSession(Texts.KeyDisconnected());
        }
        Consultazione consultazione = await LoadConsultazioneAsync();
        // Returning here, before any control is changed, leaves nothing for the finally block to
        // restore.
        if (consultazione == null)
        {
            return;
        }
        cancellation = new CancellationTokenSource();
        foreach (GlyphButton pulsante in new GlyphButton[] { keyButton, refreshButton, documentButton, officesButton })
        {
            pulsante.Enabled = false;
        }
        stopButton.Visible = true;
        progressBar.Visible = true;
        statusLabel.Text = stato;
        try
        {
            statusLabel.Text = await interrogazione(consultazione, cancellation.Token);
        }
        catch (ChiavettaScollegata ex)
        {
            // A lost key also ends the session, so the next call starts without it.
            DisconnectSession(Texts.KeyDisconnected());
            statusLabel.Text = ex.Message;
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        catch (OperationCanceledException)
        {
            statusLabel.Text = Texts.OperationCancelled();
        }
        catch (ErrorePct ex2)
        {
            statusLabel.Text = Texts.PctErrorPrefix() + ex2.Message;
            // The suggestion is appended only when it is non-empty; otherwise Texts.EmptyValue()
            // is appended.
            MessageBox.Show(this, ex2.Message + (ex2.Suggerimento.Length > 0 ? Texts.SuggestionPrefix() + ex2.Suggerimento : Texts.EmptyValue()), Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        catch (Exception ex3)
        {
            statusLabel.Text = Texts.ErrorPrefix() + ex3.Message;
            MessageBox.Show(this, ex3.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        finally
        {
            // Runs on every outcome, including cancellation. Clearing cancellation lets the next
            // query start, and the case list is refreshed even after an error.
            cancellation.Dispose();
            cancellation = null;
            foreach (GlyphButton pulsante in new GlyphButton[] { keyButton, refreshButton, documentButton, officesButton })
            {
                pulsante.Enabled = true;
            }
            stopButton.Visible = false;
            progressBar.Visible = false;
            RefreshFascicoli();
        }
    }

    /// <summary>
    /// Signs the documents one by one with the current session and returns the results in input
    /// order. A missing consultation is raised as OperationCanceledException, so callers handle it
    /// as a cancellation.
    /// </summary>
    private async Task<IReadOnlyList<byte[]>> SignDocumentsAsync(IReadOnlyList<byte[]> documenti, bool usePades)
    {
        SigningContext context = new SigningContext { Form = this };
        // capturing stays true for the whole signing run; the finally block resets it and clears
        // captured, even when signing throws.
        capturing = true;
        try
        {
            if (session != null && !session.Collegata)
            {
                DisconnectSession(Texts.KeyDisconnected());
            }
            if (await LoadConsultazioneAsync() == null)
            {
                throw new OperationCanceledException();
            }
            context.Session = session;
            List<byte[]> firmati = new List<byte[]>();
            foreach (byte[] documento in documenti)
            {
                // Each input gives one output, so the result has the same count as documenti; an
                // empty input gives an empty list once the consultation has loaded.
                firmati.Add(usePades
                    ? context.Session.FirmaPades(documento, context.AskPin)
                    : context.Session.FirmaCades(documento, context.AskPin));
            }
            return firmati;
        }
        finally
        {
            capturing = false;
            captured = null;
        }
    }

    private async Task RequestVisibilityAsync(Fascicolo fascicolo)
    {
        FilingContext context = new FilingContext { Form = this, Fascicolo = fascicolo };
        await VerifyNotificanteAsync();
        if (session != null && !session.Collegata)
        {
            DisconnectSession(Texts.KeyDisconnected());
        }
        context.Consultation = await LoadConsultazioneAsync();
        if (context.Consultation == null)
        {
            return;
        }
        try
        {
            // UfficioDi can throw for this case; its message is shown and the request stops.
            context.Office = context.Consultation.UfficioDi(context.Fascicolo);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
        }
        TipoAtto tipoAtto = DatiAtto.Visibilita(context.Fascicolo.Registro);
        // A null act type means this registry has no visibility request, and the user is told so.
        if (tipoAtto == null)
        {
            MessageBox.Show(this, Texts.UnsupportedRegistroPrefix() + CaseDeskControl.ToDisplayLabel(context.Fascicolo.Registro) + Texts.UnsupportedRegistroSuffix(), Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }

        using VisibilityRequestForm form = new(context.Fascicolo, context.Office, tipoAtto, settings.AvvocatoPec, settings.AvvocatoNome, settings.Luogo, settings.CreateDepositDefender(), RubricaParti.Carica(archive), archive, context.ResolveFolder, context.LoadCertificateAsync, SignDocumentsCades);
        form.ShowDialog(this);
        (string Registro, ParteCostituita Parte)? parteUsata = form.ParteUsata;
        if (parteUsata.HasValue)
        {
            (string Registro, ParteCostituita Parte) tuple = parteUsata.Value;
            // The address book is loaded again from the archive before the party is recorded and
            // saved.
            RubricaParti rubricaParti = RubricaParti.Carica(archive);
            rubricaParti.Registra(tuple.Parte, tuple.Registro, Texts.PartySourceLabel());
            rubricaParti.Salva(archive);
        }
        // Only a prepared envelope adds the office to settings. The registry is appended only when
        // Registri already holds a list for that office code.
        if (form.BustaPreparata && !settings.Uffici.Contains(context.Office.Codice))
        {
            settings.Uffici.Add(context.Office.Codice);
            if (settings.Registri.TryGetValue(context.Office.Codice, out List<string> value) && !value.Contains(context.Fascicolo.Registro))
            {
                value.Add(context.Fascicolo.Registro);
            }
            settings.Save(archive);
            calendarPanel.LoadSettings();
            statusLabel.Text = context.Office.Descrizione + Texts.OfficeAddedSuffix();
        }
    }

    private async Task ChooseOfficeAsync()
    {
        FascicoloContext context = new FascicoloContext();
        // Without a catalogue the office dialog cannot be built, so the method stops.
        CatalogoUffici catalogoUffici = await LoadCatalogoAsync();
        if (catalogoUffici == null)
        {
            return;
        }
        using FilingDialog dialog = new FilingDialog(catalogoUffici, settings.Uffici);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        Ufficio ufficio = dialog.Ufficio;
        if (ufficio == null)
        {
            return;
        }
        if (dialog.NuovoProcedimento)
        {
            await OpenNewFilingAsync(ufficio, dialog.Registro);
            return;
        }
        context.Fascicolo = new Fascicolo
        {
            Corte = ufficio.Descrizione,
            Registro = dialog.Registro,
            Numero = dialog.Numero,
            Anno = dialog.Anno,
            CodiceUfficio = ufficio.Codice
        };
        if (dialog.Visibilita)
        {
            // A case already in the list that context.IsSameFascicolo matches is used in
            // preference to the newly built one.
            await RequestVisibilityAsync(caseList.Fascicoli.FirstOrDefault(context.IsSameFascicolo) ?? context.Fascicolo);
            return;
        }
        await OpenFilingAsync(caseList.Fascicoli.FirstOrDefault(context.IsSameFascicolo) ?? context.Fascicolo);
    }

    private async Task OpenNewFilingAsync(Ufficio ufficio, string registro)
    {
        NewFilingContext context = new NewFilingContext { Office = ufficio, Form = this, Registro = registro };
        await VerifyNotificanteAsync();
        if (session != null && !session.Collegata)
        {
            DisconnectSession(Texts.KeyDisconnected());
        }
        context.Consultation = await LoadConsultazioneAsync();
        if (context.Consultation == null)
        {
            return;
        }
        // The form is shown modelessly, so the method returns while it stays open; the envelope
        // and close events are handled by the context object.
        context.Component = new NewCaseFilingForm(context.Office, context.Registro, settings.AvvocatoPec, settings.CreateDepositDefender(), RubricaParti.Carica(archive), context.LoadCertificateAsync, SignDocumentsCades, archive, LookupSubject);
        context.Component.BustaFatta += context.OnEnvelopeMade;
        context.Component.FormClosed += context.OnFormClosed;
        context.Component.Show(this);
    }

    /// <summary>
    /// Lazily yields one line per configured office code. A code without a catalogue entry, or any
    /// code when there is no catalogue, yields the code followed by the unknown-office suffix.
    /// Otherwise the line is the short court name, the prompt text and that office's registry codes
    /// joined with the list separator.
    /// </summary>
    private IEnumerable<string> DescribeOffices()
    {
        CatalogoUffici catalogo = TryGetCatalogo();
        foreach (string codice in settings.Uffici)
        {
            Ufficio ufficio = catalogo?.Per(codice);
            if (ufficio == null)
            {
                yield return codice + Texts.UnknownOfficeSuffix();
                continue;
            }

            yield return Testi.CorteBreve(ufficio.Descrizione) + Texts.BrowsePromptMiddle() + string.Join(Texts.ListSeparator(), settings.GetRegistri(ufficio).Select(r => r.Codice));
        }
    }
}
