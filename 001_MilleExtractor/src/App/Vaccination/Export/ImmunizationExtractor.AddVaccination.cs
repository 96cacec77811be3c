/*
 * Sends one vaccination record to the remote service and records the outcome on the given view
 * row. It first resolves the fiscal code of the responsible physician, then submits the record
 * through the loaded extractor's service. An OK result, or a DUPLICATE error carrying an id, is
 * treated as success and handed to SetInformazioniVaccino with that id.
 */
using System;
using Beans;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;

namespace App.Vaccination.Export
{
    internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        private bool TryAddVaccination(MilleExtractor.ImmunizationView view, Vaccino vaccine, string unitCode, string requestId, string lotNumber, string lotExpiry, IPaziente patient, bool prenotata, string doseNumber)
        {
            // Starts as the current user's fiscal code and stays so if the physician lookup
            // throws, since that exception is swallowed.
            var cFiscaleUtengo = currentUser.CodiceFiscale;
            try
            {
                var idMedico = vaccine.IdMedicoResponsabile;
                IUserAdapter<IUser> userAdapter = new UserAdapter(extractorForm.ConnectionParams);
                cFiscaleUtengo = userAdapter.GetUserFromId(idMedico.IdStr).CodiceFiscale;
            }
            catch (Exception) { }

            // Stays null if the call throws, so both checks below are skipped and the method
            // returns false without setting DaInviare.
            dynamic result = null;
            try
            {
                result = loadedExtractor.Service.AddVaccinazioneIpatient(prenotata, requestId, vaccine.CodiceCodifa, patient.CodiceFiscale, cFiscaleUtengo,
                    "-" + currentUser.CodiceAsl, unitCode, vaccine.DataEsecuzione?.ToString("yyyy-MM-dd"),
                    !vaccine.CodiceVaccino.StartsWith("2") ? (vaccine.FornitoDaAsl.Value ? "A" : "P") : "A",
                    lotNumber,
                    lotExpiry,
                    GetInjectionSite(vaccine).Item1,
                    GestioneConsensi(),
                    GetAdministrationRoute(vaccine).Item1,
                    doseNumber,
                    vaccine.Luogo == LuogoEsecuzioneVaccino.Ambulatorio ? "C" : "",
                    vaccine.CodiceVaccino.StartsWith("2") ? patient.Cellulare : "",
                    vaccine.CodiceVaccino.StartsWith("2") ? patient.Email : ""
                );
            }
            catch (Exception e)
            {
                view.StatoImg = extractorForm.imageList1.Images[2];
                view.Errore = e.Message;
                view.InErrore = true;
            }
            if (result?.Result != null && result.Result.Code == "OK")
            {
                return SetInformazioniVaccino(view, vaccine, result?.Result?.Id);
            }
            if (result?.ErrorMessage != null && result.ErrorMessage.Count > 0)
            {
                view.Errore = "";
                // Messages are appended, each with a leading space. The first DUPLICATE with a
                // non-empty id returns success at once, so later messages are not appended.
                foreach (var errto in result.ErrorMessage)
                {
                    view.Errore += " " + errto.Message;
                    if (errto.Code == "DUPLICATE" && !string.IsNullOrEmpty(errto.Id))
                    {
                        return SetInformazioniVaccino(view, vaccine, errto.Id);
                    }
                }
                // Reached only when no DUPLICATE error carried an id; the row is marked failed and
                // flagged for resending.
                view.InErrore = true;
                view.StatoImg = extractorForm.imageList1.Images[2];
                view.DaInviare = true;
            }
            // Also reached when the result has neither an OK code nor any error messages.
            return false;
        }
    }
}
