/*
 * Fills the immunization results grid for the selected patient from one of two sources, chosen by
 * the form's online-only checkbox. Without it, a VacciniExtractor is run over a date range, then a
 * database query yields patient ids whose immunization attachments are parsed from JSON and become
 * rows flagged for deletion. With it, the grid and list are cleared and a remote call returns
 * vaccination records for the patient, each becoming a row. Both paths then share the same tail:
 * the immunizations field is sorted, rebound to the form's binding source, and the buttons and
 * totals label are updated from it.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Batching;
using MilleExtractor.DataExtractors;
using MilleBridge;
using MilleBridge.Adapter;
using MilleExtractor;
using Newtonsoft.Json;
using StringResources;

namespace Immunization.Extraction
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Rows build up in the immunizations field, which is replaced by a sorted copy at the end,
        /// so anything holding the old list reference no longer sees the grid's data.
        /// </summary>
        public void ExtractAndShowData(DateTime? fromDate, DateTime? toDate)
        {
            // date is a scratch variable reused for each date read below, including the row dates
            // inside both loops.
            DateTime startDate, endDate, date;
            if (!extractorForm.chkOnlyOnline.Checked)
            {
                // In this branch fromDate and toDate must both have values, since .Value throws
                // InvalidOperationException on null. Rebuilding each date from year, month and day
                // keeps only the calendar date, so 14:30 on a given day becomes midnight of that
                // day.
                date = fromDate.Value;
                var startYear = date.Year;
                date = fromDate.Value;
                var startMonth = date.Month;
                date = fromDate.Value;
                startDate = new DateTime(startYear, startMonth, date.Day);
                date = toDate.Value;
                var endYear = date.Year;
                date = toDate.Value;
                var endMonth = date.Month;
                date = toDate.Value;
                endDate = new DateTime(endYear, endMonth, date.Day);
                // The new extractor replaces the dataService field and is loaded before the query
                // runs, so rows added by the loop come after whatever LoadImmunizations leaves in
                // immunizations.
                dataService = new VacciniExtractor();
                dataService.FindIdentities(extractorForm.SelectedPatient, currentUser, startDate, endDate);
                LoadImmunizations(dataService);
                using (MilleDbStorage storage = new MilleDbStorage(extractorForm.ConnectionParams))
                {
                    var factory =
                        storage.ProviderFactory;
                    using (DbConnection connection = extractorForm.CreateConnection(factory,
                               extractorForm.ConnectionParams))
                    {
                        using (DbCommand command = connection.CreateCommand())
                        {
                            // The current user's id string is placed between two fixed text
                            // fragments to form the query, and column 0 of each result row is
                            // later used as a patient id.
                            command.CommandText = unchecked(StringDecoder.GetText(1641700876 + -960771349 ^ 680927023) +
                                                            currentUser.IdMw.IdStr +
                                                            StringDecoder.GetText(-2063351997 - 122480649 ^ 2109114584));
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    JsonReference reference = null;
                                    // A new AllegatiAdapter is created for each result row, and
                                    // the attachment is looked up by that row's patient id with
                                    // type TipoAllegato.Immunization.
                                    Allegato attachment = new AllegatiAdapter(extractorForm.ConnectionParams)
                                        .GetAllegatoByID(reader[0].ToString(),
                                            StringDecoder.GetText(1026082460 ^ 1026074254), 0, TipoAllegato.Immunization);
                                    if (attachment != null)
                                    {
                                        // The error handler delegate is created on first use and
                                        // kept in DelegateCache, so later calls reuse it; JSON
                                        // errors go to OnDeserializeError instead of surfacing
                                        // directly here.
                                        reference = JsonConvert.DeserializeObject<JsonReference>(attachment.Testo,
                                            new JsonSerializerSettings
                                            {
                                                Error =
                                                    ImmunizationExtractor.DelegateCache.ErrorHandler ??=
                                                        ImmunizationExtractor.DelegateCache.Instance.OnDeserializeError
                                            });
                                    }

                                    // A missing attachment, or one the deserialization leaves
                                    // without Data, adds no rows for that patient.
                                    if (reference == null || reference.Data == null)
                                    {
                                        continue;
                                    }
                                    // Only items accepted by the DeletableFilter predicate become
                                    // rows, and the patient is fetched again for each such item.
                                    foreach (JsonImmunization item in reference.Data.FindAll(ImmunizationExtractor.DelegateCache.DeletableFilter ??=
                                                 ImmunizationExtractor.DelegateCache.Instance.IsMarkedForDeletion))
                                    {
                                        var patient = extractorForm.GetPatientAdapter()
                                            .GetPatientFromId(reader[0].ToString());
                                        var list = immunizations;
                                        // These rows take today's date as DataVaccino rather than
                                        // a date from the item, are marked DaInviare, and carry
                                        // the Da_eliminare state.
                                        var view = new ImmunizationView
                                        {
                                            StatoImg = extractorForm.imageList1.Images[3],
                                            DataVaccino =
                                                (date = DateTime.Now).ToShortDateString(),
                                            Dettaglio = null,
                                            Nome = patient.Cognome +
                                                   StringDecoder.GetText(-1863454079 ^ -2138911307 ^ 275721860) +
                                                   patient.Nome,
                                            CodiceFiscale = patient.CodiceFiscale,
                                            NomeVaccino = item.ImmuDescription,
                                            Id = item.ImmunizationId,
                                            Stato = StringDecoder.GetText(-1450788476 >> 3 ^ -181342288),
                                            DaInviare = true,
                                            Elimina = extractorForm.imageList1.Images[14],
                                            InErrore = false,
                                            StatoVaccino = enStati.Da_eliminare,
                                            Paziente = patient
                                        };
                                        list.Add(view);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Clearing the binding source and the list first means a repeated online search
                // starts empty, unlike the offline branch, which appends to what LoadImmunizations
                // leaves.
                extractorForm.ResultsBindingSource.Clear();
                extractorForm.ResultsBindingSource.ResumeBinding();
                immunizations.Clear();
                extractorForm.resultsGrid.DataSource = extractorForm.ResultsBindingSource;
                var patient = extractorForm.GetPatientAdapter()
                    .GetPatientFromId(extractorForm.SelectedPatient.IdStr);
                // The patient's fiscal code, the current user's fiscal code and the form's
                // username and password go to the remote call, whose result is treated as a
                // string.
                var response = dynamicHost.sAEHiWe8dy(patient.CodiceFiscale, currentUser.CodiceFiscale,
                    extractorForm.username, extractorForm.password);
                // A public static string method taking one string is found by name through
                // reflection; when it returns true for the response, nothing is parsed and no rows
                // are added.
                var emptyCheck = typeof(string).GetMethod(StringDecoder.GetText(-665832344 ^ -665842526),
                    new[] {typeof(string)});
                if (!(bool)emptyCheck.Invoke(null, new object[] {(string)response}))
                    foreach (var record in ((DatiVaccinaliExport)JsonConvert
                                 .DeserializeObject<DatiVaccinaliExport>(response,
                                     new JsonSerializerSettings
                                         {NullValueHandling = NullValueHandling.Ignore})).DatiVaccinali)
                    {
                        // A record that throws while its row is built is skipped with its error
                        // shown, and the rest of the list still loads.
                        try
                        {
                            // Pending window messages are processed once per record, so the form
                            // keeps repainting while a long list loads.
                            Application.DoEvents();
                            var hasError = false;
                            var list = immunizations;
                            var view = new ImmunizationView
                            {
                                StatoImg = extractorForm.imageList1.Images[1],
                                DataVaccino = (date = record.DataEffettuazione).ToShortDateString(),
                                Dettaglio = extractorForm.imageList1.Images[4],
                                Nome = patient.Cognome + StringDecoder.GetText(unchecked(-(1784481665)) ^ -1784485425) +
                                       patient.Nome,
                                CodiceFiscale = patient.CodiceFiscale,
                                NomeVaccino = (record.Vaccinazioni?[0]?.DescrizioneVaccinazione) +
                                              StringDecoder.GetText(-196800104 << 3 ^ -1574390322) +
                                              record.DescrizioneNomeCommerciale +
                                              StringDecoder.GetText(-1788264668 << 2 ^ 1436861832) + record.CodiceLotto,
                                Dato = StringDecoder.GetText(-874473187 ^ 875520145),
                                Id = record.IdAssociazione,
                                Stato = StringDecoder.GetText(unchecked(1874045711 - 1509116340) ^ 364927089),
                                DaInviare = false,
                                Elimina = extractorForm.imageList1.Images[14],
                                InErrore = hasError
                            };
                            list.Add(view);
                        }
                        catch (Exception ex)
                        {
                            // Each failing record opens its own message box, so several bad
                            // records give several boxes in a row.
                            Utility.TopMostMessageBox.Show(ex.Message);
                        }
                    }
            }

            // Sorting on a bool in descending order puts true before false, so rows matching
            // HasError come first, then NeedsVaccineUpdate, then IsPendingSend, with ties ordered
            // by ascending fiscal code and then vaccine date; each key delegate is cached in
            // DelegateCache on first use.
            immunizations = immunizations.OrderByDescending(
                    ImmunizationExtractor.DelegateCache.ErrorFilter ??=
                               ImmunizationExtractor.DelegateCache.Instance.HasError)
                .ThenByDescending(ImmunizationExtractor.DelegateCache.NeedsUpdateFilter ??=
                                       ImmunizationExtractor.DelegateCache.Instance.NeedsVaccineUpdate)
                .ThenByDescending(ImmunizationExtractor.DelegateCache.PendingSendFilter ??=
                                       ImmunizationExtractor.DelegateCache.Instance.IsPendingSend)
                .ThenBy(ImmunizationExtractor.DelegateCache.FiscalCodeSelector ??=
                             ImmunizationExtractor.DelegateCache.Instance.GetFiscalCode).ThenBy(
                    ImmunizationExtractor.DelegateCache.VaccineDateSelector ??=
                               ImmunizationExtractor.DelegateCache.Instance.GetVaccineDate).ToList();
            // The binding source must be pointed at the new sorted list, because ToList created a
            // list that it has not seen yet.
            extractorForm.ResultsBindingSource.DataSource = immunizations;
            // Send and print are enabled only when at least one row exists, so an empty result
            // leaves both disabled.
            extractorForm.btnSend.Enabled = immunizations.Count > 0;
            // The label format receives three values: the total row count, the number of rows
            // accepted by NotSentFilter, and the number accepted by SentFlagFilter.
            extractorForm.lblTotali.Text = string.Format(
                StringDecoder.GetText(-665832344 ^ -665842348),
                immunizations.Count().ToString(), immunizations.Count(ImmunizationExtractor.DelegateCache.NotSentFilter ??=
                    ImmunizationExtractor.DelegateCache.Instance
                        .IsNotSent), immunizations.Count(ImmunizationExtractor.DelegateCache
                    .SentFlagFilter ??= ImmunizationExtractor.DelegateCache.Instance.IsMarkedSent));
            extractorForm.btnStampa.Enabled = immunizations.Count > 0;
        }
    }
}
