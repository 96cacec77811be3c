// Stand-in for the host's database storage and sync queue, on the host database.
using System;
using System.Data.Common;
using Beans.Interface;
using Npgsql;
using Utility;

namespace MilleBridge
{
    public partial class MilleDbStorage : DAO.BaseDao
    {
        public MilleDbStorage(DBConnectionParams p) : base(p) { }

        public DbProviderFactory ProviderFactory { get { return NpgsqlFactory.Instance; } }
    }
}

namespace MilleBridge.QueueAdapter
{
    public partial class SyncQueueDao : MilleBridge.Adapter.AdapterBase
    {
        public SyncQueueDao(DBConnectionParams p) : base(p) { }
    }
}
