// Stand-in for the regional vaccination registry "OnVacApi" that the vaccination COM server
// (002_LanvedorGALSARA) calls: it keeps the vaccinations it receives (in memory, per server start) and
// answers the association id, the patient's data, the COVID certificate and the lots from them.
// Accounts: env REGISTRY_ACCOUNTS ("user:password;..."; default "medico:pwd"), company code: env
// REGISTRY_AZIENDA (default "200201"); other AUTH_USER / AUTH_PWD / AUTH_AZIENDA headers get 401.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RegionServices
{
    public class RegistryRoutes : IRoutes
    {
        private const string Api = "/OnVacApi/api";
        public const string AlreadyRegistered = "L'associazione specificata è già stata registrata al paziente, nella stessa data";

        private readonly List<JObject> vaccinazioni = new List<JObject>();
        private int lastId;

        public void Register(RegionServer server)
        {
            server.Map("POST", Api + "/RegistrazioneVaccinazione/InserisciVaccinazione", req => Authorized(req) ?? Inserisci(Body(req)));
            server.Map("POST", Api + "/RegistrazioneVaccinazione/ModificaVaccinazione", req => Authorized(req) ?? Modifica(Body(req)));
            server.Map("POST", Api + "/RegistrazioneVaccinazione/EliminaVaccinazione", req => Authorized(req) ?? Elimina(Body(req)));
            server.Map("GET", Api + "/VaccinazioniEseguite/GetDatiVaccinali", req => Authorized(req) ?? DatiVaccinali(req.Query["CodiceFiscale"]));
            server.Map("GET", Api + "/CertificatoVaccinale/GetCertificatoVaccinaleCovid", req => Authorized(req) ?? Certificato(req.Query["CodiceFiscale"]));
            server.Map("GET", Api + "/Lotti/GetLotti", req => Authorized(req) ?? Lotti(req.Query["CodiceUsl"], req.Query["AIC"], req.Query["Antigene"]));
        }

        /// <summary>Null when the headers name a known account and the company; else a 401 reply.</summary>
        private static Response Authorized(Request req)
        {
            string accounts = Environment.GetEnvironmentVariable("REGISTRY_ACCOUNTS") ?? "medico:pwd";
            string azienda = Environment.GetEnvironmentVariable("REGISTRY_AZIENDA") ?? "200201";
            string account = req.Headers["AUTH_USER"] + ":" + req.Headers["AUTH_PWD"];
            if (accounts.Split(';').Contains(account) && req.Headers["AUTH_AZIENDA"] == azienda)
                return null;
            return Response.Json(new { Success = false, Message = "Credenziali non valide" }, 401);
        }

        private static Response Esito(bool success, string message, object extra = null)
        {
            var reply = new JObject { ["Success"] = success, ["Message"] = message ?? "" };
            if (extra != null)
                reply.Merge(JObject.FromObject(extra));
            return Response.Json(reply);
        }

        /// <summary>The request's JSON object; dates stay as the text sent.</summary>
        private static JObject Body(Request req)
        {
            return JsonConvert.DeserializeObject<JObject>(req.Body ?? "", new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        /// <summary>A field of a request or of a kept vaccination; names are matched in any case.</summary>
        private static string S(JObject json, string name)
        {
            return (string)json?.GetValue(name, StringComparison.OrdinalIgnoreCase) ?? "";
        }

        private static DateTime? Date(JObject json, string name)
        {
            DateTime d;
            return DateTime.TryParse(S(json, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && d.Year > 1900 ? d : (DateTime?)null;
        }

        private Response Inserisci(JObject v)
        {
            if (S(v, "CodiceFiscalePaziente") == "")
                return Esito(false, "Codice fiscale del paziente obbligatorio");
            if (S(v, "CodiceAssociazione") == "")
                return Esito(false, "Associazione vaccinale non indicata per il prodotto " + S(v, "CodiceAic"));
            if (S(v, "CodiceLotto") == "")
                return Esito(false, "Codice lotto obbligatorio");
            DateTime? data = Date(v, "DataEffettuazione");
            if (data == null)
                return Esito(false, "Data di effettuazione non valida");
            lock (vaccinazioni)
            {
                if (vaccinazioni.Any(x => S(x, "CodiceFiscalePaziente") == S(v, "CodiceFiscalePaziente")
                                          && S(x, "CodiceAssociazione") == S(v, "CodiceAssociazione")
                                          && Date(x, "DataEffettuazione")?.Date == data.Value.Date))
                    return Esito(false, AlreadyRegistered);
                v["IdAssociazione"] = (++lastId).ToString("D8");
                v["DataOraRegistrazione"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
                vaccinazioni.Add(v);
                return Esito(true, "", new { IdAssociazione = (string)v["IdAssociazione"] });
            }
        }

        /// <summary>The patient's registry vaccination of that association id; null when there is none.</summary>
        private JObject Find(JObject v)
        {
            return vaccinazioni.FirstOrDefault(x => S(x, "IdAssociazione") == S(v, "IdAssociazione")
                                                     && S(x, "CodiceFiscalePaziente") == S(v, "CodiceFiscalePaziente"));
        }

        private Response Modifica(JObject v)
        {
            lock (vaccinazioni)
            {
                JObject stored = Find(v);
                if (stored == null)
                    return Esito(false, "Vaccinazione " + S(v, "IdAssociazione") + " non trovata per il paziente");
                foreach (JProperty p in v.Properties().Where(p => p.Value.Type != JTokenType.Null))
                {
                    stored.Property(p.Name, StringComparison.OrdinalIgnoreCase)?.Remove();
                    stored[p.Name] = p.Value;
                }
                return Esito(true, "", new { IdAssociazione = S(stored, "IdAssociazione") });
            }
        }

        private Response Elimina(JObject v)
        {
            lock (vaccinazioni)
            {
                JObject stored = Find(v);
                if (stored == null)
                    return Esito(false, "Vaccinazione " + S(v, "IdAssociazione") + " non trovata per il paziente");
                vaccinazioni.Remove(stored);
                return Esito(true, "");
            }
        }

        private List<JObject> DiPaziente(string codiceFiscale)
        {
            lock (vaccinazioni)
                return vaccinazioni.Where(x => string.Equals(S(x, "CodiceFiscalePaziente"), codiceFiscale, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => Date(x, "DataEffettuazione")).ToList();
        }

        private Response DatiVaccinali(string codiceFiscale)
        {
            if (string.IsNullOrEmpty(codiceFiscale))
                return Esito(false, "Codice fiscale obbligatorio");
            var dati = DiPaziente(codiceFiscale).Select(x => new
            {
                IdAssociazione = S(x, "IdAssociazione"),
                CodiceAssociazione = S(x, "CodiceAssociazione"),
                DataEffettuazione = S(x, "DataEffettuazione"),
                DataOraRegistrazione = S(x, "DataOraRegistrazione"),
                CodiceUsl = S(x, "CodiceUsl"),
                CodiceStruttura = S(x, "CodiceStruttura"),
                MnemonicoUnitaErogatrice = S(x, "CodiceUnitaErogatrice"),
                CodiceLotto = S(x, "CodiceLotto"),
                CodiceNomeCommerciale = S(x, "CodiceNomeCommerciale"),
                CodiceAic = S(x, "CodiceAic"),
                CodiceSitoInoculazione = S(x, "CodiceSitoInoculazione"),
                CodiceViaSomministrazione = S(x, "CodiceViaSomministrazione"),
                CodiceISTATComuneEffettuazione = S(x, "CodiceIstatComuneEffettuazione"),
                CodiceFiscaleVaccinatore = S(x, "CodiceVaccinatore"),
                ADomicilio = S(x, "ADomicilio").Equals("True", StringComparison.OrdinalIgnoreCase),
                Gravidanza = S(x, "Gravidanza").Equals("True", StringComparison.OrdinalIgnoreCase),
                InfezionePregressaCovid = S(x, "InfezionePregressaCovid"),
                DataPrimoTamponePositivoCovid = Date(x, "DataPrimoTamponePositivoCovid"),
                TipoPagamento = S(x, "TipoPagamento"),
                CodiceCondizioneSanitaria = S(x, "CodiceCondizioneSanitaria"),
                CodiceCondizioneRischio = S(x, "CodiceCondizioneRischio"),
                Visibilita = true,
            }).ToList();
            return Esito(true, "", new { DatiVaccinali = dati });
        }

        /// <summary>A text certificate (Base64) of the patient's COVID doses (associations named COV...).</summary>
        private Response Certificato(string codiceFiscale)
        {
            if (string.IsNullOrEmpty(codiceFiscale))
                return Esito(false, "Codice fiscale obbligatorio");
            var dosi = DiPaziente(codiceFiscale).Where(x => S(x, "CodiceAssociazione").StartsWith("COV", StringComparison.OrdinalIgnoreCase)).ToList();
            if (dosi.Count == 0)
                return Esito(false, "Nessuna vaccinazione anti COVID-19 registrata per il paziente " + codiceFiscale);
            var text = new StringBuilder();
            text.AppendLine("Certificato vaccinale COVID-19");
            text.AppendLine("Codice fiscale: " + codiceFiscale.ToUpperInvariant());
            foreach (JObject x in dosi)
                text.AppendLine(Date(x, "DataEffettuazione")?.ToString("dd/MM/yyyy") + " " + S(x, "CodiceAssociazione") + " AIC " + S(x, "CodiceAic") + " lotto " + S(x, "CodiceLotto"));
            return Esito(true, "", new { Certificato = Convert.ToBase64String(Encoding.UTF8.GetBytes(text.ToString())) });
        }

        /// <summary>The lots of the vaccinations received for the USL, by AIC code or by association.</summary>
        private Response Lotti(string codiceUsl, string aic, string antigene)
        {
            if (string.IsNullOrEmpty(aic) && string.IsNullOrEmpty(antigene))
                return Esito(false, "Indicare AIC o Antigene");
            List<JObject> found;
            lock (vaccinazioni)
                found = vaccinazioni.Where(x => (string.IsNullOrEmpty(codiceUsl) || S(x, "CodiceUsl") == codiceUsl)
                                                && (string.IsNullOrEmpty(aic) ? S(x, "CodiceAssociazione") == antigene : S(x, "CodiceAic") == aic)).ToList();
            var lotti = found.GroupBy(x => S(x, "CodiceAic") + "|" + S(x, "CodiceLotto")).Select(g => g.Last()).Select(x => new
            {
                CodiceLotto = S(x, "CodiceLotto"),
                DataScadenza = S(x, "DataScadenzaLotto"),
                CodiceAIC = S(x, "CodiceAic"),
                CodiceNomeCommerciale = S(x, "CodiceNomeCommerciale"),
                CodiceAssociazione = S(x, "CodiceAssociazione"),
            }).ToList();
            return Response.Json(lotti);
        }
    }
}
