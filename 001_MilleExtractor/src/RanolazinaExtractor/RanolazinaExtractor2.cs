/*
 * Adds a single-patient extractor to a shared extractor form. Init loads the user, the selected
 * patient and a token. SetGUI builds the grid columns and hooks the form events, and it reads the
 * patient that Init loaded, so Init must run first. ExtractAndShowData posts a signed query for
 * the patient's records and binds the list it gets back to the grid. Clicking a particular column
 * downloads a Base64 document for the current row and opens it from a temp file. Every service
 * request first gets a fresh token from GetToken and signs the SHA-256 hash of its JSON body with
 * a certificate's RSA key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MilleBridge.Adapter.Interface;
using MilleExtractor;
using MilleBridge;
using MilleBridge.QueueAdapter;
using Beans;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using RestSharp;
using Utility;
using System.Data.SqlClient;
using System.Net;
using System.Net.Security;
using System.Data;
using System.Data.Common;

namespace RanolazinaExtractor
{
    /// <summary>
    /// The state is set by Init and read by the other methods, and protocolList is replaced each
    /// time data is extracted.
    /// </summary>
    class RanolazinaExtractor2 : IExtractor
    {
        private IPatientAdapter<IPaziente> patientAdapter;
        private frmExtractor extractorForm;
        private IUser currentUser;
        private IPaziente currentPatient;
        /// <summary>
        /// The rows bound to the grid. ExtractAndShowData clears this list and then assigns a new
        /// sorted list, so it always holds the result of the latest extraction.
        /// </summary>
        private List<ListaProtocolli> protocolList;
        /// <summary>
        /// Stays null if GetToken throws while Init is running, because Init discards that
        /// exception.
        /// </summary>
        private string accessToken;
        DBConnectionParams dbParams;

        public RanolazinaExtractor2()
        {
            protocolList = new List<ListaProtocolli>();
            // The connection parameters are built from the DSN connection string as soon as the
            // object is created, before Init runs.
            dbParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        }

        /// <summary>
        /// Must be called before SetGUI and ExtractAndShowData, because both read currentPatient
        /// and currentUser. The patient is loaded through the adapter, using the id selected on the
        /// form.
        /// </summary>
        public void Init(IUser user, frmExtractor frm)
        {
            extractorForm = frm;
            patientAdapter = new MilleBridge.Adapter.PazienteAdapter(extractorForm.ConnectionParams);
            currentUser = user;
            currentPatient = patientAdapter.GetPatientFromId(extractorForm.SelectedPatient.IdStr);
            try
            {
                // A failure here does not stop Init. Each request method calls GetToken again
                // anyway.
                accessToken = GetToken();
            }
            catch (Exception)
            {
            }            
        }

        ~RanolazinaExtractor2() // destructor
        {
        }



        /// <summary>
        /// Maps the filter to the code sent as "tipo" in the list request. Any value outside the
        /// three handled cases sends an empty string.
        /// </summary>
        public static string GetProtocolCode(ProtocolFilter tipo)
        {
            switch (tipo)
            {
                case ProtocolFilter.prestazioni:
                    return StringLookup.Get(190547296 << 1 ^ 381097338);
                case ProtocolFilter.piani_terapeutici:
                    return StringLookup.Get(unchecked(-1879708773 + -1919558176) ^ 495703729);
                case ProtocolFilter.protocolli:
                    return StringLookup.Get(unchecked(-1236430816 - 1643716791) ^ 1414820017);
                default:
                    return "";
            }
        }

        /// <summary>
        /// restituisce il token da usare nelle chiamate
        /// </summary>
        /// <returns></returns>
        private string GetToken()
        {
            // The token endpoint comes from the regional configuration. A built-in default is used
            // when the setting is missing or empty.
            string urlConf = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(-366293795 << 4 ^ -1565736606), StringLookup.Get(-1834910248 << 3 ^ -1794377330), "");

            if (string.IsNullOrEmpty(urlConf))
            {
                urlConf = StringLookup.Get(1267433580 ^ 1205747200 ^ 206940438);
            }
            // The client id and secret start from built-in values. A configured value replaces
            // them only when it is not null or empty.
            string clientId = StringLookup.Get(-285639913 ^ -285646021);
            string clientIdConf = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(-1834910248 << 3 ^ -1794383246),
                StringLookup.Get(379863895 ^ 379870057), "");
            if (!string.IsNullOrEmpty(clientIdConf))
            {
                clientId = clientIdConf;
            }

            string client_secret = StringLookup.Get(786018124 ^ 2003685974 ^ 1504994680);
            string client_secretConf = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(190547296 << 1 ^ 381093490),
                StringLookup.Get(unchecked(1396622444 - 215381410) ^ 1181242980), "");
            if (!string.IsNullOrEmpty(client_secretConf))
            {
                client_secret = client_secretConf;
            }

            // The POST carries two headers and three parameters: the client id, the client secret
            // and a fixed third value. The third argument asks for each value to be encoded.
            var client = new RestClient(urlConf);
            var requestV = new RestRequest { Method = Method.Post };
            requestV.AddHeader(StringLookup.Get(unchecked(-(1915878842)) ^ -1915873460), StringLookup.Get(806555931 ^ 806559433));
            requestV.AddHeader(StringLookup.Get(unchecked(1802694861 - 537615871) ^ 1265076738), StringLookup.Get(1808983193 ^ 1808989297));
            requestV.AddParameter(StringLookup.Get(unchecked(-(1043580495)) ^ -1043586913), clientId, true);
            requestV.AddParameter(StringLookup.Get(~-1050448129 ^ 1050445892), client_secret, true);
            requestV.AddParameter(StringLookup.Get(~-487248323 ^ 487245984), StringLookup.Get(1817673030 << 5 ^ -1964002886), true);

            //esecuzione   
            RestResponse responseV = client.Execute(requestV);
            // The content is read whatever the status code. A failed call still reaches the
            // parsing below and ends in the catch.
            var contentV = responseV.Content;

            //Write json request/response in log file
            try
            {
                // The request and the response are both written to the debug log. Any failure in
                // this block, including a logging error, falls through to the final return.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(urlConf,
                    StringLookup.Get(unchecked(-1536569408 - -1952613494) ^ 416045452),
                    StringLookup.Get(-358494571 ^ -358492361),
                    StringLookup.Get(973010477 ^ 973011907), false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(responseV.StatusCode.ToString(),
                    StringLookup.Get(unchecked(-(1043580495)) ^ -1043581941),
                    StringLookup.Get(-1499561898 >> 3 ^ -187446872),
                    StringLookup.Get(-1062531529 >> 1 ^ -531264779),
                    false);

                // The body is parsed as a flat dictionary. Invalid JSON, or a missing token key
                // (KeyNotFoundException), is caught below.
                var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(contentV);
                string token = json[StringLookup.Get(-336775973 ^ -336777877)].ToString();
                // There are three possible outcomes: an empty token gives null, any exception
                // gives an empty string, and otherwise the token text is returned. Callers append
                // the result to a header prefix, so null and empty both produce just the prefix.
                return token.Length > 0 ? token : null;
            }
            catch (Exception)
            {
            }

            return "";
        }



        /// <summary>
        /// valorizza le colonne e tutte le variabili della form
        /// </summary>
        public void SetGUI()
        {
            // Six columns are added in order, five text columns and one image column.
            // GridCellFormatting and GridCellClick find columns by their Name, so changing a name
            // changes their behavior. SetGUI should run once per form: a second call adds six more
            // columns and subscribes every handler again.
            DataGridViewColumn column = new DataGridViewImageColumn();
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringLookup.Get(-671969696 ^ -671967316);
            column.Name = StringLookup.Get(1302386023 ^ 1302383807);
            column.Width = 240;
            extractorForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringLookup.Get(-1480950889 ^ -1480957341);
            column.Name = StringLookup.Get(-1995330306 ^ -1995327760);
            column.Width = 120;
            extractorForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringLookup.Get(unchecked(-398039941 + -505487822) ^ -903522173);
            column.Name = StringLookup.Get(1878227430 ^ 1878221744);
            column.Width = 120;
            extractorForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringLookup.Get(unchecked(1511738571 + 1472313098) ^ -1310910047);
            column.Name = StringLookup.Get(1972548745 ^ 1972547089);
            column.Width = 120;
            extractorForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringLookup.Get(unchecked(-791689397 + -288198579) ^ -1079890642);
            column.Name = StringLookup.Get(unchecked(-1595553417 - -2018253294) ^ 422705585);
            column.Width = 250;
            extractorForm.resultsGrid.Columns.Add(column);

            // A DataGridViewImageColumn needs an Image value in each cell. GridCellFormatting can
            // supply one from imageList1.
            column = new DataGridViewImageColumn();
            column.DataPropertyName = StringLookup.Get(-491771442 ^ -491769054);
            column.Name = StringLookup.Get(unchecked(740469266 + -144588493) ^ 595882419);
            column.Width = 50;
            extractorForm.resultsGrid.Columns.Add(column);

            extractorForm.resultsGrid.CellDoubleClick += GridCellDoubleClick;
            extractorForm.resultsGrid.CellFormatting += GridCellFormatting;

            extractorForm.FormClosed += OnFormClosed;

            // The date pickers and their labels start hidden. RadioProtocolliCheckedChanged shows
            // them only while radioButton3 is checked.
            extractorForm.fromDatePicker.Visible = false;
            extractorForm.toDatePicker.Visible = false;
            extractorForm.lDataDa.Visible = false;
            extractorForm.lblAl.Visible = false;
            extractorForm.lblVaccino.Visible = false;

            extractorForm.Text = StringLookup.Get(~-670836082 ^ 670826559);
            // The vaccine checkboxes are unchecked as well as hidden, so no hidden option stays
            // selected.
            extractorForm.chkZoster.Checked = false;
            extractorForm.chkCovid.Checked = false;
            extractorForm.chkZoster.Visible = false;
            extractorForm.chkCovid.Visible = false;
            extractorForm.chkInfluenza.Visible = false;
            extractorForm.chkPneumo.Visible = false;


            //visualizza radio!!
            extractorForm.radioButton1.Text = StringLookup.Get(unchecked(-1236430816 - 1643716791) ^ 1414820871);
            extractorForm.radioButton2.Text = StringLookup.Get(-1604510929 ^ -1604517717);
            extractorForm.radioButton3.Text = StringLookup.Get(unchecked(-1536569408 - -1952613494) ^ 416042922);
            extractorForm.radioButton3.Visible = true;
            // CheckedChanged also fires when radioButton3 becomes unchecked because another radio
            // button was chosen. This one handler therefore hides the dates again as well as
            // showing them.
            extractorForm.radioButton3.CheckedChanged += RadioProtocolliCheckedChanged;

            // The label shows the surname, a separator string, then the given name. The "as" cast
            // gives null, and so a NullReferenceException, if the patient does not implement
            // IPazienteBase.
            extractorForm.lblPaz.Text = (currentPatient as Beans.Interface.IPazienteBase).Cognome + StringLookup.Get(-1834910248 << 3 ^ -1794375824) + (currentPatient as Beans.Interface.IPazienteBase).Nome;
            extractorForm.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            extractorForm.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            extractorForm.msgError = StringLookup.Get(1126837356 << 3 ^ 424769702);
            extractorForm.chkOnlyOnline.Visible = false;
            extractorForm.lblTotali.Text = StringLookup.Get(-799019482 ^ -799018116);
            extractorForm.btnSend.Visible = false;
            extractorForm.btnStampa.Visible = false;
            // Showing the form starts an extraction at once, without waiting for the user.
            extractorForm.Shown += OnFormShown;
        }

        private void RadioProtocolliCheckedChanged(object sender, EventArgs e)
        {
            // The visibility of each control simply follows radioButton3.Checked, so the dates are
            // shown exactly when protocols are selected.
            extractorForm.fromDatePicker.Visible = extractorForm.radioButton3.Checked ? true : false;
            extractorForm.toDatePicker.Visible = extractorForm.radioButton3.Checked ? true : false;
            extractorForm.lDataDa.Visible = extractorForm.radioButton3.Checked ? true : false;
            extractorForm.lblAl.Visible = extractorForm.radioButton3.Checked ? true : false;
        }

        /// <summary>
        /// prima di caricare i dati in griglia completa le colonne non generate automaticamente
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            //colonna ricetta
            if (extractorForm.resultsGrid.Columns[e.ColumnIndex].Name == StringLookup.Get(unchecked(-(1915878842)) ^ -1915873104))
            {
                // Every cell of the matched column gets the same image, index 12, whatever the row
                // data. imageList1 must therefore hold at least 13 images.
                e.Value = extractorForm.imageList1.Images[12];
            }

            //vien fuori il nome
            if (extractorForm.resultsGrid.Columns[e.ColumnIndex].Name == StringLookup.Get(unchecked(-(1762713843)) ^ -1762720043))
            {
                // Every row gets the same patient name, because this extractor works on one
                // patient only (see GetRetrieveType).
                e.Value = (currentPatient as Beans.Interface.IPazienteBase).Cognome + StringLookup.Get(2073003089 ^ 1354414669 ^ 724905900) + (currentPatient as Beans.Interface.IPazienteBase).Nome;
            }

            if (extractorForm.resultsGrid.Columns[e.ColumnIndex].Name == StringLookup.Get(190547296 << 1 ^ 381096142))
            {
                //viene fuori il codice fiscalle
                e.Value = (currentPatient as Beans.Interface.IPazienteBase).CodiceFiscale;
            }
        }

        /// <summary>
        /// lancio la ricerca automatica quando apro la pagina
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFormShown(object sender, EventArgs e)
        {
            // Calls the form's extraction button handler directly, with a null sender and null
            // arguments.
            extractorForm.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// chiusura 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // A sync row is queued only when IsSyncEnabled is true. The queue DAO is created from
            // the DSN on each close and disposed by the using block.
            if (IsSyncEnabled())
            {
                using (SyncQueueDao sq = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    sq.AddRowForNewSync(currentUser.IdMw);
                }
            }
        }

        private void GridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        public void ExtractAndShowData(DateTime? start, DateTime? end)
        {
            // The binding source is cleared and its binding resumed before new data is assigned,
            // so stale rows disappear even when the service returns nothing.
            extractorForm.ResultsBindingSource.Clear();
            extractorForm.ResultsBindingSource.ResumeBinding();
            protocolList.Clear();
            extractorForm.resultsGrid.DataSource = extractorForm.ResultsBindingSource;

            // Defaults to prestazioni when neither radioButton2 nor radioButton3 is checked.
            // radioButton2 is tested first.
            ProtocolFilter tipoEstrazione = ProtocolFilter.prestazioni;
            if (extractorForm.radioButton2.Checked)
            {
                tipoEstrazione = ProtocolFilter.piani_terapeutici;
            }
            else if (extractorForm.radioButton3.Checked)
            {
                tipoEstrazione = ProtocolFilter.protocolli;
            }

            //imposto le variabili con i parametri coretti
            string medico = (currentUser as IPdsUser).CodiceFiscale;
            string asl = (currentUser as IPdsUser).CodiceAsl;
            string paziente = (currentPatient as Beans.Interface.IPazienteBase).CodiceFiscale;
            // Dates are sent only for protocolli. For the other two types, both start and end are
            // replaced with null whatever the form holds.
            DateTime? dtInizial = tipoEstrazione == ProtocolFilter.protocolli ? start : null;
            DateTime? dtfinal = tipoEstrazione == ProtocolFilter.protocolli ? end : null;

            //recupero dati   
            string DefPzTer = ElencoPianiTerapeuticiRanolazina(medico, asl, paziente, tipoEstrazione, dtInizial, dtfinal);
            // A null or empty response leaves protocolList as the empty list cleared above, so the
            // grid shows zero rows.
            if (!string.IsNullOrEmpty(DefPzTer))
            {
                protocolList = JsonConvert.DeserializeObject<ElencoResponse>(DefPzTer, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                }).listaProtocolli;
            }

            // Sorted newest first by dataFineValidita. For example, rows ending in 2022 and 2024
            // are shown with the 2024 row on top.
            protocolList = protocolList.OrderByDescending(ord => ord.dataFineValidita).ToList();

            extractorForm.ResultsBindingSource.DataSource = protocolList;
            // The totals label is built as prefix text, then the row count, then suffix text.
            extractorForm.lblTotali.Text = StringLookup.Get(652141363 ^ -1688811418 ^ -1115146547) + protocolList.Count().ToString() + StringLookup.Get(unchecked(1636773111 + 372047598) ^ 2008824405);
        }

        /// <summary>
        /// richiamo del servizio per più prescrizioni nella response data
        /// </summary>
        public string ElencoPianiTerapeuticiRanolazina(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, ProtocolFilter tipo, DateTime? dataInizio, DateTime? dataFine)
        {
            // These are process-wide ServicePointManager settings, so they also affect every later
            // HTTPS connection in the application. The callback accepts a server certificate only
            // when there are no SSL policy errors, and TLS 1.2 is forced.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => errors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // The list endpoint comes from the regional configuration, with a built-in fallback
            // when the setting is missing or empty.
            string url = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(-1517196730 ^ -1517197580),
                        StringLookup.Get(125198128 ^ 125205178), "");
            if (string.IsNullOrEmpty(url))
            {
                url = StringLookup.Get(~-487248323 ^ 487257092);
            }

            var client = new RestClient(url);
            var requestV = new RestRequest { Method = Method.Post };
            requestV.AddHeader(StringLookup.Get(298833812 ^ 298828446), StringLookup.Get(1302386023 ^ 1302387381));
            // The second header is a prefix followed by a newly requested token. Each list request
            // therefore costs a token request first.
            requestV.AddHeader(StringLookup.Get(unchecked(1511738571 + 1472313098) ^ -1310910705), StringLookup.Get(1257019936 ^ 397689350 ^ 1566099118) + GetToken());

            //viene popolato il body
            var req = new
            {
                codicefiscale_medico = codicefiscaleMedico,
                codice_asl = codiceAsl,
                codice_fiscale_assistito = codiceFiscaleAssistito,
                tipo = GetProtocolCode(tipo),
                data_inizio = dataInizio?.ToUniversalTime().ToString(StringLookup.Get(477342825 ^ 477344499)),
                data_fine = dataFine?.ToUniversalTime().ToString(StringLookup.Get(unchecked(740469266 + -144588493) ^ 595883487))
            };

            // RestSharp serializes this body itself. The signature computed below is made from a
            // separate JsonConvert serialization of the same object.
            requestV.AddJsonBody(req, StringLookup.Get(unchecked(-(-122061083)) ^ 122064585));


            // The certificate file name comes from configuration, with a default used when the
            // setting is empty.
            string file = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(~868956521 ^ -868955612),
                        StringLookup.Get(~-2124150490 ^ 2124146711), "");
            if (string.IsNullOrEmpty(file))
            {
                file = StringLookup.Get(unchecked(-563466132 + 1065085501) ^ 501613663);
            }

            // The path is a fixed prefix joined to the file name. The second constructor argument
            // is the password of the certificate file.
            var certificate = new X509Certificate2(StringLookup.Get(1013349905 << 5 ^ -1932534468) + file, StringLookup.Get(-355963321 ^ -355962515));

            // The server can verify the signature only if the bytes signed here match the body
            // that is actually sent. Changing the serializer settings on either side can break
            // verification.
            var signedRequest = SignPayload(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req)), certificate);

            // The signature goes in a header as a single-line Base64 string.
            requestV.AddHeader(StringLookup.Get(-2053690686 ^ -2053687936), Convert.ToBase64String(signedRequest, Base64FormattingOptions.None));

            //creo il post
            RestResponse responseV = client.Execute(requestV);
            // The content is returned whatever the status code. An error body therefore reaches
            // the caller's deserialization.
            var contentV = responseV.Content;

            //Write json request/response in log file
            try
            {
                // The logged request is a third serialization of req. Logging errors are swallowed
                // so they never stop the content from being returned.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(req), StringLookup.Get(1126837356 << 3 ^ 424767194), StringLookup.Get(-1471796952 >> 5 ^ -46000373), StringLookup.Get(unchecked(-1536569408 - -1952613494) ^ 416045528), false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(responseV.StatusCode.ToString() + StringLookup.Get(unchecked(-(-122061083)) ^ 122064041) + responseV.Content,
                    StringLookup.Get(40287202 << 1 ^ 80575102), StringLookup.Get(1083050090 >> 5 ^ 33838593), StringLookup.Get(-293646797 ^ -293649443), false);
            }
            catch (Exception)
            {
            }

            return contentV;
        }

        public byte[] SignPayload(byte[] dataToSign, X509Certificate2 certificate)
        {
            // The private key is cast to RSACryptoServiceProvider. A certificate whose key is
            // another RSA type fails this cast with InvalidCastException. A certificate with no
            // private key reaches the explicit throw below.
            var rSA = (RSACryptoServiceProvider)certificate.PrivateKey;
            if (rSA == null)
            {
                throw new Exception(StringLookup.Get(-1480950889 ^ -1480958309));
            }

            var sH = new SHA256Managed();
            // Only the SHA-256 hash is signed. The OID passed to SignHash must name the same
            // algorithm, or the signature will not verify.
            var hash = sH.ComputeHash(dataToSign);
            return rSA.SignHash(hash, CryptoConfig.MapNameToOID(StringLookup.Get(unchecked(596319970 - 68245384) ^ 528081508)));
        }

        public enRetrieveType GetRetrieveType()
        {
            // Tells the form that only a single patient is handled. This matches the per-patient
            // name and tax code filled in by GridCellFormatting.
            return enRetrieveType.OnlySinglePAtient;
        }

        public bool Send() { return true; }

        public void PostSend(bool bError)
        {
        }

        private bool IsSyncEnabled()
        {
            // The storage object is opened from the DSN for this one query and disposed
            // afterwards.
            using (MilleDbStorage mydb = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool syncAll;
                // The nation-level flag falls back to false when it is missing or is not "true" or
                // "false", because TryParse fails for any other text.
                if (!Boolean.TryParse((string)DAO.Millewin.ManagerProxy.getInstance()
                   .PropertiesManager.getResourceForNation("",
                     StringLookup.Get(2023098730 >> 4 ^ 126451580)), out syncAll))
                {
                    syncAll = false;
                }

                return mydb.IsSyncEnabled(currentUser.IdMw.IdStr, syncAll);
            }
        }

        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }

        /// <summary>
        /// gestitsce il click sulla cella
        /// </summary>
        /// <param name="columnIndex"></param>
        public void GridCellClick(int columnIndex)
        {
            // The column name is lowercased before the comparison, so the click only matches if
            // the lookup string is itself lowercase.
            if (extractorForm.resultsGrid.Columns[columnIndex].Name.ToLower() == StringLookup.Get(unchecked(1511738571 + 1472313098) ^ -1310910151))
            {
                // Nothing happens when the grid has no current row.
                if (extractorForm.resultsGrid.CurrentRow != null)
                {
                    try
                    {
                        // The wait cursor is always reset in the finally block, including after
                        // the error message and early return.
                        Cursor.Current = Cursors.WaitCursor;
                        //leggo id e data per poter fare la seconda chiamata
                        string id = extractorForm.resultsGrid.CurrentRow.Cells[StringLookup.Get(-2103002541 ^ -2103009187)].FormattedValue.ToString();
                        // The id and the date are read as formatted cell text from two named cells
                        // of the current row. These become the second request's identifiers.
                        string data = extractorForm.resultsGrid.CurrentRow.Cells[StringLookup.Get(-270731285 ^ -270734017)].FormattedValue.ToString();

                        //effettuo la chiamata
                        var pdf = DownloadPrescrizione((extractorForm.CurrentUser as IPdsUser).CodiceFiscale, id, data);

                        //creo il file e lo apro
                        string fileOut = Path.GetTempPath() + Guid.NewGuid().ToString() + StringLookup.Get(973010477 ^ 973002283);

                        // A GUID file name keeps repeated downloads from overwriting each other.
                        // The file is not deleted afterwards.
                        File.WriteAllBytes(fileOut, pdf);
                        // The path is passed to Process.Start, so the file opens in whatever
                        // program is associated with its extension.
                        System.Diagnostics.Process.Start(fileOut);
                    }
                    catch (Exception ex)
                    {
                        // Any error here, including a null download result, is shown.
                        Utility.TopMostMessageBox.Show(ex.Message);
                        return;
                    }
                    finally
                    {
                        Cursor.Current = Cursors.Default;
                    }
                }
            }
        }

        /// <summary>
        /// richiamo del servizio per prescrizioni in formato pdf
        /// </summary>
        /// <param name="idRow"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private byte[] DownloadPrescrizione(string codiceFiscale, string idRow, string data)
        {
            // The same process-wide TLS and certificate settings as the list request are applied
            // again before this call.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => errors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // These settings are used only to parse the response here. Null and unknown members
            // are ignored.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            //creo la richiesta
            string url = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(1488980203 - 2100842693 ^ -611863404),
                        StringLookup.Get(-1935492450 - -351756242 ^ -1583727370), "");
            if (string.IsNullOrEmpty(url))
            {
                url = StringLookup.Get(806555931 ^ 806565841);
            }

            var client = new RestClient(url);
            var requestV = new RestRequest { Method = Method.Post };
            requestV.AddHeader(StringLookup.Get(-804135080 ^ -804140462), StringLookup.Get(-355963321 ^ -355966571));
            // A new token is requested for every download, just as for the list request.
            requestV.AddHeader(StringLookup.Get(640798402 >> 6 ^ 10015713), StringLookup.Get(~868956521 ^ -868952034) + GetToken());


            //valorizzo il body
            var req = new
            {
                codice_fiscale = codiceFiscale,
                id_prescrizione = idRow,
                base_64_data_prescrizione = data
            };

            requestV.AddJsonBody(req, StringLookup.Get(316146460 ^ 316148942));

            string file = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringLookup.Get(-991834333 >> 6 ^ -15496306),
                        StringLookup.Get(298833812 ^ 298830170), "");
            if (string.IsNullOrEmpty(file))
            {
                file = StringLookup.Get(-1367150083 ^ -1367150837);
            }

            // The certificate is loaded the same way as for the list request, but with its own
            // configuration key and defaults.
            var certificate = new X509Certificate2(StringLookup.Get(-902516582 ^ -902516858) + file, StringLookup.Get(-1971653092 << 6 ^ -1631741910));

            // Unlike the list request, the same string is used for both signing and logging. It is
            // serialized with Formatting.None, so it contains no whitespace.
            var info = JsonConvert.SerializeObject(req, Formatting.None);
            var signedRequest = SignPayload(Encoding.UTF8.GetBytes(info), certificate);


            requestV.AddHeader(StringLookup.Get(-1987282221 >> 5 ^ -62096236), Convert.ToBase64String(signedRequest, Base64FormattingOptions.None));

            //effettuo la chiamata
            RestResponse responseV = client.Execute(requestV);
            var contentV = responseV.Content;

            //Write json request/response in log file
            try
            {
				DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(info,
					StringLookup.Get(unchecked(-2080120142 - -708388904) ^ -1371732128),
					StringLookup.Get(343106375 ^ 343098399),
					StringLookup.Get(2023098730 >> 4 ^ 126446968), false);
				DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(responseV.StatusCode.ToString() + StringLookup.Get(-117070599 + -261304321 ^ -378373814) + responseV.Content,
                    StringLookup.Get(-1420421225 >> 6 ^ -22194716), StringLookup.Get(596319970 - 68245384 ^ 528080898), StringLookup.Get(unchecked(1511738571 + 1472313098) ^ -1310912965), false);
            }
            catch (Exception)
            {
            }

            // The body is parsed only if it contains the marker string. Otherwise null is
            // returned, and GridCellClick's WriteAllBytes then fails with a message.
            if (contentV != null && contentV.Contains(StringLookup.Get(640798402 >> 6 ^ 10018263)))
            {
                var jObject = (JObject)JsonConvert.DeserializeObject(contentV, settings);
                // The document is read two levels deep and decoded from Base64. A missing outer
                // object throws NullReferenceException, and a missing inner value makes
                // FromBase64String throw. GridCellClick shows either message.
                return Convert.FromBase64String((string)jObject[StringLookup.Get(2088155469 << 1 ^ -118658954)][StringLookup.Get(1083050090 >> 5 ^ 33838269)]);
            }

            return null;
        }
    }
}
