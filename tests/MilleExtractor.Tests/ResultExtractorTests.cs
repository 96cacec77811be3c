/*
 * Drives the exam-results window end to end for two project strings, ArmadioWeb and RestApi,
 * against the host database reached through HostDb and a portal whose records are kept in a JSON
 * file. Each test seeds a user with credentials, then patients and exams, builds the form and
 * calls btnEstrai_Click (list) and btnOk_Click (send) directly in the order the scenario needs,
 * usually list, send, list again. Assertions read the grid through Column, the patient's
 * DatiArmadioWeb attachment through State and the portal file through Portal. Cf gives each
 * patient and user a fresh tax code, so each test can pick out its own records in the shared
 * store.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>The exam-results window for the patients' portal (PatientResultExtraction.ResultExtractor).</summary>
    public class ResultExtractorTests
    {
        /// <summary>
        /// Of these two strings, only the RestProject tests have an outcome that depends on the
        /// pincode that Doctor stores in the RestApi_armadioweb.com credential row.
        /// </summary>
        private const string Project = "PatientResultExtraction.ResultExtractor:ArmadioWeb";
        private const string RestProject = "PatientResultExtraction.ResultExtractor:RestApi";
        /// <summary>
        /// Counter that Cf appends, so two codes made in the same clock tick still differ; it is
        /// static, so it keeps counting across all tests of the class.
        /// </summary>
        private static int serial;

        /// <summary>
        /// xUnit builds a new instance for every test, so this setup runs again before each one.
        /// </summary>
        public ResultExtractorTests()
        {
            // The program loads dll\PortalePazientiArmadioWeb.dll from its directory; the portal keeps its store in a file.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The file has a fixed name and is never deleted here, so portal records collect
            // across tests and runs; the tests therefore find their own record by RequestId
            // instead of counting records.
            Environment.SetEnvironmentVariable("ARMADIOWEB_STORE", Path.Combine(Path.GetTempPath(), "armadioweb-tests.json"));
        }

        /// <summary>A 16-character tax code unique to this run.</summary>
        private static string Cf(string prefix)
        {
            // Eight digits from the clock plus two from the counter make ten, and a six-letter
            // prefix brings the total to exactly 16: clock part 12345678 and serial 3 give
            // BNCNNA1234567803. Substring only trims when the prefix is longer or the serial
            // passes 99.
            string digits = (DateTime.Now.Ticks / 1000 % 100000000).ToString("D8") + (++serial).ToString("D2");
            return (prefix + digits).Substring(0, 16);
        }

        /// <summary>
        /// Creates a user with one credential row per service name; withPin false stores a null
        /// pincode in the RestApi row, which the PIN test relies on.
        /// </summary>
        private static string Doctor(bool withPin = true)
        {
            string user = HostDb.NewUser("Rossi", Cf("RSSMRA"));
            HostDb.Exec("insert into credenziali (servizio, id_utente, username, password, pincode) values ('Eligibilitacns_armadioweb.com', @p0, 'rossi', 'segreta', null)", user);
            HostDb.Exec("insert into credenziali (servizio, id_utente, username, password, pincode) values ('RestApi_armadioweb.com', @p0, 'rossi', 'segreta', @p1)", user, withPin ? "1234" : null);
            return user;
        }

        private static string Exam(string patient, string code, int daysAgo = 1, string valoreNormale = null)
        {
            return HostDb.Scalar("insert into accertamenti (id_paziente, codice_accertamento, data_registrazione, codice_mw_risultato_fuori_norma, valore_normale) " +
                                 "values (@p0::int, 'COV19AG', now() - make_interval(days => @p2), @p1, @p3) returning id", patient, code, daysAgo, valoreNormale).ToString();
        }

        /// <summary>
        /// The seven-day start keeps the default one-day-old exams in range and leaves out older
        /// ones, such as the 30-day exam of the first test.
        /// </summary>
        private static frmExtractor Open(string user, string project = Project)
        {
            var form = new frmExtractor(user, "medico", "pwd", project, "");
            form.fromDatePicker.Value = DateTime.Now.AddDays(-7);
            return form;
        }

        /// <summary>
        /// Each cell becomes text through Convert.ToString, so booleans compare as "True" or
        /// "False" and an empty cell as an empty string.
        /// </summary>
        private static string[] Column(frmExtractor form, string column)
        {
            return form.resultsGrid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray();
        }

        /// <summary>
        /// Returns the Data array of the patient's DatiArmadioWeb attachment, so a test must have
        /// sent something before it calls this.
        /// </summary>
        private static JArray State(string patient)
        {
            object text = HostDb.Scalar("select testo from allegati where id_paziente = @p0 and id = 'DatiArmadioWeb'", patient);
            return (JArray)JObject.Parse((string)text)["Data"];
        }

        /// <summary>
        /// A missing file counts as an empty portal.
        /// </summary>
        private static JArray Portal()
        {
            string file = Environment.GetEnvironmentVariable("ARMADIOWEB_STORE");
            return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
        }

        [Fact]
        public void ListingShowsTheExamsWithAResultCode()
        {
            string user = Doctor();
            string outOfRange = HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F");
            string withinRange = HostDb.NewPatient("Verdi", "Luca", Cf("VRDLCU"), user);
            // Only two exams are listed: the one without a code and the 30-day-old one fall
            // outside the listing, which gives two rows and "Totali: 2".
            Exam(outOfRange, "1");
            Exam(withinRange, "0");
            Exam(withinRange, null);
            Exam(withinRange, "1", 30);
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "Bianchi Anna", "Verdi Luca" }, Column(form, "Paziente"));
                // Result code 1 is shown as out of range and code 0 as within range.
                Assert.Equal(new[] { "Riferito fuori norma", "Riferito nei limiti" }, Column(form, "Risultato"));
                Assert.Equal(new[] { "True", "True" }, Column(form, "Da inviare"));
                Assert.Equal("Totali: 2", form.lblTotali.Text);
            });
            // Ui.Messages must hold exactly this one entry once the window has run.
            Assert.Equal(new[] { "Estrazione Eleggibilità Certificati Covid" }, Ui.Messages);
        }

        [Fact]
        public void SendingPublishesStoresThePdfAndTheStateAndANewListingShowsThemSent()
        {
            string user = Doctor();
            string cf = Cf("BNCNNA");
            string patient = HostDb.NewPatient("Bianchi", "Anna", cf, user, "F");
            // a normal value of one line without a tab: the defaults are sent
            string exam = Exam(patient, "1", valoreNormale: "Tampone rapido");
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                // The second listing reads the state written by the send, so the row now shows the
                // portal id in Esito and is no longer to be sent.
                form.btnOk_Click(null, null);
                form.btnEstrai_Click(null, null);
                string id = Column(form, "Esito").Single();
                Assert.StartsWith("AW", id);
                Assert.Equal(new[] { "False" }, Column(form, "Da inviare"));

                // The record is found by the id shown in Esito because the shared store also holds
                // records of other tests; result code 1 reaches the portal as Esito "0".
                JToken review = Portal().Single(r => (string)r["RequestId"] == id);
                Assert.Equal(cf, (string)review["CodiceFiscalePaziente"]);
                Assert.Equal("0", (string)review["Esito"]);
                // The single state entry links the portal id to the host exam id through MwId.
                JToken entry = State(patient).Single();
                Assert.Equal(id, (string)entry["Id"]);
                Assert.Equal(exam, (string)entry["MwId"]);
                // The PDF is stored as the attachment whose id is the exam id, with tipo 2, and
                // its file must begin with the PDF header.
                Assert.Equal(2, Convert.ToInt32(HostDb.Scalar("select tipo from allegati where id_paziente = @p0 and id = @p1", patient, exam)));
                string pdf = (string)HostDb.Scalar("select full_path_name from allegati where id_paziente = @p0 and id = @p1", patient, exam);
                Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            });
        }

        [Fact]
        public void ARowMarkedForDeletionIsDeletedAtThePortal()
        {
            string user = Doctor();
            string patient = HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F");
            string exam = Exam(patient, "1");
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                // the host marks the entry when the exam is removed
                HostDb.Exec("delete from accertamenti where id = @p0::int", exam);
                JArray state = State(patient);
                // The entry is marked by rewriting the whole testo with the changed Data array.
                state[0]["ToBeDeleted"] = true;
                HostDb.Exec("update allegati set testo = @p1 where id_paziente = @p0 and id = 'DatiArmadioWeb'", patient, new JObject { ["Data"] = state }.ToString());
                // another attachment of the patient does not list the deletion twice
                HostDb.Exec("insert into allegati (id_paziente, id, tipo, id_medico, riferimento) values (@p0, 'vax', 1, @p1::int, 'MilleVax')", patient, user);
                string id = (string)state[0]["Id"];

                form.btnEstrai_Click(null, null);
                // The only row is the pending deletion, shown by its portal id.
                Assert.Equal(new[] { id }, Column(form, "Esito"));
                form.btnOk_Click(null, null);
                Assert.True((bool)Portal().Single(r => (string)r["RequestId"] == id)["Deleted"]);
                // Once the deletion is sent, both the portal and the state record it, and the next
                // listing has nothing left.
                Assert.True((bool)State(patient).Single()["Deleted"]);
                form.btnEstrai_Click(null, null);
                Assert.Empty(Column(form, "Esito"));
            });
        }

        [Fact]
        public void AnExamThePortalAlreadyHoldsGetsTheAlreadySentNoteAndLeavesTheList()
        {
            string user = Doctor();
            string patient = HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F");
            Exam(patient, "1");
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                // without its state attachment the exam is listed to send again
                HostDb.Exec("delete from allegati where id_paziente = @p0 and id = 'DatiArmadioWeb'", patient);
                form.btnEstrai_Click(null, null);
                // The resend hits an exam the portal already holds: the following listing carries
                // the already-sent note, and the one after it drops the row.
                form.btnOk_Click(null, null);
                form.btnEstrai_Click(null, null);
                Assert.Contains("è già stata inviata", Column(form, "Errore").Single());
                form.btnEstrai_Click(null, null);
                Assert.Empty(Column(form, "Errore"));
            });
        }

        [Fact]
        public void APortalRefusalShowsItsErrorAndKeepsEachExamsState()
        {
            string user = Doctor();
            // NRIPLA is passed as the tax code itself, six characters instead of sixteen, so the
            // portal refuses both exams with the same message.
            string patient = HostDb.NewPatient("Neri", "Paolo", "NRIPLA", user);
            string first = Exam(patient, "0");
            string second = Exam(patient, "1", 2);
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "KO Codice fiscale paziente non valido: NRIPLA", "KO Codice fiscale paziente non valido: NRIPLA" }, Column(form, "Errore"));
                // A refusal leaves both rows still to be sent.
                Assert.Equal(new[] { "True", "True" }, Column(form, "Da inviare"));
            });
            // Each refused exam keeps its own state entry; the ids are sorted as numbers because,
            // as strings, "10" would sort before "9".
            Assert.Equal(new[] { first, second }, State(patient).Select(e => (string)e["MwId"]).OrderBy(i => int.Parse(i)).ToArray());
        }

        [Fact]
        public void OnlyOnlineListsThePortalsRecordsAndStampaPrintsTheRows()
        {
            string user = Doctor();
            string cf = Cf("VRDLCU");
            string patient = HostDb.NewPatient("Verdi", "Luca", cf, user);
            Exam(patient, "0");
            string page = Path.Combine(Path.GetTempPath(), "MilleExtractor_Stampa.html");
            // Deleting the page first proves that the file read below was written by this click.
            File.Delete(page);
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                // With only-online ticked, the listing shows the portal's record, and the code 0
                // exam sent earlier reads as "1".
                form.chkOnlyOnline.Checked = true;
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { cf }, Column(form, "Codice Fiscale"));
                Assert.Equal(new[] { "1" }, Column(form, "Risultato"));
                form.btnStampa.PerformClick();
            });
            string html = File.ReadAllText(page);
            Assert.Contains("<TH>Data</TH>", html);
            // The exam is one day old, so its date in yyyyMMdd form must appear as a table cell of
            // the page.
            Assert.Contains("</td><td>" + DateTime.Now.AddDays(-1).ToString("yyyyMMdd") + "</td><td>", html);
            Assert.Contains(cf, html);
        }

        [Fact]
        public void TheRestClientListsAndSendsWithThePin()
        {
            string user = Doctor();
            string patient = HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F");
            Exam(patient, "1");
            Ui.Run(() => Open(user, RestProject), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "Riferito fuori norma" }, Column(form, "Risultato"));
                form.btnOk_Click(null, null);
                form.btnEstrai_Click(null, null);
                // The RestApi client shows the same result text, and its send also yields an id
                // that starts with AW.
                Assert.StartsWith("AW", Column(form, "Esito").Single());
            });
        }

        [Fact]
        public void WithoutAPinTheRestClientFailsAndTheStoredPasswordIsLocked()
        {
            string user = Doctor(withPin: false);
            Ui.Run(() => Open(user, RestProject), f =>
            {
                var form = (frmExtractor)f;
                form.chkOnlyOnline.Checked = true;
                // With no pincode stored, the online listing must fail: the last entry of
                // Ui.Messages is the PIN error, and the stored RestApi credential is marked
                // bloccata.
                form.btnEstrai_Click(null, null);
            });
            Assert.Equal("PIN non valido", Ui.Messages.Last());
            Assert.Equal(true, HostDb.Scalar("select bloccata from credenziali where servizio = 'RestApi_armadioweb.com' and id_utente = @p0", user));
        }

        [Fact]
        public void APatientWithoutTheStateAttachmentDoesNotStopTheListing()
        {
            string user = Doctor();
            string patient = HostDb.NewPatient("Verdi", "Luca", Cf("VRDLCU"), user);
            Exam(patient, "0");
            // An attachment other than DatiArmadioWeb must not break the state lookup: the patient
            // is still listed, and Ui.Messages holds a single entry.
            HostDb.Exec("insert into allegati (id_paziente, id, pagina, tipo, id_medico, riferimento) values (@p0, 'altro', 0, 1, @p1::int, 'MilleVaxWeb')", patient, user);
            Ui.Run(() => Open(user), f =>
            {
                var form = (frmExtractor)f;
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "Verdi Luca" }, Column(form, "Paziente"));
            });
            Assert.Single(Ui.Messages);
        }
    }
}
