// Stand-in for the host's attachment bean, its type and its adapter (table allegati of schema.sql).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Beans;
using Beans.Interface;
using Utility;

namespace Beans
{
    /// <summary>Attachment kinds; equivalent names of the callers are aliases of one value.</summary>
    public enum TipoAllegato
    {
        TestoLibero = 0,
        JSON = 1, Json = 1,
        PDF = 2,
        REPORT = 3, Referto = 3,
        LINK = 4,
        File = 5,
        CRONOLOGIA = 6,
        Covid = 7,
        Immunization = 8,
        Vaccinazione = 9,
        Vaccini = 10,
        RiepilogoCartellaBase64 = 11,
    }

    public partial class Allegato
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string Testo { get; set; }
        public TipoAllegato? Tipo { get; set; }
        public int Pagina { get; set; }
        public string Riferimento { get; set; }
        public string IdAccertamento { get; set; }
        public DateTime? DataInserimento { get; set; }
        public DateTime? DataAggiornamento { get; set; }
    }
}

namespace MilleBridge.Adapter.Interface
{
    public interface IAllegatiAdapter<T> : IDisposable
    {
        T GetAllegatoByID(string idPaziente, string id, int pagina, TipoAllegato tipo);
        bool Store(List<T> allegati, bool aggiorna);
    }
}

namespace MilleBridge.Adapter
{
    using MilleBridge.Adapter.Interface;

    public partial class AllegatiAdapter : AdapterBase, IAllegatiAdapter<Allegato>
    {
        public AllegatiAdapter(DBConnectionParams p) : base(p) { }

        private static Allegato Map(DbDataReader r)
        {
            return new Allegato
            {
                Id = Str(r, "id"),
                IdPazienteMw = new IdMwPatient(Str(r, "id_paziente")),
                IdMedico = Str(r, "id_medico") == null ? null : new IdMwUser(Str(r, "id_medico")),
                Testo = Str(r, "testo"),
                Tipo = (TipoAllegato)Convert.ToInt32(r["tipo"]),
                Pagina = Convert.ToInt32(r["pagina"]),
                Riferimento = Str(r, "riferimento"),
                IdAccertamento = Str(r, "id_accertamento"),
                DataInserimento = Convert.ToDateTime(r["data_inserimento"]),
                DataAggiornamento = Convert.ToDateTime(r["data_aggiornamento"]),
                NomeFile = Str(r, "nome_file"),
                FullPathName = Str(r, "full_path_name"),
                NomeDirectory = Str(r, "nome_directory"),
                Annotazione = Str(r, "annotazione"),
            };
        }

        /// <summary>The patient's attachment of that id, page and kind; null when there is none.</summary>
        public Allegato GetAllegatoByID(string idPaziente, string id, int pagina, TipoAllegato tipo)
        {
            return Query("select * from allegati where id_paziente = @p0 and id = @p1 and pagina = @p2 and tipo = @p3",
                Map, idPaziente, id, pagina, (int)tipo).FirstOrDefault();
        }

        public List<Allegato> GetAllegatiByIDAccertamento(string idPaziente, string idAccertamento)
        {
            return Query("select * from allegati where id_paziente = @p0 and (id = @p1 or id_accertamento = @p1)", Map, idPaziente, idAccertamento);
        }

        /// <summary>Writes each attachment, replacing the one with the same patient, id, page and kind.</summary>
        public bool Store(List<Allegato> allegati, bool aggiorna)
        {
            foreach (Allegato a in allegati)
            {
                Scalar("delete from allegati where id_paziente = @p0 and id = @p1 and pagina = @p2 and tipo = @p3",
                    a.IdPazienteMw.IdStr, a.Id, a.Pagina, (int)a.Tipo);
                Scalar("insert into allegati (id_paziente, id, pagina, tipo, testo, id_medico, riferimento, id_accertamento, data_inserimento, data_aggiornamento, " +
                       "nome_file, full_path_name, nome_directory, annotazione) " +
                       "values (@p0, @p1, @p2, @p3, @p4, @p5::int, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13)",
                    a.IdPazienteMw.IdStr, a.Id, a.Pagina, (int)a.Tipo, a.Testo, a.IdMedico?.IdStr, a.Riferimento, a.IdAccertamento,
                    a.DataInserimento ?? DateTime.Now, a.DataAggiornamento ?? DateTime.Now,
                    a.NomeFile, a.FullPathName, a.NomeDirectory, a.Annotazione);
            }
            return true;
        }

        public void Delete(List<Allegato> allegati, IdMwUser utente, bool definitivo)
        {
            foreach (Allegato a in allegati)
                Scalar("delete from allegati where id_paziente = @p0 and id = @p1 and pagina = @p2 and tipo = @p3",
                    a.IdPazienteMw.IdStr, a.Id, a.Pagina, (int)a.Tipo);
        }
    }
}
