/*
 * Exercises the COVID-19 booking window for two domain project strings, checking listings,
 * bookings, deletions, refusals and printouts against the host database and a booking service
 * whose records are kept in the JSON file named by PRENOTAZIONI_STORE. Each test creates a user
 * with two service credentials, patients that also get a vaccinati row, and exams, then drives
 * frmExtractor by calling btnEstrai_Click to list and btnOk_Click to send. Results are read from
 * visible cells with Column, from the bound row objects with Rows, from the patient's
 * MilleExtractor attachment with State and from the store with Bookings.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>The COVID-19 booking window (MilleExtraction.ResultSender).</summary>
    public class ResultSenderTests
    {
        /// <summary>
        /// Only TheOtherDomainBooksThroughTheOtherLibrary uses AslProject, and it expects its
        /// booking in the same store file.
        /// </summary>
        private const string Project = "MilleExtraction.ResultSender:MLELOMBARDIAPARAGON";
        private const string AslProject = "MilleExtraction.ResultSender:ASLMI";
        /// <summary>
        /// Counter for Cf, on the same scheme as the results tests: a six-letter prefix, eight
        /// clock digits and two counter digits make 16 characters.
        /// </summary>
        private static int serial;

        public ResultSenderTests()
        {
            // The program loads Plugin\*.dll from its directory; the booking service keeps its store in a file.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The file name is fixed and is never removed here, so bookings collect across tests;
            // each test finds its own booking by Id or by tax code.
            Environment.SetEnvironmentVariable("PRENOTAZIONI_STORE", Path.Combine(Path.GetTempPath(), "prenotazioni-tests.json"));
        }

        private static string Cf(string prefix)
        {
            string digits = (DateTime.Now.Ticks / 1000 % 100000000).ToString("D8") + (++serial).ToString("D2");
            return (prefix + digits).Substring(0, 16);
        }

        /// <summary>
        /// Only the MWCUPOPER credential carries a pincode.
        /// </summary>
        private static string Doctor()
        {
            string user = HostDb.NewUser("Rossi", Cf("RSSMRA"));
            HostDb.Exec("insert into credenziali (servizio, id_utente, username, password, pincode) values ('MWMLELOMBARDIAPARAGON', @p0, 'rossi', 'segreta', null)", user);
            HostDb.Exec("insert into credenziali (servizio, id_utente, username, password, pincode) values ('MWCUPOPER', @p0, 'rossi', 'segreta', '1234')", user);
            return user;
        }

        /// <summary>
        /// Besides the patient, adds a vaccinati row keyed by the patient id, with
        /// mw_data_invio_app null and the user id as asl; every test creates its patients through
        /// this helper.
        /// </summary>
        private static string Patient(string user, string cf, string cognome = "Bianchi", string nome = "Anna")
        {
            string patient = HostDb.NewPatient(cognome, nome, cf, user);
            HostDb.Exec("insert into vaccinati (id, mw_data_invio_app, asl) values (@p0::int, null, @p1)", patient, user);
            return patient;
        }

        private static string Exam(string patient, string code, int daysAgo = 1, string valoreNormale = null)
        {
            return HostDb.Scalar("insert into accertamenti (id_paziente, codice_accertamento, data_registrazione, codice_mw_risultato_fuori_norma, valore_normale) " +
                                 "values (@p0::int, 'COV19AG', now() - make_interval(days => @p2), @p1, @p3) returning id", patient, code, daysAgo, valoreNormale).ToString();
        }

        /// <summary>
        /// Seven days back covers the default one-day-old exams.
        /// </summary>
        private static frmExtractor Open(string user, string project = Project)
        {
            var form = new frmExtractor(user, "medico", "pwd", project, "");
            form.fromDatePicker.Value = DateTime.Now.AddDays(-7);
            return form;
        }

        private static string[] Column(frmExtractor form, string column)
        {
            return form.resultsGrid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray();
        }

        /// <summary>A property of the rows behind the grid, which shows only some of them.</summary>
        private static string[] Rows(frmExtractor form, string property)
        {
            // Reflection on DataBoundItem reaches values that no column shows, such as
            // StatoDescrizione and Id; an unknown property name makes GetProperty return null and
            // the call throw.
            return form.resultsGrid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.DataBoundItem.GetType().GetProperty(property).GetValue(r.DataBoundItem))).ToArray();
        }

        private static JArray State(string patient)
        {
            // Needs the patient's MilleExtractor attachment, which the tests read only after a
            // send.
            object text = HostDb.Scalar("select testo from allegati where id_paziente = @p0 and id = 'MilleExtractor'", patient);
            return (JArray)JObject.Parse((string)text)["Data"];
        }

        /// <summary>
        /// Sets ToBeDeleted on the first state entry and writes the array back as the whole testo;
        /// a non-null id replaces the entry's service id, so the deletion targets a record the
        /// service does not hold.
        /// </summary>
        private static void MarkForDeletion(string patient, string id = null)
        {
            JArray state = State(patient);
            state[0]["ToBeDeleted"] = true;
            if (id != null)
                state[0]["Id"] = id;
            HostDb.Exec("update allegati set testo = @p1 where id_paziente = @p0 and id = 'MilleExtractor'", patient, new JObject { ["Data"] = state }.ToString());
        }

        private static JArray Bookings()
        {
            string file = Environment.GetEnvironmentVariable("PRENOTAZIONI_STORE");
            // A missing file means no bookings yet.
            return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
        }

        [Fact]
        public void ListingShowsTheExamsWithAResultCodeAsAnswers()
        {
            string user = Doctor();
            string bianchi = Patient(user, Cf("BNCNNA"));
            string verdi = Patient(user, Cf("VRDLCU"), "Verdi", "Luca");
            Exam(bianchi, "1");
            Exam(verdi, "0");
            // The exam without a result code is not listed, so each patient has one row.
            Exam(verdi, null);
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "Bianchi Anna", "Verdi Luca" }, Column(form, "Paziente"));
                // In the bound rows, code 1 becomes NOVAX and code 0 becomes YESVAX.
                Assert.Equal(new[] { "NOVAX", "YESVAX" }, Rows(form, "Risultato"));
                Assert.Equal(new[] { "Da_inviare", "Da_inviare" }, Rows(form, "StatoDescrizione"));
            });
            // Ui.Messages must hold exactly one entry, and it must be the warning text.
            Assert.StartsWith("Attenzione le operazioni", Ui.Messages.Single());
        }

        [Fact]
        public void SendingBooksStoresTheReportAndTheStateAndANewListingShowsThemSent()
        {
            string user = Doctor();
            string cf = Cf("BNCNNA");
            string patient = Patient(user, cf);
            // a normal value of one line: the result only, the date and time from the exam
            string exam = Exam(patient, "1", valoreNormale: "Positivo: antigene");
            string timedCf = Cf("VRDLCU");
            // The second line of this normal value ends in a time, and the booking takes that
            // time, so its DataOra ends in T10:45.
            Exam(Patient(user, timedCf, "Verdi", "Luca"), "1", valoreNormale: "Negativo: antigene\n14/03/2026 Metodo Date10:45");
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                form.btnEstrai_Click(null, null);
                // Both exams are now sent, and the first patient's state id is the booking id,
                // which starts with PR.
                Assert.Equal(new[] { "Inviato", "Inviato" }, Rows(form, "StatoDescrizione"));
                string id = (string)State(patient).Single()["Id"];
                Assert.StartsWith("PR", id);

                JToken booking = Bookings().Single(r => (string)r["Id"] == id);
                Assert.Equal(cf, (string)booking["CodiceFiscalePaziente"]);
                // For code 1 and the normal value "Positivo: antigene", the booking gets Risposta
                // NO and Esito Positivo, the text before the colon, plus a day-month-year time
                // stamp.
                Assert.Equal("NO", (string)booking["Risposta"]);
                Assert.Equal("Positivo", (string)booking["Esito"]);
                Assert.Matches(@"^\d\d-\d\d-\d{4}T\d\d:\d\d$", (string)booking["DataOra"]);
                Assert.EndsWith("T10:45", (string)Bookings().Single(r => (string)r["CodiceFiscalePaziente"] == timedCf)["DataOra"]);
                Assert.Equal(exam, (string)State(patient).Single()["MwId"]);
                // The report is the patient's tipo 2 attachment whose id is the exam id.
                string pdf = (string)HostDb.Scalar("select full_path_name from allegati where id_paziente = @p0 and id = @p1 and tipo = 2", patient, exam);
                Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            });
        }

        [Fact]
        public void ARowWaitingForDeletionIsDeletedAtTheService()
        {
            string user = Doctor();
            string patient = Patient(user, Cf("BNCNNA"));
            string exam = Exam(patient, "1");
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                HostDb.Exec("delete from accertamenti where id = @p0::int", exam);
                MarkForDeletion(patient);
                string id = (string)State(patient)[0]["Id"];

                form.btnEstrai_Click(null, null);
                // After the exam row is removed and its entry marked, the pending deletion is the
                // only row, in state Da_eliminare.
                Assert.Equal(new[] { "Da_eliminare" }, Rows(form, "StatoDescrizione"));
                form.btnOk_Click(null, null);
                // Sending deletes the booking, and the next listing has nothing left.
                Assert.True((bool)Bookings().Single(r => (string)r["Id"] == id)["Deleted"]);
                form.btnEstrai_Click(null, null);
                Assert.Empty(Rows(form, "StatoDescrizione"));
            });
        }

        [Fact]
        public void OnlyOnlineListsTheServicesRecordsAndStampaPrintsTheBookingCode()
        {
            string user = Doctor();
            string cf = Cf("VRDLCU");
            Exam(Patient(user, cf, "Verdi", "Luca"), "0");
            string page = Path.Combine(Path.GetTempPath(), "MilleExtractor_Stampa.html");
            File.Delete(page);
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                // Only-online lists the service's record: the tax code under "Cod. Fiscale", and
                // SI for the code 0 exam.
                form.chkOnlyOnline.Checked = true;
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { cf }, Column(form, "Cod. Fiscale"));
                Assert.Equal(new[] { "SI" }, Rows(form, "Risultato"));
                form.btnStampa.PerformClick();
            });
            string id = (string)Bookings().Single(r => (string)r["CodiceFiscalePaziente"] == cf)["Id"];
            // The printed page starts a table row with the booking id, which is looked up in the
            // store by tax code.
            Assert.Contains("<tr><td>" + id + "</td>", File.ReadAllText(page));
        }

        [Fact]
        public void TheOtherDomainBooksThroughTheOtherLibrary()
        {
            string user = Doctor();
            string cf = Cf("BNCNNA");
            Exam(Patient(user, cf), "1");
            // The ASLMI project also reads code 1 as NOVAX and books an id starting with PR, and
            // exactly one record in the same store carries this tax code.
            Ui.Run(() => Open(user, AslProject), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "NOVAX" }, Rows(form, "Risultato"));
                form.btnOk_Click(null, null);
                form.btnEstrai_Click(null, null);
                Assert.StartsWith("PR", Rows(form, "Id").Single());
            });
            Assert.Single(Bookings(), r => (string)r["CodiceFiscalePaziente"] == cf);
        }

        [Fact]
        public void ASinglePatientListsOnlyTheirExams()
        {
            string user = Doctor();
            string chosen = Patient(user, Cf("BNCNNA"));
            Exam(chosen, "1");
            Exam(Patient(user, Cf("VRDLCU"), "Verdi", "Luca"), "1");
            // The last constructor argument is the chosen patient's id; with radioButton2 checked,
            // only that patient's exam is listed, although the other patient also has one in
            // range.
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", Project, chosen), f =>
            {
                var form = (frmExtractor)f;
                form.radioButton2.Checked = true;
                form.fromDatePicker.Value = DateTime.Now.AddDays(-7);
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "Bianchi Anna" }, Column(form, "Paziente"));
            });
        }

        [Fact]
        public void ARefusalShowsItsMessageAndIsOfferedOnceMore()
        {
            string user = Doctor();
            // NRIPLA is a six-character tax code, so the service refuses both exams with the same
            // 400 note.
            string patient = Patient(user, "NRIPLA", "Neri", "Paolo");
            string first = Exam(patient, "0"), second = Exam(patient, "0", 2);
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                Assert.Equal(new[] { "400 : Bad Request: codice fiscale non valido NRIPLA" }, Column(form, "Note").Distinct());
                // each refused exam keeps its own entry
                Assert.Equal(new[] { first, second }, State(patient).Select(e => (string)e["MwId"]).OrderBy(int.Parse));
                // the next listing shows them closed, the one after leaves them out
                form.btnEstrai_Click(null, null);
                // On the next listing, both rows show the note with |E| appended.
                Assert.Equal(new[] { "400 : Bad Request: codice fiscale non valido NRIPLA |E|" }, Column(form, "Note").Distinct());
                Assert.Equal(2, Column(form, "Note").Length);
                form.btnEstrai_Click(null, null);
                Assert.Empty(Column(form, "Note"));
            });
        }

        [Fact]
        public void ADeletionTheServiceDoesNotKnowCountsAsDeleted()
        {
            string user = Doctor();
            string patient = Patient(user, Cf("BNCNNA"));
            string exam = Exam(patient, "1");
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                HostDb.Exec("delete from accertamenti where id = @p0::int", exam);
                // PR999999 replaces the real booking id, so the service does not hold the record
                // to delete.
                MarkForDeletion(patient, "PR999999");
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                // The service answers 404, yet the row is no longer to be sent, the state entry
                // counts as deleted and the next listing is empty.
                Assert.Equal(new[] { "404 : NOT FOUND" }, Column(form, "Note"));
                Assert.Equal(new[] { "False" }, Column(form, "Da Inv."));
                Assert.True((bool)State(patient).Single()["Deleted"]);
                form.btnEstrai_Click(null, null);
                Assert.Empty(Rows(form, "StatoDescrizione"));
            });
        }
    }
}
