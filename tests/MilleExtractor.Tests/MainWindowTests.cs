/*
 * Drives the extractor window through the UI test harness. Each test makes a host user, opens the
 * form with Ui.Run or the static opener, acts on its controls and dialogs, then checks the
 * messages the harness recorded. Three tests open an unknown project name, so the window starts
 * without a working extractor and its error message is the first entry in Ui.Messages. The last
 * test opens a real project to check which patients the search dialog lists.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MilleExtractor.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Searches the whole control tree, not just direct children, and Single throws unless
        /// exactly one control has the name, so a renamed or duplicated control fails the test
        /// here.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        [Fact]
        public void UnknownProjectIsReportedAndTheWindowStaysUsable()
        {
            string user = HostDb.NewUser();
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", "Nessuno.Estrattore", ""), f =>
            {
                var form = (frmExtractor)f;
                // The handler is called directly with a null sender and null args. After the
                // failed extraction the form still holds its user and has no patient.
                form.btnEstrai_Click(null, null);
                Assert.Equal("Rossi", form.CurrentUser.Cognome);
                Assert.Null(form.SelectedPatient);
            });
            // Read after Ui.Run returns, so it holds every message box shown during the run, in
            // order; here that is only the unknown-project one.
            Assert.Equal(new[] { "Estrattore sconosciuto: Nessuno.Estrattore" }, Ui.Messages);
        }

        [Fact]
        public void SecondOpenGuiBringsTheOpenWindowForward()
        {
            string user = HostDb.NewUser();
            Func<frmExtractor[]> windows = () => Application.OpenForms.OfType<frmExtractor>().ToArray();
            // This opening shows the unknown-project message box before the window. The loop below
            // polls up to 100 times, 100 ms apart (about 10 seconds), closing any message box
            // until the extractor window appears.
            ExtractorGUI.OpenGUI(user, "medico", "pwd", "Nessuno.Estrattore", "");
            // the unknown project's message comes first; close it as the user would
            for (int i = 0; i < 100 && windows().Length == 0; i++)
            {
                // ToArray copies the open forms first, so closing a box doesn't change the
                // collection being enumerated; Invoke runs Close on the box's own thread.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(b => b.GetType().Name == "MessageBoxForm").ToArray())
                    box.Invoke((MethodInvoker)box.Close);
                Thread.Sleep(100);
            }
            // A second call with the same arguments must not add a window: exactly one
            // frmExtractor is open afterwards, and it is closed on its own thread.
            ExtractorGUI.OpenGUI(user, "medico", "pwd", "Nessuno.Estrattore", "");
            frmExtractor[] open = windows();
            Assert.Single(open);
            open[0].Invoke((MethodInvoker)open[0].Close);
        }

        [Fact]
        public void PatientSearchSetsTheSelectedPatient()
        {
            string user = HostDb.NewUser();
            // Ticks modulo 10^10 leaves up to ten digits, so the code changes from run to run;
            // ticks ending in 4567890123 give ZNRGLI4567890123.
            string codiceFiscale = "ZNRGLI" + DateTime.Now.Ticks % 10000000000;
            string patient = HostDb.NewPatient("Zanardelli", "Giulia", codiceFiscale, user, "F");
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", "Nessuno.Estrattore", ""),
                f =>
                {
                    var form = (frmExtractor)f;
                    // Clicking the second radio button opens the FindPatient dialog, handled by
                    // the third lambda; once it closes, the form's selected patient and the
                    // button's caption show the chosen row.
                    form.radioButton2.PerformClick();
                    Assert.Equal(patient, form.SelectedPatient.IdStr);
                    Assert.Equal("Zanardelli Giulia", form.radioButton2.Text);
                },
                dialog =>
                {
                    var search = (FindPatient)dialog;
                    // A search with empty fields must raise the message asking for a fiscal code
                    // or surname, which is the second message asserted at the end.
                    Find<Button>(search, "btnRicerca").PerformClick();
                    // The lower-cased code still finds the patient, so the search matches
                    // regardless of case.
                    Find<TextBox>(search, "txtCodiceFiscale").Text = codiceFiscale.ToLower();
                    Find<Button>(search, "btnRicerca").PerformClick();
                    var list = Find<ListView>(search, "lstPatient");
                    Assert.Single(list.Items);
                    // Selecting the row before closing is what hands the patient back to the form.
                    list.Items[0].Selected = true;
                    search.Close();
                });
            Assert.Equal(new[] { "Estrattore sconosciuto: Nessuno.Estrattore", Utility.Translation.InputCodiceFiscaleOCognome }, Ui.Messages);
        }

        [Fact]
        public void ContactWindowsPatientSearchListsOnlyInternalPatients()
        {
            string user = HostDb.NewUser();
            string cognome = "Interni" + DateTime.Now.Ticks;
            HostDb.NewPatient(cognome, "Ada", "NTRDAA50C44H501A", user);
            // The second patient gets tipo_convenzione 'E'; only the first may be listed, so the
            // list holds just her first name in column 1.
            HostDb.Exec("update pazienti set tipo_convenzione = 'E' where id = @p0::int", HostDb.NewPatient(cognome, "Bea", "NTRBEA50C44H501B", user));
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", "Vaccination.Extraction.ImmunizationExtractor", ""),
                f => ((frmExtractor)f).radioButton2.PerformClick(),
                dialog =>
                {
                    var search = (FindPatient)dialog;
                    Find<TextBox>(search, "txtCognome").Text = cognome;
                    Find<Button>(search, "btnRicerca").PerformClick();
                    Assert.Equal(new[] { "Ada" }, Find<ListView>(search, "lstPatient").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
                    search.Close();
                });
        }
    }
}
