// Stand-in for the host program's automation object: opening a patient's record in the host
// program. The host program is not rebuilt: the request is recorded and answered from the host
// database.
using Beans;

namespace Millennium.Millewin.Contract
{
    public partial interface IMillewin
    {
        int SetCurrentPatient(IdMwPatient idPaziente, string sezione);
    }
}

namespace DAO.Millewin
{
    public partial class Millewin
    {
        /// <summary>
        /// 0 when not connected, -1 when the patient is not in the host database, 1 when the
        /// patient's record (at the given section) is opened.
        /// </summary>
        public int SetCurrentPatient(IdMwPatient idPaziente, string sezione)
        {
            lock (Requests) Requests.Add("SetCurrentPatient " + idPaziente.IdStr + " " + sezione);
            if (!Connected)
                return 0;
            using (var pazienti = new MilleBridge.Adapter.PazienteAdapter(null))
                return pazienti.GetPatientFromId(idPaziente.IdStr) == null ? -1 : 1;
        }
    }
}
