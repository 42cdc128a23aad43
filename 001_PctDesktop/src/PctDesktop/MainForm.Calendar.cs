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
			if (!CredentialStore.Collegato)
			{
				MessageBox.Show(this, Texts.Qc(), Text); return false;
			}
			List<(string Codice, bool Località)> uffici;
			try
			{
				statusLabel.Text = Texts.QD();
				uffici = await pathHelper.C();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, Texts.Qd() + ex.Message, Text,
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}

			string? scelto = CalendarPicker.ChooseCalendar(this, uffici, archiveRepository.Calendario);
			// Null means the picker was cancelled; the stored calendar stays unchanged.
			if (scelto == null) return false;

			archiveRepository.Calendario = scelto;
			archiveRepository.CalendarioScelto = true;
			archiveRepository.Save(archive);
			cache.LoadSettings();
			// The empty choice is shown with its own label instead of the raw value.
			statusLabel.Text = Texts.QE() + (scelto == Texts.EmptyValue() ? Texts.LN() : scelto) + Texts.ao();
			return true;
		}

		/// <summary>
		/// Sceglie gli uffici e i registri e li salva nelle impostazioni.
		/// </summary>
		async Task SelectOfficesAsync()
		{
			CatalogoUffici catalogo = await LoadCatalogoAsync();
			if (catalogo == null) return;
			using SelectionForm s = new SelectionForm(catalogo, archiveRepository.Uffici, archiveRepository.Registri);
			if (s.ShowDialog(this) != DialogResult.OK) return;
			archiveRepository.Uffici = s.Scelti.ToList();
			archiveRepository.Registri = s.Registri;
			archiveRepository.Save(archive);
			statusLabel.Text = Texts.Qe() + archiveRepository.Uffici.Count + Texts.ao();
			cache.LoadSettings();
			if (s.CercaInItalia)
				await LoadOffices(catalogo);
		}
		
		/// <summary>
		/// Sincronizza i fascicoli e aggiorna le scadenze.
		/// </summary>
		/// <param name="ShowErrors">Se true mostra sempre il riepilogo e gli errori.</param>
		async Task RunTaskAsync(bool ShowErrors)
		{
			// This flag blocks a second sync while one is running; it is set before the first
			// await, so a click arriving during the sync returns here.
			if (initialized) return; // import già in corso
			if (!CredentialStore.Collegato)
			{
				if (ShowErrors && MessageBox.Show(this, Texts.QF(),
						Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
					mainTabs.SelectedTab = tabOffices;
				return;
			}
			initialized = true;
			statusLabel.Text = Texts.Qf();
			try
			{
				I sum = await pathHelper.A(caseList.Fascicoli.ToList(), archiveRepository);
				statusLabel.Text = Texts.QG() + sum.Creati + Texts.nH() + sum.Aggiornati +
					Texts.nh() + sum.Invariati + Texts.nI() + sum.Tolti + Texts.ni() +
					(sum.Errori.Count > 0 ? Texts.P() + sum.Errori.Count + Texts.Qg() : Texts.ao());
				// Without ShowErrors the summary box appears only when some cases failed.
				if (ShowErrors || sum.Errori.Count > 0)
				{
					MessageBox.Show(this,
						Texts.QH() + sum, Text, MessageBoxButtons.OK,
						sum.Errori.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
				}
			}
			catch (Exception ex)
			{
				statusLabel.Text = Texts.Qh();
				if (ShowErrors)
					MessageBox.Show(this, Texts.QI() + ex.Message, Text,
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			finally
			{
				// Cleared in finally so that a failed sync does not block every later run.
				initialized = false;
				cache.UpdateGoogleStatus();
				// Runs even after an exception, so the deadline view always reflects the case list
				// after an attempt.
				deadlinesView.EnumerateRows(caseList.Fascicoli);
			}
		}
	}
}
