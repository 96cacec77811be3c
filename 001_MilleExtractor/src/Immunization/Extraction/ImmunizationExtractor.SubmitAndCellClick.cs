/*
 * Handles two grid actions for vaccinations. SubmitVaccination sends one vaccination row to the
 * registry through dynamicHost and records the outcome on the row. GridCellClick reacts to clicks
 * on the "span" and "imgshowerror" columns. Re-sending through that click deletes the earlier
 * submission first, then restores the patient and vaccine on the row, saves the immunization again
 * and stores its extra data.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using MilleExtractor;
using Beans;
using MilleBridge.Adapter.Interface;
using MilleBridge.Adapter;
using DAO.Millewin;
using System.Globalization;
using Newtonsoft.Json.Linq;
using System.Data.SqlTypes;
using Utility;

#pragma warning disable 1591, 1573, 0219, 0612, 0618, 0168, 0693

namespace Immunization.Extraction
{
    /// <summary>
    /// Class ImmunizationExtractor.
    /// Implements the <see cref="MilleExtractor.IExtractor" />
    /// </summary>
    /// <seealso cref="MilleExtractor.IExtractor" />
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Sends a vaccination to the registry and updates the row with the outcome.
        /// </summary>
        /// <param name="view">The grid row of the vaccination.</param>
        /// <param name="vaccine">The vaccine.</param>
        /// <param name="patient">The patient.</param>
        /// <returns><c>true</c> if the submission succeeded, <c>false</c> otherwise.</returns>
        private bool SubmitVaccination(
          ImmunizationView view,
          Vaccino vaccine,
          string firstDose,
          string secondDose,
          string lot,
          string unusedText,
          IPaziente patient,
          bool unusedFlag,
          string sexCode)
        {
          dynamic response = null;
          string tamponeDate = string.Empty;
          // The swab date is sent only for "V". If TamponeCovid does not parse as yyyyMMdd, result
          // stays DateTime.MinValue and "01/01/0001" is sent.
          if (vaccine.PregressoCovid == "V")
          {
            DateTime result;
            DateTime.TryParseExact(vaccine.TamponeCovid, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
            tamponeDate = result.ToString("dd/MM/yyyy");
          }
          // The administrative fiscal code comes from the "invioACN" setting. When that is empty,
          // the current user's fiscal code is used, or "" if that is null.
          string resourceForNation = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("invioACN", "CodiceFiscaleAmministrativo");
          if (string.IsNullOrEmpty(resourceForNation))
            resourceForNation = ((IPdsUser) this.currentUser).CodiceFiscale ?? "";
          try
          {
            // Dots are removed from both dose values, so "1.0" becomes "10". The place is "C" only
            // for a vaccination at the patient's home, otherwise "".
            response = this.dynamicHost.TabellaAddVaccinazione(view.Id, firstDose?.Replace(".", ""), secondDose?.Replace(".", ""), vaccine.PregressoCovid ?? "", lot, vaccine.Luogo == LuogoEsecuzioneVaccino.CasaDellAssistita ? "C" : "", vaccine.SitoInoculo, vaccine.ViaDiSomministrazione, sexCode, tamponeDate, patient.CodiceFiscale, vaccine.LottoScadenza.GetValueOrDefault(), resourceForNation, vaccine.CodiceCodifa, this.extractorForm.username, this.extractorForm.password);
          }
          catch (Exception ex)
          {
            // Images[2] is the error icon. After this catch response is still null, so control
            // falls through to the failure branch below.
            view.StatoImg = this.extractorForm.imageList1.Images[2];
            view.Errore = ex.Message;
            view.InErrore = true;
          }
          // A non-empty response without the text "true" is handed to SetInformazioniVaccino, and
          // its result is returned. A null, empty or "true"-containing response takes the failure
          // path.
          if (!string.IsNullOrEmpty(response) && !((string) response).Contains("true"))
            return this.SetInformazioniVaccino(view, vaccine, response);
          // Quotes are stripped for display, so a response of "\"true\"" becomes "Errore:true".
          string errorText = ((string) response)?.Replace("\"", "");
          view.Errore = "";
          if (!string.IsNullOrEmpty(errorText))
            view.Errore = "Errore:" + errorText;
          view.InErrore = true;
          view.StatoImg = this.extractorForm.imageList1.Images[2];
          // The row stays marked as still to be sent.
          view.DaInviare = true;
          return false;
        }

        /// <summary>
        /// Grids the cell click.
        /// </summary>
        /// <param name="columnIndex">The index of the clicked column.</param>
        public void GridCellClick(int columnIndex)
        {
            // The three column checks are independent, so one click can match more than one of
            // them.
            if (this.extractorForm.resultsGrid.Columns[columnIndex].Name.ToLower() == "span")
            {
                // The row comes from the first selected cell, not from the click, so a cell must
                // be selected or indexing [0] throws.
                int index = this.extractorForm.resultsGrid.SelectedCells[0].RowIndex;
                var itemSel = (ImmunizationView)this.extractorForm.resultsGrid.Rows[index].DataBoundItem;

                if (!this.extractorForm.chkOnlyOnline.Checked)
                {
                    // The offline grid shows code, injection site and route, using the Item2 text
                    // of the MapInjectionSite and MapAdministrationRoute tuples.
                    TopMostMessageBox.Show("Vaccino: " + itemSel.Vaccino.Nome + " Codice: " + itemSel.Vaccino.CodiceCodifa + " \nData Vaccino: " + itemSel.Dato.ToUpper() + " Insieme: " + MapInjectionSite(itemSel.Vaccino).Item2.ToUpper() + " Codice: " + MapAdministrationRoute(itemSel.Vaccino).Item2.ToUpper() + " \nMalattie Protette: ", "Informazioni");
                }
                else
                {
                    TopMostMessageBox.Show(
                        $"Vaccino: {itemSel.NomeVaccino}\nData Vaccino: {itemSel.Dato.ToUpper()}\n",
                        "Informazioni");
                }
            }

            if (this.extractorForm.resultsGrid.Columns[columnIndex].Name.ToLower() == "imgshowerror" && this.extractorForm.chkOnlyOnline.Checked)
            {
              int index = this.extractorForm.resultsGrid.SelectedCells[0].RowIndex;
              ImmunizationView view = (ImmunizationView) this.extractorForm.resultsGrid.Rows[index].DataBoundItem;
              // A row with no operation Id was never submitted. Returning here also skips
              // OpenSelectedPatient below.
              if (string.IsNullOrEmpty(view.Id))
                    return;
                if (TopMostMessageBox.Show("Solo per errori sul precedente invio chiedere al Backoffice\n\nCodice univoco operazione: " + view.Id + "\nInviare la vaccinazione ?", "ATTENZIONE", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                  // Everything after the deletion runs only if DeleteVaccination reports success.
                  if (this.DeleteVaccination(view))
                  {
                    IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(this.extractorForm.ConnectionParams);
                    if (view.Paziente == null)
                    {
                      IPaziente paziente = new PazienteAdapter(this.extractorForm.ConnectionParams).GetPatientFromCF(this.currentUser.IdMw.IdStr, view.CodiceFiscale);
                      view.Paziente = paziente;
                    }
                    if (view.Vaccino == null)
                    {
                      // The vaccine is matched by date as ddMMyyyy against Dato, by dose id, and
                      // by code ignoring case. The first match is kept.
                      List<Vaccino> list = vaccinoAdapter.GetVaccinoByPatient(view.Paziente.IdMw.IdStr, new DateTime?(), TipoEstrazioneVaccino.DaTutti).FindAll(x => x.Data.ToString("ddMMyyyy") == view.Dato.ToString() && x.IdDose == view.IdVaccino && x.IdVaccinoCodifa.ToLower() == view.CodiceVaccino.ToLower());
                      if (list.FirstOrDefault<Vaccino>() != null)
                        view.Vaccino = list.FirstOrDefault<Vaccino>();
                    }
                    // SaveImmunization runs only when a vaccine was found.
                    if (view.Vaccino != null)
                      this.SaveImmunization(view, view.Vaccino, null, true, "");
                    try
                    {
                      Vaccino vaccino = view.Vaccino;
                      // Only the part before the first '|' of the first reason is kept, so
                      // "R1|text" gives "R1".
                      string motivo = vaccino?.MotivoVaccinazione?.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
                      // If no vaccine was found, vaccino is null and this call throws. The empty
                      // catch absorbs that, as it does any adapter error.
                      vaccinoAdapter.SetInformazioniAggiuntiveVaccino(
                        vaccino.IdPazienteMw.IdStr,
                        vaccino.Id,
                        vaccino.SitoInoculo,
                        vaccino.ViaDiSomministrazione,
                        vaccino.CampagnaVaccinale == true ? "true" : "false",
                        vaccino.PercorsoVaccinale == true ? "true" : "false",
                        "",
                        motivo,
                        vaccino.CodicePip,
                        vaccino.CodiceIstatLuogoVaccinazione,
                        vaccino.CodiceDistrettoLuogoVaccinazione,
                        vaccino.Oscurato.GetValueOrDefault());
                    }
                    catch (Exception)
                    {
                    }
                  }
                  // The grid is refreshed after every "Yes", whether or not the deletion
                  // succeeded.
                  this.extractorForm.resultsGrid.Refresh();
                }
            }

            // This runs in both offline and online mode, and after a re-send.
            if (this.extractorForm.resultsGrid.Columns[columnIndex].Name.ToLower() == "imgshowerror")
                this.OpenSelectedPatient();
        }
    }
}
