/*
 * Deletes one vaccination record through the remote service and updates the view row's status,
 * error text and image from the outcome; true is returned only on an "OK" success.
 */
using Beans;
using System;
namespace MilleExtractor
{
    partial class TelbeliaImmunizations:IExtractor
    {
        private bool EliminaVaccino(ImmunizationView v)
        {
            dynamic esito = null;
            try
            {
                // Sends the practitioner's CodiceFiscale with the record Id; any exception is
                // caught here instead of propagating.
                esito = sist.Servizi.DeleteVaccinazione(((IPdsUser)practitioner).CodiceFiscale, v.Id);
            }
            catch (Exception ex)
            {
                v.StatoImg = mainFrm.imageList1.Images[2];
                v.Errore = ex.Message;
                v.InErrore = true;
            }
            // An exception leaves esito null, so the record falls through to the false branch with
            // the exception message kept.
            if (esito?.successo != null && esito.successo.esito == "OK")
            {
                // Success clears earlier error state, and Stato mirrors the enum name.
                v.StatoVaccino = enStati.Eliminato;
                v.DaInviare = false;
                v.InErrore = false;
                v.Errore = "";
                v.Stato = v.StatoVaccino.ToString();
                return true;
            }
            else
            {
                if (esito?.errore != null && esito.errore.Length > 0)
                {
                    foreach (var err in esito.errore)
                    {
                        // Descriptions are appended to existing text, so starting from "" with
                        // errors A and B gives " - A - B".
                        v.Errore = v.Errore + " - " + err.descrizione;
                    }
                    v.InErrore = true;
                    v.StatoImg = mainFrm.imageList1.Images[2];
                }
                // A response with neither success nor errors returns false and leaves the row
                // unchanged.
                return false;
            }
        }
    }
}
