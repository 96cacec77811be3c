/*
 * Builds a results grid of rapid COVID test records and sends them to remote services. SetGUI
 * defines the grid columns and the default date range. ExtractAndShowData fills the shared items
 * list in one of two ways: from local test records through an identity finder and
 * LoadBatchResults, plus entries waiting to be deleted that are stored as JSON for the current
 * user, or, when the online checkbox is checked, from the list already on the remote server. The
 * list is then sorted and bound to the form. Send runs the base sending step, then posts each
 * already-sent row that lacks a secondary protocol to the antigen endpoint, using GetToken,
 * GetLine and GetCampaniaCode, and saves each outcome with SaveResultToAttachment.
 */
using Beans;
using ExtractionResults;
using IO.Swagger.Api;
using IO.Swagger.Client;
using IO.Swagger.Model;
using MilleBridge;
using MilleBridge.Adapter;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace MilleExtractor
{
    /// <summary>
    /// parentForm, items, currentUser, portalClient and identityFinder are not declared here, so
    /// they come from the base extractor, and every method below reads or rewrites them.
    /// </summary>
    class TestRapidiCovidCampaniaPlugin : PatientResultExtraction.ResultExtractor
    {
        /// <summary>
        /// Each column's DataPropertyName must match an ExtractionResult property name. If the
        /// names do not match, the column binds to nothing and stays empty.
        /// </summary>
        public override void SetGUI()
        {
            // Enable all the protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            parentForm.chkOnlyOnline.Text = "Visualizza dati presenti sul server MEF";

            //AA_Stato
            DataGridViewColumn ccl = new DataGridViewImageColumn();
            ccl.DataPropertyName = "StatoImg";
            // The empty Name leaves this status image column without a header.
            ccl.Name = "";
            ccl.Width = 50;
            parentForm.resultsGrid.Columns.Add(ccl);
            //Data Registrazione
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "Data";
            ccl.Name = "Data";
            ccl.Width = 70;
            parentForm.resultsGrid.Columns.Add(ccl);
            ccl = new DataGridViewLinkColumn();
            ccl.DataPropertyName = "Nome";
            ccl.Name = "Cognome Nome";
            ccl.Width = 160;
            parentForm.resultsGrid.Columns.Add(ccl);
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "CodiceFiscale";
            ccl.Name = "Codice Fiscale";
            ccl.Width = 120;
            parentForm.resultsGrid.Columns.Add(ccl);
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "Telefono";
            ccl.Name = "Telefono";
            ccl.Width = 120;
            parentForm.resultsGrid.Columns.Add(ccl);
            //Risultato
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "Risultato";
            ccl.Name = "Esito";
            ccl.Width = 120;
            parentForm.resultsGrid.Columns.Add(ccl);
            //Stato invio
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "StatoDescrizione";
            ccl.Name = "Stato";
            ccl.Width = 70;
            parentForm.resultsGrid.Columns.Add(ccl);
            ccl = new DataGridViewLinkColumn();
            ccl.DataPropertyName = "Id";
            ccl.Name = "Protocollo MEF";
            ccl.Width = 130;
            parentForm.resultsGrid.Columns.Add(ccl);
            ccl = new DataGridViewLinkColumn();
            ccl.DataPropertyName = "IdSecondario";
            ccl.Name = "Prot. Sinfonia";
            ccl.Width = 130;
            parentForm.resultsGrid.Columns.Add(ccl);
            //PDF
            ccl = new DataGridViewImageColumn();
            ccl.DataPropertyName = "pdf";
            ccl.Name = "Referto";
            ccl.Width = 50;
            parentForm.resultsGrid.Columns.Add(ccl);
            //Da Inviare
            ccl = new DataGridViewCheckBoxColumn();
            ccl.DataPropertyName = "DaInviare";
            ccl.Name = "Da Inviare";
            ccl.Width = 70;
            parentForm.resultsGrid.Columns.Add(ccl);
            //Errore
            ccl = new DataGridViewTextBoxColumn();
            ccl.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            ccl.DataPropertyName = "Errore";
            ccl.Name = "Errore";
            ccl.Width = 300;
            parentForm.resultsGrid.Columns.Add(ccl);

            // The default range runs from the first of the current month to now. For example, on
            // the 17th it covers the 1st to the 17th.
            parentForm.fromDatePicker.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            parentForm.toDatePicker.Value = DateTime.Now;

            parentForm.Text = "Invio Test Rapidi per Emergenza COVID-19";

            // These vaccine filter controls do not apply to this extractor, so they are hidden.
            parentForm.chkInfluenza.Visible = false;
            parentForm.chkPneumo.Visible = false;
            parentForm.chkCovid.Visible = false;
            parentForm.chkZoster.Visible = false;
            parentForm.lblVaccino.Visible = false;
        }

        public override void ExtractAndShowData(DateTime? dataDaN, DateTime? dataAN)
        {
            // Calling .Value throws InvalidOperationException if either date is null, so callers
            // must supply both dates.
            DateTime dpDataDa = dataDaN.Value, dpDataA = dataAN.Value;
            if (!parentForm.chkOnlyOnline.Checked)
            {
                // Dropping the time part makes the query range cover whole days, starting at
                // midnight of each picked date.
                var dataDa = new DateTime(dpDataDa.Year, dpDataDa.Month, dpDataDa.Day);
                var dataA = new DateTime(dpDataA.Year, dpDataA.Month, dpDataA.Day);

                // The query is run for the selected patient and user over the whole-day range.
                // LoadBatchResults then clears items and turns the found records into rows.
                identityFinder = new MiMr1HZVobs6QCutHU0.AccertamentiQuery();
                identityFinder.FindIdentities(parentForm.SelectedPatient, currentUser, dataDa, dataA);

                LoadBatchResults(identityFinder);

                //Carica gli elementi presenti sul server
                using (MilleDbStorage ms = new MilleDbStorage(parentForm.ConnectionParams))
                {
                    System.Data.Common.DbProviderFactory providerF = ms.ProviderFactory;
                    using (System.Data.Common.DbConnection connection = parentForm.CreateConnection(providerF, parentForm.ConnectionParams))
                    {
                        using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
                        {
                            // Single quotes in the user id are doubled before it is embedded in
                            // the SQL text. Each matching row's codice value is the key for a
                            // stored JSON reference.
                            cmd.CommandText = $"select codice from cart_immagini where userid = '{currentUser.IdMw.IdStr?.Replace("'", "''")}' and rowid= 'covid19'";
                            using (System.Data.Common.DbDataReader dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    JsonGenericReference reference = LoadJsonReference(dataReader[0].ToString());
                                    // Only stored elements flagged ToBeDeleted become rows, shown
                                    // with the "Da Eliminare" state and DaInviare set to true.
                                    foreach (var element in reference.Data.FindAll(d => d.ToBeDeleted))
                                    {
                                        // An element carrying this marker has already been shown
                                        // once, so it is skipped. The marker is added further
                                        // down.
                                        if (element?.Error?.Contains("#SHOW_ONLY_FIRST_TIME#") == true) continue;
                                        string idPaziente = dataReader[0].ToString();
                                        // When a patient is selected, rows whose codice differs
                                        // from that patient's id are left out. When no patient is
                                        // selected, every row is kept.
                                        if (!string.IsNullOrEmpty(parentForm.SelectedPatient?.IdStr) && parentForm.SelectedPatient.IdStr != idPaziente) continue;
                                        var paz = parentForm.GetPatientAdapter().GetPatientFromId(idPaziente);
                                        ExtractionResult row = new ExtractionResult
                                        {
                                            StatoImg = parentForm.imageList1.Images[3],
                                            Data = "",
                                            Telefono = KeepDigits(element.CustomData),
                                            Nome = $"{paz.Cognome} {paz.Nome}",
                                            CodiceFiscale = paz.CodiceFiscale,
                                            Risultato = element.CheckData,
                                            Id = element.Id,
                                            pdf = parentForm.imageList1.Images[16],
                                            StatoDescrizione = "Da Eliminare",
                                            DaInviare = true,
                                            Elimina = parentForm.imageList1.Images[14],
                                            InErrore = false,
                                            Errore = element.Error,
                                            Stato = enStati.Da_eliminare,
                                            Paziente = paz
                                        };
                                        items.Add(row);
                                        // An error starting with "76 " is shown on this load only.
                                        // The marker is appended and saved with no test data
                                        // attached, so the check above skips the element next
                                        // time.
                                        if (element?.Error?.StartsWith("76 ") == true)
                                        {
                                            row.Errore += "#SHOW_ONLY_FIRST_TIME#";
                                            SaveResultToAttachment(row, null);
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
                // In online mode the binding and the items list are reset before the remote list
                // is read.
                parentForm.ResultsBindingSource.Clear();
                parentForm.ResultsBindingSource.ResumeBinding();
                items.Clear();
                parentForm.resultsGrid.DataSource = parentForm.ResultsBindingSource;

                // The user's tax code is passed as both of the last two arguments. For a
                // four-digit year, "yyy" prints the full year, for example 2024/03/05.
                List<Dictionary<string, string>> listaServizi = portalClient.ElencoTestSierologici(dpDataDa.ToString("yyy/MM/dd"), dpDataA.ToString("yyy/MM/dd"), currentUser.CodiceFiscale, currentUser.CodiceFiscale);

                //Legge la lista presente sul server MEF utilizzato
                foreach (var current in listaServizi)
                {
                    // A key missing from an entry throws KeyNotFoundException. The exception's
                    // message is shown, only that entry is skipped, and the loop goes on.
                    try
                    {
                        // Handling pending UI messages on each entry keeps the form responsive
                        // while a long list is read.
                        Application.DoEvents();
                        items.Add(new ExtractionResult
                        {
                            StatoImg = parentForm.imageList1.Images[1],
                            Data = current["dataTest"],
                            Nome = $"{current["cognomeAssistito"].Trim()} {current["nomeAssistito"].Trim()}",
                            CodiceFiscale = current["cfAssistito"],
                            Telefono = KeepDigits(current["telefono"]),
                            Risultato = current["risultato"],
                            Id = current["protocolloTransazione"],
                            pdf = parentForm.imageList1.Images[16],
                            StatoDescrizione = "Inviato",
                            DaInviare = false,
                            Elimina = parentForm.imageList1.Images[14],
                            InErrore = false,
                            Errore = "",
                            Stato = enStati.Inviato,
                            Dati = null,
                            Paziente = null
                        });

                    }
                    catch (Exception ex) { Utility.TopMostMessageBox.Show(ex.Message); }


                }
            }
            // Descending order on bool puts true first. Rows in error come first, then rows to
            // send, then the rest by name. For example, an errored row sorts before a to-send row,
            // which sorts before a sent row.
            items = items.OrderByDescending(ord => ord.InErrore).ThenByDescending(ord => ord.DaInviare).ThenBy(ord => ord.Nome).ToList();

            parentForm.ResultsBindingSource.DataSource = items;

            // Sending and printing are enabled only when there is at least one row.
            parentForm.btnSend.Enabled = items.Count > 0;
            parentForm.lblTotali.Text = "Totale test rapidi: " + items.Count().ToString();
            parentForm.btnStampa.Enabled = items.Count > 0;
        }

        /// <summary>
        /// Resets the grid and items, then adds one row for each test record. Entries that are not
        /// List&lt;Accertamento&gt; are skipped.
        /// </summary>
        internal override void LoadBatchResults(Batching.IIdentityFinder extractor)
        {
            int caricati = 0;

            parentForm.ResultsBindingSource.Clear();
            parentForm.ResultsBindingSource.ResumeBinding();
            items.Clear();
            parentForm.resultsGrid.DataSource = parentForm.ResultsBindingSource;

            List<Object> data = extractor.GetItems();
            // Per ogni oggetto paziente trovato:
            foreach (object value in data)
            {
                if (!(value is List<Accertamento>)) continue;
                Beans.IPaziente paziente = null;
                List<Accertamento> list = (List<Accertamento>)value;
                if (list == null)
                    continue;
                foreach (Accertamento item in list)
                {
                    // Records without a result code are not shown. A code of "1" maps to POSITIVO,
                    // and any other non-empty code maps to NEGATIVO.
                    if (string.IsNullOrEmpty(item.CodiceMwRisultatoFuoriNorma)) continue;
                    try
                    {
                        int indiceImmagine = 0;
                        string result = "";
                        bool inErrore = false;
                        bool inCoda = false;
                        string primoDelMese = new DateTime(parentForm.fromDatePicker.Value.Year, parentForm.fromDatePicker.Value.Month, 1).ToShortDateString();
                        indiceImmagine = 0;
                        paziente = parentForm.GetPatientAdapter().GetPatientFromId(item.IdPazienteMw.IdStr);
                        JsonGenericReference reference = LoadJsonReference(item.IdPazienteMw.IdStr);
                        // The last stored element whose MwId equals the record's Id tells whether
                        // the record was sent. If there are duplicates, the most recently added
                        // one wins.
                        JsonGeneric element = reference?.Data?.LastOrDefault(d => d.MwId == item.Id);
                        result = inCoda ? $"Errore server, inviato alla coda." : inErrore ? "Dettaglio errore" : "";
                        // A stored element with an Id means the record was already sent. If there
                        // is no element, or its Id is empty, the record is still to be sent.
                        enStati stato = string.IsNullOrEmpty(element?.Id) ? enStati.Da_inviare : enStati.Inviato;

                        // DaInviare stays true for a sent row whose element has no IdCustom,
                        // unless the element is marked Deleted. For example, Id "X", IdCustom null
                        // and Deleted false give Stato Inviato with DaInviare true, which is the
                        // case Send's second step picks up.
                        this.items.Add(new ExtractionResult
                        {
                            StatoImg = stato == enStati.Da_inviare ? parentForm.imageList1.Images[indiceImmagine] : parentForm.imageList1.Images[1],
                            Data = item.DataRegistrazione.Value.ToString("yyyy/MM/dd"),
                            Nome = $"{paziente.Cognome.Trim()} {paziente.Nome.Trim()}",
                            CodiceFiscale = paziente.CodiceFiscale,
                            Telefono = stato == enStati.Inviato ? KeepDigits(element?.CustomData) : KeepDigits(paziente.Telefono),
                            Risultato = item.CodiceMwRisultatoFuoriNorma == "1" ? "POSITIVO" : "NEGATIVO",
                            Id = element?.Id,
                            IdSecondario = element?.IdCustom,
                            pdf = string.IsNullOrEmpty(element?.Id) ? parentForm.imageList1.Images[16] : parentForm.imageList1.Images[12],
                            StatoDescrizione = stato.ToString(),
                            DaInviare = (string.IsNullOrEmpty(element?.Id) || string.IsNullOrEmpty(element?.IdCustom) || stato == enStati.Da_aggiornare) && (element?.Deleted == false || element == null),
                            Elimina = parentForm.imageList1.Images[14],
                            InErrore = inErrore,
                            Errore = string.IsNullOrEmpty(element?.IdCustom) || element?.IdCustom == "-" ? element?.Error : "",
                            Stato = stato,
                            Dati = item,
                            Paziente = paziente
                        });
                        caricati++;

                    }
                    catch (Exception ex) { }
                }
            }
        }



        /// <summary>
        /// The region code is passed straight to the base extractor.
        /// </summary>
        public TestRapidiCovidCampaniaPlugin(string codiceRegione) : base(codiceRegione)
        {
        }

        public override bool Send()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // ret starts from the base result. It turns false if any row fails in the step below.
            var ret = base.Send();
            AllegatiAdapter allegatiAdapter = new AllegatiAdapter(parentForm.ConnectionParams);
            //SINFONIA
            foreach (ExtractionResult current in items.FindAll(l => l.Stato == enStati.Inviato && l.DaInviare == true))
            {
                // Rows that already have a secondary id are skipped, including rows marked "-" as
                // not sendable.
                if (!string.IsNullOrEmpty(current.IdSecondario)) continue;
                Accertamento item = (Accertamento)current.Dati;
                try
                {
                    var note = item.ValoreNormale;
                    string operatore = string.Empty;
                    string stato = string.Empty;
                    string data = string.Empty;
                    string ora = string.Empty;
                    if (!string.IsNullOrEmpty(note))
                    {
                        var prima = GetLine(note, 1);
                        operatore = prima?.Substring(0, Math.Max(0, prima.IndexOf("-")));
                        var seconda = GetLine(note, 2);
                        data = seconda?.Substring(0, Math.Max(0, seconda.IndexOf(" ")));
                        ora = seconda?.Substring(seconda.IndexOf(" ") + 1);
                    }
                    // An operator that is empty or not found in the attribute table becomes "0",
                    // which later marks the row as not sendable.
                    if (string.IsNullOrEmpty(operatore) || GetCampaniaCode(operatore) == "") operatore = "0";
                    if (string.IsNullOrEmpty(data)) data = current.Data;
                    if (string.IsNullOrEmpty(ora)) ora = item.DataRegistrazione.Value.ToString("HH:mm");
                    // When a test has no attachments, its row is set to Eliminato and nothing is
                    // posted.
                    var allegati = allegatiAdapter.GetAllegatiByIDAccertamento(current.Paziente.IdMw.IdStr, item.Id);
                    string pdf = string.Empty;
                    if (allegati.Count > 0)
                    {
                        // Setting "-" makes the skip check above ignore this row on the next send.
                        if (operatore == "0")
                        {
                            current.IdSecondario = "-";
                            current.InErrore = false;
                            current.Errore = $"Non inviabile a Sinfonia";
                        }
                        else
                        {
                            // Only the first attachment is read. Its whole file is base64-encoded
                            // into the request body.
                            pdf = Convert.ToBase64String(System.IO.File.ReadAllBytes(allegati[0].FullPathName));
                            Configuration conf = new Configuration();
                            // A new token is requested for each row that gets this far.
                            conf.AccessToken = GetToken();

                            var catalogoApi = new ControllerAntigenicoApi(conf);
                            // The ASL value is the last character of the user's ASL code, for
                            // example a code ending in "3" gives enum value 3. A non-digit throws
                            // FormatException, which the catch below records as a send error.
                            var aslOperatore = (AntigeniciInput.AslOperatoreEnum)Convert.ToInt32(currentUser.CodiceAsl.Substring(currentUser.CodiceAsl.Length - 1));
                            // The constructor is positional, so arguments must stay in the model's
                            // order. Dashes in the note date become slashes, and the operator's
                            // code is looked up again here.
                            var body = new AntigeniciInput(aslOperatore, default, current.Paziente.CodiceFiscale, currentUser.CodiceFiscale, default, current.Data, data.Replace("-", "/"), default, default, currentUser.CodiceFiscale, default, default, current.Id, ora, item.DataRegistrazione.Value.ToShortTimeString(), pdf, current.Id, current.Risultato == "POSITIVO" ? AntigeniciInput.RisultatoEnum.P : AntigeniciInput.RisultatoEnum.N, default, default, default, AntigeniciInput.SoggettoOperatoreEnum.Medicopressostudio, current.Telefono, Convert.ToInt32(GetCampaniaCode(operatore)));
                            var response = catalogoApi.SendAntigeniciUsingPOST(body);
                            // The response message is stored as the secondary protocol. That makes
                            // the skip check above ignore this row from then on.
                            current.IdSecondario = response.Message;
                            current.InErrore = false;
                            current.Errore = "";
                        }

                    }
                    else
                    {
                        current.Stato = enStati.Eliminato;
                    }


                }
                catch (Exception ex)
                {
                    // On any failure the row gets the error image and a message. A duplicate
                    // reported by the server gets its own text, and the overall result becomes
                    // false.
                    current.pdf = parentForm.imageList1.Images[16];
                    current.StatoImg = parentForm.imageList1.Images[2];
                    if (ex.Message.Contains("Tampone esistente salvato nei duplicati"))
                        current.Errore = $"Tampone inviato a Sinfonia da altro software";
                    else
                        current.Errore = $"SINFONIA: {"Errore nell'invio"}";
                    current.InErrore = true;
                    ret = false;
                }

                // The outcome is saved for every row that reaches this point, whether it succeeded
                // or failed.
                SaveResultToAttachment(current, item);

            }



            return ret;
        }

        /// <summary>
        /// Returns the oid of the first attribute row whose value equals the given code, or "" when
        /// no row matches.
        /// </summary>
        private string GetCampaniaCode(string codice)
        {
            try
            {
                using (MilleDbStorage ms = new MilleDbStorage(parentForm.ConnectionParams))
                {
                    System.Data.Common.DbProviderFactory providerF = ms.ProviderFactory;
                    using (System.Data.Common.DbConnection connection = parentForm.CreateConnection(providerF, parentForm.ConnectionParams))
                    {

                        using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
                        {


                            // Quotes in the code are doubled before it is embedded. The query is
                            // limited to the rapid-test regional code attribute for region 150.
                            cmd.CommandText = $"SELECT oid FROM tbl_attributi WHERE tabella = 'tamponi_rapidi' AND attributo = 'cod_reg' AND regione='150' AND valore = '{codice?.Replace("'", "''")}'";
                            using (System.Data.Common.DbDataReader dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    return dataReader[0].ToString();
                                }
                            }
                        }

                    }
                }
            }
            catch (System.Exception)
            {
                // Database errors reach the caller with their stack intact. In Send they end up in
                // the per-row catch.
                throw;
            }
            return "";
        }
        /// <summary>
        /// Line numbers start at 1. A number below 1 or beyond the last line returns null. Send
        /// calls this only with non-empty notes.
        /// </summary>
        public static string GetLine(string text, int lineNumber)
        {
            var currentLineNumber = 0;
            using (var reader = new System.IO.StringReader(text))
            {
                string lineText;
                while ((lineText = reader.ReadLine()) != null)
                {
                    currentLineNumber++;

                    if (lineNumber.Equals(currentLineNumber))
                        return lineText;
                }
            }

            return null;
        }
        private string GetToken()
        {
            // The token URL comes from a regional property, with a built-in default used when the
            // property is empty.
            var url = Convert.ToString(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_urltest_token", ""));
            if (string.IsNullOrEmpty(url))
                url = "https://auth-sanita.cdp-sanita.soresa.it/auth/realms/prod/protocol/openid-connect/token";

            // The client id and secret below are replaced by their regional properties whenever
            // those properties are non-empty.
            string clientId = "YOUR_CLIENT_ID";
            string clientIdTmp = Convert.ToString(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_client_id", ""));
            if (!string.IsNullOrEmpty(clientIdTmp))
                clientId = clientIdTmp;

            string secret = "YOUR_CLIENT_SECRET";
            string secretTmp = Convert.ToString(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_secret", ""));
            if (!string.IsNullOrEmpty(secretTmp))
                secret = secretTmp;
            // This is a client-credentials grant sent as a form-encoded POST.
            var client = new RestClient(url);
            var request = new RestRequest()
            {
                Method = Method.Post
            };
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("client_id", clientId);
            request.AddParameter("client_secret", secret);
            request.AddParameter("grant_type", "client_credentials");

            // HTTP error statuses do not throw here. The status is only logged, and the body is
            // parsed below.
            var response = client.Execute(request);
            string auth = response.Content;
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(url, "CAMPANIA", "Token", ".xml", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), "CAMPANIA", "Token", ".xml", false);
                // If the body is not JSON or has no access_token, the exception is swallowed and
                // "" is returned. An empty token returns null, so callers can get a token, null or
                // "".
                var accessToken = JsonConvert.DeserializeObject<Dictionary<string, object>>(auth)["access_token"].ToString();
                return accessToken.Length > 0 ? accessToken : null;
            }
            catch (Exception) { }


            return "";
        }
    }
}
