/*
 * Sends immunization doses to a remote registry and handles clicks on the results grid.
 * SubmitVaccine turns a dose's fields into service codes, calls ServiceProxy.InserisciVaccino, and
 * passes a clean reply to SetInformazioniVaccino. Any other outcome marks the bound
 * ImmunizationView row in error and sets DaInviare. GridCellClick chooses its action by column
 * name: a details popup, an online resend, or a selection toggle. The resend runs only after
 * confirmation and a successful TryEliminate; it then reloads the patient and dose and saves them
 * again.
 */
using MilleBridge.Adapter.Interface;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace App.Immunization
{
    internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {

        /// <summary>
        /// Sends one dose to the registry and returns the outcome of SetInformazioniVaccino on
        /// success; any failure marks the row in error (image 2) and returns false.
        /// </summary>
        private bool SubmitVaccine(MilleExtractor.ImmunizationView Item, Beans.Vaccino v, string firstCode, string secondCode, string lot, string lotExpiry, Beans.IPaziente patient, bool forceSend, string sexCode)
        {
            // Result is dynamic and stays null if the call throws; the checks after the try use
            // that null to tell a thrown call from a returned error reply.
            dynamic Result = null;
            var NomeCampagna = "";
            // Only when PregressoCovid is "true" is the campaign name filled, from TamponeCovid as
            // dd/MM/yyyy, e.g. "05/03/2021" becomes "20210305"; an unparsable date leaves it
            // empty.
            if (v.PregressoCovid == "true")
            {
                if (DateTime.TryParseExact(v.TamponeCovid, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime e))
                    NomeCampagna = e.ToString("yyyyMMdd");
            }
            // The region comes from the nation-level default property; when that is null or empty,
            // the current user's CodiceFiscale is sent instead, or "" when that is null too.
            string RegioneStr = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw.default.address.region.name", "NATION_DEFAULT");
            if (string.IsNullOrEmpty(RegioneStr))
            {
                RegioneStr = ((Beans.IPdsUser)currentUser).CodiceFiscale ?? "";
            }
            try
            {
                // The prefixes "01^^^CF^CF" and "02^^^CI^CI" are stripped from the two codes.
                // PregressoCovid "true" is sent as "3" and any other value unchanged. A place of
                // Azienda becomes "2" and any other place "". A missing lot expiry is sent as the
                // default DateTime. An exception while building these arguments or during the call
                // lands in the catch below.
                Result = ServiceProxy.InserisciVaccino(
                    Item.Id,
                    firstCode?.Replace("01^^^CF^CF", ""),
                    secondCode?.Replace("02^^^CI^CI", ""),
                    v.PregressoCovid == "true" ? "3" : v.PregressoCovid,
                    lot,
                    v.Luogo == Beans.LuogoEsecuzioneVaccino.Azienda ? "2" : "",
                    PrimaryCodeMap[v.SitoInoculo],
                    SecondaryCodeMap[v.ViaDiSomministrazione],
                    sexCode,
                    NomeCampagna,
                    patient.CodiceFiscale,
                    v.LottoScadenza.GetValueOrDefault(),
                    RegioneStr,
                    v.CodiceCodifa,
                    extractorForm.username,
                    extractorForm.password
                );
            }
            catch (Exception exc)
            {
                Item.StatoImg = extractorForm.imageList1.Images[2];
                // Errore takes the exception text so the row shows why the send failed, while
                // Result stays null.
                Item.Errore = exc.Message;
                Item.InErrore = true;
            }
            // Success means a non-empty reply with no "ERRORE" in it; an empty reply or one such
            // as "ERRORE x" falls through to the error path.
            if (!string.IsNullOrEmpty(Result) && !((string)Result).Contains("ERRORE"))
            {
                return SetInformazioniVaccino(Item, v, Result);
            }
            // Dettaglio is the error reply with the "MWInteropNA.Vaccino2" text removed; it is
            // null when the call threw.
            string Dettaglio = ((string)Result)?.Replace("MWInteropNA.Vaccino2", "");
            // A null result means the call threw and Errore already holds its message.
            if (Result != null) Item.Errore = "";
            if (!string.IsNullOrEmpty(Dettaglio))
            {
                // This replaces Errore rather than appending to it, so a reply "ERRORE x" gives
                // Errore "\nDetails:ERRORE x".
                Item.Errore = "\nDetails:" + Dettaglio;
            }
            Item.InErrore = true;
            Item.StatoImg = extractorForm.imageList1.Images[2];
            // Both failure paths end here, so a thrown call and an error reply leave the row in
            // the same flagged state.
            Item.DaInviare = true;
            return false;
        }

        /// <summary>
        /// columnIndex picks the column; the row always comes from the first
        /// selected cell.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            var column = extractorForm.resultsGrid.Columns[columnIndex];
            // Column names are compared lowercased, so their case does not matter; the three
            // branches test different names, so one click runs at most one of them.
            if (column.Name.ToLower() == "dettagli")
            {
                var rowIndex = extractorForm.resultsGrid.SelectedCells[0].RowIndex;
                var Item = (MilleExtractor.ImmunizationView)extractorForm.resultsGrid.Rows[rowIndex].DataBoundItem;
                // Offline rows carry a loaded Vaccino, so site and route are shown from the second
                // item of each lookup's tuple; online rows show only NomeVaccino and Dato.
                if (!extractorForm.chkOnlyOnline.Checked)
                {
                    Utility.TopMostMessageBox.Show("Vaccino: " + Item.Vaccino.Nome + "\nCodice: " + Item.Vaccino.CodiceCodifa + "\nSomministrazione: " + Item.Dato.ToUpper() + "\nSito:" + GetInoculationSiteInfo(Item.Vaccino).Item2.ToUpper() + "\nVia:" + GetAdministrationRoute(Item.Vaccino).Item2.ToUpper(), "Dettagli");
                }
                else
                {
                    Utility.TopMostMessageBox.Show("Vaccino: " + Item.NomeVaccino + "\nSomministrazione: " + Item.Dato.ToUpper(), "Dettagli");
                }
            }
            // Resending is offered only in online-only mode; a row with no Id returns before the
            // confirmation prompt.
            if (column.Name.ToLower() == "invia" && extractorForm.chkOnlyOnline.Checked)
            {
                var rowIndex = extractorForm.resultsGrid.SelectedCells[0].RowIndex;
                var Item = (MilleExtractor.ImmunizationView)extractorForm.resultsGrid.Rows[rowIndex].DataBoundItem;
                if (string.IsNullOrEmpty(Item.Id))
                {
                    return;
                }
                if (Utility.TopMostMessageBox.Show("Confermi l'invio di tutti i dati codificati del soggetto identificato con Id:" + Item.Id + "?", "Allineamento immunizzazioni", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The reload and save below run only when TryEliminate returns true; the grid
                    // refresh still runs after any Yes answer.
                    if (TryEliminate(Item))
                    {
                        IVaccinoAdapter<Beans.Vaccino> m_BridgeVaccinoAdapter = new MilleBridge.Adapter.VaccinoAdapter(extractorForm.ConnectionParams);
                        if (Item.Paziente == null)
                        {
                            // A missing patient is fetched by fiscal code under the current user's
                            // Millewin id, so the vaccine lookup below has a patient id to use.
                            Item.Paziente = ((IPatientAdapter<Beans.IPaziente>)new MilleBridge.Adapter.PazienteAdapter(extractorForm.ConnectionParams)).GetPatientFromCF(currentUser.IdMw.IdStr, Item.CodiceFiscale);
                        }
                        if (Item.Vaccino == null)
                        {
                            var vaccines = m_BridgeVaccinoAdapter.GetVaccinoByPatient(Item.Paziente.IdMw.IdStr, null, Beans.TipoEstrazioneVaccino.ANAGRAFICA);
                            // Online rows carry only the registry id, which the dose keeps as its
                            // external id.
                            var matches = vaccines.FindAll(x => x.Id == Item.IdVaccino || x.IdEsterno == Item.Id);
                            // Only the first vaccine that matches is used; with no match
                            // Item.Vaccino stays null.
                            if ((matches != null ? matches.FirstOrDefault() : null) != null)
                            {
                                Item.Vaccino = (matches != null ? matches.FirstOrDefault() : null);
                            }
                        }
                        if (Item.Vaccino != null)
                        {
                            // SaveImmunizationRecord is called only when a dose was resolved.
                            SaveImmunizationRecord(Item, Item.Vaccino, null, true, "");
                        }
                        try
                        {
                            // Motivo is the text before the first '|' of the first reason, so
                            // "A|B" gives "A"; with no reasons it is "". The nullable flags in the
                            // next call map null to "false".
                            var Motivo = Item.Vaccino?.MotivoVaccinazione?.Count > 0 ? Item.Vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
                            // Any exception from this call is swallowed, including one raised when
                            // Item.Vaccino is null, so the grid refresh still happens.
                            m_BridgeVaccinoAdapter.SetInformazioniAggiuntiveVaccino(Item.Vaccino.IdPazienteMw.IdStr, Item.Vaccino.Id, Item.Vaccino.SitoInoculo, Item.Vaccino.ViaDiSomministrazione, Item.Vaccino.CampagnaVaccinale == true ? "true" : "false", Item.Vaccino.PercorsoVaccinale == true ? "true" : "false", "", Motivo, Item.Vaccino.CodicePip, Item.Vaccino.CodiceIstatLuogoVaccinazione, Item.Vaccino.CodiceDistrettoLuogoVaccinazione, Item.Vaccino.Oscurato == true ? true : false);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    extractorForm.resultsGrid.Refresh();
                }
            }
            if (column.Name.ToLower() == "vaccinoselezionato")
            {
                // Unlike the resend branch, this toggle runs whether or not online-only mode is
                // checked.
                toggleSelezionati();
            }
        }

    }
}
