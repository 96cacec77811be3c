/*
 * Builds the list of vaccinations shown in the form's grid, then sends them one at a time.
 * LoadImmunizations walks the vaccinations returned by an identity finder. For each one it looks
 * up dose names and reads the patient's stored NETVAX history attachment to decide whether it was
 * already sent, and it fills the shared immunizations list behind the grid. Send refreshes that
 * list through ExtractAndShowData. For each exported row it then resolves dose names, lot and
 * expiry, sex code and default site and route, and sends, updates or deletes the row according to
 * its state before saving it. The other methods are small database lookups, and each creates its
 * own storage and connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Batching;
using Beans;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using Newtonsoft.Json;
using Utility;

namespace Immunization.Extraction
{
	internal partial class ImmunizationExtractor : IExtractor
	{
		/// <summary>
		/// Rebuilds the grid contents from scratch. Only items that are a List&lt;Vaccino&gt; are
		/// used; any other item type from the finder is skipped.
		/// </summary>
		private void LoadImmunizations(IIdentityFinder finder)
		{
			int count = 0;
			// The binding source and the immunizations list are both reset here, so the grid shows
			// only this call's results.
			this.extractorForm.ResultsBindingSource.Clear();
			this.extractorForm.ResultsBindingSource.ResumeBinding();
			this.immunizations.Clear();
			this.extractorForm.resultsGrid.DataSource = this.extractorForm.ResultsBindingSource;
			List<string> codes = new List<string>();
			if (this.extractorForm.chkInfluenza.Checked)
			{
				codes.Add("CHIUD");
			}
			if (this.extractorForm.chkPneumo.Checked)
			{
				codes.Add("0073");
				codes.Add("DC23");
				codes.Add("DX23");
				codes.Add("VPN");
				codes.Add("VXP");
				codes.Add("VPM");
				codes.Add("VPC");
				codes.Add("VC13");
				codes.Add("VCN");
				codes.Add("VPX");
			}
			if (this.extractorForm.chkCovid.Checked)
			{
				codes.Add("COVID");
				codes.Add("R1CO");
				codes.Add("R2CO");
				codes.Add("RABCO");
				codes.Add("RMCOV");
			}
			if (this.extractorForm.chkZoster.Checked)
			{
				codes.Add("FZOS");
			}
			// One bad vaccination must not stop the whole load, so each vaccination has its own
			// try block.
			using (List<object>.Enumerator enumerator = finder.GetItems().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					object item = enumerator.Current;
					if (item is List<Vaccino>)
					{
						using (List<Vaccino>.Enumerator vaccineEnumerator = ((List<Vaccino>)item).GetEnumerator())
						{
							while (vaccineEnumerator.MoveNext())
							{
								VaccineMatchContext context = new VaccineMatchContext();
								context.Vaccine = vaccineEnumerator.Current;
								IPaziente patient = null;
								try
								{
									int imageIndex = 0;
									bool inError = false;
									string firstDose = string.Empty;
									string secondDose = string.Empty;
									// The vaccine code packs two dose codes. The first is
									// characters 1-3 and the second is characters 4-6, padded and
									// trimmed. For example, "XAB1CD2" gives "AB1" and "CD2", while
									// a five-character "XAB1C" gives only "C" as the second code.
									// A code shorter than 2 characters leaves both dose names
									// empty.
									string codice = this.GetVaccineCode(context.Vaccine);
									try
									{
										if (codice.Length >= 2)
										{
											string firstCode = codice.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
											firstDose = this.LookupVaccineCode(context.Vaccine.CodiceVaccino, firstCode);
										}
										if (codice.Length >= 5)
										{
											string secondCode = codice.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
											secondDose = this.LookupVaccineCode(context.Vaccine.CodiceVaccino, secondCode);
										}
									}
									catch (Exception)
									{
									}
									patient = this.extractorForm.GetPatientAdapter().GetPatientFromId(context.Vaccine.IdPazienteMw.IdStr);
									JsonReference json = null;
									// The patient's send history is a JSON text attachment, and a
									// patient without one has a null json here.
									Allegato attachment = new AllegatiAdapter(this.extractorForm.ConnectionParams).GetAllegatoByID(patient.IdMw.IdStr, "NETVAX", 0, TipoAllegato.CRONOLOGIA);
									if (attachment != null)
									{
										// Deserialization errors go to the shared handler instead
										// of throwing, so a damaged attachment can leave json or
										// its Data partly filled.
										json = JsonConvert.DeserializeObject<JsonReference>(attachment.Testo, new JsonSerializerSettings
										{
											Error = DelegateCache.Instance.HandleSerializationError
										});
									}
									// When several history entries match this vaccine, the last
									// one wins. A null Data or no match leaves immunization null.
									JsonImmunization immunization = (json != null) ? json.Data?.LastOrDefault(context.MatchesVaccine) : null;
									// A stored immunization id means the vaccination was already
									// sent. Without an id it is marked Da_inviare, and toSend is
									// then true.
									enStati stato = (!string.IsNullOrEmpty(immunization?.ImmunizationId)) ? enStati.Inviato : enStati.Da_inviare;
									bool toSend = string.IsNullOrEmpty(immunization?.ImmunizationId) || stato == enStati.Da_aggiornare;
									string error = immunization?.Error;
									string statoText = stato.ToString();
									ImmunizationView view = new ImmunizationView();
									// Image 0 marks rows still to send; every other state uses
									// image 1.
									view.StatoImg = ((stato == enStati.Da_inviare) ? this.extractorForm.imageList1.Images[imageIndex] : this.extractorForm.imageList1.Images[1]);
									// DataEsecuzione.Value throws when the date is null, and the
									// catch below then skips this vaccination.
									view.DataVaccino = context.Vaccine.DataEsecuzione.Value.ToShortDateString();
									view.Dettaglio = this.extractorForm.imageList1.Images[4];
									view.Nome = string.Concat(new string[]
									{
										patient.Cognome,
										" ",
										patient.Nome
									});
									view.CodiceFiscale = patient.CodiceFiscale;
									view.NomeVaccino = string.Concat(new string[]
									{
										context.Vaccine.Nome,
										" ",
										context.Vaccine.Descrizione,
										" ",
										context.Vaccine.Lotto
									});
									// The second dose name comes first in the displayed text.
									view.Dato = secondDose + " " + firstDose;
									view.Id = immunization?.ImmunizationId;
									view.Stato = statoText;
									view.DaInviare = toSend;
									view.Elimina = this.extractorForm.imageList1.Images[14];
									view.InErrore = inError;
									// The stored error is shown only for rows that still need
									// sending.
									view.Errore = (toSend ? error : string.Empty);
									view.StatoVaccino = stato;
									view.Vaccino = context.Vaccine;
									view.Paziente = patient;
									this.immunizations.Add(view);
									// Any failure above drops the vaccination from the list and
									// shows its error. Examples are a missing patient or a null execution
									// date. The count stays at the number of rows actually added.
									count++;
								}
								catch (Exception ex)
								{
									TopMostMessageBox.Show(ex.Message);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns one of two fixed resource keys, chosen by whether the current user's contract is
		/// Pediatra.
		/// </summary>
		private string GetContractLabel()
		{
			if (this.currentUser.Contratto != TipoContratto.Pediatra)
			{
				return "2022verificaWadsssdpad";
			}
			return "2022verifica111arW2das2537";
		}

		/// <summary>
		/// Returns the two dose columns from the first matching c_modaliVaccini row, or the doses
		/// passed in when no row matches.
		/// </summary>
		private Tuple<string, string> GetRiskCategoryDoses(Vaccino vaccine, Tuple<string, string> doses)
		{
			using (MilleDbStorage milleDbStorage = new MilleDbStorage(this.extractorForm.ConnectionParams))
			{
				DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
				using (DbConnection dbConnection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm.ConnectionParams))
				{
					using (DbCommand dbCommand = dbConnection.CreateCommand())
					{
						// EscapeSql doubles single quotes so the category code fits inside the
						// quoted literal.
						dbCommand.CommandText = "SELECT NModaleMW,NModaleAR FROM c_modaliVaccini WHERE CodiceRischio='" + EscapeSql(vaccine.CodiceCatRischio) + "'";
						using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
						{
							while (dbDataReader.Read())
							{
								doses = new Tuple<string, string>(dbDataReader[0].ToString(), dbDataReader[1].ToString());
								break;
							}
						}
					}
				}
			}
			return doses;
		}

		/// <summary>
		/// Resolves a dose code to its display name. It first matches on both drug code and AIC
		/// code, then on the AIC code alone if that found nothing. When several rows match, the
		/// last one read wins.
		/// </summary>
		private string LookupVaccineCode(string drugCode, string aicCode)
		{
			string name = string.Empty;
			using (MilleDbStorage milleDbStorage = new MilleDbStorage(this.extractorForm.ConnectionParams))
			{
				DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
				using (DbConnection connection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm.ConnectionParams))
				{
					// The connection from CreateConnection may come back closed, so it is opened
					// here before the command runs.
					bool isClosed = connection.State != ConnectionState.Open;
					if (isClosed)
					{
						connection.Open();
					}
					using (DbCommand dbCommand = connection.CreateCommand())
					{
						dbCommand.CommandText = "SELECT NomeAR FROM TCheckCodifaFarmaci WHERE CodiceFarmaco='" + EscapeSql(drugCode) + "' AND CodiceAIC='" + EscapeSql(aicCode) + "'";
						using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
						{
							while (dbDataReader.Read())
							{
								name = dbDataReader[0].ToString();
							}
						}
						bool notFound = string.IsNullOrEmpty(name);
						if (notFound)
						{
							dbCommand.CommandText = "SELECT NomeAR FROM TCheckCodifaFarmaci WHERE CodiceAIC='" + EscapeSql(aicCode) + "'";
							using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
							{
								while (dbDataReader.Read())
								{
									name = dbDataReader[0].ToString();
								}
							}
						}
					}
				}
			}
			// Carets become three underscores and apostrophes four, so neither character reaches
			// the callers' output. An empty name stays empty.
			return name.Replace("^", "___").Replace("'", "____");
		}

		/// <summary>
		/// Looks up the NLuogo text for a module and code. If nothing is found, the database itself
		/// echoes the text "(Non presente in tabella)" followed by the code, so the caller always
		/// gets a readable value.
		/// </summary>
		private string LookupDoseCode(string module, string code)
		{
			string result = string.Empty;
			using (MilleDbStorage milleDbStorage = new MilleDbStorage(this.extractorForm.ConnectionParams))
			{
				DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
				using (DbConnection connection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm.ConnectionParams))
				{
					bool isClosed = connection.State != ConnectionState.Open;
					if (isClosed)
					{
						connection.Open();
					}
					using (DbCommand dbCommand = connection.CreateCommand())
					{
						dbCommand.CommandText = "select NLuogo from TLuogoMw where Modulo='" + EscapeSql(module) + "' AND Codice='" + EscapeSql(code) + "'";
						using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
						{
							while (dbDataReader.Read())
							{
								result = dbDataReader[0].ToString();
							}
						}
						bool notFound = string.IsNullOrEmpty(result);
						if (notFound)
						{
							// The code is escaped because it is embedded in a quoted SELECT
							// literal.
							dbCommand.CommandText = "select '(Non presente in tabella) " + EscapeSql(code) + "'";
							using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
							{
								while (dbDataReader.Read())
								{
									result = dbDataReader[0].ToString();
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the Codice from the first TCodifaVaccini row whose Id matches the vaccine, or an
		/// empty string when there is none. The Id is a number, so it is concatenated without
		/// quotes.
		/// </summary>
		public string GetVaccineCode(Vaccino vaccine)
		{
			using (MilleDbStorage milleDbStorage = new MilleDbStorage(this.extractorForm.ConnectionParams))
			{
				DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
				using (DbConnection dbConnection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm.ConnectionParams))
				{
					using (DbCommand dbCommand = dbConnection.CreateCommand())
					{
						dbCommand.CommandText = "SELECT Codice FROM TCodifaVaccini WHERE Id=" + vaccine.Id + "";
						using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
						{
							while (dbDataReader.Read())
							{
								return dbDataReader[0].ToString();
							}
						}
					}
				}
			}
			return "";
		}

		private string GetDescrizioneRischio(string codice)
		{
			try
			{
				// Codes starting with R2 or RAB are looked up in T_H; every other code is looked
				// up in T_N.
				string table = (codice.StartsWith("R2") || codice.StartsWith("RAB")) ? "T_H" : "T_N";
				using (MilleDbStorage milleDbStorage = new MilleDbStorage(this.extractorForm.ConnectionParams))
				{
					DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
					using (DbConnection dbConnection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm.ConnectionParams))
					{
						using (DbCommand dbCommand = dbConnection.CreateCommand())
						{
							// The first matching description is returned. When no row matches, the
							// method falls through and returns an empty string.
							dbCommand.CommandText = "select NCategoriaRischio from " + table + " WHERE CategoriaRischio='" + EscapeSql(codice) + "'";
							using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
							{
								while (dbDataReader.Read())
								{
									return dbDataReader[0].ToString();
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
			return "";
		}

		/// <summary>
		/// Doubles every single quote for use inside a quoted SQL literal. A null value passes
		/// through as null.
		/// </summary>
		private static string EscapeSql(string value)
		{
			return value?.Replace("'", "''");
		}

		/// <summary>
		/// Counts whole years. For example, a birth on 10 March checked on 9 March sixty years
		/// later gives 60, minus 1 because that birthday has not been reached, so 59.
		/// </summary>
		private static int CalculateAge(DateTime birthDate, DateTime date)
		{
			int age = 0;
			age = date.Year - birthDate.Year;
			bool beforeBirthday = date.Month < birthDate.Month || (date.Month == birthDate.Month && date.Day < birthDate.Day);
			if (beforeBirthday)
			{
				age--;
			}
			return age;
		}

		/// <summary>
		/// Returns true when at least one row failed. hasErrors stays true while the loop runs and
		/// is cleared at the end.
		/// </summary>
		public bool Send()
		{
			try
			{
				// Reloads the rows for the form's date range first. If that fails, the list
				// already loaded is used.
				this.ExtractAndShowData(new DateTime?(this.extractorForm.fromDatePicker.Value), new DateTime?(this.extractorForm.toDatePicker.Value));
			}
			catch (Exception)
			{
			}
			bool hasFailures = false;
			this.hasErrors = true;
			// Only rows that the shared predicate selects for export are processed. Each row has
			// its own try block, so one failure marks hasFailures and the loop moves on.
			foreach (ImmunizationView item in this.immunizations.FindAll(DelegateCache.Instance.IsSentForExport))
			{
				try
				{
					// Keeps the form responsive between rows, since each row makes several
					// database and send calls.
					Application.DoEvents();
					Vaccino vaccine = null;
					string firstDose = string.Empty;
					string secondDose = string.Empty;
					string sexCode = string.Empty;
					string lot = string.Empty;
					string lotExpiry = string.Empty;
					string codice = string.Empty;
					IPaziente paziente = null;
					Tuple<string, string> categoryDoses = new Tuple<string, string>("", "");
					bool hasVaccine = item.Vaccino != null;
					if (hasVaccine)
					{
						vaccine = item.Vaccino;
						codice = this.GetVaccineCode(vaccine);
						paziente = this.extractorForm.GetPatientAdapter().GetPatientFromId(vaccine.IdPazienteMw.IdStr);
						try
						{
							bool hasFirstCode = codice.Length >= 2;
							if (hasFirstCode)
							{
								string firstCode = codice.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
								firstDose = this.LookupVaccineCode(vaccine.CodiceVaccino, firstCode);
							}
							bool hasSecondCode = codice.Length >= 5;
							if (hasSecondCode)
							{
								string secondCode = codice.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
								secondDose = this.LookupVaccineCode(vaccine.CodiceVaccino, secondCode);
							}
						}
						catch (Exception)
						{
						}
						bool noDoses = string.IsNullOrEmpty(firstDose) && string.IsNullOrEmpty(secondDose);
						if (noDoses)
						{
							// When neither packed dose code gives a name, the doses come from the
							// risk-category mapping instead.
							this.ApplyCategoryDoses(vaccine, ref firstDose, ref secondDose, paziente);
						}
						lot = vaccine.Lotto;
						bool hasLot = !string.IsNullOrEmpty(lot);
						if (hasLot)
						{
							// A lot longer than 14 characters carries its expiry after position
							// 14. For example, a 22-character Lotto gives a 14-character lot and
							// an 8-character remainder, which is read as yyyyMMdd and rewritten as
							// dd/MM/yyyy. If that parse fails, the catch below counts the row as
							// failed and skips saving it.
							bool hasLotExpiry = vaccine.Lotto.Length > 14;
							if (hasLotExpiry)
							{
								lot = vaccine.Lotto?.Substring(0, 14).Trim();
								lotExpiry = vaccine.Lotto?.Substring(14).Trim();
								bool hasExpiryText = !string.IsNullOrEmpty(lotExpiry);
								if (hasExpiryText)
								{
									lotExpiry = DateTime.ParseExact(lotExpiry, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
								}
							}
							else
							{
								lot = vaccine.Lotto;
							}
						}
						// The sex code is sent only for male patients, and it is the first
						// character of the vaccine code. For female patients it stays empty.
						bool isMale = paziente.Sesso == Sesso.Maschio;
						if (isMale)
						{
							sexCode = codice;
							bool hasSexCode = sexCode.Length >= 1;
							if (hasSexCode)
							{
								sexCode = sexCode.Substring(0, 1).Trim();
							}
						}
					}
					bool succeeded = false;
					bool resend = false;
					bool siteDefaulted = false;
					bool routeDefaulted = false;
					// A missing site or route is filled with the default only for the send. Both
					// are cleared again before saving, so the stored record keeps them blank.
					bool noSite = vaccine != null && string.IsNullOrEmpty(vaccine.SitoInoculo);
					if (noSite)
					{
						siteDefaulted = true;
						vaccine.SitoInoculo = this.defaultSite;
					}
					bool noRoute = vaccine != null && string.IsNullOrEmpty(vaccine.ViaDiSomministrazione);
					if (noRoute)
					{
						routeDefaulted = true;
						vaccine.ViaDiSomministrazione = this.defaultRoute;
					}
					// Any other state sends nothing and leaves succeeded false, which counts as a
					// failure.
					switch (item.StatoVaccino)
					{
					case enStati.Da_inviare:
						succeeded = this.SendVaccination(item, vaccine, firstDose, secondDose, lot, lotExpiry, paziente, resend, sexCode);
						break;
					case enStati.Da_aggiornare:
						succeeded = this.SubmitVaccination(item, vaccine, firstDose, secondDose, lot, lotExpiry, paziente, resend, sexCode);
						break;
					case enStati.Da_eliminare:
						succeeded = this.DeleteVaccination(item);
						break;
					}
					bool failed = item.InErrore || !succeeded;
					if (failed)
					{
						hasFailures = true;
					}
					if (routeDefaulted)
					{
						vaccine.ViaDiSomministrazione = string.Empty;
					}
					if (siteDefaulted)
					{
						vaccine.SitoInoculo = string.Empty;
					}
					// The row is saved even after a failed send, so its outcome is recorded.
					// categoryDoses is still the empty pair here.
					this.SaveImmunization(item, vaccine, categoryDoses, false, lot);
				}
				catch (Exception)
				{
					hasFailures = true;
				}
				// An optional pause in milliseconds comes from a national resource and is read
				// again for every row. It sits outside the per-row try block, so it also runs
				// after failed rows.
				string delay = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "2022attFisfSarsro23");
				bool hasDelay = !string.IsNullOrEmpty(delay);
				if (hasDelay)
				{
					Thread.Sleep(Convert.ToInt16(delay));
				}
			}
			// After all rows are processed, a sync request row is queued for the current user if
			// sync is enabled.
			bool syncEnabled = this.IsSyncEnabled();
			if (syncEnabled)
			{
				using (SyncQueueDao syncQueueDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
				{
					syncQueueDao.AddRowForNewSync(this.currentUser.IdMw);
				}
			}
			this.hasErrors = false;
			return hasFailures;
		}

		private bool IsSyncEnabled()
		{
			bool enabled;
			using (MilleDbStorage milleDbStorage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
			{
				bool blockSend;
				// TryParse leaves blockSend false when the resource is missing or not a boolean.
				bool.TryParse((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "BlockSendCronologiaTwoseconds"), out blockSend);
				enabled = milleDbStorage.IsSyncEnabled(this.currentUser.IdMw.IdStr, blockSend);
			}
			return enabled;
		}

		/// <summary>
		/// Fills both dose names from the risk category. The mapping table applies first. For the
		/// TA-ET category, ages 60 to 64 override firstDose, and the second dose depends on whether
		/// the age is exactly 60 or above 60. Both values are then turned into display names.
		/// Because they are ref parameters, an exception keeps whatever was already assigned.
		/// </summary>
		private void ApplyCategoryDoses(Vaccino vaccine, ref string firstDose, ref string secondDose, IPaziente patient)
		{
			try
			{
				bool isMapped = this.fieldMappings.ContainsKey(vaccine.CodiceCatRischio);
				if (isMapped)
				{
					firstDose = this.fieldMappings[vaccine.CodiceCatRischio].Item1;
					secondDose = this.fieldMappings[vaccine.CodiceCatRischio].Item2;
				}
				bool isAgeCategory = vaccine.CodiceCatRischio == "TA-ET";
				if (isAgeCategory)
				{
					// For example, ages 60 to 64 give NOTCHM70. Age 60 pairs it with CHMPRI and
					// ages 61 to 64 with CHMCOM. Any other age keeps the mapped values.
					bool atLeast60 = ImmunizationExtractor.CalculateAge(patient.DataNascita, vaccine.DataEsecuzione.Value) >= 60;
					if (atLeast60)
					{
						bool under65 = ImmunizationExtractor.CalculateAge(patient.DataNascita, vaccine.DataEsecuzione.Value) < 65;
						if (under65)
						{
							firstDose = "NOTCHM70";
							bool exactly60 = ImmunizationExtractor.CalculateAge(patient.DataNascita, vaccine.DataEsecuzione.Value) == 60;
							if (exactly60)
							{
								secondDose = "CHMPRI";
							}
							bool over60 = ImmunizationExtractor.CalculateAge(patient.DataNascita, vaccine.DataEsecuzione.Value) > 60;
							if (over60)
							{
								secondDose = "CHMCOM";
							}
						}
					}
				}
				// With an empty drug code the first query matches nothing useful, so the name
				// usually comes from the lookup by AIC code alone.
				firstDose = this.LookupVaccineCode("", firstDose);
				secondDose = this.LookupVaccineCode("", secondDose);
			}
			catch (Exception)
			{
			}
		}
	}
}
