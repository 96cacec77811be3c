/*
 * Handles clicks on the immunization results grid of the host form and turns vaccine site and
 * route codes into coded labels. GridCellClick picks its action from the clicked column's name: it
 * shows details, or deletes a vaccination and then writes its extra data locally, or filters the
 * list on one patient and runs the extraction again. Every action reads the selected row's bound
 * ImmunizationView and works through mainFrm, which must be set first. GetOscuramentoFSE also
 * needs practitioner to be set.
 */
using Beans;
using Beans.Interface;
using Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace MilleExtractor
{
    partial class TelbeliaImmunizations : IExtractor
    {
        dynamic sist = null;

        /// <summary>
        /// Host form that supplies the results grid, the online checkbox, the connection parameters
        /// and the extraction handler.
        /// </summary>
        frmExtractor mainFrm = null;

        /// <summary>
        /// Practitioner whose id filters the authorization lookup in GetOscuramentoFSE.
        /// </summary>
        IUser practitioner = null;

        List<ImmunizationView> list = new List<ImmunizationView>();


        public void GridCellClick(int columnIndex)
        {
            // Names are lowercased before comparing, so the match ignores case. The three checks
            // compare against different names, so a click triggers at most one of them.
            if (mainFrm.resultsGrid.Columns[columnIndex].Name.ToLower() == "dettaglio")
            {
                // The row comes from the first selected cell, not from columnIndex, so at least
                // one cell must be selected or the indexer throws.
                int rowIndex = mainFrm.resultsGrid.SelectedCells[0].RowIndex;
                ImmunizationView item = (ImmunizationView)mainFrm.resultsGrid.Rows[rowIndex].DataBoundItem;
                // When the online checkbox is unchecked, the full local details are built from
                // item.Vaccino. item.Dato must not be null because ToUpper is called on it.
                if (!mainFrm.chkOnlyOnline.Checked)
                {
                    // Only the label (Item2) of each mapping is shown. For example, SitoInoculo
                    // "RD" is shown as "DELTOIDE DESTRO".
                    var output = $"Vaccino: {item.Vaccino.Nome}" +
                        $"\r\nAIC: {item.Vaccino.CodiceCodifa}" +
                        $"\r\nCategoria/Condizione di rischio: {item.Dato.ToUpper()}" +
                        $"\r\nSito di inoculo: {GetInoculo(item.Vaccino).Item2.ToUpper()}" +
                        $"\r\nVia di somministrazione: {GetViaDiSomministrazione(item.Vaccino).Item2.ToUpper()}" +
                        "\r\n";
                    TopMostMessageBox.Show(output, "INFO");
                }
                else
                {
                    // In online mode the message uses only the vaccine name and Dato.
                    var output = $"Vaccino: {item.NomeVaccino}" +
                                      $"\r\n{item.Dato.ToUpper()}\r\n";
                    TopMostMessageBox.Show(output, "INFO");
                }
            }

            // Deleting is offered only in online mode.
            if (mainFrm.resultsGrid.Columns[columnIndex].Name.ToLower() == "id" && mainFrm.chkOnlyOnline.Checked)
            {
                int rowIndex = mainFrm.resultsGrid.SelectedCells[0].RowIndex;
                ImmunizationView item = (ImmunizationView)mainFrm.resultsGrid.Rows[rowIndex].DataBoundItem;
                // Rows with no Id do nothing.
                if (string.IsNullOrEmpty(item.Id)) return;

                if (TopMostMessageBox.Show($"Eliminare la vaccinazione con ID {item.Id}?", "Elimina vaccinazione", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The grid row is deleted online first; only when the registry confirms the
                    // deletion is the extra data below written locally from the same in-memory item,
                    // so it must still hold the values read before deletion.
                    if (EliminaVaccino(item))
                    {
                        #region salva informazioni aggiutive del vaccino
                        try
                        {
                            IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(mainFrm.ConnectionParams);
                            // Only the part before '|' in the first reason is kept. For example,
                            // "X|text" becomes "X", and an empty list gives "".
                            var motivoVaccinazione = item.Vaccino.MotivoVaccinazione.Count > 0 ? item.Vaccino.MotivoVaccinazione[0].Split('|')[0] : "";

                            // The nullable flags become strings: true gives "1", and anything
                            // else, null included, gives "0". A null Oscurato is sent as false.
                            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(
                                item.Vaccino.IdPazienteMw.IdStr,
                                item.Vaccino.Id,
                                item.Vaccino.SitoInoculo,
                                item.Vaccino.ViaDiSomministrazione,
                                item.Vaccino.CampagnaVaccinale == true ? "1" : "0",
                                item.Vaccino.PercorsoVaccinale == true ? "1" : "0",
                                "",
                                motivoVaccinazione,
                                item.Vaccino.CodicePip,
                                item.Vaccino.CodiceIstatLuogoVaccinazione,
                                item.Vaccino.CodiceDistrettoLuogoVaccinazione,
                                item.Vaccino.Oscurato.GetValueOrDefault());
                        }
                        catch (Exception e)
                        {

                        }
                        #endregion
                    }

                    // The grid is redrawn whether or not the deletion succeeded.
                    mainFrm.resultsGrid.Refresh();
                }
            }

            if (mainFrm.resultsGrid.Columns[columnIndex].Name.ToLower() == "cognome nome")
            {
                int rowIndex = mainFrm.resultsGrid.SelectedCells[0].RowIndex;
                ImmunizationView item = (ImmunizationView)mainFrm.resultsGrid.Rows[rowIndex].DataBoundItem;

                if (TopMostMessageBox.Show($"Filtrare la lista sull'assistito {item.Paziente.Cognome} {item.Paziente.Nome}?", "Filtro", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // Sets single-patient mode, labels the radio button with the patient's name,
                    // and then calls the extract handler directly with null sender and arguments.
                    mainFrm.SelectedPatient = item.Paziente.IdMw;
                    mainFrm.radioButton2.Checked = true;
                    mainFrm.radioButton2.Text = item.Paziente.Cognome + " " + item.Paziente.Nome;
                    mainFrm.btnEstrai_Click(null, null);

                }
            }

        }

        /// <summary>
        /// Returns the value of the authorization row for this patient and practitioner: "1" gives
        /// true, and any other value gives false. When several rows match, the last one read wins.
        /// When no row matches, the oscurato argument is returned unchanged, so the caller's value
        /// acts as the default.
        /// </summary>
        private bool GetOscuramentoFSE(ImmunizationView v, bool oscurato)
        {
            using (var db = new MilleDbStorage(mainFrm.ConnectionParams))
            {
                DbProviderFactory factory = db.ProviderFactory;
                using (DbConnection connection = mainFrm.CreateConnection(factory, mainFrm.ConnectionParams))
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT attivata FROM public.autorizzazioni where tipo like 'TELBELIA_fse_2' and  codice = @codice and userid = @userid";
                        DbParameter codiceParam = command.CreateParameter();
                        codiceParam.ParameterName = "@codice";
                        codiceParam.Value = v.Paziente.IdMw.IdStr;
                        command.Parameters.Add(codiceParam);
                        DbParameter userIdParam = command.CreateParameter();
                        userIdParam.ParameterName = "@userid";
                        userIdParam.Value = practitioner.IdMw.IdStr;
                        command.Parameters.Add(userIdParam);
                        using (DbDataReader reader = command.ExecuteReader())
                        {


                            while (reader.Read())
                            {
                                oscurato = (reader[0].ToString() == "1") ? true : false;
                            }
                        }
                    }
                }
            }
            return oscurato;
        }
        /// <summary>
        /// Maps a route code to a (two-digit code, label) pair. "NASINHL" and "ALTRO" both give
        /// "05". An unknown or null code falls back to intramuscular "01".
        /// </summary>
        private static Tuple<string, string> GetViaDiSomministrazione(Vaccino vaccino)
        {
            switch (vaccino.ViaDiSomministrazione)
            {
                case "IM": return new Tuple<string, string>("01", "Intramuscolare");
                case "ID": return new Tuple<string, string>("02", "Intradermica");
                case "SQ": return new Tuple<string, string>("03", "Sottocutanea");
                case "PO": return new Tuple<string, string>("04", "Orale");
                case "NASINHL":
                case "ALTRO": return new Tuple<string, string>("05", "Altra via");
                default: return new Tuple<string, string>("01", "Intramuscolare");
            }

        }


        /// <summary>
        /// Maps a site code to a (two-digit code, label) pair: LD, RD, LT, RT, LG and RG give 01 to
        /// 06, and "ALTRO" gives "07" paired with the label "deltoide sinistro".
        /// </summary>
        private static Tuple<string, string> GetInoculo(Vaccino vaccino)
        {
            switch (vaccino.SitoInoculo)
            {
                case "LD": return new Tuple<string, string>("01", "deltoide sinistro");
                case "RD": return new Tuple<string, string>("02", "deltoide destro");
                case "LT": return new Tuple<string, string>("03", "quadricipite della coscia sinistra");
                case "RT": return new Tuple<string, string>("04", "quadricipite della coscia destra");
                case "LG": return new Tuple<string, string>("05", "gluteo sinistro");
                case "RG": return new Tuple<string, string>("06", "gluteo destro");
                case "ALTRO": return new Tuple<string, string>("07", "deltoide sinistro");
                // Without a known site, the choice falls back on CodiceVaccino: "ai" gives 02, and
                // "ap" or "az" give 01. Any other value gives empty strings, so the details show a
                // blank site.
                default:
                    if (vaccino.CodiceVaccino == "ai") return new Tuple<string, string>("02", "deltoide destro");
                    else if (vaccino.CodiceVaccino == "ap") return new Tuple<string, string>("01", "deltoide sinistro");
                    else if (vaccino.CodiceVaccino == "az") return new Tuple<string, string>("01", "deltoide sinistro");
                    else return new Tuple<string, string>("", "");
            }
        }


        /// <summary>
        /// Tells the caller that this extractor works on one patient at a time.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// Nothing is done after sending, whatever the value of errors.
        /// </summary>
        public void PostSend(bool errors)
        {

        }
    }
}
