/*
 * Drives an immunization extractor window. Init stores the user and form, tries to load a plugin
 * type and connects through millewin, so it has to run before SetGUI, which uses the stored form.
 * SetGUI builds the results grid, sets default dates and wires the form events. When the form is
 * shown, an extraction runs and may be confirmed automatically. Double-clicking a row can open
 * that patient, and closing the form reports the outcome, may queue a sync row and disconnects.
 */
using Beans;
using Beans.Interface;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using MilleExtractor.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Batching;
using Millennium.Millewin.Contract;
using Utility;


namespace Immunization.Extraction
{
	internal partial class ImmunizationExtractor : IExtractor
	{
		/// <summary>
		/// Holds the instance created by LoadPluginInstance, and stays null if that load fails.
		/// </summary>
		private dynamic dynamicHost;

		private frmExtractor extractorForm;

		private IIdentityFinder dataService;

		private IUser currentUser;

		/// <summary>
		/// Rows read by the shown and closed handlers to decide on the automatic confirm and the
		/// closing message.
		/// </summary>
		private List<ImmunizationView> immunizations;

		private IMillewin millewin;

		private string defaultRoute;

		private string defaultSite;

		private Dictionary<string, Tuple<string, string>> fieldMappings;

		/// <summary>
		/// When set, the closing handler shows its error message instead of the message about sent
		/// items.
		/// </summary>
		private bool hasErrors;

		public static Dictionary<string, string> SiteCodeMap;

		/// <summary>
		/// The user must also implement IPdsUser, because its Username and Password are cast out
		/// for the connection. Otherwise the cast throws.
		/// </summary>
		public void Init(IUser user, frmExtractor form)
		{
			currentUser = user;
			extractorForm = form;
			// Plugin load failures are absorbed here, so the connection below still runs.
			try
			{
				LoadPluginInstance();
			}
			catch (Exception)
			{
			}
			millewin.Connetti(StringResources.StringDecoder.GetText(12768), string.Empty, ((IPdsUser)user).Username, ((IPdsUser)user).Password, null);
		}

		/// <summary>
		/// Disconnects again when the object is finalized, in addition to the disconnect in
		/// OnFormClosed.
		/// </summary>
		~ImmunizationExtractor()
		{
			millewin.Disconnetti();
		}

		private void LoadPluginInstance()
		{
			try
			{
				// Loads an assembly from a path, resolves a type by name and instantiates it with
				// its parameterless constructor.
				Type type = Assembly.LoadFrom(StringResources.StringDecoder.GetText(23966)).GetType(StringResources.StringDecoder.GetText(24034));
				dynamicHost = Activator.CreateInstance(type);
			}
			catch (Exception)
			{
			}
		}

		public void SetGUI()
		{
			// Columns are added in this order, and that order is the display order of the grid.
			// Each DataPropertyName binds the column to a property of the bound row items.
			DataGridViewColumn dataGridViewColumn = new DataGridViewImageColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(12896);
			dataGridViewColumn.Name = "";
			dataGridViewColumn.Width = 50;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(12916);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(12942);
			dataGridViewColumn.Width = 70;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewLinkColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(12954);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(6616);
			dataGridViewColumn.Width = 160;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(12966);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(6670);
			dataGridViewColumn.Width = 120;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(12996);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(13022);
			dataGridViewColumn.Width = 430;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(13040);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(13052);
			dataGridViewColumn.Width = 200;
			// This column stays bound but is hidden from the user.
			dataGridViewColumn.Visible = false;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewImageColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(13070);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(13070);
			dataGridViewColumn.Width = 50;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(10206);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(10206);
			dataGridViewColumn.Width = 70;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewLinkColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(10546);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(10546);
			dataGridViewColumn.Width = 120;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewCheckBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(13092);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(13114);
			dataGridViewColumn.Width = 70;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			// Text in this column is drawn in red.
			dataGridViewColumn.DefaultCellStyle.ForeColor = Color.Red;
			dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(13138);
			dataGridViewColumn.Name = StringResources.StringDecoder.GetText(13138);
			dataGridViewColumn.Width = 450;
			extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
			extractorForm.resultsGrid.CellDoubleClick += OnCellDoubleClick;
			extractorForm.FormClosed += OnFormClosed;
			// Sets the default range, which runs from the start date computed below up to now.
			extractorForm.fromDatePicker.Value = GetDefaultStartDate();
			extractorForm.toDatePicker.Value = DateTime.Now;
			extractorForm.Text = StringResources.StringDecoder.GetText(24102);
			extractorForm.chkZoster.Checked = false;
			extractorForm.chkCovid.Checked = false;
			extractorForm.chkZoster.Visible = false;
			extractorForm.chkCovid.Visible = false;
			extractorForm.chkInfluenza.Visible = false;
			extractorForm.chkPneumo.Visible = false;
			extractorForm.lblVaccino.Visible = false;
			// Wrapped text plus auto-sized rows lets long cell text grow the row height instead of
			// being clipped.
			extractorForm.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
			extractorForm.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			extractorForm.msgError = StringResources.StringDecoder.GetText(7110);
			extractorForm.Icon = Resources.logo_lanvedor;
			// Makes the extraction start on its own as soon as the window first appears.
			extractorForm.Shown += new EventHandler(OnFormShown);
		}

