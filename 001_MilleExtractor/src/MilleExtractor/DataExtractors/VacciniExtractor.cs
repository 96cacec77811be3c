using System;
using System.Collections.Generic;
using System.Linq;
using Batching;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Utility;

namespace MilleExtractor.DataExtractors
{
    /// <summary>
    /// Loads the vaccinations given between two days through the host's vaccine adapter: those of
    /// one patient, or with no patient those recorded by the practitioner. GetItems returns a
    /// one-element list whose item is the loaded List&lt;Vaccino&gt;; each FindIdentities call
    /// replaces its content.
    /// </summary>
    internal class VacciniExtractor : IIdentityFinder
    {
        private DBConnectionParams _dbParams;
        private List<Vaccino> _vaccini;

        public VacciniExtractor()
        {
            _dbParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            _vaccini = new List<Vaccino>();
        }

        public List<object> GetItems()
        {
            return new List<object> { _vaccini };
        }

        /// <summary>
        /// Both days are included, whatever time they carry. Returns the ids of the patients whose
        /// doses were loaded.
        /// </summary>
        public List<IIdMw> FindIdentities(IIdMw patientId, IUser user, DateTime from, DateTime to)
        {
            string patientIdStr = patientId != null ? patientId.IdStr : null;
            IVaccinoAdapter<Vaccino> adapter = new VaccinoAdapter(_dbParams);
            _vaccini.Clear();
            if (!string.IsNullOrEmpty(patientIdStr))
                _vaccini.AddRange(adapter.GetVaccini(patientIdStr, null, from.Date, to.Date, null, TipoEstrazioneVaccino.DaTutti, null));
            else
                _vaccini.AddRange(adapter.GetVaccini(null, user.IdMw.IdStr, from.Date, to.Date, null, TipoEstrazioneVaccino.Count, null));
            return _vaccini.GroupBy(v => v.IdPazienteMw.IdStr).Select(g => g.First().IdPazienteMw).ToList();
        }
    }
}
