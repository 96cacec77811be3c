// Stand-in for the host's exam bean (Accertamento) and its adapter: exams read from the host
// database (table accertamenti of schema.sql).
using System;
using System.Collections.Generic;
using System.Data.Common;
using Beans;
using Beans.Interface;
using Utility;

namespace Beans
{
    public partial class Accertamento
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public string CodiceAccertamento { get; set; }
        public DateTime? DataRegistrazione { get; set; }
        public string CodiceMwRisultatoFuoriNorma { get; set; }
        public string ValoreNormale { get; set; }
    }
}

namespace MilleBridge.Adapter
{
    public partial class AccertamentiAdapter : AdapterBase
    {
        public AccertamentiAdapter(DBConnectionParams p) : base(p) { }

        private static Accertamento Map(DbDataReader r)
        {
            return new Accertamento
            {
                Id = Str(r, "id"),
                IdPazienteMw = new IdMwPatient(Str(r, "id_paziente")),
                CodiceAccertamento = Str(r, "codice_accertamento"),
                DataRegistrazione = r["data_registrazione"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["data_registrazione"]),
                CodiceMwRisultatoFuoriNorma = Str(r, "codice_mw_risultato_fuori_norma"),
                ValoreNormale = Str(r, "valore_normale"),
            };
        }

        /// <summary>Ids of the doctor's patients (or of the one patient given) with exams registered from dateFrom to before dateTo.</summary>
        public List<IIdMw> GetPazientiConAccertamenti(string idMedico, string idPaziente, DateTime dateFrom, DateTime dateTo)
        {
            return Query<IIdMw>("select distinct a.id_paziente from accertamenti a join pazienti p on p.id = a.id_paziente " +
                                "where (@p1 = '' and p.id_medico::text = @p0 or a.id_paziente::text = @p1) " +
                                "and a.data_registrazione >= @p2 and a.data_registrazione < @p3 order by a.id_paziente",
                r => new IdMwPatient(Str(r, "id_paziente")), idMedico ?? "", idPaziente ?? "", dateFrom, dateTo);
        }

        /// <summary>The patient's exams registered from dateFrom to before dateTo, oldest first.</summary>
        public List<Accertamento> GetAccertamenti(string idPaziente, DateTime dateFrom, DateTime dateTo)
        {
            return Query("select * from accertamenti where id_paziente::text = @p0 and data_registrazione >= @p1 and data_registrazione < @p2 " +
                         "order by data_registrazione, id", Map, idPaziente, dateFrom, dateTo);
        }
    }
}
