/*
 * Sends one vaccination record to a remote service and, when the service accepts it, saves it
 * locally and marks its view row as sent; otherwise it marks the row as failed.
 * TryUpdateVaccination builds the request from the vaccine, patient, current user and lot data,
 * then reads the dynamic response. A result with status "OK" triggers the local adapter write and
 * the view updates. An errors list is appended to the row's error text. The method returns true
 * only on the OK path.
 */
#pragma warning disable 1591

namespace App.Vaccination.Export
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Net.NetworkInformation;
    using System.Windows.Forms;
    using System.Xml.Serialization;
    using Beans;

    internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        #region Private Methods

        private bool TryUpdateVaccination(
            MilleExtractor.ImmunizationView view,
            Beans.Vaccino vaccine,
            string facilityCode,
            string regionCode,
            string lotNumber,
            string lotExpiry,
            Beans.IPaziente patient,
            bool overwrite,
            string doseNumber
        )
        {
            // The response stays null if the call throws, so both checks below are skipped and the
            // method returns false, leaving the error text set in the catch.
            dynamic response = null;
            try
            {
                // The patient's phone and email are sent only for vaccine codes starting with
                // "Z-", otherwise empty strings. A missing execution date is sent as null.
                // FornitoDaAsl true picks the first text, while false or null picks the "abroad"
                // text.
                response = loadedExtractor.isLive.sendNewVaccination(
                    view.Id,
                    overwrite,
                    regionCode,
                    vaccine.CodiceCodifa,
                    patient.CodiceFiscale,
                    currentUser.CodiceFiscale,
                    "A." + currentUser.CodiceAsl,
                    facilityCode,
                    vaccine.DataEsecuzione?.ToString("dd/MM/yyyy"),
                    vaccine.FornitoDaAsl == true ? "Vaccinazione prestata regolarmente" : "Vaccinazione prestata regolarmente all'estero",
                    lotNumber,
                    lotExpiry,
                    GetInjectionSite(vaccine).Item1,
                    GestioneConsensi(),
                    GetAdministrationRoute(vaccine).Item1,
                    doseNumber,
                    vaccine.Luogo == Beans.LuogoEsecuzioneVaccino.Italia ? "IN_ITALIA" : "ALL_ESTERO",
                    vaccine.CodiceVaccino.StartsWith("Z-") ? patient.Cellulare : string.Empty,
                    vaccine.CodiceVaccino.StartsWith("Z-") ? patient.Email : string.Empty);
            }
            catch (Exception ex)
            {
                // Image index 2 marks rows in error and index 1 marks sent rows.
                view.StatoImg = extractorForm.imageList1.Images[2];
                view.Errore = ex.Message;
                view.InErrore = true;
            }

            if (response?.result != null && response.result.status == "OK")
            {
                MilleBridge.Adapter.Interface.IVaccinoAdapter<Vaccino> adapter = new MilleBridge.Adapter.VaccinoAdapter(extractorForm.ConnectionParams);
                // The reason is the text before the first '|' of the first motive, so "A|B" gives
                // "A". It is empty when there are no motives.
                string reason = vaccine.MotivoVaccinazione.Count > 0 ? vaccine.MotivoVaccinazione[0].Split('|')[0] : "";
                // The id assigned by the service (response.result.id) is stored with the local
                // record.
                adapter.addVaccinoToAnagaraficaVaccino(
                    vaccine.IdPazienteMw.IdStr,
                    vaccine.Id,
                    vaccine.SitoInoculo,
                    vaccine.ViaDiSomministrazione,
                    (vaccine.CampagnaVaccinale == true ? "Vaccinazione extra LEA" : "Vaccinazione LEA"),
                    (vaccine.PercorsoVaccinale == true ? "Ciclo vaccinale" : "Vaccinazione al di fuori del ciclo vaccinale"),
                    response.result.id,
                    reason,
                    vaccine.CodicePip,
                    vaccine.CodiceIstatLuogoVaccinazione,
                    vaccine.CodiceDistrettoLuogoVaccinazione,
                    vaccine.Oscurato == true);
                // The returned id is kept in view.Id, which is passed as the first argument of the
                // next send for this row.
                view.Id = response.result.id;
                view.DaInviare = false;
                view.StatoImg = extractorForm.imageList1.Images[1];
                view.StatoVaccino = MilleExtractor.enStati.Inviato;
                view.InErrore = false;
                view.Errore = "";
                // Stato is assigned after StatoVaccino so it holds the new state's name.
                view.Stato = view.StatoVaccino.ToString();
                return true;
            }
            else if (response?.errors != null && response.errors.Count > 0)
            {
                foreach (dynamic error in response.errors)
                {
                    // Each message is appended after a CRLF to the existing Errore text. The
                    // result starts with a line break even when Errore was empty, and earlier text
                    // is kept.
                    view.Errore = view.Errore + "\r\n" + error.message;
                }

                view.InErrore = true;
                view.StatoImg = extractorForm.imageList1.Images[2];
            }

            // The method also returns false when the response has neither an OK result nor errors;
            // in that case the view is left unchanged.
            return false;
        }

        #endregion
    }
}

#pragma warning restore 1591
