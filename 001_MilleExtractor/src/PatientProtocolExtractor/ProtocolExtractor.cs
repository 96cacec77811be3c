/*
 * Lists a patient's therapeutic protocols and aids from a remote REST service in the extractor
 * form's grid. From that grid the user can open a protocol's PDF or delete a protocol after giving
 * a reason. Init must run before SetGUI, because SetGUI and the cell formatter read the patient
 * and form that Init stores. Each service call (list, document, delete) gets a fresh bearer token
 * from GetAccessToken. It then signs the Newtonsoft JSON text of its body with a PFX certificate's
 * private key and sends the Base64 signature in X-Dem-Signature. The protocols list is shared
 * state: each extraction replaces it and binds it to the grid.
 */
using Beans;
using DAO;
using DAO.Millewin;
using Microsoft.CSharp.RuntimeBinder;
using MilleExtractor;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Utility;

namespace PatientProtocolExtractor
{
    /// <summary>
    /// Implements IExtractor for the extractor form. The form is handed in through Init, and its
    /// grid, radio buttons and date pickers drive every query.
    /// </summary>
    internal class ProtocolExtractor : IExtractor
    {
        #region Variabili Private

        /// <summary>
        /// Region key passed to every getResourceForRegion lookup, for the API URL, credentials and
        /// certificate file name.
        /// </summary>
        private const string RegionCode = "<REGION_CODE>";
        /// <summary>
        /// JSON property whose presence in the document response means a PDF was returned. Its
        /// dati_base64 member holds the file bytes.
        /// </summary>
        private const string DocumentKey = "<DOCUMENT_KEY>";

        private Beans.IUser user;
        /// <summary>
        /// Rows bound to the grid. It is never null: the constructor creates it, and
        /// ExtractAndShowData falls back to an empty list when the response has none.
        /// </summary>
        private List<ListaProtocolli> protocols;
        private Beans.IPaziente patient;
        private MilleBridge.Adapter.Interface.IPatientAdapter<Beans.IPaziente> patientAdapter;
        private frmExtractor form;
        /// <summary>
        /// Set once in Init. It stays null if GetAccessToken throws there, because that exception
        /// is swallowed.
        /// </summary>
        private string accessToken;
        private DBConnectionParams dbParams;
        #endregion

        public ProtocolExtractor()
        {
            this.protocols = new List<ListaProtocolli>();
            // Builds the database parameters from the Mille DSN connection string.
            this.dbParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        }

        public void Init(Beans.IUser currentUser, frmExtractor extractorForm)
        {
            this.form = extractorForm;
            this.patientAdapter = new MilleBridge.Adapter.PazienteAdapter(this.form.ConnectionParams);
            this.user = currentUser;
            // Loads the full patient record by the form's selected id. Names and fiscal code used
            // in queries and display all come from this object.
            this.patient = this.patientAdapter.GetPatientFromId(this.form.SelectedPatient.IdStr);
            // A failed token request must not stop the form from opening, so any exception here is
            // ignored.
            try
            {
                this.accessToken = GetAccessToken();
            }
            catch (Exception ex)
            {

            }
        }
        ~ProtocolExtractor()
        {
 
        }

