/*
 * Describes one vaccination inside a DatiVaccinali record: its code, description, AVN code and
 * dose number.
 */
namespace MilleExtractor
{
    public class Vaccinazioni
    {
        public string CodiceVaccinazione { get; set; }
        public string DescrizioneVaccinazione { get; set; }
        public string CodiceAVNVaccinazione { get; set; }
        public int NumeroDoseVaccinazione { get; set; }
    }
}
