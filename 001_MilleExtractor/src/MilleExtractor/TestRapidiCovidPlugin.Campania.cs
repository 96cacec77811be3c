using Beans;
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
    class TestRapidiCovidCampaniaPlugin : TestRapidiCovidPlugin
    {
        public override void SetGUI()
        {
            // Enable all the protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            mainFrm.chkOnlyOnline.Text = "Visualizza dati presenti sul server MEF";

            //AA_Stato
            DataGridViewColumn ccl = new DataGridViewImageColumn();
            ccl.DataPropertyName = "StatoImg";
            ccl.Name = "";
            ccl.Width = 50;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            //Data Registrazione
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "Data";
            ccl.Name = "Data";
            ccl.Width = 70;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            ccl = new DataGridViewLinkColumn();
            ccl.DataPropertyName = "Nome";
            ccl.Name = "Cognome Nome";
            ccl.Width = 160;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "CodiceFiscale";
            ccl.Name = "Codice Fiscale";
            ccl.Width = 120;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "Telefono";
            ccl.Name = "Telefono";
            ccl.Width = 120;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            //Risultato
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "Risultato";
            ccl.Name = "Esito";
            ccl.Width = 120;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            //Stato invio
            ccl = new DataGridViewTextBoxColumn();
            ccl.DataPropertyName = "StatoDescrizione";
            ccl.Name = "Stato";
            ccl.Width = 70;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            ccl = new DataGridViewLinkColumn();
            ccl.DataPropertyName = "Id";
            ccl.Name = "Protocollo MEF";
            ccl.Width = 130;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            ccl = new DataGridViewLinkColumn();
            ccl.DataPropertyName = "IdSecondario";
            ccl.Name = "Prot. Sinfonia";
            ccl.Width = 130;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            //PDF
            ccl = new DataGridViewImageColumn();
            ccl.DataPropertyName = "pdf";
            ccl.Name = "Referto";
            ccl.Width = 50;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            //Da Inviare
            ccl = new DataGridViewCheckBoxColumn();
            ccl.DataPropertyName = "DaInviare";
            ccl.Name = "Da Inviare";
            ccl.Width = 70;
            mainFrm.dgVitaPaz.Columns.Add(ccl);
            //Errore
            ccl = new DataGridViewTextBoxColumn();
            ccl.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            ccl.DataPropertyName = "Errore";
            ccl.Name = "Errore";
            ccl.Width = 300;
            mainFrm.dgVitaPaz.Columns.Add(ccl);

            mainFrm.dpDataDa.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            mainFrm.dpDataA.Value = DateTime.Now;

            mainFrm.Text = "Invio Test Rapidi per Emergenza COVID-19";

            mainFrm.chkInfluenza.Visible = false;
            mainFrm.chkPneumo.Visible = false;
            mainFrm.chkCovid.Visible = false;
            mainFrm.chkZoster.Visible = false;
            mainFrm.lblVaccino.Visible = false;
        }

        public override void ExtractAndShowData(DateTime dpDataDa, DateTime dpDataA)
        {
            if (!mainFrm.chkOnlyOnline.Checked)
            {
                var dataDa = new DateTime(dpDataDa.Year, dpDataDa.Month, dpDataDa.Day);
                var dataA = new DateTime(dpDataA.Year, dpDataA.Month, dpDataA.Day);

                dataExtractor = new DataExtractors.CovidTestExtractor();
                dataExtractor.LoadData(mainFrm.idPatient, practitioner, dataDa, dataA);

                ShowData(dataExtractor);

                //Carica gli elementi presenti sul server
                using (MilleDbStorage ms = new MilleDbStorage(mainFrm._connectionParams))
                {
                    System.Data.Common.DbProviderFactory providerF = ms.ProviderFactory;
                    using (System.Data.Common.DbConnection connection = mainFrm.CreateConnection(providerF, mainFrm._connectionParams))
                    {
                        using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
                        {
                            cmd.CommandText = $"select codice from cart_immagini where userid = '{practitioner.IdMw.IdStr?.Replace("'", "''")}' and rowid= 'covid19'";
                            using (System.Data.Common.DbDataReader dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    JsonGenericReference jspp = GetJsonReference(dataReader[0].ToString());
                                    foreach (var element in jspp.Data.FindAll(d => d.ToBeDeleted))
                                    {
                                        if (element?.Error?.Contains("#SHOW_ONLY_FIRST_TIME#") == true) continue;
                                        string idp = dataReader[0].ToString();
                                        if (!string.IsNullOrEmpty(mainFrm.idPatient?.IdStr) && mainFrm.idPatient.IdStr != idp) continue;
                                        var paz = mainFrm.pazAdap.GetPatientFromId(idp);
                                        GenericView gv = new GenericView
                                        {
                                            StatoImg = mainFrm.imageList1.Images[3],
                                            Data = "",
                                            Telefono = GetNumbers(element.CustomData),
                                            Nome = $"{paz.Cognome} {paz.Nome}",
                                            CodiceFiscale = paz.CodiceFiscale,
                                            Risultato = element.CheckData,
                                            Id = element.Id,
                                            pdf = mainFrm.imageList1.Images[16],
                                            StatoDescrizione = "Da Eliminare",
                                            DaInviare = true,
                                            Elimina = mainFrm.imageList1.Images[14],
                                            InErrore = false,
                                            Errore = element.Error,
                                            Stato = enStati.Da_eliminare,
                                            Paziente = paz
                                        };
                                        list.Add(gv);
                                        if (element?.Error?.StartsWith("76 ") == true)
                                        {
                                            gv.Errore += "#SHOW_ONLY_FIRST_TIME#";
                                            AggiornaListaTestRapidiPaziente(gv, null);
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
                mainFrm.source.Clear();
                mainFrm.source.ResumeBinding();
                list.Clear();
                mainFrm.dgVitaPaz.DataSource = mainFrm.source;

                List<Dictionary<string, string>> listaServizi = servizi.ElencoTestSierologici(dpDataDa.ToString("yyy/MM/dd"), dpDataA.ToString("yyy/MM/dd"), practitioner.CodiceFiscale, practitioner.CodiceFiscale);

                //Legge la lista presente sul server MEF utilizzato
                foreach (var current in listaServizi)
                {
                    try
                    {
                        Application.DoEvents();
                        var tmp = false;
                        list.Add(new GenericView
                        {
                            StatoImg = mainFrm.imageList1.Images[1],
                            Data = current["dataTest"],
                            Nome = $"{current["cognomeAssistito"].Trim()} {current["nomeAssistito"].Trim()}",
                            CodiceFiscale = current["cfAssistito"],
                            Telefono = GetNumbers(current["telefono"]),
                            Risultato = current["risultato"],
                            Id = current["protocolloTransazione"],
                            pdf = mainFrm.imageList1.Images[16],
                            StatoDescrizione = "Inviato",
                            DaInviare = false,
                            Elimina = mainFrm.imageList1.Images[14],
                            InErrore = tmp,
                            Errore = "",
                            Stato = enStati.Inviato,
                            Object = null,
                            Paziente = null
                        });

                    }
                    catch (Exception) { }


                }
            }
            list = list.OrderByDescending(ord => ord.InErrore).ThenByDescending(ord => ord.DaInviare).ThenBy(ord => ord.Nome).ToList();

            mainFrm.source.DataSource = list;

            mainFrm.btnOk.Enabled = list.Count > 0;
            mainFrm.lblTotali.Text = "Totale test rapidi: " + list.Count().ToString();
            mainFrm.btnStampa.Enabled = list.Count > 0;
        }

        internal override void ShowData(DataExtractors.IMillewinExtractor extractor)
        {
            int num = 0;

            mainFrm.source.Clear();
            mainFrm.source.ResumeBinding();
            list.Clear();
            mainFrm.dgVitaPaz.DataSource = mainFrm.source;

            List<Object> data = extractor.GetData();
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
                    if (string.IsNullOrEmpty(item.CodiceMwRisultatoFuoriNorma)) continue;
                    try
                    {
                        int num2 = 0;
                        string result = "";
                        bool tmp = false;
                        bool tmp2 = false;
                        string text = new DateTime(mainFrm.dpDataDa.Value.Year, mainFrm.dpDataDa.Value.Month, 1).ToShortDateString();
                        num2 = 0;
                        paziente = mainFrm.pazAdap.GetPatientFromId(item.IdPazienteMw.IdStr);
                        JsonGenericReference jspp = GetJsonReference(item.IdPazienteMw.IdStr);
                        JsonGeneric element = jspp?.Data?.LastOrDefault(d => d.MwId == item.Id);
                        result = tmp2 ? $"Errore server, inviato alla coda." : tmp ? "Dettaglio errore" : "";
                        enStati stato = string.IsNullOrEmpty(element?.Id) ? enStati.Da_inviare : enStati.Inviato;

                        this.list.Add(new GenericView
                        {
                            StatoImg = stato == enStati.Da_inviare ? mainFrm.imageList1.Images[num2] : mainFrm.imageList1.Images[1],
                            Data = item.DataRegistrazione.Value.ToString("yyyy/MM/dd"),
                            Nome = $"{paziente.Cognome.Trim()} {paziente.Nome.Trim()}",
                            CodiceFiscale = paziente.CodiceFiscale,
                            Telefono = stato == enStati.Inviato ? GetNumbers(element?.CustomData) : GetNumbers(paziente.Telefono),
                            Risultato = item.CodiceMwRisultatoFuoriNorma == "1" ? "POSITIVO" : "NEGATIVO",
                            Id = element?.Id,
                            IdSecondario = element?.IdCustom,
                            pdf = string.IsNullOrEmpty(element?.Id) ? mainFrm.imageList1.Images[16] : mainFrm.imageList1.Images[12],
                            StatoDescrizione = stato.ToString(),
                            DaInviare = (string.IsNullOrEmpty(element?.Id) || string.IsNullOrEmpty(element?.IdCustom) || stato == enStati.Da_aggiornare) && (element?.Deleted == false || element == null),
                            Elimina = mainFrm.imageList1.Images[14],
                            InErrore = tmp,
                            Errore = string.IsNullOrEmpty(element?.IdCustom) || element?.IdCustom == "-" ? element?.Error : "",
                            Stato = stato,
                            Object = item,
                            Paziente = paziente
                        });
                        num++;

                    }
                    catch (Exception ex) { }
                }
            }
        }



        public TestRapidiCovidCampaniaPlugin(string codiceRegione) : base(codiceRegione)
        {
        }

        public override bool Send()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var ret = base.Send();
            AllegatiAdapter al = new AllegatiAdapter(mainFrm._connectionParams);
            //SINFONIA
            foreach (GenericView current in list.FindAll(l => l.Stato == enStati.Inviato && l.DaInviare == true))
            {
                if (!string.IsNullOrEmpty(current.IdSecondario)) continue;
                Accertamento item = (Accertamento)current.Object;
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
                        operatore = prima?.Substring(0, prima.IndexOf("-"));
                        var seconda = GetLine(note, 2);
                        data = seconda?.Substring(0, seconda.IndexOf(" "));
                        ora = seconda?.Substring(seconda.IndexOf(" ") + 1);
                    }
                    if (string.IsNullOrEmpty(operatore)) operatore = "0";
                    if (string.IsNullOrEmpty(data)) data = current.Data;
                    if (string.IsNullOrEmpty(ora)) ora = item.DataRegistrazione.Value.ToString("HH:mm");
                    var allegati = al.GetAllegatiByIDAccertamento(current.Paziente.IdMw.IdStr, item.Id);
                    string pdf = string.Empty;
                    if (allegati.Count > 0)
                    {
                        if (operatore == "0")
                        {
                            current.IdSecondario = "-";
                            current.InErrore = false;
                            current.Errore = $"Non inviabile a Sinfonia";
                        }
                        else
                        {
                            pdf = string.Empty;
                            Configuration conf = new Configuration();
                            conf.AccessToken = GetToken();

                            var catalogoApi = new ControllerAntigenicoApi(conf);
                            var aslOperatore = (AntigeniciInput.AslOperatoreEnum)Convert.ToInt32(practitioner.CodiceAsl.Substring(practitioner.CodiceAsl.Length - 1));
                            var body = new AntigeniciInput(aslOperatore, default, current.Paziente.CodiceFiscale, practitioner.CodiceFiscale, default, current.Data, data.Replace("-", "/"), default, default, practitioner.CodiceFiscale, default, default, current.Id, ora, item.DataRegistrazione.Value.ToShortTimeString(), pdf, current.Id, current.Risultato == "POSITIVO" ? AntigeniciInput.RisultatoEnum.Item1 : AntigeniciInput.RisultatoEnum.Item2, default, default, default, AntigeniciInput.SoggettoOperatoreEnum.Medicopressostudio, current.Telefono, Convert.ToInt32(GetCampaniaCode(operatore)));
                            var response = catalogoApi.SendAntigeniciUsingPOST(body);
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
                    current.pdf = mainFrm.imageList1.Images[16];
                    current.StatoImg = mainFrm.imageList1.Images[2];
                    if (ex.Message.Contains("Tampone esistente salvato nei duplicati"))
                        current.Errore = $"Tampone inviato a Sinfonia da altro software";
                    else
                        current.Errore = $"SINFONIA: {"Errore nell'invio"}";
                    current.InErrore = true;
                    ret = false;
                }

                AggiornaListaTestRapidiPaziente(current, item);

            }



            return ret;
        }

        private string GetCampaniaCode(string codice)
        {
            try
            {
                using (MilleDbStorage ms = new MilleDbStorage(mainFrm._connectionParams))
                {
                    System.Data.Common.DbProviderFactory providerF = ms.ProviderFactory;
                    using (System.Data.Common.DbConnection connection = mainFrm.CreateConnection(providerF, mainFrm._connectionParams))
                    {

                        using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
                        {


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
                throw;
            }
            return "";
        }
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

            return "";
        }
        private string GetToken()
        {
            var url = Convert.ToString(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_urltest_token", ""));
            if (string.IsNullOrEmpty(url))
                url = "https://auth-sanita.cdp-sanita.soresa.it/auth/realms/prod/protocol/openid-connect/token";

            string clientId = "YOUR_CLIENT_ID";
            string clientIdTmp = Convert.ToString(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_client_id", ""));
            if (!string.IsNullOrEmpty(clientIdTmp))
                clientId = clientIdTmp;

            string secret = "YOUR_CLIENT_SECRET";
            string secretTmp = Convert.ToString(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_secret", ""));
            if (!string.IsNullOrEmpty(secretTmp))
                secret = secretTmp;
            var client = new RestClient(url);
            var request = new RestRequest()
            {
                Method = Method.POST
            };
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("client_id", clientId);
            request.AddParameter("client_secret", secret);
            request.AddParameter("grant_type", "client_credentials");

            var response = client.Execute(request);
            string auth = response.Content;
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(url, "CAMPANIA", "Token", ".xml", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), "CAMPANIA", "Token", ".xml", false);
                var valoreSalute = JsonConvert.DeserializeObject<Dictionary<string, object>>(auth)["access_token"].ToString();
                return valoreSalute.Length > 0 ? valoreSalute : null;
            }
            catch (Exception) { }


            return "";
        }
    }
}
