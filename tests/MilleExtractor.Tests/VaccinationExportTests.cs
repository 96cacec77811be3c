/*
 * Tests of the vaccination export window frmExtractor against the database. Each test inserts a
 * doctor, a patient and vaccine doses through HostDb. It then opens the window with Extract, which
 * fills the result grid for the last 30 days. Afterwards it checks the grid rows read back as
 * ImmunizationView, the totals label and, where relevant, the tables. The send state of a dose is
 * driven by a JSON history stored in allegati, and the associated vaccines text by the
 * cat_rischio, vaccin1, codifica and vaccino_ass tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>The vaccination export window (project App.Vaccination.Export.ImmunizationExtractor).</summary>
    public class VaccinationExportTests
    {
        private const string Project = "App.Vaccination.Export.ImmunizationExtractor";
        /// <summary>
        /// Two days ago at 10:00, inside the 30-day range that Extract selects, so doses given at
        /// this time and a few hours later are listed.
        /// </summary>
        private static readonly DateTime Given = DateTime.Today.AddDays(-2).AddHours(10);

        /// <summary>
        /// Inserts one dose with name Vax, lot L1, code AIC1 and fornito_da_asl true, and returns
        /// its id as a string. A null catRischio stores no risk category.
        /// </summary>
        private static string Dose(string patient, string user, string code, DateTime given, string catRischio = null)
        {
            return HostDb.Scalar("insert into vaccini (id_paziente, id_medico, codice_vaccino, nome, descrizione, lotto, data_esecuzione, " +
                                 "codice_codifa, codice_cat_rischio, fornito_da_asl) values (@p0::int, @p1::int, @p2, 'Vax', 'Tetra', 'L1', @p3, 'AIC1', @p4, true) returning id",
                patient, user, code, given, catRischio).ToString();
        }

        /// <summary>Opens the window for the patient, lists the doses of the last month and hands over the window.</summary>
        private static void Extract(string user, string patient, Action<frmExtractor> after)
        {
            Utility.DatiGlobali.getInstance().SetIDUtente(user);
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", Project, patient), f =>
            {
                var form = (frmExtractor)f;
                // With radioButton2 ticked and the pickers set from 30 days ago to today, a dose
                // given at Given is inside the range and a 90-day-old dose is outside it.
                form.radioButton2.Checked = true;
                form.fromDatePicker.Value = DateTime.Today.AddDays(-30);
                form.toDatePicker.Value = DateTime.Today;
                form.btnEstrai_Click(null, null);
                after(form);
            });
            // Any message box shown during the whole run fails the test, since Ui.Messages
            // collects their texts.
            Assert.Empty(Ui.Messages);
        }

        private static List<ImmunizationView> Rows(frmExtractor form)
        {
            // Each grid row is bound to an ImmunizationView, so DataBoundItem yields the object
            // behind each row, in grid order.
            return form.resultsGrid.Rows.Cast<DataGridViewRow>().Select(r => (ImmunizationView)r.DataBoundItem).ToList();
        }

        [Fact]
        public void EstraiListsTheDosesOfTheTickedKindsWithStateAndTotal()
        {
            string user = HostDb.NewUser();
            string patient = HostDb.NewPatient("Bianchi", "Anna", "BNCNNA50C44H501X", user, "F");
            // XXXX and the 90-day-old dose are expected to be left out, the first by its code and
            // the second by the date range. The other four keep their insertion order.
            foreach (string code in new[] { "0005", "001Q", "CO01", "AHZ0", "XXXX" })
                Dose(patient, user, code, Given);
            Dose(patient, user, "0005", DateTime.Today.AddDays(-90));

            Extract(user, patient, form =>
            {
                Assert.Equal(new[] { "0005", "001Q", "CO01", "AHZ0" }, Rows(form).Select(r => r.Vaccino.CodiceVaccino));
                Assert.All(Rows(form), r => Assert.Equal("Da_inviare", r.Stato));
                // Nome is expected as the patient's cognome followed by nome.
                Assert.Equal("Bianchi Anna", Rows(form)[0].Nome);
                Assert.Equal("Totali: 4 - Da inviare: 4 - Inviati: 0", form.lblTotali.Text);

                // Unticking chkCovid and extracting again drops only the CO01 dose, so all three
                // label counts fall from 4 to 3 where they counted it.
                form.chkCovid.Checked = false;
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "0005", "001Q", "AHZ0" }, Rows(form).Select(r => r.Vaccino.CodiceVaccino));
                Assert.Equal("Totali: 3 - Da inviare: 3 - Inviati: 0", form.lblTotali.Text);
            });
        }

        [Fact]
        public void InviaStopsBeforeTheRegistryAndStoresNothing()
        {
            string user = HostDb.NewUser();
            string patient = HostDb.NewPatient("Verdi", "Carlo", "VRDCRL40A01H501Z", user);
            string dose = Dose(patient, user, "0005", Given);

            Extract(user, patient, form =>
            {
                // After pressing the send button, the dose stays Da_inviare, no allegati row is
                // written for the patient, and the dose's id_esterno stays NULL.
                form.btnOk_Click(null, null);
                Assert.Equal(enStati.Da_inviare, Rows(form).Single().StatoVaccino);
            });
            Assert.Equal(0L, HostDb.Scalar("select count(*) from allegati where id_paziente = @p0", patient));
            Assert.Equal(DBNull.Value, HostDb.Scalar("select id_esterno from vaccini where id = @p0::int", dose));
        }

        /// <summary>
        /// Builds a history entry for a dose, where MwId is the dose id and ImmunizationId is what
        /// the row later shows as Id. ImmuCheckData joins with | the given time, with milliseconds
        /// and offset, and the AIC1 code, true flag and L1 lot that Dose stores.
        /// </summary>
        private static JsonImmunization Entry(string id, string dose, string patient, string user, DateTime given)
        {
            return new JsonImmunization
            {
                ImmunizationId = id, MwId = dose, PatientId = patient, IdUtente = int.Parse(user),
                ImmuCheckData = string.Format("{0:yyyy-MM-ddTHH:mm:ss.fffzzzz}|AIC1||True|L1||", given)
            };
        }

        [Fact]
        public void TheSendStateComesFromTheHistoryEntriesOfTheDose()
        {
            string user = HostDb.NewUser();
            string patient = HostDb.NewPatient("Neri", "Luca", "NRELCU45B02H501Y", user);
            string sent = Dose(patient, user, "0005", Given);
            string edited = Dose(patient, user, "001Q", Given.AddHours(1));
            string updated = Dose(patient, user, "CO01", Given.AddHours(2));
            // R1 matches the sent dose at its own time, while R2 carries Given although the edited
            // dose was given an hour later. R3 appears twice for the updated dose, once with Given
            // and once with its own time.
            var history = new JsonReference
            {
                Data = new List<JsonImmunization>
                {
                    Entry("R1", sent, patient, user, Given),
                    Entry("R2", edited, patient, user, Given),
                    Entry("R3", updated, patient, user, Given),
                    Entry("R3", updated, patient, user, Given.AddHours(2)),
                }
            };
            // The history is stored as JSON in allegati for the patient under id VACCINAZIONE,
            // page 0, type 1.
            HostDb.Exec("insert into allegati (id_paziente, id, pagina, tipo, testo) values (@p0, 'VACCINAZIONE', 0, 1, @p1)",
                patient, JsonConvert.SerializeObject(history));

            Extract(user, patient, form =>
            {
                Func<string, ImmunizationView> row = id => Rows(form).Single(r => r.Vaccino.Id == id);
                // Expected: the matching dose is Inviato and not to send, and the dose with a
                // different time is Da_aggiornare. The dose with two entries, one matching, is
                // still Da_aggiornare. The label counts both Da_aggiornare rows as to send.
                Assert.Equal(new object[] { enStati.Inviato, false, "R1" }, new object[] { row(sent).StatoVaccino, row(sent).DaInviare, row(sent).Id });
                Assert.Equal(new object[] { enStati.Da_aggiornare, true, "R2" }, new object[] { row(edited).StatoVaccino, row(edited).DaInviare, row(edited).Id });
                Assert.Equal(new object[] { enStati.Da_aggiornare, true, "R3" }, new object[] { row(updated).StatoVaccino, row(updated).DaInviare, row(updated).Id });
                Assert.Equal("Totali: 3 - Da inviare: 2 - Inviati: 1", form.lblTotali.Text);

                // a history that cannot be read lists the doses as not sent
                HostDb.Exec("update allegati set testo = '{\"Data\":[{\"IdUtente\":\"x\"}' where id_paziente = @p0 and id = 'VACCINAZIONE'", patient);
                // Truncated JSON with a non-numeric IdUtente still lists all three doses, each as
                // Da_inviare, and, as Extract checks afterwards, shows no message box.
                form.btnEstrai_Click(null, null);
                Assert.All(Rows(form), r => Assert.Equal(enStati.Da_inviare, r.StatoVaccino));
                Assert.Equal(3, Rows(form).Count);
            });
        }

        [Fact]
        public void TheAssociatedVaccinesComeFromTheRiskCategoryOrTheDoseCodes()
        {
            string user = HostDb.NewUser();
            string patient = HostDb.NewPatient("Gialli", "Sara", "GLLSRA55C41H501W", user, "F");
            // One dose takes its associated vaccines from risk category T9; the other has no
            // category and takes them from codes.
            string bySentinel = Dose(patient, user, "0005", Given, "T9");
            string byCodes = Dose(patient, user, "0005", Given.AddHours(1));
            HostDb.Exec("insert into cat_rischio (codice, sentinella) values ('T9', 'INFQIV')");
            // The vaccin1 row for the second dose holds AQ12Q34, which contains Q12, named by the
            // codifica row under code 0005, and Q34, named by the vaccino_ass row.
            HostDb.Exec("insert into vaccin1 (id, codice) values (@p0, 'AQ12Q34')", byCodes);
            HostDb.Exec("insert into codifica (codcodifa, codice, nome, indfar) values ('0005', 'Q12', 'Diabete', 'POSE DIAB')");
            HostDb.Exec("insert into vaccino_ass (codice, descrizione) values ('Q34', 'Cardiopatia')");

            Extract(user, patient, form =>
            {
                // Sentinella INFQIV is expected in Dato as INF QIV, and the code-based text lists
                // Cardiopatia before Diabete.
                Assert.Equal("INF QIV", Rows(form).Single(r => r.Vaccino.Id == bySentinel).Dato);
                Assert.Equal("Cardiopatia Diabete", Rows(form).Single(r => r.Vaccino.Id == byCodes).Dato);
            });
        }
    }
}
