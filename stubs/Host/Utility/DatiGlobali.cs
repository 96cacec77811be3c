// Stand-in for the host's session data: the id of the user logged into the host, set by whoever
// plays the host (the program's start, or a test) before the window opens.
namespace Utility
{
    public partial class DatiGlobali
    {
        private static readonly DatiGlobali instance = new DatiGlobali();
        private string idUtente;

        public static DatiGlobali getInstance() { return instance; }

        public string IDUtente() { return idUtente; }

        /// <summary>Logs the user in: the host does this at its own start.</summary>
        public void SetIDUtente(string id) { idUtente = id; }
    }
}
