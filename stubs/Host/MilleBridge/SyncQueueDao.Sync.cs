// Stand-in for the host's sync queue: a request for a new sync of a user is a row of sync_queue
// (schema.sql).
using Beans.Interface;

namespace MilleBridge.QueueAdapter
{
    public partial class SyncQueueDao
    {
        public void AddRowForNewSync(IIdMw idUtente)
        {
            Scalar("insert into sync_queue (id_utente) values (@p0)", idUtente.IdStr);
        }
    }
}
