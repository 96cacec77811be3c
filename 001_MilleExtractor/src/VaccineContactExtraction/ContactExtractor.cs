/*
 * Builds a WinForms grid of patient contact details (mobile number, email and who owns each), read
 * from registry records plus each patient's vaccination attachment. It then sends rows flagged for
 * sending to a regional REST service. Init stores the user and form, fetches a bearer token and
 * connects to Millewin; SetGUI builds the grid and hooks form events, and showing the form starts
 * an extraction. ExtractAndShowData fills the shared contacts list through LoadContacts, sorts it
 * and binds it, while Send walks the flagged rows, posts or puts each one and writes the returned
 * id back into the attachment through SaveContactAttachment. GridCellClick lets the user pick
 * another address among the patient and linked people, gathered by GetEmailContacts and
 * GetMobileContacts. When sync is enabled, both closing the form and each Send queue a sync row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Beans;
using DAO.Millewin;
using Batching;
using Loading;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using MilleExtractor.Plugin.RenroviaDatiContattoSSR;
using Millennium.Millewin.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp;
using PatientRegistration;
using Utility;
using Utility.Tools;
using static DAO.Millewin.DaoTools;

namespace VaccineContactExtraction
{
	/// <summary>
	/// IExtractor implementation whose contacts list is the single store: extraction fills it, the
	/// grid binds to it, and Send, Stampa and the click handlers read rows back from it.
	/// </summary>
	internal class ContactExtractor : IExtractor
	{
		/// <summary>
		/// Built in Init from the form's connection parameters and used by the address pickers; it
		/// is null until Init has run.
		/// </summary>
		private IPatientAdapter<IPaziente> patientAdapter;

		/// <summary>
		/// Set by Init; nearly every other method dereferences it, so Init must run before SetGUI,
		/// extraction or sending.
		/// </summary>
		private frmExtractor form;

		/// <summary>
		/// Replaced by a new PatientRepository on each extraction, so results from an earlier run
		/// are not reused.
		/// </summary>
		private IIdentityFinder contactSource;

		private IUser user;

		/// <summary>
		/// Created empty by the constructor, cleared and refilled on each extraction, then replaced
		/// by a sorted copy that becomes the grid's data source.
		/// </summary>
		private List<ContactsView> contacts;

		/// <summary>
		/// Created in the constructor, connected in Init, and disconnected both when the form
		/// closes and in the finalizer.
		/// </summary>
		private readonly IMillewin millewin;

		/// <summary>
		/// Built in Init; SendContactToRegion calls Get on it for every request to build the
		/// authorization header.
		/// </summary>
		private TokenJwt token;

		/// <summary>
		/// Filled once by the static constructor with seven key/value pairs.
		/// </summary>
		public static Dictionary<string, string> lookupTable;

		/// <summary>
		/// Order matters: the adapter must exist before the token attempt, and the Millewin
		/// connection comes last and sits outside the try, so a connection failure propagates to
		/// the caller.
		/// </summary>
		public void Init(IUser currentUser, frmExtractor extractorForm)
		{
			user = currentUser;
			form = extractorForm;
			patientAdapter = new PazienteAdapter(form.ConnectionParams);
			try
			{
				// Two region settings are read; each falls back to a built-in default when the
				// setting comes back null or empty, and both feed the TokenJwt constructor.
				string text = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(unchecked(-1346791107 - -1982392862) ^ 635604969), StringLookup.Get(-491771442 ^ -491751108), StringLookup.Get(431526585 >> 5 ^ 13473189));
				string text2 = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(-1407035778 ^ -1407034676), StringLookup.Get(-1252248550 + 698087099 ^ -554140689), StringLookup.Get(-2125677621 >> 2 ^ -531398718));
				if (string.IsNullOrEmpty(text))
				{
					text = StringLookup.Get(-2136888799 ^ -2136868007);
				}
				if (string.IsNullOrEmpty(text2))
				{
					text2 = StringLookup.Get(973010477 ^ 972990361);
				}
				token = new TokenJwt(text, text2);
				// Fetches a token once up front; any exception while reading settings or fetching
				// is swallowed, so Init always goes on to the Millewin connection.
				token.Get();
			}
			catch (Exception)
			{
			}
			// The casts require the user object to implement IPdsUser; otherwise the language
			// throws InvalidCastException here.
			millewin.Connetti(StringLookup.Get(-1480950889 ^ -1480963465), string.Empty, ((IPdsUser)currentUser).Username, ((IPdsUser)currentUser).Password, null);
		}

		/// <summary>
		/// Runs on the finalizer thread at a time the garbage collector picks; OnFormClosed also
		/// disconnects, so Disconnetti can be reached twice for one instance.
		/// </summary>
		~ContactExtractor()
		{
			millewin.Disconnetti();
		}

		/// <summary>
		/// Adds eleven columns in a fixed order, each bound by DataPropertyName to a ContactsView
		/// property; GridCellClick and SelectPatientAndReload find columns and cells by name, so
		/// those names must stay in step with these.
		/// </summary>
		public void SetGUI()
		{
			DataGridViewColumn dataGridViewColumn = new DataGridViewImageColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(-1834910248 << 3 ^ -1794384736);
			dataGridViewColumn.Name = "";
			dataGridViewColumn.Width = 50;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(unchecked(-2080120142 - -708388904) ^ -1371719616);
			dataGridViewColumn.Name = StringLookup.Get(1068513926 ^ 1068507998);
			dataGridViewColumn.Width = 160;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(unchecked(-1156177314 + 1555378375) ^ 399204739);
			dataGridViewColumn.Name = StringLookup.Get(1126837356 << 3 ^ 424769902);
			dataGridViewColumn.Width = 120;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			// Link columns make a cell look clickable; ReadOnly keeps the user from typing into
			// it, so changes come only through the picker in GridCellClick.
			dataGridViewColumn = new DataGridViewLinkColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(unchecked(-838452710 + 478457669) ^ -360007505);
			dataGridViewColumn.Name = StringLookup.Get(unchecked(-1236430816 - 1643716791) ^ 1414807191);
			dataGridViewColumn.Width = 200;
			dataGridViewColumn.ReadOnly = true;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(-491771442 ^ -491750462);
			dataGridViewColumn.Name = StringLookup.Get(unchecked(-(-122061083)) ^ 122082071);
			dataGridViewColumn.HeaderText = StringLookup.Get(1126837356 << 3 ^ 424751442);
			dataGridViewColumn.Width = 100;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewLinkColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(-1883239738 ^ -1883219812);
			dataGridViewColumn.Name = StringLookup.Get(1083050090 >> 5 ^ 33825331);
			dataGridViewColumn.Width = 200;
			dataGridViewColumn.ReadOnly = true;
			dataGridViewColumn.Visible = true;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(unchecked(-(-1217673606)) ^ 1217686272);
			dataGridViewColumn.Name = StringLookup.Get(27776678 ^ 27755552);
			dataGridViewColumn.HeaderText = StringLookup.Get(-2053690686 ^ -2053670794);
			dataGridViewColumn.Width = 100;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(-1834910248 << 3 ^ -1794389730);
			dataGridViewColumn.Name = StringLookup.Get(298833812 ^ 298840138);
			dataGridViewColumn.Width = 70;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewLinkColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(640798402 >> 6 ^ 10022409);
			dataGridViewColumn.Name = StringLookup.Get(316146460 ^ 316156462);
			dataGridViewColumn.Width = 120;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			// Check-box column bound to a boolean row property; GridCellClick sets a cell to true
			// when the user picks a different address.
			dataGridViewColumn = new DataGridViewCheckBoxColumn();
			dataGridViewColumn.DataPropertyName = StringLookup.Get(-1420421225 >> 6 ^ -22189190);
			dataGridViewColumn.Name = StringLookup.Get(unchecked(1396622444 - 215381410) ^ 1181253102);
			dataGridViewColumn.HeaderText = StringLookup.Get(-1569388798 ^ -1569377224);
			dataGridViewColumn.Width = 70;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			// Red text marks this widest column (450) as the one that stands out when a row
			// carries an error.
			dataGridViewColumn.DefaultCellStyle.ForeColor = Color.Red;
			dataGridViewColumn.DataPropertyName = StringLookup.Get(~-1050448129 ^ 1050452562);
			dataGridViewColumn.Name = StringLookup.Get(-1471796952 >> 5 ^ -46005733);
			dataGridViewColumn.Width = 450;
			form.resultsGrid.Columns.Add(dataGridViewColumn);
			// Subscriptions are added on every call, so calling SetGUI twice would run each
			// handler twice.
			form.resultsGrid.CellDoubleClick += OnGridCellDoubleClick;
			form.FormClosed += OnFormClosed;
			// Hides the date range, vaccine filters and the online check box; since chkOnlyOnline
			// is hidden, the user cannot toggle it from this screen.
			form.fromDatePicker.Visible = false;
			form.toDatePicker.Visible = false;
			form.lDataDa.Visible = false;
			form.lblAl.Visible = false;
			form.lblVaccino.Visible = false;
			form.Text = StringLookup.Get(unchecked(-1595553417 - -2018253294) ^ 422687161);
			form.chkZoster.Checked = false;
			form.chkCovid.Checked = false;
			form.chkZoster.Visible = false;
			form.chkCovid.Visible = false;
			form.chkInfluenza.Visible = false;
			form.chkPneumo.Visible = false;
			// Wrapping plus auto-sized rows let multi-line values such as long error text show in
			// full.
			form.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
			form.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			form.msgError = StringLookup.Get(-1834910248 << 3 ^ -1794378490);
			form.chkOnlyOnline.Visible = false;
			form.lblTotali.Text = StringLookup.Get(1681477320 ^ 1681464772);
			// Hooking Shown here means the first extraction runs as soon as the form is displayed.
			form.Shown += OnFormShown;
		}

		/// <summary>
		/// Calls the form's extract button handler directly with null sender and args, the same
		/// path a manual click takes.
		/// </summary>
		private void OnFormShown(object sender, EventArgs e)
		{
			form.btnEstrai_Click(null, null);
		}

		/// <summary>
		/// Queues a sync row before disconnecting so the queue write does not depend on the
		/// Millewin connection; the null-conditional call tolerates a missing instance.
		/// </summary>
		private void OnFormClosed(object sender, FormClosedEventArgs e)
		{
			if (IsSyncEnabled())
			{
				using (SyncQueueDao syncQueueDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
				{
					syncQueueDao.AddRowForNewSync(user.IdMw);
				}
			}
			millewin?.Disconnetti();
		}

		/// <summary>
		/// Acts only when some process whose name contains a looked-up string is running, Millewin
		/// is available and a data row was hit (RowIndex is -1 for the header row).
		/// </summary>
		private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			if (ContactExtractor.IsProcessRunning(StringLookup.Get(413707014 >> 1 ^ 206857107)) && millewin != null && e.RowIndex >= 0)
			{
				SelectPatientAndReload();
			}
		}

		/// <summary>
		/// Matches by substring and ignores case, so any process whose name contains processName counts.
		/// For example "abc" matches "xabcy".
		/// </summary>
		internal static bool IsProcessRunning(string processName)
		{
			Process[] processes = Process.GetProcesses();
			for (int i = 0; i < processes.Length; i++)
			{
				if (processes[i].ProcessName.ToLower().Contains(processName.ToLower()))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// In the default branch both dates must be non-null, because .Value throws
		/// InvalidOperationException otherwise.
		/// </summary>
		public void ExtractAndShowData(DateTime? dataDal, DateTime? dataAl)
		{
			if (!form.chkOnlyOnline.Checked)
			{
				DateTime corso = dataDal.Value;
				// Rebuilding from year, month and day drops the time part: a value at 14:30
				// becomes midnight of the same day, so the whole first and last day are in range.
				DateTime dal = new DateTime(corso.Year, dataDal.Value.Month, dataDal.Value.Day);
				corso = dataAl.Value;
				DateTime al = new DateTime(corso.Year, dataAl.Value.Month, dataAl.Value.Day);
				// FindIdentities must run before LoadContacts, which reads the found records back
				// through GetItems.
				contactSource = new PatientRepository();
				contactSource.FindIdentities(form.SelectedPatient, user, dal, al);
				LoadContacts(contactSource);
				using (MilleDbStorage milleDbStorage = new MilleDbStorage(form.ConnectionParams))
				{
					DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
					using (DbConnection dbConnection = form.CreateConnection(providerFactory, form.ConnectionParams))
					{
						using (DbCommand dbCommand = dbConnection.CreateCommand())
						{
							// The query text is two looked-up fragments around the user's id
							// string; the reader's first column is then used as a patient id.
							dbCommand.CommandText = StringLookup.Get(-358494571 ^ -358483635) + user.IdMw.IdStr + StringLookup.Get(unchecked(381948583 + -2127522413) ^ -1745552620);
							using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
							{
								while (dbDataReader.Read())
								{
									JsonReference jsonReference = null;
									// For each returned patient the vaccination attachment is
									// read, and its text is parsed as JSON.
									Allegato allegatoByID = new AllegatiAdapter(form.ConnectionParams).GetAllegatoByID(dbDataReader[0].ToString(), StringLookup.Get(unchecked(-(773823630)) ^ -773836756), 0, TipoAllegato.Vaccinazione);
									if (allegatoByID != null)
									{
										// The Error handler marks every parse error handled, so
										// malformed JSON yields a partial or null object instead
										// of an exception.
										jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
										{
											Error = delegate(object se, ErrorEventArgs ev)
											{
												ev.ErrorContext.Handled = true;
											}
										});
									}
									// A patient without a readable attachment adds no rows.
									if (jsonReference == null || jsonReference.Data == null)
									{
										continue;
									}
									// Only immunizations flagged ToBeDeleted with a non-empty
									// ImmunizationId become rows, each marked DaInviare; the
									// patient is looked up again for every matching immunization.
									foreach (JsonImmunization item in jsonReference.Data.FindAll((JsonImmunization d) => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId)))
									{
										IPaziente patientFromId = form.GetPatientAdapter().GetPatientFromId(dbDataReader[0].ToString());
										contacts.Add(new ContactsView
										{
											StatoImg = form.imageList1.Images[3],
											Dettaglio = null,
											Nome = patientFromId.Cognome + StringLookup.Get(unchecked(-1156177314 + 1555378375) ^ 399196821) + patientFromId.Nome,
											CodiceFiscale = patientFromId.CodiceFiscale,
											Id = item.ImmunizationId,
											Stato = StringLookup.Get(1083050090 >> 5 ^ 33835203),
											DaInviare = true,
											Elimina = form.imageList1.Images[14],
											InErrore = false,
											Paziente = patientFromId
										});
									}
								}
							}
						}
					}
				}
			}
			else
			{
				// Resets the binding source and the shared list before rebuilding, the same reset
				// LoadContacts does.
				form.ResultsBindingSource.Clear();
				form.ResultsBindingSource.ResumeBinding();
				contacts.Clear();
				form.resultsGrid.DataSource = form.ResultsBindingSource;
				IPaziente paziente = form.GetPatientAdapter().GetPatientFromId(form.SelectedPatient.IdStr);
				string datiVaccinaliJson = string.Empty;
				if (!string.IsNullOrEmpty(datiVaccinaliJson))
				{
					foreach (DatiVaccinali datiVaccinali in JsonConvert.DeserializeObject<DatiVaccinaliExport>(datiVaccinaliJson, new JsonSerializerSettings
					{
						NullValueHandling = NullValueHandling.Ignore
					}).DatiVaccinali)
					{
						try
						{
							Application.DoEvents();
							bool inErrore = false;
							contacts.Add(new ContactsView
							{
								StatoImg = form.imageList1.Images[1],
								Dettaglio = form.imageList1.Images[4],
								Nome = paziente.Cognome + StringLookup.Get(-355963321 ^ -355958793) + paziente.Nome,
								CodiceFiscale = paziente.CodiceFiscale,
								Id = datiVaccinali.IdAssociazione,
								Stato = StringLookup.Get(~-1050448129 ^ 1050454058),
								DaInviare = false,
								Elimina = form.imageList1.Images[14],
								InErrore = inErrore
							});
						}
						catch (Exception)
						{
						}
					}
				}
			}
			// Sort order: rows in error first, then rows whose StatoContatto is Da_aggiornare,
			// then rows to send, then by name ascending; OrderByDescending on a bool puts true
			// before false.
			contacts = contacts.OrderByDescending((ContactsView d) => d.InErrore).ThenByDescending((ContactsView d) => d.StatoContatto == enStati.Da_aggiornare).ThenByDescending((ContactsView d) => d.DaInviare)
				.ThenBy((ContactsView d) => d.Nome)
				.ToList();
			// ToList produced a new list instance, so the binding source is pointed at it again.
			form.ResultsBindingSource.DataSource = contacts;
			form.btnSend.Enabled = contacts.Count > 0;
			// Three counts fill the looked-up format: all rows, rows with an Id and rows without
			// one; for ten rows of which seven have an Id, it receives 10, 7 and 3.
			form.lblTotali.Text = string.Format(StringLookup.Get(~-2124150490 ^ 2124129705), contacts.Count().ToString(), contacts.Count((ContactsView v) => !string.IsNullOrEmpty(v.Id)), contacts.Count((ContactsView v) => string.IsNullOrEmpty(v.Id)));
			form.btnStampa.Enabled = contacts.Count > 0;
		}

		/// <summary>
		/// Clears the grid binding and the shared list, then adds one row per usable PatientRecord;
		/// items that are not a List&lt;PatientRecord&gt; are skipped.
		/// </summary>
		private void LoadContacts(IIdentityFinder finder)
		{
			form.ResultsBindingSource.Clear();
			form.ResultsBindingSource.ResumeBinding();
			contacts.Clear();
			form.resultsGrid.DataSource = form.ResultsBindingSource;
			foreach (object item in finder.GetItems())
			{
				if (!(item is List<PatientRecord>))
				{
					continue;
				}
				foreach (PatientRecord item2 in (List<PatientRecord>)item)
				{
					try
					{
						// Records without a CodiceFiscale produce no row.
						if (string.IsNullOrEmpty(item2.CodiceFiscale))
						{
							continue;
						}
						// num2 stays 0, so rows still to send show image 0 and all other rows
						// image 1.
						int num2 = 0;
						bool flag = false;
						JsonGenericReference jsonGenericReference = null;
						Allegato allegatoByID = new AllegatiAdapter(form.ConnectionParams).GetAllegatoByID(item2.GetPatient().IdStr, StringLookup.Get(unchecked(1802694861 - 537615871) ^ 1265090960), 0, TipoAllegato.Vaccinazione);
						if (allegatoByID != null)
						{
							jsonGenericReference = JsonConvert.DeserializeObject<JsonGenericReference>(allegatoByID.Testo, new JsonSerializerSettings
							{
								Error = delegate(object se, ErrorEventArgs ev)
								{
									ev.ErrorContext.Handled = true;
								}
							});
						}
						// Only the first stored entry is considered; the null-conditional chain
						// covers a missing attachment, a null Data list and an empty list alike.
						JsonGeneric jsonGeneric = jsonGenericReference?.Data?.FirstOrDefault();
						// A stored IdCustom means the contact has already been accepted by the
						// service; without one the row is marked to send.
						enStati stato = ((!string.IsNullOrEmpty(jsonGeneric?.IdCustom)) ? enStati.Inviato : enStati.Da_inviare);
						bool daInviare = string.IsNullOrEmpty(jsonGeneric?.IdCustom) || stato == enStati.Da_aggiornare;
						// Keeps the error text saved by an earlier failed send so it shows again
						// after reload.
						string error = jsonGeneric?.Error;
						string cellulare = item2.Cellulare;
						// Regex.Replace throws ArgumentNullException on a null number; that
						// exception lands in the per-record catch below.
						cellulare = Regex.Replace(cellulare, StringLookup.Get(-1804626960 ^ -1804615636), StringLookup.Get(2023098730 >> 4 ^ 126432102));
						string email = item2.Email;
						// Default owners used when nothing has been stored; CustomData can
						// override them below.
						string proprietarioCellulare = StringLookup.Get(unchecked(-398039941 + -505487822) ^ -903517179);
						string proprietarioEmail = StringLookup.Get(unchecked(-(1043580495)) ^ -1043589351);
						// Already-sent rows take their values from CustomData, split on '|' in the
						// order SaveContactAttachment writes them: mobile, email, mobile owner,
						// email owner. For example "|a@b" gives an empty mobile and email "a@b",
						// and both owners keep their defaults.
						if (!string.IsNullOrEmpty(jsonGeneric?.IdCustom) && !string.IsNullOrEmpty(jsonGeneric?.CustomData))
						{
							string[] array = jsonGeneric?.CustomData.Split('|');
							cellulare = ((array.Length >= 1) ? array[0] : cellulare);
							email = ((array.Length > 1) ? array[1] : email);
							proprietarioCellulare = ((array.Length > 2) ? array[2] : proprietarioCellulare);
							proprietarioEmail = ((array.Length > 3) ? array[3] : proprietarioEmail);
						}
						// The three checks are mutually exclusive (both missing, only email
						// missing, only mobile missing); whichever applies sets its own message,
						// marks the row in error and stops it from being sent.
						if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(cellulare))
						{
							error = StringLookup.Get(unchecked(-(-1492007269)) ^ 1492019869);
							daInviare = false;
							flag = true;
						}
						if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(cellulare))
						{
							error = StringLookup.Get(-293646797 ^ -293660039);
							daInviare = false;
							flag = true;
						}
						if (!string.IsNullOrEmpty(email) && string.IsNullOrEmpty(cellulare))
						{
							error = StringLookup.Get(-2103002541 ^ -2102989117);
							daInviare = false;
							flag = true;
						}
						// Missing values are shown as looked-up placeholders; SendContactToRegion
						// and GridCellClick compare against the same placeholders to treat them as
						// empty.
						ContactsView contactsView = new ContactsView
						{
							StatoImg = ((stato == enStati.Da_inviare) ? form.imageList1.Images[num2] : form.imageList1.Images[1]),
							Dettaglio = form.imageList1.Images[4],
							Nome = item2.Cognome + StringLookup.Get(1013349905 << 5 ^ -1932536944) + item2.Nome,
							CodiceFiscale = item2.CodiceFiscale,
							Id = jsonGeneric?.IdCustom,
							Stato = stato.ToString(),
							DaInviare = daInviare,
							Elimina = form.imageList1.Images[14],
							InErrore = flag,
							Errore = error,
							Cellulare = (string.IsNullOrEmpty(cellulare) ? StringLookup.Get(unchecked(740469266 + -144588493) ^ 595869595) : cellulare),
							Email = (string.IsNullOrEmpty(email) ? StringLookup.Get(-2053690686 ^ -2053669348) : email),
							ProprietarioCellulare = proprietarioCellulare,
							ProprietarioEmail = proprietarioEmail,
							Padre = item2.GetRelative(),
							Madre = item2.GetGuardian(),
							Tutore = item2.GetReferral(),
							Tutore2 = item2.GetInsurer(),
							CareGiver = item2.GetSponsor(),
							PatientId = item2.GetPatient().IdEsa,
							DataNascita = item2.DataNascita
						};
						// Only rows never sent are checked. The && binds first: a minor with a
						// Padre or Madre qualifies, and anyone with a Tutore, Tutore2 or CareGiver
						// qualifies. An adult with only a Padre is not checked.
						if (string.IsNullOrEmpty(jsonGeneric?.IdCustom) && ((GetAge(item2.DataNascita) < 18 && (!string.IsNullOrEmpty(item2.GetRelative()?.IdEsa) || !string.IsNullOrEmpty(item2.GetGuardian()?.IdEsa))) || !string.IsNullOrEmpty(item2.GetReferral()?.IdEsa) || !string.IsNullOrEmpty(item2.GetInsurer()?.IdEsa) || !string.IsNullOrEmpty(item2.GetSponsor()?.IdEsa)))
						{
							// The pickers receive the record's raw email and mobile, which they
							// use for the patient entry only when the stored owner matches their
							// looked-up value.
							Dictionary<ContactAddressType, string> value = new Dictionary<ContactAddressType, string>
							{
								{
									ContactAddressType.email,
									item2.Email
								}
							};
							List<Contact> source = GetEmailContacts(patientAdapter, contactsView, value);
							Dictionary<ContactAddressType, string> value2 = new Dictionary<ContactAddressType, string>
							{
								{
									ContactAddressType.mobile,
									item2.Cellulare
								}
							};
							List<Contact> source2 = GetMobileContacts(patientAdapter, contactsView, value2);
							// More than one candidate for either address (the patient plus at
							// least one linked person with an address) replaces both addresses
							// with placeholders, clears the owners and blocks sending with an
							// error.
							if (source.Count() > 1 || source2.Count() > 1)
							{
								contactsView.Email = StringLookup.Get(1110062195 ^ 1110073517);
								contactsView.Cellulare = StringLookup.Get(unchecked(596319970 - 68245384) ^ 528061316);
								contactsView.Errore = StringLookup.Get(125198128 ^ 125176776);
								contactsView.ProprietarioCellulare = string.Empty;
								contactsView.ProprietarioEmail = string.Empty;
								contactsView.DaInviare = false;
								contactsView.InErrore = true;
							}
						}
						contacts.Add(contactsView);
					}
					catch (Exception ex)
					{
						// A failure on one record shows a message box and moves on to the next
						// record, so one bad record does not stop the load.
						TopMostMessageBox.Show(ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Returns true when at least one row failed or got no id back. It loops over a FindAll
		/// snapshot of rows marked DaInviare, so rows can be changed inside the loop.
		/// </summary>
		public bool Send()
		{
			bool flag = false;
			foreach (ContactsView item in contacts.FindAll((ContactsView row) => row.DaInviare))
			{
				try
				{
					// Lets the UI repaint during long runs, which also means UI events can be
					// handled between rows.
					Application.DoEvents();
					string text = item.Id;
					// The mobile owner is lower-cased and compared with two groups of looked-up
					// names, each group mapping to its own id; an owner in neither group keeps the
					// default id. A null owner throws at ToLower, and the outer catch records it
					// as the row's error.
					string telephoneNumberId = StringLookup.Get(298833812 ^ 298811916);
					string proprietarioCellulare = item.ProprietarioCellulare.ToLower();
					if (proprietarioCellulare == StringLookup.Get(2088155469 << 1 ^ -118662106) || proprietarioCellulare == StringLookup.Get(-366293795 << 4 ^ -1565727974))
					{
						telephoneNumberId = StringLookup.Get(1265469998 ^ 1265491942);
					}
					else if (proprietarioCellulare == StringLookup.Get(unchecked(-2104598327 - -1643690282) ^ -460900565) || proprietarioCellulare == StringLookup.Get(-2103002541 ^ -2103012165) || proprietarioCellulare == StringLookup.Get(27776678 ^ 27755320) || proprietarioCellulare == StringLookup.Get(unchecked(-(773823630)) ^ -773835072) || proprietarioCellulare == StringLookup.Get(~2147219451 ^ -2147211522))
					{
						telephoneNumberId = StringLookup.Get(806555931 ^ 806563101);
					}
					// Same mapping as for the mobile owner, but for the email owner and its own
					// ids.
					string emailId = StringLookup.Get(477342825 ^ 477362673);
					string proprietarioEmail = item.ProprietarioEmail.ToLower();
					if (proprietarioEmail == StringLookup.Get(1972548745 ^ 1972542005) || proprietarioEmail == StringLookup.Get(610861104 ^ 610873082))
					{
						emailId = StringLookup.Get(unchecked(-838452710 + 478457669) ^ -360006505);
					}
					else if (proprietarioEmail == StringLookup.Get(640798402 >> 6 ^ 10021347) || proprietarioEmail == StringLookup.Get(316146460 ^ 316157428) || proprietarioEmail == StringLookup.Get(unchecked(-1903477727 + -1340201822) ^ 1051276637) || proprietarioEmail == StringLookup.Get(unchecked(1636773111 + 372047598) ^ 2008841815) || proprietarioEmail == StringLookup.Get(unchecked(1488980203 - 2100842693) ^ -611871012))
					{
						emailId = StringLookup.Get(-2125677621 >> 2 ^ -531426572);
					}
					// Da_inviare sends with the row's Id; if the error message contains a
					// looked-up text, it retries once with a looked-up non-empty id, which turns
					// the request into a PUT. Da_aggiornare sends an update. Da_eliminare and
					// Inviato call nothing, so text keeps item.Id; an Inviato row with Id "X" is
					// simply saved again with "X".
					switch (item.StatoContatto)
					{
					case enStati.Da_inviare:
						try
						{
							text = SendContactToRegion(text, item.CodiceFiscale, ((IPdsUser)user).CodiceFiscale, item.Email, item.Cellulare, telephoneNumberId, emailId);
						}
						catch (Exception ex)
						{
							if (ex.Message.Contains(StringLookup.Get(610861104 ^ 610883070)))
							{
								text = SendContactToRegion(StringLookup.Get(unchecked(1511738571 + 1472313098) ^ -1310894625), item.CodiceFiscale, ((IPdsUser)user).CodiceFiscale, item.Email, item.Cellulare, telephoneNumberId, emailId);
								break;
							}
							// Any other failure goes to the outer catch, which marks and saves the
							// row as in error.
							throw ex;
						}
						break;
					case enStati.Da_aggiornare:
						text = SendContactToRegion(text, item.CodiceFiscale, ((IPdsUser)user).CodiceFiscale, item.Email, item.Cellulare, telephoneNumberId, emailId);
						break;
					case enStati.Da_eliminare:
					case enStati.Inviato:
						break;
					}
					// A non-empty id clears the row's error and persists the id. An empty id
					// counts as a failure but leaves the attachment untouched.
					if (!string.IsNullOrEmpty(text))
					{
						item.InErrore = false;
						item.Errore = "";
						SaveContactAttachment(item, text);
					}
					else
					{
						flag = true;
					}
				}
				catch (Exception ex)
				{
					item.InErrore = true;
					item.Errore = ex.Message;
					SaveContactAttachment(item, "");
					flag = true;
				}
				// Optional pause between rows, read from a nation setting in milliseconds; the
				// value must parse as an Int16 (at most 32767), and because this runs outside the
				// try, a bad value throws out of Send.
				string configVal = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation(StringLookup.Get(-2136140688 ^ -2136139582), StringLookup.Get(-1926110501 ^ -1926111845));
				if (!string.IsNullOrEmpty(configVal))
				{
					Thread.Sleep(Convert.ToInt16(configVal));
				}
			}
			// Sync is queued once after all rows, whatever their outcome.
			if (IsSyncEnabled())
			{
				using (SyncQueueDao syncQueueDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
				{
					syncQueueDao.AddRowForNewSync(user.IdMw);
				}
			}
			return flag;
		}

		/// <summary>
		/// The nation setting is parsed as a bool, with false used when it is missing or
		/// unparsable; the result goes to the storage check together with the user's id.
		/// </summary>
		private bool IsSyncEnabled()
		{
			using (MilleDbStorage milleDbStorage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
			{
				if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", StringLookup.Get(190547296 << 1 ^ 381097258)), out var result))
				{
					result = false;
				}
				return milleDbStorage.IsSyncEnabled(user.IdMw.IdStr, result);
			}
		}

		/// <summary>
		/// Returns the contact id from the service or throws; Send relies on that exception to mark
		/// the row.
		/// </summary>
		public string SendContactToRegion(string id, string codiceFiscale, string codiceFiscaleMedico, string email, string cellulare, string telephoneNumberId, string emailId)
		{
			// Sets the allowed protocols for every later connection in the process, not just this
			// request.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			// Service base address from a region setting, with a built-in default when the setting
			// is null or empty.
			string text = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(2088155469 << 1 ^ -118653400), StringLookup.Get(-1499561898 >> 3 ^ -187464174), StringLookup.Get(-1762713843 ^ -1762701763));
			if (string.IsNullOrEmpty(text))
			{
				text = StringLookup.Get(1681477320 ^ 1681463428);
			}
			ContattoRequest body = new ContattoRequest
			{
				codice_fiscale = codiceFiscale,
				codice_fiscale_medico = codiceFiscaleMedico,
				// the placeholder of a missing address is not an address
				email = (email == StringLookup.Get(1110062195 ^ 1110073517)) ? "" : email,
				mobile = (cellulare == StringLookup.Get(unchecked(596319970 - 68245384) ^ 528061316)) ? "" : cellulare,
				proprietario_cellulare = new ProprietarioCellulare
				{
					id = telephoneNumberId
				},
				proprietario_email = new ProprietarioEmail
				{
					id = emailId
				}
			};
			RestClient restClient = new RestClient();
			restClient.Options.BaseUrl = new Uri(text);
			RestRequest restRequest = new RestRequest();
			// The id only chooses the verb: empty gives POST, "abc" gives PUT; the resource path
			// is the same looked-up string either way.
			restRequest.Method = (string.IsNullOrEmpty(id) ? Method.Post : Method.Put);
			restRequest.Resource = StringLookup.Get(-902516582 ^ -902502878);
			// The header value is a looked-up prefix followed by a token from token.Get() on every
			// call.
			restRequest.AddHeader(StringLookup.Get(2073003089 ^ 1354414669 ^ 724904646), StringLookup.Get(unchecked(-398039941 + -505487822) ^ -903521243) + token.Get());
			restRequest.AddJsonBody(body, StringLookup.Get(-717313467 ^ -717314665));
			// Request and response bodies both go to the debug log before the response is
			// interpreted.
			ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(body), StringLookup.Get(-270731285 ^ -270753485), StringLookup.Get(-319849784 ^ -319869920), StringLookup.Get(1878227430 ^ 1878225928), onlyWrite: false);
			string content = restClient.Execute(restRequest).Content;
			ManagerProxy.getInstance().DebugLogManager.LogResponse(content, StringLookup.Get(-1471796952 >> 5 ^ -45979759), StringLookup.Get(248782953 ^ -1107543875 ^ -1289204164), StringLookup.Get(~1854575264 ^ -1854578511), onlyWrite: false);
			// The outcome is judged by substrings in the body rather than by status code: one
			// marker means success and the id is parsed, another means a service error whose
			// detail becomes the exception message, and anything else throws a generic message.
			if (content.Contains(StringLookup.Get(2023098730 >> 4 ^ 126433170)))
			{
				return JsonConvert.DeserializeObject<ContattoResponse>(content).id;
			}
			if (content.Contains(StringLookup.Get(-1569388798 ^ -1569370094)))
			{
				throw new Exception(JsonConvert.DeserializeObject<ContattoError>(content).detail);
			}
			throw new Exception(StringLookup.Get(~-670836082 ^ 670855761));
		}

		/// <summary>
		/// Read-modify-write of the patient's vaccination attachment; a missing or unreadable
		/// attachment starts a fresh reference with an empty list.
		/// </summary>
		private void SaveContactAttachment(ContactsView rowdata, string idCustom, bool handled = false)
		{
			JsonGenericReference jsonGenericReference = null;
			IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(form.ConnectionParams);
			Allegato allegato = allegatiAdapter.GetAllegatoByID(new IdMwPatient(rowdata.PatientId).IdStr, StringLookup.Get(~-2124150490 ^ 2124129671), 0, TipoAllegato.Vaccinazione);
			if (allegato != null)
			{
				jsonGenericReference = JsonConvert.DeserializeObject<JsonGenericReference>(allegato.Testo, new JsonSerializerSettings
				{
					Error = delegate(object se, ErrorEventArgs ev)
					{
						ev.ErrorContext.Handled = true;
					}
				});
			}
			if (jsonGenericReference == null)
			{
				jsonGenericReference = new JsonGenericReference();
				jsonGenericReference.Data = new List<JsonGeneric>();
			}
			// An empty list gets a first entry. Otherwise only the first entry is updated, and its
			// IdCustom is overwritten only when a new non-empty id is given, so a failed send
			// keeps the earlier id.
			if (jsonGenericReference.Data.Count() == 0)
			{
				jsonGenericReference.Data.Add(new JsonGeneric
				{
					Deleted = false,
					IdCustom = idCustom,
					PatientId = new IdMwPatient(rowdata.PatientId).IdStr,
					ToBeDeleted = false,
					Error = rowdata.Errore,
					CustomData = rowdata.Cellulare + StringLookup.Get(1083050090 >> 5 ^ 33826567) + rowdata.Email + StringLookup.Get(441190777 ^ 441212477) + rowdata.ProprietarioCellulare + StringLookup.Get(-2103002541 ^ -2102989545) + rowdata.ProprietarioEmail
				});
			}
			else
			{
				jsonGenericReference.Data[0].Error = rowdata.Errore;
				if (!string.IsNullOrEmpty(idCustom))
				{
					jsonGenericReference.Data[0].IdCustom = idCustom;
				}
				jsonGenericReference.Data[0].PatientId = new IdMwPatient(rowdata.PatientId).IdStr;
				jsonGenericReference.Data[0].CustomData = rowdata.Cellulare + StringLookup.Get(-293646797 ^ -293660297) + rowdata.Email + StringLookup.Get(-804135080 ^ -804157412) + rowdata.ProprietarioCellulare + StringLookup.Get(~-1050448129 ^ 1050461764) + rowdata.ProprietarioEmail;
			}
			// Exactly one attachment is written, with a fixed looked-up Id and Riferimento, page
			// 0, and both timestamps set to now.
			List<Allegato> list = new List<Allegato>
			{
				new Allegato
				{
					IdPazienteMw = new IdMwPatient(rowdata.PatientId),
					IdMedico = user.IdMw,
					Id = StringLookup.Get(unchecked(1396622444 - 215381410) ^ 1181228436),
					Testo = JsonConvert.SerializeObject(jsonGenericReference),
					DataInserimento = DateTime.Now,
					DataAggiornamento = DateTime.Now,
					Tipo = TipoAllegato.Vaccinazione,
					Pagina = 0,
					Riferimento = StringLookup.Get(1681477320 ^ 1681481824)
				}
			};
			allegatiAdapter.Store(list, false);
		}

		/// <summary>
		/// Fills htmlPage with a report and returns a name made of a looked-up prefix and the
		/// current time. On no rows or any error it returns an empty name, and the finally block
		/// always restores the cursor.
		/// </summary>
		public string Stampa(out string htmlPage)
		{
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				htmlPage = string.Empty;
				if (contacts.Count == 0)
				{
					TopMostMessageBox.Show(StringLookup.Get(-132598379 ^ -132582227), StringLookup.Get(-717313467 ^ -717296847), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					htmlPage = string.Empty;
					return "";
				}
				try
				{
					string text = StringLookup.Get(190547296 << 1 ^ 381111114);
					List<string> list = new List<string>();
					string text2 = StringLookup.Get(814106931 ^ 814092265) + ((IPdsUser)user).Cognome + StringLookup.Get(640798402 >> 6 ^ 10016395) + ((IPdsUser)user).Nome + StringLookup.Get(unchecked(1802694861 - 537615871) ^ 1265091972) + DateTime.Now.ToShortDateString() + StringLookup.Get(-2125677621 >> 2 ^ -531404506);
					foreach (ContactsView item in contacts)
					{
						bool daInviare = item.DaInviare;
						// Rows still to send show a looked-up label instead of their Id; each row
						// becomes one fragment holding Id, name, fiscal code, mobile and email.
						list.Add(StringLookup.Get(-1926110501 ^ -1926126277) + (daInviare ? StringLookup.Get(2023098730 >> 4 ^ 126440370) : item.Id) + StringLookup.Get(~-487248323 ^ 487233078) + item.Nome + StringLookup.Get(unchecked(-(-122061083)) ^ 122078959) + item.CodiceFiscale + StringLookup.Get(unchecked(-1903477727 + -1340201822) ^ 1051273015) + item.Cellulare + StringLookup.Get(-1253630815 ^ -1253614763) + item.Email + StringLookup.Get(652141363 ^ -1688811418 ^ -1115135137));
					}
					if (list.Count == 0)
					{
						TopMostMessageBox.Show(StringLookup.Get(-804135080 ^ -804151712), StringLookup.Get(-1480950889 ^ -1480967453), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						return "";
					}
					string text3 = StringLookup.Get(-1064196135 ^ -1343781586 ^ 1870034307) + contacts.Count.ToString() + StringLookup.Get(-133299000 ^ -133280274);
					// Rows are sorted as plain strings, so the report order follows each
					// fragment's leading label or Id rather than the grid order.
					string text4 = list.OrderBy((string o) => o).Aggregate((string a, string b) => a + b);
					// The page is nine parts joined in order: fixed fragments around the title,
					// the header with the doctor's name and date, the sorted rows and the total.
					htmlPage = string.Concat(new string[9]
					{
						StringLookup.Get(40287202 << 1 ^ 80555966),
						text,
						StringLookup.Get(-(-122061083) ^ 122080037),
						text2,
						StringLookup.Get(343106375 ^ 343096213),
						text4,
						StringLookup.Get(-1252248550 + 698087099 ^ -554147527),
						text3,
						StringLookup.Get(248782953 ^ -1107543875 ^ -1289202476)
					});
				}
				catch (Exception ex)
				{
					throw ex;
				}
				return StringLookup.Get(-358494571 ^ -358509337) + DateTime.Now.ToString(StringLookup.Get(-491771442 ^ -491756048));
			}
			catch (Exception)
			{
				htmlPage = "";
				return "";
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Acts on three columns matched by lower-cased name; each branch reads the row through
		/// SelectedCells[0], so the selected cell is taken to be the clicked one.
		/// </summary>
		public void GridCellClick(int columnIndex)
		{
			if (form.resultsGrid.Columns[columnIndex].Name.ToLower() == StringLookup.Get(786018124 ^ 2003685974 ^ 1504980202))
			{
				int rowIndex = form.resultsGrid.SelectedCells[0].RowIndex;
				ContactsView contactsView = (ContactsView)form.resultsGrid.Rows[rowIndex].DataBoundItem;
				// A placeholder email counts as no email, so the picker starts empty instead of
				// showing the placeholder.
				string emailAddress = ((!(contactsView.Email == StringLookup.Get(unchecked(-2080120142 - -708388904) ^ -1371709948))) ? contactsView.Email : "");
				List<Contact> showAddresses = GetEmailContacts(patientAdapter, contactsView, new Dictionary<ContactAddressType, string>
				{
					{
						ContactAddressType.email,
						emailAddress
					}
				});
				// Always opens the picker dialog; idxContact is the chosen candidate and msg
				// carries the other result the dialog returns.
				DAO.Millewin.DaoTools.GetContactAddress(StringLookup.Get(unchecked(-1156177314 + 1555378375) ^ 399182263), StringLookup.Get(477342825 ^ 477361851), StringLookup.Get(-1064196135 ^ -1343781586 ^ 1870035453), ContactAddressType.email, showAddresses, Silent.Normal, forceDialog: true, out var idxContact, out var msg, StringLookup.Get(-336775973 ^ -336760843), StringLookup.Get(298833812 ^ 298828356), "", 250);
				int num = showAddresses.Count - 1;
				// With three candidates, index 1 gives the second candidate's address, index 5
				// gives msg, and -1 gives an empty string, which leaves the row unchanged.
				string text = ((0 <= idxContact && idxContact <= num) ? showAddresses[idxContact].contactAddresses[ContactAddressType.email] : ((idxContact >= 0) ? msg : string.Empty));
				if (!string.IsNullOrEmpty(text))
				{
					form.resultsGrid.SelectedCells[0].Value = text;
					if (0 <= idxContact && idxContact <= num)
					{
						// A picked candidate sets the owner cell to its role; otherwise a
						// looked-up value is used.
						form.resultsGrid.Rows[rowIndex].Cells[StringLookup.Get(-1501461737 ^ -1501441765)].Value = showAddresses[idxContact].role;
					}
					else
					{
						form.resultsGrid.Rows[rowIndex].Cells[StringLookup.Get(-2136888799 ^ -2136868819)].Value = StringLookup.Get(~868956521 ^ -868947906);
					}
					// The flag cell is set only when the final address differs from the one the
					// picker started with.
					if (emailAddress != text)
					{
						form.resultsGrid.Rows[rowIndex].Cells[StringLookup.Get(unchecked(381948583 + -2127522413) ^ -1745577186)].Value = true;
					}
				}
			}
			if (form.resultsGrid.Columns[columnIndex].Name.ToLower() == StringLookup.Get(-2130202759 ^ -2130182877))
			{
				int rowIndex = form.resultsGrid.SelectedCells[0].RowIndex;
				ContactsView contactsView = (ContactsView)form.resultsGrid.Rows[rowIndex].DataBoundItem;
				// Same flow as the email branch, but for the mobile number and its own cells.
				string phoneNumber = ((!(contactsView.Cellulare == StringLookup.Get(unchecked(-(1043580495)) ^ -1043567249))) ? contactsView.Cellulare : "");
				List<Contact> showAddresses = GetMobileContacts(patientAdapter, contactsView, new Dictionary<ContactAddressType, string> { 
				{
					ContactAddressType.mobile,
					phoneNumber
				} });
				DAO.Millewin.DaoTools.GetContactAddress(StringLookup.Get(unchecked(-1252248550 + 698087099) ^ -554143355), StringLookup.Get(-358494571 ^ -358509297), StringLookup.Get(-799019482 ^ -799033864), ContactAddressType.mobile, showAddresses, Silent.Normal, forceDialog: true, out var idxContact, out var msg, StringLookup.Get(-1471796952 >> 5 ^ -45978945), StringLookup.Get(-2044902582 ^ -2044897638), "", 250);
				int num = showAddresses.Count - 1;
				string text = ((0 <= idxContact && idxContact <= num) ? showAddresses[idxContact].contactAddresses[ContactAddressType.mobile] : ((idxContact >= 0) ? msg : string.Empty));
				if (!string.IsNullOrEmpty(text))
				{
					form.resultsGrid.SelectedCells[0].Value = text;
					if (0 <= idxContact && idxContact <= num)
					{
						form.resultsGrid.Rows[rowIndex].Cells[StringLookup.Get(unchecked(-791689397 + -288198579) ^ -1079876322)].Value = showAddresses[idxContact].role;
					}
					else
					{
						form.resultsGrid.Rows[rowIndex].Cells[StringLookup.Get(-1367150083 ^ -1367170181)].Value = StringLookup.Get(-270731285 ^ -270739133);
					}
					if (phoneNumber != text)
					{
						form.resultsGrid.Rows[rowIndex].Cells[StringLookup.Get(unchecked(1136684720 + 755269550) ^ 1891949946)].Value = true;
					}
				}
			}
			// Applies only in the online mode and reads the row as an ImmunizationView; on Yes the
			// grid is only refreshed.
			if (form.resultsGrid.Columns[columnIndex].Name.ToLower() == StringLookup.Get(1681477320 ^ 1681458036) && form.chkOnlyOnline.Checked)
			{
				int rowIndex = form.resultsGrid.SelectedCells[0].RowIndex;
				ImmunizationView immunizationView = (ImmunizationView)form.resultsGrid.Rows[rowIndex].DataBoundItem;
				if (!string.IsNullOrEmpty(immunizationView.Id) && TopMostMessageBox.Show(StringLookup.Get(27776678 ^ 27757240) + immunizationView.Id + StringLookup.Get(610861104 ^ 610873192), StringLookup.Get(unchecked(-1536569408 - -1952613494) ^ 416029244), MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					form.resultsGrid.Refresh();
				}
			}
		}

		/// <summary>
		/// The patient is always the first candidate. That entry uses the passed value when the
		/// row's email owner equals a looked-up string, and the patient's stored email otherwise.
		/// Each linked person with a non-empty IdEsa who is found and has an email is added as an
		/// adult, so the list holds one to six entries.
		/// </summary>
		private static List<Contact> GetEmailContacts(IPatientAdapter<IPaziente> _pAdapter, ContactsView rowdata, Dictionary<ContactAddressType, string> value)
		{
			List<Contact> list = new List<Contact>();
			IPaziente paziente = _pAdapter.GetPatientFromId(new IdMwPatient(rowdata.PatientId).IdStr);
			list.Add(new Contact
			{
				contactAddresses = ((!rowdata.ProprietarioEmail.Equals(StringLookup.Get(unchecked(-(-1702528155)) ^ 1702537779))) ? new Dictionary<ContactAddressType, string>
				{
					{
						ContactAddressType.email,
						paziente.Email
					}
				} : value),
				fullName = rowdata.Nome,
				idMw = rowdata.PatientId,
				isUnderage = (GetAge(rowdata.DataNascita) < 18),
				role = StringLookup.Get(34121063 ^ 34114511)
			});
			if (!string.IsNullOrEmpty(rowdata.Padre?.IdEsa))
			{
				// Presence is checked on IdEsa, but the lookup uses IdStr.
				IPaziente padre = _pAdapter.GetPatientFromId(rowdata.Padre?.IdStr);
				if (padre != null && !string.IsNullOrEmpty(padre.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.email,
								padre.Email
							}
						},
						fullName = padre.Cognome + StringLookup.Get(2073003089 ^ 1354414669 ^ 724905900) + padre.Nome,
						idMw = padre.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(unchecked(-1346791107 - -1982392862) ^ 635612647)
					});
				}
			}
			if (!string.IsNullOrEmpty(rowdata.Madre?.IdEsa))
			{
				IPaziente madre = _pAdapter.GetPatientFromId(rowdata.Madre?.IdStr);
				if (madre != null && !string.IsNullOrEmpty(madre.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.email,
								madre.Email
							}
						},
						fullName = madre.Cognome + StringLookup.Get(441190777 ^ 441194697) + madre.Nome,
						idMw = madre.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(-2044902582 ^ -2044891776)
					});
				}
			}
			if (!string.IsNullOrEmpty(rowdata.Tutore?.IdEsa))
			{
				IPaziente tutore = _pAdapter.GetPatientFromId(rowdata.Tutore?.IdStr);
				if (tutore != null && !string.IsNullOrEmpty(tutore.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.email,
								tutore.Email
							}
						},
						fullName = tutore.Cognome + StringLookup.Get(unchecked(-(-369847250)) ^ 369850978) + tutore.Nome,
						idMw = tutore.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(-366293795 << 4 ^ -1565727992)
					});
				}
			}
			if (!string.IsNullOrEmpty(rowdata.Tutore2?.IdEsa))
			{
				IPaziente secondoTutore = _pAdapter.GetPatientFromId(rowdata.Tutore2?.IdStr);
				if (secondoTutore != null && !string.IsNullOrEmpty(secondoTutore.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.email,
								secondoTutore.Email
							}
						},
						fullName = secondoTutore.Cognome + StringLookup.Get(unchecked(-(1762713843)) ^ -1762718019) + secondoTutore.Nome,
						idMw = secondoTutore.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(~-487248323 ^ 487259946)
					});
				}
			}
			if (!string.IsNullOrEmpty(rowdata.CareGiver?.IdEsa))
			{
				IPaziente careGiver = _pAdapter.GetPatientFromId(rowdata.CareGiver?.IdStr);
				if (careGiver != null && !string.IsNullOrEmpty(careGiver.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.email,
								careGiver.Email
							}
						},
						fullName = careGiver.Cognome + StringLookup.Get(610861104 ^ 610865536) + careGiver.Nome,
						idMw = careGiver.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(-1253630815 ^ -1253625253)
					});
				}
			}
			return list;
		}

		/// <summary>
		/// Mirror of GetEmailContacts for mobile numbers: the patient always comes first, then each
		/// found linked person who has a mobile number.
		/// </summary>
		private static List<Contact> GetMobileContacts(IPatientAdapter<IPaziente> _pAdapter, ContactsView rowdata, Dictionary<ContactAddressType, string> value)
		{
			List<Contact> list = new List<Contact>();
			IPaziente paziente = _pAdapter.GetPatientFromId(new IdMwPatient(rowdata.PatientId).IdStr);
			list.Add(new Contact
			{
				contactAddresses = ((!rowdata.ProprietarioCellulare.Equals(StringLookup.Get(-1588518047 ^ -2088646268 ^ 584107085))) ? new Dictionary<ContactAddressType, string>
				{
					{
						ContactAddressType.mobile,
						paziente.Cellulare
					}
				} : value),
				fullName = rowdata.Nome,
				idMw = rowdata.PatientId,
				isUnderage = (GetAge(rowdata.DataNascita) < 18),
				role = StringLookup.Get(-589026032 ^ -589036616)
			});
			if (!string.IsNullOrEmpty(rowdata.Padre?.IdEsa))
			{
				IPaziente padre = _pAdapter.GetPatientFromId(rowdata.Padre?.IdStr);
				if (padre != null && !string.IsNullOrEmpty(padre.Cellulare))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.mobile,
								padre.Cellulare
							}
						},
						fullName = padre.Cognome + StringLookup.Get(814106931 ^ 814110851) + padre.Nome,
						idMw = padre.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(842320532 ^ 842327080)
					});
				}
			}
			if (!string.IsNullOrEmpty(rowdata.Madre?.IdEsa))
			{
				IPaziente madre = _pAdapter.GetPatientFromId(rowdata.Madre?.IdStr);
				if (madre != null && !string.IsNullOrEmpty(madre.Cellulare))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.mobile,
								madre.Cellulare
							}
						},
						fullName = madre.Cognome + StringLookup.Get(2073003089 ^ 1354414669 ^ 724905900) + madre.Nome,
						idMw = madre.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(unchecked(1802694861 - 537615871) ^ 1265089540)
					});
				}
			}
			if (!string.IsNullOrEmpty(rowdata.Tutore?.IdEsa))
			{
				IPaziente tutore = _pAdapter.GetPatientFromId(rowdata.Tutore?.IdStr);
				if (tutore != null && !string.IsNullOrEmpty(tutore.Cellulare))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.mobile,
								tutore.Cellulare
							}
						},
						fullName = tutore.Cognome + StringLookup.Get(~-190161388 ^ 190165083) + tutore.Nome,
						idMw = tutore.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(2098587032 >> 6 ^ 32799054)
					});
				}
			}
			if (!string.IsNullOrEmpty(rowdata.Tutore2?.IdEsa))
			{
				IPaziente secondoTutore = _pAdapter.GetPatientFromId(rowdata.Tutore2?.IdStr);
				if (secondoTutore != null && !string.IsNullOrEmpty(secondoTutore.Cellulare))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.mobile,
								secondoTutore.Cellulare
							}
						},
						fullName = secondoTutore.Cognome + StringLookup.Get(1800363555 ^ 1800359827) + secondoTutore.Nome,
						idMw = secondoTutore.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(unchecked(-838452710 + 478457669) ^ -360003657)
					});
				}
			}
			if (!string.IsNullOrEmpty(rowdata.CareGiver?.IdEsa))
			{
				IPaziente careGiver = _pAdapter.GetPatientFromId(rowdata.CareGiver?.IdStr);
				if (careGiver != null && !string.IsNullOrEmpty(careGiver.Cellulare))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.mobile,
								careGiver.Cellulare
							}
						},
						fullName = careGiver.Cognome + StringLookup.Get(248782953 ^ -1107543875 ^ -1289221788) + careGiver.Nome,
						idMw = careGiver.IdMw.IdEsa,
						isUnderage = false,
						role = StringLookup.Get(-336775973 ^ -336782815)
					});
				}
			}
			return list;
		}

		/// <summary>
		/// Counts whole years and subtracts one when this year's birthday has not come yet; someone
		/// born on day 20 of the current month is one year short of the year difference until day
		/// 20. A birth date in the future gives a negative age.
		/// </summary>
		public static int GetAge(DateTime dataNascita)
		{
			DateTime today = DateTime.Today;
			DateTime dateTime = dataNascita;
			int num = today.Year - dateTime.Year;
			if (dateTime.Month > today.Month)
			{
				num--;
			}
			else if (dateTime.Month == today.Month && dateTime.Day > today.Day)
			{
				num--;
			}
			return num;
		}

		/// <summary>
		/// After the user confirms, switches the single-patient selection to the row's patient,
		/// labels the radio button with the name and reruns extraction, so the grid then shows only
		/// that patient.
		/// </summary>
		private void SelectPatientAndReload()
		{
			int rowIndex = form.resultsGrid.SelectedCells[0].RowIndex;
			ContactsView contactsView = (ContactsView)form.resultsGrid.Rows[rowIndex].DataBoundItem;
			if (TopMostMessageBox.Show(StringLookup.Get(unchecked(381948583 + -2127522413) ^ -1745582296) + contactsView.Nome + StringLookup.Get(-421506147 ^ -421495611), StringLookup.Get(-270731285 ^ -270739275), MessageBoxButtons.YesNo) == DialogResult.Yes)
			{
				form.SelectedPatient = new IdMwPatient(contactsView.PatientId);
				form.radioButton2.Checked = true;
				form.radioButton2.Text = contactsView.Nome ?? "";
				form.btnEstrai_Click(null, null);
			}
		}

		/// <summary>
		/// Tells the host this extractor works on one patient at a time.
		/// </summary>
		public enRetrieveType GetRetrieveType()
		{
			return enRetrieveType.OnlySinglePAtient;
		}

		/// <summary>
		/// Nothing happens after a send; the sync queue is handled inside Send itself.
		/// </summary>
		public void PostSend(bool isToBeDeleted)
		{
		}

		/// <summary>
		/// Creates the list and the Millewin instance before Init, so both fields are non-null from
		/// construction onward.
		/// </summary>
		public ContactExtractor()
		{
			contacts = new List<ContactsView>();
			millewin = new DAO.Millewin.Millewin();
		}

		/// <summary>
		/// Runs once per process before first use of the type, filling lookupTable with seven fixed
		/// pairs.
		/// </summary>
		static ContactExtractor()
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			dictionary.Add(StringLookup.Get(unchecked(1136684720 + 755269550) ^ 1891950590), StringLookup.Get(-319849784 ^ -319862118));
			dictionary.Add(StringLookup.Get(-2130202759 ^ -2130207019), StringLookup.Get(1878227430 ^ 1878215060));
			dictionary.Add(StringLookup.Get(unchecked(-1236430816 - 1643716791) ^ 1414815455), StringLookup.Get(unchecked(-1156177314 + 1555378375) ^ 399205191));
			dictionary.Add(StringLookup.Get(-1569388798 ^ -1569376574), StringLookup.Get(-2130202759 ^ -2130206941));
			dictionary.Add(StringLookup.Get(-923966806 ^ -923970714), StringLookup.Get(unchecked(778283928 - 874431736) ^ -96151846));
			dictionary.Add(StringLookup.Get(~-1591418773 ^ 1591422530), StringLookup.Get(-1569388798 ^ -1569376408));
			dictionary.Add(StringLookup.Get(1186089230 ^ -1727540761 ^ -541739191), StringLookup.Get(unchecked(-(773823630)) ^ -773829422));
			lookupTable = dictionary;
		}
	}
}
