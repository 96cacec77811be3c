/*
 * Drives a WinForms immunization extraction screen that works alongside a running Millewin client.
 * Init stores the user and form, tries to create a service object by reflection, and connects
 * millewin with the user's credentials. SetGUI then builds the results grid and hooks the form
 * events. When the form is shown, it runs the extraction, and if any row has no Paziente it also
 * runs the confirm action. Double-clicking a row acts on the selected patient only while a
 * Millewin process is running. Closing the form shows an outcome message, may queue a sync row,
 * and disconnects millewin, which the finalizer also does.
 */
using Beans;
using Batching;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor;
using Millennium.Millewin.Contract;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Utility;
using static System.Net.Mime.MediaTypeNames;
using static Utility.GenericUtils;

namespace App.Immunization
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        private dynamic ServiceProxy;
        private frmExtractor extractorForm;
        private IIdentityFinder ConfigSource;
        private IUser currentUser;
        private List<ImmunizationView> immunizationViews;
        private IMillewin millewin;
        private string defaultAdministrationRoute;
        private string defaultInjectionSite;
        private Dictionary<string, Tuple<string, string>> fieldMappings;
        private bool isSending;

        /// <summary>
        /// Order matters: the user and form are stored first, the reflected instance is attempted,
        /// and the connection is made last. The casts to IPdsUser throw InvalidCastException if the
        /// user does not implement that interface.
        /// </summary>
        public void Init(IUser user, frmExtractor form)
        {
            currentUser = user;
            extractorForm = form;
            // Any exception from loading is swallowed here and again inside LoadReflectedInstance,
            // so ServiceProxy can be null after Init while the connection is still attempted.
            try
            {
                LoadReflectedInstance();
            }
            catch (Exception)
            {
            }

            millewin.Connetti("", string.Empty, ((IPdsUser)user).Username, ((IPdsUser)user).Password, null);
        }

        /// <summary>
        /// Runs on the garbage collector's finalizer thread at an unpredictable time. This is in
        /// addition to the disconnect done in OnFormClosed.
        /// </summary>
        ~ImmunizationExtractor()
        {
            millewin.Disconnetti();
        }

        /// <summary>
        /// Loads the assembly from a path relative to the working directory and creates the type
        /// through its parameterless constructor. ServiceProxy is dynamic, so members called on it
        /// are resolved only at run time.
        /// </summary>
        private void LoadReflectedInstance()
        {
            try
            {
                Type type = Assembly.LoadFrom("IpMxXpZEKtbOR2T44Gm.dll").GetType("IpMxXpZEKtbOR2T44Gm.VjAiprjRkS3Hu38hRCR");
                ServiceProxy = Activator.CreateInstance(type);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each column's DataPropertyName binds to an ImmunizationView property, and Name is the
        /// header text. Columns are appended in the order shown, so each call adds a full extra set
        /// of columns and handlers; call it once per form.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn dataGridViewColumn = new DataGridViewImageColumn();
            dataGridViewColumn.DataPropertyName = "StatoImg";
            dataGridViewColumn.Name = "";
            dataGridViewColumn.Width = 50;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "DataVaccino";
            dataGridViewColumn.Name = "Data";
            dataGridViewColumn.Width = 70;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewLinkColumn();
            dataGridViewColumn.DataPropertyName = "Nome";
            dataGridViewColumn.Name = "Paziente";
            dataGridViewColumn.Width = 160;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "CodiceFiscale";
            dataGridViewColumn.Name = "Codice Fiscale";
            dataGridViewColumn.Width = 120;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "NomeVaccino";
            dataGridViewColumn.Name = "Categoria";
            dataGridViewColumn.Width = 430;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "Id";
            dataGridViewColumn.Name = "Id";
            dataGridViewColumn.Width = 200;
            // The Id column stays bound to each row but is not displayed.
            dataGridViewColumn.Visible = false;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewImageColumn();
            dataGridViewColumn.DataPropertyName = "Dettaglio";
            dataGridViewColumn.Name = "Duplicato";
            dataGridViewColumn.Width = 50;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "Stato";
            dataGridViewColumn.Name = "Eseguita da";
            dataGridViewColumn.Width = 70;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewLinkColumn();
            dataGridViewColumn.DataPropertyName = "Dato";
            dataGridViewColumn.Name = "Centro";
            dataGridViewColumn.Width = 120;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewCheckBoxColumn();
            dataGridViewColumn.DataPropertyName = "DaInviare";
            dataGridViewColumn.Name = "Atto";
            dataGridViewColumn.Width = 70;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DefaultCellStyle.ForeColor = Color.Red;
            dataGridViewColumn.DataPropertyName = "Errore";
            dataGridViewColumn.Name = "Duplicato2";
            dataGridViewColumn.Width = 450;
            extractorForm.resultsGrid.Columns.Add(dataGridViewColumn);
            extractorForm.resultsGrid.CellDoubleClick += OnCellDoubleClick;
            extractorForm.FormClosed += OnFormClosed;
            // The date range defaults to the start of the current season through the current
            // moment.
            extractorForm.fromDatePicker.Value = GetSeasonStartDate();
            extractorForm.toDatePicker.Value = DateTime.Now;
            extractorForm.Text = "Extractor per centri vittime di COVID-19";
            extractorForm.chkZoster.Checked = false;
            extractorForm.chkCovid.Checked = false;
            extractorForm.chkZoster.Visible = false;
            extractorForm.chkCovid.Visible = false;
            extractorForm.chkInfluenza.Visible = false;
            extractorForm.chkPneumo.Visible = false;
            extractorForm.lblVaccino.Visible = false;
            // Wrapping plus row auto-sizing lets the wide red error column grow row height instead
            // of truncating text.
            extractorForm.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            extractorForm.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            extractorForm.msgError = "Area VAX/SASN0P di MillewinC non disponibile. Se il problema persiste, contattare l'assistenza";
            extractorForm.Shown += OnFormShown;
        }

        /// <summary>
        /// Month &gt; 8 means September to December. For example, in month 10 of year Y the result
        /// is 1 September of Y, while in month 3 of year Y it is 1 September of Y-1.
        /// </summary>
        private DateTime GetSeasonStartDate()
        {
            return new DateTime((DateTime.Now.Month > 8) ? DateTime.Now.Year : (DateTime.Now.Year - 1), 9, 1);
        }

        /// <summary>
        /// Invokes the form's button handlers directly with null arguments, so the extraction runs
        /// as soon as the form appears. The null-conditional operators make the check false when
        /// immunizationViews is null.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e)
        {
            extractorForm.btnEstrai_Click(null, null);
            if (immunizationViews?.FindAll((ImmunizationView view) => view.Paziente == null)?.Count > 0)
            {
                extractorForm.btnOk_Click(null, null);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // A send left unfinished takes priority over the success message. Only one of the two
            // messages is ever shown.
            if (isSending)
            {
                TopMostMessageBox.Show("Estrazione dati non riuscita!" + Environment.NewLine + Environment.NewLine + "Potrebbero esserci problemi di connessione al database del PDS, se il problema persiste, contattare l\'assistenza.", "Avviso", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            if (immunizationViews.FindAll(view => view.Paziente == null)?.Count > 0)
            {
                TopMostMessageBox.Show("Ok, Vaccinazioni COVID-19 inviate correttamente!", "Avviso", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
          
            // The using block disposes the queue DAO right after the single row for the current
            // user is added.
            if (IsSyncEnabled())
            {
                using (var _syncQueue = new MilleBridge.QueueAdapter.SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    _syncQueue.AddRowForNewSync(currentUser.IdMw);
                }
            }
            // The null check lets closing proceed when no Millewin connection object exists.
            if (millewin != null)
            {
                millewin.Disconnetti();
            }
        }

        /// <summary>
        /// RowIndex is -1 for header clicks, so only data rows proceed.
        /// </summary>
        private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (IsProcessRunning("millewin") && millewin != null && e.RowIndex >= 0)
            {
                ExtractSelectedPatient();
            }
        }

        private void OpenSelectedPatient()
        {
            // Only the first selected cell decides the row, so with several selected cells the
            // others are ignored.
            int rowIndex = extractorForm.resultsGrid.SelectedCells[0].RowIndex;
            ImmunizationView selectedView = (ImmunizationView)extractorForm.resultsGrid.Rows[rowIndex].DataBoundItem;
            // The patient is resolved lazily from the fiscal code and cached on the view, so later
            // calls for the same row skip the lookup.
            if(selectedView.Paziente == null)
            {
                selectedView.Paziente = new PazienteAdapter(extractorForm.ConnectionParams).GetPatientFromCF(currentUser.IdMw.IdStr, selectedView.CodiceFiscale);
            }
            string patientId = selectedView.Paziente.IdMw.IdStr;
            // A blank Millewin id is treated as a deleted or missing patient, and nothing is sent
            // to Millewin.
            if (string.IsNullOrWhiteSpace(patientId))
            {
                TopMostMessageBox.Show("Puntamento paziente non riuscito!" + Environment.NewLine + Environment.NewLine + "Verificare che il paziente non risulti cancellato.", extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // The form is minimized before switching the patient, presumably to bring the Millewin
            // window forward.
            extractorForm.WindowState = FormWindowState.Minimized;


            int result = millewin.SetCurrentPatient(new Beans.IdMwPatient(patientId), "Vaccinazioni");
            // A result of 0 and a result of -1 each show a specific message; any other value shows
            // nothing.
            if (result == 0)
            {
                TopMostMessageBox.Show("Puntamento non riuscito!" + Environment.NewLine + Environment.NewLine + "Contattare l'assistenza.", extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (result == -1)
            {
                TopMostMessageBox.Show("Puntamento non riuscito!" + Environment.NewLine + Environment.NewLine + "Paziente non trovato.", extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
        // dai processi in esecuzione, controlla se il nome di uno di essi contiene 'text'
        internal static bool IsProcessRunning(string text)
        {
            // Matching is a case-insensitive substring test on every process name. For example,
            // "millewin" matches any process whose name contains it, and the loop returns on the
            // first hit.
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if (process.ProcessName.ToLower().Contains(text.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// These static lookup tables are shared by every instance of the class.
        /// </summary>
        public static Dictionary<string, string> PrimaryCodeMap;

        public static Dictionary<string, string> SecondaryCodeMap;
        
        public static Dictionary<string, string> SiteLookup;

    }
}
