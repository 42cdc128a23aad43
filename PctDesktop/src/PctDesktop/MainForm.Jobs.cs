/*
 * Nested helper classes of MainForm that hold the state for background jobs run against a
 * Consultazione. The caller fills each job's public or internal fields first, because the methods
 * dereference them without null checks. Each async method then does the remote work, writes
 * progress to the form's status label and returns a summary string built from Texts.
 * CachedDelegates keeps shared lambdas so the LINQ queries in these jobs do not allocate them on
 * every call.
 */
using App.CalendarSync;
using Localization;
using PctCore;
using PctCore.Dati;
using StudioDesk.Scadenze;

namespace PctDesktop;

public sealed partial class MainForm : Form
{
	private sealed partial class DepositQuery {
		internal Fascicolo selectedFascicolo;
		internal Evento selectedEvento;
		internal MainForm owner;
		internal DepositoMinistero ministryDeposit;

		/// <summary>La cartella dove salvare i documenti dell'evento (per la finestra dei documenti).</summary>
		internal string ResolveFolder (IWin32Window w) => owner.ResolveEventFolder (w, selectedFascicolo, selectedEvento);

		/// <summary>
		/// Needs selectedFascicolo and selectedEvento set beforehand. Keeps the fetched deposit in
		/// ministryDeposit so it can be read after the returned date-and-file-count text is shown.
		/// </summary>
		internal async Task<string> QueryDepositAsync (Consultazione consultazione, CancellationToken stop) {
			ministryDeposit = await consultazione.DepositoAsync (selectedFascicolo, selectedEvento.IdDocumento, stop);

			return $"{Texts.DepositDatePrefix ()}{ministryDeposit.DataDeposito}{Texts.BrowsePromptMiddle ()}{ministryDeposit.File.Count ()}{Texts.DepositFilesSuffix ()}";
		}
	}

	/// <summary>Le piccole funzioni passate alle query LINQ, create una volta.</summary>
	private sealed class CachedDelegates {
		/// <summary>
		/// One shared instance; the delegate fields are created once and reused by every query that
		/// uses them.
		/// </summary>
		public static readonly CachedDelegates Instance = new ();
		public readonly Func<KeyValuePair<string, string>, bool> FileExists = kv => File.Exists (kv.Value);
		public readonly Func<KeyValuePair<string, string>, string> GetPairKey = kv => kv.Key;
		public readonly Func<Evento, bool> HasDocument = e => e.IdDocumento != null;
		public readonly Func<Evento, string> GetDocumentId = e => e.IdDocumento!;
		public readonly Func<IGrouping<string, Evento>, Evento> GetFirstEvento = g => g.First ();
		/// <summary>
		/// A year that does not parse counts as 0, so in a descending sort a case with "2021" ranks
		/// above one whose year is empty or not numeric.
		/// </summary>
		public readonly Func<Fascicolo, int> ParseYear = f => int.TryParse (f.Anno, out int anno) ? anno : 0;
		public readonly Func<Ufficio, bool> HasRegistri = u => Consultazione.Registri (u).Count > 0;
		public readonly Func<Ufficio, string> GetGlCode = u => u.CodiceGL;
		public readonly Func<Ufficio, string> GetOfficeName = u => u.Descrizione;
		public readonly Func<Ufficio, int> CountRegistri = u => Consultazione.Registri (u).Count;
	}

	private sealed class FileDownloadJob {
		public Fascicolo Case;
		public MainForm Form;
		public string DestinationFolder;

