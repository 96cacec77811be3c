using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Utility;

namespace MilleExtractor
{
    /// <summary>
    /// The extractor window: the extractor named by the project fills its grid, sends, prints and
    /// reacts to grid clicks.
    /// </summary>
    public partial class frmExtractor : Form
    {
        public string msgError;
        public string username;
        public string password;
        public DBConnectionParams ConnectionParams;
        /// <summary>The selected patient; null means all patients.</summary>
        public IIdMw SelectedPatient;
        public IUser CurrentUser;

        private IExtractor extractor;
        private string singlePatientText;
        private string allPatientsText;

        public frmExtractor(string userId, string username, string password, string project, string patientId)
        {
            InitializeComponent();
            // Mono's grid does not pick up the columns of a new data source of the binding source: rebind it.
            ResultsBindingSource.DataSourceChanged += (s, e) => { resultsGrid.DataSource = null; resultsGrid.DataSource = ResultsBindingSource; };
            singlePatientText = radioButton2.Text;
            allPatientsText = radioButton1.Text;
            ConnectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            this.username = username;
            this.password = password;
            using (var users = new UserAdapter(ConnectionParams))
                CurrentUser = users.GetUserFromId(userId);
            if (!string.IsNullOrEmpty(patientId))
                SelectedPatient = new IdMwPatient(patientId);

            Run(() =>
            {
                extractor = CreateExtractor(project);
                extractor.Init(CurrentUser, this);
                extractor.SetGUI();
                enRetrieveType retrieveType = extractor.GetRetrieveType();
                if (retrieveType == enRetrieveType.OnlyAllPatients)
                {
                    radioButton1.Checked = true;
                    radioButton2.Enabled = false;
                }
                else if (retrieveType == enRetrieveType.OnlySinglePAtient && radioButton1.Text == allPatientsText)
                {
                    radioButton2.Checked = true;
                    radioButton1.Enabled = false;
                }
            });
        }

        /// <summary>
        /// Creates the extractor from its namespace-qualified class name; "Class:argument" passes the
        /// argument to a constructor that takes a string.
        /// </summary>
        private static IExtractor CreateExtractor(string project)
        {
            string[] parts = (project ?? "").Split(new[] { ':' }, 2);
            Type type = typeof(frmExtractor).Assembly.GetType(parts[0]);
            if (type == null || !typeof(IExtractor).IsAssignableFrom(type))
                throw new ArgumentException("Estrattore sconosciuto: " + project);
            return (IExtractor)(parts.Length > 1
                ? Activator.CreateInstance(type, parts[1])
                : Activator.CreateInstance(type, true));
        }

        /// <summary>Runs a step of the extractor; a failure is shown and the window stays usable.</summary>
        private void Run(Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Exception inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                MessageBox.Show(this, inner.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public IPatientAdapter<IPaziente> GetPatientAdapter()
        {
            return new PazienteAdapter(ConnectionParams);
        }

        /// <summary>Returns an open connection of the given provider.</summary>
        public DbConnection CreateConnection(DbProviderFactory factory, DBConnectionParams connectionParams)
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionParams.ConnectionString();
            connection.Open();
            return connection;
        }

        public void btnEstrai_Click(object sender, EventArgs e)
        {
            if (extractor == null)
                return;
            if (radioButton1.Checked && radioButton1.Text == allPatientsText)
                SelectedPatient = null;
            Run(() => extractor.ExtractAndShowData(fromDatePicker.Value, toDatePicker.Value));
        }

        public void btnOk_Click(object sender, EventArgs e)
        {
            if (extractor == null)
                return;
            Run(() =>
            {
                bool errors = extractor.Send();
                extractor.PostSend(errors);
            });
        }

        private void btnStampa_Click(object sender, EventArgs e)
        {
            if (extractor == null)
                return;
            Run(() =>
            {
                string html;
                extractor.Stampa(out html);
                string file = Path.Combine(Path.GetTempPath(), "MilleExtractor_Stampa.html");
                File.WriteAllText(file, html ?? "");
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            });
        }

        private void resultsGrid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (extractor != null && e.RowIndex >= 0)
                Run(() => extractor.GridCellClick(e.ColumnIndex));
        }

        /// <summary>
        /// Choosing the single patient opens the patient search, unless the extractor uses the button
        /// for a choice of its own or works over all patients only.
        /// </summary>
        private void radioButton2_Click(object sender, EventArgs e)
        {
            if (radioButton2.Text != singlePatientText)
                return;
            if (extractor != null && extractor.GetRetrieveType() == enRetrieveType.OnlyAllPatients)
                return;
            using (var search = new FindPatient { ExtractorConfig = extractor })
            {
                search.OnSelectPatient += (s, a) =>
                {
                    SelectedPatient = search.SelectedID;
                    radioButton2.Text = singlePatientText = search.Nominativo;
                };
                search.ShowDialog(this);
            }
        }
    }
}
