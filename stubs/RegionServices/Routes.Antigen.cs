// Stand-in for the Campania regional services of the rapid antigen tests: the token service
// (OpenID Connect client_credentials) and the antigen-test service (sendAntigenici), which keeps
// each test it receives and answers its regional protocol.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RegionServices
{
    public class AntigenRoutes : IRoutes
    {
        /// <summary>server.Store key of the registered clients (client id → secret).</summary>
        public const string ClientsKey = "soresa.clients";
        /// <summary>server.Store key of the tokens handed out (token → expiry).</summary>
        public const string TokensKey = "soresa.tokens";
        /// <summary>server.Store key of the tests received (protocol → test as sent).</summary>
        public const string TestsKey = "soresa.antigenici";

        public const string DuplicateMessage = "Tampone esistente salvato nei duplicati";

        private int lastProtocol;

        public void Register(RegionServer server)
        {
            var clients = (ConcurrentDictionary<string, string>)server.Store.GetOrAdd(ClientsKey, _ => new ConcurrentDictionary<string, string>());
            var tokens = (ConcurrentDictionary<string, DateTime>)server.Store.GetOrAdd(TokensKey, _ => new ConcurrentDictionary<string, DateTime>());
            var tests = (ConcurrentDictionary<string, JObject>)server.Store.GetOrAdd(TestsKey, _ => new ConcurrentDictionary<string, JObject>());
            clients[Environment.GetEnvironmentVariable("SORESA_CLIENT_ID") ?? "mille-campania"] =
                Environment.GetEnvironmentVariable("SORESA_SECRET") ?? "mille-campania-secret";

            server.Map("POST", "/soresa/token", req =>
            {
                var form = ProtocolRoutes.Form(req);
                string secret;
                if (form["grant_type"] != "client_credentials")
                    return Response.Json(new { error = "unsupported_grant_type", error_description = "Unsupported grant type" }, 400);
                // Client credentials are read only from the form fields or the query; a request
                // that authenticates the client by HTTP Basic, which OAuth 2.0 token endpoints
                // must accept, gets 401 here.
                if (form["client_id"] == null || !clients.TryGetValue(form["client_id"], out secret) || secret != form["client_secret"])
                    return Response.Json(new { error = "unauthorized_client", error_description = "Invalid client credentials" }, 401);
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = DateTime.UtcNow.AddMinutes(5);
                return Response.Json(new { access_token = token, expires_in = 300, token_type = "Bearer", scope = "" });
            });

            server.Map("POST", "/soresa/antigenici/sendAntigenici", req =>
            {
                string auth = req.Headers["Authorization"] ?? "";
                DateTime expiry;
                if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out expiry) || expiry < DateTime.UtcNow)
                    return Response.Json(new { message = "Unauthorized" }, 401);
                var test = req.Json() as JObject;
                foreach (string name in new[] { "cfAssistito", "cfMedicoTitolare", "dataEsecuzioneTestSierologico", "risultato", "tipologiaTest" })
                    if (string.IsNullOrEmpty((string)test?[name]))
                        return Response.Json(new { message = name + " mancante" }, 400);
                string key = (string)test["protocolloTransazione"];
                if (string.IsNullOrEmpty(key))
                    key = test["cfAssistito"] + "|" + test["dataEsecuzioneTestSierologico"] + "|" + test["orarioTest"];
                lock (tests)
                {
                    foreach (JObject held in tests.Values)
                        if ((string)held["key"] == key)
                            return Response.Json(new { message = DuplicateMessage }, 400);
                    string protocol = "SIN" + Interlocked.Increment(ref lastProtocol).ToString("D8");
                    test["key"] = key;
                    tests[protocol] = test;
                    return Response.Json(new { message = protocol });
                }
            });
        }
    }
}
