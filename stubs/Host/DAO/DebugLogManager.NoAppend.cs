// Stand-in for the host's log: the request/response log calls without the last flag.
namespace DAO.Millewin
{
    public partial class DebugLogManager
    {
        public void LogRequest(string text, string company, string operation, string ext) { LogRequest(text, company, operation, ext, false); }
        public void LogResponse(string text, string company, string operation, string ext) { LogResponse(text, company, operation, ext, false); }
    }
}
