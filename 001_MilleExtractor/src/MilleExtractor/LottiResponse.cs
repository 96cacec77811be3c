/*
 * Describes one vaccine lot: its code and expiry date, plus the AIC, commercial-name and
 * association codes it belongs to.
 */
using System;

namespace MilleExtractor
{
    public class LottiResponse
    {
        public string CodiceLotto { get; set; }
        public DateTime DataScadenza { get; set; }
        public string CodiceAIC { get; set; }
        public string CodiceNomeCommerciale { get; set; }
        public string CodiceAssociazione { get; set; }
    }
}