		internal async Task<string> DownloadFilesAsync (Consultazione consultazione, CancellationToken stop) {
			// With no documents loaded yet, the file list is fetched first and Case is replaced by
			// the returned object, so later steps read the filled-in case.
			if (Case.Documenti.Count == 0) {
				Case = await consultazione.ElencoFileAsync (Case, stop);
			}

			// Ids of files already downloaded for this case, counting only entries whose saved
			// path still exists on disk, so a deleted file is fetched again. A case with no
			// archive entry yields an empty set.
			var scaricati = Form.archive.Scaricati ().TryGetValue (Case.Chiave, out var scaricatiCausa) ? scaricatiCausa.Where (CachedDelegates.Instance.FileExists).Select (CachedDelegates.Instance.GetPairKey).ToHashSet () : new HashSet<string> ();
			// Events without a document id are dropped, and events sharing an id are grouped with
			// only the first kept, so a deposit referenced by several events is downloaded once.
			// Each file still missing is paired with its event, which names its subfolder.
			var depositiDaScaricare = Case.Eventi.Where (CachedDelegates.Instance.HasDocument)
				.GroupBy (CachedDelegates.Instance.GetDocumentId)
				.Select (CachedDelegates.Instance.GetFirstEvento)
				.SelectMany (evento => Case.FileDeposito (evento.IdDocumento).Where (documento => !scaricati.Contains (documento.Id)).Select (documentoDaScaricare => (Evento: evento, File: documentoDaScaricare)))
				.ToList ();
			var depositiFalliti = 0;
			var depositiDaScaricareAttuali = 0;

			foreach (var (eventoDeposito, fileDeposito) in depositiDaScaricare) {
				// Cancellation is checked before each file and ends the loop with an exception,
				// skipping the folder opening and summary.
				stop.ThrowIfCancellationRequested ();
				Form.statusLabel.Text = $"{Texts.DownloadProgressPrefix ()}{++depositiDaScaricareAttuali}{Texts.ProgressOf ()}{depositiDaScaricare.Count}{Texts.BrowsePromptMiddle ()}{(fileDeposito.NomeFile.Length > 0 ? fileDeposito.NomeFile : fileDeposito.Id)}";

				// Only ErrorePct is caught and counted; any other exception stops the whole job.
				try {
					await consultazione.ScaricaAsync (Case, fileDeposito.Id, false, Path.Combine (DestinationFolder, Consultazione.NomeCartellaDeposito (eventoDeposito)), stop, true, fileDeposito.NomeFile);
				} catch (ErrorePct) {
					depositiFalliti++;
				}
			}

			// The destination folder is opened even when nothing was downloaded.
			OpenFolder (DestinationFolder);

			// With 5 files to fetch and 2 failures the text reports 3 downloaded plus the failure
			// count 2; with nothing to fetch it reports that there are no new files.
			return depositiDaScaricare.Count != 0
				? $"{Case.CorteBreve}{Texts.CaseSeparator ()}{Case.Rg}{Texts.BrowsePromptMiddle ()}{depositiDaScaricare.Count - depositiFalliti}{Texts.DownloadedFilesSuffix ()}" + (depositiFalliti <= 0 ? Texts.NoFailures () : $"{Texts.FailedPrefix ()}{depositiFalliti}{Texts.FailedSuffix ()}")
				: Case.CorteBreve + Texts.CaseSeparator () + Case.Rg + Texts.NoNewFilesSuffix ();
		}
	}

	private sealed class AgendaEntryBuilder {
		public MainForm Form;
		public Fascicolo Case;

		internal string BuildAgendaBody (VoceAgenda voce) {
			// Several placeholder keys map to the same value, so the template in settings can use
			// either form; the agenda line is formatted once per key that uses it.
			return Texts.AgendaBodyPrefix () + CalendarExport.ApplyPlaceholders (Form.settings.TitoloEvento, new Dictionary<string, string> {
				[Texts.PlaceholderFirstEmpty ()] = Texts.EmptyValue (),
				[Texts.PlaceholderCourtShort ()] = CalendarExport.PersonalizedOrDefault (Case.Corte, Form.settings.SigleUffici),
				[Texts.PlaceholderCourt ()] = Case.Corte,
				[Texts.PlaceholderSecondEmpty ()] = Texts.EmptyValue (),
				[Texts.PlaceholderRg ()] = Case.Rg,
				[Texts.PlaceholderPlaintiff ()] = Case.Proponente,
				[Texts.PlaceholderDefendant ()] = Case.Resistente,
				[Texts.PlaceholderParties ()] = Case.Parti,
				[Texts.PlaceholderAgenda ()] = CaseAgenda.FormatAgendaLine (voce),
				[Texts.PlaceholderThirdEmpty ()] = Texts.EmptyValue (),
				[Texts.PlaceholderCourtShortAlt ()] = CalendarExport.PersonalizedOrDefault (Case.Corte, Form.settings.SigleUffici),
				[Texts.PlaceholderCourtAlt ()] = Case.Corte,
				[Texts.PlaceholderPlaintiffAlt ()] = Case.Proponente,
				[Texts.PlaceholderDefendantAlt ()] = Case.Resistente,
				[Texts.PlaceholderAgendaAlt ()] = CaseAgenda.FormatAgendaLine (voce),
				[Texts.PlaceholderActivity ()] = CaseAgenda.FormatAgendaLine (voce),
			});
		}

		internal void Refresh () {
			// The refresh is started without being awaited, so this returns before the deadlines
			// view is updated.
			Form.RefreshDeadlinesViewAsync ();
		}
	}

