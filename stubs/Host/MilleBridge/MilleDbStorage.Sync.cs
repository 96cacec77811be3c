// Stand-in for the host's sync switch: a user's sync is enabled when forced or when the user is
// listed as enabled in sync_utenti (schema.sql).
using System;

namespace MilleBridge
{
    public partial class MilleDbStorage
    {
        public bool IsSyncEnabled(string idUtente, bool force)
        {
            if (force)
                return true;
            return Convert.ToBoolean(Scalar("select exists(select 1 from sync_utenti where id_utente = @p0 and abilitato)", idUtente));
        }
    }
}
