// Stand-in for the host's vaccine adapter: the registry's record of a sent dose, as the export
// window stores it (table vaccini of schema.sql).
using Beans;

namespace MilleBridge.Adapter.Interface
{
    public partial interface IVaccinoAdapter<T>
    {
        void addVaccinoToAnagaraficaVaccino(string idPaziente, string id, string sitoInoculo, string viaDiSomministrazione,
            string campagnaVaccinale, string percorsoVaccinale, string idEsterno, string motivoVaccinazione,
            string codicePip, string codiceIstatLuogo, string codiceDistrettoLuogo, bool oscurato);
    }
}

namespace MilleBridge.Adapter
{
    public partial class VaccinoAdapter
    {
        /// <summary>
        /// Records the dose as the registry holds it: the same additional data and registry id that
        /// SetInformazioniAggiuntiveVaccino stores, on the dose's row.
        /// </summary>
        public void addVaccinoToAnagaraficaVaccino(string idPaziente, string id, string sitoInoculo, string viaDiSomministrazione,
            string campagnaVaccinale, string percorsoVaccinale, string idEsterno, string motivoVaccinazione,
            string codicePip, string codiceIstatLuogo, string codiceDistrettoLuogo, bool oscurato)
        {
            SetInformazioniAggiuntiveVaccino(idPaziente, id, sitoInoculo, viaDiSomministrazione, campagnaVaccinale, percorsoVaccinale,
                idEsterno, motivoVaccinazione, codicePip, codiceIstatLuogo, codiceDistrettoLuogo, oscurato);
        }
    }
}
