/*
 * Submits one vaccination record to the remote service and shows the outcome in its view row.
 * SendVaccination resolves the doctor, fills in a missing lot expiry from the service's lot list,
 * then posts the record. A non-empty reply without "Errore" is taken as the new vaccination id and
 * passed to SetInformazioniVaccino, which stores extra details through the vaccine adapter and
 * marks the row sent. Any other outcome flags the row as errored and leaves it queued for sending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Beans;
using DAO;
using DAO.Millewin;
using MilleBridge.Adapter;
using Newtonsoft.Json;
using RestSharp;
using Utility;


namespace App.Immunization
{
    partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        private bool SendVaccination(MilleExtractor.ImmunizationView v, Vaccino vaccino, string firstCode, string secondCode, string lotCode, string lotExpiry, IPaziente paz, bool forceSend, string vaccineManufacturerCode)
        {
            string _regione = ((Beans.IPdsUser)this.currentUser).CodiceFiscale;
            IUser doctor = null;

            // If this lookup fails, doctor stays null; the submit call then throws inside its own
            // try and the record takes the failure path.
            try
            {
                MilleBridge.Adapter.Interface.IUserAdapter<IUser> userAdapter = new MilleBridge.Adapter.UserAdapter(this.extractorForm.ConnectionParams);
                Beans.Interface.IIdMw idMedico = vaccino.IdMedicoResponsabile;
                // The responsible doctor takes precedence, and the executing doctor is the
                // fallback when none is set.
                if (idMedico == null)
                {
                    idMedico = vaccino.IdMedico;
                }
                doctor = userAdapter.GetUserFromId(idMedico.IdStr);
                _ = ((Beans.IPdsUser)doctor).CodiceFiscale;
            }
            catch (Exception ex)
            {

            }

            var authorID = "";

            if (vaccino.PregressoCovid == "S")
            {
                DateTime dtTampone;
                DateTime.TryParseExact(vaccino.TamponeCovid, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtTampone);
                dtTampone.ToString("MM/dd/yyyy");
            }

            // The expiry is looked up only when missing, and the service reply is parsed only when
            // it contains a data_scadenza field.
            if (vaccino.LottoScadenza == null)
            {
                RestSharp.RestResponse response = this.ServiceProxy.getJSONIndirizzo("CODICE_ASL_PREFIX" + ((Beans.IPdsUser)this.currentUser).CodiceAsl, vaccino.CodiceCodifa, this.extractorForm.username, this.extractorForm.password, string.Empty);
                if (response.Content != null && response.Content.Contains("data_scadenza"))
                {
                    DateTime dtExp;
                    try
                    {
                        List<MilleExtractor.LottiResponse> lots = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MilleExtractor.LottiResponse>>(response.Content, new Newtonsoft.Json.JsonSerializerSettings()
                        {
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                        });
                        // Lots are matched by exact code. If none matches or parsing fails, the
                        // exception is swallowed and LottoScadenza stays null, so the record is
                        // posted without an expiry.
                        Predicate<MilleExtractor.LottiResponse> matchesLot = x => x.CodiceLotto == lotCode;
                        MilleExtractor.LottiResponse lotEntry = lots.Find(new Predicate<MilleExtractor.LottiResponse>(matchesLot));
                        dtExp = lotEntry.DataScadenza;
                        vaccino.LottoScadenza = dtExp;
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            dynamic result = null;
            string productCode = "";
            if (string.IsNullOrEmpty(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("PUT_VACCINE_PRODUCTCODE", "IT")))
            {
                productCode = ((Beans.IPdsUser)this.currentUser).CodiceFiscale;
            }

			try
			{
				// A PregressoCovid of "S" is sent as "true", and any other value passes through
				// unchanged. A FornitoDaAsl of true maps to "S", while false or null maps to "N".
				result = this.ServiceProxy.PostINoltroVaccinazioni(firstCode, secondCode, vaccino.Id, vaccino.IdPazienteMw.IdStr, doctor.IdMw.IdStr, vaccino.PregressoCovid == "S" ? "true" : vaccino.PregressoCovid, vaccino.TamponeCovid, lotCode, "CODICE_FISCALE_EROGATORE", vaccino.CodiceIstatLuogoVaccinazione, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CodiceCodifa, vaccineManufacturerCode, vaccino.FornitoDaAsl == true ? "S" : "N", vaccino.DataEsecuzione, vaccino.LottoScadenza);
			}
			catch (Exception ex)
			{
				v.StatoImg = this.extractorForm.imageList1.Images[2];
				v.Errore = ex.Message;
				v.InErrore = true;
			}

			// result is dynamic. A null or empty reply, or one containing "Errore", falls through
			// to the failure handling below.
			if (!string.IsNullOrEmpty(result) && !((string)result).Contains("Errore"))
			{
				return this.SetInformazioniVaccino(v, vaccino, result);
			}

			// Removes the XML string wrapper from the reply so that only its text reaches the
			// message.
			var reply = ((string)result)?.Replace("<string xmlns=\"http://tempuri.org/\">", "");

			// When the post threw, result is null and the ex.Message set in the catch is kept. An
			// empty reply clears the message, and a non-empty one replaces it with the prefixed
			// reply text.
			if (result != null)
			{
				v.Errore = "";
			}
			if (!string.IsNullOrEmpty(reply))
			{
				v.Errore = "Inoltro fallito: " + reply;
			}

			v.InErrore = true;
			v.StatoImg = this.extractorForm.imageList1.Images[2];
			// Setting DaInviare keeps the record pending for another attempt. Image index 2 marks
			// failure, while index 1 marks success.
			v.DaInviare = true;

			return false;
		}

        private bool SetInformazioniVaccino(MilleExtractor.ImmunizationView v, Beans.Vaccino vaccino, string idVaccino)
        {
            MilleBridge.Adapter.Interface.IVaccinoAdapter<Beans.Vaccino> vac = new MilleBridge.Adapter.VaccinoAdapter(this.extractorForm.ConnectionParams);
            // The brand id is the part before the first '|' of the first MotivoVaccinazione entry,
            // so "12|text" gives "12". An empty list gives "".
            String idbrand = vaccino.MotivoVaccinazione.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
            // A null Oscurato is passed as false. Campaign and pathway flags map true to "S" and
            // false or null to "N".
            vac.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CampagnaVaccinale == true ? "S" : "N", vaccino.PercorsoVaccinale == true ? "S" : "N", idVaccino, idbrand, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato.GetValueOrDefault());

            // The id returned by the service replaces the row id, and the row state is set to
            // Inviato.
            v.Id = idVaccino;
            v.DaInviare = false;
            v.StatoImg = this.extractorForm.imageList1.Images[1];
            v.StatoVaccino = MilleExtractor.enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = "";

            return true;
        }
    }
}