        /// <summary>
        /// Reads URL, username and password for the region, falling back to built-in defaults when
        /// a setting is empty. It posts them form-encoded and reads "accessToken" from the JSON
        /// reply. It returns the token when non-empty and null when the value is an empty string.
        /// It returns "" when anything inside the try throws, for example a null or non-JSON body
        /// or a missing key. Callers append the result straight after "Bearer ".
        /// </summary>
        private string GetAccessToken()
        {
            var mwresponse = ManagerProxy.getInstance().DebugLogManager;
            var resource = ManagerProxy.getInstance().PropertiesManager;
            string auditbaseurl = (string)resource.getResourceForRegion(RegionCode, "TMP_ASPC_API_URL", "");
            if (string.IsNullOrEmpty(auditbaseurl))
            {
                auditbaseurl = "liguria_accreditamento_dem_api";
            }

            var auditusername = "utente@esempio.example";
            string str = (string)resource.getResourceForRegion(RegionCode, "TMP_ASPC_API_USERNAME", "");
            if (!string.IsNullOrEmpty(str))
            {
                auditusername = str;
            }

            var auditpassword = "<API_PASSWORD>";
            string str1 = (string)resource.getResourceForRegion(RegionCode, "TMP_ASPC_API_PASSWORD", "");
            if (!string.IsNullOrEmpty(str1))
            {
                auditpassword = str1;
            }

            var restClient = new RestClient(auditbaseurl);
            var req = new RestRequest
            {
                Method = Method.Post
            };
            req.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            req.AddHeader("Accept", "application/json");
            req.AddParameter("Username", auditusername);
            req.AddParameter("Password", auditpassword);
            req.AddParameter("Client", "<CLIENT_ID>", true);
            RestResponse res = restClient.Execute(req);
            var responseJson = res.Content;
            try
            {
                // Logging sits inside the same try as parsing, so a logging failure also makes the
                // method return "".
                mwresponse.LogRequest(auditbaseurl, "AUTH POST", "<log-param>", "<log-param>", false);
                mwresponse.LogResponse(res.Content, "<log-param>", "<log-param>", "<log-param>", false);
                // Example: a body of {"accessToken":"abc"} yields "abc". A body without that key
                // throws KeyNotFoundException, and the method returns "".
                var strJsonRes = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseJson)["accessToken"].ToString();

                if (strJsonRes.Length > 0)
                    return strJsonRes;
                else
                    return null;

            }
            catch (Exception ex)
            {
            }
            return "";
        }

