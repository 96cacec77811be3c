// Stand-in for the host's vaccine adapter: the patients' doses in table vaccini of schema.sql.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Beans;
using Utility;

namespace MilleBridge.Adapter.Interface
{
    public partial interface IVaccinoAdapter<T> : IDisposable
    {
        List<T> GetVaccinoByPatient(string idPaziente, DateTime? dataDa, TipoEstrazioneVaccino tipo);
        List<T> GetVaccini(string idPaziente, string idMedico, DateTime? dataDa, DateTime? dataA, string codiceVaccino, TipoEstrazioneVaccino tipo, string idEsterno);
        T GetVaccinoByID(string id, string idPaziente);
        void SetInformazioniAggiuntiveVaccino(string idPaziente, string id, string sitoInoculo, string viaDiSomministrazione,
            string campagnaVaccinale, string percorsoVaccinale, string idEsterno, string motivoVaccinazione,
            string codicePip, string codiceIstatLuogo, string codiceDistrettoLuogo, bool oscurato);
    }
}

namespace MilleBridge.Adapter
{
    using MilleBridge.Adapter.Interface;

    /// <summary>
    /// Doses are read with their patient, doctors, product and the additional data written by
    /// SetInformazioniAggiuntiveVaccino. The kind of extraction does not narrow the rows here: the
    /// stand-in keeps a single table of doses.
    /// </summary>
    public partial class VaccinoAdapter : AdapterBase, IVaccinoAdapter<Vaccino>
    {
        public VaccinoAdapter(DBConnectionParams p) : base(p) { }

        /// <summary>Flags are stored as the texts the callers send ("1", "S", "true", ...).</summary>
        private static bool? Flag(DbDataReader r, string col)
        {
            string v = Str(r, col);
            if (v == null) return null;
            return v == "1" || v.Equals("S", StringComparison.OrdinalIgnoreCase) || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime? Date(DbDataReader r, string col)
        {
            return r[col] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r[col]);
        }

        internal static Vaccino Map(DbDataReader r)
        {
            return new Vaccino
            {
                Id = Str(r, "id"),
                IdPazienteMw = new IdMwPatient(Str(r, "id_paziente")),
                IdMedico = Str(r, "id_medico") == null ? null : new IdMwUser(Str(r, "id_medico")),
                IdMedicoResponsabile = Str(r, "id_medico_responsabile") == null ? null : new IdMwUser(Str(r, "id_medico_responsabile")),
                CodiceVaccino = Str(r, "codice_vaccino"),
                Nome = Str(r, "nome"),
                Descrizione = Str(r, "descrizione"),
                Lotto = Str(r, "lotto"),
                LottoScadenza = Date(r, "lotto_scadenza"),
                DataScadenza = Date(r, "data_scadenza"),
                DataEsecuzione = Date(r, "data_esecuzione"),
                IdDose = Str(r, "id_dose"),
                IdVaccinoCodifa = Str(r, "id_vaccino_codifa"),
                CodiceCodifa = Str(r, "codice_codifa"),
                CodiceCatRischio = Str(r, "codice_cat_rischio"),
                FornitoDaAsl = r["fornito_da_asl"] == DBNull.Value ? (bool?)null : Convert.ToBoolean(r["fornito_da_asl"]),
                SitoInoculo = Str(r, "sito_inoculo"),
                ViaDiSomministrazione = Str(r, "via_somministrazione"),
                CampagnaVaccinale = Flag(r, "campagna_vaccinale"),
                PercorsoVaccinale = Flag(r, "percorso_vaccinale"),
                MotivoVaccinazione = r["motivi"] == DBNull.Value ? new List<string>() : ((string[])r["motivi"]).ToList(),
                CodicePip = Str(r, "codice_pip"),
                CodiceIstatLuogoVaccinazione = Str(r, "codice_istat_luogo"),
                CodiceDistrettoLuogoVaccinazione = Str(r, "codice_distretto_luogo"),
                Oscurato = r["oscurato"] == DBNull.Value ? (bool?)null : Convert.ToBoolean(r["oscurato"]),
                Luogo = r["luogo"] == DBNull.Value ? (LuogoEsecuzioneVaccino?)null : (LuogoEsecuzioneVaccino)Convert.ToInt32(r["luogo"]),
                IdEsterno = Str(r, "id_esterno"),
                PregressoCovid = Str(r, "pregresso_covid"),
                TamponeCovid = Str(r, "tampone_covid"),
                Gravidanza = Str(r, "gravidanza"),
            };
        }

        /// <summary>The patient's doses given on or after dataDa (all of them when null).</summary>
        public List<Vaccino> GetVaccinoByPatient(string idPaziente, DateTime? dataDa, TipoEstrazioneVaccino tipo)
        {
            return GetVaccini(idPaziente, null, dataDa, null, null, tipo, null);
        }

        /// <summary>
        /// Doses filtered by each argument that is not null: patient, recording doctor, days from and
        /// to (both included), vaccine code and registry id; ordered by date.
        /// </summary>
        public List<Vaccino> GetVaccini(string idPaziente, string idMedico, DateTime? dataDa, DateTime? dataA, string codiceVaccino, TipoEstrazioneVaccino tipo, string idEsterno)
        {
            return Query("select * from vaccini where (@p0::text is null or id_paziente::text = @p0) " +
                         "and (@p1::text is null or id_medico::text = @p1) " +
                         "and (@p2::date is null or data_esecuzione::date >= @p2::date) " +
                         "and (@p3::date is null or data_esecuzione::date <= @p3::date) " +
                         "and (@p4::text is null or codice_vaccino = @p4) " +
                         "and (@p5::text is null or id_esterno = @p5) order by data_esecuzione, id",
                Map, idPaziente, idMedico, dataDa, dataA, codiceVaccino, idEsterno);
        }

        /// <summary>The patient's dose of that id; null when there is none.</summary>
        public Vaccino GetVaccinoByID(string id, string idPaziente)
        {
            return Query("select * from vaccini where id::text = @p0 and id_paziente::text = @p1", Map, id, idPaziente).FirstOrDefault();
        }

        /// <summary>
        /// Stores the dose's additional data: site, route, campaign and path flags, registry id,
        /// reason code (kept as the dose's only reason; none when empty), place codes and obscuring.
        /// </summary>
        public void SetInformazioniAggiuntiveVaccino(string idPaziente, string id, string sitoInoculo, string viaDiSomministrazione,
            string campagnaVaccinale, string percorsoVaccinale, string idEsterno, string motivoVaccinazione,
            string codicePip, string codiceIstatLuogo, string codiceDistrettoLuogo, bool oscurato)
        {
            Scalar("update vaccini set sito_inoculo = @p2, via_somministrazione = @p3, campagna_vaccinale = @p4, percorso_vaccinale = @p5, " +
                   "id_esterno = @p6, motivi = @p7, codice_pip = @p8, codice_istat_luogo = @p9, codice_distretto_luogo = @p10, oscurato = @p11 " +
                   "where id_paziente::text = @p0 and id::text = @p1",
                idPaziente, id, sitoInoculo, viaDiSomministrazione, campagnaVaccinale, percorsoVaccinale, idEsterno,
                string.IsNullOrEmpty(motivoVaccinazione) ? new string[0] : new[] { motivoVaccinazione },
                codicePip, codiceIstatLuogo, codiceDistrettoLuogo, oscurato);
        }
    }
}
