// Stand-in for the host's base data-access class: the provider factory of the host database.
using System.Data.Common;
using Npgsql;
using Utility;

namespace MilleBridge
{
    public abstract partial class BaseDao : MilleBridge.Adapter.AdapterBase
    {
        protected BaseDao(DBConnectionParams p) : base(p) { }

        public DbProviderFactory ProviderFactory { get { return NpgsqlFactory.Instance; } }
    }
}
