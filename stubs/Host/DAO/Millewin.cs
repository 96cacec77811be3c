// Stand-in for the host program's automation object (DAO.Millewin.Millewin, contract IMillewin): the host
// program itself is not rebuilt; the stand-in records what it is asked.
using System.Collections.Generic;

namespace Millennium.Millewin.Contract
{
    public partial interface IMillewin
    {
        bool Connetti(string applicazione, string chiave, string username, string password, object opzioni);
        void Disconnetti();
    }
}

namespace DAO.Millewin
{
    using Millennium.Millewin.Contract;

    public partial class Millewin : IMillewin
    {
        /// <summary>Every request received, in order ("Connetti username", "Disconnetti").</summary>
        public static readonly List<string> Requests = new List<string>();

        public bool Connected { get; private set; }

        public bool Connetti(string applicazione, string chiave, string username, string password, object opzioni)
        {
            lock (Requests) Requests.Add("Connetti " + applicazione + " " + username);
            Connected = true;
            return true;
        }

        public void Disconnetti()
        {
            lock (Requests) Requests.Add("Disconnetti");
            Connected = false;
        }
    }
}