		private void OnFormShown(object sender, EventArgs e)
		{
			// Runs the extraction button's handler directly, passing null sender and args.
			extractorForm.btnEstrai_Click(null, null);
			List<ImmunizationView> list = immunizations;
			// Confirms automatically only when at least one row passes the cached filter. If
			// immunizations is null, the null-conditional chain yields null, the comparison is
			// false and nothing is confirmed. The filter delegate is created once and then reused
			// from DelegateCache.
			if (((list != null) ? list.FindAll(DelegateCache.SentWithoutErrorFilter ?? (DelegateCache.SentWithoutErrorFilter = DelegateCache.Instance.IsSentWithoutError)) : null)?.Count > 0)
			{
				extractorForm.btnOk_Click(null, null);
			}
		}

		private DateTime GetDefaultStartDate()
		{
			// Starts on 1 September of the current year when the month is September or later,
			// otherwise of the previous year. For example, month 10 of year Y gives 1 September of
			// Y, while month 3 of year Y gives 1 September of Y-1.
			return new DateTime((DateTime.Now.Month > 8) ? DateTime.Now.Year : (DateTime.Now.Year - 1), 9, 1);
		}

		private void OnFormClosed(object sender, FormClosedEventArgs e)
		{
			// The error message takes precedence, so the sent message appears only when hasErrors
			// is false.
			if (hasErrors)
			{
				TopMostMessageBox.Show(StringResources.StringDecoder.GetText(13210), StringResources.StringDecoder.GetText(5952), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else if (immunizations.FindAll(DelegateCache.SentFilter ?? (DelegateCache.SentFilter = DelegateCache.Instance.IsSent))?.Count > 0)
			{
				TopMostMessageBox.Show(StringResources.StringDecoder.GetText(24158), StringResources.StringDecoder.GetText(5952), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			if (IsSyncEnabled())
			{
				// The using block disposes the DAO right after it adds a row for the current user.
				using (SyncQueueDao syncQueueDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
				{
					syncQueueDao.AddRowForNewSync(currentUser.IdMw);
				}
			}
			if (millewin != null)
			{
				millewin.Disconnetti();
			}
		}

		private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			// Acts only when the named process is running, the connection exists and the click is
			// on a data row. A header click reports a RowIndex of -1.
			if (IsProcessRunning(StringResources.StringDecoder.GetText(13840)) && millewin != null && e.RowIndex >= 0)
			{
				ConfirmPatientSelection();
			}
		}

		private void OpenSelectedPatient()
		{
			// Uses the row of the first selected cell, not necessarily the row that was
			// double-clicked.
			int rowIndex = extractorForm.resultsGrid.SelectedCells[0].RowIndex;
			ImmunizationView immunizationView = (ImmunizationView)extractorForm.resultsGrid.Rows[rowIndex].DataBoundItem;
			// Looks the patient up by CodiceFiscale only once. Storing it on the row item lets
			// later opens of the same row skip the lookup.
			if (immunizationView.Paziente == null)
			{
				IPaziente paziente = new MilleBridge.Adapter.PazienteAdapter(extractorForm.ConnectionParams).GetPatientFromCF(currentUser.IdMw.IdStr, immunizationView.CodiceFiscale);
				immunizationView.Paziente = paziente;
			}
			string patientId = ((IPazienteBase)immunizationView.Paziente).IdMw.IdStr;
			// A blank patient id means no patient could be resolved, so only a message is shown
			// and nothing is opened.
			if (string.IsNullOrWhiteSpace(patientId))
			{
				TopMostMessageBox.Show(StringResources.StringDecoder.GetText(10796) + Environment.NewLine + Environment.NewLine + StringResources.StringDecoder.GetText(10870), extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else
			{
				// Minimizes the extractor before switching the patient.
				extractorForm.WindowState = FormWindowState.Minimized;
				int result = millewin.SetCurrentPatient(new IdMwPatient(patientId), StringResources.StringDecoder.GetText(13860));
				// Results 0 and -1 get different explanatory messages, and any other result shows
				// nothing.
				if (result == 0)
				{
					TopMostMessageBox.Show(StringResources.StringDecoder.GetText(13868) + Environment.NewLine + Environment.NewLine + StringResources.StringDecoder.GetText(13972), extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				else if (result == -1)
				{
					TopMostMessageBox.Show(StringResources.StringDecoder.GetText(13868) + Environment.NewLine + Environment.NewLine + StringResources.StringDecoder.GetText(14234), extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
		}

		internal static bool IsProcessRunning(string processName)
		{
			Process[] processes = Process.GetProcesses();
			foreach (Process process in processes)
			{
				// Compares lowercased names by substring, so a process whose name only contains
				// the given text also counts. The loop returns on the first match.
				if (process.ProcessName.ToLower().Contains(processName.ToLower()))
				{
					return true;
				}
			}
			return false;
		}
	}
}
