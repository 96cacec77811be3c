/*
 * Tests the regional vaccination window for one user and patient created per test, sending doses
 * to a registry kept in a JSON file unique to each test. The constructor seeds the risk-category
 * table for regione 160, Dose adds vaccini rows, and Extract sets the single-patient choice, the
 * online flag and a one-year date range before listing and returning the bound ImmunizationView
 * rows. btnOk_Click sends; outcomes are checked in the registry file through Registry, in the
 * patient's vacpugl attachment through Vacpugl, and in vaccini.id_esterno. xUnit runs the
 * constructor before each test and Dispose after it, so every test starts with no registry file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>The regional vaccination window (project MilleExtractor.TelbeliaImmunizations).</summary>
    public class TelbeliaImmunizationsTests : IDisposable
    {
        private const string Project = "MilleExtractor.TelbeliaImmunizations";
        private readonly string userId;
        private readonly string patientId;
        /// <summary>
        /// This test's registry file is named with a fresh GUID, so no two tests share it, and
        /// Dispose removes it.
        /// </summary>
        private readonly string store;

        public TelbeliaImmunizationsTests()
        {
            // The class loads SistTelbelia.dll from the current directory; its registry is a file.
            Environment.CurrentDirectory = Path.GetDirectoryName(new Uri(typeof(TelbeliaImmunizationsTests).Assembly.CodeBase).LocalPath);
            store = Path.Combine(Path.GetTempPath(), "sist-telbelia-" + Guid.NewGuid().ToString("N") + ".json");
            Environment.SetEnvironmentVariable("SIST_TELBELIA_STORE", store);
            // Each test creates its own user and patient, always with these same tax codes.
            userId = HostDb.NewUser("Bianchi", "BNCLGU60A01H501X");
            patientId = HostDb.NewPatient("Verdi", "Anna", "VRDNNA50C44H501Y", userId, "F");
            // Deleting before inserting leaves exactly these four regione 160 categories, whatever
            // earlier tests left. R65 and X1 are dose codes, 12 is an extension code, and 0005_12
            // is the same extension keyed to vaccine code 0005.
            HostDb.Exec("delete from tbl_attributi where tabella = 'categoria_rischio' and regione = '160'");
            HostDb.Exec("insert into tbl_attributi (tabella, attributo, regione, codice, valore, descrizione) values " +
                        "('categoria_rischio', 'cod_reg', '160', 'R65', 'CS02', 'Eta pari o superiore a 65 anni'), " +
                        "('categoria_rischio', 'cod_reg', '160', 'X1', 'CR01', 'Nessuna condizione'), " +
                        "('categoria_rischio', 'cod_reg', '160', '12', 'CS07', 'Diabete'), " +
                        "('categoria_rischio', 'cod_reg', '160', '0005_12', 'CS09', 'Diabete (antinfluenzale)')");
        }

        public void Dispose()
        {
            File.Delete(store);
        }

        /// <summary>
        /// Returns the new dose id. codice_codifa becomes AIC plus the code, so Dose("0005", ...)
        /// appears in the registry as codiceAic AIC0005. Every dose is ASL-supplied with site LD,
        /// route IM and luogo 1 unless a test updates the row, and the default three days ago lies
        /// inside the one-year range that Extract sets.
        /// </summary>
        private string Dose(string codice, string nome, string lotto, string catRischio = "R65", int giorniFa = 3)
        {
            return HostDb.Scalar("insert into vaccini (id_paziente, id_medico, codice_vaccino, nome, descrizione, lotto, data_esecuzione, " +
                                 "codice_codifa, codice_cat_rischio, fornito_da_asl, sito_inoculo, via_somministrazione, luogo) " +
                                 "values (@p0::int, @p1::int, @p2, @p3, 'dose', @p4, @p5, @p6, @p7, true, 'LD', 'IM', 1) returning id",
                patientId, userId, codice, nome, lotto, DateTime.Today.AddDays(-giorniFa), "AIC" + codice, catRischio).ToString();
        }

        /// <summary>
        /// Passing patientId ties the window to this test's patient.
        /// </summary>
        private frmExtractor Window()
        {
            return new frmExtractor(userId, "medico", "pwd", Project, patientId);
        }

        /// <summary>
        /// Sets every filter before each listing, because tests call this repeatedly on the same
        /// window and a tick from an earlier online call would otherwise stay.
        /// </summary>
        private static List<ImmunizationView> Extract(frmExtractor f, bool online = false)
        {
            f.radioButton2.Checked = true;
            f.chkOnlyOnline.Checked = online;
            f.fromDatePicker.Value = DateTime.Today.AddYears(-1);
            f.toDatePicker.Value = DateTime.Today;
            f.btnEstrai_Click(null, null);
            // ToList copies the bound rows, so later listings do not change a list a test already
            // holds.
            return ((IEnumerable<ImmunizationView>)f.ResultsBindingSource.DataSource).ToList();
        }

        private JArray Vacpugl()
        {
            // A null testo means nothing has been recorded yet and yields an empty array.
            string testo = (string)HostDb.Scalar("select testo from allegati where id_paziente = @p0 and id = 'vacpugl' and tipo = 1", patientId);
            return testo == null ? new JArray() : (JArray)JObject.Parse(testo)["Data"];
        }

        private JArray Registry()
        {
            // The store is an object whose Vaccinazioni array holds the registry records, and no
            // file means no records yet.
            return File.Exists(store) ? (JArray)JObject.Parse(File.ReadAllText(store))["Vaccinazioni"] : new JArray();
        }

        [Fact]
        public void ListingShowsTickedKindsWithStateAndTotal()
        {
            Dose("0005", "Antinfluenzale", "FLU1");
            Dose("PCV", "Pneumococco", "PN1");
            Dose("CO01", "Covid", "CV1");
            Dose("AHZ0", "Zoster", "ZS1");
            // With no checkbox touched, all four doses are listed and each one is still to be
            // sent.
            Ui.Run(Window, form =>
            {
                var f = (frmExtractor)form;
                List<ImmunizationView> rows = Extract(f);
                Assert.Equal(4, rows.Count);
                Assert.All(rows, r => Assert.Equal("Da_inviare", r.Stato));
                Assert.All(rows, r => Assert.True(r.DaInviare));
                Assert.Equal("Totale Vaccini: 4", f.lblTotali.Text);
                Assert.Equal("Verdi Anna", rows[0].Nome);
                // The view's Nome and the grid's "Cognome Nome" column both give surname, then
                // name.
                Assert.Equal("Verdi Anna", f.resultsGrid.Rows[0].Cells["Cognome Nome"].Value);

                // Unticking Covid and Zoster leaves only the Antinfluenzale and Pneumococco doses.
                f.chkCovid.Checked = false;
                f.chkZoster.Checked = false;
                rows = Extract(f);
                Assert.Equal(new[] { "Antinfluenzale", "Pneumococco" }, rows.Select(r => r.Vaccino.Nome).OrderBy(n => n));
            });
        }

        [Fact]
        public void SendingNewChangedDeletedAndRefusedDoses()
        {
            string flu = Dose("0005", "Antinfluenzale", "FLU1");
            string pcv = Dose("PCV", "Pneumococco", "PN1");
            // The dose with an empty lot is refused, so only two of the three doses reach the
            // registry.
            string noLot = Dose("AHZ0", "Zoster", "");
            Ui.Run(Window, form =>
            {
                var f = (frmExtractor)form;
                Extract(f);
                f.btnOk_Click(null, null);

                JArray registry = Registry();
                Assert.Equal(new[] { "AIC0005", "AICPCV" }, registry.Select(v => (string)v["codiceAic"]).OrderBy(c => c));
                // The registry's idVaccinazione is written back to vaccini.id_esterno and to the
                // vacpugl entry as ImmunizationId.
                string fluId = (string)registry.First(v => (string)v["codiceAic"] == "AIC0005")["idVaccinazione"];
                Assert.Equal(fluId, HostDb.Scalar("select id_esterno from vaccini where id = @p0::int", flu));
                Assert.Contains(Vacpugl(), e => (string)e["MwId"] == flu && (string)e["ImmunizationId"] == fluId);

                List<ImmunizationView> rows = Extract(f);
                Assert.Equal("Inviato", rows.Single(r => r.Vaccino.Id == flu).Stato);
                ImmunizationView refused = rows.Single(r => r.Vaccino.Id == noLot);
                Assert.Equal("Da_inviare", refused.Stato);
                // The refused dose stays Da_inviare and shows the registry's error text.
                Assert.Contains("Campo obbligatorio mancante: lotto", refused.Errore);

                // A changed dose is updated in the registry.
                HostDb.Exec("update vaccini set lotto = 'FLU2' where id = @p0::int", flu);
                // A changed lot turns a sent dose into Da_aggiornare, and sending updates the same
                // registry record, found by its idVaccinazione.
                rows = Extract(f);
                Assert.Equal("Da_aggiornare", rows.Single(r => r.Vaccino.Id == flu).Stato);
                f.btnOk_Click(null, null);
                Assert.Equal("FLU2", (string)Registry().First(v => (string)v["idVaccinazione"] == fluId)["numeroLotto"]);
                Assert.Equal("Inviato", Extract(f).Single(r => r.Vaccino?.Id == flu).Stato);

                // A dose marked for deletion (as the host's event does) is deleted from the registry.
                JArray data = Vacpugl();
                JToken entry = data.First(e => (string)e["MwId"] == pcv);
                entry["ToBeDeleted"] = true;
                HostDb.Exec("update allegati set testo = @p0 where id_paziente = @p1 and id = 'vacpugl'", new JObject { ["Data"] = data }.ToString(), patientId);
                HostDb.Exec("delete from vaccini where id = @p0::int", pcv);
                rows = Extract(f);
                // The deletion row's state is "Da Eliminare", with a space, and its Id is the
                // registry id from the vacpugl entry.
                ImmunizationView toDelete = rows.Single(r => r.Stato == "Da Eliminare");
                Assert.Equal((string)entry["ImmunizationId"], toDelete.Id);
                f.btnOk_Click(null, null);
                // Both the registry record and the vacpugl entry end up marked as deleted.
                Assert.True((bool)Registry().First(v => (string)v["idVaccinazione"] == toDelete.Id)["eliminata"]);
                Assert.True((bool)Vacpugl().First(e => (string)e["MwId"] == pcv)["Deleted"]);
            });
        }

        [Fact]
        public void AchangedCovidDoseWithoutTheAslSupplyValueIsUpdated()
        {
            string covid = Dose("CO01", "Covid", "CV1");
            // Even with fornito_da_asl null, the changed lot reaches the registry; Single works
            // because this test's registry file holds only this dose.
            HostDb.Exec("update vaccini set fornito_da_asl = null where id = @p0::int", covid);
            Ui.Run(Window, form =>
            {
                var f = (frmExtractor)form;
                Extract(f);
                f.btnOk_Click(null, null);
                HostDb.Exec("update vaccini set lotto = 'CV2' where id = @p0::int", covid);
                Extract(f);
                f.btnOk_Click(null, null);
                Assert.Equal("CV2", (string)Registry().Single()["numeroLotto"]);
            });
        }

        [Fact]
        public void AnUpdateTheRegistryRefusesStaysToUpdate()
        {
            string flu = Dose("0005", "Antinfluenzale", "FLU1");
            Ui.Run(Window, form =>
            {
                var f = (frmExtractor)form;
                Extract(f);
                f.btnOk_Click(null, null);
                // An empty lot makes the registry refuse the update, so the dose stays
                // Da_aggiornare.
                HostDb.Exec("update vaccini set lotto = '' where id = @p0::int", flu);
                Extract(f);
                f.btnOk_Click(null, null);
                Assert.Equal("Da_aggiornare", Extract(f).Single().Stato);
            });
        }

        [Fact]
        public void OnlineListPrintAndDetails()
        {
            string html = null;
            Dose("0005", "Antinfluenzale", "FLU1");
            Dose("CO01", "Covid", "CV1");
            // Every dose of the patient gets route SQ before sending.
            HostDb.Exec("update vaccini set via_somministrazione = 'SQ' where id_paziente = @p0::int", patientId);
            Ui.Run(Window, form =>
            {
                var f = (frmExtractor)form;
                Extract(f);
                f.btnOk_Click(null, null);
                // subcutaneous
                Assert.All(Registry(), v => Assert.Equal("03", (string)v["viaSomministrazione"]));

                // The online listing returns both registry records as sent; NomeVaccino joins the
                // AIC code and the lot, and Dato joins two descriptions from the seeded table.
                List<ImmunizationView> online = Extract(f, true);
                Assert.Equal(2, online.Count);
                Assert.All(online, r => Assert.Equal("Inviato", r.Stato));
                Assert.Contains(online, r => r.NomeVaccino == "AIC0005 Lotto FLU1");
                Assert.All(online, r => Assert.Equal("Nessuna condizione - Eta pari o superiore a 65 anni", r.Dato));

                List<ImmunizationView> local = Extract(f);
                // The detail cell is selected, then DataGridView's protected OnCellClick is
                // invoked by reflection, since the CellClick event cannot be raised from outside
                // the control; the details name site LD as DELTOIDE SINISTRO and route SQ as
                // SOTTOCUTANEA.
                f.resultsGrid.CurrentCell = f.resultsGrid.Rows[0].Cells["Dettaglio"];
                f.resultsGrid.Rows[0].Cells["Dettaglio"].Selected = true;
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f.resultsGrid, new object[] { new DataGridViewCellEventArgs(f.resultsGrid.Columns["Dettaglio"].Index, 0) });
                Ui.Pump();
                Assert.Contains(Ui.Messages, m => m.StartsWith("Vaccino: " + local[0].Vaccino.Nome) && m.Contains("Sito di inoculo: DELTOIDE SINISTRO") && m.Contains("Via di somministrazione: SOTTOCUTANEA"));

                string file = Path.Combine(Path.GetTempPath(), "MilleExtractor_Stampa.html");
                File.Delete(file);
                // Deleting the page first proves it was written by this click; html is read inside
                // the callback and checked once the window has run.
                f.btnStampa.PerformClick();
                html = File.ReadAllText(file);
            });
            Assert.Contains("<title>Elenco vaccinazioni</title>", html);
            Assert.Contains("VACCINI: 2", html);
            Assert.Contains("VRDNNA50C44H501Y", html);
        }

        [Fact]
        public void RiskCategoryExtensionCodesTakeVaccineSpecificKeyFirst()
        {
            string flu = Dose("0005", "Antinfluenzale", "FLU1");
            string pcv = Dose("PCV", "Pneumococco", "PN1", "X1");
            // Both doses get the same extension value F12. The flu dose matches the row keyed
            // 0005_12 (CS09, so 09 in the registry), while the PCV dose has no vaccine-specific
            // row and falls back to 12 (CS07, so 07).
            HostDb.Exec("insert into cart_virtual (virtual_id, virtual_sub_id, item_id, valore) values ('vaccino', @p0, 'vaccino_ext', 'F12'), ('vaccino', @p1, 'vaccino_ext', 'F12')", flu, pcv);
            Ui.Run(Window, form =>
            {
                var f = (frmExtractor)form;
                List<ImmunizationView> rows = Extract(f);
                // Without an extension condition the default "01" stays; the category comes from the
                // vaccine-specific key when there is one, else from the plain code.
                Assert.Equal("01 - Diabete (antinfluenzale)", rows.Single(r => r.Vaccino.Id == flu).Dato);
                Assert.Equal("01 - Diabete", rows.Single(r => r.Vaccino.Id == pcv).Dato);

                f.btnOk_Click(null, null);
                JArray registry = Registry();
                // The category's code, without its CS prefix, goes to the registry's condizioneRischio.
                Assert.Equal("09", (string)registry.First(v => (string)v["codiceAic"] == "AIC0005")["condizioneRischio"]);
                Assert.Equal("07", (string)registry.First(v => (string)v["codiceAic"] == "AICPCV")["condizioneRischio"]);
            });
        }

        [Fact]
        public void RiskCategoryDoseCodeGivesCategoryOrConditionAndUnknownCodesShowDash()
        {
            Dose("0005", "Antinfluenzale", "FLU1", "R65");
            Dose("PCV", "Pneumococco", "PN1", "X1");
            Dose("AHZ0", "Zoster", "ZS1", "ZZ");
            Ui.Run(Window, form =>
            {
                var f = (frmExtractor)form;
                List<ImmunizationView> rows = Extract(f);
                // Without extension values, the dose's own code decides: R65 gives "01 - 02",
                // while X1 and the unknown ZZ both give "01 - 00".
                Assert.Equal("01 - 02", rows.Single(r => r.Vaccino.Nome == "Antinfluenzale").Dato);
                Assert.Equal("01 - 00", rows.Single(r => r.Vaccino.Nome == "Pneumococco").Dato);
                Assert.Equal("01 - 00", rows.Single(r => r.Vaccino.Nome == "Zoster").Dato);
                f.btnOk_Click(null, null);
                List<ImmunizationView> online = Extract(f, true);
                // Online, the unknown code shows a dash where a description would be.
                Assert.Contains(online, r => r.Dato == "Nessuna condizione - -");
            });
        }

        [Fact]
        public void SendingFailedDosesKeepTheirOwnRecords()
        {
            // Both doses lack a lot and are refused, yet each gets its own vacpugl entry under its
            // id, and both rows still show a lot error.
            string flu = Dose("0005", "Antinfluenzale", "");
            string pcv = Dose("PCV", "Pneumococco", "");
            Ui.Run(Window, form =>
            {
                var f = (frmExtractor)form;
                Extract(f);
                f.btnOk_Click(null, null);
                Assert.Equal(new[] { flu, pcv }, Vacpugl().Select(e => (string)e["MwId"]).OrderBy(x => x));
                Assert.All(Extract(f), r => Assert.Contains("lotto", r.Errore));
            });
        }
    }
}
