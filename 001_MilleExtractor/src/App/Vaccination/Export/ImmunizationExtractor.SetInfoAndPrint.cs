/*
 * Writes extra vaccination details through a VaccinoAdapter and marks a grid row as sent, and
 * builds an HTML summary of the rows in immunizationViews for the current user and the form's date
 * range. SetInformazioniVaccino saves one vaccine through the adapter and then updates its
 * ImmunizationView row. Stampa reads the rows, the user and the form's date pickers, and returns
 * the page through an out parameter.
 */
using MilleBridge.Adapter.Interface;
using MilleExtractor;
using MilleBridge.Adapter;
using Beans;
using Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace App.Vaccination.Export
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// The row v is updated only after the adapter call returns, so an exception from the
        /// adapter leaves the row unchanged. Otherwise the method always returns true.
        /// </summary>
        private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino, string idVaccino)
        {
            IVaccinoAdapter<Vaccino> vAdapter = new VaccinoAdapter(extractorForm.ConnectionParams);

            // Only the first MotivoVaccinazione entry is used, cut at the first '|': "A01|Descr"
            // gives "A01". An empty list gives "".
            string motivoVaccino = (vaccino.MotivoVaccinazione.Count > 0) ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";

            // The campaign and pathway flags are sent as "1" when true and "0" otherwise.
            // idVaccino is passed to the adapter and also becomes the row's Id.
            vAdapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, (vaccino.CampagnaVaccinale == true ? "1" : "0"), (vaccino.PercorsoVaccinale == true ? "1" : "0"), idVaccino, motivoVaccino, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato == true ? true : false);
            v.Id = idVaccino;
            v.DaInviare = false;
            // Icon, StatoVaccino and its text form in Stato are set together so the row shows the
            // Inviato state. The error fields are cleared at the same time.
            v.StatoImg = extractorForm.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = "";

            return true;
        }

        /// <summary>
        /// The page comes back in htmlPage, and the return value is a separate timestamp line. When
        /// the grid is empty or any step throws, both are "".
        /// </summary>
        public string Stampa(out string htmlPage)
        {

            try
            {
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // htmlPage is an out parameter, so it is set before any return.
                htmlPage = string.Empty;

                if (immunizationViews.Count == 0)
                {
                    TopMostMessageBox.Show("Nessuna vaccinazione presente in griglia", "Avviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    htmlPage = string.Empty;
                    return "";
                }
                else
                {
                    try
                    {
                        string htmlBegin = string.Empty;
                        string _totaleVaccinazioni;
                        List<string> elencoAnagraficheVaccinazioni = new List<string>();

                        //dati medico
                        string _medico = "Medico: " + ((IPdsUser)currentUser).Cognome + " "
                                + ((IPdsUser)currentUser).Nome
                                + " per il periodo: dal " + extractorForm.fromDatePicker.Value.ToShortDateString()
                                + " al " + extractorForm.toDatePicker.Value.ToShortDateString()
                                + " \r\nIl: " + DateTime.Now.ToShortDateString()
                                + ", sono state rilevate ed inviate le seguenti vaccinazioni:";

                        // Each grid row gives one line. A row still marked DaInviare shows an
                        // empty ID.
                        foreach (var vov in immunizationViews)
                        {
                            bool vovDaInviare = vov.DaInviare;
                            elencoAnagraficheVaccinazioni.Add(
                            "<br>ID: " + (vovDaInviare ? "" : vov.Id)
                            + " - Cognome Nome: " + vov.Nome
                            + " - Os: " + vov.CodiceFiscale
                            + " - Vaccino: " + vov.NomeVaccino
                            + StringResources.StringDecoder.GetText(824046174 ^ 824031828)
                            );
                        }

                        if (elencoAnagraficheVaccinazioni.Count == 0)
                        {
                            TopMostMessageBox.Show("Nessuna Vaccinazione presente in griglia", "Avviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return "";
                        }

                        _totaleVaccinazioni = "<br>Totale Vaccinazioni: " + immunizationViews.Count.ToString() + " <br>";

                        // Lines sort as whole strings starting "<br>ID: ", so a line with an empty
                        // ID (next char a space) sorts before "<br>ID: 123". Aggregate adds
                        // another "<br>" between lines. The list is never empty here, because it
                        // has one entry per grid row.
                        string _elencoVaccinazioni = elencoAnagraficheVaccinazioni.OrderBy(o => o.ToString())
                                                          .Aggregate((input, vov) => input + "<br>" + vov);

                        // Fixed text fragments from StringResources surround the doctor header,
                        // the sorted list and the total. htmlBegin is still empty, so it adds
                        // nothing.
                        htmlPage = StringResources.StringDecoder.GetText(unchecked(563496963 + 1941682983) ^ -1789768972)
                                + htmlBegin
                                + StringResources.StringDecoder.GetText(1104297842 ^ 1104311628)
                                + _medico
                                + StringResources.StringDecoder.GetText(175299035 ^ 175280979)
                                + _elencoVaccinazioni
                                + StringResources.StringDecoder.GetText(2002574487 ^ 2002556795)
                                + _totaleVaccinazioni
                                + StringResources.StringDecoder.GetText(-1036671920 ^ -1036654512);

                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
                return "<br>" + DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            }
            catch (Exception)
            {

                // Any exception, including one thrown again by the inner block, ends here with no
                // message. The result is the same as for an empty grid.
                htmlPage = "";
                return "";
            }
            finally
            {
                // Runs on every path, including the early returns, so the wait cursor is always
                // reset.
                Cursor.Current = System.Windows.Forms.Cursors.Default;
            }

        }

    }

}
