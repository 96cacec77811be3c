/*
 * Fills the extractor's results grid with immunization rows, taken either from local data or from
 * a remote service reached through a library loaded at run time. Init must run first: it keeps the
 * practitioner and main form, then creates and initializes the service object in sist, which the
 * online branch of ExtractAndShowData calls. SetGUI adds grid columns, each bound by name to an
 * ImmunizationView property, and sets a default date range. ExtractAndShowData fills list, sorts
 * it and hands it to the form's binding source, then updates the send and print buttons and the
 * total label.
 */
using Beans;
using Beans.Interface;
using DAO;
using Microsoft.CSharp.RuntimeBinder;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor.DataExtractors;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MilleExtractor
{
    partial class TelbeliaImmunizations : IExtractor
    {
        /// <summary>
        /// Set by ExtractAndShowData only on the local path, where it holds the VacciniExtractor
        /// whose results go to ShowData.
        /// </summary>
        Batching.IIdentityFinder dataExtractor;
        /// <summary>
        /// Keeps the user and form for later calls, then loads the service and initializes it with
        /// the practitioner's fiscal, regional and ASL codes. Any exception from loading or
        /// initializing is caught, and Init simply returns.
        /// </summary>
        public void Init(IUser practitionerUser, frmExtractor mainForm)
        {
            practitioner = practitionerUser;
            mainFrm = mainForm;
            try
            {
                LoadServiceAssembly();
                sist.InizializzaSistTelbelia(practitioner.CodiceFiscale, practitioner.CodiceRegionale, practitioner.CodiceAsl);
            }
            catch (Exception)
            {
                return;
            }


        }

        /// <summary>
        /// Loads SistTelbelia.dll by path and creates SistTelbelia.Main through reflection, so its
        /// members are reached late-bound through sist. Failures are swallowed here, and sist keeps
        /// whatever value it had before the call.
        /// </summary>
        private void LoadServiceAssembly()
        {
            try
            {
                var assembly = Assembly.LoadFrom("SistTelbelia.dll");
                var classType = assembly.GetType("SistTelbelia.Main");
                sist = Activator.CreateInstance(classType);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Columns are bound through DataPropertyName, so each of those values must match an
        /// ImmunizationView property name; the Name values are only the headers shown.
        /// </summary>
        public void SetGUI()
        {

            DataGridViewColumn imageColumn = new DataGridViewImageColumn();
            imageColumn.DataPropertyName = "StatoImg";
            imageColumn.Name = "";
            imageColumn.Width = 50;
            mainFrm.resultsGrid.Columns.Add(imageColumn);
            DataGridViewColumn textColumn = new DataGridViewTextBoxColumn();
            textColumn.DataPropertyName = "DataVaccino";
            textColumn.Name = "Data";
            textColumn.Width = 70;
            mainFrm.resultsGrid.Columns.Add(textColumn);
            DataGridViewColumn textVaccino = new DataGridViewLinkColumn();
            textVaccino.DataPropertyName = "Nome";
            textVaccino.Name = "Cognome Nome";
            textVaccino.Width = 160;
            // The "Cognome Nome" column shows Nome, which ExtractAndShowData fills with the
            // surname followed by the name.
            mainFrm.resultsGrid.Columns.Add(textVaccino);
            textColumn = new DataGridViewTextBoxColumn();
            textColumn.DataPropertyName = "CodiceFiscale";
            textColumn.Name = "Codice Fiscale";
            textColumn.Width = 120;
            mainFrm.resultsGrid.Columns.Add(textColumn);
            textColumn = new DataGridViewTextBoxColumn();
            textColumn.DataPropertyName = "NomeVaccino";
            textColumn.Name = "Vaccino";
            textColumn.Width = 430;
            mainFrm.resultsGrid.Columns.Add(textColumn);
            textColumn = new DataGridViewTextBoxColumn();
            textColumn.DataPropertyName = "Dato";
            textColumn.Name = "Rischio";
            // The "Rischio" header shows Dato, which holds the risk category and condition text
            // built on the online path.
            textColumn.Width = 200;
            textColumn.Visible = true;
            mainFrm.resultsGrid.Columns.Add(textColumn);
            imageColumn = new DataGridViewImageColumn();
            imageColumn.DataPropertyName = "Dettaglio";
            imageColumn.Name = "Dettaglio";
            imageColumn.Width = 50;
            mainFrm.resultsGrid.Columns.Add(imageColumn);
            textColumn = new DataGridViewTextBoxColumn();
            textColumn.DataPropertyName = "Stato";
            textColumn.Name = "Stato";
            textColumn.Width = 70;
            mainFrm.resultsGrid.Columns.Add(textColumn);
            textVaccino = new DataGridViewLinkColumn();
            textVaccino.DataPropertyName = "Id";
            textVaccino.Name = "Id";
            textVaccino.Width = 70;
            mainFrm.resultsGrid.Columns.Add(textVaccino);
            DataGridViewColumn checkColumn = new DataGridViewCheckBoxColumn();
            checkColumn.DataPropertyName = "DaInviare";
            checkColumn.Name = "Da Inviare";
            checkColumn.Width = 70;
            mainFrm.resultsGrid.Columns.Add(checkColumn);
            textColumn = new DataGridViewTextBoxColumn();
            // Error messages are drawn in red.
            textColumn.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            textColumn.DataPropertyName = "Errore";
            textColumn.Name = "Errore";
            textColumn.Width = 300;
            mainFrm.resultsGrid.Columns.Add(textColumn);
            // The default range runs from the first day of the current month to now.
            mainFrm.fromDatePicker.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            mainFrm.toDatePicker.Value = DateTime.Now;


        }
        /// <summary>
        /// With chkOnlyOnline unchecked, rows come from local extraction plus pending deletions
        /// stored as JSON attachments. When it is checked, rows come from the remote service for
        /// the selected patient only. On the local path both date bounds must have values, because
        /// .Value is read without a check; the online path ignores the dates.
        /// </summary>
        public void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA)
        {

            if (!this.mainFrm.chkOnlyOnline.Checked)
            {
                dataExtractor = new VacciniExtractor();
                // Dropping the time of day makes the range cover whole days; for example, a start
                // of 14:30 becomes midnight of the same day.
                DateTime giornoDa = new DateTime(dpDataDa.Value.Year, dpDataDa.Value.Month, dpDataDa.Value.Day);
                DateTime giornoA = new DateTime(dpDataA.Value.Year, dpDataA.Value.Month, dpDataA.Value.Day);
                dataExtractor.FindIdentities(mainFrm.SelectedPatient, practitioner, giornoDa, giornoA);
                ShowData(dataExtractor);
                using (MilleDbStorage adap = new MilleDbStorage(mainFrm.ConnectionParams))
                {
                    DbProviderFactory fact = adap.ProviderFactory;
                    using (DbConnection connection = mainFrm.CreateConnection(fact, mainFrm.ConnectionParams))
                    {
                        using (DbCommand command = connection.CreateCommand())
                        {
                            // Single quotes in the practitioner id are doubled so the value stays
                            // inside one SQL string literal, and a null id becomes an empty
                            // string. Each codice returned is used below both as the attachment id
                            // and as the patient id.
                            command.CommandText ="select codice from cart_immagini where userid = '" + (practitioner.IdMw.IdStr ?? "").Replace("'", "''") + "' and rowid= 'vacpugl'";

                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    JsonReference data = null;
                                    IAllegatiAdapter<Allegato> adapAllegati = new AllegatiAdapter(mainFrm.ConnectionParams);
                                    // Fetches the JSON attachment stored under the 'vacpugl' key
                                    // for that code; if the result is null, data stays null and
                                    // the row is skipped.
                                    var allegatoList = adapAllegati.GetAllegatoByID(reader[0].ToString(), "vacpugl", 0, TipoAllegato.JSON);
                                    if (allegatoList != null)
                                    {

                                        // The error handler marks every deserialization error as
                                        // handled, so malformed JSON yields partial or null data
                                        // instead of throwing.
                                        data = JsonConvert.DeserializeObject<JsonReference>(allegatoList.Testo, new JsonSerializerSettings { Error = (se, ev) => ev.ErrorContext.Handled = true });
                                    }
                                    if (data == null || data.Data == null)
                                        continue;
                                    // Only entries flagged ToBeDeleted that carry an immunization
                                    // id become rows.
                                    var vaccinoEliminare = data.Data.FindAll(d => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId));

                                    foreach (var v in vaccinoEliminare)
                                    {
                                        // The patient is looked up again for each entry, even
                                        // though the code comes from the same reader row.
                                        IPaziente pat = mainFrm.GetPatientAdapter().GetPatientFromId(reader[0].ToString());
                                        // Deletion rows are marked to be sent and have no date or
                                        // detail image.
                                        list.Add(new ImmunizationView
                                        {
                                            StatoImg = mainFrm.imageList1.Images[3],
                                            DataVaccino = "",
                                            Dettaglio = null,
                                            Nome = pat.Cognome + " " + pat.Nome,
                                            CodiceFiscale = pat.CodiceFiscale,
                                            NomeVaccino = v.ImmuDescription,
                                            Id = v.ImmunizationId,
                                            Stato = "Da Eliminare",
                                            DaInviare = true,
                                            Elimina = mainFrm.imageList1.Images[14],
                                            InErrore = false,
                                            StatoVaccino = enStati.Da_eliminare,
                                            Paziente = pat

                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The grid and list are emptied before the remote call so that earlier results
                // neither stay visible nor get merged in.
                mainFrm.ResultsBindingSource.Clear();
                mainFrm.ResultsBindingSource.ResumeBinding();
                list.Clear();
                mainFrm.resultsGrid.DataSource = mainFrm.ResultsBindingSource;
                IPaziente paziente = mainFrm.GetPatientAdapter().GetPatientFromId(mainFrm.SelectedPatient.IdStr);
                // The call goes through dynamic members of sist, so a missing member shows up only
                // at run time, as a binder exception.
                var listaVac = sist.Servizi.GetVaccinazioni(paziente.CodiceFiscale, practitioner.CodiceFiscale, GetTipoErogatore());


                // successo is enumerated dynamically, and each item must expose the fields read
                // below.
                foreach (dynamic vac in listaVac.successo)
                {
                    try
                    {
                        // DoEvents lets the form repaint while the loop runs.
                        Application.DoEvents();
                        list.Add(new ImmunizationView
                        {
                            StatoImg = mainFrm.imageList1.Images[1],
                            DataVaccino = vac.dataSomministrazione,
                            Dettaglio = mainFrm.imageList1.Images[4],
                            Nome = paziente.Cognome + " " + paziente.Nome,
                            CodiceFiscale = paziente.CodiceFiscale,
                            NomeVaccino = string.Format("{0} Lotto {1}", vac.nomeFarmaco, vac.numeroLotto),
                            Dato = string.Format("{0} - {1}", GetDescrizioneRischio("CR" + vac.categoriaRischio), GetDescrizioneRischio("CS" + vac.condizioneRischio)),
                            Id = vac.idVaccinazione,
                            Stato = "Inviato",
                            DaInviare = false,
                            Elimina = mainFrm.imageList1.Images[14],
                            InErrore = false,
                            Paziente = paziente,
                            Vaccino = new VaccinoAdapter(mainFrm.ConnectionParams).GetVaccini(paziente.IdMw.IdStr, null, null, null, null, TipoEstrazioneVaccino.DaTutti, (string)vac.idVaccinazione).FirstOrDefault()
                        });
                    }
                    catch (Exception)
                    {
                        // An error while building one item, such as a missing dynamic member,
                        // skips only that item.
                        continue;
                    }

                }
            }

            // In descending order true sorts above false, so rows in error come first, then rows
            // still to be sent, then the rest, with each group ordered by the surname-and-name
            // text.
            list = list.OrderByDescending(ord => ord.InErrore).ThenByDescending(ord => ord.DaInviare).ThenBy(ord => ord.Nome).ToList();

            mainFrm.ResultsBindingSource.DataSource = list;
            // Send and print are enabled only when there is at least one row.
            mainFrm.btnSend.Enabled = (list.Count > 0) ? true : false;
            mainFrm.lblTotali.Text = "Totale Vaccini: " + list.Count();
            mainFrm.btnStampa.Enabled = (list.Count > 0) ? true : false;

        }
    }
}
