// Stand-in for the host's vaccination bean (table vaccini of schema.sql) and the vaccine enums its
// callers use; members and types are those the extractors and the COM server read and write.
using System;
using System.Collections.Generic;
using Beans.Interface;

namespace Beans
{
    /// <summary>Where a dose was given; equivalent names of the callers are aliases of one value.</summary>
    public enum LuogoEsecuzioneVaccino
    {
        Associazione = 0,
        Ambulatorio = 1, AMBULATORIO = 1,
        DomicilioPaziente = 2, CasaDellAssistita = 2,
        Asl = 3, Azienda = 3, SanitaTerritorio = 3,
        Italia = 4,
    }

    /// <summary>Which doses an extraction asks the vaccine adapter for.</summary>
    public enum TipoEstrazioneVaccino
    {
        DaTutti = 0,
        Count = 1,
        ANAGRAFICA = 2,
    }

    public partial class Vaccino
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        /// <summary>The doctor who recorded the dose.</summary>
        public IIdMw IdMedico { get; set; }
        public IIdMw IdMedicoResponsabile { get; set; }
        public string CodiceVaccino { get; set; }
        public string Nome { get; set; }
        public string Descrizione { get; set; }
        /// <summary>Lot name, with the lot's expiry as yyMMdd from character 14 when present.</summary>
        public string Lotto { get; set; }
        public DateTime? LottoScadenza { get; set; }
        public DateTime? DataScadenza { get; set; }
        public DateTime? DataEsecuzione { get; set; }
        /// <summary>The day of the dose (DataEsecuzione without a value reads as DateTime.MinValue).</summary>
        public DateTime Data { get { return DataEsecuzione ?? DateTime.MinValue; } }
        public string IdDose { get; set; }
        public string IdVaccinoCodifa { get; set; }
        /// <summary>Product (AIC) code of the vaccine.</summary>
        public string CodiceCodifa { get; set; }
        public string CodiceCatRischio { get; set; }
        public bool? FornitoDaAsl { get; set; }
        public string SitoInoculo { get; set; }
        public string ViaDiSomministrazione { get; set; }
        public bool? CampagnaVaccinale { get; set; }
        public bool? PercorsoVaccinale { get; set; }
        /// <summary>Reasons of the dose, each "code|description".</summary>
        public List<string> MotivoVaccinazione { get; set; } = new List<string>();
        public string CodicePip { get; set; }
        public string CodiceIstatLuogoVaccinazione { get; set; }
        public string CodiceDistrettoLuogoVaccinazione { get; set; }
        public bool? Oscurato { get; set; }
        public LuogoEsecuzioneVaccino? Luogo { get; set; }
        /// <summary>The dose's id in a regional registry, once sent.</summary>
        public string IdEsterno { get; set; }
        public string PregressoCovid { get; set; }
        public string TamponeCovid { get; set; }
        public string Gravidanza { get; set; }
    }
}
