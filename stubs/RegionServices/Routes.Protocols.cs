// Stand-in for the regional therapy-plan services: the diabetic-aid plans (token, list, PDF),
// the aid/device protocols (token, list, document, delete, all on one address) and the drug plans
// (user token, list, PDF). It keeps the plans it is given per patient, answers the lists filtered by
// what each request carries, makes every PDF from the plan it holds, applies deletes, and
// checks each request's signature header with the public key of the client certificate.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RegionServices
{
    public class ProtocolRoutes : IRoutes
    {
        /// <summary>The client certificate (PEM or DER) whose public key checks the signatures.</summary>
        public static string CertificateFile
        {
            get
            {
                return Environment.GetEnvironmentVariable("REGION_CLIENT_CERT")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client-cert.pem");
            }
        }

        /// <summary>Document key of the protocol service's document answer.</summary>
        public const string DocumentKey = "<DOCUMENT_KEY>";

        private readonly List<JObject> plans = new List<JObject>();
        private readonly HashSet<string> tokens = new HashSet<string>();

        public void Register(RegionServer server)
        {
            // The plans the services hold: POST adds one plan or an array of them, GET lists them.
            server.Map("POST", "/stand-in/piani", AddPlans);
            server.Map("GET", "/stand-in/piani", req => { lock (plans) return Response.Json(plans); });

            server.Map("POST", "/integrato9/token", req => Response.Json(new { urlServizi = NewToken() }));
            server.Map("POST", "/integrato9/piano-terapeutico/elenco-pi", req => Checked(req, "Authorization", "x-pleadssignature", AusiliList));
            server.Map("POST", "/integrato9/piano-terapeutico/stampa-pdf", req => Checked(req, "Authorization", "x-pleadssignature", AusiliPdf));

            server.Map("POST", "/dem/api", Protocols);

            server.Map("POST", "/cefarmaci/sundryUserService", req =>
            {
                NameValueCollection form = Form(req);
                if (string.IsNullOrEmpty(form["user"]) || string.IsNullOrEmpty(form["pwd"]))
                    return Error(401, "UNAUTHORIZED", "utente o password mancanti");
                return Response.Json(new { userToken = NewToken() });
            });
            server.Map("POST", "/gespirr/elenco-pds", req => Checked(req, "JWT-Token", "SIGNATURE", DrugList));
            server.Map("POST", "/gespirr/modello-pdf", req => Checked(req, "JWT-Token", "SIGNATURE", DrugPdf));
        }

        private Response AddPlans(Request req)
        {
            JToken body = Parse(req.Body);
            IEnumerable<JObject> added = body is JArray ? body.Children<JObject>() : new[] { (JObject)body };
            lock (plans)
                foreach (JObject plan in added)
                {
                    foreach (string required in new[] { "servizio", "codiceFiscaleAssistito", "dataInizioValidita", "dataFineValidita" })
                        if (string.IsNullOrEmpty((string)plan[required]))
                            return Error(400, "BAD_REQUEST", "campo mancante: " + required);
                    plans.Add(plan);
                }
            return Response.Json(new { piani = plans.Count });
        }

        // ---- diabetic-aid plans

        private Response AusiliList(JObject body)
        {
            string tipo = (string)body["tipo"];
            DateTime today = DateTime.Today;
            DateTime? from = Date((string)body["dataInizio"]), to = Date((string)body["dataFine"]);
            Func<JObject, bool> filter;
            switch (tipo)
            {
                case "TUTTI": filter = p => true; break;
                case "ATTIVI": filter = p => Start(p) <= today && End(p) >= today; break;
                case "SCADUTI": filter = p => End(p) < today && (from == null || End(p) >= from.Value.Date) && (to == null || End(p) <= to.Value.Date); break;
                default: return Error(400, "BAD_REQUEST", "tipo non valido: " + tipo);
            }
            return List(Plans("ausili", (string)body["codiceFiscaleAssistito"]).Where(filter));
        }

        private Response AusiliPdf(JObject body)
        {
            JObject plan = Find("ausili", p => Is(p, "numeroProtocollo", body["acronimoProtocollo"]) && Is(p, "iccpInterno", body["iccprotocollo"]));
            if (plan == null)
                return Error(404, "NOT_FOUND", "piano non trovato");
            return Response.Json(new { data = new { pdf = Pdf("Piano terapeutico ausili diabetici", plan) } });
        }

        // ---- aid/device protocols: token, list, document and delete share one address

        private Response Protocols(Request req)
        {
            if (!req.Body.TrimStart().StartsWith("{"))
            {
                NameValueCollection form = Form(req);
                if (string.IsNullOrEmpty(form["Username"]) || string.IsNullOrEmpty(form["Password"]))
                    return Error(401, "UNAUTHORIZED", "credenziali mancanti");
                return Response.Json(new { accessToken = NewToken() });
            }
            return Checked(req, "Authorization", "X-Dem-Signature", body =>
            {
                if (body.ContainsKey("motivoEliminazione"))
                    return ProtocolDelete(body);
                if (body.ContainsKey("tipologiaAusilio"))
                    return ProtocolList(body);
                if (Field(body, "NumeroProtocollo") != null)
                    return ProtocolDocument(body);
                return Error(400, "BAD_REQUEST", "richiesta non riconosciuta");
            });
        }

        private Response ProtocolList(JObject body)
        {
            DateTime today = DateTime.Today;
            DateTime from, to;
            switch ((string)body["tipologiaAusilio"])
            {
                case "<TIPOLOGIA_CURRENT>": from = to = today; break;
                case "<TIPOLOGIA_LAST_TWO_WEEKS>": from = today.AddDays(-14); to = today; break;
                case "<TIPOLOGIA_DATE_RANGE>":
                    DateTime? inizioDa = Date((string)body["dataInizioDa"]), inizioA = Date((string)body["dataInizioA"]);
                    if (inizioDa == null || inizioA == null)
                        return Error(400, "BAD_REQUEST", "intervallo di date mancante");
                    from = inizioDa.Value.Date; to = inizioA.Value.Date;
                    break;
                default: return Error(400, "BAD_REQUEST", "tipologia non valida: " + (string)body["tipologiaAusilio"]);
            }
            return List(Plans("protocolli", (string)body["codiceFiscaleAssistito"]).Where(p => Start(p) <= to && End(p) >= from));
        }

        private Response ProtocolDocument(JObject body)
        {
            JObject plan = Find("protocolli", p => Is(p, "codiceFiscaleAssistito", Field(body, "CodiceFiscalePaziente")) && Is(p, "numeroProtocollo", Field(body, "NumeroProtocollo")));
            if (plan == null)
                return Error(404, "NOT_FOUND", "protocollo non trovato");
            var answer = new JObject { [DocumentKey] = new JObject { ["dati_base64"] = Pdf("Protocollo terapeutico", plan) } };
            return Response.Text(answer.ToString(Formatting.None), 200, "application/json");
        }

        private Response ProtocolDelete(JObject body)
        {
            if (string.IsNullOrEmpty((string)body["motivoEliminazione"]))
                return Error(400, "BAD_REQUEST", "motivo di eliminazione mancante");
            JObject plan = Find("protocolli", p => Is(p, "codiceFiscaleAssistito", body["codicePaziente"]) && Is(p, "numeroProtocollo", body["nperoProtocollo"]));
            if (plan == null)
                return Error(404, "NOT_FOUND", "protocollo non trovato");
            lock (plans)
                plans.Remove(plan);
            return Response.Json(new { esito = "OK" });
        }

        // ---- drug plans

        private Response DrugList(JObject body)
        {
            string farmaco = (string)body["teraupticProtocolNameValue"];
            if (!new[] { "Ranolazina", "Ticagrelor", "InibitoriPCSK9" }.Contains(farmaco))
                return Error(400, "BAD_REQUEST", "farmaco non valido: " + farmaco);
            DateTime? from = Date((string)body["dataInizioDenominazione"]), to = Date((string)body["dataFineDenominazione"]);
            return List(Plans("farmaci", (string)body["codiceFiscaleAssistito"])
                .Where(p => Is(p, "farmaco", farmaco) && (from == null || End(p) >= from.Value.Date) && (to == null || Start(p) <= to.Value.Date)));
        }

        private Response DrugPdf(JObject body)
        {
            JObject plan = Find("farmaci", p => Is(p, "numeroPerPaziente", body["numeroPerPaziente"]) && Is(p, "protocolloAIC", body["protocolloAico"]));
            if (plan == null)
                return Error(404, "NOT_FOUND", "piano non trovato");
            return Response.Json(new { pdf = new { Base64Pdf = Pdf("Piano terapeutico " + (string)plan["farmaco"], plan) } });
        }

        // ---- common parts

        /// <summary>Runs the handler when the request carries an issued token and a valid signature of its body.</summary>
        private Response Checked(Request req, string tokenHeader, string signatureHeader, Func<JObject, Response> handler)
        {
            string auth = req.Headers[tokenHeader] ?? "";
            lock (tokens)
                if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7)))
                    return Error(401, "UNAUTHORIZED", "token non valido");
            if (!SignatureValid(req.Body, req.Headers[signatureHeader]))
                return Error(403, "FORBIDDEN", "firma non valida");
            return handler((JObject)Parse(req.Body));
        }

        /// <summary>
        /// RSA/SHA-256 signature of the body, checked with the certificate's public key. The clients
        /// sign the compact JSON of the body, so the body is also tried in that form (the JSON writer
        /// of the HTTP client may escape characters differently).
        /// </summary>
        public static bool SignatureValid(string body, string signature)
        {
            byte[] sig;
            try { sig = Convert.FromBase64String(signature ?? ""); }
            catch (FormatException) { return false; }
            if (sig.Length == 0)
                return false;
            using (RSA rsa = new X509Certificate2(CertificateFile).GetRSAPublicKey())
            {
                string compact;
                try { compact = Parse(body).ToString(Formatting.None); }
                catch (JsonException) { compact = null; }
                foreach (string text in new[] { body, compact })
                    if (text != null && rsa.VerifyData(Encoding.UTF8.GetBytes(text), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return true;
            }
            return false;
        }

        private static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json ?? "")) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        /// <summary>The request's form fields (URL-encoded body), then its query's.</summary>
        internal static NameValueCollection Form(Request req)
        {
            var form = new NameValueCollection();
            foreach (string pair in (req.Body ?? "").Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    form[Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            foreach (string key in req.Query.AllKeys.Where(k => k != null))
                if (form[key] == null)
                    form[key] = req.Query[key];
            return form;
        }

        private string NewToken()
        {
            string token = Guid.NewGuid().ToString("N");
            lock (tokens)
                tokens.Add(token);
            return token;
        }

        private IEnumerable<JObject> Plans(string servizio, string codiceFiscaleAssistito)
        {
            lock (plans)
                return plans.Where(p => Is(p, "servizio", servizio) && Is(p, "codiceFiscaleAssistito", codiceFiscaleAssistito)).ToList();
        }

        private JObject Find(string servizio, Func<JObject, bool> match)
        {
            lock (plans)
                return plans.FirstOrDefault(p => Is(p, "servizio", servizio) && match(p));
        }

        /// <summary>The list answer: the plans' fields, their validity dates as the clients read them.</summary>
        private static Response List(IEnumerable<JObject> found)
        {
            var lista = new JArray();
            foreach (JObject plan in found)
            {
                var row = (JObject)plan.DeepClone();
                row.Remove("servizio");
                row["dataInizioValidita"] = Start(plan).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                row["dataFineValidita"] = End(plan).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                lista.Add(row);
            }
            var answer = new JObject
            {
                ["protocolloTransazione"] = Guid.NewGuid().ToString(),
                ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                ["listaProtocolli"] = lista,
            };
            return Response.Text(answer.ToString(Formatting.None), 200, "application/json");
        }

        private static Response Error(int status, string code, string message)
        {
            return Response.Json(new { apierror = new { status = code, timestamp = DateTime.Now.ToString("s"), message, debugMessage = message } }, status);
        }

        private static bool Is(JObject plan, string field, JToken value)
        {
            return value != null && string.Equals((string)plan[field], (string)value, StringComparison.OrdinalIgnoreCase);
        }

        private static JToken Field(JObject body, string name)
        {
            return body.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime Start(JObject plan) { return Date((string)plan["dataInizioValidita"]).Value.Date; }
        private static DateTime End(JObject plan) { return Date((string)plan["dataFineValidita"]).Value.Date; }

        /// <summary>A date the clients send (UTC, with or without time and "Z") or a plan's date, as local time.</summary>
        private static DateTime? Date(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            DateTime d;
            string[] utc = { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss.fffZ", "yyyy-MM-dd" };
            if (DateTime.TryParseExact(text, utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d) && text.Length > 10)
                return d.ToLocalTime();
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>A one-page PDF listing the plan's fields, as base64.</summary>
        private static string Pdf(string title, JObject plan)
        {
            var lines = new List<string> { title, "" };
            foreach (JProperty p in plan.Properties().Where(p => p.Name != "servizio"))
                lines.Add(p.Name + ": " + (string)p.Value);
            return Convert.ToBase64String(StandIns.SimplePdf.FromLines(lines));
        }
    }
}
