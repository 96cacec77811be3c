// Stand-in for the host's stored service credentials (EncryptedCredentialsWrapper, Credenziali) and the
// error of the host's signing services (MefException): credentials live in table credenziali of schema.sql.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Beans;
using Utility;

namespace Beans
{
    public partial class Credenziali
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Pincode { get; set; }
    }
}

namespace Eu.Dedalus.MilleCommons.Utility
{
    public enum MefErrorType
    {
        CodiceRicettaRetry1Of3_Amp_4 = 4,
        CodiceRicettaFailed1Of3_Timeout_8 = 8,
        HsmPinCodeNotValid_15A = 0x15A,
    }

    public partial class MefException : Exception
    {
        public MefException(MefErrorType errorType, string message) : base(message)
        {
            ErrorType = errorType;
        }

        public MefErrorType ErrorType { get; private set; }
    }

    public static partial class EncryptedCredentialsWrapper
    {
        private class Store : MilleBridge.Adapter.AdapterBase
        {
            public Store() : base(null) { }
            public new System.Collections.Generic.List<T> Query<T>(string sql, Func<System.Data.Common.DbDataReader, T> map, params object[] args) { return base.Query(sql, map, args); }
            public new object Scalar(string sql, params object[] args) { return base.Scalar(sql, args); }
        }

        /// <summary>
        /// The user's credentials for the service; null when none are stored. The PIN is given only
        /// when withPin is set; a locked password is not given (it must be entered again). The
        /// stand-in has no client certificates and ignores the key.
        /// </summary>
        public static Credenziali GetCredenziali(string service, bool withPin, string userId, out X509Certificate2 certificate, string key)
        {
            certificate = null;
            return new Store().Query("select * from credenziali where servizio = @p0 and id_utente = @p1", r => new Credenziali
            {
                Username = r["username"] as string,
                Password = true.Equals(r["bloccata"]) ? null : r["password"] as string,
                Pincode = withPin ? r["pincode"] as string : null,
            }, service, userId).FirstOrDefault();
        }

        public static void DeletePin(string service, string codiceFiscale, global::Beans.IUser user)
        {
            new Store().Scalar("update credenziali set pincode = null where servizio = @p0 and id_utente = @p1", service, user.IdMw.IdStr);
        }

        public static void LockPassword(string service, string codiceFiscale, global::Beans.IUser user)
        {
            new Store().Scalar("update credenziali set bloccata = true where servizio = @p0 and id_utente = @p1", service, user.IdMw.IdStr);
        }
    }
}
