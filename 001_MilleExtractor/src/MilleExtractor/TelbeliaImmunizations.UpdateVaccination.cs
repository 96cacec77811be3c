/*
 * Sends an update for an existing vaccination to the remote service through
 * sist.Servizi.UpdateVaccinazione, then reflects the outcome on the ImmunizationView row. On
 * failure the row collects the error text and an error image. On success the extra vaccination
 * details are saved locally through VaccinoAdapter and the row is marked as sent.
 */
using Beans;
using Beans.Interface;
using DAO;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Utility;

namespace MilleExtractor
{
    internal partial class TelbeliaImmunizations : IExtractor
    {
        /// <summary>
        /// Returns true only when the response carries successo.esito equal to "OK"; in every case
        /// the row v is updated in place.
        /// </summary>
        private bool AggiornaVaccino(ImmunizationView v, Vaccino vaccino, string condizioneRischio, string categoriaRischio, string lotto, string expdate, IPaziente paziente, bool oscurato, string gravidanza)
        {
            // Stays null if the call throws, so the check below still returns false and keeps the
            // exception message.
            dynamic esito = null;
            try
            {
                // Codes starting with "CO0" always send "01" and pass the patient's phone and
                // email; other codes send "01" when FornitoDaAsl is true, otherwise "03".
                esito = sist.Servizi.UpdateVaccinazione(
                   v.Id,
                   oscurato,
                   categoriaRischio,
                   vaccino.CodiceCodifa,
                   paziente.CodiceFiscale,
                   practitioner.CodiceFiscale,
                   $"160{practitioner.CodiceAsl}",
                   condizioneRischio,
                   vaccino.DataEsecuzione?.ToString("yyyy-MM-dd"),
                   vaccino.CodiceVaccino.StartsWith("CO0") ? "01" : (vaccino.FornitoDaAsl.Value ? "01" : "03"),
                   lotto,
                   expdate,
                   GetInoculo(vaccino).Item1,
                   GetTipoErogatore(),
                   GetViaDiSomministrazione(vaccino).Item1,
                   gravidanza,
                   (vaccino.Luogo == LuogoEsecuzioneVaccino.Asl) ? "1" : "0",
                   (vaccino.CodiceVaccino.StartsWith("CO0")) ? paziente.Cellulare : string.Empty,
                   (vaccino.CodiceVaccino.StartsWith("CO0")) ? paziente.Email : string.Empty);
            }
            catch (Exception ex)
            {
                // Image index 2 marks an error, index 1 a sent row.
                v.StatoImg = mainFrm.imageList1.Images[2];
                v.Errore = ex.Message;
                v.InErrore = true;
            }


            if (esito?.successo == null || esito.successo.esito != "OK")
            {
                if (esito?.errore != null && esito.errore.Length > 0)
                {
                    foreach (var item in esito.errore)
                    {
                        // Each description is appended after " - ", so with an empty Errore, items
                        // "A" and "B" give " - A - B".
                        v.Errore = $"{v.Errore} - {item.descrizione}";
                    }
                    v.InErrore = true;
                    v.StatoImg = mainFrm.imageList1.Images[2];
                }
                return false;
            }
            else
            {
                IVaccinoAdapter<Vaccino> _adapter = new VaccinoAdapter(mainFrm.ConnectionParams);
                // Takes the text before the first '|' of the first reason, or empty when there are
                // none.
                string codiceValoreCampoMill = (vaccino.MotivoVaccinazione.Count > 0) ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
                _adapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, (vaccino.CampagnaVaccinale == true) ? "1" : "0", (vaccino.PercorsoVaccinale == true) ? "1" : "0", esito.successo.idVaccinazione, codiceValoreCampoMill, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, (vaccino.Oscurato == true));
                // The row's Id is replaced by the id the service returned.
                v.Id = (string)esito.successo.idVaccinazione;
                v.DaInviare = false;
                v.StatoImg = mainFrm.imageList1.Images[1];
                v.StatoVaccino = enStati.Inviato;
                v.InErrore = false;
                v.Errore = "";
                v.Stato = v.StatoVaccino.ToString();
                return true;
            }
        }
    }
}
