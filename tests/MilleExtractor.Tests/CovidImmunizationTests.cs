/*
 * These tests drive the COVID-19 vaccination window in-process. Each test inserts doses for a new
 * patient into the host database and opens the window through Ui.Run with one patient selected. It
 * then calls the window's extract and send handlers directly and checks four things: the bound
 * rows, the totals label, the JSON array written to the per-test file named by IPMX_REGISTRY, and
 * the JSON status attachment in allegati. The constructor sets the working directory and the
 * registry path before any window opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>
    /// The COVID-19 vaccination window (project App.Immunization.ImmunizationExtractor) with the
    /// registry client stand-in IpMxXpZEKtbOR2T44Gm.dll. The site and route maps are hidden strings:
    /// doses are sent when their site and route are the maps' keys, which here are the markers.
    /// </summary>
    public class CovidImmunizationTests
    {
        /// <summary>
        /// The project name passed to frmExtractor; HiddenStringImmunizationTests passes a
        /// different one and gets a different grid and query.
        /// </summary>
        private const string Project = "App.Immunization.ImmunizationExtractor";
        /// <summary>
        /// NewDose uses these as the default site and route; a dose with another site, as in
        /// AdoseWhoseSiteTheMapsDoNotKnow, stops before the registry.
        /// </summary>
        private const string Site = "#12370", Route = "#12150";
        /// <summary>
        /// Id of the allegati row that Status reads; its Data array holds one entry per dose,
        /// matched on MwId, the dose's vaccini id.
        /// </summary>
        private const string StatusId = "{E609AAE8-793E-450D-A707-35B76E39A9C1}";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own file, which is
        /// absent until something is sent; Registry then answers an empty array.
        /// </summary>
        private readonly string registry = Path.Combine(Path.GetTempPath(), "ipmx-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly string user = HostDb.NewUser();
        private readonly string patient;
        /// <summary>
        /// The remainder keeps at most ten digits of the clock ticks, so runs get different fiscal
        /// codes; it is not zero-padded, so a small remainder gives a shorter code.
        /// </summary>
        private readonly string codiceFiscale = "BNCNNA" + DateTime.Now.Ticks % 10000000000;

        public CovidImmunizationTests()
        {
            // the program loads the client from its working directory
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Must be set before the window opens, so that the window's sends are written to this
            // test's file.
            Environment.SetEnvironmentVariable("IPMX_REGISTRY", registry);
            patient = HostDb.NewPatient("Bianchi", "Anna", codiceFiscale, user, "F");
        }

        /// <summary>
        /// Inserts one dose with an execution time daysAgo days before now and returns its new id
        /// as a string. A null sito leaves the site empty, which makes the send ask for one in a
        /// dialog. A non-null idEsterno marks the dose as already held by the registry.
        /// </summary>
        private string NewDose(string lotto, int daysAgo, string sito = Site, string via = Route, string idEsterno = null)
        {
            return HostDb.Scalar("insert into vaccini (id_paziente, id_medico, codice_vaccino, nome, descrizione, lotto, data_esecuzione, " +
                                 "codice_codifa, sito_inoculo, via_somministrazione, id_esterno) values (@p0::int, @p1::int, 'COV', 'Comirnaty', " +
                                 "'COVID-19 mRNA', @p2, now() - make_interval(days => @p3), '049269018', @p4, @p5, @p6) returning id",
                patient, user, lotto, daysAgo, sito, via, idEsterno).ToString();
        }

        /// <summary>
        /// Builds the window on a UI thread and selects the single patient before act runs, so the
        /// handlers work on this patient only; onDialog handles any dialog the window shows and, by
        /// default, just closes it.
        /// </summary>
        private void Window(Action<frmExtractor> act, Action<Form> onDialog = null)
        {
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", Project, patient), f =>
            {
                var form = (frmExtractor)f;
                // the single patient, as when chosen with "Singolo assistito"
                form.radioButton2.Checked = true;
                form.SelectedPatient = new Beans.IdMwPatient(patient);
                act(form);
            }, onDialog ?? (d => d.Close()));
        }

        private static List<ImmunizationView> Rows(frmExtractor form)
        {
            // The rows in the order the results binding holds them, which is the order the grid
            // shows.
            return form.ResultsBindingSource.List.Cast<ImmunizationView>().ToList();
        }

        private JArray Registry()
        {
            // A missing file means nothing was sent in this test.
            return File.Exists(registry) ? JArray.Parse(File.ReadAllText(registry)) : new JArray();
        }

        private JObject Status()
        {
            // Null when the dose status row has not been written.
            object testo = HostDb.Scalar("select testo from allegati where id_paziente = @p0 and id = @p1", patient, StatusId);
            return testo == null ? null : JObject.Parse((string)testo);
        }

        [Fact]
        public void ListsThePatientsDosesOfTheRangeWithStateAndTotal()
        {
            // Doses three and two days old fall in the default range; GG5678 already has an
            // external id, so it counts as sent.
            NewDose("FF1234", 3);
            NewDose("GG5678", 2, idEsterno: "VAX00000077");
            // Five hundred days old, outside the default date range, so it is not listed; rows
            // stay 2, with 1 to send and 1 sent.
            NewDose("OLD001", 500);
            Window(form =>
            {
                form.btnEstrai_Click(null, null);
                var rows = Rows(form);
                Assert.Equal(new[] { "Da_aggiornare", "Aggiornato" }, rows.Select(r => r.Stato));
                Assert.Equal("Comirnaty COVID-19 mRNA L. FF1234", rows[0].NomeVaccino);
                // The grid cell is looked up by its column name.
                Assert.Equal(codiceFiscale, form.resultsGrid.Rows[0].Cells["Codice Fiscale"].Value);
                Assert.Equal("Totali: 2 - Da inviare: 1 - Inviati: 1", form.lblTotali.Text);

                // A range from 100 to 50 days ago contains none of the doses (3, 2 and 500 days
                // old), so the list and all three totals are zero.
                form.fromDatePicker.Value = DateTime.Today.AddDays(-100);
                form.toDatePicker.Value = DateTime.Today.AddDays(-50);
                form.btnEstrai_Click(null, null);
                Assert.Empty(Rows(form));
                Assert.Equal("Totali: 0 - Da inviare: 0 - Inviati: 0", form.lblTotali.Text);
            });
        }

        [Fact]
        public void SendsTheDosesAndAnewListingShowsThemSent()
        {
            string sent = NewDose("FF1234", 3);
            // An empty lot makes the send refuse this dose with "ERRORE: lotto mancante", so only
            // the other dose reaches the registry.
            string refused = NewDose("", 2);
            // a prior infection whose swab date is not written dd/MM/yyyy
            HostDb.Exec("update vaccini set pregresso_covid = 'true', tampone_covid = '5/3/2021' where id = @p0::int", sent);
            Window(form =>
            {
                form.btnOk_Click(null, null);
                var held = Registry().Single();
                Assert.Equal(codiceFiscale, (string)held["CodiceFiscale"]);
                Assert.Equal("FF1234", (string)held["Lotto"]);
                Assert.Equal("", (string)held["Campagna"]);
                string id = (string)held["Id"];
                // The registry's Id is written back to the dose's id_esterno.
                Assert.Equal(id, HostDb.Scalar("select id_esterno from vaccini where id = @p0::int", sent));
                var status = Status()["Data"];
                Assert.Equal(id, (string)status.Single(s => (string)s["MwId"] == sent)["ImmunizationId"]);
                // The check data keeps the prior-infection flag and the swab date as stored,
                // '#'-separated.
                Assert.EndsWith("#true#5/3/2021", (string)status.Single(s => (string)s["MwId"] == sent)["ImmuCheckData"]);
                Assert.Contains("ERRORE: lotto mancante", (string)status.Single(s => (string)s["MwId"] == refused)["Error"]);
                Assert.Contains("ERRORE: lotto mancante", Rows(form).Single(r => r.Vaccino.Id == refused).Errore);

                // A fresh listing reads the states back: the sent dose is up to date, the refused
                // one keeps its error and is still counted as to send.
                form.btnEstrai_Click(null, null);
                var rows = Rows(form);
                Assert.Equal("Aggiornato", rows.Single(r => r.Vaccino.Id == sent).Stato);
                Assert.False(rows.Single(r => r.Vaccino.Id == sent).DaInviare);
                Assert.Contains("ERRORE: lotto mancante", rows.Single(r => r.Vaccino.Id == refused).Errore);
                Assert.Equal("Totali: 2 - Da inviare: 1 - Inviati: 1", form.lblTotali.Text);
            });
        }

        [Fact]
        public void OnlyOnlineListsTheRegistryRecordsAndStampaSummarisesTheRows()
        {
            NewDose("FF1234", 3);
            NewDose("HH9012", 1);
            NewDose("", 2);
            // Stampa writes to this fixed temp path; deleting it first makes sure the text read
            // below comes from this run.
            string html = Path.Combine(Path.GetTempPath(), "MilleExtractor_Stampa.html");
            File.Delete(html);
            Window(form =>
            {
                form.btnOk_Click(null, null);
                // the refused dose is still to send: only the two sent ones print as done
                form.btnStampa.PerformClick();
                Assert.Equal(2, Regex.Matches(File.ReadAllText(html), "INVIO=ESEGUITO").Count);
                // With only-online checked, the rows come from the registry's records, so their
                // Ids match the registry file's Ids and all are up to date.
                form.chkOnlyOnline.Checked = true;
                form.btnEstrai_Click(null, null);
                var rows = Rows(form);
                Assert.Equal(Registry().Select(r => (string)r["Id"]).OrderBy(i => i), rows.Select(r => r.Id).OrderBy(i => i));
                Assert.All(rows, r => Assert.Equal("Aggiornato", r.Stato));
                Assert.Contains(rows, r => r.NomeVaccino.EndsWith(" L. HH9012"));

                // The second print, made from the online rows, adds the count of doses sent.
                form.btnStampa.PerformClick();
                string summary = File.ReadAllText(html);
                Assert.Contains("Totali inviate a fascicolo: 2", summary);
                foreach (var row in rows)
                    Assert.Contains("INVIO=ESEGUITOnome=" + row.Nome + "CF=" + codiceFiscale, summary);
                // closing with the registry's rows listed (rows without a patient) tells of the send
                form.Close();
            });
            Assert.Equal("Ok, Vaccinazioni COVID-19 inviate correttamente!", Ui.Messages.Last());
        }

        [Fact]
        public void AdoseWithoutSiteIsSentAgainWithTheSiteChosenInFrmInoculo()
        {
            // A dose with no site makes the send open a dialog with one combo box and an Ok
            // button; the second delegate picks an item there.
            string dose = NewDose("FF1234", 3, sito: null);
            var asked = new List<string>();
            Window(form =>
            {
                form.btnOk_Click(null, null);
                // The registry holds the value that corresponds to the chosen item, not the item
                // itself.
                Assert.Equal("#20638", (string)Registry().Single()["Sito"]);
                Assert.NotNull(HostDb.Scalar("select id_esterno from vaccini where id = @p0::int", dose));
            }, dialog =>
            {
                var combo = dialog.Controls.OfType<ComboBox>().Single();
                asked.AddRange(combo.Items.Cast<string>());
                combo.SelectedItem = "#12704";
                dialog.Controls.OfType<Button>().Single(b => b.Text == "Ok").PerformClick();
            });
            // The items are recorded in the order the dialog offers them.
            Assert.Equal(new[] { "#12704", "#12716", "#12726", "#12736", "#12748", "#12758", "#12192" }, asked);
        }

        [Fact]
        public void AdoseWhoseSiteTheMapsDoNotKnowStopsBeforeTheRegistryWithItsReason()
        {
            // This site is not among the maps' keys: the row is left in error and still to send,
            // its error mentions a dictionary, and the registry file stays empty.
            NewDose("FF1234", 3, sito: "BRACCIO");
            Window(form =>
            {
                form.btnOk_Click(null, null);
                var row = Rows(form).Single();
                Assert.True(row.InErrore);
                Assert.True(row.DaInviare);
                Assert.Contains("dictionary", row.Errore);
                Assert.Empty(Registry());
            });
        }

        [Fact]
        public void InviaDeletesTheWorkAreaNotesEntriesThatTheRegistryHolds()
        {
            NewDose("FF1234", 3);
            Window(form =>
            {
                form.btnOk_Click(null, null);
                string held = (string)Registry().Single()["Id"];
                // The connettore_area_lavoro row and the note attachment list one id the registry
                // holds and one it does not.
                HostDb.Exec("insert into connettore_area_lavoro values (@p0::int, 'IMMUNIZATIONS_V1.0', @p1::int)", patient, user);
                HostDb.Exec("insert into allegati (id_paziente, id, pagina, tipo, testo) values (@p0, 'IMMUNIZATIONS_V1.0', 0, 11, @p1)", patient,
                    "{\"Data\":[{\"ImmunizationId\":\"" + held + "\"},{\"ImmunizationId\":\"VAX00000998\"}]}");
                // The second send deletes the listed entry the registry holds. It then shows a row
                // without a dose, marked Eliminato, while the unknown id stays Da eliminare.
                form.btnOk_Click(null, null);
                Assert.Empty(Registry());
                Assert.Equal("Eliminato", Rows(form).Single(r => r.Id == held && r.Vaccino == null).Stato);
                Assert.Equal("Da eliminare", Rows(form).Single(r => r.Id == "VAX00000998").Stato);
            });
        }

        [Fact]
        public void TheStatusAttachmentKeyedByTheDoseMarksItSentAndAcorruptOneIsIgnored()
        {
            string known = NewDose("FF1234", 3);
            NewDose("GG5678", 2);
            // A status entry whose MwId is the known dose marks that dose as sent on the next
            // listing, while the other stays to update.
            HostDb.Exec("insert into allegati (id_paziente, id, pagina, tipo, testo) values (@p0, @p1, 0, 7, @p2)",
                patient, StatusId, "{\"Data\":[{\"ImmunizationId\":\"VAX00000042\",\"MwId\":\"" + known + "\"}]}");
            Window(form =>
            {
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "Da_aggiornare", "Aggiornato" }, Rows(form).Select(r => r.Stato));

                // The attachment text is cut short and is no longer valid JSON; the listing
                // ignores it rather than failing, so both doses show as to update.
                HostDb.Exec("update allegati set testo = '{\"Data\":[{\"Deleted\":\"forse\"}' where id_paziente = @p0", patient);
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "Da_aggiornare", "Da_aggiornare" }, Rows(form).Select(r => r.Stato));
            });
        }

        [Fact]
        public void RegistryEntriesOfTheWorkAreaNoteAreListedToDeleteButForMagazineOrders()
        {
            NewDose("FF1234", 3);
            HostDb.Exec("insert into connettore_area_lavoro values (@p0::int, 'IMMUNIZATIONS_V1.0', @p1::int)", patient, user);
            // The entry whose Status is magazine_order is not listed, so the rows are the dose
            // plus VAX00000999.
            HostDb.Exec("insert into allegati (id_paziente, id, pagina, tipo, testo) values (@p0, 'IMMUNIZATIONS_V1.0', 0, 11, @p1)", patient,
                "{\"Data\":[{\"ImmunizationId\":\"VAX00000999\",\"ImmuDescription\":\"Comirnaty\"},{\"ImmunizationId\":\"X1\",\"Status\":\"magazine_order\"}]}");
            Window(form =>
            {
                form.btnEstrai_Click(null, null);
                var toDelete = Rows(form).Single(r => r.StatoVaccino == enStati.Da_eliminare);
                Assert.Equal("VAX00000999", toDelete.Id);
                Assert.Equal("Da eliminare", toDelete.Stato);
                Assert.Equal(2, Rows(form).Count);
            });
        }
    }

    /// <summary>
    /// The twin window with hidden strings (project Immunization.Extraction.ImmunizationExtractor):
    /// its registry client's path and type and its patient query are hidden strings.
    /// </summary>
    public class HiddenStringImmunizationTests
    {
        /// <summary>
        /// Opens the other project's window and checks its grid layout and default start date.
        /// Extracting then fails at the patient query: the error is reported in two messages and
        /// the window stays open with the button usable.
        /// </summary>
        [Fact]
        public void OpensLaysOutItsGridAndStopsAtThePatientQuery()
        {
            string user = HostDb.NewUser();
            string patient = HostDb.NewPatient("Verdi", "Carla", "VRDCRL" + DateTime.Now.Ticks % 10000000000, user, "F");
            Ui.Run(() => new frmExtractor(user, "medico", "pwd", "Immunization.Extraction.ImmunizationExtractor", patient), f =>
            {
                var form = (frmExtractor)f;
                Assert.Equal(11, form.resultsGrid.Columns.Count);
                Assert.Equal("#12942", form.resultsGrid.Columns[1].Name);
                // The start date's year is the current year from September onwards and the
                // previous year before it; for example, in March 2025 it is 2024.
                Assert.Equal(DateTime.Now.Month > 8 ? DateTime.Now.Year : DateTime.Now.Year - 1, form.fromDatePicker.Value.Year);
                form.btnEstrai_Click(null, null);
                Assert.True(form.btnEstrai.Enabled && form.Visible);
            });
            Assert.Equal(2, Ui.Messages.Count(m => m.Contains("syntax error at or near \"#\"")));
        }
    }
}
