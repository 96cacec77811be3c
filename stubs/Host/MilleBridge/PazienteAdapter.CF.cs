// Stand-in for the host's patient adapter: a doctor's patient found by tax code (table pazienti of
// schema.sql).
using System.Linq;
using Beans;

namespace MilleBridge.Adapter.Interface
{
    public partial interface IPatientAdapter<T>
    {
        T GetPatientFromCF(string idMedico, string codiceFiscale);
    }
}

namespace MilleBridge.Adapter
{
    public partial class PazienteAdapter
    {
        /// <summary>The patient of that tax code among the doctor's patients (any doctor's when idMedico is empty); null when none.</summary>
        public IPaziente GetPatientFromCF(string idMedico, string codiceFiscale)
        {
            return Query("select * from pazienti where upper(codice_fiscale) = upper(@p1) and (coalesce(@p0, '') = '' or id_medico is null or id_medico::text = @p0) order by id",
                Map, idMedico, codiceFiscale).FirstOrDefault();
        }
    }
}
