/*
 * Holds the main form's handlers for choosing a calendar, choosing offices and registers, and
 * syncing cases. The two selection handlers write into the shared settings object, persist it with
 * Save(archive) and then reload calendarPanel. Calendar selection and sync both need the static
 * CredentialStore.Collegato flag to be true. The syncRunning field stops overlapping syncs and is
 * reset in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.CalendarSync;
using Localization;
using PctCore;

namespace PctDesktop
{
	public sealed partial class MainForm : Form
	{
		/// <summary>
		/// Sceglie il calendario e lo salva nelle impostazioni.
		/// </summary>
		async Task<bool> SelectCalendarAsync()
		{
			// When not connected, the method shows a message and returns false, so callers know
			// nothing changed.
			if (!CredentialStore.Collegato)
			{
				MessageBox.Show(this, Texts.Qc(), Text); return false;
			}
			List<(string Codice, bool Località)> calendari;
			// If listing calendars fails, the exception message is shown, false is returned and
			// settings stay untouched.
			try
			{
				statusLabel.Text = Texts.QD();
				calendari = await credentialStore.ElencoCalendariAsync();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, Texts.Qd() + ex.Message, Text,
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}

			string? scelto = CalendarPicker.ChooseCalendar(this, calendari, settings.Calendario);
			// A null result from the picker means the user cancelled.
			if (scelto == null) return false;

			settings.Calendario = scelto;
			settings.CalendarioScelto = true;
			settings.Save(archive);
			calendarPanel.LoadSettings();
			// A choice equal to Texts.EmptyValue() is shown as Texts.LN() rather than as the raw
			// value.
			statusLabel.Text = Texts.QE() + (scelto == Texts.EmptyValue() ? Texts.LN() : scelto) + Texts.ao();
			return true;
		}

		/// <summary>
		/// Sceglie gli uffici e i registri e li salva nelle impostazioni.
		/// </summary>
		async Task SelectOfficesAsync()
		{
			CatalogoUffici catalogo = await LoadCatalogoAsync();
			// A null catalog ends the method without a message.
			if (catalogo == null) return;
			using SelectionForm selezione = new SelectionForm(catalogo, settings.Uffici, settings.Registri);
			if (selezione.ShowDialog(this) != DialogResult.OK) return;
			settings.Uffici = selezione.Scelti.ToList();
			settings.Registri = selezione.Registri;
			settings.Save(archive);
			statusLabel.Text = Texts.Qe() + settings.Uffici.Count + Texts.ao();
			calendarPanel.LoadSettings();
			// The nationwide search runs only after the new selection is saved.
			if (selezione.CercaInItalia)
				await SearchAllItalyAsync(catalogo);
		}
		
		/// <summary>
		/// Sincronizza i fascicoli e aggiorna le scadenze.
		/// </summary>
		/// <param name="showErrors">Se true mostra sempre il riepilogo e gli errori.</param>
		async Task SyncCasesAsync(bool showErrors)
		{
			// A second call made during a sync returns at once, without a message.
			if (syncRunning) return; // import già in corso
			if (!CredentialStore.Collegato)
			{
				if (showErrors && MessageBox.Show(this, Texts.QF(),
						Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
					mainTabs.SelectedTab = tabOffices;
				return;
			}
			syncRunning = true;
			statusLabel.Text = Texts.Qf();
			try
			{
				// ToList passes a copy of the case list, not the live collection.
				EsitoSincronizzazione riepilogo = await credentialStore.SincronizzaAsync(caseList.Fascicoli.ToList(), settings);
				statusLabel.Text = Texts.QG() + riepilogo.Creati + Texts.nH() + riepilogo.Aggiornati +
					Texts.nh() + riepilogo.Invariati + Texts.nI() + riepilogo.Tolti + Texts.ni() +
					(riepilogo.Errori.Count > 0 ? Texts.P() + riepilogo.Errori.Count + Texts.Qg() : Texts.ao());
				// Without showErrors the summary box appears only when some cases failed.
				if (showErrors || riepilogo.Errori.Count > 0)
				{
					MessageBox.Show(this,
						Texts.QH() + riepilogo, Text, MessageBoxButtons.OK,
						riepilogo.Errori.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
				}
			}
			catch (Exception ex)
			{
				// Without showErrors, a failure shows only in the status label.
				statusLabel.Text = Texts.Qh();
				if (showErrors)
					MessageBox.Show(this, Texts.QI() + ex.Message, Text,
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			finally
			{
				// These run even after an exception, so the guard is cleared and the deadlines
				// view is reloaded.
				syncRunning = false;
				calendarPanel.UpdateGoogleStatus();
				deadlinesView.LoadCases(caseList.Fascicoli);
			}
		}
	}
}
