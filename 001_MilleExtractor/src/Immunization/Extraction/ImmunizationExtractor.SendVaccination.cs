/*
 * Sends one vaccination record for a patient through late-bound calls on dynamicHost and writes
 * the outcome into the ImmunizationView row. If the vaccine has no lot expiry, SendVaccination
 * first fetches a lot list, finds the entry whose lot code matches, and stores its expiry on the
 * vaccine. It then resolves a mapped code and an administrative fiscal code and submits 22
 * arguments through one dynamic call. A result that passes two checks is handed to a further
 * method on this extractor, which decides the return value. Any other outcome flags the row as
 * failed and still to be sent, and returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Beans;
using DAO.Millewin;
using Microsoft.CSharp.RuntimeBinder;
using MilleExtractor;
using Newtonsoft.Json;
using RestSharp;

namespace Immunization.Extraction
{
	internal partial class ImmunizationExtractor : IExtractor
	{
		/// <summary>
		/// A custom delegate is needed because the call takes the site, the host and 22 values,
		/// more than the 16 inputs a Func can have.
		/// </summary>
		private delegate object SaveVaccinationFunc(CallSite site, object host, string codiceAsl, string firstDose, string secondDose, string pregressoCovid, string lotCode, string luogo, string codiceIstatLuogo, string sitoInoculo, string viaDiSomministrazione, string codiceCodifa, string sexCode, string fornitoDaAsl, string dataTampone, IPaziente paziente, DateTime dataEsecuzione, DateTime lottoScadenza, string codiceFiscale, string codice, string codiceCodifaRipetuto, string codiceFiscaleRipetuto, string username, string password);

		/// <summary>
		/// Each dynamic call site is created on its first use and kept in a static field, so every
		/// extractor instance reuses the same binding.
		/// </summary>
		private static class CallSiteCache
		{
			public static CallSite<Func<CallSite, object, string, string, string, string, string, dynamic>> BuildUrlCallSite;

			public static CallSite<Func<CallSite, object, string, dynamic>> GetMemberCallSite;

			public static CallSite<SaveVaccinationFunc> CreateRecordCallSite;

			public static CallSite<Func<CallSite, Type, object, dynamic>> ConvertTypeCallSite;

			public static CallSite<Func<CallSite, ImmunizationExtractor, ImmunizationView, Vaccino, object, dynamic>> MatchVaccineCallSite;
		}

		/// <summary>
		/// Returns the dynamically invoked method's verdict when the host's reply is accepted;
		/// otherwise it marks the view as failed and returns false.
		/// </summary>
		private bool SendVaccination(ImmunizationView view, Vaccino vaccine, string firstDose, string secondDose, string lot, string lotExpiry, IPaziente patient, bool resend, string sexCode)
		{
			// The context carries the lot code for two uses: as the predicate for List.Find and as
			// the lot argument of the record call.
			LotCodeMatchContext lotCodeMatch = new LotCodeMatchContext();
			lotCodeMatch.LotCode = lot;
			string swabDate = string.Empty;
			// A swab date is sent only when PregressoCovid equals one fixed value; it is read in
			// one exact format and rewritten in another with the invariant culture.
			if (vaccine.PregressoCovid == StringResources.StringDecoder.GetText(1026082460 ^ 1026095366))
			{
				DateTime parsedSwabDate;
				// If parsing fails, swabDate is left empty.
				if (DateTime.TryParseExact(vaccine.TamponeCovid, StringResources.StringDecoder.GetText(~-1987624560 ^ 1987620099), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedSwabDate))
					swabDate = parsedSwabDate.ToString(StringResources.StringDecoder.GetText(-449916207 ^ -645818748 ^ 1018102877));
			}
			// The expiry is looked up only when the vaccine has none, so a known expiry is never
			// overwritten.
			if (vaccine.LottoScadenza == null)
			{
				if (CallSiteCache.BuildUrlCallSite == null)
				{
					CallSiteCache.BuildUrlCallSite = CallSite<Func<CallSite, object, string, string, string, string, string, dynamic>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, StringResources.StringDecoder.GetText(-414577081 >> 2 ^ -103627865), null, typeof(ImmunizationExtractor), new CSharpArgumentInfo[]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
					}));
				}
				// The host is called with a prefix joined to the user's CodiceAsl, the vaccine
				// code, the form credentials and an empty string, and the reply is used as a
				// RestResponse.
				RestResponse response = CallSiteCache.BuildUrlCallSite.Target(CallSiteCache.BuildUrlCallSite, (object)this.dynamicHost, StringResources.StringDecoder.GetText(unchecked(-212670490 + 390110933) ^ 177456873) + ((IPdsUser)this.currentUser).CodiceAsl, vaccine.CodiceCodifa, this.extractorForm.username, this.extractorForm.password, string.Empty);
				// The reply is deserialized only when its content contains a fixed marker.
				if (response.Content.Contains(StringResources.StringDecoder.GetText(824046174 ^ 824029698)))
				{
					try
					{
						// Null JSON values are ignored; the first lot accepted by MatchesLotCode
						// supplies DataScadenza, and any exception here is caught, leaving
						// LottoScadenza null.
						DateTime dataScadenza = JsonConvert.DeserializeObject<List<LottiResponse>>(response.Content, new JsonSerializerSettings
						{
							NullValueHandling = NullValueHandling.Ignore
						}).Find(lotCodeMatch.MatchesLotCode).DataScadenza;
						vaccine.LottoScadenza = dataScadenza;
					}
					catch (Exception)
					{
					}
				}
			}
			if (CallSiteCache.GetMemberCallSite == null)
			{
				CallSiteCache.GetMemberCallSite = CallSite<Func<CallSite, object, string, dynamic>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, StringResources.StringDecoder.GetText(1296118472 << 4 ^ -736933766), null, typeof(ImmunizationExtractor), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
				}));
			}
			// The host maps CodiceCodifa to a second code, which goes into the codice slot of the
			// record call.
			string mappedCode = CallSiteCache.GetMemberCallSite.Target(CallSiteCache.GetMemberCallSite, (object)this.dynamicHost, vaccine.CodiceCodifa);
			dynamic result = null;
			// A per-nation resource is read first; when it is null or empty, the current user's
			// CodiceFiscale is used, or "" when that is null too.
			string administrativeFiscalCode = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation(StringResources.StringDecoder.GetText(-1788264668 << 2 ^ 1436872738), StringResources.StringDecoder.GetText(unchecked(1874045711 - 1509116340) ^ 364912941));
			if (string.IsNullOrEmpty(administrativeFiscalCode))
			{
				administrativeFiscalCode = (((IPdsUser)this.currentUser).CodiceFiscale ?? "");
			}
			try
			{
				if (CallSiteCache.CreateRecordCallSite == null)
				{
					CallSiteCache.CreateRecordCallSite = CallSite<SaveVaccinationFunc>.Create(Binder.InvokeMember(CSharpBinderFlags.None, StringResources.StringDecoder.GetText(-950076429 ^ -950092987), null, typeof(ImmunizationExtractor), new CSharpArgumentInfo[]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}.Concat(Enumerable.Repeat(CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null), 22))));
				}
				// Each dose string has one substring removed, and a null dose stays null. Luogo
				// sends a fixed string only for DomicilioPaziente. FornitoDaAsl sends one string
				// when true and another when false or null. Missing dates become
				// default(DateTime). The fiscal code and CodiceCodifa are each passed twice.
				result = CallSiteCache.CreateRecordCallSite.Target(CallSiteCache.CreateRecordCallSite, (object)this.dynamicHost, ((IPdsUser)this.currentUser).CodiceAsl, firstDose?.Replace(StringResources.StringDecoder.GetText(1550022866 ^ 1550009554), ""), secondDose?.Replace(StringResources.StringDecoder.GetText(unchecked(41300812 - 127308084) ^ -86008290), ""), vaccine.PregressoCovid ?? "", lotCodeMatch.LotCode, (vaccine.Luogo == LuogoEsecuzioneVaccino.DomicilioPaziente) ? StringResources.StringDecoder.GetText(583919670 ^ 583915436) : "", vaccine.CodiceIstatLuogoVaccinazione, vaccine.SitoInoculo, vaccine.ViaDiSomministrazione, vaccine.CodiceCodifa, sexCode, (vaccine.FornitoDaAsl == true) ? StringResources.StringDecoder.GetText(1103725019 ^ 1103740481) : StringResources.StringDecoder.GetText(1445282058 ^ 1445296348), swabDate, patient, vaccine.DataEsecuzione ?? default(DateTime), vaccine.LottoScadenza ?? default(DateTime), administrativeFiscalCode, mappedCode, vaccine.CodiceCodifa, administrativeFiscalCode, this.extractorForm.username, this.extractorForm.password);
			}
			catch (Exception ex)
			{
				// On an exception, result stays null. The row shows image 2 from imageList1 and
				// the exception message, and the later steps then end with a return of false.
				view.StatoImg = this.extractorForm.imageList1.Images[2];
				view.Errore = ex.Message;
				view.InErrore = true;
			}
			if (CallSiteCache.ConvertTypeCallSite == null)
			{
				CallSiteCache.ConvertTypeCallSite = CallSite<Func<CallSite, Type, object, dynamic>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, StringResources.StringDecoder.GetText(1238438599 >> 3 ^ 154802834), null, typeof(ImmunizationExtractor), new CSharpArgumentInfo[]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			// A static member of string is invoked on the result, and its negation decides,
			// together with the marker check, whether the reply counts as accepted.
			dynamic isEmpty = CallSiteCache.ConvertTypeCallSite.Target(CallSiteCache.ConvertTypeCallSite, typeof(string), (object)result);
			if (!isEmpty && !((string)result).Contains(StringResources.StringDecoder.GetText(1689820287 ^ 1689836681)))
			{
				if (CallSiteCache.MatchVaccineCallSite == null)
				{
					// InvokeSimpleName binds to a method of this extractor that receives the view,
					// the vaccine and the raw result.
					CallSiteCache.MatchVaccineCallSite = CallSite<Func<CallSite, ImmunizationExtractor, ImmunizationView, Vaccino, object, dynamic>>.Create(Binder.InvokeMember(CSharpBinderFlags.InvokeSimpleName, StringResources.StringDecoder.GetText(-1450788476 >> 3 ^ -181365192), null, typeof(ImmunizationExtractor), new CSharpArgumentInfo[]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				// The dynamic return value becomes this method's bool result.
				return CallSiteCache.MatchVaccineCallSite.Target(CallSiteCache.MatchVaccineCallSite, this, view, vaccine, (object)result);
			}
			// The reply text has one substring removed before it is shown. It is null when the
			// call threw.
			string errorText = ((string)result)?.Replace(StringResources.StringDecoder.GetText(2086403107 << 6 ^ 385828918), "");
			// A non-null reply clears any earlier error, so an empty errorText leaves Errore blank
			// rather than stale.
			if (result != null)
			{
				view.Errore = "";
			}
			if (!string.IsNullOrEmpty(errorText))
			{
				// A fixed prefix is put before the remaining reply text.
				view.Errore = StringResources.StringDecoder.GetText(873585685 ^ 873587995) + errorText;
			}
			view.InErrore = true;
			view.StatoImg = this.extractorForm.imageList1.Images[2];
			// DaInviare stays true, so the row is still marked for sending after a failure.
			view.DaInviare = true;
			return false;
		}
	}
}
