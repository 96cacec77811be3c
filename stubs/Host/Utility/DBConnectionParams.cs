// Stand-in for the host's database settings: one connection string from the environment
// variable MILLE_DB, with a loopback default.
using System;
using Npgsql;

namespace Utility
{
    public class DBConnectionParams
    {
        public string Cnn { get; set; }

        public DBConnectionParams(string cnn)
        {
            Cnn = cnn;
        }

        public string ConnectionString()
        {
            return Cnn;
        }

        public DBConnectionParams CloneToDbConnectionParams()
        {
            return new DBConnectionParams(Cnn);
        }

        public NpgsqlConnection Open()
        {
            var cn = new NpgsqlConnection(Cnn);
            cn.Open();
            return cn;
        }
    }

    public static partial class GenericUtils
    {
        public static string MilleDbCnnString()
        {
            return Environment.GetEnvironmentVariable("MILLE_DB")
                ?? "Host=127.0.0.1;Port=5432;Database=milleps;Username=mille;Password=mille";
        }

        public static DBConnectionParams GetParamsFromMillePs_dsn(string dsn)
        {
            return new DBConnectionParams(dsn);
        }
    }

    public static partial class Translation
    {
        public static string InputCodiceFiscaleOCognome = "Inserire il codice fiscale, il cognome o il nome";
    }
}

namespace Millennium.PDS.Contract
{
    public static partial class GlobalsPds
    {
        public static Utility.DBConnectionParams BackEnd
        {
            get { return Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString()); }
        }
    }
}
