using System;
using DAO.Millewin;
using RestSharp;

namespace IO.Swagger.Client
{
    /// <summary>
    /// Settings shared by the API clients: the service address and the bearer token.
    /// </summary>
    public class Configuration
    {
        private string basePath;

        /// <summary>
        /// The service address; unless set, the host setting mw_gate|SORESA_url_antigenici.
        /// </summary>
        public string BasePath
        {
            get { return basePath ?? Convert.ToString(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_url_antigenici", "")); }
            set { basePath = value; }
        }
        public string AccessToken { get; set; }

        /// <summary>
        /// Raises an HTTP error status, or a call that got no answer, as an ApiException whose
        /// message carries the service's error text.
        /// </summary>
        public static readonly ExceptionFactory DefaultExceptionFactory = (methodName, response) =>
        {
            int status = (int)response.StatusCode;
            if (status >= 400)
                return new ApiException(status, string.Format("Error calling {0}: {1}", methodName, response.Content), response.Content);
            if (status == 0)
                return new ApiException(status, string.Format("Error calling {0}: {1}", methodName, response.ErrorMessage), response.ErrorMessage);
            return null;
        };
    }
}
