/*
 * Builds a plain-text summary of the loaded immunization rows, and asks a service to remove one
 * row while updating that row's on-screen state. Stampa reads the shared immunizationViews list,
 * the current user and the form's date range, and writes a header, the sorted rows and a total
 * into htmlPage. TryEliminate sends one row's Id and fiscal code, plus the user's fiscal code, to
 * ServiceProxy.Fx5G6Qxldc. It marks the row as eliminated only when the service answers true.
 */
using Beans;
using Utility;
using MilleBridge;
using MilleExtractor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace App.Immunization
{
    partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Returns an empty string when nothing was produced; otherwise it returns a status line
        /// stamped with the current time.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                // The finally block restores the default cursor on every path, including the early
                // returns.
                Cursor.Current = Cursors.WaitCursor;

                htmlPage = string.Empty;
                // With no rows loaded, the user is warned and nothing is built.
                if (immunizationViews.Count == 0)
                {
                    TopMostMessageBox.Show("Nessuna somministrazione da esportare", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    htmlPage = string.Empty;

                    return "";
                }

                try
                {
                    string intestazione_1_D_1 = "message-id=&mbox=<or giu/12/2019 21=56>Date: Wed, 12 Jun 2019 19:56:28 +0100Mime-Version: 1.02From : sender@mail.exampleto : ";
                    List<string> righe = new List<string>();

                    string richiedenteIntestazione = "postazione=" + ((IPdsUser)currentUser).Cognome + " " + ((IPdsUser)currentUser).Nome
                        + "data_PRE=" + extractorForm.fromDatePicker.Value.ToShortDateString()
                        + "data_POST=" + extractorForm.toDatePicker.Value.ToShortDateString()
                        + "data_stampa=" + DateTime.Now.ToShortDateString() + "";
                    foreach (ImmunizationView item in immunizationViews)
                    {
                        // A row no longer to send prints "ESEGUITO" as send status; a row still to
                        // send prints its record Id instead.
                        bool inviato = !item.DaInviare;
                        righe.Add("INVIO=" + (inviato ? "ESEGUITO" : item.Id) + "nome=" + item.Nome + "CF=" + item.CodiceFiscale + "NOME VACCINAZIONE =" + item.NomeVaccino + "");
                    }

                    if (righe.Count == 0)
                    {
                        TopMostMessageBox.Show("Nessun paziente da mandare a fascicolo", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        return "";
                    }

                    string intestazione_1_D_2 = "---------------------- Elenco Vaccinazioni "
                            + "Totali inviate a fascicolo: " + immunizationViews.Count.ToString()
                            + "------------";

                    // Rows are sorted by their full text, so they group by the INVIO value first.
                    // They are then joined with no separator; Aggregate needs at least one row,
                    // which the earlier count check guarantees.
                    var elencoRiep = righe.OrderBy(c => c).Aggregate((s1, s2) => s1 + s2);

                    // Output order: the fixed header, the requester line with the date range, the
                    // rows, then the total line.
                    htmlPage = intestazione_1_D_1 + Environment.NewLine + richiedenteIntestazione + Environment.NewLine + elencoRiep + Environment.NewLine + intestazione_1_D_2;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return "Stato Comunicazione " + DateTime.Now.ToString("dd/ MM/ yyyy    HH: mm: ss ");

            }
            catch (Exception)
            {
                // Any failure, including the one rethrown from the inner block, clears both
                // outputs.
                htmlPage = "";
                return "";
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        private bool TryEliminate(ImmunizationView view)
        {
            dynamic response = null;
            try
            {
                response = ServiceProxy.Fx5G6Qxldc("", "", view.Id, view.CodiceFiscale, ((IPdsUser)currentUser).CodiceFiscale);
            }
            catch (Exception ex)
            {
                // Image index 2 marks the row as failed; response stays null, so the method returns
                // false.
                view.StatoImg = extractorForm.imageList1.Images[2];

                view.Errore = ex.Message;
                view.InErrore = true;
            }
            // Only a response equal to true counts as success; any other answer leaves the row's
            // state as it was.
            if (response == true)
            {
                // On success the row is no longer pending or in error, and Stato shows the enum
                // name.
                view.StatoVaccino = enStati.Eliminato;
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
