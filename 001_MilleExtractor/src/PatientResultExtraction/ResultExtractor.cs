/*
 * Lists exam results that carry an out-of-range code for a date range in the host form's grid,
 * sends new ones to a remote portal as reviews or deletes portal reviews marked for removal, and
 * keeps each patient's sync state in a JSON attachment. Init stores the user and form and connects
 * the runtime-bound portal client. ExtractAndShowData fills items either from the local database
 * (LoadBatchResults plus deletion rows) or, with the online-only box checked, from the portal's
 * own list. Send walks the rows flagged DaInviare, and SaveResultToAttachment and
 * LoadJsonReference write and read the per-patient "DatiArmadioWeb" attachment that ties each exam
 * to its portal request Id and error text. The items list is shared by the grid, Send and Stampa,
 * so extraction must run before sending or printing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Batching;
using Beans;
using Beans.Interface;
using DAO;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Utility;
using ExtractionResults;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MiMr1HZVobs6QCutHU0;
using Newtonsoft.Json;
using Utility;

namespace PatientResultExtraction
{
	/// <summary>
	/// Plugged into the host extractor form; Init must run first because parentForm, currentUser
	/// and portalClient are only set there and every other method dereferences them.
	/// </summary>
	internal class ResultExtractor : MilleExtractor.IExtractor
	{
		/// <summary>
		/// Appended to a row's saved error text. Both load paths skip any saved entry whose Error
		/// already contains this text, so appending it hides that entry from every later
		/// extraction.
		/// </summary>
		private static readonly string AlreadySentNote = "ed è già stata inviata ad armadioweb.com." + Environment.NewLine + Environment.NewLine + "Per cambiare lo stato della prenotazione accedere sul portale armadioweb.com";

		/// <summary>
		/// The path is kept for Init, which passes it to ConnectToPortal to pick the portal client
		/// type.
		/// </summary>
		public ResultExtractor(string pluginPath)
		{
			this.items = new List<ExtractionResult>();
			this.pluginPath = pluginPath;
		}

		/// <summary>
		/// Both dates must have values, since each path reads .Value. The list is rebuilt from
		/// scratch on every call and then sorted.
		/// </summary>
		public virtual void ExtractAndShowData(DateTime? dateFrom, DateTime? dateTo)
		{
			if(!this.parentForm.chkOnlyOnline.Checked)
			{
				// Only the date part is kept, so a value of 15:30 on some day becomes 00:00 on
				// that day.
				DateTime start = new DateTime(dateFrom.Value.Year, dateFrom.Value.Month, dateFrom.Value.Day);
				DateTime end = new DateTime(dateTo.Value.Year, dateTo.Value.Month, dateTo.Value.Day);
				this.identityFinder = new AccertamentiQuery();
				this.identityFinder.FindIdentities(this.parentForm.SelectedPatient, this.currentUser, start, end);
				// LoadBatchResults clears items first, so the deletion rows added below are
				// appended after the exam rows.
				this.LoadBatchResults(this.identityFinder);
				using(MilleDbStorage mdb = new MilleDbStorage(this.parentForm.ConnectionParams))
				{
					DbProviderFactory providerFactory = mdb.ProviderFactory;
					using(DbConnection connection = this.parentForm.CreateConnection(providerFactory, this.parentForm.ConnectionParams))
					{
						using(DbCommand dbCommand = connection.CreateCommand())
						{
							// Finds patients of this doctor that have attachments with the MilleEsa
							// (as SaveResultToAttachment writes, "MilleEsaWeb_SCS") or MilleVax
							// references.
							dbCommand.CommandText = "SELECT DISTINCT ID_PAZIENTE FROM ALLEGATI WHERE ID_MEDICO = " + this.currentUser.IdMw.IdStr + " and (riferimento like 'MilleEsa%' or riferimento like 'MilleVax%') ";
							using(DbDataReader reader = dbCommand.ExecuteReader())
							{
								while(reader.Read())
								{
									// Only entries flagged ToBeDeleted become deletion rows. A
									// patient with no readable attachment gives none.
									foreach(MilleExtractor.JsonGeneric jsonGeneric in this.LoadJsonReference(reader[0].ToString())?.Data?.FindAll((MilleExtractor.JsonGeneric d) => d.ToBeDeleted) ?? new List<MilleExtractor.JsonGeneric>())
									{
										bool? flag;
										// An entry already stamped with AlreadySentNote was
										// reported before and gets no row.
										if(jsonGeneric?.Error != null)
										{
											flag = jsonGeneric?.Error?.Contains(AlreadySentNote);
											if(flag != null && flag.Value)
											{
												continue;
											}
										}
										// The patient is looked up again for each entry, using the
										// id from the query row.
										IPaziente paziente = this.parentForm.GetPatientAdapter().GetPatientFromId(reader[0].ToString());
										ExtractionResult orderItem = new ExtractionResult
										{
											StatoImg = this.parentForm.imageList1.Images[3],
											Data = "",
											Telefono = jsonGeneric.CustomData,
											Nome = paziente.Cognome + " " + paziente.Nome,
											CodiceFiscale = paziente.CodiceFiscale,
											Risultato = jsonGeneric.CheckData,
											Id = jsonGeneric.Id,
											Errore = jsonGeneric.Error,
											pdf = this.parentForm.imageList1.Images[16],
											StatoDescrizione = "Cancellato",
											DaInviare = true
										};
										orderItem.Elimina = this.parentForm.imageList1.Images[14];
										orderItem.InErrore = false;
										// Da_eliminare is the state Send checks to call the
										// portal's delete for this row.
										orderItem.Stato = MilleExtractor.enStati.Da_eliminare;
										orderItem.Paziente = paziente;
										this.items.Add(orderItem);
										// A portal error starting with "Review Cancelled " gets
										// the note appended and is saved at once, so the check
										// above skips this entry on the next extraction; the row
										// itself still shows in this run.
										if(jsonGeneric?.Error != null)
										{
											flag = jsonGeneric?.Error?.StartsWith("Review Cancelled ");
											if(flag != null && flag.Value)
											{
												orderItem.Errore = orderItem.Errore + AlreadySentNote;
												// Passing no exam means the attachment entry is
												// matched by portal Id alone.
												this.SaveResultToAttachment(orderItem, null);
											}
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
				// The online path resets the binding and the list itself, because LoadBatchResults
				// is not called here.
				this.parentForm.ResultsBindingSource.Clear();
				this.parentForm.ResultsBindingSource.ResumeBinding();
				this.items.Clear();
				this.parentForm.resultsGrid.DataSource = this.parentForm.ResultsBindingSource;
				try
				{
					// Dates go to the portal as yyyyMMdd, and the user's tax code fills both user
					// arguments.
					List<Dictionary<string, string>> list = this.portalClient.DoPatientListFromToWithData(dateFrom.Value.ToString("yyyyMMdd"), dateTo.Value.ToString("yyyyMMdd"), this.currentUser.CodiceFiscale, this.currentUser.CodiceFiscale);
					if(list != null)
					{
						foreach(Dictionary<string, string> dictionary in list)
						{
							try
							{
								// Keeps the window responsive while many rows are built.
								Application.DoEvents();
								bool inError = false;
								// Each dictionary must hold every key read below; a missing key
								// throws, and the empty catch drops only that row.
								ExtractionResult orderItem = new ExtractionResult
								{
									StatoImg = this.parentForm.imageList1.Images[1],
									Data = dictionary["DATA"],
									Nome = dictionary["COGNOME"].Trim() + " " + dictionary["NOME"].Trim(),
									CodiceFiscale = dictionary["CODICE_FISCALE"],
									Telefono = dictionary["NREQUEST"],
									Risultato = dictionary["RISULTATO_MW"],
									Id = dictionary["REQUEST_ID"],
									pdf = this.parentForm.imageList1.Images[16],
									StatoDescrizione = "Inviato",
									DaInviare = false
								};
								orderItem.Elimina = this.parentForm.imageList1.Images[14];
								orderItem.InErrore = inError;
								orderItem.Errore = "";
								orderItem.Stato = MilleExtractor.enStati.Inviato;
								// Online rows have no exam or patient, so GridCellClick and Send
								// skip them for actions that need those.
								orderItem.Dati = null;
								orderItem.Paziente = null;
								this.items.Add(orderItem);
							}
							catch(Exception)
							{
							}
						}
					}
				}
				catch(Eu.Dedalus.MilleCommons.Utility.MefException ex)
				{
					// The PIN error also deletes the stored PIN; all three error types lock the
					// stored password and clear the client's Pincode, then the exception is
					// rethrown to the form.
					if(ex.ErrorType == MefErrorType.CodiceRicettaRetry1Of3_Amp_4 || ex.ErrorType == MefErrorType.CodiceRicettaFailed1Of3_Timeout_8 || ex.ErrorType == MefErrorType.HsmPinCodeNotValid_15A)
					{
						if(ex.ErrorType == MefErrorType.HsmPinCodeNotValid_15A)
						{
							EncryptedCredentialsWrapper.DeletePin("RestApi_armadioweb.com", string.Empty, this.currentUser);
						}
						EncryptedCredentialsWrapper.LockPassword("RestApi_armadioweb.com", this.currentUser.CodiceFiscale, this.currentUser);
						this.portalClient.Pincode = null;
					}
					throw ex;
				}
				catch(Exception ex2)
				{
					throw ex2;
				}
			}
			// Both paths end here: the list is sorted by InErrore, then items still to
			// send, then name. Binding, the send button, the total and the print button all follow
			// the sorted list.
			this.items = (from ord in this.items
						  orderby ord.InErrore descending, ord.DaInviare descending, ord.Nome
						  select ord).ToList<ExtractionResult>();
			this.parentForm.ResultsBindingSource.DataSource = this.items;
			this.parentForm.btnSend.Enabled = (this.items.Count > 0);
			this.parentForm.lblTotali.Text = "Totali: " + this.items.Count<ExtractionResult>().ToString();
			this.parentForm.btnStampa.Enabled = (this.items.Count > 0);
		}

		/// <summary>
		/// Reads page 0 of the patient's "DatiArmadioWeb" Referto attachment and deserializes its
		/// JSON. Every serializer error is marked handled, so unreadable members are skipped rather
		/// than failing the load. Returns null when the patient has no such attachment.
		/// </summary>
		internal MilleExtractor.JsonGenericReference LoadJsonReference(string patientId)
		{
			MilleExtractor.JsonGenericReference result = null;
			Allegato allegatoByID = new AllegatiAdapter(this.parentForm.ConnectionParams).GetAllegatoByID(patientId, "DatiArmadioWeb", 0, TipoAllegato.Referto);
			if(allegatoByID != null)
			{
				result = JsonConvert.DeserializeObject<MilleExtractor.JsonGenericReference>(allegatoByID.Testo, new JsonSerializerSettings
				{
					Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
					{
						ev.ErrorContext.Handled = true;
					}
				});
			}
			return result;
		}

		/// <summary>
		/// Builds one row per exam with a non-empty out-of-range code. Only batches that are
		/// List&lt;Accertamento&gt; are read; other batch types are ignored.
		/// </summary>
		internal virtual void LoadBatchResults(IIdentityFinder finder)
		{
			this.parentForm.ResultsBindingSource.Clear();
			this.parentForm.ResultsBindingSource.ResumeBinding();
			this.items.Clear();
			this.parentForm.resultsGrid.DataSource = this.parentForm.ResultsBindingSource;
			foreach(object batch in finder.GetItems())
			{
				if(batch is List<Accertamento>)
				{
					List<Accertamento> list = (List<Accertamento>)batch;
					if(list != null)
					{
						foreach(Accertamento accertamento in list)
						{
							if(!string.IsNullOrEmpty(accertamento.CodiceMwRisultatoFuoriNorma))
							{
								IPaziente paziente = null;
								// Any exception while building a row, such as a missing
								// registration date or patient, drops just that exam.
								try
								{
									int imageIndex = 0;
									bool inError = false;
									paziente = this.parentForm.GetPatientAdapter().GetPatientFromId(accertamento.IdPazienteMw.IdStr);
									// LastOrDefault picks the latest saved entry for this exam
									// when several match.
									var jsonGeneric = this.LoadJsonReference(accertamento.IdPazienteMw.IdStr)?.Data?.LastOrDefault((MilleExtractor.JsonGeneric d) => d.MwId == accertamento.Id);
									// A saved entry with a portal Id makes the row Inviato; no
									// entry or an empty Id makes it Da_inviare.
									MilleExtractor.enStati enStati = (string.IsNullOrEmpty(jsonGeneric?.Id) ? MilleExtractor.enStati.Da_inviare : MilleExtractor.enStati.Inviato);
									bool? flag4;
									if(jsonGeneric?.Error != null)
									{
										flag4 = jsonGeneric?.Error?.Contains(AlreadySentNote);
										if(flag4 != null && flag4.Value)
										{
											continue;
										}
									}
									ExtractionResult item = new ExtractionResult
									{
										StatoImg = ((enStati == MilleExtractor.enStati.Da_inviare) ? this.parentForm.imageList1.Images[imageIndex] : this.parentForm.imageList1.Images[1])
									};
									item.Data = accertamento.DataRegistrazione.Value.ToString("yyyyMMdd");
									item.Nome = paziente.Cognome + " " + paziente.Nome;
									item.CodiceFiscale = paziente.CodiceFiscale;
									// Sent rows show the number stored at send time; unsent rows
									// take the patient's mobile. KeepDigits turns "(012) 345" into
									// "012345".
									item.Telefono = ((enStati == MilleExtractor.enStati.Inviato) ? ResultExtractor.KeepDigits(jsonGeneric?.CustomData) : ResultExtractor.KeepDigits(paziente.Cellulare));
									// Code "1" means out of range; any other non-empty code is
									// read as within limits.
									item.Risultato = ((accertamento.CodiceMwRisultatoFuoriNorma == "1") ? "Riferito fuori norma" : "Riferito nei limiti");
									item.Id = jsonGeneric?.Id;
									item.pdf = (string.IsNullOrEmpty(jsonGeneric?.Id) ? this.parentForm.imageList1.Images[16] : this.parentForm.imageList1.Images[12]);
									item.StatoDescrizione = enStati.ToString();
									// The state here is only ever Da_inviare or Inviato, so
									// DaInviare ends up true exactly when there is no portal Id.
									item.DaInviare = ((!string.IsNullOrEmpty(jsonGeneric?.Id) && enStati != MilleExtractor.enStati.Da_aggiornare) ? false : true);
									item.Elimina = this.parentForm.imageList1.Images[14];
									item.InErrore = inError;
									item.Errore = jsonGeneric?.Error;
									item.Stato = enStati;
									item.Dati = accertamento;
									item.Paziente = paziente;
									this.items.Add(item);
									bool? flag5;
									// A "Review Active and Published" error is marked with the
									// note and saved, so the exam is hidden from later
									// extractions.
									if(jsonGeneric?.Error != null)
									{
										flag5 = jsonGeneric?.Error?.StartsWith("Review Active and Published");
										if(flag5 != null && flag5.Value)
										{
											item.Errore = item.Errore + AlreadySentNote;
											this.SaveResultToAttachment(item, accertamento);
										}
									}
								}
								catch(Exception)
								{
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Acts on the clicked column's name, compared in lower case.
		/// </summary>
		public void GridCellClick(int columnIndex)
		{
			if(this.parentForm.resultsGrid.Columns[columnIndex].Name.ToLower() == "no")
			{
				// The row comes from the first selected cell, not from the click position.
				int rowIndex = this.parentForm.resultsGrid.SelectedCells[0].RowIndex;
				ExtractionResult ord = (ExtractionResult)this.parentForm.resultsGrid.Rows[rowIndex].DataBoundItem;
				// Online rows have no patient, so they cannot be re-extracted.
				if(ord.Paziente == null)
				{
					return;
				}
				if(TopMostMessageBox.Show("Eliminare i risultati di " + ord.Nome + "?\n\nATTENZIONE\n\n é stata attivata la modalità DEBUG", "Eliminare", MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					// Narrows extraction to this patient and reruns it, which also reloads any
					// deletion rows for them.
					this.parentForm.SelectedPatient = ord.Paziente.IdMw;
					this.parentForm.radioButton2.Checked = true;
					this.parentForm.radioButton2.Text = ord.Nome ?? "";
					this.parentForm.btnEstrai_Click(null, null);
				}
			}
			// Matches the column SetGUI names "Risultato".
			if(this.parentForm.resultsGrid.Columns[columnIndex].Name.ToLower() == "risultato")
			{
				int rowIndex = this.parentForm.resultsGrid.SelectedCells[0].RowIndex;
				ExtractionResult ord = (ExtractionResult)this.parentForm.resultsGrid.Rows[rowIndex].DataBoundItem;
				if(!string.IsNullOrEmpty(ord.Id))
				{
					// Only rows built from a local exam carry one; online rows have null Dati and
					// open nothing.
					Accertamento accertamento = (Accertamento)ord.Dati;
					if(accertamento != null)
					{
						// The exam Id is sent hex-encoded, and the page is opened through the
						// shell in the default browser.
						ProcessStartInfo processStartInfo = new ProcessStartInfo("https://www.armadioweb.com/PortaleMedici/cache/redirect.php?" + string.Concat(new string[]
						{
							"REQ=MES&USER=",
							this.currentUser.IdMw.IdEsa,
							"&PATIENT=",
							ord.Paziente.IdMw.IdEsa,
							"&REQ_ID=",
							Eu.Dedalus.MilleCommons.Beans.Beans.GenericExtensionMethods.StringToHex(accertamento.Id),
							"&FROM_EXTERNAL_SOURCE=1"
						}));
						processStartInfo.WindowStyle = ProcessWindowStyle.Normal;
						processStartInfo.CreateNoWindow = false;
						processStartInfo.UseShellExecute = true;
						processStartInfo.RedirectStandardError = false;
						Process.Start(processStartInfo);
					}
				}
			}
		}

		/// <summary>
		/// The user and form are stored before connecting, because ConnectToPortal reads both.
		/// </summary>
		public void Init(IUser user, MilleExtractor.frmExtractor form)
		{
			this.currentUser = user;
			this.parentForm = form;
			this.ConnectToPortal(this.GetPluginPath());
			TopMostMessageBox.Show("Estrazione Eleggibilità Certificati Covid", "Eleggibilità", MessageBoxButtons.OK);
		}

		public string GetPluginPath()
		{
			return this.pluginPath;
		}

		/// <summary>
		/// Loads the client type by reflection from a DLL path relative to the working directory.
		/// "ArmadioWeb" gets a client logged in with username and password only; any other name
		/// gets one logged in with username, password, PIN and proxy. Any failure is swallowed, so
		/// portalClient may stay null or not logged in, and later portal calls then throw into the
		/// callers' catch blocks.
		/// </summary>
		private void ConnectToPortal(string pluginName)
		{
			try
			{
				X509Certificate2 certificate;
				if(pluginName == "ArmadioWeb")
				{
					Type type = Assembly.LoadFrom("dll\\PortalePazientiArmadioWeb.dll").GetType("SYyoCHMF69JC4V5zqDC.q7toxadtjAiOfs72oqq");
					this.portalClient = Activator.CreateInstance(type);
					Beans.Credenziali credenziali = EncryptedCredentialsWrapper.GetCredenziali("Eligibilitacns_armadioweb.com", false, this.currentUser.IdMw.IdStr, out certificate, "120");
					string password = credenziali.Password;
					string username = credenziali.Username;
					this.portalClient.GetType().InvokeMember("do7UZzgFfr", BindingFlags.InvokeMethod, null, this.portalClient, new object[]
					{
						username,
						password
					});
				}
				else
				{
					Type type = Assembly.LoadFrom("dll\\PortalePazientiArmadioWeb.dll").GetType("SYyoCHMF69JC4V5zqDC.puiEyHfPCSIU5P5fivW");
					this.portalClient = Activator.CreateInstance(type);
					Beans.Credenziali credenziali = EncryptedCredentialsWrapper.GetCredenziali("RestApi_armadioweb.com", true, this.currentUser.IdMw.IdStr, out certificate, "120");
					string password = credenziali.Password;
					string username = credenziali.Username;
					string pincode = credenziali.Pincode;
					WebProxy proxy = MillepatPorting.GetProxy(this.parentForm.ConnectionParams);
					this.portalClient.GetType().InvokeMember("do7UZzgFfr", BindingFlags.InvokeMethod, null, this.portalClient, new object[]
					{
						username,
						password,
						pincode,
						proxy
					});
				}
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// A null text makes the LINQ query throw, and the catch turns that into an empty string.
		/// </summary>
		public static string KeepDigits(string text)
		{
			string result;
			try
			{
				result = new string((from c in text
									 where char.IsDigit(c)
									 select c).ToArray<char>());
			}
			catch(Exception)
			{
				result = "";
			}
			return result;
		}

		/// <summary>
		/// Returns true when at least one processed row ended in error. Only Da_inviare rows with
		/// no Id are inserted and Da_eliminare rows are deleted; other flagged rows are just saved
		/// again.
		/// </summary>
		public virtual bool Send()
		{
			bool result = false;
			// The list is filtered once, so changes to DaInviare made during the loop do not alter
			// which rows are visited.
			List<ExtractionResult> list = this.items.FindAll((ExtractionResult l) => l.DaInviare);
			foreach(ExtractionResult orderItem in list)
			{
				Accertamento accertamento = null;
				try
				{
					// Lets the UI repaint between portal calls.
					Application.DoEvents();
					accertamento = (Accertamento)orderItem.Dati;
					MilleExtractor.enStati stato = orderItem.Stato;
					if(stato == MilleExtractor.enStati.Da_inviare)
					{
						if(string.IsNullOrEmpty(orderItem.Id))
						{
							string valoreNormale = accertamento.ValoreNormale;
							string contatto = string.Empty;
							string data = string.Empty;
							string ora = string.Empty;
							if(!string.IsNullOrEmpty(valoreNormale))
							{
								// ValoreNormale line 1 gives the text up to the first tab. Line 2
								// gives a first word and the rest after the first space. A missing
								// line, tab or space leaves the part empty, so its default applies.
								string firstLine = GetLineAt(valoreNormale, 1);
								// Math.Max turns IndexOf's -1 into 0, so Substring(0, 0) yields an
								// empty string instead of throwing.
								contatto = firstLine?.Substring(0, Math.Max(0, firstLine.IndexOf("\t")));
								string secondLine = GetLineAt(valoreNormale, 2);
								data = secondLine?.Substring(0, Math.Max(0, secondLine.IndexOf(" ")));
								// With no space IndexOf gives -1, so ora takes the whole second
								// line: "abc" gives data "" and ora "abc".
								ora = secondLine?.Substring(secondLine.IndexOf(" ") + 1);
							}
							if(string.IsNullOrEmpty(contatto))
							{
								// An empty contact falls back to the portal's info address, and
								// the next check swaps that address for a fixed account value.
								contatto = "info@armadioweb.com";
							}
							if(contatto == "info@armadioweb.com")
							{
								contatto = "<SERVICE_ACCOUNT_ID>";
							}
							if(string.IsNullOrEmpty(data))
							{
								data = orderItem.Data;
							}
							if(string.IsNullOrEmpty(ora))
							{
								// Falls back to the registration date as yyyyMMdd.
								ora = accertamento.DataRegistrazione.Value.ToString("yyyyMMdd");
							}
							// "0" is sent for out-of-range or "POSITIVO" results and "1"
							// otherwise. Any "*" is removed from data before it is joined to ora
							// with a space.
							dynamic insertResult = this.portalClient.DoReviewInsert((orderItem.Risultato == "Riferito fuori norma" || orderItem.Risultato == "POSITIVO") ? "0" : "1", orderItem.Telefono, this.currentUser.CodiceFiscale, this.currentUser.CodiceFiscale, orderItem.Paziente.CodiceFiscale, orderItem.Data, accertamento.DataRegistrazione.Value.ToString("yyyyMMdd"), contatto, data.Replace("*", "") + " " + ora, orderItem.Paziente.Email, accertamento.CodiceAccertamento);
							if(insertResult.Status == "OK")
							{
								// The returned request Id now marks the row as sent, so later
								// extractions show it as Inviato.
								orderItem.Id = insertResult.REQUEST_ID;
								orderItem.StatoImg = this.parentForm.imageList1.Images[1];
								orderItem.Stato = MilleExtractor.enStati.Inviato;
								orderItem.StatoDescrizione = orderItem.Stato.ToString();
								orderItem.pdf = this.parentForm.imageList1.Images[12];
								orderItem.InErrore = false;
								orderItem.Errore = "";
								// The returned document bytes are stored as a PDF attachment for
								// the exam.
								this.LinkRefertoToAccertamento(accertamento, insertResult.Document, this.currentUser.IdMw, orderItem.Paziente.IdMw, insertResult.REQUEST_ID);
							}
							else
							{
								orderItem.pdf = this.parentForm.imageList1.Images[16];
								orderItem.StatoImg = this.parentForm.imageList1.Images[2];
								orderItem.Errore = insertResult.Status + " " + insertResult.Error;
								orderItem.InErrore = true;
								result = true;
							}
						}
					}
					else if(stato == MilleExtractor.enStati.Da_eliminare)
					{
						// Deletion uses the portal Id saved when the review was created.
						dynamic eliminationResult = this.portalClient.DeleteReview(orderItem.Id, this.currentUser.CodiceFiscale, this.currentUser.CodiceFiscale, orderItem.Paziente.CodiceFiscale);
						if(eliminationResult.Status == "OK")
						{
							orderItem.DaInviare = false;
							orderItem.StatoImg = this.parentForm.imageList1.Images[1];
							orderItem.Stato = MilleExtractor.enStati.Eliminato;
							orderItem.StatoDescrizione = orderItem.Stato.ToString();
							orderItem.InErrore = false;
							orderItem.Errore = "";
						}
						else
						{
							orderItem.StatoImg = this.parentForm.imageList1.Images[2];
							orderItem.Errore = eliminationResult.Status + " " + eliminationResult.Error;
							orderItem.InErrore = true;
							// ALREADY_DELETED is treated as deleted and clears the error flag, but
							// result stays true.
							if(eliminationResult.Status == "ALREADY_DELETED")
							{
								orderItem.InErrore = false;
								orderItem.Stato = MilleExtractor.enStati.Eliminato;
								orderItem.DaInviare = false;
							}
							result = true;
						}
					}
					// Saving after each row keeps the sync state of rows already sent even if a
					// later row fails.
					this.SaveResultToAttachment(orderItem, accertamento);
				}
				catch(Eu.Dedalus.MilleCommons.Utility.MefException ex)
				{
					// Same credential handling as in ExtractAndShowData, but here the row is
					// marked in error and the loop goes on instead of rethrowing.
					if(ex.ErrorType == MefErrorType.CodiceRicettaRetry1Of3_Amp_4 || ex.ErrorType == MefErrorType.CodiceRicettaFailed1Of3_Timeout_8 || ex.ErrorType == MefErrorType.HsmPinCodeNotValid_15A)
					{
						if(ex.ErrorType == MefErrorType.HsmPinCodeNotValid_15A)
						{
							EncryptedCredentialsWrapper.DeletePin("RestApi_armadioweb.com", string.Empty, this.currentUser);
						}
						EncryptedCredentialsWrapper.LockPassword("RestApi_armadioweb.com", this.currentUser.CodiceFiscale, this.currentUser);
						this.portalClient.Pincode = null;
					}
					orderItem.StatoImg = this.parentForm.imageList1.Images[2];
					orderItem.Errore = "Errore durante la richiesta: " + ex.Message + "\nDati ";
					orderItem.InErrore = true;
					result = true;
					this.SaveResultToAttachment(orderItem, accertamento);
				}
				catch(Exception ex)
				{
					string message = ex.Message;
					// This portal code is replaced with a message asking the user to reopen the
					// window.
					if(message.Contains("620: Already being handled"))
					{
						message = "Il risultato è stato aggiornato. Riaprire la finestra";
					}
					orderItem.StatoImg = this.parentForm.imageList1.Images[2];
					orderItem.Errore = "Errore durante la richiesta: " + message + "\nDati ";
					orderItem.InErrore = true;
					result = true;
					this.SaveResultToAttachment(orderItem, accertamento);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the "id" of the first row whose codiceFiscale matches, or an empty string when
		/// none match. The tax code is bound as a parameter; the table name is inserted into the
		/// text. The id column must read as a string for the cast to hold.
		/// </summary>
		public static string QueryFirstString(string tableName, string codiceFiscale, DBConnectionParams connectionParams)
		{
			using(DbConnection dbConnection = ResultExtractor.CreateConnection(connectionParams.ConnectionString()))
			{
				dbConnection.Open();
				string commandText = "SELECT id, codiceFiscale FROM " + tableName + " WHERE codiceFiscale = :p_codfi";
				using(DbCommand dbCommand = dbConnection.CreateCommand())
				{
					dbCommand.CommandText = commandText;
					DbParameter dbParameter = dbCommand.CreateParameter();
					dbParameter.ParameterName = ":p_codfi";
					dbParameter.Value = codiceFiscale;
					dbCommand.Parameters.Add(dbParameter);
					dbCommand.Prepare();
					using(DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						while(dbDataReader.Read())
						{
							return (string)dbDataReader["id"];
						}
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Line numbers start at 1. Returns null when the text has fewer lines.
		/// </summary>
		public static string GetLineAt(string text, int lineNumber)
		{
			// For example GetLineAt("a\nb", 2) returns "b"; a lineNumber of 0 or less never
			// matches and gives null.
			int count = 0;
			using(StringReader stringReader = new StringReader(text))
			{
				string line;
				while((line = stringReader.ReadLine()) != null)
				{
					count++;
					if(lineNumber.Equals(count))
					{
						return line;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the OLE DB provider factory; the returned connection is not yet open.
		/// </summary>
		private static DbConnection CreateConnection(string connectionString)
		{
			DbConnection connection = DbProviderFactories.GetFactory("System.Data.OleDb").CreateConnection();
			connection.ConnectionString = connectionString;
			return connection;
		}

		/// <summary>
		/// Read, modify, write of the patient's whole JSON attachment. A missing or unreadable
		/// attachment starts from an empty list. Matching entries are updated; otherwise a new
		/// entry is added. The attachment is stored again each time with current insert and update
		/// times.
		/// </summary>
		internal void SaveResultToAttachment(ExtractionResult ord, Accertamento accertamento)
		{
			MilleExtractor.JsonGenericReference jsonGenericReference = null;
			IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(this.parentForm.ConnectionParams);
			Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(ord.Paziente.IdMw.IdStr, "DatiArmadioWeb", 0, TipoAllegato.Referto);
			if(allegatoByID != null)
			{
				jsonGenericReference = JsonConvert.DeserializeObject<MilleExtractor.JsonGenericReference>(allegatoByID.Testo, new JsonSerializerSettings
				{
					Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
					{
						ev.ErrorContext.Handled = true;
					}
				});
			}
			if(jsonGenericReference == null)
			{
				jsonGenericReference = new MilleExtractor.JsonGenericReference();
				jsonGenericReference.Data = new List<MilleExtractor.JsonGeneric>();
			}
			// Entries without a portal Id are told apart by their exam.
			Predicate<MilleExtractor.JsonGeneric> sameEntry = (MilleExtractor.JsonGeneric d) => d.Id == ord.Id && (!string.IsNullOrEmpty(ord.Id) || d.MwId == ((accertamento == null) ? "" : accertamento.Id));
			// With ord.Id "R1" any entry with Id "R1" matches; with a null Id, entries with a null
			// Id and the same exam Id match.
			if(jsonGenericReference.Data.FindAll(sameEntry).Count == 0)
			{
				jsonGenericReference.Data.Add(new MilleExtractor.JsonGeneric
				{
					Deleted = false,
					CheckData = ord.Risultato,
					Id = ord.Id,
					IdCustom = ord.IdSecondario,
					CustomData = ord.Telefono,
					PatientId = ord.Paziente.IdMw.IdStr,
					MwId = ((accertamento == null) ? "" : accertamento.Id),
					ToBeDeleted = false,
					Error = ord.Errore
				});
			}
			else
			{
				foreach(MilleExtractor.JsonGeneric jsonGeneric in jsonGenericReference.Data.FindAll(sameEntry))
				{
					try
					{
						jsonGeneric.IdCustom = ord.IdSecondario;
						jsonGeneric.Error = ord.Errore;
						// When accertamento is null this throws after IdCustom and Error have been set; the
						// catch keeps those two changes.
						jsonGeneric.MwId = accertamento.Id;
					}
					catch(Exception)
					{
					}
					// A confirmed deletion clears the pending flag and marks the entry deleted, so
					// ExtractAndShowData lists it no more.
					if(ord.Stato == MilleExtractor.enStati.Eliminato)
					{
						jsonGeneric.ToBeDeleted = false;
						jsonGeneric.Deleted = true;
					}
				}
			}
			List<Allegato> allegati = new List<Allegato>
			{
				new Allegato
				{
					IdPazienteMw = ord.Paziente.IdMw,
					IdMedico = this.currentUser.IdMw,
					Id = "DatiArmadioWeb",
					Testo = JsonConvert.SerializeObject(jsonGenericReference),
					DataInserimento = new DateTime?(DateTime.Now),
					DataAggiornamento = new DateTime?(DateTime.Now),
					Tipo = new TipoAllegato?(TipoAllegato.Referto),
					Pagina = 0,
					Riferimento = "MilleEsaWeb_SCS"
				}
			};
			allegatiAdapter.Store(allegati, false);
		}

		/// <summary>
		/// Writes the report bytes to a temp file with a GUID name, copies it into the images
		/// directory under a unique name and stores a PDF attachment keyed by the exam Id. Returns
		/// true on success; any failure, such as null bytes, shows the message and returns false.
		/// </summary>
		public bool LinkRefertoToAccertamento(Accertamento accertamento, byte[] referto, IIdMw userId, IIdMw patientId, string nre)
		{
			bool result = false;
			try
			{
				string text = Path.Combine(Path.GetTempPath(), string.Format("{0}.pdf", Guid.NewGuid()));
				bool flag = File.Exists(text);
				if(flag)
				{
					File.Delete(text);
				}
				File.WriteAllBytes(text, referto);
				string dirImmagini = GenericUtils.GetDirImmagini();
				string fileName = Path.GetFileName(text);
				fileName = Path.Combine(dirImmagini, fileName);
				fileName = Tools.GetUniqueFilename(fileName);
				File.Copy(text, fileName);
				Allegato item = new Allegato
				{
					IdPazienteMw = patientId,
					IdMedico = userId,
					Id = accertamento.Id,
					DataInserimento = new DateTime?(DateTime.Now),
					DataAggiornamento = new DateTime?(DateTime.Now),
					Pagina = 0,
					Riferimento = "EleggibilitàConferma",
					NomeFile = Path.GetFileName(fileName),
					FullPathName = fileName,
					NomeDirectory = dirImmagini,
					Tipo = new TipoAllegato?(TipoAllegato.PDF),
					Annotazione = "Eleggibilità",
					Testo = null
				};
				AllegatiAdapter allegatiAdapter = new AllegatiAdapter(this.parentForm.ConnectionParams);
				List<Allegato> allegati = new List<Allegato>
				{
					item
				};
				allegatiAdapter.Store(allegati, true);
				result = true;
			}
			catch(Exception ex)
			{
				TopMostMessageBox.Show(ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Column DataPropertyName values bind to ExtractionResult properties; column Name is what
		/// GridCellClick compares.
		/// </summary>
		public virtual void SetGUI()
		{
			DataGridViewColumn item = new DataGridViewImageColumn
			{
				Width = 50,
				DataPropertyName = "StatoImg",
				Name = ""
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			item = new DataGridViewTextBoxColumn
			{
				Width = 70,
				DataPropertyName = "Data",
				Name = "Data"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			item = new DataGridViewLinkColumn
			{
				Width = 160,
				DataPropertyName = "Nome",
				Name = "Paziente"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			item = new DataGridViewTextBoxColumn
			{
				Width = 120,
				DataPropertyName = "CodiceFiscale",
				Name = "Codice Fiscale"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			item = new DataGridViewTextBoxColumn
			{
				Width = 120,
				DataPropertyName = "Telefono",
				Name = "Telefono"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			item = new DataGridViewTextBoxColumn
			{
				Width = 120,
				DataPropertyName = "Errore",
				Name = "Errore"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			item = new DataGridViewTextBoxColumn
			{
				Width = 70,
				DataPropertyName = "IdSecondario",
				Name = "IdSecondario"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			item = new DataGridViewLinkColumn
			{
				Width = 130,
				DataPropertyName = "Id",
				Name = "Esito"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			item = new DataGridViewImageColumn
			{
				Width = 50,
				DataPropertyName = "pdf",
				Name = "Referto"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			item = new DataGridViewCheckBoxColumn
			{
				Width = 70,
				DataPropertyName = "DaInviare",
				Name = "Da inviare"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			// The result text is drawn in red.
			item = new DataGridViewTextBoxColumn
			{
				DefaultCellStyle = 
				{
					ForeColor = Color.Red
				},
				Width = 300,
				DataPropertyName = "Risultato",
				Name = "Risultato"
			};
			this.parentForm.resultsGrid.Columns.Add(item);
			// The default range runs from the first day of the current month to now.
			this.parentForm.fromDatePicker.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
			this.parentForm.toDatePicker.Value = DateTime.Now;
			this.parentForm.Text = "Eleggibilità Certificati Covid";
			this.parentForm.chkInfluenza.Visible = false;
			this.parentForm.chkPneumo.Visible = false;
			this.parentForm.chkZoster.Visible = false;
			this.parentForm.chkCovid.Visible = false;
			this.parentForm.lblVaccino.Visible = false;
		}

		/// <summary>
		/// Builds an HTML table of all items into htmlPage and returns a title with a timestamp. No
		/// items, or any exception, gives empty strings for both.
		/// </summary>
		public string Stampa(out string htmlPage)
		{
			string result;
			try
			{
				htmlPage = string.Empty;
				Cursor.Current = Cursors.WaitCursor;
				if(this.items.Count == 0)
				{
					TopMostMessageBox.Show("Non ci sono dati da stampare", "Stampa risultai", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					result = "";
				}
				else
				{
					try
					{
						string totalLine = string.Empty;
						string title = "Eleggibilità Certificati Covid";
						List<string> list = new List<string>();
						string heading = "Operatore: " + this.currentUser.Cognome + " " + this.currentUser.Nome + " <br>Periodo:" + this.parentForm.fromDatePicker.Value.ToShortDateString() + " al " + this.parentForm.toDatePicker.Value.ToShortDateString() + " <br>Data Stampa:" + DateTime.Now.ToShortDateString() + "<br>";
						foreach(ExtractionResult resultItem in this.items)
						{
							bool daInviare = resultItem.DaInviare;
							string row = string.Concat(new string[]
							{
								"<td>",
								daInviare ? "&nbsp;" : (resultItem.Id + ((resultItem != null && resultItem.IdSecondario?.Length > 1) ? (" ( " + resultItem?.IdSecondario + " ) ") : "")),
								"</td><td>",
								resultItem.Data,
								"</td><td>",
								resultItem.Nome,
								"</td><td>",
								resultItem.CodiceFiscale,
								"</td><td>",
								resultItem.Telefono,
								"</td><td>",
								resultItem.Risultato,
								"</td>"
							});
							list.Add(row);
						}
						if(list.Count == 0)
						{
							TopMostMessageBox.Show("Non ci sono dati da stampare", "Stampa risultai", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
							result = "";
						}
						else
						{
							totalLine = "Numero: " + this.items.Count.ToString() + "<br>";
							// Rows are sorted by their full HTML text, so the first cell (the Id,
							// or &nbsp; for unsent rows) decides the order.
							string rows = list.OrderBy(o => o).Aggregate((string a, string b) => a + b);
							htmlPage = string.Concat(new object[]
							{
								"<h2><center><font face='arial'>",
								title,
								"</font></pro></center></H2>",
								heading,
								"<br><center><font face='arial' size='2'></font></pro><center>  <TABLE style='font-size:80.0%;' border=1 font face=’arial’> <TR><TH>#</TH><TH>Data</TH><TH>Paziente</TH><TH>Codice Fiscale</TH><TH>Telefono</TH><TH>Esito</TH> </TR>",
								rows,
								"</TABLE> ",
								totalLine,
								"</center>"
							});
						}
					}
					catch(Exception ex)
					{
						throw ex;
					}
					result = "Armadioweb  " + DateTime.Now.ToString("yyyyMMddhhmm");
				}
			}
			catch(Exception)
			{
				htmlPage = "";
				result = "";
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
			return result;
		}

		/// <summary>
		/// Tells the host form this extractor always works over all patients.
		/// </summary>
		public MilleExtractor.enRetrieveType GetRetrieveType()
		{
			return MilleExtractor.enRetrieveType.OnlyAllPatients;
		}

		/// <summary>
		/// Nothing to do after sending.
		/// </summary>
		public void PostSend(bool sent)
		{
		}

		/// <summary>
		/// Set in Init; every grid, button and connection setting is reached through it.
		/// </summary>
		internal MilleExtractor.frmExtractor parentForm;

		internal IUser currentUser;

		internal IIdentityFinder identityFinder;

		/// <summary>
		/// The shared row list; it is replaced by the sorted copy at the end of each extraction.
		/// </summary>
		internal List<ExtractionResult> items;

		/// <summary>
		/// Runtime-bound, so a wrong member name or a null client shows up only as an exception at
		/// the call.
		/// </summary>
		internal dynamic portalClient;

		private readonly string pluginPath;
	}
}
