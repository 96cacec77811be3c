/*
 * Overrides the prescription sync operations of d1FuoIrWRTPi6KdwJPM.PrescriptionSyncBase so that
 * none of them reads or writes data. The two lookups return an empty list or null, and the save,
 * archive, schedule and close calls return without touching their arguments or adapter.
 */
using System.Collections.Generic;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter.Interface;

namespace Prescriptions.Sync
{
    internal class PrescriptionSyncService : d1FuoIrWRTPi6KdwJPM.PrescriptionSyncBase
    {
        internal override List<Accertamento> GetAccertamenti(IIdMw patientId, IUser utente,
            System.DateTime dateFrom, System.DateTime dateTo,
            IAccertamentoPrescrAdapter<Accertamento> ad)
        {
            // A new empty list per call, so callers can enumerate it or add to it without a null
            // check.
            return new List<Accertamento>();
        }

        public override void SaveVisits(List<Visita> visitsList)
        {
        }

        public override void SchedulePpip(IIdMw patientId, IUser utente, System.DateTime dateFrom, System.DateTime dateTo,
            IPpipPrescrAdapter<PPIP> ad)
        {
        }

        public override void ClosePpip(IIdMw patientId, IUser utente, System.DateTime dateFrom, System.DateTime dateTo,
            IPpipPrescrAdapter<PPIP> ad)
        {
        }

        public override List<Visita> GetVisits(IIdMw patientId, IUser utente, System.DateTime dateFrom, System.DateTime dateTo,
            IVisitaAdapter<Visita> ad)
        {
            // Callers must check for null here, unlike GetAccertamenti, which yields an empty
            // list.
            return null;
        }

        public override void ArchiveVisits(List<Visita> visitsList)
        {
        }
    }
}
