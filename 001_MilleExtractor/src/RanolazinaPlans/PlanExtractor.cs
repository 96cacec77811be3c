/*
 * Fetches a patient's therapy plans from a remote service for one of three drug protocols, shows
 * them in the extractor form's grid, and opens a plan's PDF on request. The host must call Init
 * before SetGUI, because SetGUI reads the form and patient that Init stores. ExtractAndShowData
 * and DownloadPlanPdf follow the same request pattern. Each one gets a fresh token from
 * GetUserToken, sends a JSON POST, and signs that JSON with SignPayload using a certificate file.
 * The class also changes process-wide TLS settings on ServicePointManager each time it calls the
 * service.
 */
using DAO;
using DAO.Millewin;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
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
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Utility;

namespace RanolazinaPlans
{
	/// <summary>
	/// Implements IExtractor for single-patient plan retrieval. Most of its state is held in the
	/// private fields declared at the end of the class.
	/// </summary>
	internal class PlanExtractor : IExtractor
	{
		/// <summary>
		/// Stores the form and user and loads the patient chosen in the form. This must run before
		/// SetGUI and any extraction, because those read the patient's name and tax code.
		/// </summary>
		public void Init(Beans.IUser pUser, frmExtractor pFrm)
		{
			this.form = pFrm;
			this.patientAdapter = new PazienteAdapter(this.form.ConnectionParams);
			this.user = pUser;
			this.patient = this.patientAdapter.GetPatientFromId(this.form.SelectedPatient.IdStr);
			try
			{
				// The token is fetched once here, and any failure is ignored. Each later request
				// still calls GetUserToken again for its own token.
				this.userToken = this.GetUserToken();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Maps a protocol status to the filter string sent in the list request. Any status other
		/// than the three cases gives an empty string.
		/// </summary>
		public static string GetFilterCode(ProtocolTypes.ProtocolStatus tipo)
		{
			string result;
			switch (tipo)
			{
				case ProtocolTypes.ProtocolStatus.Ranolazina:
					result = "Ranolazina";
					break;
				case ProtocolTypes.ProtocolStatus.Ticagrelor:
					result = "Ticagrelor";
					break;
				case ProtocolTypes.ProtocolStatus.InibitoriPCSK9:
					result = "InibitoriPCSK9";
					break;
				default:
					result = "";
					break;
			}
			return result;
		}

        /// <summary>
        /// Logs in to the token service with form-encoded credentials and reads userToken from the
        /// JSON reply. It returns null when the token is an empty string. It returns "" when the
        /// reply lacks the key, is not a JSON object, or logging throws, because every such
        /// exception is swallowed.
        /// </summary>
        private string GetUserToken()
        {
            // The URL and credentials each come from a regional setting, with a built-in value
            // used only when the setting is missing or empty.
            string url = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SISS_FARMACI_EXTERNAL_URL_01", "", "") as string;
            
            if (string.IsNullOrEmpty(url))
            {
                url = "https://sissfarmaci.sanita/CEFarmaci/rest/farmaco/sundryUserService";
            }
            string serviceUser = "SERVICE_USER_PLACEHOLDER";
            string serviceUserConf = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SISS_FARMACI_EXTERNAL_UTENTE", "", "") as string;
            if (!string.IsNullOrEmpty(serviceUserConf))
            {
                serviceUser = serviceUserConf;
            }
            string servicePassword = "SERVICE_PASSWORD_PLACEHOLDER";
            string servicePasswordConf = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SISS_FARMACI_EXTERNAL_USERPWD", "", "") as string;
            if (!string.IsNullOrEmpty(servicePasswordConf))
            {
                servicePassword = servicePasswordConf;
            }
            RestClient restClient = new RestClient(url);
            RestRequest restRequest = new RestRequest();
            restRequest.Method = Method.Post;
            restRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            restRequest.AddHeader("Accept", "application/json");
            restRequest.AddParameter("user", serviceUser, true);
            restRequest.AddParameter("pwd", servicePassword, true);
            restRequest.AddParameter("facilityService", "CEFarmaci", true);
            RestResponse restResponse = restClient.Execute(restRequest, default(CancellationToken));
            String result = restResponse.Content;

            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(url, "POST", "LOGIN", "PianiTerapeutici", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.Content, "POST", "LOGIN", "PianiTerapeutici", false);
                // Throws KeyNotFoundException if the reply has no userToken field. The catch below
                // turns that into the "" return.
                string s = JsonConvert.DeserializeObject<Dictionary<string, object>>(result)["userToken"].ToString();
                return s.Length > 0 ? s : null;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Builds the grid columns and hooks the grid and form events. It also hides the date
        /// pickers and vaccine controls, and relabels the radio buttons and captions for the three
        /// protocols.
        /// </summary>
        public void SetGUI()
        {
            // This image column is replaced on the next statement before it is used.
            DataGridViewColumn dataGridViewColumn =
                new DataGridViewImageColumn();
            dataGridViewColumn =
                new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "testo";
            dataGridViewColumn.Name = "testo";
            dataGridViewColumn.Width = 240;
            this.form.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "dataFineValidita";
            dataGridViewColumn.Name = "dataFineValidita";
            dataGridViewColumn.Width = 120;
            this.form.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn =
                new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "numeroPerPaziente";
            dataGridViewColumn.Name = "numeroPerPaziente";
            dataGridViewColumn.Width = 120;
            this.form.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn =
                new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "protocolloAIC";
            dataGridViewColumn.Name = "protocolloAIC";
            dataGridViewColumn.Width = 120;
            this.form.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn =
                new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = "codiceFiscaleReferente";
            // The column is named "referente" but binds to codiceFiscaleReferente, so any lookup
            // by name must use "referente".
            dataGridViewColumn.Name = "referente";
            dataGridViewColumn.Width = 250;
            this.form.resultsGrid.Columns.Add(dataGridViewColumn);
            dataGridViewColumn =
                new DataGridViewImageColumn();
            // The PDF column binds to a "pdf" property, but Grid_CellFormatting replaces its
            // displayed value with an icon anyway.
            dataGridViewColumn.DataPropertyName = "pdf";
            dataGridViewColumn.Name = "PDF";
            dataGridViewColumn.Width = 50;
            this.form.resultsGrid.Columns.Add(dataGridViewColumn);
            this.form.resultsGrid.CellDoubleClick += new DataGridViewCellEventHandler(
                this.Grid_CellDoubleClick);
            this.form.resultsGrid.CellFormatting += new DataGridViewCellFormattingEventHandler(
                this.Grid_CellFormatting);
            this.form.FormClosed += new FormClosedEventHandler(
                this.Form_FormClosed);
            this.form.fromDatePicker.Visible = false;
            this.form.toDatePicker.Visible = false;
            this.form.lDataDa.Visible = false;
            this.form.lblAl.Visible = false;
            this.form.lblVaccino.Visible = false;
            this.form.Text = "CE Farmaci SSR";
            this.form.chkZoster.Checked = false;
            this.form.chkCovid.Checked = false;
            this.form.chkZoster.Visible = false;
            this.form.chkCovid.Visible = false;
            this.form.chkInfluenza.Visible = false;
            this.form.chkPneumo.Visible = false;
            this.form.radioButton1.Text = "Ranolazina (CVD001)";
            this.form.radioButton2.Text = "Ticagrelor (CVD004)";
            // The third option is the only one that uses date filters, so its CheckedChanged
            // handler is wired to show and hide them.
            this.form.radioButton3.Text = "Inibitori PCSK9 (CVD002)";
            this.form.radioButton3.Visible = true;
            this.form.radioButton3.CheckedChanged +=
                new EventHandler(this.RadioPcsk9_CheckedChanged);
            // Reads the patient loaded in Init. A null patient here throws NullReferenceException.
            this.form.lblPaz.Text = this.patient.Cognome + " " + this.patient.Nome;
            this.form.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            this.form.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            this.form.msgError = "";
            this.form.chkOnlyOnline.Visible = false;
            this.form.lblTotali.Text = "Nr. Piani Terapeutici: ";
            this.form.btnSend.Visible = false;
            this.form.btnStampa.Visible = false;
            // Starts an extraction automatically when the window first appears.
            this.form.Shown += new EventHandler(Form_Shown);
        }

        /// <summary>
        /// Shows the date range pickers and their labels only while the third protocol option is
        /// selected. This matches ExtractAndShowData, which sends dates only for that protocol.
        /// </summary>
        private void RadioPcsk9_CheckedChanged(object sender, EventArgs e)
        {
            this.form.fromDatePicker.Visible = this.form.radioButton3.Checked;
            this.form.toDatePicker.Visible = this.form.radioButton3.Checked;
            this.form.lDataDa.Visible = this.form.radioButton3.Checked;
            this.form.lblAl.Visible = this.form.radioButton3.Checked;
        }

        /// <summary>
        /// Changes only what the cells display. The bound ListaProtocolli objects keep their
        /// values, so sorting and the cell reads in GridCellClick still see the original data.
        /// </summary>
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (this.form.resultsGrid.Columns[e.ColumnIndex].Name == "PDF")
            {
                // Every PDF cell shows the image at index 12 of the form's image list. An image
                // list with fewer than 13 images throws ArgumentOutOfRangeException here.
                e.Value = this.form.imageList1.Images[12];
            }
            if (this.form.resultsGrid.Columns[e.ColumnIndex].Name == "testo")
            {
                e.Value = this.patient.Cognome + " " + this.patient.Nome;
            }
            if (this.form.resultsGrid.Columns[e.ColumnIndex].Name == "dataFineValidita")
            {
                e.Value = this.patient.CodiceFiscale;
            }
        }

        /// <summary>
        /// Calls the form's extract-button handler with a null sender and null arguments.
        /// </summary>
        private void Form_Shown(object sender, EventArgs e)
        {
            this.form.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// When sync is enabled for this user, closing the form adds a row to the sync queue. The
        /// DAO is disposed right after the insert.
        /// </summary>
        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.IsSyncEnabled())
            {
                using (SyncQueueDao syncQueueDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    syncQueueDao.AddRowForNewSync(this.user.IdMw);
                }
            }
        }

        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Clears the previous results, picks the protocol from the radio buttons, requests the
        /// list, and binds it to the grid sorted by end of validity, newest first. It also updates
        /// the total label.
        /// </summary>
        public void ExtractAndShowData(DateTime? dataDa, DateTime? dataA)
        {
            this.form.ResultsBindingSource.Clear();
            this.form.ResultsBindingSource.ResumeBinding();
            this.protocols.Clear();
            this.form.resultsGrid.DataSource =
                this.form.ResultsBindingSource;
            // The first radio button is not checked. Ranolazina is the default unless button 2 or
            // 3 is checked, and button 2 takes precedence over button 3.
            ProtocolTypes.ProtocolStatus tipo =
                ProtocolTypes.ProtocolStatus.Ranolazina;
            if (this.form.radioButton2.Checked)
            {
                tipo = ProtocolTypes.ProtocolStatus.Ticagrelor;
            }
            else if (this.form.radioButton3.Checked)
            {
                tipo = ProtocolTypes.ProtocolStatus.InibitoriPCSK9;
            }
            // The cast throws InvalidCastException if the stored user does not implement IPdsUser.
            string codicefiscaleMedico =
                ((Beans.IPdsUser)this.user).CodiceFiscale;
            string codiceAsl =
                ((Beans.IPdsUser)this.user).CodiceAsl;
            string codiceFiscaleAssistito =
                this.patient.CodiceFiscale;
            DateTime? value;
            DateTime? dateTime;
            // The date bounds pass through only for the PCSK9 protocol and are forced to null for
            // the other two. So the dates the caller passes have no effect unless the third option
            // is selected.
            if (tipo != ProtocolTypes.ProtocolStatus.InibitoriPCSK9)
            {
                value = null;
                dateTime = value;
            }
            else
            {
                dateTime = dataDa;
            }
            DateTime? dateTime2;
            if (tipo != ProtocolTypes.ProtocolStatus.InibitoriPCSK9)
            {
                value = null;
                dateTime2 = value;
            }
            else
            {
                dateTime2 = dataA;
            }
            string json = this.ElencoPianiTerapeuticiRanolazina(codicefiscaleMedico, codiceAsl, codiceFiscaleAssistito, tipo, dateTime, dateTime2);
            // An empty or null response leaves protocols as the empty list cleared above. A reply
            // without listaProtocolli also falls back to an empty list.
            if (!string.IsNullOrEmpty(json))
            {
                this.protocols = JsonConvert.DeserializeObject<ElencoResponse>(json, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                }).listaProtocolli ?? new List<ListaProtocolli>();
            }
            // DateTime.Parse uses the current culture and throws if any plan's dataFineValidita is
            // null or unparseable. A throw here leaves the grid bound to the list from before the
            // parse.
            this.protocols = (from ord in this.protocols orderby DateTime.Parse(ord.dataFineValidita) descending select ord).ToList<ListaProtocolli>();
            this.form.ResultsBindingSource.DataSource = this.protocols;
            this.form.lblTotali.Text = "Nr. Piani Terapeutici: " + this.protocols.Count<ListaProtocolli>().ToString() + ".";
        }

