/*
 * Tests the protocol and therapy-plan extractors against local regional plan services. A class
 * fixture builds a client certificate with a shell script and starts the server on the host of a
 * URL read from the program's regional settings. Each test posts plans for a new patient, opens
 * the window on one project and checks the grid, totals label, written PDF files and messages.
 * Grid clicks go through the grid's protected OnCellClick by reflection, so the form's own cell
 * handler runs. Deletes are answered through Ui.Answers for confirmation boxes and the Reason
 * callback for the reason dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RegionServices;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>
    /// The regional plan services on the address of the settings the program reads, with a
    /// throwaway client certificate made by stubs/RegionServices/make-certs.sh (openssl).
    /// </summary>
    public class PlanServices : IDisposable
    {
        /// <summary>
        /// Scheme, host and port of the configured plans URL, with a trailing slash; every request
        /// path is appended to it.
        /// </summary>
        public readonly string BaseUrl;
        private readonly RegionServer server;

        public PlanServices()
        {
            // The server listens where the program's own settings point, so the window and the
            // server meet on the same authority.
            var url = new Uri(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("URLBEIDESIDERATI_PS", "PAZIENTI", ""));
            BaseUrl = url.GetLeftPart(UriPartial.Authority) + "/";
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent folders from the build output until one holds the certificate script.
            while (!File.Exists(Path.Combine(dir, "stubs/RegionServices/make-certs.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            // Each argument is wrapped in single quotes so paths with spaces stay one argument.
            // The script gets the program's root folder, the working directory, the certificate
            // folder and the startup path.
            var make = Process.Start(new ProcessStartInfo("bash", string.Join(" ", new[]
            {
                Path.Combine(dir, "stubs/RegionServices/make-certs.sh"), Utility.GenericUtils.ROOTFOLDER,
                Environment.CurrentDirectory, Path.GetDirectoryName(ProtocolRoutes.CertificateFile), Application.StartupPath,
            }.Select(arg => "'" + arg + "'"))) { UseShellExecute = false });
            // The server starts only after the script has exited with 0, so the certificate exists
            // before any request.
            make.WaitForExit();
            Assert.Equal(0, make.ExitCode);
            server = RegionServer.Start(BaseUrl);
        }

        public string Post(string path, object body)
        {
            // Serialises the body to JSON, posts it and returns the response text.
            using (var web = new WebClient())
                return web.UploadString(BaseUrl + path, JsonConvert.SerializeObject(body));
        }

        public JArray Plans()
        {
            using (var web = new WebClient())
                return JArray.Parse(web.DownloadString(BaseUrl + "stand-in/piani"));
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    public class ProtocolPlansTests : IClassFixture<PlanServices>
    {
        private readonly PlanServices services;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own user while all
        /// tests share the fixture's server.
        /// </summary>
        private readonly string user = HostDb.NewUser();

        public ProtocolPlansTests(PlanServices services)
        {
            this.services = services;
        }

        private static string Day(int days)
        {
            // Date the given number of days from today, in the yyyy-MM-dd form the posted plans
            // use; negative counts give past dates.
            return DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
        }

        /// <summary>A new patient and the plans the services hold for them.</summary>
        private string Patient(params object[] plans)
        {
            // TST plus 13 random hex characters makes a 16-character code per call, so one test's
            // plans never reach another patient.
            string cf = "TST" + Guid.NewGuid().ToString("N").Substring(0, 13).ToUpper();
            // Each anonymous object becomes a JObject so the patient's code can be added before
            // posting.
            foreach (JObject plan in plans.Select(JObject.FromObject))
            {
                plan["codiceFiscaleAssistito"] = cf;
                services.Post("stand-in/piani", plan);
            }
            // The patient is created after the plans, with the same code that links them to it.
            return HostDb.NewPatient("Bianchi", "Anna", cf, user, "F");
        }

        private static string[] Column(frmExtractor form, string column)
        {
            // Cells are read by column name; Convert.ToString turns null values into empty
            // strings.
            return form.resultsGrid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray();
        }

        private static void Extract(frmExtractor form, RadioButton choice)
        {
            // Checking the radio button selects the date mode, then extraction runs directly.
            choice.Checked = true;
            form.btnEstrai_Click(null, null);
        }

        /// <summary>Clicks a grid cell as the user does and answers the PDF files written to the temp folder meanwhile that name the text.</summary>
        private static string[] Click(frmExtractor form, int row, string column, string text = "")
        {
            return ClickFiles(form, row, column, text).Select(File.ReadAllText).ToArray();
        }

        private static string[] ClickFiles(frmExtractor form, int row, string column, string text = "")
        {
            // Snapshot of the temp folder, so only files written during the click are returned.
            string[] before = Directory.GetFiles(Path.GetTempPath());
            DataGridViewCell cell = form.resultsGrid.Rows[row].Cells[column];
            // Makes the clicked cell the current one, as a real click would, before the handler
            // runs.
            form.resultsGrid.CurrentCell = cell;
            // OnCellClick is protected, so reflection invokes it to raise CellClick with this
            // column and row.
            typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form.resultsGrid, new object[] { new DataGridViewCellEventArgs(cell.ColumnIndex, row) });
            // A new file counts only if it begins with the PDF header and contains the text.
            return Directory.GetFiles(Path.GetTempPath()).Except(before).Where(f => File.ReadAllText(f).StartsWith("%PDF") && File.ReadAllText(f).Contains(text)).ToArray();
        }

        private static void Open(string user, string project, string patient, Action<frmExtractor> act, Action<Form> onDialog = null)
        {
            // onDialog handles any dialog the form opens while act runs.
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", project, patient), f => act((frmExtractor)f), onDialog);
        }

        [Fact]
        public void DiabeticAidFiltersListThePlansAndTheirPdfOpens()
        {
            int year = DateTime.Today.Year;
            string patient = Patient(
                new { servizio = "ausili", numeroProtocollo = "PT-A", nomeProtocollo = "Strisce", iccpInterno = "ICCP-A", dataInizioValidita = Day(-100), dataFineValidita = Day(200) },
                new { servizio = "ausili", numeroProtocollo = "PT-X", iccpInterno = "ICCP-X", dataInizioValidita = Day(-1500), dataFineValidita = new DateTime(year - 2, 11, 20).ToString("yyyy-MM-dd") },
                new { servizio = "ausili", numeroProtocollo = "PT-S", nomeProtocollo = "Lancette", iccpInterno = "ICCP-S", dataInizioValidita = Day(-400), dataFineValidita = Day(-20) },
                new { servizio = "ausili", numeroProtocollo = "PT-Y", iccpInterno = "ICCP-Y", dataInizioValidita = Day(-1500), dataFineValidita = new DateTime(year - 2, 12, 1).ToString("yyyy-MM-dd") });
            Open(user, "ProtocolExtraction.ProtocolExtractor", patient, form =>
            {
                // newest end first, by the date rather than by the text of the date
                Assert.Equal(new[] { "PT-A", "PT-S", "PT-Y", "PT-X" }, Column(form, "numeroProtocollo"));
                Assert.Equal("Totali:4", form.lblTotali.Text);
                // The second mode keeps only plans valid today, which leaves PT-A, ending in 200
                // days.
                Extract(form, form.radioButton2);
                Assert.Equal(new[] { "PT-A" }, Column(form, "numeroProtocollo"));
                form.fromDatePicker.Value = DateTime.Today.AddDays(-30);
                form.toDatePicker.Value = DateTime.Today;
                // The range of the last 30 days lists PT-S, whose end 20 days ago lies inside it.
                // PT-A, valid across the whole range but ending in 200 days, is not listed.
                Extract(form, form.radioButton3);
                Assert.Equal(new[] { "PT-S" }, Column(form, "numeroProtocollo"));
                Assert.Equal("Totali:1", form.lblTotali.Text);
                // Clicking the pdf cell writes a PDF into the temp folder holding the protocol's
                // fields.
                string pdf = Click(form, 0, "pdf", "PT-S").Single();
                Assert.StartsWith("%PDF", pdf);
                Assert.Contains("numeroProtocollo: PT-S", pdf);
            });
            // the PDF is written; Mono cannot hand a document to the desktop's program and says so
            Assert.Equal(new[] { "Access denied" }, Ui.Messages);
        }

        [Fact]
        public void DiabeticAidPatientWithoutPlansShowsTheMessage()
        {
            // A patient with no posted plans gives an empty grid and exactly one message.
            Open(user, "ProtocolExtraction.ProtocolExtractor", Patient(), form => Assert.Equal(0, form.resultsGrid.Rows.Count));
            Assert.Equal(new[] { "Nessun piano terapeutico ha associato il paziente" }, Ui.Messages);
        }

        [Fact]
        public void ProtocolDateModesListTheRightProtocolsAndTheDocumentOpens()
        {
            string patient = Patient(
                new { servizio = "protocolli", numeroProtocollo = "PR-C", autorizzatoCon = "Aut. C", dataInizioValidita = Day(-30), dataFineValidita = Day(300) },
                new { servizio = "protocolli", numeroProtocollo = "PR-W", autorizzatoCon = "Aut. W", dataInizioValidita = Day(-50), dataFineValidita = Day(-10) },
                new { servizio = "protocolli", numeroProtocollo = "PR-O", autorizzatoCon = "Aut. O", dataInizioValidita = Day(-500), dataFineValidita = Day(-100) });
            Open(user, "PatientProtocolExtractor.ProtocolExtractor", patient, form =>
            {
                // The default mode lists PR-C only, the one valid today. The second mode adds
                // PR-W, which ended 10 days ago, but not PR-O, which ended 100 days ago.
                Assert.Equal(new[] { "PR-C" }, Column(form, "numeroProtocollo"));
                // In this project the document sits in the imageString column, and the written
                // file is still a .pdf.
                string document = ClickFiles(form, 0, "imageString", "PR-C").Single();
                Assert.EndsWith(".pdf", document);
                Assert.Contains("numeroProtocollo: PR-C", File.ReadAllText(document));
                Extract(form, form.radioButton2);
                Assert.Equal(new[] { "PR-C", "PR-W" }, Column(form, "numeroProtocollo"));
                form.fromDatePicker.Value = DateTime.Today.AddDays(-120);
                form.toDatePicker.Value = DateTime.Today.AddDays(-110);
                // PR-O, valid from 500 to 100 days ago, is the only plan valid anywhere in the
                // range from 120 to 110 days ago.
                Extract(form, form.radioButton3);
                Assert.Equal(new[] { "PR-O" }, Column(form, "numeroProtocollo"));
            });
        }

        [Fact]
        public void DeletingAProtocolWithAReasonRemovesItAndAnEmptyReasonIsRefused()
        {
            string patient = Patient(
                new { servizio = "protocolli", numeroProtocollo = "PR-1", autorizzatoCon = "Aut. 1", dataInizioValidita = Day(-30), dataFineValidita = Day(300) },
                new { servizio = "protocolli", numeroProtocollo = "PR-2", autorizzatoCon = "Aut. 2", dataInizioValidita = Day(-20), dataFineValidita = Day(200) });
            string cf = (string)HostDb.Scalar("select codice_fiscale from pazienti where id = @p0", int.Parse(patient));
            Func<string[]> held = () => services.Plans().Where(p => (string)p["codiceFiscaleAssistito"] == cf).Select(p => (string)p["numeroProtocollo"]).ToArray();
            // The reason dialog is answered with an empty text: no message follows and both
            // protocols stay on the server.
            Open(user, "PatientProtocolExtractor.ProtocolExtractor", patient, form => Click(form, 0, "Identificativo"), Reason(""));
            Assert.Empty(Ui.Messages);
            Assert.Equal(new[] { "PR-1", "PR-2" }, held());

            // This Yes answers the confirmation box that follows a non-empty reason.
            Ui.Answers.Enqueue(DialogResult.Yes);
            Open(user, "PatientProtocolExtractor.ProtocolExtractor", patient, form =>
            {
                Click(form, 0, "Identificativo");
                Assert.Equal(new[] { "PR-2" }, Column(form, "numeroProtocollo"));
            }, Reason("Terapia sospesa"));
            // First the confirmation naming the protocol, its authorisation and the reason, then
            // the success notice.
            Assert.Equal(new[] { "Sei sicuro di eliminare il protocollo: PR-1 (Aut. 1) con il motivo: Terapia sospesa?", "Il protocollo è stato eliminato" }, Ui.Messages);
            Assert.Equal(new[] { "PR-2" }, held());
        }

        [Fact]
        public void ADeleteTheServiceRefusesShowsTheServicesMessage()
        {
            string patient = Patient(new { servizio = "protocolli", numeroProtocollo = "PR-1", autorizzatoCon = "Aut. 1", dataInizioValidita = Day(-30), dataFineValidita = Day(300) });
            // In order: Yes confirms the other window's delete, OK dismisses its success notice,
            // and Yes confirms the second delete of the same protocol.
            foreach (DialogResult answer in new[] { DialogResult.Yes, DialogResult.OK, DialogResult.Yes })
                Ui.Answers.Enqueue(answer);
            Open(user, "PatientProtocolExtractor.ProtocolExtractor", patient, form =>
            {
                // another window deletes the protocol first
                using (var other = new frmExtractor(user, "medico", "pwd", "PatientProtocolExtractor.ProtocolExtractor", patient))
                {
                    other.Show();
                    Click(other, 0, "Identificativo");
                }
                Click(form, 0, "Identificativo");
            }, Reason("Terapia sospesa"));
            // The service's refusal text is the last message shown.
            Assert.Equal("protocollo non trovato", Ui.Messages.Last());
        }

        /// <summary>Answers the reason dialog of a delete with the text; other windows are left as they are.</summary>
        private static Action<Form> Reason(string reason)
        {
            return dialog =>
            {
                // Only a dialog with an inputText box is answered. Its DialogResult is copied from
                // the ok button, which closes the modal dialog as if ok were pressed.
                foreach (TextBox box in dialog.Controls.Find("inputText", true).OfType<TextBox>())
                {
                    box.Text = reason;
                    dialog.DialogResult = dialog.Controls.Find("ok", true).OfType<Button>().Single().DialogResult;
                }
            };
        }

        [Fact]
        public void DrugChoicesListThatDrugsPlansAndThePdfOpens()
        {
            string patient = Patient(
                new { servizio = "farmaci", farmaco = "Ranolazina", numeroPerPaziente = "R-1", protocolloAIC = "AIC-1", dataInizioValidita = Day(-10), dataFineValidita = Day(300) },
                new { servizio = "farmaci", farmaco = "Ticagrelor", numeroPerPaziente = "T-1", protocolloAIC = "AIC-2", dataInizioValidita = Day(-10), dataFineValidita = Day(300) },
                new { servizio = "farmaci", farmaco = "Ticagrelor", numeroPerPaziente = "T-2", protocolloAIC = "AIC-3", dataInizioValidita = Day(-10), dataFineValidita = Day(100) },
                new { servizio = "farmaci", farmaco = "InibitoriPCSK9", numeroPerPaziente = "P-1", protocolloAIC = "AIC-4", dataInizioValidita = Day(-10), dataFineValidita = Day(300) });
            Open(user, "RanolazinaPlans.PlanExtractor", patient, form =>
            {
                // Each radio choice lists one drug's plans. The third choice lists only P-1,
                // though R-1 and T-1 have the same validity, so the choices select by drug.
                Assert.Equal(new[] { "R-1" }, Column(form, "numeroPerPaziente"));
                Extract(form, form.radioButton2);
                Assert.Equal(new[] { "T-1", "T-2" }, Column(form, "numeroPerPaziente"));
                Assert.Equal("Nr. Piani Terapeutici: 2.", form.lblTotali.Text);
                // Row 1 is T-2; in this project the column is named PDF.
                string pdf = Click(form, 1, "PDF", "T-2").Single();
                Assert.Contains("numeroPerPaziente: T-2", pdf);
                form.fromDatePicker.Value = DateTime.Today;
                form.toDatePicker.Value = DateTime.Today.AddDays(30);
                Extract(form, form.radioButton3);
                Assert.Equal(new[] { "P-1" }, Column(form, "numeroPerPaziente"));
            });
            Assert.Equal(new[] { "Access denied" }, Ui.Messages);
        }
    }
}
