/*
 * Holds one vaccination record as plain settable properties. It covers codes and descriptions for
 * the association, the lot and commercial product, the inoculation site, the administration route,
 * the municipality, the vaccinator and the facility, along with dates and yes/no flags. Each
 * record can carry its own list of Vaccinazioni entries, and DatiVaccinaliExport collects records
 * into a list.
 */
using System;
using System.Collections.Generic;

namespace MilleExtractor
{
    public class DatiVaccinali
    {
        public string CodiceAssociazione { get; set; }
        public string DescrizioneAssociazione { get; set; }
        public string CodiceAVNAssociazione { get; set; }
        /// <summary>
        /// Nullable, so a record can have no association dose number, whereas
        /// Vaccinazioni.NumeroDoseVaccinazione is a plain int that defaults to 0.
        /// </summary>
        public int? NumeroDoseAssociazione { get; set; }
        /// <summary>
        /// Not nullable: if it is never assigned it stays DateTime.MinValue, unlike
        /// DataPrimoTamponePositivoCovid, which can be null.
        /// </summary>
        public DateTime DataEffettuazione { get; set; }
        public string CodiceUsl { get; set; }
        public string CodiceCentroVaccinale { get; set; }
        public string DescrizioneCentroVaccinale { get; set; }
        public string MnemonicoUnitaErogatrice { get; set; }
        public string DescrizioneUnitaErogatrice { get; set; }
        public DateTime DataOraRegistrazione { get; set; }
        public string CodiceLotto { get; set; }
        public string CodiceNomeCommerciale { get; set; }
        public string DescrizioneNomeCommerciale { get; set; }
        public string CodiceAic { get; set; }
        public string CodiceSitoInoculazione { get; set; }
        public string DescrizioneSitoInoculazione { get; set; }
        public string CodiceAVNSitoInoculazione { get; set; }
        public string CodiceViaSomministrazione { get; set; }
        public string DescrizioneViaSomministrazione { get; set; }
        public string CodiceAVNViaSomministrazione { get; set; }
        public string CodiceComuneEffettuazione { get; set; }
        public string DescrizioneComuneEffettuazione { get; set; }
        public string CodiceISTATComuneEffettuazione { get; set; }
        public string CodiceFiscaleVaccinatore { get; set; }
        public string NominativoVaccinatore { get; set; }
        public string CodiceStruttura { get; set; }
        public string LuogoSomministrazione { get; set; }
        public bool ADomicilio { get; set; }
        public bool Gravidanza { get; set; }
        public string InfezionePregressaCovid { get; set; }
        public DateTime? DataPrimoTamponePositivoCovid { get; set; }
        public bool Scaduta { get; set; }
        public bool Presunta { get; set; }
        public string IdAssociazione { get; set; }
        public bool Visibilita { get; set; }
        /// <summary>
        /// Starts as null, so a list must be assigned before entries are added.
        /// </summary>
        public List<Vaccinazioni> Vaccinazioni { get; set; }
    }
}