        /// <summary>
        /// Posts the list query and returns the raw response body without checking the status code.
        /// Its result can be null or empty when the call fails at the transport level.
        /// </summary>
        public string ElencoPianiTerapeuticiRanolazina(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, ProtocolTypes.ProtocolStatus tipo, DateTime? dataInizio, DateTime? dataFine)
        {
            // This sets a global callback for the whole process. The callback accepts a server
            // certificate only when there are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, cert, chain, errors) => errors == SslPolicyErrors.None;
           
            // This is also global, and it allows TLS 1.0, 1.1 and 1.2 for every later connection
            // in the process.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            string arg =
                ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SISSR_GESPIRR_ELENCO_PDS_URL", "", "") as string;
            if (string.IsNullOrEmpty(arg))
            {
                arg = "https://sissar.is.regione.lombardia.it/gespirr/api/sundry/farmaci/internalPianoTerapeutico/elenco-pds";
            }
            RestClient restClient = new RestClient(arg);
            RestRequest restRequest = new RestRequest();
            restRequest.Method = Method.Post;
            restRequest.AddHeader("Content-Type", "application/json");
            // The token is fetched again for this request. If login fails, the header value is
            // just "Bearer ", or "Bearer " followed by an empty string.
            restRequest.AddHeader("JWT-Token", "Bearer " + this.GetUserToken());
            string teraupticProtocolNameValue =
                GetFilterCode(tipo);
            // Each bound date is first treated as local time if its kind is Unspecified, then
            // converted to UTC and written with milliseconds plus a literal Z. For example, 14:30
            // local in a UTC+1 zone becomes 13:30:00.000Z after the date part.
            DateTime? value;
            string value2;
            if (dataInizio != null)
            {
                value = dataInizio;
                DateTime value3 =
                    value.Value;
                value = new DateTime?(value3.ToUniversalTime());
                value2 = value.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "Z";
            }
            else
            {
                value2 = null;
            }
            DateTime? value4;
            string value5;
            if (dataFine != null)
            {
                value4 = dataFine;
                DateTime value3 =
                    value4.Value;
                value4 = new DateTime?(value3.ToUniversalTime());
                value5 = value4.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "Z";
            }
            else
            {
                value5 = null;
            }
          
            // The property names of this anonymous object become the JSON field names. Renaming
            // any of them changes the body sent and the bytes that are signed.
            var items = new
            {
                codicefiscaleMedico = codicefiscaleMedico,
                codiceAsl = codiceAsl,
                codiceFiscaleAssistito = codiceFiscaleAssistito,
                teraupticProtocolNameValue = teraupticProtocolNameValue,
                dataInizioDenominazione = value2,
                dataFineDenominazione = value5
            };

            restRequest.AddJsonBody(items, "application/json");

            // The certificate path is relative to the application's startup folder. A configured
            // value replaces only the part after Application.StartupPath.
            string str =
            ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SISS_CERT_PATH", "", "") as string;
            if (string.IsNullOrEmpty(str))
            {
                str = ".\\Documenti\\SSR_Cops\\425Cert.pfx";
            }
            X509Certificate2 certificate =
                new X509Certificate2(Application.StartupPath + "\\" + str, "CERTIFICATE_PASSWORD_PLACEHOLDER");
            // The signature covers a compact Newtonsoft serialization of the same object. It goes
            // in the SIGNATURE header as base64 with no line breaks.
            byte[] buffer = this.SignPayload(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(items, Formatting.None)), certificate);
            restRequest.AddHeader("SIGNATURE", Convert.ToBase64String(buffer, Base64FormattingOptions.None));
            RestResponse restResponse = restClient.Execute(restRequest, default(CancellationToken));
            string content = restResponse.Content;
            try
            {
                // Debug logging runs after the call, and any failure in it is swallowed so the
                // response is still returned.
                ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(items, Formatting.None), "POST", "ELENCO", "PianiTerapeutici", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + " - " + restResponse.Content, "POST", "ELENCO", "PianiTerapeutici", false);
            }
            catch (Exception)
            {
            }
            return content;
        }

        /// <summary>
        /// Sending is not used by this extractor and always reports success.
        /// </summary>
        public bool Send()
        {
            return true;
        }

        /// <summary>
        /// Reads the default sync flag from a nation-level setting, using false when the setting is
        /// missing or not a valid bool. It then asks the local database for the user's sync status,
        /// with that default passed in.
        /// </summary>
        private bool IsSyncEnabled()
        {
            bool result;
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool flag;
                if (!bool.TryParse(ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "SYNCSERVICE_ENABLED_DEFAULT") as string, out flag))
                {
                    flag = false;
                }
                result = milleDbStorage.IsSyncEnabled(this.user.IdMw.IdStr, flag);
            }
            return result;
        }

        /// <summary>
        /// Printing is not used by this extractor. It always returns empty strings.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }

        /// <summary>
        /// Reacts only to clicks in the PDF column when a row is current; the column name match
        /// ignores case. It reads the plan's keys from that row, downloads the PDF, writes it to a
        /// uniquely named temp file, and opens the file with the shell's default program.
        /// </summary>
        public void GridCellClick(int colIndex)
        {
            if (this.form.resultsGrid.Columns[colIndex].Name.ToLower() == "pdf" && this.form.resultsGrid.CurrentRow != null)
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // Throws NullReferenceException if the cell value is null. The catch below
                    // then shows the message to the user.
                    string numeroPerPaziente = this.form.resultsGrid.CurrentRow.Cells["numeroPerPaziente"].Value.ToString();
                    string protocolloAIC = this.form.resultsGrid.CurrentRow.Cells["protocolloAIC"].Value.ToString();

                    // Uses the form's CurrentUser rather than the user stored in Init, and casts
                    // it to IPdsUser.
                    byte[] array = this.DownloadPlanPdf(
                        ((Beans.IPdsUser)this.form.CurrentUser).CodiceFiscale,
                        numeroPerPaziente, 
                        protocolloAIC);

                    string text = Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
                    // If the download returned null, WriteAllBytes throws ArgumentNullException.
                    // The catch below reports it as a message box.
                    File.WriteAllBytes(text, array);
                    Process.Start(text);
                }
                catch (Exception ex)
                {
                    Utility.TopMostMessageBox.Show(ex.Message);
                }
                finally
                {
                    // Restores the cursor on both the success path and the error path.
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Requests one plan's PDF, identified by doctor tax code, per-patient number and protocol
        /// code. It uses the same TLS setup, token header and certificate signing as the list
        /// request. It returns the decoded bytes, or null when the response body is null or does
        /// not contain the text "pdf".
        /// </summary>
        private byte[] DownloadPlanPdf(string codcedfiscaleMedico, string numeroPerPaziente, string protocolloAico)
        {
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, cert, chain, errors) => errors == SslPolicyErrors.None;

            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            string uri = string.Empty;
            // Nulls and unknown members are ignored, so extra fields in the reply do not stop
            // deserialization.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            uri =
                ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SISSR_GESPIRR_MODELLO_PDF_URL", "", "") as string;
            if (string.IsNullOrEmpty(uri))
            {
                uri = "https://sissar.is.regione.lombardia.it/gespirr/api/sundry/farmaci/internalPianoTerapeutico/modello-pdf";
            }
            RestClient restClient = new RestClient(uri);
            RestRequest restRequest = new RestRequest();
            restRequest.Method = Method.Post;
            restRequest.AddHeader("Content-Type", "application/json");
            restRequest.AddHeader("JWT-Token", "Bearer " + this.GetUserToken());

            // The JSON field names follow these property names exactly, including
            // codcedfiscaleMedico and protocolloAico.
            var items = new
            {
                codcedfiscaleMedico = codcedfiscaleMedico,
                numeroPerPaziente = numeroPerPaziente,
                protocolloAico = protocolloAico
            };

            restRequest.AddJsonBody(items, "application/json");

            string str =
                ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SISS_CERT_PATH", "", "") as string;
            if (string.IsNullOrEmpty(str))
            {
                str = ".\\Documenti\\SSR_Cops\\425Cert.pfx";
            }
            X509Certificate2 certificate =
                new X509Certificate2(Application.StartupPath + "\\" + str, "CERTIFICATE_PASSWORD_PLACEHOLDER");
            string json = JsonConvert.SerializeObject(items, Formatting.None);
            byte[] buffer = this.SignPayload(Encoding.UTF8.GetBytes(json), certificate);
            restRequest.AddHeader("SIGNATURE", Convert.ToBase64String(buffer, Base64FormattingOptions.None));
            RestResponse restResponse = restClient.Execute(restRequest, default(CancellationToken));

            string str2 = restResponse.Content;
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(json, "POST", "PDF", "PianiTerapeutici", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + " - " + restResponse.Content, "POST", "PDF", "PianiTerapeutici", false);
            }
            catch (Exception)
            {
            }
            // This substring test is only a rough filter. An error body that happens to contain
            // "pdf" still reaches the dynamic access below and throws there if pdf.Base64Pdf is
            // missing.
            if (str2 != null && str2.Contains("pdf"))
            {
                dynamic val = JsonConvert.DeserializeObject(str2, settings);

                return Convert.FromBase64String((string)val.pdf.Base64Pdf);
            }
            return null;
        }

        /// <summary>
        /// Hashes the bytes with SHA-256 and signs the hash with the certificate's RSA private key.
        /// The hash algorithm is given to SignHash by its OID.
        /// </summary>
        public byte[] SignPayload(byte[] bytesToSign, X509Certificate2 certificate)
        {
            // The cast throws InvalidCastException if the private key is not an
            // RSACryptoServiceProvider. A certificate with no private key gives null, which leads
            // to the exception below.
            RSACryptoServiceProvider rsacryptoServiceProvider = (RSACryptoServiceProvider)certificate.PrivateKey;
            if (rsacryptoServiceProvider == null)
            {
                throw new Exception("Certificate not valid.");
            }
            SHA256Managed sha256Managed = new SHA256Managed();
            byte[] rgbHash = sha256Managed.ComputeHash(bytesToSign);
            return rsacryptoServiceProvider.SignHash(
                rgbHash,
                CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>
        /// Tells the host this extractor works on one selected patient at a time.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// No post-send step is needed, because Send does nothing.
        /// </summary>
        public void PostSend(bool sendResult)
        {
        }

        /// <summary>
        /// Starts protocols as an empty list so ExtractAndShowData can call Clear on it, and reads
        /// the local database connection settings.
        /// </summary>
        public PlanExtractor()
        {
            this.protocols = new List<ListaProtocolli>();
            this.connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        }

        /// <summary>
        /// Created in Init from the form's connection settings and used once there to load the
        /// patient.
        /// </summary>
        private IPatientAdapter<Beans.IPaziente> patientAdapter;

        private frmExtractor form;

        private Beans.IUser user;

        private Beans.IPaziente patient;

        /// <summary>
        /// Holds the current results list, which is also the grid's binding source data after each
        /// extraction.
        /// </summary>
        private List<ListaProtocolli> protocols;

        /// <summary>
        /// Set once in Init. It stays null if login throws and may be "" or null after a failed
        /// login.
        /// </summary>
        private string userToken;

        private DBConnectionParams connectionParams;
    }
}
