/*
 * Shows a single patient's plans in the extractor form's grid, fetched from a remote REST service.
 * Init loads the current user and the selected patient. SetGUI builds the grid columns, wires the
 * form's events and starts an extraction when the form is first shown. ExtractAndShowData chooses
 * a query type from the radio buttons, posts a signed request, and binds the sorted result list to
 * the grid. A click on the image column asks for one plan's detail and opens the returned bytes
 * from a temporary file. Each request fetches its own access token and sends an RSA signature of
 * its JSON body in a header.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Beans;
using DAO.Millewin;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using RestSharp;
using Eu.Dedalus.MilleCommons.Utility;
using System.Linq;
using Utility;
using System.IO;
using Eu.Dedalus.MilleCommons.Beans;
using System.Data.Common;
using System.Data.OleDb;
using System.Security;
using Beans.Interface;
using Newtonsoft.Json;
using MilleBridge;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace jmoXJob4A95FoCGCebw
{
    /// <summary>
    /// Keeps the user, the patient and the current result list between calls. Init must run before
    /// SetGUI, ExtractAndShowData and the grid handlers, because all of them read _mainForm and
    /// _assistito.
    /// </summary>
    class PianiTerapeuticiExtractor : MilleExtractor.IExtractor
    {
        #region Parametri di configurazione
        /// <summary>
        /// Init creates this adapter from the form's connection parameters, and it is used only to
        /// load the patient.
        /// </summary>
        private MilleBridge.Adapter.Interface.IPatientAdapter<Beans.IPaziente> _pazienteAdapter;
        #endregion
        #region Private Fields
        private MilleExtractor.frmExtractor _mainForm;
        private Beans.IUser _Utente;
        /// <summary>
        /// Loaded once in Init from the form's selected patient. SetGUI, OnGridCellFormatting and
        /// ExtractAndShowData read it, so a null here makes those calls throw.
        /// </summary>
        private Beans.IPaziente _assistito;
        /// <summary>
        /// Replaced on every extraction and bound to the grid through the form's
        /// ResultsBindingSource.
        /// </summary>
        List<MilleExtractor.ListaProtocolli> _ListaProtocolli;
        private string _accessToken;
        private Utility.DBConnectionParams _milleParams;

        private Boolean isAdmin = false;
        #endregion


        /// <summary>
        /// The list starts empty, so an extraction that gets no data binds an empty list rather
        /// than null.
        /// </summary>
        public PianiTerapeuticiExtractor()
        {
            _ListaProtocolli = new List<MilleExtractor.ListaProtocolli>();
            _milleParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        }


        /// <summary>
        /// _mainForm must be set first, because the adapter and the patient lookup both read from
        /// the form. A failed patient lookup propagates to the caller. Only the token request is
        /// wrapped.
        /// </summary>
        public void Init(Beans.IUser user, MilleExtractor.frmExtractor frmExtractor)
        {
            _mainForm = frmExtractor;
            _pazienteAdapter = new PazienteAdapter(_mainForm.ConnectionParams);

            _Utente = user;
            _assistito = _pazienteAdapter.GetPatientFromId(_mainForm.SelectedPatient.IdStr);

            try
            {
                // Failures are ignored here because the value is only cached. The request methods
                // call GetAccessToken again each time.
                _accessToken = GetAccessToken();
            }
            catch
            {
            }
        }


        ~PianiTerapeuticiExtractor()
        {

        }


        /// <summary>
        /// Gives the wire code sent as "tipo" in the list request body. A value outside the three
        /// handled cases yields an empty string.
        /// </summary>
        public static string RetrieveTypeToCode(ProtocolQueryType t)
        {
            switch (t)
            {
                case ProtocolQueryType.NonScaduti:
                    return StringResources.StringDecoder.GetText(8122);
                case ProtocolQueryType.Scaduti:
                    return StringResources.StringDecoder.GetText(8138);
                case ProtocolQueryType.Periodo:
                    return StringResources.StringDecoder.GetText(8152);
                default:
                    return "";
            }
        }
        /// <summary>
        /// The URL, the API key and an extra parameter each come from regional configuration, with
        /// a built-in default when the entry is empty. The token is read from a JSON object
        /// response. The result is the token text, null when that text is empty, or "" when
        /// parsing, the key lookup or logging throws. Callers append the result to a header prefix,
        /// so null and "" both leave only the prefix.
        /// </summary>
        private string GetAccessToken()
        {
            string URL = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(3250), StringResources.StringDecoder.GetText(5966), "");
            if (string.IsNullOrEmpty(URL))
            {
                URL = StringResources.StringDecoder.GetText(6010);
            }

            string apiKey = StringResources.StringDecoder.GetText(6188);
            string codeAPIKeyDevStr = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(3250), StringResources.StringDecoder.GetText(6206), "");
            if (!string.IsNullOrEmpty(codeAPIKeyDevStr))
            {
                apiKey = codeAPIKeyDevStr;
            }

            string parameterValue = StringResources.StringDecoder.GetText(6242);
            string parameterValueConfig = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(3250), StringResources.StringDecoder.GetText(6318), "");
            if (!string.IsNullOrEmpty(parameterValueConfig))
            {
                parameterValue = parameterValueConfig;
            }

            var client = new RestClient(URL);
            var request = new RestRequest { Method = Method.Post };
            request.AddHeader(StringResources.StringDecoder.GetText(5386), StringResources.StringDecoder.GetText(4050));
            request.AddHeader(StringResources.StringDecoder.GetText(6348), StringResources.StringDecoder.GetText(6376));
            request.AddParameter(StringResources.StringDecoder.GetText(6446), apiKey, true);
            request.AddParameter(StringResources.StringDecoder.GetText(6468), parameterValue, true);
            request.AddParameter(StringResources.StringDecoder.GetText(6498), StringResources.StringDecoder.GetText(6522), true);
            var response = client.Execute(request);
            var content = response.Content;


            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(URL, StringResources.StringDecoder.GetText(3514), StringResources.StringDecoder.GetText(6562), StringResources.StringDecoder.GetText(3566), false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), StringResources.StringDecoder.GetText(3514), StringResources.StringDecoder.GetText(6562), StringResources.StringDecoder.GetText(3566), false);

                // Empty or non-JSON content makes this line or the next one throw, for example
                // with a null dictionary or a missing key. The exception lands in the catch, and
                // the method returns "".
                var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(content);
                var token = jsonObject[StringResources.StringDecoder.GetText(6576)].ToString();
                return token.Length > 0 ? token : null;
            }
            catch (Exception ex)
            {


            }
            return "";

        }


        /// <summary>
        /// Call this once per form. Each call adds six columns again and subscribes every handler
        /// again. The first two text columns are bound to list properties, but OnGridCellFormatting
        /// overrides what they display with the patient's name and fiscal code. The last column is
        /// an image column whose picture also comes from formatting.
        /// </summary>
        public void SetGUI()
        {
            System.Windows.Forms.DataGridViewColumn CodFile = new DataGridViewImageColumn();



            CodFile = new DataGridViewTextBoxColumn();
            
            CodFile.DataPropertyName = StringResources.StringDecoder.GetText(6604);
            CodFile.Name = StringResources.StringDecoder.GetText(6616);
            CodFile.Width = 240;
            _mainForm.resultsGrid.Columns.Add(CodFile);


            CodFile = new DataGridViewTextBoxColumn();
            
            CodFile.DataPropertyName = StringResources.StringDecoder.GetText(6644);
            CodFile.Name = StringResources.StringDecoder.GetText(6670);
            CodFile.Width = 120;
            _mainForm.resultsGrid.Columns.Add(CodFile);



            CodFile = new DataGridViewTextBoxColumn();
            
            CodFile.DataPropertyName = StringResources.StringDecoder.GetText(6702);
            CodFile.Name = StringResources.StringDecoder.GetText(6742);
            CodFile.Width = 120;
            _mainForm.resultsGrid.Columns.Add(CodFile);



            CodFile = new DataGridViewTextBoxColumn();
            
            CodFile.DataPropertyName = StringResources.StringDecoder.GetText(6772);
            CodFile.Name = StringResources.StringDecoder.GetText(6808);
            CodFile.Width = 120;
            _mainForm.resultsGrid.Columns.Add(CodFile);


            CodFile = new DataGridViewTextBoxColumn();

            CodFile.DataPropertyName = StringResources.StringDecoder.GetText(6838);
            CodFile.Name = StringResources.StringDecoder.GetText(6868);
            CodFile.Width = 250;
            _mainForm.resultsGrid.Columns.Add(CodFile);


            // GridCellClick recognises this column by comparing the lowercased clicked column Name
            // with the text used here as DataPropertyName. GetDetailPlan searches the response for
            // the same text.
            CodFile = new DataGridViewImageColumn();

            CodFile.DataPropertyName = StringResources.StringDecoder.GetText(6892);
            CodFile.Name = StringResources.StringDecoder.GetText(6902);
            CodFile.Width = 50;
            _mainForm.resultsGrid.Columns.Add(CodFile);

            _mainForm.resultsGrid.CellDoubleClick += OnGridCellDoubleClick;


            _mainForm.resultsGrid.CellFormatting += OnGridCellFormatting;

            // Closing the form is what queues a synchronisation row, through OnFormClosed.
            _mainForm.FormClosed += OnFormClosed;

            // The date controls stay hidden until radioButton3 is checked. OnPeriodoCheckedChanged
            // shows them, and the dates only matter for the period query.
            _mainForm.fromDatePicker.Visible = false;

            _mainForm.toDatePicker.Visible = false;
            _mainForm.lDataDa.Visible = false;
            _mainForm.lblAl.Visible = false;
            _mainForm.lblVaccino.Visible = false;

            _mainForm.Text = StringResources.StringDecoder.GetText(9550);


            // The vaccine checkboxes are cleared and hidden because nothing in this class reads
            // them.
            _mainForm.chkZoster.Checked = false;
            _mainForm.chkCovid.Checked = false;


            _mainForm.chkZoster.Visible = false;
            _mainForm.chkCovid.Visible = false;
            _mainForm.chkInfluenza.Visible = false;
            _mainForm.chkPneumo.Visible = false;


            _mainForm.radioButton1.Text = StringResources.StringDecoder.GetText(7022);
            _mainForm.radioButton2.Text = StringResources.StringDecoder.GetText(7044);
            _mainForm.radioButton3.Text = StringResources.StringDecoder.GetText(7068);

            _mainForm.radioButton3.Visible = true;
            _mainForm.radioButton3.CheckedChanged += OnPeriodoCheckedChanged;



            // Built the same way as the name shown in each row by OnGridCellFormatting: surname, a
            // separator text, then the first name.
            _mainForm.lblPaz.Text = _assistito.Cognome + StringResources.StringDecoder.GetText(4528) + _assistito.Nome;

            // Wrapping, together with row auto-size, lets long plan descriptions grow row height
            // instead of being cut off.
            _mainForm.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _mainForm.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;

            _mainForm.msgError = StringResources.StringDecoder.GetText(7110);

            _mainForm.chkOnlyOnline.Visible = false;
            
  
            _mainForm.lblTotali.Text = StringResources.StringDecoder.GetText(7514);

            _mainForm.btnSend.Visible = false;
            _mainForm.btnStampa.Visible = false;


            // Shown fires once per form, so the first extraction runs automatically when the
            // window appears.
            _mainForm.Shown += new EventHandler(OnFormShown);

            
        }


        /// <summary>
        /// CheckedChanged fires both when the button is checked and when it is unchecked. The four
        /// controls therefore follow radioButton3 in both directions.
        /// </summary>
        private void OnPeriodoCheckedChanged(object sender, EventArgs e)
        {
            //Mostro o nascondo il campo della data per filtrare i piani in base alla data di validità
            _mainForm.fromDatePicker.Visible = _mainForm.radioButton3.Checked;
            _mainForm.toDatePicker.Visible = _mainForm.radioButton3.Checked;
            _mainForm.lDataDa.Visible = _mainForm.radioButton3.Checked;
            _mainForm.lblAl.Visible = _mainForm.radioButton3.Checked;
        }


        /// <summary>
        /// Runs for every painted cell and replaces the display value by column name, ignoring the
        /// bound data. Every row shows the same patient name and fiscal code, because results
        /// belong to the single patient loaded in Init. The image column always shows a fixed entry
        /// of the form's image list.
        /// </summary>
        void OnGridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (_mainForm.resultsGrid.Columns[e.ColumnIndex].Name == StringResources.StringDecoder.GetText(6902))
            {
                e.Value = _mainForm.imageList1.Images[12];
            }



            if (_mainForm.resultsGrid.Columns[e.ColumnIndex].Name == StringResources.StringDecoder.GetText(6616))
            {
                e.Value = _assistito.Cognome + StringResources.StringDecoder.GetText(4528) + _assistito.Nome;
            }


            if (_mainForm.resultsGrid.Columns[e.ColumnIndex].Name == StringResources.StringDecoder.GetText(6670))
            {
                e.Value = _assistito.CodiceFiscale;
            }

        }

        private static DbConnection CreateConnection(String connectionString)
        {
            // Assume failure.
            DbConnection connection = null;

            // Create the DbProviderFactory and DbConnection.

            connection = DbProviderFactories.GetFactory(StringResources.StringDecoder.GetText(7560)).CreateConnection();

            connection.ConnectionString = connectionString;

            // Return the connection.
            return connection;
        }



        /// <summary>
        /// Calls the form's extract click handler directly with null sender and arguments, so that
        /// handler must not depend on either of them.
        /// </summary>
        void OnFormShown(object sender, EventArgs e)
        {

                _mainForm.btnEstrai_Click(null, null);
        }


        /// <summary>
        /// Runs only when IsSyncEnabled is true. The queue DAO is opened with parameters read again
        /// from the DSN string and is disposed by the using block.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {

            if (IsSyncEnabled())
            {
                using (var dao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    dao.AddRowForNewSync(_Utente.IdMw);
                }
            }
        }

        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {

        }


        /// <summary>
        /// Clears the binding source, resumes binding in case it was suspended, and reassigns the
        /// grid's data source, so the old rows disappear before the request. radioButton2 selects
        /// Scaduti, otherwise radioButton3 selects Periodo, otherwise the query is NonScaduti. For
        /// example, with radioButton1 checked the dates passed in are replaced by null.
        /// </summary>
        public void ExtractAndShowData(DateTime? fromDate, DateTime? toDate)
        {

            _mainForm.ResultsBindingSource.Clear();
            _mainForm.ResultsBindingSource.ResumeBinding();
            _ListaProtocolli.Clear();

            //qualsiasi nuova estrazione, faccio refresh della griglia 
            _mainForm.resultsGrid.DataSource = _mainForm.ResultsBindingSource;

            //obtain restricition range
            ProtocolQueryType queryType = ProtocolQueryType.NonScaduti;

            if (_mainForm.radioButton2.Checked)
            {
                queryType = ProtocolQueryType.Scaduti;
            }
            else
                if (_mainForm.radioButton3.Checked)
            {
                queryType = ProtocolQueryType.Periodo;
            }


            string codicefiscaleMedico = _Utente.CodiceFiscale;
            string codiceASLMedico = _Utente.CodiceAsl;
            string codiceFiscaleAssistito = _assistito.CodiceFiscale;


            string data = ElencoPianiTerapeuticiRanolazina(codicefiscaleMedico, codiceASLMedico, codiceFiscaleAssistito, queryType, queryType == ProtocolQueryType.Periodo ? fromDate : null, queryType == ProtocolQueryType.Periodo ? toDate : null);


            // An empty or null response leaves the cleared list in place, so the grid shows no
            // rows and the total is 0. Non-JSON content makes DeserializeObject throw to the
            // caller.
            if (!string.IsNullOrEmpty(data))
            {
                MilleExtractor.ElencoResponse root = JsonConvert.DeserializeObject<MilleExtractor.ElencoResponse>(data, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                _ListaProtocolli = root.listaProtocolli;
            }

            // ToList builds a new list ordered by dataFineValidita from highest to lowest, using
            // that property's own ordering. The new list is what gets bound.
            _ListaProtocolli = _ListaProtocolli.OrderByDescending(ord => ord.dataFineValidita).ToList();
            _mainForm.ResultsBindingSource.DataSource = _ListaProtocolli;

            // The total label is a prefix text, the row count, then the separator text used in the
            // patient name.
            _mainForm.lblTotali.Text = StringResources.StringDecoder.GetText(7576) + _ListaProtocolli.Count().ToString() + StringResources.StringDecoder.GetText(4528);
        }

        /// <summary>
        /// Posts the list query and returns the raw response content. The status code is only
        /// logged, so an error body comes back like data, and failed logging is ignored.
        /// ServicePointManager is process-wide, so the TLS setting here also applies to every later
        /// connection in the process. The URL falls back to a built-in default when its
        /// configuration entry is empty.
        /// </summary>
        public string ElencoPianiTerapeuticiRanolazina(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, ProtocolQueryType tipo, DateTime? dataInizio, DateTime? dataFine)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            string URL = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(3250), StringResources.StringDecoder.GetText(9610), "");
            if (string.IsNullOrEmpty(URL))
            {
                URL = StringResources.StringDecoder.GetText(9670);
            }
            var client = new RestClient(URL);
            var request = new RestRequest { Method = Method.Post };

            request.AddHeader(StringResources.StringDecoder.GetText(5386), StringResources.StringDecoder.GetText(4050));
            // The header value is a fixed prefix followed by the token from GetAccessToken, so
            // every list request first makes its own token request. When no token is obtained, the
            // value is just the prefix.
            request.AddHeader(StringResources.StringDecoder.GetText(5338), StringResources.StringDecoder.GetText(7816) + GetAccessToken());

            // The signature is computed from JsonConvert's serialization of this same anonymous
            // object, not from RestSharp's request body. Any change to this object therefore
            // changes both the sent JSON and the signed bytes.
            var body = new
            {
                codicefiscaleMedico = codicefiscaleMedico,
                codiceAsl = codiceAsl,
                codiceFiscaleAssistito = codiceFiscaleAssistito,
                tipo = RetrieveTypeToCode(tipo),
                dataInizio = dataInizio?.ToUniversalTime().ToString(StringResources.StringDecoder.GetText(7834)),
                dataFine = dataFine?.ToUniversalTime().ToString(StringResources.StringDecoder.GetText(7834))
            };

            request.AddJsonBody(body, StringResources.StringDecoder.GetText(4050));



            // The certificate path comes from regional configuration, or a default when empty. It
            // is prefixed with a fixed text and loaded from file on every request. A missing or
            // unreadable file makes the constructor throw to the caller.
            string pathCertifiacto = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(3250), StringResources.StringDecoder.GetText(7886), "");
            if (string.IsNullOrEmpty(pathCertifiacto))
            {
                pathCertifiacto = StringResources.StringDecoder.GetText(7926);
            }

            X509Certificate2 cert = new X509Certificate2(StringResources.StringDecoder.GetText(7964) + pathCertifiacto, StringResources.StringDecoder.GetText(7978));

            //Encode object to byte-Array
            var bodyBytesUnsigned = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            var bodyBytesSigned = SignWithCertificate(bodyBytesUnsigned, cert);
            // Carries the base64 RSA signature. For example, a 2048-bit key gives a 256-byte
            // signature, which is 344 base64 characters.
            request.AddHeader(StringResources.StringDecoder.GetText(8002), Convert.ToBase64String(bodyBytesSigned));


            var response = client.Execute(request);
            var content = response.Content;
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(body), StringResources.StringDecoder.GetText(3514), StringResources.StringDecoder.GetText(9794), StringResources.StringDecoder.GetText(3566), false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + StringResources.StringDecoder.GetText(3506) + response.Content, StringResources.StringDecoder.GetText(3514), StringResources.StringDecoder.GetText(9794), StringResources.StringDecoder.GetText(3566), false);
            }
            catch
            {
            }
            return content;
        }


        public bool Send()
        {

            return true;
        }

        /// <summary>
        /// Controlla se l'utente può utilizzare la sincronizzazione verso il PDS
        /// L'utente effettua l'accesso mm oppure pds digitando il "light password" dei PDS ?
        /// Nel primo caso il canale è abilitato (connessione diretta con pds), 
        /// Nel secondo caso (utente pds) il canale non è abilitato (noi non abbiamo modo di collegarci verso l'ambiente dell'utente), sicchè non serve aggiornare mm 
        /// Effetto: l'aggiornamento sulle tabelle della sincronizzazione avviene solo se il canale 1 è abilitato, ossia se utente mm oppure utente PDS che lavora in modalità MM
        /// </summary>
        /// <returns></returns>
        private Boolean IsSyncEnabled()
        {
            using (var aDao = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool isPDSFirstConnection;
                // A missing value, or one that bool.TryParse rejects, counts as false. "True" or
                // "true" parse to true, while "yes" gives false.
                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", StringResources.StringDecoder.GetText(8170)), out isPDSFirstConnection))
                {
                    isPDSFirstConnection = false;
                }
                // The decision itself is made by MilleDbStorage from the user's id string and the
                // flag. The storage object is disposed when the using block ends.
                return aDao.IsSyncEnabled(_Utente.IdMw.IdStr, isPDSFirstConnection);
            }
        }

        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;

            return "";
        }



        /// <summary>
        /// Acts only on the matching column and only when a current row exists. The temporary file
        /// name includes a new GUID, so repeated clicks never overwrite an earlier file. Any
        /// exception, including WriteAllBytes rejecting a null result from GetDetailPlan, is shown
        /// in a message box, and the cursor is restored in finally.
        /// </summary>
        public void GridCellClick(int colIndex)
        {

            if (_mainForm.resultsGrid.Columns[colIndex].Name.ToLower() == StringResources.StringDecoder.GetText(6892) && _mainForm.resultsGrid.CurrentRow != null)
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // FormattedValue returns what CellFormatting produced, not the bound data, so
                    // this reads the value set in OnGridCellFormatting for this column.
                    var codicePiano = _mainForm.resultsGrid.CurrentRow.Cells[StringResources.StringDecoder.GetText(6670)].FormattedValue.ToString();
                    var codiceAssistito = _mainForm.resultsGrid.CurrentRow.Cells[StringResources.StringDecoder.GetText(6868)].FormattedValue.ToString();
                    // The doctor's fiscal code comes from the form's CurrentUser, not from the
                    // _Utente set in Init.
                    var pdf = GetDetailPlan(_mainForm.CurrentUser.CodiceFiscale, codicePiano, codiceAssistito);
                    var path = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + StringResources.StringDecoder.GetText(8198);
                    System.IO.File.WriteAllBytes(path, pdf);
                    // Passing a file path lets the shell open the file with its associated
                    // application.
                    System.Diagnostics.Process.Start(path);
                }
                catch (Exception ex)
                {
                    Utility.TopMostMessageBox.Show(ex.Message);
                    return;
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }

            }
        }




        /// <summary>
        /// Follows the same steps as the list request: process-wide TLS setting, configured or
        /// default URL, a fresh token, and a certificate signature over JsonConvert's serialization
        /// of the three-field body. It returns null when the content is null or lacks the expected
        /// text.
        /// </summary>
        byte[] GetDetailPlan(string codfisMedico, string codicePiano, string codiceAssistito)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            string URL = String.Empty;
            
            URL = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(3250), StringResources.StringDecoder.GetText(9862), "");
            if (string.IsNullOrEmpty(URL))
            {
                URL = StringResources.StringDecoder.GetText(9930);
            }

            JsonSerializerSettings set = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };

            //initialize REST
            var client = new RestClient(URL);
            var request = new RestRequest { Method = Method.Post };
            request.AddHeader(StringResources.StringDecoder.GetText(5386), StringResources.StringDecoder.GetText(4050));
            request.AddHeader(StringResources.StringDecoder.GetText(5338), StringResources.StringDecoder.GetText(7816) + GetAccessToken());


            var body = new
            {
                codfisMedico = codfisMedico,
                codicePiano = codicePiano,
                codiceAssistito = codiceAssistito
            };

            request.AddJsonBody(body, StringResources.StringDecoder.GetText(4050));


            string pathCertifiacto = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(3250), StringResources.StringDecoder.GetText(7886), "");
            if (string.IsNullOrEmpty(pathCertifiacto))
            {
                pathCertifiacto = StringResources.StringDecoder.GetText(7926);
            }

            X509Certificate2 cert = new X509Certificate2(StringResources.StringDecoder.GetText(7964) + pathCertifiacto, StringResources.StringDecoder.GetText(7978));

            //Encode object to byte-Array
            var bodyBytesUnsigned = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            var bodyBytesSigned = SignWithCertificate(bodyBytesUnsigned, cert);
            request.AddHeader(StringResources.StringDecoder.GetText(8002), Convert.ToBase64String(bodyBytesSigned));

            //Execute POST
            var response = client.Execute(request);
            var content = response.Content;
            try
            {

                ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(body), StringResources.StringDecoder.GetText(3514), StringResources.StringDecoder.GetText(10072), StringResources.StringDecoder.GetText(3566), false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + StringResources.StringDecoder.GetText(3506) + response.Content, StringResources.StringDecoder.GetText(3514), StringResources.StringDecoder.GetText(10072), StringResources.StringDecoder.GetText(3566), false);
            }
            catch
            {
            }


            // Contains is a plain substring test on the raw text, so it only checks that the
            // expected key text appears somewhere in the response.
            if (content != null && content.Contains(StringResources.StringDecoder.GetText(6892)))
            {
                JToken jsonResponse = (JToken)JsonConvert.DeserializeObject(content, set);
                JToken pdfToken = jsonResponse[StringResources.StringDecoder.GetText(6892)];
                // The property name and the Convert method name both come from StringDecoder and
                // are resolved by reflection. The Convert overload is chosen by the runtime type
                // of the property value, and its result is cast to byte[].
                object pdfValue = pdfToken.GetType().GetProperty(StringResources.StringDecoder.GetText(9470)).GetValue(pdfToken, null);
                return (byte[])typeof(Convert).GetMethod(StringResources.StringDecoder.GetText(9434), new[] { pdfValue.GetType() }).Invoke(null, new[] { pdfValue });
            }
            else
            {
                return null;
            }

        }



        /// <summary>
        /// Hashes the message with SHA-256, then signs that digest with the certificate's RSA key.
        /// SignHash uses the digest as given, so the OID passed in must name the same algorithm
        /// that produced the hash. A certificate without a private key throws the explicit
        /// exception. A key that is not an RSACryptoServiceProvider fails at the cast.
        /// </summary>
        public byte[] SignWithCertificate(byte[] msg, X509Certificate2 Cert)
        {
            // Controllo certificato

            RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)Cert.PrivateKey;

            if (privateKey == null)
            {
                throw new Exception(StringResources.StringDecoder.GetText(9484));
            }

            SHA256Managed sha = new SHA256Managed();
            byte[] hashBytes = sha.ComputeHash(msg);
            return privateKey.SignHash(hashBytes, CryptoConfig.MapNameToOID(StringResources.StringDecoder.GetText(9534)));
        }



        /// <summary>
        /// Matches Init, which loads exactly one patient from the form's selection.
        /// </summary>
        public MilleExtractor.enRetrieveType GetRetrieveType()
        {
            return MilleExtractor.enRetrieveType.OnlySinglePAtient;

        }

        public void PostSend(bool result)
        {
        }
    }
}
