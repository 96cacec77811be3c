// Example: the host's part for the classes it calls directly. It raises the plug-in notifications
// (MilleExtractor.Notifications) and, on a dose's events, calls the vaccination COM server
// (ProgId GalsaraCom) with the event XML the host builds from the dose, keeping the registry id it
// gets back on the dose.
using System;
using System.Linq;
using System.Text;
using Beans;
using Lanvedor.GALSARA;
using MilleBridge.Adapter;
using MilleExtractor;
using Utility;

namespace HostCalls
{
    public static class Program
    {
        private const string Usage =
            "notify open-immunization <userId> <patientId> <project>\n" +
            "notify scanned-immunization <userId> <patientId> <examId>\n" +
            "notify scanned-recipe <userId> <patientId> <entryId> <attachmentId>\n" +
            "vaccine send|delete <patientId> <doseId> <username> <password>\n" +
            "vaccine pending <userId>\n" +
            "vaccine lots <usl> <aic> <username> <password>\n" +
            "vaccine certificate|data <taxCode> <username> <password>\n" +
            "vaccine sendable <aic>";

        private static string Hex(string text)
        {
            return string.Concat(text.Select(c => ((int)c).ToString("X2")));
        }

        private static string Scan(string root, string user, string patient, string entry)
        {
            string xml = "<scan><segpaz>" + Hex(patient) + "</segpaz><segvac>" + Hex(entry) + "</segvac><segmed>" + Hex(user) + "</segmed></scan>";
            return "<" + root + ">" + Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) + "</" + root + ">";
        }

        /// <summary>The event XML of one dose, as the host hands it to the COM server.</summary>
        private static string Evento(Vaccino v)
        {
            Func<string, string, string> node = (name, value) => value == null ? "" : "<" + name + ">" + value + "</" + name + ">";
            return "<Evento><ELENCO_PARAMETRI>" + node("id_prescrizione_mw", Hex(v.Id)) + node("id_inoculatore_mw", v.IdMedico?.IdStr) +
                   node("lotto", v.Lotto) + node("data_scadenza_lotto", v.LottoScadenza?.ToString("yyyy/MM/dd") ?? "") +
                   node("luogo_esecuzione", v.Luogo == null ? "" : ((int)v.Luogo).ToString()) + node("comune_erogazione", v.CodiceIstatLuogoVaccinazione ?? "") +
                   node("sito", v.SitoInoculo) + node("via", v.ViaDiSomministrazione) + node("codice_minsan", v.CodiceCodifa) +
                   node("data_esecuzione", v.DataEsecuzione?.ToString("yyyy/MM/dd")) + node("gravidanza", v.Gravidanza) + node("pregresso_covid", v.PregressoCovid) +
                   node("nome_vaccino", v.Nome) + node("nome_farmaco", v.Descrizione) + node("codice_mw_vaccino", v.CodiceVaccino) +
                   "</ELENCO_PARAMETRI><Elenco_pazienti><PAZIENTE id_paziente_mw=\"" + Hex(v.IdPazienteMw.IdStr) + "\"/></Elenco_pazienti></Evento>";
        }

        [STAThread]
        public static int Main(string[] a)
        {
            string what = a.Length > 1 ? a[0] + " " + a[1] : "";
            var notifications = new Notifications();
            IGalsaraCom com = new VaccinazioniGALSARA();
            var doses = new VaccinoAdapter(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
            switch (what)
            {
                case "notify open-immunization":
                    notifications.Notification("OPEN_IMMUNIZATION", "<evento><segpaz>" + Hex(a[3]) + "</segpaz><segprov>" + a[2] + "</segprov><segtvac>" + a[4] + "</segtvac></evento>", "");
                    return 0;
                case "notify scanned-immunization":
                    notifications.Notification("OPEN_SCANNED_IMMUNIZATION", "<evento>" + Scan("OPEN_SCANNED_IMMUNIZATION_RESULT", a[2], a[3], a[4]) + "</evento>", "");
                    return 0;
                case "notify scanned-recipe":
                    notifications.Notification("OPEN_SCANNED_RECIPE", "<evento>" + Scan("OPEN_SCANNED_RECIPE_RESULT", a[2], a[3], a[4]) + "<segall>" + a[5] + "</segall></evento>", "");
                    return 0;
                case "vaccine send":
                {
                    Vaccino dose = doses.GetVaccinoByID(a[3], a[2]);
                    string esito = com.InvioVaccinazione(Evento(dose), a[4], a[5]);
                    Console.WriteLine(esito);
                    // the host keeps the registry id on the dose, so that a later send is a change
                    if (!esito.StartsWith("[") && esito != "OK")
                        doses.SetInformazioniAggiuntiveVaccino(a[2], a[3], dose.SitoInoculo, dose.ViaDiSomministrazione, dose.CampagnaVaccinale == true ? "1" : "0",
                            dose.PercorsoVaccinale == true ? "1" : "0", esito, dose.MotivoVaccinazione.FirstOrDefault(), dose.CodicePip,
                            dose.CodiceIstatLuogoVaccinazione, dose.CodiceDistrettoLuogoVaccinazione, dose.Oscurato == true);
                    return 0;
                }
                case "vaccine delete":
                    Console.WriteLine(com.CancellaVaccinazione(Evento(doses.GetVaccinoByID(a[3], a[2])), a[4], a[5]));
                    return 0;
                case "vaccine pending":
                    Console.WriteLine(com.VerificaStatoInvio(a[2]));
                    return 0;
                case "vaccine lots":
                    Console.WriteLine(com.GetLotti(a[2], a[3], null, a[4], a[5]));
                    return 0;
                case "vaccine certificate":
                    Console.WriteLine(Encoding.UTF8.GetString(Convert.FromBase64String(com.CertificatoVaccinale(a[2], "", a[3], a[4]) ?? "")));
                    return 0;
                case "vaccine data":
                    Console.WriteLine(com.RecuperoDatiVaccinali(a[2], "", a[3], a[4]));
                    return 0;
                case "vaccine sendable":
                    Console.WriteLine(com.IsVaccinoInviabile(a[2]));
                    return 0;
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
