// Stand-in for the patients' portal client library (PortalePazientiArmadioWeb.dll): the national
// server's list of the rapid tests (ElencoTestSierologici) that the Campania rapid-test window shows
// with "only online", answered from the reviews the store holds.
using System.Collections.Generic;
using System.Linq;

namespace SYyoCHMF69JC4V5zqDC
{
    public abstract partial class PortalClientBase
    {
        /// <summary>
        /// The doctor's tests with a date from dateFrom to dateTo (any date format: the digits are
        /// compared), deleted ones left out. Result code "0" (out of range) is a positive test.
        /// </summary>
        public List<Dictionary<string, string>> ElencoTestSierologici(string dateFrom, string dateTo, string codiceFiscaleMedico, string codiceFiscaleUtente)
        {
            string refusal = Refusal();
            if (refusal != null)
                throw new System.InvalidOperationException(refusal);
            string from = Digits(dateFrom), to = Digits(dateTo);
            return PortalStore.Load()
                .Where(r => !r.Deleted && r.CodiceFiscaleMedico == codiceFiscaleMedico
                            && string.CompareOrdinal(Digits(r.Data), from) >= 0 && string.CompareOrdinal(Digits(r.Data), to) <= 0)
                .Select(r => new Dictionary<string, string>
                {
                    { "dataTest", r.Data },
                    // The server is sent no names, only the tax code.
                    { "cognomeAssistito", "" },
                    { "nomeAssistito", "" },
                    { "cfAssistito", r.CodiceFiscalePaziente },
                    { "telefono", r.NRequest },
                    { "risultato", r.Esito == "0" ? "POSITIVO" : "NEGATIVO" },
                    { "protocolloTransazione", r.RequestId },
                })
                .ToList();
        }

        private static string Digits(string text)
        {
            return new string((text ?? "").Where(char.IsDigit).ToArray());
        }
    }
}
