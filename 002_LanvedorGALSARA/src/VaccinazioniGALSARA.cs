/*
 * Sends vaccinations recorded in the host application to a remote vaccination registry over REST,
 * and keeps a per-patient JSON attachment in the local database that tracks each send. A COM
 * caller passes an XML event to InvioVaccinazione or CancellaVaccinazione. These decode the
 * hex-encoded ids, load the local vaccine record, and go to the insert, modify or delete path: the
 * XML is read again, a JSON body is built and posted with AUTH_* headers, and
 * AggiornaListaVacciniPaziente stores the outcome. The other public methods fetch a certificate,
 * the registry's vaccination data or available lots, and the private helpers map AIC codes to
 * association codes through tbl_attributi. Instances share only the connection parameters; every
 * call reads its configuration keys again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Beans;
using DAO.Millewin;
using MilleExtractor;
using Newtonsoft.Json;
using RestSharp;
using Utility;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Globalization;
using WOGalsaraVaccini;

namespace Lanvedor.GALSARA
{
    /// <summary>
    /// Because of ClassInterfaceType.None, COM clients see only the members of IGalsaraCom, and the
    /// ProgId lets late-bound clients create the object by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GalsaraCom")]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IGalsaraCom))]
    public class VaccinazioniGALSARA : IGalsaraCom
    {
        /// <summary>
        /// Built once per instance from the host database DSN string. Every adapter and every
        /// direct query in this class opens its own connection from these parameters.
        /// </summary>
        private DBConnectionParams _connectionParams
            = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        /// <summary>
        /// Maps host-side injection-site codes to the codes the registry expects. Both Core
        /// builders fall back to the raw value when a code is not a key here, and a null site is
        /// looked up as "".
        /// </summary>
        public static Dictionary<string, string> SitoDiInoculo = new Dictionary<string, string>() { { "LD", "DELS" }, { "LG", "GLS" }, { "LT", "COS" }, { "RD", "DELD" }, { "RG", "GLD" }, { "RT", "COD" }, { "ALTRO", "ALTRO" } };
        /// <summary>
        /// Maps host-side administration-route codes to registry codes, for example "PO" to "OR"
        /// and "SQ" to "SC". Codes that are not keys are sent unchanged.
        /// </summary>
        public static Dictionary<string, string> ViaDiSomministrazione = new Dictionary<string, string>() { { "ID", "ID" }, { "IM", "IM" }, { "PO", "OR" }, { "SQ", "SC" }, { "ALTRO", "AL" } };




        /// <summary>
        /// Reads the input as pairs of hex digits and turns each pair into one character by its
        /// code point, so "4142" becomes "AB". An empty input gives "". An odd-length input throws
        /// on the last Substring, and a null input throws a NullReferenceException.
        /// </summary>
        public static string ConvertHexToString(string HexValue)
        {
            // The result grows by concatenation and the input shrinks by two characters on each
            // pass, so the loop ends once every pair has been consumed.
            string StrValue = "";
            //Convert Hex To String
            while (HexValue.Length > 0)
            {
                // ToUInt32 with base 16 parses exactly two digits, and ToChar turns that value
                // into a single UTF-16 character.
                StrValue += System.Convert.ToChar(System.Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return StrValue;
        }

        /// <summary>
        /// Entry point for a new or edited vaccination event. It returns the registry association
        /// id on success, an "[ERROR]"-prefixed message, "OK" when real-time sending is switched
        /// off, or an abort token from the modify path.
        /// </summary>
        public string InvioVaccinazione(string xml, string username, string password)
        {

            // Region-scoped configuration lookup, read again on every call, so a change takes
            // effect without restarting the COM object.
            string configKey = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "LANVEDOR_Invio_Vaccinazioni_Realtime", "200");

            // The guard returns "OK" without sending only when the key is set to something other
            // than true, si, yes or 1 (in any case); an empty or missing key lets the send go ahead.
            if ((string.IsNullOrEmpty(configKey) || !"true|si|yes|1|".Split('|').Contains(configKey, StringComparer.OrdinalIgnoreCase)) && !string.IsNullOrEmpty(configKey))
                return "OK";
            // The event XML is parsed here only to find the local record. The chosen branch parses
            // it again.
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(xml);
            // The prescription and patient ids arrive hex-encoded. A missing node makes
            // SelectSingleNode return null, and the InnerText access then throws.
            string id_prescrizione = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_prescrizione_mw").InnerText);
            string id_paziente = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw").InnerText);

            // A fresh adapter per call, built on the instance's shared connection parameters.
            VaccinoAdapter vaccinoAdapter = new VaccinoAdapter(_connectionParams);
            Vaccino vaccino = vaccinoAdapter.GetVaccinoByID(id_prescrizione, id_paziente);

            // An empty external id means the registry has never accepted this vaccination, so it
            // is inserted. Otherwise the stored registry id is used to modify the existing record.
            if (string.IsNullOrEmpty(vaccino.IdEsterno))
                return NuovaVaccinazione(xml, username, password);
            else
                return ModificaVaccinazione(xml, username, password);
        }






        /// <summary>
        /// Checks whether the user has vaccinations still to send and, if so, shows a warning
        /// dialog and returns true. It sends nothing itself. When the configuration key disables
        /// the check it returns false.
        /// </summary>
        public bool VerificaStatoInvio(string idUser)
        {
            // Uses a separate configuration key from the send switch, so the check and real-time
            // sending can be turned on independently.
            string configKey = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "LANVEDOR_verifica_invio_vaccinazioni", "200");

            // Same guard as in InvioVaccinazione: only a non-empty value outside true/si/yes/1
            // disables the check.
            if ((string.IsNullOrEmpty(configKey) || !"true|si|yes|1|".Split('|').Contains(configKey, StringComparer.OrdinalIgnoreCase)) && !string.IsNullOrEmpty(configKey))
                return false;

            // Loads the user's vaccinations from a fixed start date onward. The hex or textual
            // user id is converted by IdMwUser.GetIdMw before the query.
            VaccinoAdapter vaccinoAdapter = new VaccinoAdapter(_connectionParams);
            List<Vaccino> vaccini = vaccinoAdapter.GetVaccini(null, IdMwUser.GetIdMw(idUser).IdStr, new DateTime(2022, 9, 1), null, null, TipoEstrazioneVaccino.Count, null);
            // Vaccinations with no place recorded are dropped before filtering.
            vaccini.RemoveAll(vac => !vac.Luogo.HasValue);
            
            // Only vaccines whose CodiceVaccino appears in this list are considered for the
            // pending-send warning.
            List<string> vacciniDaEstrarre = new List<string>();
            vacciniDaEstrarre.Add("001Q");
            vacciniDaEstrarre.Add("001G");
            vacciniDaEstrarre.Add("000Q");
            vacciniDaEstrarre.Add("001H");
            vacciniDaEstrarre.Add("PCV2");
            vacciniDaEstrarre.Add("PCV");
            vacciniDaEstrarre.Add("001H");
            vacciniDaEstrarre.Add("002S");
            vacciniDaEstrarre.Add("003S");
            vacciniDaEstrarre.Add("0005");
      
            // A vaccine counts as pending when its code is listed, it has no registry id, it has a
            // CodiceCodifa, and that code maps to a vaccine association. IsVaccinoInviabile opens
            // up to two database connections per candidate.
            List<Vaccino> vacciniDaInviare = vaccini.FindAll(v => vacciniDaEstrarre.Contains(v.CodiceVaccino)  && string.IsNullOrEmpty(v.IdEsterno) && !string.IsNullOrEmpty(v.CodiceCodifa) && IsVaccinoInviabile(v.CodiceCodifa));

            // FindAll returns an empty list rather than null, so this reduces to a Count check.
            if (vacciniDaInviare?.Count > 0)
            {
                // The initial capacity only presizes the builder. Longer text still fits.
                StringBuilder msgInvio = new StringBuilder(276);
                msgInvio.AppendLine("ATTENZIONE: SONO PRESENTI VACCINAZIONI DA INVIARE ENTRO IL 15 MARZO" + "\u00A0");

                msgInvio.AppendLine("");
                msgInvio.AppendLine("Cliccando OK verrà eseguito in automatico l'invio delle vaccinazioni ad GalsaRa.");
                msgInvio.AppendLine("");
                msgInvio.AppendLine("Per il corretto invio, al fine della liquidazione dei relativi compensi," + "\u00A0" + "E' INDISPENSABILE VERIFICARE ed eventualmente CORREGGERE gli errori indicati nel report Invio vaccinazioni.");

                // TopMostMessageBox keeps the warning above other windows. The call blocks until
                // the user presses OK.
                TopMostMessageBox.Show(msgInvio.ToString(), " Integrazione GalsaRa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // True tells the COM caller that pending vaccinations exist. The method itself
                // sends nothing.
                return true;
            }

            // Reached when nothing is pending or when the list is empty.
            return false;
        }

        /// <summary>
        /// Insert path: reads the event fields, resolves the patient and the vaccinator, sends the
        /// insert through NuovaVaccinazioneCore, records the outcome in the patient's attachment
        /// and returns the core's string unchanged.
        /// </summary>
        private string NuovaVaccinazione(string xml, string username, string password)
        {
            // Any exception in the steps below is logged under the insert service name and
            // rethrown to the COM caller.
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(xml);

                // These stay empty when the XML lacks the risk-category nodes, and empty strings
                // are then sent to the registry.
                string codiceCondizioneSanitaria = string.Empty;
                string codiceCategoriaRischio = string.Empty;
                // Only the prescription and patient ids are hex-encoded. The inoculator id below
                // is used as it stands.
                string id_prescrizione = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_prescrizione_mw").InnerText);
                string id_paziente = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw").InnerText);
                // Fields read without "?." are required: a missing node throws and ends the
                // insert.
                string id_inoculatore = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_inoculatore_mw").InnerText;                
                // Fields read with "?." are optional and become null when their node is absent.
                string pregresso_covid = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/pregresso_covid")?.InnerText;
                string data_tampone = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_tampone_covid")?.InnerText;
                string codice_lotto = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/lotto").InnerText;
                string lotto_scadenza = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_scadenza_lotto").InnerText;
                string luogo_esecuzione = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/luogo_esecuzione").InnerText;                
                string comune_erogazione = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/comune_erogazione").InnerText;
                string sede = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/sito")?.InnerText;
                string via_somm = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/via")?.InnerText;
                string cod_aic_farmaco = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_minsan").InnerText;
                string gravidanza = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/gravidanza")?.InnerText;
                string fornito_da_asl = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/fornito_da_asl")?.InnerText;
                string nome_vaccino = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/nome_vaccino")?.InnerText;
                string nome_farmaco = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/nome_farmaco")?.InnerText;

                // The node is looked up twice, once to test for presence and once to read it.
                // Every "P" is stripped from the sanitary-condition code, so "P12" becomes "12".
                if (xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_sani_reg")?.InnerText != null)
                { 
                    // Replace removes every occurrence, not only a leading one.
                    codiceCondizioneSanitaria = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_sani_reg")?.InnerText.Replace("P", "");
                }

                // Every "C" is removed from the risk-condition code in the same way, so "C3"
                // becomes "3".
                if (xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_cond_reg")?.InnerText != null)
                {
                    codiceCategoriaRischio = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_cond_reg")?.InnerText.Replace("C", "");
                }
                
                // Stays null unless the event reports a previous COVID infection, and is then sent
                // as null.
                string dataTampone = null;

                VaccinoAdapter vaccinoAdapter = new VaccinoAdapter(_connectionParams);
                // The same record InvioVaccinazione loaded is fetched again. The patient is
                // resolved from the record's own patient id rather than from the XML.
                Vaccino vaccino = vaccinoAdapter.GetVaccinoByID(id_prescrizione, id_paziente);

                PazienteAdapter pazienteAdapter = new PazienteAdapter(_connectionParams);
                // The patient's tax code is taken from this object when the body is built.
                IPaziente paziente = pazienteAdapter.GetPatientFromId(vaccino.IdPazienteMw.IdStr);

                IUserAdapter<IUser> userAdapter = new UserAdapter(_connectionParams);
                // The vaccinator comes from the XML inoculator id, not from the record's
                // responsible doctor. Its tax code and ASL code feed the request.
                IUser user = userAdapter.GetUserFromId(new IdMwUser(id_inoculatore).IdStr);



                // TryParseExact's return value is ignored. A date not in yyyy/MM/dd form leaves
                // DateTime.MinValue, which is then sent as "0001-01-01T00:00:00".
                DateTime.TryParseExact(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_esecuzione").InnerText, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataEsecuzione);
                // The lot expiry follows the same rule: a bad or empty string turns into
                // DateTime.MinValue.
                DateTime.TryParseExact(lotto_scadenza, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataScadLotto);

                string esecutore;
                string erogatore;

                // The swab date is converted only when pregresso_covid is exactly "1".
                if (pregresso_covid == "1")
                {
                    // The swab date is parsed with dashes, unlike the slash format used for the
                    // execution and expiry dates. A mismatch gives DateTime.MinValue.
                    DateTime.TryParseExact(data_tampone, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data_tampone_date);
                    // Reformatted to the ISO-like form the registry body uses, with the time
                    // always 00:00:00.
                    dataTampone = data_tampone_date.ToString("yyyy-MM-dd'T'HH:mm:ss");
                }
                // A test vaccinator code in national configuration overrides the user's tax code
                // when set; it is sent as the responsible person and the vaccinator.
                esecutore = (string)ManagerProxy.getInstance().PropertiesManager
                                .getResourceForNation("mw_gate", "LANVEDOR_vaccinatore_test");
                // Falls back to the vaccinator's tax code when the test key is unset or empty.
                if (string.IsNullOrEmpty(esecutore)) esecutore = user.CodiceFiscale;
                // The supplying-unit code follows the same override rule, with its own
                // configuration key.
                erogatore = (string)ManagerProxy.getInstance().PropertiesManager
                                .getResourceForNation("mw_gate", "LANVEDOR_unita_erogatrice_test");
                // With no override, the supplying unit is also the vaccinator's tax code.
                if (string.IsNullOrEmpty(erogatore)) erogatore = user.CodiceFiscale;

                // Lots longer than 14 characters are cut to their first 14 and then trimmed, so a
                // 16-character lot loses its last two characters. Shorter lots are sent untrimmed.
                if (!string.IsNullOrEmpty(codice_lotto))
                {
                    if (codice_lotto.Length > 14)
                        codice_lotto = codice_lotto?.Substring(0, 14).Trim();
                }

                // The vaccine association is looked up in the local attribute tables from the AIC
                // code. It is empty when no mapping exists, and is then sent as empty.
                string assVacc = GetAssociazioneVaccinale(cod_aic_farmaco);
                // The commercial-name field of the request receives the AIC code itself.
                string nomeCommerciale = cod_aic_farmaco;

                // Place "2" becomes "1", which the core turns into ADomicilio "True"; every other
                // place becomes "" and so "False".
                string esito = NuovaVaccinazioneCore(user.CodiceAsl, codiceCondizioneSanitaria, codiceCategoriaRischio, pregresso_covid, codice_lotto, luogo_esecuzione == "2" ? "1" : "", comune_erogazione, sede, via_somm, cod_aic_farmaco, gravidanza, fornito_da_asl, dataTampone, paziente, dataEsecuzione, dataScadLotto, erogatore, assVacc, nomeCommerciale, esecutore, username, password);

                string vaccinazioneId = string.Empty;
                string error = string.Empty;

                // The core reports failure through an "[ERROR]" prefix rather than an exception,
                // except for server errors, which throw.
                if (esito.Contains("[ERROR]") || string.IsNullOrEmpty(esito))
                {
                    // The stored error text drops the prefix, so "[ERROR]Credenziali non valide."
                    // is saved as "Credenziali non valide.".
                    error = esito.Replace("[ERROR]", "");
                }
                else
                {
                    // On success the core's result is the registry association id, and it becomes
                    // the attachment entry's ImmunizationId.
                    vaccinazioneId = esito;
                    // The success dialog appears only on the insert path. The modify path shows no
                    // dialog.
                    TopMostMessageBox.Show("Vaccino inviato con successo.", "LANVEDOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // Runs on both outcomes. On failure the id is empty and the error text is stored,
                // so the send is still listed for the patient.
                AggiornaListaVacciniPaziente(paziente.IdMw, user.IdMw, vaccinazioneId, false, error, codiceCondizioneSanitaria, codiceCategoriaRischio, luogo_esecuzione, gravidanza, via_somm, sede, codice_lotto, lotto_scadenza, cod_aic_farmaco,
                     pregresso_covid, dataTampone, nome_vaccino, nome_farmaco, id_prescrizione);
                // The raw result, including any "[ERROR]" prefix, is returned to the COM caller.
                return esito;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The bare throw keeps the original stack
                // trace.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "LANVEDOR", "Vaccinazione_ADD", ".xml", false);
                throw;
            }
        }

        /// <summary>
        /// Writes the vaccine's extra fields through the adapter, with the given id stored as the
        /// external id. It returns true whenever the adapter call does not throw.
        /// </summary>
        private bool SetInformazioniVaccino(Vaccino vaccino, string idVaccino)
        {
            IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(_connectionParams);
            // Only the first reason is kept, cut at its first "|", so "A|B" becomes "A". An empty
            // reason list gives "".
            string MotivoVaccinazione = vaccino.MotivoVaccinazione.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
            // Nullable flags are sent as "1" only when they equal true; null and false both become
            // "0". A null Oscurato becomes false.
            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id,
                    vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, (vaccino.CampagnaVaccinale == true ? "1" : "0"),
                    (vaccino.PercorsoVaccinale == true ? "1" : "0"), idVaccino, MotivoVaccinazione, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione,
                    vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato.GetValueOrDefault());
            // Adapter failures surface as exceptions, not as a false result.
            return true;
        }

        /// <summary>
        /// Keeps the patient's send history in a single JSON attachment with id "vacsard" on page
        /// 0. It reads the attachment, adds or updates the matching entry and writes the whole
        /// document back. The outcome of an insert, a modify or a delete is recorded here.
        /// </summary>
        private void AggiornaListaVacciniPaziente(IdMwPatient idPaziente, IdMwUser idPractitioner, string idVaccinoEvacs, bool forceAsDeleted, string errore, string condizioneRischio, 
                                        string categoriaRischio, string luogo, string gravidanza, string viaDiSomministrazione, string sitoInoculo, string lotto, string lottoScadenza, 
                                        string codiceAic, string pregressoCovid, string tamponeCovid, string vaccinoNome, string vaccinoDescrizione, string idVaccinoMw)
        {
            // Stays null when there is no attachment or when deserialization produces nothing, and
            // a fresh document is then created.
            JsonReference json = null;
            IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(_connectionParams);

            // At most one attachment per patient is used, addressed by the fixed id, page 0 and
            // type File.
            var jsonAllegatoCheck = allegatiAdapter.GetAllegatoByID(idPaziente.IdStr, "vacsard", 0, TipoAllegato.File);

            // A missing attachment is not an error. A new one is written at the end.
            if (jsonAllegatoCheck != null)
            {
                // Parse errors are marked handled, so bad members are skipped instead of throwing.
                // A badly corrupted text can still yield null and start a new document.
                json = JsonConvert.DeserializeObject<JsonReference>(jsonAllegatoCheck.Testo, new JsonSerializerSettings
                {
                    Error = (sender, args) =>
                    {
                        // Setting Handled lets Json.NET carry on past the failing member.
                        args.ErrorContext.Handled = true;
                    }
                });
            }

            // This also covers JSON that parses to null, for example the literal "null".
            if (json == null)
            {
                // Data must be non-null before the FindAll and Add calls below.
                json = new JsonReference();
                json.Data = new List<JsonImmunization>();
            }

            // Same place mapping as the request: "2" becomes "1", everything else "".
            string mwLuogo = luogo == "2" ? "1" : "";

            // Entries are matched by registry id. A failed send has an empty id, so its entry is
            // told apart by the local vaccination id.
            Predicate<JsonImmunization> sameEntry = imm => imm.ImmunizationId == idVaccinoEvacs && (!string.IsNullOrEmpty(idVaccinoEvacs) || imm.MwId == idVaccinoMw);
            // With no match a new entry is added. This happens on a first send, and for a failed
            // send whose local id has no entry yet.
            if (json.Data.FindAll(sameEntry).Count == 0)
            {                                
                // ImmuCheckData joins eleven fields with "|" in a fixed order. Anything that reads
                // it depends on that order, so a new field has to go at the end.
                json.Data.Add(new JsonImmunization()
                {
                    Deleted = forceAsDeleted,
                    ImmuCheckData = gravidanza         + "|" +
                                       mwLuogo         + "|" +
                                       viaDiSomministrazione + "|" +
                                       sitoInoculo     + "|" +
                                       condizioneRischio + "|" +
                                       categoriaRischio + "|" +
                                       lotto            + "|" +
                                       (string.IsNullOrEmpty(lottoScadenza) ? "" : Convert.ToDateTime(lottoScadenza).ToString("dd/MM/yy 00:00:00")) + "|" +
                                       codiceAic        + "|" +
                                       pregressoCovid   + "|" +
                                       tamponeCovid,
                    ImmunizationId = idVaccinoEvacs,
                    ImmuDescription = vaccinoNome + " - " + vaccinoDescrizione,
                    PatientId = idPaziente.IdStr,
                    MwId = idVaccinoMw,
                    ToBeDeleted = false,
                    Error = errore
                });              
            }
            else
            {
                // Every match is updated, not only the first, so duplicate entries stay
                // consistent.
                foreach (var voce in json.Data.FindAll(sameEntry))
                {
                    try
                    {
                        // Error and MwId are updated on every call, so a later success clears an
                        // earlier error.
                        voce.Error = errore;
                        // A delete passes an empty local id, which overwrites MwId with "".
                        voce.MwId = idVaccinoMw;                        
                    }
                    catch (Exception ex)
                    {
                    }

                    // Check data and deletion state change only after a successful call. A failed
                    // call only records its error.
                    if (string.IsNullOrEmpty(errore))
                    {
                        // A delete call, or an entry already flagged ToBeDeleted, marks the entry
                        // deleted instead of refreshing its data.
                        if (voce.ToBeDeleted || forceAsDeleted)
                        {
                            // ToBeDeleted is cleared so the entry is not handled as pending again.
                            voce.ToBeDeleted = false;
                            voce.Deleted = true;
                            // Clearing the id leaves the deleted entry out of later matches by
                            // registry id.
                            voce.ImmunizationId = "";
                        }
                        else
                        {
                            // Rebuilt in the same eleven-field order as a new entry, so both paths
                            // write identical layouts.
                            voce.ImmuCheckData = gravidanza + "|" +               
                                       mwLuogo + "|" +
                                       viaDiSomministrazione + "|" +
                                       sitoInoculo + "|" +
                                       condizioneRischio + "|" +
                                       categoriaRischio + "|" +
                                       lotto + "|" +
                                       (string.IsNullOrEmpty(lottoScadenza) ? "" : Convert.ToDateTime(lottoScadenza).ToString("dd/MM/yy 00:00:00")) + "|" +
                                       codiceAic + "|" +
                                       pregressoCovid + "|" +
                                       tamponeCovid;
                        }
                    }                    
                }                                
            }
            // The whole document is serialized into one attachment that replaces the patient's
            // previous one.
            List<Allegato> toBeUpdated = new List<Allegato>{ 
                                                new Allegato {
                                                    // The attachment is tied to the patient and to the
                                                    // practitioner of this call. Both timestamps are set
                                                    // to now, so the insertion date moves on every
                                                    // update.
                                                    IdPazienteMw = idPaziente,
                                                    IdMedico = idPractitioner,
                                                    Id = "vacsard",
                                                    Testo = JsonConvert.SerializeObject(json),
                                                    DataInserimento = DateTime.Now,
                                                    DataAggiornamento = DateTime.Now,
                                                    Tipo = TipoAllegato.File,
                                                    Pagina = 0,
                                                    Riferimento = "paziente"
                                                }
                                            };
            // One attachment per call. The false flag is passed through to the adapter as given.
            allegatiAdapter.Store(toBeUpdated, false);
        }

        
        /// <summary>
        /// Builds the insert body and posts it to the registry. It returns the association id, an
        /// "[ERROR]" message, or an adopted id when the registry reports a duplicate that matches
        /// exactly one of its records. A response without "Success" throws "Errore server!".
        /// </summary>
        public string NuovaVaccinazioneCore(string codiceUSL, string codizioneRischioVaccinazione, string categoriaRischioVaccinazione, string pregresso_covid, string lotto, string luogoSomministrazione, string comuneSomministrazione, string sitoInoculo, string viaSomm, string aicFarmaco, string gravidanza, string fornitoDaAsl, string dataPrimoTampone, IPaziente paziente, DateTime dataEsecuzione, DateTime dataScadenzaLotto, string unitaErogatrice, string associazioneVaccinale, string nomeCommerciale, string codiceResponsabile, string username, string password)
        {
            // ServicePointManager is process-wide, so this setting affects every later HTTP
            // connection in the process, not only this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls ;
            // The base URL is read on every call, and the built-in default is used when the region
            // key is empty.
            string baseUrl = (string)ManagerProxy.getInstance().PropertiesManager
                                .getResourceForRegion("mw_gate", "LANVEDOR_Vaccinazioni_base_url", "200");
            // Resources below are relative paths starting with "/", appended to this base.
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = "https://registry.example/OnVacApi/api";


            // Optional codes pass through the site and route maps and fall back to the raw value.
            // Booleans are sent as "True" or "False" text through bool.ToString.
            VaccinazioneInserimento vaccinazioneInserimento = new VaccinazioneInserimento
            {
                ADomicilio              = (luogoSomministrazione == "1").ToString(),
                CodiceAic               = aicFarmaco,
                CodiceAssociazione      = associazioneVaccinale,
                CodiceCondizioneRischio = categoriaRischioVaccinazione,
                CodiceCondizioneSanitaria = codizioneRischioVaccinazione,
                CodiceFiscalePaziente   = paziente.CodiceFiscale,
                CodiceIstatComuneEffettuazione = comuneSomministrazione,
                CodiceLotto                    = lotto,
                CodiceNomeCommerciale          = nomeCommerciale,
                CodiceSitoInoculazione         = SitoDiInoculo.ContainsKey(sitoInoculo ?? "") ? SitoDiInoculo[sitoInoculo]: sitoInoculo,
                CodiceStruttura                = "200" + codiceUSL,
                CodiceUnitaErogatrice          = unitaErogatrice,
                CodiceUsl                      = "200" + codiceUSL,
                CodiceViaSomministrazione      = ViaDiSomministrazione.ContainsKey(viaSomm ?? "") ? ViaDiSomministrazione[viaSomm] : viaSomm,
                DataEffettuazione              = dataEsecuzione.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                DataPrimoTamponePositivoCovid  = dataPrimoTampone,
                DataScadenzaLotto              = dataScadenzaLotto.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                Gravidanza                     = (gravidanza == "1").ToString(),
                InfezionePregressaCovid        = pregresso_covid,                
                TipoErogatore                  = "3",
                TipoPagamento                  = fornitoDaAsl == "1" ? "01" : "03",
                Importo                        = "0",
                CodiceResponsabile             = codiceResponsabile,
                CodiceVaccinatore              = codiceResponsabile
            };

            // A new client per call: no connection or cookie state carries over between registry
            // calls.
            RestClient client = new RestClient();
            client.Options.BaseUrl = new System.Uri(baseUrl);
            RestRequest request = new RestRequest();
            request.Method = Method.Post;
            // Insert resource. The modify and delete paths use sibling resources under the same
            // controller.
            request.Resource = "/RegistrazioneVaccinazione/InserisciVaccinazione";
            // RestSharp serializes the body object to JSON and sets the content type.
            request.AddJsonBody(vaccinazioneInserimento);
            // The AUTH_AZIENDA value comes from configuration, with a built-in default when empty.
            // Every registry call in this class uses this pattern.
            string codiceKeyAzienda = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "LANVEDOR_auth_azienda", "200");
            // The same default appears in every registry call, so changing it means changing each
            // copy.
            if (string.IsNullOrEmpty(codiceKeyAzienda)) codiceKeyAzienda = "200201";

            // Credentials travel as plain request headers on every call. LogFull masks only the
            // password header.
            request.AddHeader("AUTH_USER", username);
            request.AddHeader("AUTH_PWD", password);
            request.AddHeader("AUTH_AZIENDA", codiceKeyAzienda);

            // The request body is logged before sending, so it appears in the log even when
            // Execute fails.
            ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(vaccinazioneInserimento, Newtonsoft.Json.Formatting.None), "LANVEDOR", "Vaccinazione_ADD", ".xml", false);

            // RestSharp reports transport failures through the response object, so a failed
            // request gives a response with empty content rather than an exception here.
            RestResponse response = client.Execute(request);

            // A 401 returns before full logging, so rejected credentials leave no full
            // request/response entry.
            if (response?.StatusCode == System.Net.HttpStatusCode.Unauthorized)      
                return "[ERROR]Credenziali non valide.";

            // Content is used as plain text for the substring check before any JSON parsing.
            string content = response.Content;
            // Logs the resolved URI, the parameters with the password masked, and the full
            // response.
            LogFull(request, response, "Vaccinazione_ADD_Full", client);
            
            ManagerProxy.getInstance().DebugLogManager.LogResponse(content, "LANVEDOR", "Vaccinazione_ADD", ".xml", false);

            // The substring test only checks that the body mentions "Success". The flag's actual
            // value is read after deserialization.
            if (content.Contains("Success"))
            {
                // Null JSON values are skipped, so the response fields keep their defaults.
                VaccinazioneResponse vResponse = JsonConvert.DeserializeObject<VaccinazioneResponse>(content, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                // The registry's association id becomes the local external id once stored by the
                // caller.
                if (vResponse.Success)
                {
                    // This id later drives modify and delete through IdAssociazione.
                    return vResponse.IdAssociazione;
                }
                else
                {
                    // A duplicate-on-same-day rejection is matched on the registry's message text.
                    // If that wording changes, this recovery is skipped and the error is returned.
                    if (vResponse.Message.Contains("associazione specificata è già stata registrata al paziente, nella stessa data"))
                    {
                        try
                        {
                            // Loads the patient's local vaccinations from the same fixed start
                            // date as the pending-send check.
                            VaccinoAdapter vaccinoAdapter = new VaccinoAdapter(_connectionParams);
                            // These local records are used to see whether a registry id is already
                            // linked to another local vaccination.
                            List<Vaccino> vaccini = vaccinoAdapter.GetVaccini(paziente.IdMw.IdStr, null, new DateTime(2022, 9, 1), null, null, TipoEstrazioneVaccino.Count, null);
                            // Fetches the registry's own records for the patient, as raw JSON that
                            // is deserialized again below.
                            string jsonVacc = RecuperoDatiVaccinali(paziente.CodiceFiscale, unitaErogatrice, username, password);

                            DatiVaccinaliExport export = JsonConvert.DeserializeObject<DatiVaccinaliExport>(jsonVacc, new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore
                            });

                            // Registry records match on the same calendar day, compared as
                            // dd/MM/yyyy text, and the same AIC code.
                            List<DatiVaccinali> vacciniGalsara = export.DatiVaccinali.FindAll(vacc => vacc.DataEffettuazione.ToString("dd/MM/yyyy") == dataEsecuzione.ToString("dd/MM/yyyy") && vacc.CodiceAic == aicFarmaco);

                            // An id is adopted only when exactly one registry record matches. Zero
                            // or several matches fall through to the error.
                            if (vacciniGalsara.Count == 1)
                            {
                                // If any local vaccination already holds that registry id, it is
                                // not reused, which keeps one local record per registry id.
                                List<Vaccino> vacciniGiaAssociati = vaccini.FindAll(v => v.IdEsterno == vacciniGalsara[0].IdAssociazione);
                                // The adopted id is returned as if the insert had succeeded, so
                                // the caller records it as the external id.
                                if (vacciniGiaAssociati.Count == 0)
                                    return vacciniGalsara[0].IdAssociazione;
                            }
                        }catch(Exception e) { }
                    }
                    // The status code was already checked before the body was read.
                    if (response?.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        return "[ERROR]Credenziali non valide.";

                    // The registry's message is passed back with the "[ERROR]" prefix the caller
                    // strips.
                    return "[ERROR]" + vResponse.Message;
                }
                    
            } else
                throw new Exception("Errore server!");
        }

        /// <summary>
        /// Modify path. It refuses to change the execution date or the municipality with abort
        /// tokens, before contacting the registry or touching the attachment. Otherwise it posts
        /// the changes for the stored registry id and records the outcome.
        /// </summary>
        private string ModificaVaccinazione(string xml, string username, string password)
        {
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(xml);

                string codiceCondizioneSanitaria = string.Empty;
                string codiceCategoriaRischio = string.Empty;
                string id_prescrizione = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_prescrizione_mw").InnerText);
                string id_paziente = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw").InnerText);
                string id_inoculatore = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_inoculatore_mw").InnerText;
                string pregresso_covid = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/pregresso_covid")?.InnerText;
                string data_tampone = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_tampone_covid")?.InnerText;
                string codice_lotto = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/lotto").InnerText;
                string lotto_scadenza = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_scadenza_lotto").InnerText;
                string luogo_esecuzione = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/luogo_esecuzione").InnerText;                
                string sede = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/sito")?.InnerText;
                string via_somm = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/via")?.InnerText;
                string cod_aic_farmaco = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_minsan").InnerText;
                string gravidanza = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/gravidanza")?.InnerText;
                string fornito_da_asl = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/fornito_da_asl")?.InnerText;
                string nome_vaccino = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/nome_vaccino")?.InnerText;
                string nome_farmaco = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/nome_farmaco")?.InnerText;
                string cod_mw_vaccino = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_vaccino")?.InnerText;
                string dataEsecuzStringa = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_esecuzione")?.InnerText;
                string comuneErogazione = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/comune_erogazione").InnerText;

                if (xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_sani_reg")?.InnerText != null)
                {
                    codiceCondizioneSanitaria = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_sani_reg")?.InnerText.Replace("P", "");
                }

                if (xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_cond_reg")?.InnerText != null)
                {
                    codiceCategoriaRischio = xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/codice_mw_categoria_rischio_vaccino_cond_reg")?.InnerText.Replace("C", "");
                }
                
                string dataTampone = null;
                
                VaccinoAdapter vaccinoAdapter = new VaccinoAdapter(_connectionParams);
                Vaccino vaccino = vaccinoAdapter.GetVaccinoByID(id_prescrizione, id_paziente);

                // DataEsecuzione.Value throws when the stored date is null. The comparison is on
                // yyyy/MM/dd text against the raw XML value.
                if (vaccino.DataEsecuzione.Value.ToString("yyyy/MM/dd") != dataEsecuzStringa)
                {
                    // The abort token is returned as is: no registry call, no attachment update,
                    // no log entry.
                    return "[ABORT_MOD_DATAVACCINO]";
                }

                // Compares the stored ISTAT code with the event's municipality as exact strings.
                if (vaccino.CodiceIstatLuogoVaccinazione != comuneErogazione)
                { 
                    // Same handling as the date abort. The municipality is not part of the modify
                    // body.
                    return "[ABORT_MOD_COMUNE]";
                }

                PazienteAdapter pazienteAdapter = new PazienteAdapter(_connectionParams);
                IPaziente paziente = pazienteAdapter.GetPatientFromId(vaccino.IdPazienteMw.IdStr);

                IUserAdapter<IUser> userAdapter = new UserAdapter(_connectionParams);
                IUser user = userAdapter.GetUserFromId(new IdMwUser(id_inoculatore).IdStr);

                // Parsed only for parity with the insert path. The modify body carries no
                // execution date.
                DateTime.TryParseExact(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/data_esecuzione").InnerText, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataEsecuzione);
                DateTime.TryParseExact(lotto_scadenza, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataScadLotto);

                // The same swab-date conversion as the insert path, with the same dash format.
                if (pregresso_covid == "1")
                {
                    DateTime.TryParseExact(data_tampone, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data_tampone_date);
                    dataTampone = data_tampone_date.ToString("yyyy-MM-dd'T'HH:mm:ss");
                }
                string esecutore = (string)ManagerProxy.getInstance().PropertiesManager
                                .getResourceForNation("mw_gate", "LANVEDOR_vaccinatore_test");
                if (string.IsNullOrEmpty(esecutore)) esecutore = user.CodiceFiscale;
                string erogatore = (string)ManagerProxy.getInstance().PropertiesManager
                                .getResourceForNation("mw_gate", "LANVEDOR_unita_erogatrice_test");
                if (string.IsNullOrEmpty(erogatore)) erogatore = user.CodiceFiscale;

                if (!string.IsNullOrEmpty(codice_lotto))
                {
                    if (codice_lotto.Length > 14)
                        codice_lotto = codice_lotto?.Substring(0, 14).Trim();
                }

                string assVacc = GetAssociazioneVaccinale(cod_aic_farmaco);
                string nomeCommerciale = cod_aic_farmaco;
                
                // Place "2" (at home) is passed as "1", as on insert. The lot expiry is sent, the
                // execution date is not.
                string esito = ModificaVaccinazioneCore(vaccino.IdEsterno, codiceCondizioneSanitaria, codiceCategoriaRischio, pregresso_covid, codice_lotto, luogo_esecuzione == "2" ? "1" : "", sede, via_somm, gravidanza, dataTampone, paziente.CodiceFiscale, dataScadLotto, erogatore, nomeCommerciale, username, password);

                // Mirrors the insert handling: success gives an id, failure an error text.
                string vaccinazioneId = string.Empty;
                string error = string.Empty;

                // The outcome is decided the same way as on the insert path.
                if (esito.Contains("[ERROR]") || string.IsNullOrEmpty(esito))
                {
                    error = esito.Replace("[ERROR]", "");
                }
                else
                {
                    vaccinazioneId = esito;
                }

                // Records the outcome under the returned id. On success this is the stored
                // external id, so the existing entry is matched.
                AggiornaListaVacciniPaziente(paziente.IdMw, user.IdMw, vaccinazioneId, false, error, codiceCondizioneSanitaria, codiceCategoriaRischio, luogo_esecuzione, gravidanza, via_somm, sede, codice_lotto, lotto_scadenza, cod_aic_farmaco,
                     pregresso_covid, dataTampone, nome_vaccino, nome_farmaco, id_prescrizione);
                // No dialog is shown on success; the result goes straight back to the caller.
                return esito;





            }
            catch (Exception ex)
            {
                // The log category differs from the insert path, so modify failures can be told
                // apart.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "LANVEDOR", "Vaccinazione_MOD", ".xml", false);
                throw;
            }
        }

        /// <summary>
        /// Posts a modify request for an existing registry record identified by idEsterno. On
        /// success it returns the id it sent, since the response supplies none. A body without
        /// "Success" throws with the raw content as its message.
        /// </summary>
        public string ModificaVaccinazioneCore(string idEsterno, string codizioneRischioVaccinazione, string categoriaRischioVaccinazione, string pregresso_covid, string lotto, string luogoSomministrazione, string sitoInoculo, string viaSomm, string gravidanza, string dataPrimoTampone, string cfPaziente, DateTime dataScadenzaLotto, string unitaErogatrice, string nomeCommerciale, string username, string password)
        {
            // Only the editable fields are sent. AIC, association, municipality, execution date
            // and payment data are left out.
            VaccinazioneModifica vaccinazioneModifica = new VaccinazioneModifica
            {
                IdAssociazione = idEsterno,
                ADomicilio              = (luogoSomministrazione == "1").ToString(),
                CodiceCondizioneRischio = categoriaRischioVaccinazione,
                CodiceCondizioneSanitaria = codizioneRischioVaccinazione,
                CodiceFiscalePaziente   = cfPaziente,
                CodiceLotto = lotto,
                CodiceNomeCommerciale   = nomeCommerciale,
                CodiceSitoInoculazione  = SitoDiInoculo.ContainsKey(sitoInoculo ?? "") ? SitoDiInoculo[sitoInoculo] : sitoInoculo,
                CodiceUnitaErogatrice   = unitaErogatrice,
                CodiceViaSomministrazione = ViaDiSomministrazione.ContainsKey(viaSomm ?? "") ? ViaDiSomministrazione[viaSomm] : viaSomm,
                DataPrimoTamponePositivoCovid = dataPrimoTampone,                
                DataScadenzaLotto       = dataScadenzaLotto.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                Gravidanza              = (gravidanza == "1").ToString(),
                InfezionePregressaCovid = pregresso_covid
            };

            // Set after the body is built, but before any network use.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;
            string baseUrl = (string)ManagerProxy.getInstance().PropertiesManager
                                            .getResourceForRegion("mw_gate", "LANVEDOR_Vaccinazioni_base_url", "200");
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = "https://registry.example/OnVacApi/api";

            RestClient client = new RestClient();
            client.Options.BaseUrl = new System.Uri(baseUrl);

            RestRequest request = new RestRequest();
            request.Method = Method.Post;
            // Modify resource, posted with the same headers as the insert.
            request.Resource = "/RegistrazioneVaccinazione/ModificaVaccinazione";
            request.AddJsonBody(vaccinazioneModifica);
            string codiceKeyAzienda = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "LANVEDOR_auth_azienda", "200");
            if (string.IsNullOrEmpty(codiceKeyAzienda)) codiceKeyAzienda = "200201";

            request.AddHeader("AUTH_USER", username);
            request.AddHeader("AUTH_PWD", password);
            request.AddHeader("AUTH_AZIENDA", codiceKeyAzienda);
            ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(vaccinazioneModifica, Newtonsoft.Json.Formatting.None), "LANVEDOR", "Vaccinazione_MOD", ".xml", false);
            // As with insert, the request body was logged before this call.
            RestResponse response = client.Execute(request);

            // Handled like the insert path: an early return with no full log.
            if (response?.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return "[ERROR]Credenziali non valide.";

            string content = response.Content;
            LogFull(request, response, "Vaccinazione_MOD_Full", client);

            ManagerProxy.getInstance().DebugLogManager.LogResponse(content, "LANVEDOR", "Vaccinazione_MOD", ".xml", false);

            // Same substring gate as insert, but the exception carries the response body instead
            // of a fixed text.
            if (content.Contains("Success"))
            {
                VaccinazioneResponse vResponse = JsonConvert.DeserializeObject<VaccinazioneResponse>(content, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                // The registry's acceptance is read from the deserialized flag.
                if (vResponse.Success)
                {                    
                    // Returning the sent id keeps the attachment entry's ImmunizationId unchanged.
                    return vaccinazioneModifica.IdAssociazione;
                }
                else
                {
                    if (response?.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        return "[ERROR]Credenziali non valide.";

                    // Rejections come back as "[ERROR]" plus the registry message, for the caller
                    // to record.
                    return "[ERROR]" + vResponse.Message;
                }
            }
            else
                throw new Exception(content);
        }

        /// <summary>
        /// Deletes a vaccination from the registry and marks it deleted in the patient's
        /// attachment. It returns "NI" when real-time sending is disabled, lowercase "true" when
        /// there is no registry id, and otherwise "True" or "False" from bool.ToString, so callers
        /// need a case-insensitive comparison.
        /// </summary>
        public string CancellaVaccinazione(string xml, string username, string password)
        {
            
            // Set before the guard, so it applies even when the method returns early.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;

            // "NI" is returned only by the disabled-configuration guard below.
            string deleted = "NI";
            // Shares the real-time send key with InvioVaccinazione, so disabling sends also
            // disables deletes.
            string configKey = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "LANVEDOR_Invio_Vaccinazioni_Realtime", "200");

            // Same guard semantics as the send path: empty or truthy values let the delete go
            // ahead.
            if ((string.IsNullOrEmpty(configKey) || !"true|si|yes|1|".Split('|').Contains(configKey, StringComparer.OrdinalIgnoreCase)) && !string.IsNullOrEmpty(configKey))
                return deleted;
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(xml);

                string id_prescrizione = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/ELENCO_PARAMETRI/id_prescrizione_mw").InnerText);
                string id_paziente = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw").InnerText);

                string idVaccinoEvacs = string.Empty;
                string cfPaziente = string.Empty;
                VaccinoAdapter vaccinoAdapter = new VaccinoAdapter(_connectionParams);
                Vaccino vaccino = vaccinoAdapter.GetVaccinoByID(id_prescrizione, id_paziente);

                // A vaccination never accepted by the registry counts as deleted, and the
                // attachment is left untouched.
                if (string.IsNullOrEmpty(vaccino.IdEsterno))
                {
                    // Lowercase literal, unlike the capitalised bool.ToString result returned
                    // further down.
                    deleted = "true";
                    return deleted;
                }

                // Patient and user are loaded only when a remote delete is needed.
                PazienteAdapter pazienteAdapter = new PazienteAdapter(_connectionParams);
                IPaziente paziente = pazienteAdapter.GetPatientFromId(vaccino.IdPazienteMw.IdStr);

                IUserAdapter<IUser> userAdapter = new UserAdapter(_connectionParams);
                // Unlike insert, the user is the record's responsible doctor, not an inoculator
                // from the XML.
                IUser user = userAdapter.GetUserFromId(vaccino.IdMedicoResponsabile.IdStr);

                cfPaziente = paziente.CodiceFiscale;
                idVaccinoEvacs = vaccino.IdEsterno;

                // The supplying unit comes from the national key "LANVEDOR", not the "_test" key
                // used elsewhere; CancellaVaccinazioneCore may still override it.
                string erogatore = (string)ManagerProxy.getInstance().PropertiesManager
                                .getResourceForNation("mw_gate", "LANVEDOR");
                // Falls back to the doctor's tax code when the key is empty.
                if (string.IsNullOrEmpty(erogatore)) erogatore = user.CodiceFiscale;
                // The core throws on a response without "Success", which goes to the catch below.
                bool esito = CancellaVaccinazioneCore(username, password, idVaccinoEvacs, cfPaziente, erogatore, user.CodiceAsl);
                

                // Only a confirmed delete touches the attachment. A false result leaves the entry
                // as it was.
                if (esito)
                { 
                    // forceAsDeleted marks the local entry deleted (a new entry, without check data,
                    // when the record does not hold it); empty fields are passed.
                    AggiornaListaVacciniPaziente(paziente.IdMw, user.IdMw, idVaccinoEvacs, true, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 
                        string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                }
                
                // bool.ToString gives "True" or "False" with a capital letter.
                return esito.ToString();
            }
            catch (Exception ex)
            {
                // Logged under the delete category and rethrown unchanged.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "LANVEDOR", "Vaccinazione_DEL", ".xml", false);
                throw;
            }
        }

        /// <summary>
        /// Posts a delete for the given registry id. It returns true after showing a success
        /// dialog, false when the registry rejects the delete, and throws when the body lacks
        /// "Success". There is no 401 special case here, so bad credentials end in that exception.
        /// </summary>
        public bool CancellaVaccinazioneCore(string username, string password, string idEsterno, string cfPaziente, string unitaErogatrice, string codiceUSL)
        {
            // This method does not set the TLS protocols itself. It depends on the process-wide
            // value set earlier by the caller.
            string baseUrl = (string)ManagerProxy.getInstance().PropertiesManager
                                .getResourceForRegion("mw_gate", "LANVEDOR_Vaccinazioni_base_url", "200");
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = "https://registry.example/OnVacApi/api";
            // The test supplying-unit key overrides whatever the caller passed.
            string uniErog = (string)ManagerProxy.getInstance().PropertiesManager
                                .getResourceForNation("mw_gate", "LANVEDOR_unita_erogatrice_test");
            // Only a non-empty override replaces the argument.
            if (!string.IsNullOrEmpty(uniErog)) unitaErogatrice = uniErog;
            // The delete body carries only the patient, the unit and the registry id.
            VaccinazioneElimina eliminazione = new VaccinazioneElimina
            {
                CodiceFiscalePaziente   = cfPaziente,
                CodiceUnitaErogatrice   = unitaErogatrice,
                IdAssociazione          = idEsterno
            };

            RestClient client = new RestClient();
            client.Options.BaseUrl = new System.Uri(baseUrl);
            RestRequest request = new RestRequest();
            request.Resource = "/RegistrazioneVaccinazione/EliminaVaccinazione";
            request.Method = Method.Post;
            request.AddJsonBody(eliminazione);
            string codiceKeyAzienda = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "LANVEDOR_auth_azienda", "200");
            if (string.IsNullOrEmpty(codiceKeyAzienda)) codiceKeyAzienda = "200201";

            request.AddHeader("AUTH_USER", username);
            request.AddHeader("AUTH_PWD", password);
            request.AddHeader("AUTH_AZIENDA", codiceKeyAzienda);
            ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(eliminazione, Newtonsoft.Json.Formatting.None), "LANVEDOR", "Vaccinazione_DEL", ".xml", false);
            RestResponse response = client.Execute(request);
            
            string content = response.Content;
            LogFull(request, response, "Vaccinazione_DEL_Full", client);

            ManagerProxy.getInstance().DebugLogManager.LogResponse(content, "LANVEDOR", "Vaccinazione_DEL", ".xml", false);

            // The same substring gate as the other registry calls.
            if (content.Contains("Success"))
            {
                VaccinazioneResponse vResponse = JsonConvert.DeserializeObject<VaccinazioneResponse>(content, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                // False here is a registry rejection, not a transport failure.
                if (vResponse.Success)
                {
                    // The dialog blocks until dismissed, before true is returned.
                    TopMostMessageBox.Show("Cancellazione eseguita con successo.", "LANVEDOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }else
                    return false;
            }
            else
                throw new Exception(content);
        }

        /// <summary>
        /// Fetches a COVID certificate for the patient with a GET request. It returns the
        /// certificate string on success, throws with the registry message on rejection, and
        /// returns null when the body lacks "Success".
        /// </summary>
        public string CertificatoVaccinale(string cfPaziente, string unitaErogatrice, string username, string password)
        {
            // Global TLS setting, as in the other registry calls.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;
            try
            {
                string baseUrl = (string)ManagerProxy.getInstance().PropertiesManager
                                    .getResourceForRegion("mw_gate", "LANVEDOR_Vaccinazioni_base_url", "200");
                if (string.IsNullOrEmpty(baseUrl)) baseUrl = "https://registry.example/OnVacApi/api";
                string uniErog = (string)ManagerProxy.getInstance().PropertiesManager
                                    .getResourceForNation("mw_gate", "LANVEDOR_unita_erogatrice_test");
                if (!string.IsNullOrEmpty(uniErog)) unitaErogatrice = uniErog;
                RestClient client = new RestClient();
                client.Options.BaseUrl = new System.Uri(baseUrl);

                RestRequest request = new RestRequest();
                request.Resource = "/CertificatoVaccinale/GetCertificatoVaccinaleCovid";
                request.Method = Method.Get;

                // Both values go in the query string. The test unit key, when set, has already
                // replaced the unit argument.
                request.AddParameter("CodiceFiscale", cfPaziente, ParameterType.QueryString);
                request.AddParameter("UnitaErogatrice", unitaErogatrice, ParameterType.QueryString);

                string codiceKeyAzienda = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "LANVEDOR_auth_azienda", "200");
                if (string.IsNullOrEmpty(codiceKeyAzienda)) codiceKeyAzienda = "200201";

                request.AddHeader("AUTH_USER", username);
                request.AddHeader("AUTH_PWD", password);
                request.AddHeader("AUTH_AZIENDA", codiceKeyAzienda);

                RestResponse response = client.Execute(request);
                string content = response.Content;
                LogFull(request, response, "CertificatoVaccinale_Full", client);

                ManagerProxy.getInstance().DebugLogManager.LogResponse(content, "LANVEDOR", "CertificatoVaccinale", ".xml", false);

                // A body without "Success", an empty body from a transport failure included, skips
                // this block and ends in the null return.
                if (content.Contains("Success"))
                {
                    VaccinazioneResponse vResponse = JsonConvert.DeserializeObject<VaccinazioneResponse>(content, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    // The certificate is read from the shared response type, as its Certificato
                    // field.
                    if (vResponse.Success)
                    {
                        // Returned as the registry sent it, with no decoding.
                        return vResponse.Certificato;
                    }
                    else
                        throw new Exception(vResponse.Message);
                }
            }
            catch (Exception ex)
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "LANVEDOR", "CertificatoVaccinale", ".xml", false);
                throw;
            }
            // Reached only when the body did not mention "Success".
            return null;
        }

        /// <summary>
        /// Fetches the registry's vaccination records for a patient and returns the raw JSON body,
        /// not a parsed object. NuovaVaccinazioneCore parses it again for duplicate recovery. It
        /// returns null when the body lacks "Success".
        /// </summary>
        public string RecuperoDatiVaccinali(string cfPaziente, string codiceErogatoreMedico, string username, string password)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;
            try
            {
                string baseUrl = (string)ManagerProxy.getInstance().PropertiesManager
                                    .getResourceForRegion("mw_gate", "LANVEDOR_Vaccinazioni_base_url", "200");
                if (string.IsNullOrEmpty(baseUrl)) baseUrl = "https://registry.example/OnVacApi/api";

                RestClient client = new RestClient();
                client.Options.BaseUrl = new System.Uri(baseUrl);

                // The configured test unit takes priority over the argument, the same order as in
                // the delete and certificate calls.
                string unitaErogatrice = (string)ManagerProxy.getInstance().PropertiesManager
                                    .getResourceForNation("mw_gate", "LANVEDOR_unita_erogatrice_test");
                // The caller's unit code is used only when no override is configured.
                if (string.IsNullOrEmpty(unitaErogatrice)) unitaErogatrice = codiceErogatoreMedico;

                RestRequest request = new RestRequest();
                request.Resource = "/VaccinazioniEseguite/GetDatiVaccinali";
                request.Method = Method.Get;

                request.AddParameter("CodiceFiscale", cfPaziente, ParameterType.QueryString);
                request.AddParameter("UnitaErogatrice", unitaErogatrice, ParameterType.QueryString);

                string codiceKeyAzienda = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "LANVEDOR_auth_azienda", "200");
                if (string.IsNullOrEmpty(codiceKeyAzienda)) codiceKeyAzienda = "200201";

                request.AddHeader("AUTH_USER", username);
                request.AddHeader("AUTH_PWD", password);
                request.AddHeader("AUTH_AZIENDA", codiceKeyAzienda);

                RestResponse response = client.Execute(request);
                string content = response.Content;

                // Only the response content is logged here; this call does not use LogFull.
                ManagerProxy.getInstance().DebugLogManager.LogResponse(content, "LANVEDOR", "GetDatiVaccinali", ".xml", false);

                // The substring test comes before parsing, so a non-JSON body does not reach the
                // deserializer.
                if (content.Contains("Success"))
                {
                    // Deserialized only to read Success and Message, then thrown away.
                    DatiVaccinaliExport export = JsonConvert.DeserializeObject<DatiVaccinaliExport>(content, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    // Success returns the original text so callers can map it to their own types.
                    if (export.Success)
                    {
                        // The same content string that was logged above.
                        return content;
                    }
                    else
                        throw new Exception(export.Message);
                }

                

                
            }
            catch (Exception ex)
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "LANVEDOR", "GetDatiVaccinali", ".xml", false);
                throw;
            }
            // Reached only when the body lacks "Success".
            return null;

        }


        

        /// <summary>
        /// Ricerca Lotti
        /// </summary>
        /// <param name="codiceUsl"></param>
        /// <param name="aic"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public string GetLotti(string codiceUsl, string aic, string codiceMwVaccino, string username, string password)
        {
            // Collects the association codes to search. With an AIC given, the list holds the AIC
            // alone and the core queries by AIC; without one, it holds every association mapped
            // from the host vaccine code.
            List<string> lsAssVaccinali = new List<string>();

            try
            {
                // An empty AIC means the search goes by antigen, using the local association
                // table.
                if (string.IsNullOrEmpty(aic))
                {
                    // Errors in this lookup are swallowed and give an empty list.
                    lsAssVaccinali = GetAssociazioneVaccinaleDaCodiceVaccinoMw(codiceMwVaccino);

                    // No mapped association means nothing to search.
                    if (lsAssVaccinali.Count == 0)
                    {
                        // An empty string, not an empty XML document, tells the caller there is
                        // nothing to search.
                        return string.Empty;
                    }
                }
                else
                {
                    // With an AIC, a single request is made, and the core sends the AIC instead of
                    // this list entry.
                    lsAssVaccinali.Add(aic);
                }
                
                // The XML is built by string concatenation, one <lotto> element per lot returned
                // by the registry.
                StringBuilder xmlLotti = new StringBuilder();
                // The root element carries the data-contract namespaces. Readers of this XML match
                // on them.
                xmlLotti.AppendLine("<cercaLottiResponse xmlns=\"http://schemas.datacontract.org/2004/07/RicercaLotti\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\">");
                
                // One registry request per association. Results from all of them are merged under
                // the same root.
                foreach (var associazione in lsAssVaccinali)
                {
                    // Each association is handled on its own, so one failure does not lose lots
                    // already collected.
                    try
                    {
                        // The AIC is passed through unchanged. GetLottiCore uses it instead of the
                        // association whenever it is non-empty.
                        RestResponse response = GetLottiCore(codiceUsl, aic, username, password, associazione);
                        // A body without "CodiceLotto" is treated as no lots and skipped without
                        // parsing.
                        if (response.Content.Contains("CodiceLotto"))
                        {
                            // The registry returns a JSON array of lots for this endpoint, not the
                            // wrapper used by the other calls.
                            List<LottiResponse> lottiResponse = JsonConvert.DeserializeObject<List<LottiResponse>>(response.Content, new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore
                            });

                            // Every lot is appended in the order the registry returned it, with no
                            // deduplication across associations.
                            foreach (LottiResponse lotto in lottiResponse)
                            {
                                xmlLotti.AppendLine("\t<lotto>");
                                xmlLotti.AppendLine("\t\t<numero>" + lotto.CodiceLotto + "</numero>");
                                // The expiry is written date-only, as yyyy-MM-dd.
                                xmlLotti.AppendLine("\t\t<scadenza>" + lotto.DataScadenza.ToString("yyyy-MM-dd") + "</scadenza>");
                                xmlLotti.AppendLine("\t\t<aic>" + lotto.CodiceAIC + "</aic>");
                                // An empty element, present in every entry.
                                xmlLotti.AppendLine("\t\t<princVacc/>");
                                xmlLotti.AppendLine("\t</lotto>");
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Failures for one association are dropped silently and the loop moves on.
                        continue;
                    }





                }
                // The root is closed even when no lots were added, giving an empty list element.
                xmlLotti.AppendLine("</cercaLottiResponse>");
                return xmlLotti.ToString();
            }
            catch (Exception ex)
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "LANVEDOR", "GetLotti", ".xml", false);
                throw;
            }
        }

        /// <summary>
        /// Sends one lot query for a USL code, by AIC when one is given and otherwise by
        /// association (antigen) code. It returns the raw response so the caller decides how to
        /// read it.
        /// </summary>
        public RestResponse GetLottiCore(string codiceUsl, string aic, string username, string password, string assVaccinale)
        {
            // Global TLS setting, as in the other registry entry points.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;

            string baseUrl = (string)ManagerProxy.getInstance().PropertiesManager
                                .getResourceForRegion("mw_gate", "LANVEDOR_Vaccinazioni_base_url", "200");
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = "https://registry.example/OnVacApi/api";

            RestClient client = new RestClient();
            client.Options.BaseUrl = new System.Uri(baseUrl);

            RestRequest request = new RestRequest();
            request.Resource = "/Lotti/GetLotti";
            request.Method = Method.Get;

            // The USL code is sent as given, without the "200" prefix the insert body adds.
            request.AddParameter("CodiceUsl", codiceUsl, ParameterType.QueryString); //Codice USL
            string codiceKeyAzienda = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "LANVEDOR_auth_azienda", "200");
            if (string.IsNullOrEmpty(codiceKeyAzienda)) codiceKeyAzienda = "200201";

            request.AddHeader("AUTH_USER", username);
            request.AddHeader("AUTH_PWD", password);
            request.AddHeader("AUTH_AZIENDA", codiceKeyAzienda);
            // Exactly one of the two search keys is sent. A non-empty AIC always wins over the
            // association argument.
            if (string.IsNullOrEmpty(aic))
            {
                // Empty AIC: the association code acts as the antigen filter.
                request.AddParameter("Antigene", assVaccinale, ParameterType.QueryString);//Codice Associazione vaccinale (ANTIGENE Obbligatorio se AIC non indicato)
            }
            else
            {
                // With an AIC, the association argument is ignored.
                request.AddParameter("AIC", aic, ParameterType.QueryString); // AIC Obbligatorio se Antigene non indicato
            }
            // No status check here. A 401 or an empty response reaches the caller, which skips it
            // when "CodiceLotto" is absent.
            RestResponse response = client.Execute(request);
            LogFull(request, response, "GetLotti_Full", client);
            ManagerProxy.getInstance().DebugLogManager.LogResponse(response.Content, "LANVEDOR", "GetLotti", ".xml", false);

            // The response was already logged twice: in full and by content alone.
            return response;                                       
        }

        /// <summary>
        /// Writes a detailed request and response log for one registry call, with the AUTH_PWD
        /// header value replaced by "***". Any failure while logging is swallowed, so logging can
        /// never break the call it records.
        /// </summary>
        private void LogFull(RestRequest request, RestResponse response, string serviceName, RestClient client)
        {
            // Serializing headers or building the URI can throw. The empty catch keeps that from
            // reaching the registry call.
            try
            {
                // BuildUri combines the base URL, the resource and the query parameters the same
                // way Execute does.
                var url = client.BuildUri(request);
                // Request parameters include headers, so AUTH_USER and AUTH_AZIENDA are logged in
                // clear text and only the password is masked.
                var requestToLog = new
                {
                    resource = request.Resource,
                    // Parameters are custom anonymous objects in order to have the parameter type as a nice string
                    // otherwise it will just show the enum value
                    parameters = request.Parameters.Select(parameter => new
                    {
                        name = parameter.Name,
                        value = parameter.Name == "AUTH_PWD" ? (object)"***" : parameter.Value,
                        type = parameter.Type.ToString()
                    }),
                    // ToString() here to have the method as a nice string otherwise it will just show the enum value
                    method = request.Method.ToString(),
                    // This will generate the actual Uri used in the request
                    uri = url,
                };
                // The request log is written after the call, next to the response, under the given
                // service name.
                ManagerProxy.getInstance().DebugLogManager.LogRequest(Newtonsoft.Json.JsonConvert.SerializeObject(requestToLog), "LANVEDOR", serviceName, ".xml", false);

                // Logs status, body, headers, the final URI and RestSharp's error message, which
                // is the only trace of transport failures.
                var responseToLog = new
                {
                    statusCode = response.StatusCode,
                    content = response.Content,
                    headers = response.Headers,
                    // The Uri that actually responded (could be different from the requestUri if a redirection occurred)
                    responseUri = response.ResponseUri,
                    errorMessage = response.ErrorMessage,
                };
                // Response headers are serialized as RestSharp returns them.
                ManagerProxy.getInstance().DebugLogManager.LogResponse(Newtonsoft.Json.JsonConvert.SerializeObject(responseToLog), "LANVEDOR", serviceName, ".xml", false);

            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Adds a named parameter to a provider-neutral command, so values are bound instead of
        /// concatenated into the SQL text.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, string value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // Null becomes an empty string, so a null argument matches rows whose value is ''
            // rather than behaving as SQL NULL.
            parameter.Value = value ?? string.Empty;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Recupera extrafield del vaccino
        /// </summary>
        /// <param name="vac"></param>
        /// <returns></returns>
        public string GetVaccineExt(Vaccino vac)
        {
            // Returns the stored "vaccino_ext" value for the vaccine, or "" when there is none.
            // The storage object supplies the provider factory that matches the connection
            // parameters.
            using (MilleBridge.MilleDbStorage dbStorage = new MilleBridge.MilleDbStorage(_connectionParams))
            {
                DbProviderFactory _providerFactory = dbStorage.ProviderFactory;
                using (DbConnection dbConn = CreateConnection(_providerFactory, _connectionParams))
                {
                    using (var command = dbConn.CreateCommand())
                    {
                        // Looks up the vaccine's extra-field row by the vaccine id, in the
                        // 'vaccino' virtual table.
                        command.CommandText = "select valore from cart_virtual where item_id='vaccino_ext' " +
                            "AND virtual_sub_id=@virtual_sub_id AND virtual_id='vaccino' ";
                        AddParameter(command, "@virtual_sub_id", vac.Id);
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            // Only the first row counts: the return inside the loop exits after
                            // one read, and the using blocks close the reader and the connection.
                            while (reader.Read())
                            {
                                // reader[0].ToString() turns DBNull into "".
                                return reader[0].ToString();
                            }
                        }
                    }
                }
            }
            // Reached when the query returns no rows.
            return "";
        }

        /// <summary>
        /// Creates a provider-specific connection and opens it. The caller owns the connection and
        /// must dispose it, as every caller here does with a using block.
        /// </summary>
        protected internal DbConnection CreateConnection(DbProviderFactory providerFactory, DBConnectionParams connectionParams)
        {
            DbConnection dbConnection = providerFactory.CreateConnection();
            dbConnection.ConnectionString = connectionParams.ConnectionString();
            // Open can throw when the database is unreachable. Callers with an empty catch then
            // fall back to their default values.
            dbConnection.Open();
            return dbConnection;
        }
        /// <summary>
        /// Resolves the registry risk-category code for a host vaccine and category pair. The
        /// vaccine-specific key is tried first, then the category alone, and any "P" or "C" is
        /// stripped from the result. Both lookups are limited to region '200'.
        /// </summary>
        private string GetCategoriaRischio(string mwCodiceVaccino, string mwCategoriaRischio)
        {
            string categoriaRischio = string.Empty;
            using (MilleBridge.MilleDbStorage dbStorage = new MilleBridge.MilleDbStorage(_connectionParams))
            {
                DbProviderFactory _providerFactory = dbStorage.ProviderFactory;
                using (DbConnection dbConn = CreateConnection(_providerFactory, _connectionParams))
                {
                    // CreateConnection has already opened the connection, so this reopens only one
                    // that has been closed in between.
                    if (dbConn.State != System.Data.ConnectionState.Open)
                        dbConn.Open();
                    using (var command = dbConn.CreateCommand())
                    {
                        // Looks for a mapping specific to the vaccine first.
                        command.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='200' and codice = @codice";
                        // The key joins the two codes with an underscore, so vaccine "ABC" and
                        // category "7" give "ABC_7".
                        AddParameter(command, "@codice", mwCodiceVaccino + "_" + mwCategoriaRischio);
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // If several rows match, the last one read wins.
                                categoriaRischio = reader[0].ToString();
                            }
                        }

                        // Only when the specific key finds nothing, or an empty value, does the
                        // lookup try the category alone.
                        if (string.IsNullOrEmpty(categoriaRischio))
                        {
                            command.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='200' and codice = @codice";
                            // The command is reused, so the old @codice binding must be cleared
                            // before binding again.
                            command.Parameters.Clear();
                            AddParameter(command, "@codice", mwCategoriaRischio);
                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    categoriaRischio = reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            // Every "P" and "C" is removed, so "P12" and "C12" both become "12".
            return categoriaRischio.Replace("P", "").Replace("C", "");
        }
        
        /// <summary>
        /// Maps an AIC product code to a registry vaccine-association code. It tries a direct AIC
        /// entry first and then a join through the product table. It returns "" when both fail;
        /// IsVaccinoInviabile reads that as "not sendable".
        /// </summary>
        public string GetAssociazioneVaccinale(string codiceAicFarmaco)
        {
            string associazioneVaccinale = string.Empty;

            // Errors in the first lookup are swallowed, and the second lookup still runs.
            try
            {
                using (MilleBridge.MilleDbStorage dbStorage = new MilleBridge.MilleDbStorage(_connectionParams))
                {
                    DbProviderFactory _providerFactory = dbStorage.ProviderFactory;
                    using (DbConnection dbConn = CreateConnection(_providerFactory, _connectionParams))
                    {
                        if (dbConn.State != System.Data.ConnectionState.Open)
                            dbConn.Open();
                        using (var command = dbConn.CreateCommand())
                        {
                            // Direct mapping from the AIC code to the association code in the
                            // 'tab_vac'/'minsan' attributes for region '200'.
                            command.CommandText = "SELECT valore FROM tbl_attributi WHERE tabella = 'tab_vac' AND attributo = 'minsan' AND regione = '200' " +
                                                    " AND codice = @codice";
                            AddParameter(command, "@codice", codiceAicFarmaco);
                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // The last row read wins if several rows match.
                                    associazioneVaccinale = reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }catch(Exception ex) { }

            // The fallback has its own try block and a fresh connection.
            try
            {
                // Runs only when the direct lookup found nothing or failed.
                if (string.IsNullOrEmpty(associazioneVaccinale))
                {
                    using (MilleBridge.MilleDbStorage dbStorage = new MilleBridge.MilleDbStorage(_connectionParams))
                    {                        
                        DbProviderFactory _providerFactory = dbStorage.ProviderFactory;
                        using (DbConnection dbConn = CreateConnection(_providerFactory, _connectionParams))
                        {
                            if (dbConn.State != System.Data.ConnectionState.Open)
                                dbConn.Open();
                            using (var command = dbConn.CreateCommand())
                            {
                                // Finds the product by its code and returns the 'tab_vac'
                                // attribute code whose 'farmaco' value equals the product's
                                // alternate description.
                                command.CommandText = "SELECT t.codice FROM mn_v_prodotti f " +
                                        "join tbl_attributi t ON t.tabella = 'tab_vac' AND t.attributo = 'farmaco' AND t.regione = '200' " +
                                        "AND f.descr_alter = t.valore WHERE f.codice_prodotto = @codice_prodotto";
                                AddParameter(command, "@codice_prodotto", codiceAicFarmaco);

                                using (DbDataReader reader = command.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        associazioneVaccinale = reader[0].ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { }
            // "" means neither lookup found a mapping.
            return associazioneVaccinale;
        }

        /// <summary>
        /// Lista vaccinali ex tabella
        /// </summary>
        /// <param name="codiceMwVaccino"></param>
        /// <returns></returns>
        private List<string> GetAssociazioneVaccinaleDaCodiceVaccinoMw(string codiceMwVaccino)
        {
            // Lists the distinct association codes reachable from a host vaccine code. It returns
            // an empty list when nothing matches or when the query fails.
            List<string> lsAssVaccs = new List<string>();
            try
            {
                using (MilleBridge.MilleDbStorage dbStorage = new MilleBridge.MilleDbStorage(_connectionParams))
                {
                    DbProviderFactory _providerFactory = dbStorage.ProviderFactory;
                    using (DbConnection dbConn = CreateConnection(_providerFactory, _connectionParams))
                    {
                        if (dbConn.State != System.Data.ConnectionState.Open)
                            dbConn.Open();
                        using (var command = dbConn.CreateCommand())
                        {
                            StringBuilder sql = new StringBuilder();
                            // The join goes from the vaccine code to its description entry, then
                            // to the ATC code, then to every product with that ATC, then to each
                            // product's 'tab_vac'/'minsan' association.
                            sql.AppendLine("select distinct r.valore from mn_v_prodotti f JOIN tbl_attributi a ON f.codice_atc = a.valore");
                            sql.AppendLine("JOIN tbl_attributi v ON");
                            sql.AppendLine("v.tabella = 'vaccini' AND v.attributo = 'vaccini_desc' AND v.regione='200' AND a.codice = v.valore");
                            sql.AppendLine("AND a.tabella = 'vaccini_desc' AND a.attributo = 'atc' ");
                            sql.AppendLine("JOIN tbl_attributi r ON r.tabella = 'tab_vac' AND r.attributo = 'minsan' AND r.regione='200' AND r.codice=f.codice_prodotto");
                            sql.AppendLine("WHERE");
                            sql.AppendLine("v.codice = @codice");
                            command.CommandText = sql.ToString();
                            AddParameter(command, "@codice", codiceMwVaccino);
                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // DISTINCT in the query keeps each association once, so
                                    // GetLotti queries each code once.
                                    lsAssVaccs.Add(reader[0].ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { }
            // On an exception the list holds whatever rows were read before the failure.
            return lsAssVaccs;
        }

        /// <summary>
        /// Looks up the same 'tab_vac'/'minsan' value as the first step of
        /// GetAssociazioneVaccinale. The AIC code is the fallback when no value is found.
        /// </summary>
        private string GetNomeCommerciale(string codiceAicFarmaco)
        {
            // Starts as the AIC code, so a failed or empty lookup still returns something to send.
            string nomeCommerciale = codiceAicFarmaco;
            try
            {
                using (MilleBridge.MilleDbStorage dbStorage = new MilleBridge.MilleDbStorage(_connectionParams))
                {
                    DbProviderFactory _providerFactory = dbStorage.ProviderFactory;
                    using (DbConnection dbConn = CreateConnection(_providerFactory, _connectionParams))
                    {
                        if (dbConn.State != System.Data.ConnectionState.Open)
                            dbConn.Open();
                        using (var command = dbConn.CreateCommand())
                        {
                            // The same query text as the direct association lookup.
                            command.CommandText = "SELECT valore FROM tbl_attributi WHERE tabella = 'tab_vac' AND attributo = 'minsan' AND regione = '200'" +
                                                    " AND codice = @codice";
                            AddParameter(command, "@codice", codiceAicFarmaco);
                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    nomeCommerciale = reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { }
            // A stored empty value also falls back to the AIC code.
            if (string.IsNullOrEmpty(nomeCommerciale))
                nomeCommerciale = codiceAicFarmaco;
            
            return nomeCommerciale;
        }

        /// <summary>
        /// A vaccine counts as sendable when its AIC code maps to a non-empty association code.
        /// Each call opens up to two database connections.
        /// </summary>
        public bool IsVaccinoInviabile(string codiceAicFarmaco)
        {
            string associazioneVaccinale = GetAssociazioneVaccinale(codiceAicFarmaco);
            // Equivalent to a non-empty check, since GetAssociazioneVaccinale never returns null.
            return !(associazioneVaccinale == string.Empty);
        }

        
    }
}
