/*
 * Handles three actions on the rows of the immunization list, each kept as an ImmunizationView.
 * SetInformazioniVaccino sends a vaccination's extra details through a VaccinoAdapter and marks
 * its row as sent. Stampa builds an HTML summary of every row for the current patient and the date
 * range on the form. DeleteVaccination calls the remote delete and marks the row as deleted. All
 * three take credentials, status images and date pickers from extractorForm and the patient from
 * currentUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Windows.Forms;
using RestSharp;
using System.Data;
using Beans;
using System.Runtime;
using Utility;

namespace Immunization.Extraction
{
    partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        private bool SetInformazioniVaccino(MilleExtractor.ImmunizationView view, Vaccino vaccino, string idVaccino)
        {
            MilleBridge.Adapter.Interface.IVaccinoAdapter<Vaccino> vaccinoAdapter = new MilleBridge.Adapter.VaccinoAdapter(extractorForm.ConnectionParams);

            // Only the first reason is sent, cut at its first '|': "A|B" becomes "A", and an empty
            // list sends "".
            var motiviAsString = vaccino.MotivoVaccinazione.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";


            // The flags go as "1" or "0", with null counting as "0"; a null Oscurato is sent as
            // false. Any exception from the adapter passes up to the caller.
            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(
                vaccino.IdPazienteMw.IdStr
                , vaccino.Id
                , vaccino.SitoInoculo
                , vaccino.ViaDiSomministrazione
                , vaccino.CampagnaVaccinale == true ? "1" : "0"
                , vaccino.PercorsoVaccinale == true ? "1" : "0"
                , idVaccino
                , motiviAsString
                , vaccino.CodicePip
                , vaccino.CodiceIstatLuogoVaccinazione
                , vaccino.CodiceDistrettoLuogoVaccinazione
                , vaccino.Oscurato.GetValueOrDefault()
                );

            // The row takes the id it was given, status image 1 and state Inviato, and its error
            // is cleared; whenever the adapter call returns, the method returns true.
            view.Id = idVaccino;
            view.DaInviare = false;
            view.StatoImg = extractorForm.imageList1.Images[1];
            view.StatoVaccino = MilleExtractor.enStati.Inviato;
            view.Stato = view.StatoVaccino.ToString();
            view.InErrore = false;
            view.Errore = "";
            return true;
        }

        /// <summary>
        /// Returns a time-stamped status message and puts the page in htmlPage; with no rows, or on
        /// any exception, both are empty.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = String.Empty;
                if (this.immunizations.Count == 0)
                {
                    TopMostMessageBox.Show("Non ci sono vaccinazioni da esportare, per cui non è possibile produrre alcun riepilogo", "Riepilogo HTML", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = String.Empty;
                    return "";

                }
                try
                {
                    string title = "MilleExtractor - Riepilogo";
                    List<string> righe = new List<string>();
                    string headers = "Paziente: <b>" + this.currentUser.Cognome + " " + this.currentUser.Nome + "</b><br>Periodo Selezionato: Dal <b>" + extractorForm.fromDatePicker.Value.ToShortDateString() + "</b> Al <b>" + extractorForm.toDatePicker.Value.ToShortDateString() + "</b><br>Estrazione del giorno <b>" + DateTime.Now.ToShortDateString() + "</b>";
                    foreach (MilleExtractor.ImmunizationView view in this.immunizations)
                    {
                        bool daInviare = view.DaInviare;
                        righe.Add("<tr class=notitle><td>" + (daInviare ? "Nuova Immunizzazione" : view.Id) + "</td><td>" + view.Nome + "</td><td>" + view.CodiceFiscale + "</td><td>" + view.NomeVaccino + "</td></tr>");
                    }
                    if (righe.Count == 0)
                    {
                        TopMostMessageBox.Show("Non ho trovato alcuna vaccinazione per il periodo selezionato", "Riepilogo HTML", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return "";
                    }
                    string countRows = "<tr class=notitle><td colspan=4>Trovate " + immunizations.Count.ToString() + " righe</tr>";
                    // The rows are sorted as strings, but Aggregate puts each next row in front of
                    // the total: A, B, C becomes "CBA", so the table lists rows in descending
                    // order.
                    string tbl = righe.OrderBy(k => k).Aggregate((kk, tot) => tot + kk);
                    htmlPage = "<!DOCTYPE html><html><head><title>" + title + "</title><style>*{padding: 0px;}.title, .notitle{text-align: left;padding: 2px 7px;border: solid 1px black;font-size: 9pt;font-family: arial;}.title{background-color : lightgray;}.notitle:nth-child(odd) {background-color : lightyellow;}.notitle:nth-child(even) {background-color : white;}body{text-align : center;font-size : 12pt;font-family: arial;}table{border-collpase:collpase;width : 950px;}tr{height : 15px;} p{font-size : 7pt;} ul{font-size: 8pt;st list-style-type:none;text-align: left;}</style></head><body><p>" + headers + "</p><table id=riepilogo>" + tbl + countRows + "</table></body></html>";
                }
                catch (Exception ex)
                {
                    // The rethrow reaches the outer catch, which turns any failure into empty
                    // results.
                    throw ex;
                }
                return "Il riepilogo è stato generato il " + DateTime.Now.ToString("dddd d, \\alle ore H:mm");

            }
            catch (Exception) { htmlPage = ""; return ""; }
            finally
            {
                // Runs on every path, including the early returns, so the wait cursor never stays
                // on.
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Returns true only when the service answers true; the row then gets state Eliminato and
        /// its error is cleared.
        /// </summary>
        private bool DeleteVaccination(MilleExtractor.ImmunizationView view)
        {
            dynamic ret = null;
            try
            {
                // A null patient fiscal code is sent as an empty string.
                ret = this.dynamicHost.EliminaVaccinazione(extractorForm.username, extractorForm.password, view.Id, view.CodiceFiscale, this.currentUser.CodiceFiscale??"", this.currentUser.CodiceAsl);
            }
            catch (Exception ex)
            {
                // A failed call marks the row with error image 2 and the message; ret stays null,
                // so the method returns false.
                view.StatoImg = extractorForm.imageList1.Images[2];

                view.Errore = ex.Message;
                view.InErrore = true;
            }
            // A call that returns anything other than true leaves the row unchanged.
            if (ret == true)
            {

                view.StatoVaccino = MilleExtractor.enStati.Eliminato;
                view.DaInviare = false;

                view.InErrore = false;
                view.Errore = "";
                view.Stato = view.StatoVaccino.ToString();


                return true;
            }

            return false;
        }
    }
}
