/*
 * Builds a WinForms view of one patient's therapy plans by calling signed REST endpoints and
 * binding the returned list to the host form's grid. Init loads the selected patient and must run
 * before SetGUI, because SetGUI and the cell formatter read that patient's name and fiscal code.
 * Every service call follows the same path: take a bearer value from GetAccessToken, serialize an
 * anonymous request object, sign the SHA-256 hash of that JSON with the configured certificate
 * through SignPayload, and send the signature base64-encoded in a header. ExtractAndShowData turns
 * the radio-button choice into a filter, fetches and sorts the list, and rebinds it. GridCellClick
 * either downloads and opens a PDF or sends an update and then reloads. Closing the form may queue
 * a sync row for the user.
 */
using DAO;
using DAO.Millewin;
using MilleBridge;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using Newtonsoft.Json;
using ProtocolModels;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Utility;

namespace ProtocolExtraction
{
    /// <summary>
    /// Holds state for one form session: the form, user and patient set by Init, and the protocol
    /// list that each extraction replaces.
    /// </summary>
    internal class ProtocolExtractor : IExtractor
    {
        /// <summary>
        /// Created in Init from the form's connection parameters and used there only to load the
        /// patient.
        /// </summary>
        private IPatientAdapter<Beans.IPaziente> pazienteAdapter = null;
        private frmExtractor _frmExtractor = null;
        private Beans.IUser _user = null;
        /// <summary>
        /// Read by SetGUI and OnGridCellFormatting for display, so it must be loaded before either
        /// runs.
        /// </summary>
        private Beans.IPaziente _paziente = null;
        /// <summary>
        /// Replaced on every extraction and bound to the grid through the form's binding source.
        /// </summary>
        private List<ListaProtocolli> _listaProtocolliPaziente = null;
        private string _accessToken = "";
        private DBConnectionParams m_dbConnParams;
        private bool _isSyncEnabled;

        /// <summary>
        /// The database parameters are read from the Mille DSN connection string at construction,
        /// before Init is called.
        /// </summary>
        public ProtocolExtractor()
        {
            _listaProtocolliPaziente = new List<ListaProtocolli>();
            m_dbConnParams = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());
        }

        /// <summary>
        /// The form is stored first because the adapter needs its ConnectionParams and the patient
        /// lookup needs its SelectedPatient id string.
        /// </summary>
        public void Init(Beans.IUser currentUser, frmExtractor frm)
        {
            _frmExtractor = frm;
            pazienteAdapter = new MilleBridge.Adapter.PazienteAdapter(_frmExtractor.ConnectionParams);
            _user = currentUser;
            _paziente = pazienteAdapter.GetPatientFromId(_frmExtractor.SelectedPatient.IdStr);
            try
            {
                // A failure here leaves _accessToken as "". Each request calls the method
                // again anyway, so this field is not what they use.
                _accessToken = GetAccessToken();
            }
            catch (Exception e)
            {

            }


        }

        ~ProtocolExtractor()
        {
        }

