// Stand-in for the host's resource names (configuration file name and log labels) passed to its
// settings and logging.
namespace DAO
{
    public static partial class SR
    {
        public const string XMLConfigurationFile = "host.settings";
        public const string LOG_HEADER_WEBSERVICE = "WEBSERVICE";
        public const string DATA_ORA_EROGAZIONE_TAG_LOG_MESSAGE = "DATA_ORA_EROGAZIONE";
        public const string LOG_REST_WEB_SERVICE_POST_VACCNC_ERROR_MESSAGE = "REST_WEB_SERVICE_POST_VACCNC_ERROR";
        public const string POST_VACCINAZIONI_TAG_LOG_MESSAGE = "POST_VACCINAZIONI";
    }
}
