/*
 * Runs both contact-data projects of frmExtractor against a fresh host-database user and checks
 * the window's layout, its messages, its Millewin requests and its sync queueing. Each test
 * creates its own users, so sync_queue counts and patients from other tests do not mix in.
 */
using System;
using System.Data.Common;
using System.Linq;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>
    /// The contact-data windows: both list the patients through PatientRepository, whose provider name
    /// and SQL are hidden strings, so their extraction stops there with a message.
    /// </summary>
    public class ContactDataTests
    {
        /// <summary>What DbProviderFactories answers for a provider name it does not know (a hidden-string marker).</summary>
        private static string UnknownProviderMessage()
        {
            try
            {
                // A name the provider registry does not know makes GetFactory throw
                // ArgumentException, so the expected text comes from the framework and not from a
                // hard-coded string.
                DbProviderFactories.GetFactory("#0");
            }
            catch (ArgumentException ex)
            {
                return ex.Message;
            }
            // Reached only if the name resolved to a provider, which would leave no expected
            // message to compare.
            throw new InvalidOperationException("the marker named a provider");
        }

        private static int QueuedSyncs(string user)
        {
            // count(*) can come back as different numeric types, so Convert.ToInt32 turns it into
            // one int.
            return Convert.ToInt32(HostDb.Scalar("select count(*) from sync_queue where id_utente = @p0", user));
        }

        [Theory]
        [InlineData("Vaccination.Extraction.ImmunizationExtractor")]
        [InlineData("VaccineContactExtraction.ContactExtractor")]
        public void WindowLaysOutItsColumnsAndStopsAtTheHiddenPatientQuery(string project)
        {
            string user = HostDb.NewUser();
            HostDb.NewPatient("Bianchi", "Luca", "BNCLCU80A01H501X", user);
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", project, ""), f =>
            {
                var form = (frmExtractor)f;
                Assert.Equal(11, form.resultsGrid.Columns.Count);
                Assert.False(form.fromDatePicker.Visible);
                Assert.Equal(0, form.resultsGrid.Rows.Count);
                // the window stays usable: a second extraction stops at the same place
                form.btnEstrai_Click(null, null);
            });
            string stop = UnknownProviderMessage();
            // Two equal messages: the grid is empty once the window is open, and the explicit
            // click adds the second.
            Assert.Equal(new[] { stop, stop }, Ui.Messages);
            // The window connects to Millewin with the "medico" account given to its constructor.
            Assert.Contains(DAO.Millewin.Millewin.Requests, r => r.StartsWith("Connetti ") && r.EndsWith(" medico"));
        }

        [Theory]
        [InlineData("Vaccination.Extraction.ImmunizationExtractor")]
        [InlineData("VaccineContactExtraction.ContactExtractor")]
        public void ClosingQueuesANewSyncOnlyForAUserWithSyncEnabled(string project)
        {
            string enabled = HostDb.NewUser();
            HostDb.Exec("insert into sync_utenti (id_utente, abilitato) values (@p0, true)", enabled);
            string disabled = HostDb.NewUser();

            // An empty body only opens and closes the window, which is when queueing is checked.
            Ui.Run(() => new frmExtractor(enabled, "medico", "pwd", project, ""), f => { });
            Ui.Run(() => new frmExtractor(disabled, "medico", "pwd", project, ""), f => { });

            Assert.Equal(1, QueuedSyncs(enabled));
            Assert.Equal(0, QueuedSyncs(disabled));
            // Last() shows that a disconnect follows every other request once both windows are
            // closed.
            Assert.Equal("Disconnetti", DAO.Millewin.Millewin.Requests.Last());
        }
    }
}