        #region GUI
        /// <summary>
        /// Builds the grid columns and adapts the shared extractor form to protocols: date controls
        /// hidden, vaccine checkboxes off, send and print buttons hidden. Each DataPropertyName
        /// matches a ListaProtocolli property so binding fills the cells. FormatResultsCell later
        /// replaces what several columns show.
        /// </summary>
        public void SetGUI()
        {

            DataGridViewColumn dataGridViewImageColumnIm = new DataGridViewImageColumn();
            dataGridViewImageColumnIm = new DataGridViewTextBoxColumn();
            dataGridViewImageColumnIm.DataPropertyName = "codiceAziendaAppartenenza";
            dataGridViewImageColumnIm.Name = "codiceAziendaAppartenenza";
            dataGridViewImageColumnIm.Width = 240;
            this.form.resultsGrid.Columns.Add(dataGridViewImageColumnIm);

            dataGridViewImageColumnIm = new DataGridViewTextBoxColumn();
            dataGridViewImageColumnIm.DataPropertyName = "numeroProtocollo";
            dataGridViewImageColumnIm.Name = "numeroProtocollo";
            dataGridViewImageColumnIm.Width = 120;
            this.form.resultsGrid.Columns.Add(dataGridViewImageColumnIm);

            dataGridViewImageColumnIm = new DataGridViewTextBoxColumn();
            dataGridViewImageColumnIm.DataPropertyName = "tipologiaAusilioPaziente";
            dataGridViewImageColumnIm.Name = "tipologiaAusilioPaziente";
            dataGridViewImageColumnIm.Width = 120;
            this.form.resultsGrid.Columns.Add(dataGridViewImageColumnIm);


            dataGridViewImageColumnIm = new DataGridViewTextBoxColumn();
            dataGridViewImageColumnIm.DataPropertyName = "autorizzatoDa";
            dataGridViewImageColumnIm.Name = "autorizzatoDa";
            dataGridViewImageColumnIm.Width = 120;
            this.form.resultsGrid.Columns.Add(dataGridViewImageColumnIm);

            dataGridViewImageColumnIm = new DataGridViewTextBoxColumn();
            dataGridViewImageColumnIm.DataPropertyName = "autorizzatoCon";
            dataGridViewImageColumnIm.Name = "autorizzatoCon";
            dataGridViewImageColumnIm.Width = 250;
            this.form.resultsGrid.Columns.Add(dataGridViewImageColumnIm);

            //image column
            dataGridViewImageColumnIm = new DataGridViewImageColumn();
            dataGridViewImageColumnIm.DataPropertyName = "imageString";
            dataGridViewImageColumnIm.Name = "imageString";
            dataGridViewImageColumnIm.Width = 50;
            this.form.resultsGrid.Columns.Add(dataGridViewImageColumnIm);

            // Link column; clicking it in GridCellClick starts the delete flow.
            var dataGridViewTextBoxColumnPr = new DataGridViewLinkColumn();
            dataGridViewTextBoxColumnPr.DataPropertyName = "Identificativo";
            dataGridViewTextBoxColumnPr.Name = "Identificativo";
            dataGridViewTextBoxColumnPr.Width = 150;
            this.form.resultsGrid.Columns.Add(dataGridViewTextBoxColumnPr);

            // Handlers are attached each time SetGUI runs, so it is meant to be called once per
            // form.
            this.form.resultsGrid.CellDoubleClick += new DataGridViewCellEventHandler(OnGridCellDoubleClick);
            this.form.resultsGrid.CellFormatting += new DataGridViewCellFormattingEventHandler(FormatResultsCell);
            this.form.FormClosed += new FormClosedEventHandler(OnFormClosed);




            // Date pickers and their labels start hidden and appear only while radioButton3 is
            // checked, via OnDateRangeCheckedChanged.
            this.form.fromDatePicker.Visible = false;
            this.form.toDatePicker.Visible = false;
            this.form.lDataDa.Visible = false;
            this.form.lblAl.Visible = false;
            this.form.lblVaccino.Visible = false;
            this.form.Text = "Elenco Protocolli Terapeutici/Ausilii/Dispositivi";
            this.form.chkZoster.Checked = false;
            this.form.chkCovid.Checked = false;
            this.form.chkZoster.Visible = false;
            this.form.chkCovid.Visible = false;
            this.form.chkInfluenza.Visible = false;
            this.form.chkPneumo.Visible = false;
            this.form.radioButton1.Text = "Attivi al momento corrente";
            this.form.radioButton2.Text = "Attivi nelle ultime due settimane";
            this.form.radioButton3.Text = "Attivi in data specifica";
            this.form.radioButton3.Visible = true;
            // radioButton3 toggles the date controls. radioButton1 toggles the delete link column,
            // so deletion is offered only for the current-protocols view once the user changes the
            // selection.
            this.form.radioButton3.CheckedChanged += new EventHandler(OnDateRangeCheckedChanged);
            this.form.radioButton1.CheckedChanged += new EventHandler(OnCurrentCheckedChanged);

            this.form.lblPaz.Text = this.patient.Cognome + " " + this.patient.Nome;
            this.form.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            this.form.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            this.form.msgError = "<MSG_ERROR>";
            this.form.chkOnlyOnline.Visible = false;
            this.form.lblTotali.Text = "";
            this.form.btnSend.Visible = false;
            this.form.btnStampa.Visible = false;
            // Runs an extraction automatically when the form first appears, through the form's own
            // extract button handler.
            this.form.Shown += new EventHandler(OnFormShown);
        }

        /// <summary>
        /// Shows the Identificativo link column only while the current-protocols option is checked.
        /// </summary>
        private void OnCurrentCheckedChanged(object sender, EventArgs e)
        {
            this.form.resultsGrid.Columns["Identificativo"].Visible = this.form.radioButton1.Checked;
        }

        private void OnDateRangeCheckedChanged(object sender, EventArgs e)
        {
            this.form.fromDatePicker.Visible = this.form.radioButton3.Checked;
            this.form.toDatePicker.Visible = this.form.radioButton3.Checked;
            this.form.lDataDa.Visible = this.form.radioButton3.Checked;
            this.form.lblAl.Visible = this.form.radioButton3.Checked;
        }