	private sealed class DeadlineUpdateJob {
		public MainForm Form;
		public List<Ufficio> Offices;

		internal void ShowStatus (string messaggio) {
			Form.statusLabel.Text = messaggio;
		}

		internal async Task<string> UpdateDeadlinesAsync (Consultazione consultazione, CancellationToken stop) {
			// Progress<T> posts ShowStatus to the context captured here, so the status label is
			// updated from that context.
			var aggiornamento = new Progress<string> (ShowStatus);
			// A full read is requested when the last complete read time is missing, unparseable or
			// older than 7 days; a read 10 days ago gives true.
			bool letturaNotturna = DateTime.TryParse (Form.archive.Letture ().UltimaCompleta, out var ultimaLettura) ? ultimaLettura < DateTime.Now.AddDays (-7) : true;

			if (letturaNotturna) {
				Form.statusLabel.Text = Texts.FullReadNotice ();
			}

			var esito = await consultazione.AggiornaScadenzeAsync (Offices, Form.settings.Giorni, aggiornamento, stop, Form.settings.GetRegistri, Form.settings.GiorniStorico, letturaNotturna);

			// The timestamp is saved only for a full read that was not cancelled, so an
			// interrupted full read is repeated next time.
			if (letturaNotturna && !stop.IsCancellationRequested) {
				var letture = Form.archive.Letture ();

				letture.UltimaCompleta = DateTime.Now.ToString (Texts.TimestampFormat ());
				Form.archive.SalvaLetture (letture);
			}

			DateTime oggi = DateTime.Today;
			// Cases kept by HasPendingEvents, those with a hearing today or later first, then by
			// year, newest first.
			var fascicoli = Form.archive.Fascicoli ().Where (HasPendingEvents).OrderByDescending (fascicolo => fascicolo.Udienze ().Any (udienza => udienza.Data >= oggi)).ThenByDescending (CachedDelegates.Instance.ParseYear).ToList ();
			var avvisi = new List<string> (esito.Avvisi);
			var fascicoliAttuali = 0;

			foreach (var fascicolo in fascicoli) {
				stop.ThrowIfCancellationRequested ();
				Form.statusLabel.Text = $"{Texts.UpdateProgressPrefix ()}{++fascicoliAttuali}{Texts.ProgressOf ()}{fascicoli.Count}{Texts.BrowsePromptMiddle ()}{fascicolo.CorteBreve}{Texts.CaseSeparator ()}{fascicolo.Rg}";

				// A failure on one case becomes a warning and the loop moves on to the next case.
				try {
					await consultazione.AggiornaFascicoloAsync (fascicolo, stop, false);
				} catch (ErrorePct eccezione) {
					avvisi.Add ($"{fascicolo.CorteBreve}{Texts.CaseSeparator ()}{fascicolo.Rg}{Texts.BrowsePromptMiddle ()}{eccezione.Message}");
				}
			}

			if (avvisi.Count > 0) {
				// At most the first 15 warnings are shown, joined into one message box.
				MessageBox.Show (Form, Texts.WarningsHeader () + string.Join (Texts.WarningSeparator (), avvisi.Take (15)), Form.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}

			return $"{Texts.UpdateSummaryPrefix ()}{DateTime.Now.ToString (Texts.DateTimeFormat ())}{Texts.BrowsePromptMiddle ()}{esito.Fascicoli}{Texts.SummaryCasesSuffix ()}{Form.settings.Giorni}{Texts.SummaryDaysSuffix ()}{fascicoli.Count}{Texts.SummaryHearingsSuffix ()}{esito.Novita.Count}{Texts.SummaryNewsSuffix ()}";
		}
	}

	private sealed class CaseUpdateJob {
		public Fascicolo Case;

		internal async Task<string> UpdateCaseAsync (Consultazione consultazione, CancellationToken stop) {
			// Unlike the batch loop, errors here are not caught and reach the caller.
			await consultazione.AggiornaFascicoloAsync (Case, stop, true);

			return Case.CorteBreve + Texts.CaseSeparator () + Case.Rg + Texts.CaseUpdatedSuffix ();
		}
	}

	private sealed partial class CaseMatcher {
		public Fascicolo Case;
		public Func<Fascicolo, bool> Predicate;

		internal bool IsSameCase (Fascicolo fascicolo) {
			// Cases match by Chiave, so two distinct objects for the same case are treated as
			// equal.
			return fascicolo.Chiave == Case.Chiave;
		}
	}
}
