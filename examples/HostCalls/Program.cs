// Example: the host's part for the classes it calls directly. It raises the plug-in notifications
// (MilleExtractor.Notifications) and, on a dose's events, calls the vaccination COM server
// (ProgId GalsaraCom) with the event XML the host builds from the dose, keeping the registry id it
// gets back on the dose.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Beans;
using Lanvedor.GALSARA;
using MilleBridge.Adapter;
using MilleExtractor;
using Npgsql;
using Utility;

namespace HostCalls
{
    /// <summary>
    /// Command-line driver: the first two arguments pick the command and the rest are positional,
    /// in the order Usage lists. It exits with 0 on success, 1 when a certificate or data request
    /// throws, and 2 when no command matches.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "notify open-immunization <userId> <patientId> <project>\n" +
            "notify scanned-immunization <userId> <patientId> <examId>\n" +
            "notify scanned-recipe <userId> <patientId> <entryId> <attachmentId>\n" +
            "vaccine send|delete <patientId> <doseId> <username> <password>\n" +
            "vaccine pending <userId>\n" +
            "vaccine lots <usl> <aic> <username> <password> [<vaccineCode>]\n" +
            "vaccine certificate|data <taxCode> <username> <password>\n" +
            "vaccine sendable <aic>";

        private static string Hex(string text)
        {
            // Each UTF-16 char becomes its code in uppercase hex, at least two digits wide: "A7"
            // gives "4137". A char above 0xFF gives more than two digits.
            return string.Concat(text.Select(c => ((int)c).ToString("X2")));
        }

