using System;
using MilleExtractor;
using Newtonsoft.Json.Serialization;

namespace Immunization.Extraction
{
	internal partial class ImmunizationExtractor : IExtractor
	{
		/// <summary>A row whose last send left an error text.</summary>
		private static bool HasErrorText(ImmunizationView view)
		{
			return !string.IsNullOrEmpty(view.Errore);
		}

		/// <summary>
		/// The row tests, key selectors and JSON error handlers of the class; the callers create each
		/// delegate once and keep it in the static field next to it.
		/// </summary>
		private sealed class DelegateCache
		{
			public static readonly DelegateCache Instance = new DelegateCache();

			public static EventHandler<ErrorEventArgs> ErrorHandler;
			public static Predicate<JsonImmunization> DeletableFilter;
			public static Func<ImmunizationView, bool> ErrorFilter;
			public static Func<ImmunizationView, bool> NeedsUpdateFilter;
			public static Func<ImmunizationView, bool> PendingSendFilter;
			public static Func<ImmunizationView, string> FiscalCodeSelector;
			public static Func<ImmunizationView, string> VaccineDateSelector;
			public static Func<ImmunizationView, bool> NotSentFilter;
			public static Func<ImmunizationView, bool> SentFlagFilter;
			public static Predicate<ImmunizationView> SentWithoutErrorFilter;
			public static Predicate<ImmunizationView> SentFilter;

			/// <summary>A stored entry that cannot be read is skipped; the rest of the JSON is read.</summary>
			internal void OnDeserializeError(object sender, ErrorEventArgs e)
			{
				e.ErrorContext.Handled = true;
			}

			internal void HandleSerializationError(object sender, ErrorEventArgs e)
			{
				e.ErrorContext.Handled = true;
			}

			internal void IgnoreSerializationError(object sender, ErrorEventArgs e)
			{
				e.ErrorContext.Handled = true;
			}

			internal bool IsMarkedForDeletion(JsonImmunization entry)
			{
				return entry.ToBeDeleted;
			}

			internal bool HasError(ImmunizationView view)
			{
				return view.InErrore;
			}

			internal bool NeedsVaccineUpdate(ImmunizationView view)
			{
				return view.StatoVaccino == enStati.Da_aggiornare;
			}

			internal bool IsPendingSend(ImmunizationView view)
			{
				return view.DaInviare;
			}

			internal string GetFiscalCode(ImmunizationView view)
			{
				return view.CodiceFiscale;
			}

			internal string GetVaccineDate(ImmunizationView view)
			{
				return view.DataVaccino;
			}

			internal bool IsNotSent(ImmunizationView view)
			{
				return view.DaInviare;
			}

			internal bool IsMarkedSent(ImmunizationView view)
			{
				return !view.DaInviare;
			}

			internal bool IsSent(ImmunizationView view)
			{
				return view.StatoVaccino == enStati.Inviato;
			}

			internal bool IsSentWithoutError(ImmunizationView view)
			{
				return view.StatoVaccino == enStati.Inviato && !view.InErrore;
			}

			/// <summary>The rows a send goes through: all but those already sent.</summary>
			internal bool IsSentForExport(ImmunizationView view)
			{
				return view.StatoVaccino != enStati.Inviato;
			}
		}

		/// <summary>The dose being saved in the patient's status attachment.</summary>
		private sealed class ImmunizationState
		{
			public Beans.Vaccino Vaccine;

			/// <summary>An entry written for this dose (entries are keyed by the dose's id).</summary>
			internal bool MatchesVaccineMwId(JsonImmunization entry)
			{
				return entry.MwId == Vaccine.Id;
			}

			internal bool MatchesVaccineId(JsonImmunization entry)
			{
				return entry.MwId == Vaccine.Id;
			}
		}

		/// <summary>The dose being listed, matched with its entry of the status attachment.</summary>
		private sealed class VaccineMatchContext
		{
			public Beans.Vaccino Vaccine;

			internal bool MatchesVaccine(JsonImmunization entry)
			{
				return entry.MwId == Vaccine.Id;
			}
		}

		/// <summary>The lot whose expiry is looked up among the registry's lots.</summary>
		private sealed class LotCodeMatchContext
		{
			public string LotCode;

			internal bool MatchesLotCode(LottiResponse lot)
			{
				return lot.CodiceLotto == LotCode;
			}
		}
	}
}
