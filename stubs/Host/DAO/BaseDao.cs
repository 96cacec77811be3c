// Stand-in for the host's DAO base: the database provider of the host database (PostgreSQL).
using System.Data.Common;
using Npgsql;
using Utility;

namespace DAO
{
    public abstract partial class BaseDao : MilleBridge.Adapter.AdapterBase
    {
        protected BaseDao(DBConnectionParams p) : base(p) { }

        public DbProviderFactory ProviderFactory { get { return NpgsqlFactory.Instance; } }
    }
}
