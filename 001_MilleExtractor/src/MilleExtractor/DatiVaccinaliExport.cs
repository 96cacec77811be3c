/*
 * Wraps a list of DatiVaccinali records together with a success flag and a message.
 */
using System.Collections.Generic;

namespace MilleExtractor
{
    public class DatiVaccinaliExport
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<DatiVaccinali> DatiVaccinali { get; set; }
 
    }
}
