/*
 * Tests the rapid antigen-test window. The constructor resets one kit row in the host's attribute
 * table and points the national store at a JSON file in temp. Helpers register a doctor with
 * service credentials, patients and tests, and Run starts the regional server on a fixed local
 * port around one window. Send lists, sends and lists again. Tests then check grid columns, the
 * submissions the regional server stored, and the national record read back from the JSON file by
 * its protocol id.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using RegionServices;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>The Campania rapid antigen-test window (MilleExtractor.TestRapidiCovidCampaniaPlugin).</summary>
    public class RapidTestTests
    {
        /// <summary>
        /// The suffix after the colon is part of the name the window is opened with; the last test
        /// uses the same suffix with another project.
        /// </summary>
        private const string Project = "MilleExtractor.TestRapidiCovidCampaniaPlugin:150";
        /// <summary>
        /// Shared by every test in the process, so two codes made in the same clock tick still
        /// differ.
        /// </summary>
        private static int serial;

        public RapidTestTests()
        {
            // Runs from the build output so the window's relative paths resolve there.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Environment.SetEnvironmentVariable("ARMADIOWEB_STORE", Path.Combine(Path.GetTempPath(), "armadioweb-rapidtests.json"));
            // Delete before insert keeps exactly one KIT1 row however many tests run.
            HostDb.Exec("delete from tbl_attributi where tabella = 'tamponi_rapidi' and valore = 'KIT1'");
            HostDb.Exec("insert into tbl_attributi (oid, tabella, attributo, regione, valore) values ('5', 'tamponi_rapidi', 'cod_reg', '150', 'KIT1')");
        }

        private static string Cf(string prefix)
        {
            // Eight clock digits plus a two-digit serial. A six-letter prefix gives 6+10 = 16
            // characters; once the serial passes 99 the result is 17 long and Substring cuts it
            // back to 16.
            string digits = (DateTime.Now.Ticks / 1000 % 100000000).ToString("D8") + (++serial).ToString("D2");
            return (prefix + digits).Substring(0, 16);
        }

        private static string Doctor()
        {
            string user = HostDb.NewUser("Esposito", Cf("SPSMRA"));
            // Stores the username, password and pin the window needs for the web service it sends
            // tests to.
            HostDb.Exec("insert into credenziali (servizio, id_utente, username, password, pincode) values ('RestApi_armadioweb.com', @p0, 'esposito', 'segreta', '1234')", user);
            return user;
        }

        /// <summary>A rapid test registered yesterday at 10:30; the note holds the kit code and the time the result was read.</summary>
        private static string Test(string patient, string code, string note = "KIT1-Panbio\tCOVID-19 Ag\n{0} 10:45")
        {
            // Yesterday at 10:30. In the default note {0} becomes yesterday's date, so the result
            // is read at 10:45 that day, the time the send tests expect.
            DateTime day = DateTime.Today.AddDays(-1).AddHours(10.5);
            // A null note is stored as null rather than formatted; the new test's id is returned
            // as a string.
            return HostDb.Scalar("insert into accertamenti (id_paziente, codice_accertamento, data_registrazione, codice_mw_risultato_fuori_norma, valore_normale) " +
                                 "values (@p0::int, 'TAMPAG', @p1, @p2, @p3) returning id", patient, day, code, note == null ? null : string.Format(note, day.ToString("yyyy-MM-dd"))).ToString();
        }

        private static void Run(string user, Action<frmExtractor, RegionServer> act)
        {
            RegionServer server = RegionServer.Start("http://127.0.0.1:18080/");
            try
            {
                Ui.Run(() => new frmExtractor(user, "medico", "pwd", Project, ""), f =>
                {
                    var form = (frmExtractor)f;
                    // A range starting a week back covers the tests registered yesterday.
                    form.fromDatePicker.Value = DateTime.Now.AddDays(-7);
                    act(form, server);
                });
            }
            finally
            {
                // Stopping in finally frees the fixed port even when an assertion inside the
                // window fails.
                server.Stop();
            }
        }

        private static string[] Column(frmExtractor form, string column)
        {
            return form.resultsGrid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray();
        }

        private static JObject[] Regional(RegionServer server)
        {
            // The server keeps concurrent dictionaries under its keys; these values are the
            // submissions it accepted.
            return ((ConcurrentDictionary<string, JObject>)server.Store[AntigenRoutes.TestsKey]).Values.ToArray();
        }

        private static JToken National(string id)
        {
            // Reads the national store file after a send and picks the one record with this
            // protocol id.
            return JArray.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("ARMADIOWEB_STORE"))).Single(r => (string)r["RequestId"] == id);
        }

        private static void Send(frmExtractor form)
        {
            // Lists the tests, sends them with OK, then lists again so the grid shows the outcome.
            form.btnEstrai_Click(null, null);
            form.btnOk_Click(null, null);
            form.btnEstrai_Click(null, null);
        }

        [Fact]
        public void ListingShowsTheRapidTestsWithTheirResultAndTheRowsWaitingForDeletion()
        {
            string user = Doctor();
            string positive = HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F");
            string negative = HostDb.NewPatient("Verdi", "Luca", Cf("VRDLCU"), user);
            string deleted = HostDb.NewPatient("Greco", "Sara", Cf("GRCSRA"), user, "F");
            Test(positive, "1");
            Test(negative, "0");
            Test(negative, null);
            // the host flags the entry of a test it removed
            HostDb.Exec("insert into cart_immagini (codice, userid, rowid) values (@p0, @p1, 'covid19')", deleted, user);
            HostDb.Exec("insert into allegati (id_paziente, id, pagina, tipo, testo, id_medico, riferimento) values (@p0, 'DatiArmadioWeb', 0, 3, @p1, @p2::int, 'MilleEsaWeb_SCS')", deleted,
                "{\"Data\":[{\"Id\":\"AW999999\",\"CheckData\":\"POSITIVO\",\"CustomData\":\"333 1234567\",\"PatientId\":\"" + deleted + "\",\"ToBeDeleted\":true}]}", user);
            Run(user, (form, server) =>
            {
                form.btnEstrai_Click(null, null);
                // Rows are in surname order. The negative patient's second test, with no result
                // code, adds no row.
                Assert.Equal(new[] { "Bianchi Anna", "Greco Sara", "Verdi Luca" }, Column(form, "Cognome Nome"));
                Assert.Equal(new[] { "POSITIVO", "POSITIVO", "NEGATIVO" }, Column(form, "Esito"));
                Assert.Equal(new[] { "Da_inviare", "Da Eliminare", "Da_inviare" }, Column(form, "Stato"));
                Assert.Equal(new[] { "", "AW999999", "" }, Column(form, "Protocollo MEF"));
                // The stored phone 333 1234567 is shown with the space removed: 3331234567.
                Assert.Equal("3331234567", Column(form, "Telefono")[1]);
                Assert.Equal("Totale test rapidi: 3", form.lblTotali.Text);
            });
        }

        [Fact]
        public void SendingGoesToTheNationalServerThenToTheRegionalServiceWhoseProtocolIsShown()
        {
            string user = Doctor();
            string cf = Cf("BNCNNA");
            string patient = HostDb.NewPatient("Bianchi", "Anna", cf, user, "F");
            Test(patient, "1");
            Run(user, (form, server) =>
            {
                // After one send the row has a national id starting AW and the regional protocol
                // from the server, and it is no longer pending.
                Send(form);
                string id = Column(form, "Protocollo MEF").Single();
                Assert.StartsWith("AW", id);
                Assert.Equal(new[] { "SIN00000001" }, Column(form, "Prot. Sinfonia"));
                Assert.Equal(new[] { "False" }, Column(form, "Da Inviare"));
                // A result code of 1 is sent as 0 in the national record and as P in the regional
                // one.
                Assert.Equal("0", (string)National(id)["Esito"]);

                JObject sent = Regional(server).Single();
                Assert.Equal(cf, (string)sent["cfAssistito"]);
                Assert.Equal(id, (string)sent["protocolloTransazione"]);
                Assert.Equal("P", (string)sent["risultato"]);
                Assert.Equal(5, (int)sent["tipologiaTest"]);
                Assert.Equal("201", (string)sent["aslOperatore"]);
                // Date and time come from the note's second line, as yyyy/MM/dd and HH:mm.
                Assert.Equal(DateTime.Today.AddDays(-1).ToString("yyyy/MM/dd"), (string)sent["dataEsitazioneTest"]);
                Assert.Equal("10:45", (string)sent["oraEsitazioneTest"]);
                // The report PDF is sent base64-encoded.
                Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)sent["pdfReferto"])));
            });
        }

        [Fact]
        public void ATestTheRegionalServiceAlreadyHoldsGetsItsDuplicateAnswer()
        {
            string user = Doctor();
            string patient = HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F");
            Test(patient, "1");
            Run(user, (form, server) =>
            {
                Send(form);
                // the regional protocol is lost locally, so the test goes again
                string state = (string)HostDb.Scalar("select testo from allegati where id_paziente = @p0 and id = 'DatiArmadioWeb'", patient);
                // Nulling the stored regional protocol makes the row pending again. The resend
                // gets the server's duplicate answer, shown as an error, and the server still
                // holds one submission.
                HostDb.Exec("update allegati set testo = @p1 where id_paziente = @p0 and id = 'DatiArmadioWeb'", patient, state.Replace("\"SIN00000001\"", "null"));
                Send(form);
                Assert.Equal(new[] { "Tampone inviato a Sinfonia da altro software" }, Column(form, "Errore"));
                Assert.Equal(new[] { "True" }, Column(form, "Da Inviare"));
                Assert.Single(Regional(server));
            });
        }

        [Fact]
        public void ARefusedTokenShowsTheSendError()
        {
            string user = Doctor();
            string patient = HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F");
            Test(patient, "1");
            Run(user, (form, server) =>
            {
                ((ConcurrentDictionary<string, string>)server.Store[AntigenRoutes.ClientsKey])["mille-campania"] = "altro-segreto";
                Send(form);
                Assert.StartsWith("AW", Column(form, "Protocollo MEF").Single());
                Assert.Equal(new[] { "" }, Column(form, "Prot. Sinfonia"));
                Assert.Equal(new[] { "SINFONIA: Errore nell'invio" }, Column(form, "Errore"));
                Assert.Empty(Regional(server));
            });
        }

        [Fact]
        public void OnlyOnlineListsTheNationalServersTestsAndStampaPrintsTheRows()
        {
            string user = Doctor();
            string cf = Cf("VRDLCU");
            string patient = HostDb.NewPatient("Verdi", "Luca", cf, user);
            Test(patient, "0");
            string page = Path.Combine(Path.GetTempPath(), "MilleExtractor_Stampa.html");
            File.Delete(page);
            Run(user, (form, server) =>
            {
                Send(form);
                string id = Column(form, "Protocollo MEF").Single();
                // With only-online checked, the list comes from the national server and still
                // shows the code, result and id.
                form.chkOnlyOnline.Checked = true;
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { cf }, Column(form, "Codice Fiscale"));
                Assert.Equal(new[] { "NEGATIVO" }, Column(form, "Esito"));
                Assert.Equal(new[] { id }, Column(form, "Protocollo MEF"));
                // Writes the HTML page in temp, deleted before the run, which is read after the
                // window closes.
                form.btnStampa.PerformClick();
            });
            string html = File.ReadAllText(page);
            Assert.Contains(cf, html);
            Assert.Contains("NEGATIVO", html);
        }

        [Fact]
        public void AMissingOrUnknownKitCodeIsNotSentToTheRegionalService()
        {
            string user = Doctor();
            // Three cases follow: a kit code missing from the attribute table, a null note, and a
            // kit line without the dash. None is sent regionally; each shows - and the error.
            Test(HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F"), "1", "KIT9-Ignoto\tCOVID-19 Ag\n{0} 10:45");
            Test(HostDb.NewPatient("Verdi", "Luca", Cf("VRDLCU"), user), "0", null);
            // a kit line without the dash before the kit's name
            Test(HostDb.NewPatient("Neri", "Paolo", Cf("NREPLA"), user), "0", "Panbio\n{0} 10:45");
            Run(user, (form, server) =>
            {
                Send(form);
                Assert.Equal(new[] { "-", "-", "-" }, Column(form, "Prot. Sinfonia"));
                Assert.Equal(new[] { "Non inviabile a Sinfonia", "Non inviabile a Sinfonia", "Non inviabile a Sinfonia" }, Column(form, "Errore"));
                Assert.Empty(Regional(server));
            });
        }

        [Fact]
        public void ANegativeTestWhoseNoteLostItsSecondLineIsSentWithTheRowsDateAndRegistrationTime()
        {
            string user = Doctor();
            string patient = HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F");
            string test = Test(patient, "0");
            Run(user, (form, server) =>
            {
                var clients = (ConcurrentDictionary<string, string>)server.Store[AntigenRoutes.ClientsKey];
                // The first send fails regionally and leaves the test pending. The secret is then
                // restored and the note loses its second line, so the retry uses the row's date
                // and the 10:30 registration time.
                clients["mille-campania"] = "altro-segreto";
                Send(form);
                clients["mille-campania"] = "mille-campania-secret";
                HostDb.Exec("update accertamenti set valore_normale = @p1 where id = @p0::int", test, "KIT1-Panbio\tCOVID-19 Ag");
                Send(form);
                JObject sent = Regional(server).Single();
                Assert.Equal("N", (string)sent["risultato"]);
                Assert.Equal(DateTime.Today.AddDays(-1).ToString("yyyy/MM/dd"), (string)sent["dataEsitazioneTest"]);
                Assert.Equal("10:30", (string)sent["oraEsitazioneTest"]);
                // A result code of 0 becomes 1 in the national record.
                Assert.Equal("1", (string)National((string)sent["protocolloTransazione"])["Esito"]);
            });
        }

        [Fact]
        public void TheHiddenStringTwinStopsAtTheSqlOfTheDeletionEntries()
        {
            string user = Doctor();
            Test(HostDb.NewPatient("Bianchi", "Anna", Cf("BNCNNA"), user, "F"), "1");
            // Opens another project with the same suffix on the same data; listing records a
            // database syntax error near '#' among the messages.
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", "Vaccinations.VaccinationReport:150", ""), f => ((frmExtractor)f).btnEstrai_Click(null, null));
            Assert.Contains(Ui.Messages, m => m.Contains("syntax error at or near \"#\""));
        }
    }
}