        /// <summary>
        /// Reads the endpoint, region code and subscription key from region properties, falling
        /// back to built-in defaults when a property is empty. It POSTs them and returns the
        /// "urlServizi" value from the JSON response. It returns null when that value is empty, and
        /// "" when the body is missing, is not a JSON object, lacks the key, or logging throws.
        /// </summary>
        private string GetAccessToken()
        {
            //TEST - le url sono nella corretta regione: 22
            string urlRest = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "22", "");
            // An empty or missing property keeps the default endpoint.
            if (string.IsNullOrEmpty(urlRest))
            {
                //precedente comportamento mantenuto
                urlRest = "https://gateway-test.example/api/etichettainotecofattu/gf-emk-a4/prescrizione/elencoprotocolli";
            }
            // The default region code applies only when the property lookup returns null or an
            // empty string.
            string codiceRegione = "130";
            string codice = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "02", "");
            if (!string.IsNullOrEmpty(codice))
            {
                codiceRegione = codice;
            }
            // A configured subscription value replaces the default.
            string subscription = "<SUBSCRIPTION_KEY>";
            string sub = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "22subscription", "");
            if (!string.IsNullOrEmpty(sub))
            {
                subscription = sub;
            }
            RestClient client = new RestClient(urlRest);
            RestRequest request = new RestRequest { Method = Method.Post };
            //usando il default RestSharp imposta il forma application/json con [0]=[]
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer <ACCESS_TOKEN>");
            // These three values go out as request parameters, not headers, with encoding turned
            // on.
            request.AddParameter("codiceregione", codiceRegione, true);
            request.AddParameter("Subscription-Key", subscription, true);
            request.AddParameter("Version", "2019-03-06", true);
            // RestSharp's Execute does not throw on HTTP error statuses, so an error body reaches
            // the parsing below and usually ends in the catch.
            RestResponse response = client.Execute(request);

            var content = response.Content;

            try
            {
                // Logging sits inside the try, so a logging failure also makes the method return
                // "". The status argument is always the text "200", not the code the service
                // returned.
                ManagerProxy.getInstance().DebugLogManager.LogRequest(urlRest, "POST", "elenco protocolli", "200", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.Content, "POST", "elenco protocolli", "200", false);

                // Expects a top-level JSON object. For example, {"urlServizi":"abc"} gives "abc"
                // and {"urlServizi":""} gives null, while a body without that key raises
                // KeyNotFoundException and ends in the catch.
                string token = JsonConvert.DeserializeObject<Dictionary<string, object>>(content)["urlServizi"].ToString();
                return token.Length > 0 ? token : null;
            }
            catch (Exception e)
            {

            }

            return "";
        }

        /// <summary>
        /// Adds seven columns whose DataPropertyName values match the members of the bound items,
        /// then hooks form and grid events. Calling it twice would add duplicate columns and
        /// subscribe each handler twice.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewTextBoxColumn el = null;
            DataGridViewImageColumn i = null;
            DataGridViewLinkColumn lnk = null;

            el = new DataGridViewTextBoxColumn();
            el.DataPropertyName = "nomeProtocollo";
            el.Name = "nomeProtocollo";
            el.Width = 240;
            _frmExtractor.resultsGrid.Columns.Add(el);

            el = new DataGridViewTextBoxColumn();
            el.DataPropertyName = "numeroProtocollo";
            el.Name = "numeroProtocollo";
            el.Width = 120;
            _frmExtractor.resultsGrid.Columns.Add(el);

            el = new DataGridViewTextBoxColumn();
            el.DataPropertyName = "dataFineValidita";
            el.Name = "dataFineValidita";
            el.Width = 120;
            _frmExtractor.resultsGrid.Columns.Add(el);

            el = new DataGridViewTextBoxColumn();
            el.DataPropertyName = "iccpInterno";
            el.Name = "iccpInterno";
            el.Width = 120;
            _frmExtractor.resultsGrid.Columns.Add(el);

            el = new DataGridViewTextBoxColumn();
            el.DataPropertyName = "rsArzCausale";
            el.Name = "rsArzCausale";
            el.Width = 250;
            _frmExtractor.resultsGrid.Columns.Add(el);

            // The data value is not displayed here; OnGridCellFormatting supplies the same image
            // for every row.
            i = new DataGridViewImageColumn();
            i.DataPropertyName = "pdf";
            i.Name = "pdf";
            i.Width = 50;
            _frmExtractor.resultsGrid.Columns.Add(i);

            // Displays the patient's name, supplied at formatting time rather than taken from the
            // row.
            lnk = new DataGridViewLinkColumn();
            lnk.DataPropertyName = "pazienteLink";
            lnk.Name = "pazienteLink";
            lnk.Width = 150;
            _frmExtractor.resultsGrid.Columns.Add(lnk);

            // Column names are matched as strings by the formatting handler and by GridCellClick,
            // so renaming a column means changing those comparisons as well.
            _frmExtractor.resultsGrid.CellDoubleClick += OnGridCellDoubleClick;
            _frmExtractor.resultsGrid.CellFormatting += OnGridCellFormatting;
            _frmExtractor.FormClosed += OnFormClosed;
            // The date-range controls start hidden and reappear only while the third radio button
            // is checked, matching ExtractAndShowData, which sends dates only for SCADUTI.
            _frmExtractor.fromDatePicker.Visible = false;
            _frmExtractor.toDatePicker.Visible = false;
            _frmExtractor.lDataDa.Visible = false;
            _frmExtractor.lblAl.Visible = false;
            _frmExtractor.lblVaccino.Visible = false;
            _frmExtractor.Text = "Elenco Piani terapeutici ausili diabetici";
            _frmExtractor.chkZoster.Checked = false;
            _frmExtractor.chkCovid.Checked = false;
            _frmExtractor.chkZoster.Visible = false;
            _frmExtractor.chkCovid.Visible = false;
            _frmExtractor.chkInfluenza.Visible = false;
            _frmExtractor.chkPneumo.Visible = false;

            // The order matters: ExtractAndShowData maps radioButton2 to ATTIVI, radioButton3 to
            // SCADUTI, and anything else to TUTTI.
            _frmExtractor.radioButton1.Text = "Tutti";
            _frmExtractor.radioButton2.Text = "Attivi";
            _frmExtractor.radioButton3.Text = "Scaduti";
            _frmExtractor.radioButton3.Visible = true;
            _frmExtractor.radioButton3.CheckedChanged += OnScadutiCheckedChanged;
            _frmExtractor.radioButton1.CheckedChanged += OnTuttiCheckedChanged;
            _frmExtractor.lblPaz.Text = _paziente.Cognome + " " + _paziente.Nome;
            _frmExtractor.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _frmExtractor.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            _frmExtractor.msgError = "Nessun piano terapeutico ha associato il paziente";
            _frmExtractor.chkOnlyOnline.Visible = false;
            _frmExtractor.lblTotali.Text = "Totali:0";
            _frmExtractor.btnSend.Visible = false;
            _frmExtractor.btnStampa.Visible = false;
            // Hooking Shown makes the first extraction run as soon as the form appears.
            _frmExtractor.Shown += OnFormShown;

        }

        /// <summary>
        /// The iccpInterno column is visible only while the first radio button is checked; with
        /// either other choice it stays hidden.
        /// </summary>
        private void OnTuttiCheckedChanged(object sender, EventArgs e)
        {
            _frmExtractor.resultsGrid.Columns["iccpInterno"].Visible = _frmExtractor.radioButton1.Checked;
        }

        /// <summary>
        /// All four date controls follow the checked state of the third radio button together.
        /// </summary>
        private void OnScadutiCheckedChanged(object sender, EventArgs e)
        {
            _frmExtractor.lDataDa.Visible = _frmExtractor.radioButton3.Checked;
            _frmExtractor.lblAl.Visible = _frmExtractor.radioButton3.Checked;
            _frmExtractor.fromDatePicker.Visible = _frmExtractor.radioButton3.Checked;
            _frmExtractor.toDatePicker.Visible = _frmExtractor.radioButton3.Checked;
        }

        /// <summary>
        ///  Imposto la formattazione per la colonna PDF e la colonna collegamento generico
        /// </summary>
        private void OnGridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Image index 12 is taken from the form's image list, which therefore must hold at
            // least 13 images or the formatter throws.
            if (_frmExtractor.resultsGrid.Columns[e.ColumnIndex].Name == "pdf")
            {
                e.Value = _frmExtractor.imageList1.Images[12];
            }
            // Every row shows the same patient name, whatever the row's bound value.
            if (_frmExtractor.resultsGrid.Columns[e.ColumnIndex].Name == "pazienteLink")
            {
                e.Value = _paziente.Cognome + " " + _paziente.Nome;
            }
            // Only the displayed text becomes the patient's fiscal code. GridCellClick reads the
            // cell's underlying Value, so it still sends the iccpInterno value returned by the
            // service.
            if (_frmExtractor.resultsGrid.Columns[e.ColumnIndex].Name == "iccpInterno")
            {
                e.Value = _paziente.CodiceFiscale;
            }
            if (_frmExtractor.resultsGrid.Columns[e.ColumnIndex].Name == "inizioValidita")
            {
                e.Value = "N.D.";
            }
        }

        /// <summary>
        /// Crea la connesione alla base dati a seconda del tipo di database
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        private static System.Data.Common.DbConnection GetOpenConnection(string connString)
        {
            // Needs a provider registered under the invariant name "Npgsql", otherwise GetFactory
            // throws. The connection comes back unopened, so the caller must open and dispose it.
            System.Data.Common.DbConnection cnn = System.Data.Common.DbProviderFactories.GetFactory("Npgsql").CreateConnection();
            cnn.ConnectionString = connString;
            return cnn;
        }

        private void OnFormShown(object sender, EventArgs e)
        {
            // Calls the form's extract handler directly with null sender and arguments, as if the
            // button had been pressed.
            _frmExtractor.btnEstrai_Click(null, null);
        }

        void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // The sync check and the queue insert each build their own connection parameters from
            // the DSN, and the using block disposes the DAO after the single insert.
            if (CheckIsSyncEnabled())
            {
                using (SyncQueueDao syncQueueDao = new SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    syncQueueDao.AddRowForNewSync(_user.IdMw);
                }
            }
        }

        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        public void ExtractAndShowData(DateTime? dallaData, DateTime? allaData)
        {
            // The binding source and the list are cleared before the call, so a failed or empty
            // response leaves the grid empty and the total at zero.
            _frmExtractor.ResultsBindingSource.Clear();
            _frmExtractor.ResultsBindingSource.ResumeBinding();
            _listaProtocolliPaziente.Clear();
            _frmExtractor.resultsGrid.DataSource = _frmExtractor.ResultsBindingSource;

            // TUTTI is the default and also covers the case where no radio button is checked.
            ProtocolFilter tipo = ProtocolFilter.TUTTI;
            if (_frmExtractor.radioButton2.Checked)
                tipo = ProtocolFilter.ATTIVI;
            else if (_frmExtractor.radioButton3.Checked)
                tipo = ProtocolFilter.SCADUTI;

            string codiceFiscaleMedico = _user.CodiceFiscale;
            string codiceAzienda = _user.CodiceAsl;
            string codiceFiscalePaziente = _paziente.CodiceFiscale;
            // Dates are sent only for SCADUTI. For example, choosing Attivi with both pickers set
            // still sends null for both dates.
            DateTime? dataInizio = tipo != ProtocolFilter.SCADUTI ? null : dallaData;
            DateTime? dataFine = tipo != ProtocolFilter.SCADUTI ? null : allaData;
            string response = this.ElencoPianiTerapeuticiAusiliDiabetici(codiceFiscaleMedico, codiceAzienda, codiceFiscalePaziente, tipo, dataInizio, dataFine);
            // A null deserialization result or a missing listaProtocolli becomes an empty list,
            // but malformed JSON throws here and is not caught in this method.
            if (!string.IsNullOrEmpty(response))
                _listaProtocolliPaziente = JsonConvert.DeserializeObject<ElencoResponse>(response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })?.listaProtocolli ?? new List<ListaProtocolli>();

            //Ordinamento per data desc
            _listaProtocolliPaziente = _listaProtocolliPaziente.OrderByDescending(ord => DateTime.Parse(ord.dataFineValidita)).ToList();

            // Rebinding to the new list instance refreshes the grid, and the total counts the
            // sorted list.
            _frmExtractor.ResultsBindingSource.DataSource = _listaProtocolliPaziente;
            _frmExtractor.lblTotali.Text = "Totali:" + _listaProtocolliPaziente.Count().ToString() + "";

        }

        /// <summary>
        /// Metodo invocato da Extract And Show Data che esegue una chiamata sul servizio REST di Integrato9 per ricercare l'elenco delle ricetta del paziente
        /// </summary>
        /// <param name="codicefiscaleMedico">codice fiscale utente corrente</param>
        /// <param name="codiceAsl">Codice dell'asl dell'utente corrente</param>
        /// <param name="codiceFiscaleAssistito">codice fiscale del paziente</param>
        /// <param name="tipo">tipologia di visualizzazione data dai rb del form</param>
        /// <param name="dataInizio">data dalla </param>
        /// <param name="dataFine">data alla </param>
        /// <returns>stringa Json contenente l'elenco delle ricette</returns>
        public string ElencoPianiTerapeuticiAusiliDiabetici(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, ProtocolFilter tipo, DateTime? dataInizio, DateTime? dataFine)
        {
            // Sets a process-wide static, so every later ServicePointManager-based connection in
            // the process also lets the operating system pick the TLS version.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            string urlJson = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "PAZIENTI", "");
            if (string.IsNullOrEmpty(urlJson))
            {
                urlJson = "https://services.example/integr//3.4.2/piano-terapeutico/elenco-pi";
            }
            RestClient client = new RestClient(urlJson);
            RestRequest request = new RestRequest { Method = Method.Post };
            request.AddHeader("Content-Type", "application/json");
            // The bearer value is whatever GetAccessToken returns: the "urlServizi"
            // field, null when that field is empty, or "" on any failure. In the last two cases
            // the header is just "Bearer " followed by nothing.
            request.AddHeader("Authorization", "Bearer " + GetAccessToken());

            // The property names become the JSON keys. Dates are converted to UTC before
            // formatting, so on a machine at UTC+1, a local midnight is sent as 23:00:00.000 of
            // the previous day, and a null date is serialized as null.
            var ric = new
            {
                codicefiscaleMedico = codicefiscaleMedico,
                codiceAsl = codiceAsl,
                codiceFiscaleAssistito = codiceFiscaleAssistito,
                tipo = GetProtocolFilterName(tipo),
                dataInizio = dataInizio?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                dataFine = dataFine?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")
            };
            
            request.AddJsonBody(ric);



            // Recupero certificato
            string cert = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "CERT", "");
            // The file name is appended straight to ROOTFOLDER, so that path must already end with
            // a directory separator.
            if (string.IsNullOrEmpty(cert))
            {
                cert = "client.certs.example.p12";
            }
            // Loading fails with a CryptographicException when the file is missing or the password
            // does not match. That exception is not caught here and reaches the caller.
            X509Certificate2 certInt9 = new X509Certificate2(Utility.GenericUtils.ROOTFOLDER + cert, "<CERTIFICATE_PASSWORD>");
            // The signature covers Newtonsoft's serialization of the same anonymous object that
            // goes in the body.
            byte[] req = SignPayload(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ric)), certInt9);
            request.AddHeader("x-pleadssignature", Convert.ToBase64String(req));


            // The body is returned whatever the HTTP status, so an error payload goes on to
            // ExtractAndShowData's deserialization.
            RestResponse response = client.Execute(request);
            var content = response.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(ric), "POST", "elenco piani terapeutici per MMG", "200", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " " + response.Content, "POST", "elenco piani terapeutici per MMG", "200", false);
            }
            catch (Exception e)
            {

            }

            return content;
        }

        /// <summary>
        /// Metodo per convertire il tipo di visualizzazione. E' richiesto un singolo dal servizio.
        /// </summary>
        /// <param name="tipo">tipologia di visualizzazione data dai rb del form</param>
        /// <returns>stringa corrispondente alla tipologia di visualizzazione</returns>
        public static string GetProtocolFilterName(ProtocolFilter tipo)
        {
            // Converts the enum to the exact text the service expects; any value outside the three
            // cases becomes an empty string.
            switch (tipo)
            {
                case ProtocolFilter.ATTIVI:
                    return "ATTIVI";
                case ProtocolFilter.TUTTI:
                    return "TUTTI";
                case ProtocolFilter.SCADUTI:
                    return "SCADUTI";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Metodo per inviare la ricetta medica tramite webservice.
        /// </summary>
        /// <returns>true se inviato correttamente, false se presenta errore</returns>
        public bool Send()
        {
            return true;
        }

        /// <summary>
        /// Metodo per verificare se il medico ha l'integrazione col ss abilitata
        /// </summary>
        /// <returns>boleano</returns>
        private bool CheckIsSyncEnabled()
        {
            // Disposes the storage object after the one query, and returns IsSyncEnabled's answer
            // for the user's id string and the parsed flag unchanged.
            using (MilleDbStorage milledbstorage = new MilleDbStorage(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
            {
                bool boo;
                // A missing or unparsable TELBELIA_SYNC value counts as false before it is passed
                // on.
                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "TELBELIA_SYNC"), out boo))
                    boo = false;
                return milledbstorage.IsSyncEnabled(_user.IdMw.IdStr, boo);
            }

        }

        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }

        /// <summary>
        /// Column names are compared lowercase. Both branches need a current row, and both read the
        /// protocol from that row's formatted cell and the iccp from its bound value.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            // ToLower makes the column-name match case-insensitive, and the CurrentRow check skips
            // clicks when no row is selected.
            if (_frmExtractor.resultsGrid.Columns[columnIndex].Name.ToLower() == "pdf" && _frmExtractor.resultsGrid.CurrentRow != null)
            {
                try
                {
                    // Cursor wait
                    Cursor.Current = Cursors.WaitCursor;

                    string protocollo = _frmExtractor.resultsGrid.CurrentRow.Cells["numeroProtocollo"].FormattedValue.ToString();
                    // A null bound value throws NullReferenceException here, which the catch below
                    // shows in a message box.
                    string iccp = _frmExtractor.resultsGrid.CurrentRow.Cells["iccpInterno"].Value.ToString();

                    // GetProtocolloPdf returns null when the body has no "{", and
                    // File.WriteAllBytes then throws ArgumentNullException, which also ends in the
                    // error box.
                    byte[] stampa = GetProtocolloPdf(_frmExtractor.CurrentUser.CodiceFiscale, protocollo, iccp);

                    // A GUID in the name keeps repeated downloads from overwriting each other.
                    // Process.Start opens the file with the application associated with .pdf.
                    string tempFileName = Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
                    File.WriteAllBytes(tempFileName, stampa);
                    // open file
                    System.Diagnostics.Process.Start(tempFileName);
                }
                catch (Exception ex)
                {
                    Utility.TopMostMessageBox.Show(ex.Message, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // End cursor
                    Cursor.Current = Cursors.Default;
                }
            }

            if (_frmExtractor.resultsGrid.Columns[columnIndex].Name.ToLower() == "dataaggiornamento" && _frmExtractor.resultsGrid.CurrentRow != null)
            {
                // A null or empty reason, such as a blank entry, stops the update before any
                // confirmation.
                string motivo = Utility.TopMostMessageBox.ShowInputBox("Inserire Motivo Aggiornamento", "Aggiorna Piano", MessageBoxButtons.OKCancel);

                if (!String.IsNullOrEmpty(motivo))
                {
                    string protocollo = _frmExtractor.resultsGrid.CurrentRow.Cells["numeroProtocollo"].FormattedValue.ToString();
                    string iccp = _frmExtractor.resultsGrid.CurrentRow.Cells["iccpInterno"].Value.ToString();

                    // Only a Yes answer sends the update; No returns without any call.
                    if (Utility.TopMostMessageBox.Show("Sei sicuro di aggiornare il piano: " + protocollo + " di " + iccp + " con il motivo: " + motivo + "?", "Attenzione", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        try
                        {
                            // SendUpdate either returns true or throws, so errors reach the catch.
                            // The reload passes null dates, which are not sent even when SCADUTI
                            // is selected.
                            if (SendUpdate(_frmExtractor.CurrentUser.CodiceFiscale, protocollo, iccp, motivo))
                            {
                                Utility.TopMostMessageBox.Show("Il piano è stato aggiornato");
                                ExtractAndShowData(null, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            Utility.TopMostMessageBox.Show(ex.Message, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same token, certificate and signature steps as the list call. It returns
        /// true only for HTTP 200 and throws for every other status.
        /// </summary>
        bool SendUpdate(string codiceFiscaleMedico, string protocollo, string iccp, string motivo)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            string urlJson = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "PAZIENTI_AGGIORNAMENTO", "");
            if (string.IsNullOrEmpty(urlJson))
            {
                urlJson = "https://services.example/integr//3.4.2/piano-terapeutico/aggiorna";
            }
            RestClient client = new RestClient(urlJson);
            RestRequest request = new RestRequest { Method = Method.Post };
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetAccessToken());

            // These key names are the ones this endpoint reads, and they differ from those of the
            // PDF request.
            var ric = new
            {
                codicefiscaleMedico = codiceFiscaleMedico,
                acronimoProtocollo = protocollo,
                iccpInterno = iccp,
                motivoAggiornamento = motivo
            };

            request.AddJsonBody(ric);

            // Recupero certificato
            string cert = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "CERT", "");
            if (string.IsNullOrEmpty(cert))
            {
                cert = "client.certs.example.p12";
            }
            X509Certificate2 certInt9 = new X509Certificate2(Utility.GenericUtils.ROOTFOLDER + cert, "<CERTIFICATE_PASSWORD>");
            byte[] req = SignPayload(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ric)), certInt9);
            request.AddHeader("x-pleadssignature", Convert.ToBase64String(req));

            RestResponse response = client.Execute(request);

            var content = response.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(ric), "POST", "aggiorna Piano", "200", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " " + response.Content, "POST", "aggiorna Piano", "200", false);
            }
            catch (Exception e)
            {

            }

            // Any status other than 200, including other 2xx codes, goes to the error branch.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return true;
            }
            else
            {
                // A body containing "apierror" is parsed as Failure and its debugMessage becomes
                // the exception text; any other body gives the generic message.
                if (content.Contains("apierror"))
                {
                    Failure err = Newtonsoft.Json.JsonConvert.DeserializeObject<Failure>(content, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    throw new Exception(err.apierror.debugMessage);
                }
                else
                {
                    throw new Exception("Errore nella richiesta del servizio");
                }
            }

        }

        /// <summary>
        /// Metodo per stampare la ricetta/e selezionata/e
        /// </summary>
        /// <returns>array di byte contenente il file</returns>
        private byte[] GetProtocolloPdf(string codiceFiscaleMedico, string acronimoProtocollo, string iccp)
        {
            // Sends the doctor's fiscal code, the protocol and the iccp under the key
            // "iccprotocollo". A body that contains "{" is read dynamically as data.pdf and
            // decoded from base64; any other body gives null.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            // These settings only relax deserialization; the dynamic access below still throws at
            // run time if data or pdf is missing.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            string urlJson = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "STAMPA", "");
            if (string.IsNullOrEmpty(urlJson))
            {
                urlJson = "https://services.example/integr//3.4.2/piano-terapeutico/stampa-pdf";
            }
            RestClient client = new RestClient(urlJson);
            RestRequest request = new RestRequest { Method = Method.Post };
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetAccessToken());

            var ric = new
            {
                codicefiscaleMedico = codiceFiscaleMedico,
                acronimoProtocollo = acronimoProtocollo,
                iccprotocollo = iccp
            };

            request.AddJsonBody(ric);

            // Recupero certificato
            string cert = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "CERT", "");
            if (string.IsNullOrEmpty(cert))
            {
                cert = "client.certs.example.p12";
            }
            X509Certificate2 certInt9 = new X509Certificate2(Utility.GenericUtils.ROOTFOLDER + cert, "<CERTIFICATE_PASSWORD>");
            byte[] req = SignPayload(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ric)), certInt9);
            request.AddHeader("x-pleadssignature", Convert.ToBase64String(req));

            RestResponse response = client.Execute(request);

            var content = response.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(ric), "POST", "stampa piano terapeutico per MMG", "200", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " " + response.Content, "POST", "stampa ricetta medica per MMG", "200", false);
            }
            catch (Exception e)
            {

            }

            // A null body or one without "{" skips parsing, for example a plain-text error
            // message.
            if (content != null && content.Contains("{"))
            {
                dynamic result = JsonConvert.DeserializeObject(content, settings);

                // Invalid base64 in data.pdf throws FormatException, which GridCellClick shows in
                // its error box.
                return Convert.FromBase64String((string)result.data.pdf);
            }

            return null;
        }
        
        /// <summary>
        /// Hashes the bytes with SHA-256 and signs the hash with the certificate's RSA private key
        /// using PKCS#1 v1.5, the scheme RSACryptoServiceProvider uses. For a 2048-bit key the
        /// signature is 256 bytes, which is 344 base64 characters in the header.
        /// </summary>
        public byte[] SignPayload(byte[] array, X509Certificate2 mycert)
        {
            // A certificate without a private key gives null and the explicit exception below,
            // while a key of another RSA class makes this cast throw InvalidCastException.
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)mycert.PrivateKey;
            if (rsa == null)
                throw new Exception("No valid cert was found");

            SHA256Managed sha256 = new SHA256Managed();
            byte[] hashedData = sha256.ComputeHash(array);
            // MapNameToOID gives the SHA-256 algorithm identifier that SignHash needs alongside
            // the precomputed hash.
            return rsa.SignHash(hashedData, CryptoConfig.MapNameToOID("SHA256"));
        }

        public enRetrieveType GetRetrieveType()
        {
            // Tells the host that this extractor works on one selected patient at a time.
            return enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool boValid)
        {
        }
    }
    
}
