// Stand-in for the COVID-19 vaccination registry's client library (IpMxXpZEKtbOR2T44Gm.dll): the
// type and members App.Immunization.ImmunizationExtractor invokes. The registry is a local JSON file
// (env IPMX_REGISTRY, else IpMxXpZEKtbOR2T44Gm.json in the temp directory): doses registered get an
// id, lists are answered from what was registered, deletions are applied.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using RestSharp;

namespace IpMxXpZEKtbOR2T44Gm
{
    public class VjAiprjRkS3Hu38hRCR
    {
        /// <summary>One dose held by the registry.</summary>
        public class Registrazione
        {
            public string Id { get; set; }
            public string CodiceFiscale { get; set; }
            public string IdPaziente { get; set; }
            public string IdVaccinazione { get; set; }
            public string IdMedico { get; set; }
            public string CodiceAic { get; set; }
            public string CodiceDose1 { get; set; }
            public string CodiceDose2 { get; set; }
            public string Lotto { get; set; }
            public DateTime? ScadenzaLotto { get; set; }
            public string Sito { get; set; }
            public string Via { get; set; }
            public string Luogo { get; set; }
            public string Sesso { get; set; }
            public string PregressoCovid { get; set; }
            public string Campagna { get; set; }
            public string Regione { get; set; }
            public string Operatore { get; set; }
            public DateTime DataEffettuazione { get; set; }
            public DateTime DataOraRegistrazione { get; set; }
        }

        private static readonly object Lock = new object();

        public static string StoreFile
        {
            get { return Environment.GetEnvironmentVariable("IPMX_REGISTRY") ?? Path.Combine(Path.GetTempPath(), "IpMxXpZEKtbOR2T44Gm.json"); }
        }

        private static List<Registrazione> Load()
        {
            return File.Exists(StoreFile)
                ? JsonConvert.DeserializeObject<List<Registrazione>>(File.ReadAllText(StoreFile)) ?? new List<Registrazione>()
                : new List<Registrazione>();
        }

        private static void Save(List<Registrazione> registro)
        {
            File.WriteAllText(StoreFile, JsonConvert.SerializeObject(registro, Formatting.Indented));
        }

        private static string NewId(List<Registrazione> registro)
        {
            int n = registro.Select(r => int.TryParse(r.Id?.Replace("VAX", ""), out int i) ? i : 0).DefaultIfEmpty(0).Max() + 1;
            return "VAX" + n.ToString("D8");
        }