        /// <summary>
        /// Changes only the displayed value, not the bound one. The image column always shows image
        /// 12 of the form's image list. The first column shows the patient's surname and name.
        /// numeroProtocollo shows the patient's fiscal code. The link column shows fixed text.
        /// Other columns show their bound values unchanged.
        /// </summary>
        private void FormatResultsCell(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (this.form.resultsGrid.Columns[e.ColumnIndex].Name == "imageString")
            {
                e.Value = this.form.imageList1.Images[12];
            }
            if (this.form.resultsGrid.Columns[e.ColumnIndex].Name == "codiceAziendaAppartenenza")
            {
                e.Value = ((Beans.Interface.IPazienteBase)this.patient).Cognome + " " + ((Beans.Interface.IPazienteBase)this.patient).Nome;
            }
            if (this.form.resultsGrid.Columns[e.ColumnIndex].Name == "numeroProtocollo")
            {
                e.Value = ((Beans.Interface.IPazienteBase)this.patient).CodiceFiscale;
            }
            if (this.form.resultsGrid.Columns[e.ColumnIndex].Name == "Identificativo")
            {
                e.Value = "<LINK_TEXT>";
            }
        }

        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        private void OnFormShown(object sender, EventArgs e)
        {
            this.form.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// On close, queues a new sync row for the user when sync is enabled. The DAO is disposed
        /// by the using block.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.IsSyncEnabled())
            {
                using (MilleBridge.QueueAdapter.SyncQueueDao syncQueueDao = new MilleBridge.QueueAdapter.SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    syncQueueDao.AddRowForNewSync(this.user.IdMw);
                }
            }
        }
        #endregion

        /// <summary>
        /// Clears the binding source and list, then picks the query type from the radio buttons;
        /// when neither radioButton2 nor radioButton3 is checked, it is Current. It calls the list
        /// service and binds the sorted result. Empty content leaves the list empty. Non-empty
        /// content that is not valid JSON throws from DeserializeObject.
        /// </summary>
        public void ExtractAndShowData(DateTime? DataInizio, DateTime? DataFine)
        {
            this.form.ResultsBindingSource.Clear();
            this.form.ResultsBindingSource.ResumeBinding();
            this.protocols.Clear();
            this.form.resultsGrid.DataSource = this.form.ResultsBindingSource;
            ProtocolQueryType queryType = ProtocolQueryType.Current;
            if (this.form.radioButton2.Checked)
            {
                queryType = ProtocolQueryType.LastTwoWeeks;
            }
            else if (this.form.radioButton3.Checked)
            {
                queryType = ProtocolQueryType.DateRange;
            }
            string strCodiceFiscaleMedicoUser = ((Beans.IPdsUser)this.user).CodiceFiscale;
            string strCodiceAslUser = ((Beans.IPdsUser)this.user).CodiceAsl;
            string strCodiceFiscalePaziente = ((Beans.Interface.IPazienteBase)this.patient).CodiceFiscale;
            // Dates are sent only for DateRange. Example: with radioButton2 checked, the type is
            // LastTwoWeeks and both dates are null whatever the pickers hold.
            DateTime? datainizio = (queryType == ProtocolQueryType.DateRange) ? DataInizio : null;
            DateTime? datafine = (queryType == ProtocolQueryType.DateRange) ? DataFine : null;
            string strJsonRes = this.ElencoPianiTerapeuticiAusiliDiabetici(strCodiceFiscaleMedicoUser, strCodiceAslUser, strCodiceFiscalePaziente, queryType, datainizio, datafine);
            if (!string.IsNullOrEmpty(strJsonRes))
            {
                // Null properties are skipped. A missing listaProtocolli becomes an empty list, so
                // the sort and Count below never see null.
                protocols = JsonConvert.DeserializeObject<ElencoResponse>(strJsonRes, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }).listaProtocolli ?? new List<ListaProtocolli>();
            }

