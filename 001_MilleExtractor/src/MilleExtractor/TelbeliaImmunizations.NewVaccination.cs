/*
 * Sends one vaccination record to a remote service and records the outcome on a view row. It uses
 * the tax code of the doctor responsible for the vaccine, or the practitioner's when that lookup
 * fails. It then calls SetVaccinazione with values derived from the vaccine, the patient and the
 * practitioner. Finally it either marks the row as failed or passes the returned id to
 * SetInformazioniVaccino.
 */
using System;
using System.Windows.Forms;
using Beans;
using MilleBridge.Adapter.Interface;
using Newtonsoft.Json;
using RestSharp;

namespace MilleExtractor
{
    partial class TelbeliaImmunizations : IExtractor
    {

        private bool InviaVaccino(ImmunizationView v, Vaccino vaccino, string condizioneRischio, string categoriaRischio,
            string lotto, string expdate, IPaziente paziente, bool oscurato, string gravidanza
          )
        {

            // This is the default tax code, and it is kept if the user lookup below throws,
            // because the empty catch swallows any failure.
            string CF = practitioner.CodiceFiscale;
            dynamic successo = null;
            try
            {
                var idMedico = vaccino.IdMedicoResponsabile;
                IUserAdapter<IUser> userAdapter = new MilleBridge.Adapter.UserAdapter(mainFrm.ConnectionParams);
                IUser user = userAdapter.GetUserFromId(idMedico.IdStr);
                CF = user.CodiceFiscale;
            }
            catch (Exception)
            {
            }

            try
            {
                // Codes starting with "CO0" are always sent with supply code "01" and also carry
                // the patient's mobile and email. Other codes get "01" or "03" depending on
                // FornitoDaAsl.
                successo = sist.Servizi.SetVaccinazione(
                            oscurato,
                            categoriaRischio,
                            vaccino.CodiceCodifa,
                            paziente.CodiceFiscale,
                            CF,
                            "160" + practitioner.CodiceAsl, // azienda sanitaria locale,
                            condizioneRischio,
                            vaccino.DataEsecuzione?.ToString("yyyy-MM-dd"),
                            vaccino.CodiceVaccino.StartsWith("CO0") ? "01" : (vaccino.FornitoDaAsl.Value ? "01" : "03"),// (1) Vaccino fornito dalle A.S.L. - (2) Vaccino fornito da organizzazioni private immesso in commercio (acquistato) - (3) Vaccino fornito da medici no ASL (erogazione gratuita)
                            lotto,
                            expdate,
                            GetInoculo(vaccino).Item1,
                            GetTipoErogatore(),
                            GetViaDiSomministrazione(vaccino).Item1,
                            gravidanza,
                            vaccino.Luogo == LuogoEsecuzioneVaccino.AMBULATORIO ? "1" : "0", //1 = intra, 0=extra
                            vaccino.CodiceVaccino.StartsWith("CO0") ? paziente.Cellulare : string.Empty,
                            vaccino.CodiceVaccino.StartsWith("CO0") ? paziente.Email : string.Empty
                            );
            }
            catch (Exception e)
            {
                // If the call throws, successo stays null, so the checks below fall through and
                // the method returns false with this message kept.
                v.StatoImg = mainFrm.imageList1.Images[2];
                v.Errore = e.Message;
                v.InErrore = true;
            }
            if (successo?.successo != null && successo.successo.esito == "OK")
            {
                // The send counts as a success only if SetInformazioniVaccino also returns true;
                // otherwise the method ends with false.
                if (SetInformazioniVaccino(v, vaccino, successo?.successo?.idVaccinazione)) return true;
            }

            else
            {
                if (successo?.errore != null && successo?.errore?.Length > 0)
                {
                    // Descriptions are accumulated, so two errors A and B give " - A - B".
                    v.Errore = "";
                    foreach (var se in successo.errore)
                    {
                        v.Errore = v.Errore + " - " + se.descrizione;
                        // Code L00010 with an id is stored like a success, and the loop stops, so
                        // later descriptions are not appended.
                        if (se.codice == "L00010" && !string.IsNullOrEmpty(se.idVaccinazione))
                        {
                            return SetInformazioniVaccino(v, vaccino, se.idVaccinazione);
                        }
                    }
                    v.InErrore = true;
                    v.StatoImg = mainFrm.imageList1.Images[2];
                    // Marks the row to be sent again.
                    v.DaInviare = true;
                }
            }

            return false;
        }
    }
}
