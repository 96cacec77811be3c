// Stand-in for the host's data adapters: users and patients read from the host database
// (tables utenti and pazienti of schema.sql).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Beans;
using Beans.Interface;
using Npgsql;
using Utility;

namespace MilleBridge.Adapter.Interface
{
    public partial interface IPatientAdapter<T> : IDisposable where T : IPaziente
    {
        T GetPatientFromId(string id);
    }
}

namespace MilleBridge.Adapter
{
    using MilleBridge.Adapter.Interface;

    public abstract class AdapterBase : IDisposable
    {
        protected readonly DBConnectionParams Params;
        protected AdapterBase(DBConnectionParams p) { Params = p ?? GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()); }

        protected List<T> Query<T>(string sql, Func<DbDataReader, T> map, params object[] args)
        {
            var list = new List<T>();
            using (var cn = Params.Open())
            using (var cmd = new NpgsqlCommand(sql, cn))
            {
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(map(r));
            }
            return list;
        }

        protected object Scalar(string sql, params object[] args)
        {
            using (var cn = Params.Open())
            using (var cmd = new NpgsqlCommand(sql, cn))
            {
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }
        }

        protected static string Str(DbDataReader r, string col)
        {
            object v = r[col];
            return v == DBNull.Value ? null : Convert.ToString(v);
        }

        public void Dispose() { }
    }

    public partial class UserAdapter : AdapterBase
    {
        public UserAdapter(DBConnectionParams p) : base(p) { }

        internal static User Map(DbDataReader r)
        {
            return new User
            {
                IdMw = new IdMwUser(Str(r, "id")),
                Username = Str(r, "username"),
                Password = Str(r, "password"),
                Nome = Str(r, "nome"),
                Cognome = Str(r, "cognome"),
                CodiceFiscale = Str(r, "codice_fiscale"),
                CodiceAsl = Str(r, "codice_asl"),
                CodiceRegionale = Str(r, "codice_regionale"),
            };
        }

        public IUser GetUserFromId(string id)
        {
            return Query("select * from utenti where id::text = @p0", Map, id).FirstOrDefault();
        }
    }

    public partial class PazienteAdapter : AdapterBase, IPatientAdapter<IPaziente>
    {
        public PazienteAdapter(DBConnectionParams p) : base(p) { }

        internal static Paziente Map(DbDataReader r)
        {
            return new Paziente
            {
                IdMw = new IdMwPatient(Str(r, "id")),
                Nome = Str(r, "nome"),
                Cognome = Str(r, "cognome"),
                CodiceFiscale = Str(r, "codice_fiscale"),
                DataNascita = r["data_nascita"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["data_nascita"]),
                Sesso = Str(r, "sesso") == "M" ? Sesso.Male : Sesso.Female,
                Cellulare = Str(r, "cellulare"),
                Email = Str(r, "email"),
                Telefono = Str(r, "telefono"),
                TipoConvenzione = Str(r, "tipo_convenzione") == "E" ? Convenzione.Esterno : Convenzione.Interno,
                IdMedico = Str(r, "id_medico"),
            };
        }

        public IPaziente GetPatientFromId(string id)
        {
            return Query("select * from pazienti where id::text = @p0", Map, id).FirstOrDefault();
        }

        public List<IPaziente> GetPatientFromIdLst(List<string> ids)
        {
            return Query("select * from pazienti where id::text = any(@p0) order by cognome, nome", Map, (object)ids.ToArray())
                .Cast<IPaziente>().ToList();
        }
    }
}

namespace MilleBridge.Queue
{
    public partial class AdoQueueDao : MilleBridge.Adapter.AdapterBase
    {
        public AdoQueueDao(DBConnectionParams p) : base(p) { }

        /// <summary>Patients whose surname, name and tax code start with the given texts (empty: any).</summary>
        public List<Paziente> GetPazienti(string cognome, string nome, string codiceFiscale, string idMedico)
        {
            return Query("select * from pazienti where cognome ilike @p0 || '%' and nome ilike @p1 || '%' " +
                         "and coalesce(codice_fiscale,'') ilike @p2 || '%' and (@p3 = '' or id_medico::text = @p3) order by cognome, nome",
                MilleBridge.Adapter.PazienteAdapter.Map, cognome ?? "", nome ?? "", codiceFiscale ?? "", idMedico ?? "");
        }
    }
}