        private static string Scan(string root, string user, string patient, string entry)
        {
            // The three ids are hex-encoded before the inner XML is built.
            string xml = "<scan><segpaz>" + Hex(patient) + "</segpaz><segvac>" + Hex(entry) + "</segvac><segmed>" + Hex(user) + "</segmed></scan>";
            // The inner XML travels as Base64 of its UTF-8 bytes, wrapped in the given root
            // element.
            return "<" + root + ">" + Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) + "</" + root + ">";
        }

        private static string Node(string name, string value)
        {
            // A null value drops the node entirely, while "" writes an empty element. Evento
            // relies on this to always send the nodes it passes "" for.
            return value == null ? "" : "<" + name + ">" + value + "</" + name + ">";
        }

        /// <summary>The event XML of one dose, as the host hands it to the COM server; the nodes the server always reads are sent empty when the dose has no value.</summary>
        private static string Evento(Vaccino v)
        {
            DateTime tampone;
            // Only dd/MM/yyyy or yyyyMMdd are accepted. Any other value, or null, leaves
            // conTampone false and omits the node.
            bool conTampone = DateTime.TryParseExact(v.TamponeCovid, new[] { "dd/MM/yyyy", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out tampone);
            // The tampone date is rewritten as yyyy-MM-dd ("05/03/2021" gives "2021-03-05"),
            // unlike the other dates, which use yyyy/MM/dd. fornito_da_asl is "1" only when the
            // flag is true; null gives "0".
            return "<Evento><ELENCO_PARAMETRI>" + Node("id_prescrizione_mw", Hex(v.Id)) + Node("id_inoculatore_mw", v.IdMedico?.IdStr ?? "") +
                   Node("lotto", v.Lotto ?? "") + Node("data_scadenza_lotto", v.LottoScadenza?.ToString("yyyy/MM/dd") ?? "") +
                   Node("luogo_esecuzione", v.Luogo == null ? "" : ((int)v.Luogo).ToString()) + Node("comune_erogazione", v.CodiceIstatLuogoVaccinazione ?? "") +
                   Node("sito", v.SitoInoculo) + Node("via", v.ViaDiSomministrazione) + Node("codice_minsan", v.CodiceCodifa ?? "") +
                   Node("data_esecuzione", v.DataEsecuzione?.ToString("yyyy/MM/dd") ?? "") + Node("gravidanza", v.Gravidanza) + Node("pregresso_covid", v.PregressoCovid) +
                   Node("data_tampone_covid", conTampone ? tampone.ToString("yyyy-MM-dd") : null) + Node("fornito_da_asl", v.FornitoDaAsl == true ? "1" : "0") +
                   Node("nome_vaccino", v.Nome) + Node("nome_farmaco", v.Descrizione) + Node("codice_mw_vaccino", v.CodiceVaccino) + Rischio(v) +
                   "</ELENCO_PARAMETRI><Elenco_pazienti><PAZIENTE id_paziente_mw=\"" + Hex(v.IdPazienteMw.IdStr) + "\"/></Elenco_pazienti></Evento>";
        }

        /// <summary>
        /// The dose's risk nodes: its risk category and the category and condition of its extension
        /// codes (characters 1-3 and 4-6), each looked up in the region's risk table, the vaccine's
        /// own key first; a "P" code is the health condition, a "C" code the risk condition.
        /// </summary>
        private static string Rischio(Vaccino v)
        {
            // Keying by "cond_reg"/"sani_reg" keeps at most one node of each kind, with a later
            // code overwriting an earlier one. Sorting emits cond_reg before sani_reg.
            var nodes = new SortedDictionary<string, string>();
            // Each dose opens its own connection to the host database.
            using (var cn = new NpgsqlConnection(GenericUtils.MilleDbCnnString()))
            {
                cn.Open();
                // Padding to 7 keeps both Substring calls in range for short or missing values.
                // "x123456" yields "123" and "456"; a missing value yields two empty codes.
                // Character 0 is never read.
                string ext = (Scalar(cn, "select valore from cart_virtual where virtual_id = 'vaccino' and item_id = 'vaccino_ext' and virtual_sub_id = @p0", v.Id) ?? "").PadRight(7);
                // The risk category and the two extension codes are checked in that order, and
                // empty ones are skipped.
                foreach (string code in new[] { v.CodiceCatRischio, ext.Substring(1, 3).Trim(), ext.Substring(4, 3).Trim() }.Where(c => !string.IsNullOrEmpty(c)))
                {
                    // The row may match either the vaccine-specific key "<CodiceVaccino>_<code>"
                    // or the bare code. Ordering by codice = @p0 desc puts the vaccine-specific
                    // match first, and limit 1 keeps only that one.
                    string valore = Scalar(cn, "select valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione = '200' " +
                                               "and codice in (@p0, @p1) order by codice = @p0 desc limit 1", v.CodiceVaccino + "_" + code, code) ?? "";
                    // Table values starting with neither P nor C produce no node.
                    if (valore.StartsWith("P") || valore.StartsWith("C"))
                        nodes[valore.StartsWith("P") ? "sani_reg" : "cond_reg"] = valore;
                }
            }
            // With no matching code the result is "", so no risk nodes appear.
            return string.Concat(nodes.Select(n => Node("codice_mw_categoria_rischio_vaccino_" + n.Key, n.Value)));
        }

        private static string Scalar(NpgsqlConnection cn, string sql, params string[] values)
        {
            using (var cmd = new NpgsqlCommand(sql, cn))
            {
                // Values bind in order as @p0, @p1, …, and a null value binds as "".
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, values[i] ?? "");
                // Returns null when there is no row or the value isn't a string.
                return cmd.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// Sets the main thread to a single-threaded apartment for the COM server object.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // With fewer than two arguments the key is "", which matches no case and falls through
            // to Usage.
            string what = args.Length > 1 ? args[0] + " " + args[1] : "";
            var notifications = new Notifications();
            // The server class is called through its COM interface, the same surface the host
            // sees.
            IGalsaraCom com = new VaccinazioniGALSARA();
            var doses = new VaccinoAdapter(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
            switch (what)
            {
                case "notify open-immunization":
                    // The patient id is hex-encoded, while the user id and project go in as given.
                    notifications.Notification("OPEN_IMMUNIZATION", "<evento><segpaz>" + Hex(args[3]) + "</segpaz><segprov>" + args[2] + "</segprov><segtvac>" + args[4] + "</segtvac></evento>", "");
                    return 0;
                case "notify scanned-immunization":
                    notifications.Notification("OPEN_SCANNED_IMMUNIZATION", "<evento>" + Scan("OPEN_SCANNED_IMMUNIZATION_RESULT", args[2], args[3], args[4]) + "</evento>", "");
                    return 0;
                case "notify scanned-recipe":
                    notifications.Notification("OPEN_SCANNED_RECIPE", "<evento>" + Scan("OPEN_SCANNED_RECIPE_RESULT", args[2], args[3], args[4]) + "<segall>" + args[5] + "</segall></evento>", "");
                    return 0;
                case "vaccine send":
                {
                    // Note the order: the dose id (args[3]) comes first and the patient id
                    // (args[2]) second.
                    Vaccino dose = doses.GetVaccinoByID(args[3], args[2]);
                    // args[4] and args[5] are the registry credentials.
                    string esito = com.InvioVaccinazione(Evento(dose), args[4], args[5]);
                    Console.WriteLine(esito);
                    // the host keeps the registry id on the dose, so that a later send is a change
                    if (!esito.StartsWith("[") && esito != "OK")
                        doses.SetInformazioniAggiuntiveVaccino(args[2], args[3], dose.SitoInoculo, dose.ViaDiSomministrazione, dose.CampagnaVaccinale == true ? "1" : "0",
                            dose.PercorsoVaccinale == true ? "1" : "0", esito, dose.MotivoVaccinazione.FirstOrDefault(), dose.CodicePip,
                            dose.CodiceIstatLuogoVaccinazione, dose.CodiceDistrettoLuogoVaccinazione, dose.Oscurato == true);
                    return 0;
                }
                case "vaccine delete":
                    // A delete rebuilds the same event XML as a send and prints the reply.
                    Console.WriteLine(com.CancellaVaccinazione(Evento(doses.GetVaccinoByID(args[3], args[2])), args[4], args[5]));
                    return 0;
                case "vaccine pending":
                    Console.WriteLine(com.VerificaStatoInvio(args[2]));
                    return 0;
                case "vaccine lots":
                    // The vaccine code is optional; without a seventh argument null is passed.
                    Console.WriteLine(com.GetLotti(args[2], args[3], args.Length > 6 ? args[6] : null, args[4], args[5]));
                    return 0;
                case "vaccine certificate":
                case "vaccine data":
                    try
                    {
                        // "" is passed for the provider/unit code. The certificate reply is
                        // Base64-decoded to UTF-8 text, and a null reply decodes to "" and prints
                        // an empty line.
                        Console.WriteLine(args[1] == "data" ? com.RecuperoDatiVaccinali(args[2], "", args[3], args[4])
                            : Encoding.UTF8.GetString(Convert.FromBase64String(com.CertificatoVaccinale(args[2], "", args[3], args[4]) ?? "")));
                        return 0;
                    }
                    catch (Exception e)
                    {
                        // the registry's refusal, as the host shows it
                        Console.WriteLine(e.Message);
                        // Only this command maps a thrown exception to an exit code; exceptions in
                        // the other commands propagate.
                        return 1;
                    }
                case "vaccine sendable":
                    Console.WriteLine(com.IsVaccinoInviabile(args[2]));
                    return 0;
            }
            // Reached for any unmatched command; the usage goes to stderr and the exit code is 2.
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
