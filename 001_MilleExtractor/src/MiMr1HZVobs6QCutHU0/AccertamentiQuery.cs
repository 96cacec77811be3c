using System;
using System.Collections.Generic;
using Batching;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter;

namespace MiMr1HZVobs6QCutHU0
{
    /// <summary>
    /// Exam loader: FindIdentities picks the doctor's patients (or the selected one) that have
    /// exams registered in the period; GetItems then holds one List&lt;Accertamento&gt; per patient.
    /// </summary>
    internal class AccertamentiQuery : IIdentityFinder
    {
        private readonly List<object> items = new List<object>();

        /// <summary>
        /// A null Patient means all the practitioner's patients. To is a whole day: exams of that
        /// day are included.
        /// </summary>
        public List<IIdMw> FindIdentities(IIdMw Patient, IUser Practitioner, DateTime From, DateTime To)
        {
            DateTime from = From.Date;
            DateTime to = To.Date.AddDays(1);
            this.items.Clear();
            using(AccertamentiAdapter adapter = new AccertamentiAdapter(Millennium.PDS.Contract.GlobalsPds.BackEnd))
            {
                List<IIdMw> identities = adapter.GetPazientiConAccertamenti(Practitioner?.IdMw?.IdStr, Patient?.IdStr, from, to);
                foreach(IIdMw id in identities)
                {
                    this.items.Add(adapter.GetAccertamenti(id.IdStr, from, to));
                }
                return identities;
            }
        }

        public List<object> GetItems()
        {
            return this.items;
        }
    }
}
