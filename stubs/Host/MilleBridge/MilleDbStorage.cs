// Stand-in for the host's database storage and sync queue, on the host database.
using System;
using System.Data.Common;
using Beans.Interface;
using Npgsql;
using Utility;

namespace MilleBridge
{
    public partial class MilleDbStorage : BaseDao
    {
        public MilleDbStorage(DBConnectionParams p) : base(p) { }
    }
}

namespace MilleBridge.QueueAdapter
{
    public partial class SyncQueueDao : MilleBridge.Adapter.AdapterBase
    {
        public SyncQueueDao(DBConnectionParams p) : base(p) { }
    }
}
