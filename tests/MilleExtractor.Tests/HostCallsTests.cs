/*
 * These tests call the vaccination COM object and the notification handler directly, against an
 * HTTP registry server that the class fixture starts on a local port. Each test creates a user, a
 * patient with a new fiscal code and dose rows. It builds the event XML the host would pass, with
 * hex-encoded ids, and runs the call on a window thread so its message boxes are recorded. It then
 * reads back what the registry returns for the fiscal code and the JSON record stored in allegati.
 * The fixture is shared across the class, so each test's constructor rewrites the settings to the
 * base URL alone, dropping any switch a previous test set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Lanvedor.GALSARA;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RegionServices;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>The registry stand-in on a free port, and a settings file that points the COM server at it.</summary>
    public sealed class RegistryFixture : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can restore the variable the host read before.
        /// </summary>
        private readonly string oldSettings = Environment.GetEnvironmentVariable("MILLE_SETTINGS");
        private readonly string file = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N") + ".settings");
        public readonly string Url;
        private readonly RegionServer server;

        public RegistryFixture()
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped at once so
            // that the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = RegionServer.Start("http://127.0.0.1:" + port + "/");
            Url = "http://127.0.0.1:" + port + "/OnVacApi/api";
            Environment.SetEnvironmentVariable("MILLE_SETTINGS", file);
            // Writes the base-only settings right away, so that the COM object finds the server's
            // address from the first test on.
            Settings();
        }

        /// <summary>Rewrites the settings (base URL plus the given lines) and makes the host read them again.</summary>
        public void Settings(params string[] lines)
        {
            // The base URL line always comes first, followed by any switches a test passes.
            File.WriteAllLines(file, new[] { "mw_gate|LANVEDOR_Vaccinazioni_base_url=" + Url }.Concat(lines));
            Reload();
        }

        private static void Reload()
        {
            // Clears the properties manager's private cached values through reflection, so that
            // the next read loads the settings file again.
            typeof(DAO.Millewin.PropertiesManager).GetField("values", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager, null);
        }

        public void Dispose()
        {
            // Restores the previous settings file and reloads, so that later test classes do not
            // read this fixture's file.
            server.Stop();
            Environment.SetEnvironmentVariable("MILLE_SETTINGS", oldSettings);
            Reload();
            File.Delete(file);
        }
    }

    public class HostCallsTests : IClassFixture<RegistryFixture>
    {
        private readonly RegistryFixture registry;
        private readonly IGalsaraCom com = new VaccinazioniGALSARA();
        /// <summary>
        /// The user's fiscal code is the one VaccinatorIsTheUserAndNotTheSupplyingUnit expects as
        /// vaccinator.
        /// </summary>
        private readonly string user = HostDb.NewUser("Bianchi", "BNCLRA70A41F205X");
        /// <summary>
        /// Ten upper-case hex characters from a new Guid, so the registry's records for this fiscal
        /// code belong to this test alone.
        /// </summary>
        private readonly string cf = "TSTPAZ" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();
        private readonly string patient;

        public HostCallsTests(RegistryFixture registry)
        {
            this.registry = registry;
            registry.Settings();
            patient = HostDb.NewPatient("Verdi", "Anna", cf, user, "F");
            // Old TST rows are removed first so that the insert does not duplicate them. The
            // mapping sends AIC TSTAIC as association COV19 in region 200, while TSTNOMAP has no
            // mapping and is refused.
            HostDb.Exec("delete from tbl_attributi where codice like 'TST%'");
            HostDb.Exec("insert into tbl_attributi (tabella, attributo, regione, codice, valore) values ('tab_vac', 'minsan', '200', 'TSTAIC', 'COV19')");
        }

        private static string Hex(string s)
        {
            // Writes each character's code as upper-case hex, two digits for codes below 256; for
            // example, "12" becomes "3132".
            return string.Concat(s.Select(c => ((int)c).ToString("X2")));
        }

        private string NewDose(string aic = "TSTAIC", string idEsterno = null)
        {
            // Every dose has the same execution date and place, so two doses of the patient fall
            // on the same day, which AlreadyRegisteredDoseIsAdopted... relies on.
            return HostDb.Scalar("insert into vaccini (id_paziente, id_medico, id_medico_responsabile, codice_vaccino, codice_codifa, data_esecuzione, luogo, codice_istat_luogo, id_esterno) " +
                                 "values (@p0::int, @p1::int, @p1::int, '001Q', @p2, '2026-11-20', 1, '058091', @p3) returning id", patient, user, aic, idEsterno).ToString();
        }

        /// <summary>The event XML the host hands to the COM server for one dose.</summary>
        private string Evento(string dose, string aic = "TSTAIC", string lotto = "LOT1", string luogo = "2", string sito = "<sito>LD</sito>")
        {
            // The dose and patient ids are hex-encoded, while the inoculator id is not. The sito
            // argument is a whole node, so passing "" leaves the site out of the event.
            return "<Evento><ELENCO_PARAMETRI><id_prescrizione_mw>" + Hex(dose) + "</id_prescrizione_mw><id_inoculatore_mw>" + user + "</id_inoculatore_mw>" +
                   "<lotto>" + lotto + "</lotto><data_scadenza_lotto>2027/06/30</data_scadenza_lotto><luogo_esecuzione>" + luogo + "</luogo_esecuzione>" +
                   "<comune_erogazione>058091</comune_erogazione>" + sito + "<via>IM</via><codice_minsan>" + aic + "</codice_minsan>" +
                   "<data_esecuzione>2026/11/20</data_esecuzione><nome_vaccino>Vaccino</nome_vaccino><nome_farmaco>Farmaco</nome_farmaco></ELENCO_PARAMETRI>" +
                   "<Elenco_pazienti><PAZIENTE id_paziente_mw=\"" + Hex(patient) + "\"/></Elenco_pazienti></Evento>";
        }

        /// <summary>Runs a COM call on a window thread, so that its message boxes are recorded and closed.</summary>
        private static T Call<T>(Func<T> call)
        {
            // The result is captured from the window thread through the closure, and Ui.Run
            // returns after the form's work is done.
            T result = default(T);
            Ui.Run(() => new Form(), f => result = call());
            return result;
        }

        private List<JToken> Registry()
        {
            // The registry's current records for this test's patient.
            string json = com.RecuperoDatiVaccinali(cf, "", "medico", "pwd");
            return JObject.Parse(json)["DatiVaccinali"].ToList();
        }

        private JsonReference Record()
        {
            // Null when no 'vacsard' record has been stored for the patient.
            object text = HostDb.Scalar("select testo from allegati where id_paziente = @p0 and id = 'vacsard'", patient);
            return text == null ? null : JsonConvert.DeserializeObject<JsonReference>((string)text);
        }

        [Fact]
        public void NewDoseIsSentAndItsAssociationIdReturned()
        {
            string id = Call(() => com.InvioVaccinazione(Evento(NewDose()), "medico", "pwd"));
            JToken sent = Registry().Single();
            Assert.Equal(id, (string)sent["IdAssociazione"]);
            Assert.Equal("COV19", (string)sent["CodiceAssociazione"]);
            // The site node LD reaches the registry as DELS, and place "2" marks the dose as given
            // at home.
            Assert.Equal("DELS", (string)sent["CodiceSitoInoculazione"]);
            Assert.True((bool)sent["ADomicilio"]);
            Assert.Equal(new[] { "Vaccino inviato con successo." }, Ui.Messages);
            Assert.Equal(id, Record().Data.Single().ImmunizationId);
        }

        [Fact]
        public void ChangedDoseIsSentAsAChange()
        {
            string dose = NewDose();
            string id = Call(() => com.InvioVaccinazione(Evento(dose), "medico", "pwd"));
            // Storing the returned id on the dose turns the next send into a change of that record
            // rather than a new one.
            HostDb.Exec("update vaccini set id_esterno = @p0 where id = @p1::int", id, dose);
            Assert.Equal(id, Call(() => com.InvioVaccinazione(Evento(dose, lotto: "LOT2", luogo: "1"), "medico", "pwd")));
            JToken sent = Registry().Single();
            Assert.Equal("LOT2", (string)sent["CodiceLotto"]);
            // place "2" is at home on change as on insert; "1" is not
            Assert.False((bool)sent["ADomicilio"]);
            Assert.Contains("LOT2", Record().Data.Single().ImmuCheckData);
        }

        [Fact]
        public void RefusedDoseReturnsTheRegistryError()
        {
            // Both doses use an AIC with no association mapping, so the registry refuses both.
            string first = NewDose("TSTNOMAP"), second = NewDose("TSTNOMAP");
            string esito = Call(() => com.InvioVaccinazione(Evento(first, "TSTNOMAP"), "medico", "pwd"));
            Assert.StartsWith("[ERROR]Associazione vaccinale non indicata", esito);
            Call(() => com.InvioVaccinazione(Evento(second, "TSTNOMAP"), "medico", "pwd"));
            Assert.Empty(Registry());
            // each refused dose keeps its own entry
            Assert.Equal(new[] { first, second }, Record().Data.Select(e => e.MwId));
            Assert.All(Record().Data, e => Assert.StartsWith("Associazione vaccinale non indicata", e.Error));
        }

        [Fact]
        public void AlreadyRegisteredDoseIsAdoptedOnlyWhenNoOtherLocalDoseHoldsIt()
        {
            string dose = NewDose();
            string id = Call(() => com.InvioVaccinazione(Evento(dose), "medico", "pwd"));
            // sent again without its id: the registry's record is adopted
            Assert.Equal(id, Call(() => com.InvioVaccinazione(Evento(dose), "medico", "pwd")));
            // From here on the first dose holds the registry record.
            HostDb.Exec("update vaccini set id_esterno = @p0 where id = @p1::int", id, dose);
            // a second local dose on the same day: the record already belongs to the first
            Assert.Equal("[ERROR]" + RegistryRoutes.AlreadyRegistered, Call(() => com.InvioVaccinazione(Evento(NewDose()), "medico", "pwd")));
        }

        [Fact]
        public void BadCredentialsAreReported()
        {
            // A wrong password is answered with an error, and no dose is sent.
            Assert.Equal("[ERROR]Credenziali non valide.", Call(() => com.InvioVaccinazione(Evento(NewDose()), "medico", "sbagliata")));
        }

        [Theory]
        [InlineData("no", false)]
        [InlineData("SI", true)]
        public void FeatureSwitchDecidesWhetherDosesAreSent(string value, bool sent)
        {
            // Only "no" and "SI" are tried: with "no" the call answers "OK" and sends nothing.
            registry.Settings("mw_gate|LANVEDOR_Invio_Vaccinazioni_Realtime=" + value);
            string esito = Call(() => com.InvioVaccinazione(Evento(NewDose()), "medico", "pwd"));
            Assert.Equal(sent ? 1 : 0, Registry().Count);
            if (!sent)
                Assert.Equal("OK", esito);
        }

        [Fact]
        public void VaccinatorIsTheUserAndNotTheSupplyingUnit()
        {
            registry.Settings("mw_gate|LANVEDOR_unita_erogatrice_test=UNITA01");
            // The event has no site node, so the site is sent empty.
            Call(() => com.InvioVaccinazione(Evento(NewDose(), sito: ""), "medico", "pwd"));
            JToken sent = Registry().Single();
            Assert.Equal("BNCLRA70A41F205X", (string)sent["CodiceFiscaleVaccinatore"]);
            Assert.Equal("UNITA01", (string)sent["MnemonicoUnitaErogatrice"]);
            // without a site node the site is sent empty
            Assert.Equal("", (string)sent["CodiceSitoInoculazione"]);
        }

        [Fact]
        public void DeleteRemovesTheDoseAtTheRegistry()
        {
            string dose = NewDose();
            string id = Call(() => com.InvioVaccinazione(Evento(dose), "medico", "pwd"));
            HostDb.Exec("update vaccini set id_esterno = @p0 where id = @p1::int", id, dose);
            // The deleted entry keeps the record, marked deleted and with its id emptied.
            Assert.Equal("True", Call(() => com.CancellaVaccinazione(Evento(dose), "medico", "pwd")));
            Assert.Empty(Registry());
            Assert.Contains("Cancellazione eseguita con successo.", Ui.Messages);
            JsonImmunization entry = Record().Data.Single();
            Assert.True(entry.Deleted);
            Assert.Equal("", entry.ImmunizationId);
        }

        [Fact]
        public void DeleteOfADoseMissingFromTheRecordDoesNotFail()
        {
            string dose = NewDose();
            string id = Call(() => com.InvioVaccinazione(Evento(dose), "medico", "pwd"));
            HostDb.Exec("update vaccini set id_esterno = @p0 where id = @p1::int", id, dose);
            // The record is removed before the delete; the delete still answers "True" and writes
            // an entry marked deleted.
            HostDb.Exec("delete from allegati where id_paziente = @p0 and id = 'vacsard'", patient);
            Assert.Equal("True", Call(() => com.CancellaVaccinazione(Evento(dose), "medico", "pwd")));
            Assert.True(Record().Data.Single().Deleted);
        }

        [Fact]
        public void DeleteOfANeverSentDoseSendsNothing()
        {
            // A dose without an external id returns lower-case "true", and the call is made
            // without a window thread.
            Assert.Equal("true", com.CancellaVaccinazione(Evento(NewDose()), "medico", "pwd"));
        }

        /// <summary>Runs the example as the host's part and answers what it prints.</summary>
        private static string Example(params string[] args)
        {
            // Console output is redirected to capture the example's answer, and the finally block
            // restores it even when the call throws.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { Call(() => HostCalls.Program.Main(args)); }
            finally { Console.SetOut(console); }
            return output.ToString().Trim();
        }

        [Fact]
        public void TheExamplesEventCarriesTheWholeDose()
        {
            string dose = NewDose();
            // Supplied by the health unit, the dose is sent as payment type 01. The risk category
            // TSTR maps to P07 and is sent as condition 07. The swab date, written dd/MM/yyyy, is
            // sent as 15 March 2021.
            HostDb.Exec("update vaccini set lotto = 'LOT1', fornito_da_asl = true, pregresso_covid = '1', tampone_covid = '15/03/2021', codice_cat_rischio = 'TSTR' where id = @p0::int", dose);
            HostDb.Exec("insert into tbl_attributi (tabella, attributo, regione, codice, valore) values ('categoria_rischio', 'cod_reg', '200', 'TSTR', 'P07')");
            // A second dose with no lot is refused before anything reaches the registry.
            Assert.Equal("[ERROR]Codice lotto obbligatorio", Example("vaccine", "send", patient, NewDose(), "medico", "pwd"));
            Example("vaccine", "send", patient, dose, "medico", "pwd");
            JToken sent = Registry().Single();
            Assert.Equal("01", (string)sent["TipoPagamento"]);
            Assert.Equal("07", (string)sent["CodiceCondizioneSanitaria"]);
            Assert.Equal(new DateTime(2021, 3, 15), (DateTime)sent["DataPrimoTamponePositivoCovid"]);
        }

        [Fact]
        public void ChangeOfADoseWithoutLotExpiryIsSent()
        {
            string dose = NewDose();
            // The dose has no lot expiry; after the first send the site changes from LD to RD, and
            // the change is sent under the same id.
            HostDb.Exec("update vaccini set lotto = 'LOT1', sito_inoculo = 'LD' where id = @p0::int", dose);
            string id = Example("vaccine", "send", patient, dose, "medico", "pwd");
            HostDb.Exec("update vaccini set sito_inoculo = 'RD' where id = @p0::int", dose);
            Assert.Equal(id, Example("vaccine", "send", patient, dose, "medico", "pwd"));
            Assert.Equal("DELD", (string)Registry().Single()["CodiceSitoInoculazione"]);
            // The stored check data records the new site and the lot between '|' separators.
            Assert.StartsWith("|||RD|||LOT1||", Record().Data.Single().ImmuCheckData);
        }

        [Fact]
        public void PendingSendsAreReported()
        {
            NewDose();
            // One dose without an external id makes the check answer true and show a warning; once
            // every dose of the user has an id it answers false, with no box shown.
            Assert.True(Call(() => com.VerificaStatoInvio(user)));
            Assert.StartsWith("ATTENZIONE: SONO PRESENTI VACCINAZIONI DA INVIARE", Ui.Messages.Single());
            HostDb.Exec("update vaccini set id_esterno = 'X' where id_medico = @p0::int", user);
            Assert.False(com.VerificaStatoInvio(user));
        }

        [Fact]
        public void LotsCertificateAndDataComeFromTheRegistry()
        {
            // The lot is made from the fiscal code's suffix, so GetLotti can find this test's lot
            // among others; its expiry comes back written with dashes.
            Call(() => com.InvioVaccinazione(Evento(NewDose(), lotto: "L" + cf.Substring(6)), "medico", "pwd"));
            string lotti = com.GetLotti("200201", "TSTAIC", null, "medico", "pwd");
            Assert.Contains("<numero>L" + cf.Substring(6) + "</numero>", lotti);
            Assert.Contains("<scadenza>2027-06-30</scadenza>", lotti);
            // The certificate comes as Base64 of UTF-8 text that carries the fiscal code and the
            // dose's date and association.
            string certificato = Encoding.UTF8.GetString(Convert.FromBase64String(com.CertificatoVaccinale(cf, "", "medico", "pwd")));
            Assert.Contains(cf, certificato);
            Assert.Contains("20/11/2026 COV19", certificato);
            Assert.Equal("L" + cf.Substring(6), (string)Registry().Single()["CodiceLotto"]);
        }

        [Fact]
        public void SendabilityAnswersFromTheProductTables()
        {
            // An AIC with a minsan mapping is sendable, and so is a product whose alternate
            // description matches a farmaco mapping; an unmapped code is not.
            HostDb.Exec("delete from mn_v_prodotti where codice_prodotto = 'TSTPROD'");
            HostDb.Exec("insert into mn_v_prodotti (codice_prodotto, descr_alter) values ('TSTPROD', 'TST FARMACO')");
            HostDb.Exec("insert into tbl_attributi (tabella, attributo, regione, codice, valore) values ('tab_vac', 'farmaco', '200', 'TSTFLU', 'TST FARMACO')");
            Assert.True(com.IsVaccinoInviabile("TSTAIC"));
            Assert.True(com.IsVaccinoInviabile("TSTPROD"));
            Assert.False(com.IsVaccinoInviabile("TSTNOMAP"));
        }

        private static string Payload(string root, string xml)
        {
            // Wraps the Base64 of the UTF-8 XML in an element named root, as the notifications
            // carry their results.
            return "<" + root + ">" + Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) + "</" + root + ">";
        }

        private void StoreAttachment(string id, string tipo, object reference, string idAccertamento = null)
        {
            // Stores the reference as JSON; idAccertamento links an exam attachment to an entry's
            // MwId.
            HostDb.Exec("insert into allegati (id_paziente, id, pagina, tipo, testo, id_accertamento) values (@p0, @p1, 0, @p2::int, @p3, @p4)",
                patient, id, tipo, JsonConvert.SerializeObject(reference), idAccertamento);
        }

        [Fact]
        public void ScannedImmunizationMarksItsEntryAndDeletesTheExamAttachments()
        {
            // The notification names dose E77, so that entry is flagged for deletion and its
            // Deleted flag is cleared, while E78 is untouched. The attachment linked to E77 is
            // removed; count(*) comes back as a long, hence 0L.
            StoreAttachment("XENTRY_IMMU_SCAN", "1", new JsonGenericReference { Data = new List<JsonGeneric> {
                new JsonGeneric { Id = "P1", MwId = "E77", Deleted = true }, new JsonGeneric { Id = "P2", MwId = "E78" } } });
            StoreAttachment("SCAN1", "2", "pdf", "E77");
            string inner = "<scan><segpaz>" + Hex(patient) + "</segpaz><segvac>" + Hex("E77") + "</segvac><segmed>" + Hex(user) + "</segmed></scan>";
            new Notifications().Notification("OPEN_SCANNED_IMMUNIZATION", "<evento>" + Payload("OPEN_SCANNED_IMMUNIZATION_RESULT", inner) + "</evento>", "");
            var saved = JsonConvert.DeserializeObject<JsonGenericReference>((string)HostDb.Scalar(
                "select testo from allegati where id_paziente = @p0 and id = 'XENTRY_IMMU_SCAN'", patient));
            Assert.Equal(new[] { true, false }, saved.Data.Select(d => d.ToBeDeleted));
            Assert.False(saved.Data[0].Deleted);
            Assert.Equal(0L, HostDb.Scalar("select count(*) from allegati where id_paziente = @p0 and id_accertamento = 'E77'", patient));
        }

        [Fact]
        public void ScannedRecipeMarksTheMatchingEntriesOfItsAttachment()
        {
            StoreAttachment("vacpugl", "1", new JsonReference { Data = new List<JsonImmunization> {
                new JsonImmunization { ImmunizationId = "R1", MwId = "V5" }, new JsonImmunization { ImmunizationId = "R2", MwId = "V6" } } });
            string inner = "<scan><segvac>" + Hex("V5") + "</segvac><segpaz>" + Hex(patient) + "</segpaz><segmed>" + Hex(user) + "</segmed></scan>";
            // segall names the attachment whose entry matching the scanned dose V5 gets flagged.
            new Notifications().Notification("OPEN_SCANNED_RECIPE", "<evento>" + Payload("OPEN_SCANNED_RECIPE_RESULT", inner) + "<segall>vacpugl</segall></evento>", "");
            var saved = JsonConvert.DeserializeObject<JsonReference>((string)HostDb.Scalar(
                "select testo from allegati where id_paziente = @p0 and id = 'vacpugl'", patient));
            Assert.Equal(new[] { true, false }, saved.Data.Select(d => d.ToBeDeleted));
        }

        [Fact]
        public void OpenImmunizationOpensTheWindowForItsPatient()
        {
            // segtvac names the project the window opens with, here one the host does not know.
            string xml = "<evento><segpaz>" + Hex(patient) + "</segpaz><segprov>" + user + "</segprov><segtvac>Nessuno.Estrattore</segtvac></evento>";
            new Notifications().Notification("OPEN_IMMUNIZATION", xml, "");
            frmExtractor window = null;
            // Polls for up to about ten seconds, closing any message boxes from the window's
            // thread until the window appears.
            for (int i = 0; i < 100 && window == null; i++)
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(b => b.GetType().Name == "MessageBoxForm").ToArray())
                    box.Invoke((MethodInvoker)box.Close);
                window = Application.OpenForms.OfType<frmExtractor>().FirstOrDefault();
                Thread.Sleep(100);
            }
            Assert.NotNull(window);
            string shownPatient = null, shownUser = null;
            // The window's fields are read and the window is closed on its own thread through
            // Invoke.
            window.Invoke((MethodInvoker)(() => { shownPatient = window.SelectedPatient.IdStr; shownUser = window.CurrentUser.IdMw.IdStr; window.Close(); }));
            // Waits up to about five seconds for the window to close before the checks.
            for (int i = 0; i < 50 && Application.OpenForms.OfType<frmExtractor>().Any(); i++)
                Thread.Sleep(100);
            Assert.Equal(patient, shownPatient);
            Assert.Equal(user, shownUser);
        }
    }
}