        /// <summary>
        /// The patient's doses the registry holds, as the export JSON {Success, Message, DatiVaccinali[]}.
        /// </summary>
        public string GetStringTantumMW(string codiceFiscale, string cfMedico, string cfOperatore, string filtro)
        {
            if (string.IsNullOrEmpty(codiceFiscale))
                return JsonConvert.SerializeObject(new { Success = false, Message = "Codice fiscale del paziente mancante", DatiVaccinali = new object[0] });
            lock (Lock)
            {
                var dati = Load().Where(r => string.Equals(r.CodiceFiscale, codiceFiscale, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(r => r.DataEffettuazione)
                    .Select(r => new
                    {
                        IdAssociazione = r.Id,
                        DataEffettuazione = r.DataEffettuazione,
                        DataOraRegistrazione = r.DataOraRegistrazione,
                        CodiceLotto = r.Lotto,
                        CodiceAic = r.CodiceAic,
                        CodiceSitoInoculazione = r.Sito,
                        CodiceViaSomministrazione = r.Via,
                        InfezionePregressaCovid = r.PregressoCovid,
                        CodiceFiscaleVaccinatore = r.Operatore,
                    }).ToList();
                return JsonConvert.SerializeObject(new { Success = true, Message = "", DatiVaccinali = dati });
            }
        }

        /// <summary>
        /// Registers a dose (id empty) or replaces the registered dose of that id; answers the dose's
        /// registry id, or a text with "ERRORE" when the dose is refused.
        /// </summary>
        public string InserisciVaccino(string id, string codiceDose1, string codiceDose2, string pregressoCovid, string lotto,
            string luogo, string sito, string via, string sesso, string campagna, string codiceFiscale, DateTime scadenzaLotto,
            string regione, string codiceAic, string username, string password)
        {
            if (string.IsNullOrEmpty(codiceFiscale))
                return "ERRORE: codice fiscale del paziente mancante";
            if (string.IsNullOrEmpty(codiceAic))
                return "ERRORE: codice AIC del vaccino mancante";
            if (string.IsNullOrEmpty(lotto))
                return "ERRORE: lotto mancante";
            if (string.IsNullOrEmpty(sito) || string.IsNullOrEmpty(via))
                return "ERRORE: sito di inoculo o via di somministrazione mancante";
            lock (Lock)
            {
                List<Registrazione> registro = Load();
                Registrazione dose;
                if (string.IsNullOrEmpty(id))
                {
                    dose = new Registrazione { Id = NewId(registro), DataEffettuazione = DateTime.Today };
                    registro.Add(dose);
                }
                else
                {
                    dose = registro.FirstOrDefault(x => x.Id == id);
                    if (dose == null)
                        return "ERRORE: vaccinazione " + id + " non presente";
                }
                dose.CodiceFiscale = codiceFiscale;
                dose.CodiceDose1 = codiceDose1;
                dose.CodiceDose2 = codiceDose2;
                dose.PregressoCovid = pregressoCovid;
                dose.Lotto = lotto;
                dose.ScadenzaLotto = scadenzaLotto == DateTime.MinValue ? (DateTime?)null : scadenzaLotto;
                dose.Luogo = luogo;
                dose.Sito = sito;
                dose.Via = via;
                dose.Sesso = sesso;
                dose.Campagna = campagna;
                dose.Regione = regione;
                dose.CodiceAic = codiceAic;
                dose.Operatore = username;
                dose.DataOraRegistrazione = DateTime.Now;
                Save(registro);
                return dose.Id;
            }
        }

        /// <summary>
        /// Forwards a dose recorded by the host (one registration per host dose id); answers the
        /// registry id, or a text with "Errore" when refused.
        /// </summary>
        public string PostINoltroVaccinazioni(string codiceDose1, string codiceDose2, string idVaccinazione, string idPaziente,
            string idMedico, string pregressoCovid, string tamponeCovid, string lotto, string cfErogatore, string codiceIstat,
            string sito, string via, string codiceAic, string codiceProduttore, string fornitoDaAsl, DateTime? dataEsecuzione,
            DateTime? dataScadenza)
        {
            if (string.IsNullOrEmpty(idVaccinazione) || string.IsNullOrEmpty(idPaziente))
                return "Errore: vaccinazione o paziente mancante";
            if (string.IsNullOrEmpty(codiceAic) || string.IsNullOrEmpty(lotto))
                return "Errore: codice AIC o lotto mancante";
            if (dataEsecuzione == null)
                return "Errore: data di esecuzione mancante";
            lock (Lock)
            {
                List<Registrazione> registro = Load();
                if (registro.Any(x => x.IdVaccinazione == idVaccinazione && x.IdPaziente == idPaziente))
                    return "Errore: vaccinazione " + idVaccinazione + " già inoltrata";
                var dose = new Registrazione
                {
                    Id = NewId(registro),
                    IdVaccinazione = idVaccinazione,
                    IdPaziente = idPaziente,
                    IdMedico = idMedico,
                    CodiceDose1 = codiceDose1,
                    CodiceDose2 = codiceDose2,
                    PregressoCovid = pregressoCovid,
                    Lotto = lotto,
                    ScadenzaLotto = dataScadenza,
                    Sito = sito,
                    Via = via,
                    CodiceAic = codiceAic,
                    Operatore = cfErogatore,
                    DataEffettuazione = dataEsecuzione.Value,
                    DataOraRegistrazione = DateTime.Now,
                };
                registro.Add(dose);
                Save(registro);
                return dose.Id;
            }
        }

        /// <summary>The lots of the product (AIC code) the registry knows, with their expiry, as JSON.</summary>
        public RestResponse getJSONIndirizzo(string codiceAsl, string codiceAic, string username, string password, string filtro)
        {
            lock (Lock)
            {
                var lotti = Load().Where(r => r.CodiceAic == codiceAic && !string.IsNullOrEmpty(r.Lotto))
                    .GroupBy(r => r.Lotto)
                    .Select(g => new { CodiceLotto = g.Key, DataScadenza = g.Select(r => r.ScadenzaLotto).FirstOrDefault(d => d != null), CodiceAIC = codiceAic })
                    .ToList();
                return new RestResponse
                {
                    Content = JsonConvert.SerializeObject(lotti),
                    StatusCode = HttpStatusCode.OK,
                    ResponseStatus = ResponseStatus.Completed,
                };
            }
        }

        /// <summary>Deletes the patient's dose of that registry id; false when the registry holds no such dose.</summary>
        public bool Fx5G6Qxldc(string username, string password, string id, string codiceFiscale, string cfMedico)
        {
            lock (Lock)
            {
                List<Registrazione> registro = Load();
                int n = registro.RemoveAll(r => r.Id == id && (string.IsNullOrEmpty(codiceFiscale) || string.Equals(r.CodiceFiscale, codiceFiscale, StringComparison.OrdinalIgnoreCase)));
                if (n > 0)
                    Save(registro);
                return n > 0;
            }
        }
    }
}
