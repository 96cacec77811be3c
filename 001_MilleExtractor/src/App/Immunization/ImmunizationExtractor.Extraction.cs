/*
 * Builds the vaccination rows shown in the extractor form's grid, in one of two modes chosen by
 * the form's only-online checkbox. In local mode a vaccine identity finder collects the selected
 * patient's vaccines for the date range. LoadVaccinations turns each vaccine into a row whose
 * state depends on whether a stored JSON attachment or the vaccine itself already carries an
 * external id. Then a "Da eliminare" row is added for each immunization whose status is not
 * magazine_order, held in attachments of patients linked to the current user's work area. In
 * online mode the service proxy returns the patient's vaccination data as JSON, and each record is
 * listed as already updated. Both paths reset and fill the shared immunizationViews list, then
 * sort it, bind it and update the buttons and totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Batching;
using Beans;
using Microsoft.CSharp.RuntimeBinder;
using MilleBridge;
using MilleBridge.Adapter;
using MilleExtractor;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace App.Immunization
{
	internal partial class ImmunizationExtractor : IExtractor
	{
		/// <summary>
		/// fromDate and toDate are read through .Value only in local mode, so they must be non-null
		/// there; online mode ignores them.
		/// </summary>
		public void ExtractAndShowData(DateTime? fromDate, DateTime? toDate)
		{
			if (!extractorForm.chkOnlyOnline.Checked)
			{
				// The time part is dropped so the finder gets whole days; 14:30 on a day becomes
				// midnight of that day.
				DateTime fromDay = new DateTime(fromDate.Value.Year, fromDate.Value.Month, fromDate.Value.Day);
				DateTime toDay = new DateTime(toDate.Value.Year, toDate.Value.Month, toDate.Value.Day);
				// A new finder is created on each call and kept in ConfigSource; LoadVaccinations
				// clears the list and grid before adding its rows.
				this.ConfigSource = new MilleExtractor.DataExtractors.VacciniExtractor();
				this.ConfigSource.FindIdentities(extractorForm.SelectedPatient, this.currentUser, fromDay, toDay);
				this.LoadVaccinations(this.ConfigSource);
				using (MilleDbStorage milleDbStorage = new MilleDbStorage(extractorForm.ConnectionParams))
				{
					DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
					using (DbConnection dbConnection = extractorForm.CreateConnection(providerFactory, extractorForm.ConnectionParams))
					{
						using (DbCommand dbCommand = dbConnection.CreateCommand())
						{
							// Selects the ids of patients that appear as IMMUNIZATIONS_V1.0 notes
							// in the current user's work area; the user's id is joined into the
							// command text.
							dbCommand.CommandText = "SELECT MW_ID_PAZ FROM LG_PAZIENTI WHERE MW_ID_PAZ IN(SELECT MWIDNOTEPAZIENTE FROM CONNETTORE_AREA_LAVORO WHERE MWTIPONOTA = 'IMMUNIZATIONS_V1.0' AND MWIDAREALAVORO = " + this.currentUser.IdMw.IdStr + ");";
							using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
							{
								while (dbDataReader.Read())
								{
									JsonReference jsonReference = null;
									// The attachment is read by patient id, that note type, index
									// 0 and the base64 summary type.
									Allegato allegatoByID = new AllegatiAdapter(extractorForm.ConnectionParams).GetAllegatoByID(dbDataReader[0].ToString(), "IMMUNIZATIONS_V1.0", 0, TipoAllegato.RiepilogoCartellaBase64);
									if (allegatoByID != null)
									{
										// The error handler marks every deserialization error
										// handled, so bad text gives a partial or null object
										// rather than an exception; a null result or null Data
										// skips the patient.
										jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
										{
											Error = delegate(object sender, ErrorEventArgs err)
											{
												err.ErrorContext.Handled = true;
											}
										});
									}
									if (jsonReference == null || jsonReference.Data == null)
									{
										continue;
									}
									using (List<JsonImmunization>.Enumerator enumerator = jsonReference.Data.FindAll((JsonImmunization x) => x.Status != "magazine_order").GetEnumerator())
									{
										while (enumerator.MoveNext())
										{
											JsonImmunization entry = enumerator.Current;
											// The patient is looked up again for each entry, not
											// once per reader row.
											IPaziente patient = extractorForm.GetPatientAdapter().GetPatientFromId(dbDataReader[0].ToString());
											// These rows join the ones LoadVaccinations already
											// added, dated today and marked to send.
											this.immunizationViews.Add(new ImmunizationView
											{
												StatoImg = extractorForm.imageList1.Images[3],
												DataVaccino = DateTime.Now.ToShortDateString(),
												Dettaglio = null,
												Nome = patient.Cognome + Convert.ToChar(28).ToString() + patient.Nome,
												CodiceFiscale = patient.CodiceFiscale,
												NomeVaccino = entry.ImmuDescription,
												Id = entry.ImmunizationId,
												Stato = "Da eliminare",
												DaInviare = true,
												Elimina = extractorForm.imageList1.Images[14],
												InErrore = false,
												StatoVaccino = enStati.Da_eliminare,
												Paziente = patient
											});
										}
									}
								}
							}
						}
					}
				}
			}
			else
			{
				// LoadVaccinations is not called on this path, so the binding source, list and
				// grid are reset here.
				extractorForm.ResultsBindingSource.Clear();
				extractorForm.ResultsBindingSource.ResumeBinding();
				this.immunizationViews.Clear();
				extractorForm.resultsGrid.DataSource = extractorForm.ResultsBindingSource;
				IPaziente selectedPatient = extractorForm.GetPatientAdapter().GetPatientFromId(extractorForm.SelectedPatient.IdStr);
				// response is dynamic, so the IsNullOrEmpty check is bound at run time; a null or
				// empty response leaves the list empty.
				dynamic response = this.ServiceProxy.GetStringTantumMW(selectedPatient.CodiceFiscale, this.currentUser.CodiceFiscale, this.currentUser.CodiceFiscale, "");
				if (!string.IsNullOrEmpty(response))
				{
					// With NullValueHandling.Ignore, JSON nulls leave the target properties at
					// their defaults.
					List<DatiVaccinali> datiVaccinali = ((DatiVaccinaliExport)JsonConvert.DeserializeObject<DatiVaccinaliExport>(response, new JsonSerializerSettings
					{
						NullValueHandling = NullValueHandling.Ignore
					})).DatiVaccinali;
					using (List<DatiVaccinali>.Enumerator enumerator2 = datiVaccinali.GetEnumerator())
					{
						while (enumerator2.MoveNext())
						{
							DatiVaccinali record = enumerator2.Current;
							try
							{
								// This keeps the form responsive while rows are added. A row that
								// throws is skipped and its error shown.
								Application.DoEvents();
								bool inErrore = false;
								// A null Vaccinazioni list or first item gives an empty first part
								// of NomeVaccino, but an empty list throws on [0], and the catch
								// below skips that record.
								this.immunizationViews.Add(new ImmunizationView
								{
									StatoImg = extractorForm.imageList1.Images[1],
									DataVaccino = record.DataEffettuazione.ToShortDateString(),
									Dettaglio = extractorForm.imageList1.Images[4],
									Nome = selectedPatient.Cognome + Convert.ToChar(28).ToString() + selectedPatient.Nome,
									CodiceFiscale = selectedPatient.CodiceFiscale,
									NomeVaccino = record.Vaccinazioni?[0]?.DescrizioneVaccinazione + " " + record.DescrizioneNomeCommerciale + " L. " + record.CodiceLotto,
									Dato = "",
									Id = record.IdAssociazione,
									Stato = "Aggiornato",
									DaInviare = false,
									Elimina = extractorForm.imageList1.Images[14],
									InErrore = inErrore
								});
							}
							catch (Exception ex)
							{
								Utility.TopMostMessageBox.Show(ex.Message);
							}
						}
					}
				}
			}
			// Rows in error come first, then Da_aggiornare rows, then rows to send, then rows by
			// fiscal code; DataVaccino is compared as its short date text, not as a date.
			this.immunizationViews = this.immunizationViews.OrderByDescending((ImmunizationView x) => x.InErrore).ThenByDescending((ImmunizationView x) => x.StatoVaccino == enStati.Da_aggiornare).ThenByDescending((ImmunizationView x) => x.DaInviare).ThenBy((ImmunizationView x) => x.CodiceFiscale).ThenBy((ImmunizationView x) => x.DataVaccino).ToList<ImmunizationView>();
			extractorForm.ResultsBindingSource.DataSource = this.immunizationViews;
			extractorForm.btnSend.Enabled = (this.immunizationViews.Count > 0);
			// The two counts split every row by DaInviare, so they always add up to the total.
			extractorForm.lblTotali.Text = string.Format("Totali: {0} - Da inviare: {1} - Inviati: {2}", this.immunizationViews.Count.ToString(), this.immunizationViews.Count((ImmunizationView x) => x.DaInviare), this.immunizationViews.Count((ImmunizationView x) => !x.DaInviare));
			extractorForm.btnStampa.Enabled = (this.immunizationViews.Count > 0);
		}

		/// <summary>
		/// Fills immunizationViews from the finder: only items that are sequences of Vaccino are
		/// kept and flattened, and null entries are skipped.
		/// </summary>
		private void LoadVaccinations(IIdentityFinder finder)
		{
			extractorForm.ResultsBindingSource.Clear();
			extractorForm.ResultsBindingSource.ResumeBinding();
			this.immunizationViews.Clear();
			extractorForm.resultsGrid.DataSource = extractorForm.ResultsBindingSource;
			using (List<object>.Enumerator enumerator = finder.GetItems().OfType<IEnumerable<Vaccino>>().SelectMany(vaccines => vaccines).ToList<object>().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Vaccino vaccino = enumerator.Current as Vaccino;
					if (vaccino != null)
					{
						IPaziente iPaziente = null;
						try
						{
							int imageIndex = 0;
							bool InErrore = false;
							string firstCode = string.Empty;
							string secondCode = string.Empty;
							// An exception anywhere in this block drops only this vaccine from the
							// list and shows its error.
							iPaziente = extractorForm.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
							string vaccineCodes = string.Empty;
							// A two-character value such as "ab" gives one dose code, "b", padded
							// to three characters and then trimmed back. A value of at least five
							// characters also gives a second code from index 4; for "abcdefg" the
							// codes are "bcd" and "efg". TrimEnd with an empty array trims
							// trailing white space.
							vaccineCodes = this.GetVaccineCodes(vaccino);
							try
							{
								if (vaccineCodes.Length >= 2)
								{
									string codice_dose = vaccineCodes.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
									firstCode = this.ConvertFromCovidFormat(vaccino.CodiceVaccino, codice_dose);
								}
								if (vaccineCodes.Length >= 5)
								{
									string codice_dose2 = vaccineCodes.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
									secondCode = this.ConvertFromCovidFormat(vaccino.CodiceVaccino, codice_dose2);
								}
							}
							catch (Exception)
							{
							}
							JsonReference jsonReference = null;
							// This attachment has the Covid type and a fixed key, and its text is
							// parsed leniently as above.
							Allegato allegatoByID = new AllegatiAdapter(extractorForm.ConnectionParams).GetAllegatoByID(iPaziente.IdMw.IdStr, "{E609AAE8-793E-450D-A707-35B76E39A9C1}", 0, TipoAllegato.Covid);
							if (allegatoByID != null)
							{
								jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
								{
									Error = delegate(object sender, ErrorEventArgs err)
									{
										err.ErrorContext.Handled = true;
									}
								});
							}
							JsonImmunization jsonImmunization;
							if (jsonReference == null)
							{
								jsonImmunization = null;
							}
							else
							{
								List<JsonImmunization> data = jsonReference.Data;
								if (data == null)
								{
									jsonImmunization = null;
								}
								else
								{
									// When several entries carry this vaccine's id, the last one
									// is used.
									jsonImmunization = data.LastOrDefault((JsonImmunization x) => x.MwId == vaccino.Id);
								}
							}
							// The state is Aggiornato when either the matched entry has an
							// ImmunizationId or the vaccine has an IdEsterno; otherwise it is
							// Da_aggiornare. Given that, toSend below is true exactly when the
							// state is Da_aggiornare.
							enStati enStati = (!string.IsNullOrEmpty((jsonImmunization != null) ? jsonImmunization.ImmunizationId : null) || !string.IsNullOrEmpty(vaccino.IdEsterno)) ? enStati.Aggiornato : enStati.Da_aggiornare;
							bool toSend = !((!string.IsNullOrEmpty((jsonImmunization != null) ? jsonImmunization.ImmunizationId : null) || !string.IsNullOrEmpty(vaccino.IdEsterno)) && enStati != enStati.Da_aggiornare);
							string errorText = (jsonImmunization != null) ? jsonImmunization.Error : null;
							string stato = enStati.ToString();
							// Rows that need no sending show no error text, so the attachment's
							// error appears only on rows still to send.
							if (!toSend)
							{
								InErrore = false;
								errorText = string.Empty;
							}
							List<ImmunizationView> list = this.immunizationViews;
							ImmunizationView item = new ImmunizationView
							{
								StatoImg = ((enStati == enStati.Da_aggiornare) ? extractorForm.imageList1.Images[imageIndex] : extractorForm.imageList1.Images[1]),
								DataVaccino = vaccino.DataEsecuzione.Value.ToShortDateString(),
								Dettaglio = extractorForm.imageList1.Images[4],
								Nome = string.Concat(new string[]
								{
									iPaziente.Cognome,
									Convert.ToChar(28).ToString(),
									iPaziente.Nome
								}),
								CodiceFiscale = iPaziente.CodiceFiscale,
								NomeVaccino = string.Concat(new string[]
								{
									vaccino.Nome,
									" ",
									vaccino.Descrizione,
									" L. ",
									vaccino.Lotto
								}),
								Dato = string.Concat(new string[]
								{
									secondCode,
									"",
									firstCode
								}),
								Id = vaccino.IdEsterno,
								Stato = stato,
								DaInviare = toSend,
								Elimina = extractorForm.imageList1.Images[14],
								InErrore = InErrore,
								Errore = errorText,
								StatoVaccino = enStati,
								Vaccino = vaccino,
								Paziente = iPaziente
							};
							list.Add(item);
						}
						catch (Exception ex)
						{
							Utility.TopMostMessageBox.Show(ex.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns "0" for a Cronico contract and "1" for any other contract type.
		/// </summary>
		private string GetContractCode()
		{
			if (this.currentUser.Contratto == Eu.Dedalus.MilleCommons.Beans.TipoContratto.Cronico)
			{
				return "0";
			}
			return "1";
		}
	}
}
