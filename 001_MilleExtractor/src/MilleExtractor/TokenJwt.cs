/*
 * Obtains a JWT by posting HTTP Basic credentials to an authentication endpoint, whose base URL is
 * read from the configured properties manager. Get delegates to CallJwtService, which sends the
 * request, logs the response with the token masked by RedactToken, and reads the jwt field from
 * the JSON body. Any failure during the call is logged and then rethrown to the caller.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using Utility;
using DAO.Millewin;
using System.Xml;
using DAO;
using Beans;

namespace MilleExtractor
{
    public class TokenJwt
    {
        private string Token { get; set; }
        public string Username { get; }
        public string Password { get; }

        public TokenJwt(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Get()
        {
            // Because Token is emptied here, the IsNullOrEmpty test below holds on every call, so
            // each call to Get requests a new token from the service.
            this.Token = string.Empty;

            if (String.IsNullOrEmpty(Token))
            {
                Token = CallJwtService(Username, Password);
            }
            else
            {
                if (!GenericUtils.IsValidJwt(Token))
                {
                    Token = string.Empty;
                    return Get();
                }
            }

            return Token;
        }

        public string CallJwtService(string username, string password)
        {
            string tokenJwt = string.Empty;

            // This sets the process-wide ServicePointManager protocols, allowing TLS 1.0, 1.1 and
            // 1.2, so it also affects other connections made in the same process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            try
            {
                string urlApiNoAuth = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("it.teltaza.mw.legacyStore.call.source", "ws.jwtApi.url", SR.XMLConfigurationFile);

                using (HttpClient client = new HttpClient(new HttpClientHandler()))
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, urlApiNoAuth + "/authenticate");
                    // The Basic value is the base64 of the ASCII text "username:password"; for
                    // example, user "a" with password "b" gives "a:b", which encodes to "YTpi".
                    // Characters outside ASCII become '?'.
                    var byteArray = Encoding.ASCII.GetBytes(username + ":" + password);

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                    // The body is empty but typed as JSON; the credentials travel only in the
                    // Authorization header.
                    request.Content = new StringContent("");
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // .Result blocks the calling thread until the response arrives.
                    HttpResponseMessage response = client.SendAsync(request).Result;

                    // A non-success status throws HttpRequestException, which the catch below logs
                    // and rethrows.
                    response.EnsureSuccessStatusCode();

                    string responseJson = response.Content.ReadAsStringAsync().Result;

                    ManagerProxy.getInstance().DebugLogManager.LogResponse(RedactToken(responseJson), SR.LOG_HEADER_WEBSERVICE, SR.DATA_ORA_EROGAZIONE_TAG_LOG_MESSAGE, XmlNodeType.Document.ToString(), false);

                    var jsonData = JObject.Parse(responseJson);
                    // If the response has no jwt field, the cast yields null and that null is
                    // returned.
                    tokenJwt = (string)jsonData["jwt"];
                }
            }
            catch (Exception ex) 
            {
                ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, SR.LOG_REST_WEB_SERVICE_POST_VACCNC_ERROR_MESSAGE, SR.POST_VACCINAZIONI_TAG_LOG_MESSAGE, XmlNodeType.Document.ToString(), false);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            return tokenJwt;
        }

        /// <summary>
        /// Replaces the jwt value with "***" so the token is never written to the log, and returns
        /// any text that does not parse as a JSON object unchanged.
        /// </summary>
        private static string RedactToken(string json)
        {
            try
            {
                var data = JObject.Parse(json);
                if (data["jwt"] != null)
                {
                    data["jwt"] = "***";
                }
                return data.ToString();
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return json;
            }
        }
    }
}
