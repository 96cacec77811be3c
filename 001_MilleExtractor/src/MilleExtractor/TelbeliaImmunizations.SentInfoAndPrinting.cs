/*
 * Sends a vaccination's extra details through an adapter and marks its grid row as sent; it also
 * builds an HTML summary page of the extracted list. SetInformazioniVaccino forwards a Vaccino's
 * extra fields with an id supplied by the caller, then updates the ImmunizationView state fields
 * so the row shows as sent. Stampa reads the shared list, the practitioner and the main form's
 * date pickers. It returns a file name stem and passes the page back through an out parameter, or
 * returns empty strings when there is nothing to show or any step fails.
 */
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Utility;

namespace MilleExtractor
{
    internal partial class TelbeliaImmunizations : IExtractor
    {
        /// <summary>
        /// Always returns true when it completes. An adapter exception propagates before any field
        /// of v is touched, so the row keeps its previous state.
        /// </summary>
        private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino, string idVaccino)
        {
            IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(this.mainFrm.ConnectionParams);

            // Takes the text before the first '|' of the first reason, so "A|B" gives "A" and a
            // value without '|' is passed whole. An empty reason list gives "".
            string motivoId = vaccino.MotivoVaccinazione.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";

            // Nullable flags map true to "1" and both false and null to "0". A null Oscurato is
            // sent as false.
            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(
                vaccino.IdPazienteMw.IdStr,
                vaccino.Id,
                vaccino.SitoInoculo,
                vaccino.ViaDiSomministrazione,
                (vaccino.CampagnaVaccinale == true ? "1" : "0"),
                (vaccino.PercorsoVaccinale == true ? "1" : "0"),
                idVaccino,
                motivoId,
                vaccino.CodicePip,
                vaccino.CodiceIstatLuogoVaccinazione,
                vaccino.CodiceDistrettoLuogoVaccinazione,
                vaccino.Oscurato.GetValueOrDefault());

            // The row takes the id passed in and clears its pending and error markers, so it is no
            // longer treated as still to be sent or as failed.
            v.Id = idVaccino;
            v.DaInviare = false;
            // Image index 1 of the main form's image list is the icon used for the sent state.
            v.StatoImg = this.mainFrm.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = "";

            return true;
        }

        public string Stampa(out string htmlPage)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // The out parameter has to be set on every path, including when an exception jumps
                // to the outer catch.
                htmlPage = string.Empty;

                // An empty list shows a warning and yields "" for both the name and the page, so
                // callers should treat "" as nothing produced.
                if (this.list.Count == 0)
                {
                    TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = string.Empty;
                    return "";
                }

                try
                {
                    string cssStyles = @"<style type=""text/css"">
                                      
                                        .tftable {font-size:12px;color:#333333;width:100%;border-width: 1px;border-color: #729ea5;border-collapse: collapse;}
                                        .tftable th {font-size:12px;background-color:#acc8cc;border-width: 1px;padding: 8px;border-style: solid;border-color: #729ea5;text-align:left;}
                                        .tftable tr {background-color:#ffffff;}
                                        .tftable td {font-size:10px;border-width: 1px;padding: 4px;border-style: solid;border-color: #729ea5;}
                                    </style>";

                    List<string> stringheVaccini = new List<string>();
                    string totaleRicette = string.Empty;


                    // The practitioner is cast to IPdsUser. If the cast fails, the outer catch
                    // turns the failure into empty results.
                    string intestazione = @"<p style=""border: 3px; border - style:solid; padding: 1em;"">Dott. " + ((IPdsUser)practitioner).Cognome + " " + ((IPdsUser)practitioner).Nome +
                        "<br>Riepilogo estrazione dal " + this.mainFrm.fromDatePicker.Value.ToShortDateString() +
                        " al " + this.mainFrm.toDatePicker.Value.ToShortDateString() +
                        " - Estrazione del " + DateTime.Now.ToShortDateString() +
                        "</p>";


                    foreach (ImmunizationView v in list)
                    {
                        stringheVaccini.Add(
                            "<tr>"
                                + "<td>" + (v.DaInviare ? "DaInviare" : v.Id) + "</td>"
                                + "<td>" + v.Nome + "</td>"
                                + "<td>" + v.CodiceFiscale + "</td>"
                                + "<td>" + v.NomeVaccino + "</td>"
                            + "</tr>");

                    }

                    if ((stringheVaccini.Count == 0))
                    {
                        TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return "";
                    }

                    totaleRicette = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">Totali: <br/></p>" +
                    "<table class=\"tftable\" border=\"1\">" +
                    "<tr><td>VACCINI: " + this.list.Count.ToString() + "</td><td></td><td></td><td></td></tr>" +
                     "<tr><td></td><td></td><td></td><td></td></tr>" +
                     "</table>";

                    // Sorting the full row strings effectively orders rows by their first cell,
                    // the id or "DaInviare". Aggregate needs at least one row, which the checks
                    // above ensure.
                    string tabellaVaccini = stringheVaccini.OrderBy(riga => riga).Aggregate((tabella, riga) => tabella + riga);
                    
                    htmlPage = "<html>" +
                                "<head>" + "<title>Elenco vaccinazioni</title>" +
                                    cssStyles +
                                "</head>" +
                                "<body style=\"margin: 10px;\">" +
                                    intestazione +
                                    "<table class=\"tftable\" border=\"1\">" +
                                        "<tr>" +
                                            "<th width=\"50px\">Codice Invio</th>" +
                                            "<th width=\"170px\">Paziente</th>" +
                                            "<th  width=\"130px\">Codice Fiscale</th>" +
                                            "<th width=\"110px\">Vaccino</th>" +
                                        "</tr>" +
                                        tabellaVaccini +
                                    "</table>" +
                                    totaleRicette +
                                "</body>" +
                                "</html>";
                }
                catch (Exception e)
                {
                    // The rethrown exception is caught by the outer catch, so the caller receives
                    // empty strings rather than an exception.
                    throw e;
                }

                // The stem has minute resolution, so two prints within the same minute get the
                // same name.
                return "VACCINAZIONI_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
            }
            catch (Exception)
            {
                htmlPage = "";
                return "";
            }
            finally
            {
                // Restores the cursor on every exit, including the early returns.
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