            // Newest end of validity first. DateTime.Parse throws if any row has a missing or
            // unparseable dataFineValidita, which aborts the whole extraction.
            protocols = protocols.OrderByDescending(ord => DateTime.Parse(ord.dataFineValidita)).ToList();
            this.form.ResultsBindingSource.DataSource = this.protocols;
            this.form.lblTotali.Text = "<TOTAL_PREFIX>" + protocols.Count().ToString() + " ";

        }

        /// <summary>
        /// Posts the list query and returns the raw response content without checking the status
        /// code. The caller treats any non-empty content as JSON.
        /// </summary>
        public string ElencoPianiTerapeuticiAusiliDiabetici(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, ProtocolQueryType tipo, DateTime? dataInizio, DateTime? dataFine)
        {
            // These ServicePointManager settings are process-wide and affect every later HTTP
            // call. The callback accepts a server certificate only when there are no policy
            // errors, and TLS 1.2 is forced.
            ServicePointManager.ServerCertificateValidationCallback = (sender, serverCertificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string restAPIBaseUrl = string.Empty;
            restAPIBaseUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(RegionCode, "TMP_ASPC_API_URL", "");
            if (string.IsNullOrEmpty(restAPIBaseUrl))
            {
                restAPIBaseUrl = "liguria_accreditamento_dem_api";
            }

            RestClient resClient = new RestClient(restAPIBaseUrl);
            var reqClient = new RestRequest { Method = Method.Post };
            reqClient.AddHeader("Content-Type", "application/json");
            reqClient.AddHeader("Authorization", "Bearer " + this.GetAccessToken());

            // Anonymous property names become the JSON field names. Dates are converted to UTC
            // before formatting as yyyy-MM-dd. For example, local midnight in a zone ahead of UTC
            // is sent as the previous calendar day.
            var body = new
            {
                codiceFiscaleMedico = codicefiscaleMedico,
                codiceAssl = codiceAsl,
                codiceFiscaleAssistito = codiceFiscaleAssistito,
                tipologiaAusilio = ToTipologiaCode(tipo),
                dataInizioDa = ((dataInizio == null) ? null : dataInizio.Value.ToUniversalTime().ToString("yyyy-MM-dd")),
                dataInizioA = ((dataFine == null) ? null : dataFine.Value.ToUniversalTime().ToString("yyyy-MM-dd"))
            };

            // Names here are already camel-cased, so RestSharp's body and the Newtonsoft text
            // signed below use the same field names.
            reqClient.AddJsonBody(body);
            string certFileName = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(RegionCode, "TMP_ASPC_FILE", "");
            if (string.IsNullOrEmpty(certFileName))
            {
                certFileName = "client202305.pfx";
            }
            // Loads the client PFX from a fixed folder plus the configured file name, falling back
            // to a default name when none is configured.
            X509Certificate2 certificate = new X509Certificate2("C:/MilleClient/Certificato/client-certificate-liguria/" + certFileName, "<CERT_PASSWORD>");
            string jsonPostBody = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            // The signature covers the UTF-8 bytes of the Newtonsoft serialization and travels
            // Base64-encoded in a header.
            var data = this.SignPayload(Encoding.UTF8.GetBytes(jsonPostBody), certificate);
            reqClient.AddHeader("X-Dem-Signature", Convert.ToBase64String(data, 0));

            RestResponse response = resClient.Execute(reqClient);
            var content = response.Content; // raw content as string

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(Newtonsoft.Json.JsonConvert.SerializeObject(body),
                    "LIST PIANI TERAPEUTICI", "<log-param>", "<log-param>", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " " + response.Content,
                     "<log-param>", "<log-param>", "<log-param>", false);
            }
            catch (Exception ex)
            {

            }

            return content;
        }

        /// <summary>
        /// Maps the query type to the service's tipologiaAusilio code. An undefined enum value
        /// yields "".
        /// </summary>
        public static string ToTipologiaCode(ProtocolQueryType queryType)
        {
            switch (queryType)
            {
                case ProtocolQueryType.Current:
                    return "<TIPOLOGIA_CURRENT>";
                case ProtocolQueryType.LastTwoWeeks:
                    return "<TIPOLOGIA_LAST_TWO_WEEKS>";
                case ProtocolQueryType.DateRange:
                    return "<TIPOLOGIA_DATE_RANGE>";
                default:
                    return "";
            }
        }

        public bool Send()
        {
            return true;
        }

        /// <summary>
        /// Reads the national DISATTIVA_TS_SYNC property. A missing or non-boolean value counts as
        /// false. The parsed flag and the user's id go unchanged to MilleDbStorage.IsSyncEnabled,
        /// which gives the result.
        /// </summary>
        private bool IsSyncEnabled()
        {
            bool result;
            using (MilleBridge.MilleDbStorage milleDbStorage = new MilleBridge.MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                if (!Boolean.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "DISATTIVA_TS_SYNC"), out bool isSyncTsEnabled))
                {
                    isSyncTsEnabled = false;
                }
                result = milleDbStorage.IsSyncEnabled(this.user.IdMw.IdStr, isSyncTsEnabled);
            }
            return result;
        }

        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }


        /// <summary>
        /// Handles two columns. The image column downloads and opens the protocol PDF. The link
        /// column asks for a reason, confirms, deletes, and reloads. Clicks elsewhere, or with no
        /// current row, do nothing.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            // The column name is lower-cased before comparing.
            if (this.form.resultsGrid.Columns[columnIndex].Name.ToLower() == "imagestring" && this.form.resultsGrid.CurrentRow != null)

            {
                try
                {
                    // The wait cursor is reset in finally, so it is restored even when the
                    // download fails.
                    Cursor.Current = Cursors.WaitCursor;
                    // Reads Value rather than FormattedValue, because the formatter replaces this
                    // column's display with the patient's fiscal code. The bound protocol number
                    // survives only in Value.
                    string numeroProtocollo = this.form.resultsGrid.CurrentRow.Cells["numeroProtocollo"].Value.ToString();
                    string autorizzatoCon = this.form.resultsGrid.CurrentRow.Cells["autorizzatoCon"].FormattedValue.ToString();
                    byte[] array = this.GetProtocolDocument(((Beans.IPdsUser)this.form.CurrentUser).CodiceFiscale, numeroProtocollo, ((Beans.Interface.IPazienteBase)this.patient).CodiceFiscale);
                    // A GUID file name keeps each download from colliding with earlier temp PDFs.
                    string text = Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
                    // When no document came back, the array is null and WriteAllBytes throws. The
                    // catch below swallows that, so nothing opens and no message appears.
                    File.WriteAllBytes(text, array);
                    // Starting a file path opens it with the application associated with .pdf.
                    Process.Start(text);
                }
                catch (System.Exception ex)
                {
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }

            if (this.form.resultsGrid.Columns[columnIndex].Name.ToLower() == "identificativo" && this.form.resultsGrid.CurrentRow != null)

            {
                // Entries 0 and 1 of messageErrorsDelete are the prompt texts, 3 is the
                // confirmation format, and 2 is the success message. Cancel or an empty reason
                // ends the flow.
                string motivo = Utility.TopMostMessageBox.ShowInputBox(MilleExtractor.ConfigurationManager.messageErrorsDelete[0].ToString(), MilleExtractor.ConfigurationManager.messageErrorsDelete[1].ToString(), MessageBoxButtons.OKCancel, "<input-caption>", "", -1, true, "", false);
                if (!string.IsNullOrEmpty(motivo))
                {
                    string numeroProtocollo = this.form.resultsGrid.CurrentRow.Cells["numeroProtocollo"].Value.ToString();
                    string autorizzatoCon = this.form.resultsGrid.CurrentRow.Cells["autorizzatoCon"].FormattedValue.ToString();
                    // The confirmation shows the protocol number, the authorisation text and the
                    // reason, in placeholders {0} to {2}.
                    if (Utility.TopMostMessageBox.Show(string.Format(MilleExtractor.ConfigurationManager.messageErrorsDelete[3].ToString(), numeroProtocollo, autorizzatoCon, motivo), "<confirm-caption>", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                    {
                        try
                        {
                            // DeleteProtocol returns true or throws, so failures reach the catch
                            // below and show the exception message.
                            if (this.DeleteProtocol(((Beans.IPdsUser)this.form.CurrentUser).CodiceFiscale, ((Beans.Interface.IPazienteBase)this.patient).CodiceFiscale, numeroProtocollo, motivo))
                            {
                                Utility.TopMostMessageBox.Show(MilleExtractor.ConfigurationManager.messageErrorsDelete[2].ToString());
                                // The list is reloaded after a successful delete, using whichever
                                // radio button is currently checked and the chosen dates.
                                this.ExtractAndShowData(this.form.fromDatePicker.Value, this.form.toDatePicker.Value);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Utility.TopMostMessageBox.Show(ex.Message, "<error-caption>", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Posts a delete request signed like the other calls. It returns true only for HTTP 200.
        /// Any other status throws, so callers never see false.
        /// </summary>
        private bool DeleteProtocol(string CodiceFiscaleMedicoPrescrittore, string CodicePaziente, string NperoProtocollo, string MotivoEliminazione)
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, serverCertificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string resourceForRegion = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(RegionCode, "TMP_ASPC_API_URL", "");
            if (string.IsNullOrEmpty(resourceForRegion))
            {
                resourceForRegion = "liguria_accreditamento_dem_api";
            }
            RestClient restClient = new RestClient(resourceForRegion);
            RestRequest req = new RestRequest() {Method = Method.Post};
            req.AddHeader("Content-Type", "application/json");
            req.AddHeader("Authorization", "Bearer " + this.GetAccessToken());
            // The JSON field names come from these anonymous property names, nperoProtocollo
            // included, exactly as spelled.
            var body = new
            {
                codiceFiscaleMedicoPrescrittore = CodiceFiscaleMedicoPrescrittore,
                codicePaziente = CodicePaziente,
                nperoProtocollo = NperoProtocollo,
                motivoEliminazione = MotivoEliminazione
            };
            req.AddJsonBody(body);
            string certFileName = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(RegionCode, "TMP_ASPC_FILE", "");
            if (string.IsNullOrEmpty(certFileName))
            {
                certFileName = "client202305.pfx";
            }
            X509Certificate2 certificate = new X509Certificate2("C:/MilleClient/Certificato/client-certificate-liguria/" + certFileName, "<CERT_PASSWORD>");
            string s = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            var data = this.SignPayload(Encoding.UTF8.GetBytes(s), certificate);
            req.AddHeader("X-Dem-Signature", Convert.ToBase64String(data, 0));
            RestResponse restResponse = restClient.Execute(req);
            string responseJson = restResponse.Content;
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(s, "<log-param>", "<log-param>", "<log-param>", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + " " + restResponse.Content, "<log-param>", "<log-param>", "<log-param>", false);
            }
            catch (Exception ex)
            {
            }
            if (restResponse.StatusCode == HttpStatusCode.OK)
            {
                return true;
            }
            else
            {
                // The service's own debugMessage is shown only when the body carries "apierror".
                // Any other failure gets the generic message.
                if (responseJson != null && responseJson.Contains("apierror"))
                {
                    // Reads apierror.debugMessage from a Failure object. If that member is absent,
                    // the null access throws a different exception whose message is shown instead.
                    throw new Exception(JsonConvert.DeserializeObject<Failure>(responseJson, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }).apierror.debugMessage);
                }
                throw new Exception("Chiamata verso servizio esterno non funzionante");
            }
        }

        /// <summary>
        /// Requests a protocol's PDF and returns its decoded bytes. It returns null when the body
        /// is null or lacks DocumentKey.
        /// </summary>
        private byte[] GetProtocolDocument(string codicefiscaleMedico, string NumeroProtocollo, string CodiceFiscalePaziente)
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, serverCertificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // These settings ignore null values and JSON members that have no matching property.
            JsonSerializerSettings deserializationSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            string resourceForRegion = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(RegionCode, "TMP_ASPC_API_URL", "");
            if (string.IsNullOrEmpty(resourceForRegion))
            {
                resourceForRegion = "liguria_accreditamento_dem_api";
            }

            RestClient restClient = new RestClient(resourceForRegion);
            var req = new RestRequest
            {
                Method = Method.Post
            };
            req.AddHeader("Content-Type", "application/json");
            req.AddHeader("Authorization", "Bearer " + this.GetAccessToken());
            var body = new
            {
                CodiceFiscaleMedicoPrescrittore = codicefiscaleMedico,
                NumeroProtocollo = NumeroProtocollo,
                CodiceFiscalePaziente = CodiceFiscalePaziente
            };
            // Sent as the signed text: RestSharp's JSON writer would camel-case these names.
            req.AddStringBody(Newtonsoft.Json.JsonConvert.SerializeObject(body), DataFormat.Json);
            string certFileName = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(RegionCode, "TMP_ASPC_FILE", "");
            if (string.IsNullOrEmpty(certFileName))
            {
                certFileName = "client202305.pfx";
            }
            X509Certificate2 certificate = new X509Certificate2("C:/MilleClient/Certificato/client-certificate-liguria/" + certFileName, "<CERT_PASSWORD>");
            string s = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            var data = this.SignPayload(Encoding.UTF8.GetBytes(s), certificate);
            req.AddHeader("X-Dem-Signature", Convert.ToBase64String(data, 0));

            RestResponse restResponse = restClient.Execute(req);
            string responseJson = restResponse.Content;
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(s, "GET PDF PIANO TERAPEUTICO", "<log-param>", "<log-param>", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + " " + restResponse.Content, "<log-param>", "<log-param>", "<log-param>", false);
            }
            catch (Exception ex)
            {
            }
            // A substring test over the raw text, followed by reading the top-level DocumentKey
            // property through dynamic binding. The Base64 in dati_base64 is decoded to bytes.
            if (responseJson != null && responseJson.Contains(DocumentKey))
            {
                dynamic resJson = JsonConvert.DeserializeObject(responseJson, deserializationSettings);

                return Convert.FromBase64String((string)resJson[DocumentKey].dati_base64);
            }
            return null;
        }

        /// <summary>
        /// Hashes the payload with SHA-256 and signs the hash with the certificate's RSA key.
        /// Passing the SHA-256 OID to SignHash produces a PKCS#1 v1.5 signature. A certificate
        /// without a private key gives null and the exception below. A key of another provider type
        /// fails the cast.
        /// </summary>
        public byte[] SignPayload(byte[] payload, X509Certificate2 certificate)
        {

            RSACryptoServiceProvider rsacryptoServiceProvider = (RSACryptoServiceProvider)certificate.PrivateKey;
            if (rsacryptoServiceProvider == null)
            {
                throw new Exception("Private key Certificato non valida.");
            }
            SHA256Managed sha256Managed = new SHA256Managed();
            byte[] rgbHash = sha256Managed.ComputeHash(payload);
            return rsacryptoServiceProvider.SignHash(rgbHash, CryptoConfig.MapNameToOID(HashAlgorithmName.SHA256.Name));
        }

        /// <summary>
        /// This extractor works on one patient at a time.
        /// </summary>
        public MilleExtractor.enRetrieveType GetRetrieveType()
        {
            return MilleExtractor.enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool p_send)
        {
        }



    }
}
