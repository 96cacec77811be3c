// Stand-in for the regional vaccination registry's client library (SistTelbelia.dll): the calls
// TelbeliaImmunizations makes, answered from a local store of the registry's records (a JSON file,
// env SIST_TELBELIA_STORE or SistTelbelia.json in the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SistTelbelia
{
    public class Main
    {
        public Servizi Servizi { get; private set; }

        /// <summary>Sets the practitioner the calls are made for; the services need it.</summary>
        public void InizializzaSistTelbelia(string cfMedico, string codiceRegionale, string codiceAsl)
        {
            if (string.IsNullOrEmpty(cfMedico))
                throw new ArgumentException("Codice fiscale del medico mancante");
            Servizi = new Servizi();
        }
    }

    public class Vaccinazione
    {
        public string idVaccinazione { get; set; }
        public bool oscurato { get; set; }
        public string categoriaRischio { get; set; }
        public string codiceAic { get; set; }
        public string nomeFarmaco { get; set; }
        public string cfPaziente { get; set; }
        public string cfMedico { get; set; }
        public string aziendaSanitaria { get; set; }
        public string condizioneRischio { get; set; }
        public string dataSomministrazione { get; set; }
        public string tipoFornitura { get; set; }
        public string numeroLotto { get; set; }
        public string scadenzaLotto { get; set; }
        public string sitoInoculo { get; set; }
        public string tipoErogatore { get; set; }
        public string viaSomministrazione { get; set; }
        public string gravidanza { get; set; }
        public string luogo { get; set; }
        public string cellulare { get; set; }
        public string email { get; set; }
        public bool eliminata { get; set; }
    }

    public class Successo
    {
        public string esito { get; set; }
        public string idVaccinazione { get; set; }
    }

    public class Errore
    {
        public string codice { get; set; }
        public string descrizione { get; set; }
        public string idVaccinazione { get; set; }
    }

    public class Esito
    {
        public Successo successo { get; set; }
        public Errore[] errore { get; set; }
    }

    public class ElencoVaccinazioni
    {
        public Vaccinazione[] successo { get; set; }
        public Errore[] errore { get; set; }
    }

    internal class Registro
    {
        public int UltimoId { get; set; }
        public List<Vaccinazione> Vaccinazioni { get; set; } = new List<Vaccinazione>();
    }

    public class Servizi
    {
        internal Servizi()
        {
        }

        private static string StorePath
        {
            get { return Environment.GetEnvironmentVariable("SIST_TELBELIA_STORE") ?? Path.Combine(Path.GetTempPath(), "SistTelbelia.json"); }
        }

        private static Registro Load()
        {
            return File.Exists(StorePath) ? JsonConvert.DeserializeObject<Registro>(File.ReadAllText(StorePath)) ?? new Registro() : new Registro();
        }

        private static void Save(Registro registro)
        {
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(registro, Formatting.Indented));
        }

        private static Esito Errori(params Errore[] errori)
        {
            return new Esito { errore = errori };
        }

        /// <summary>The registry's records of the patient that are not deleted.</summary>
        public ElencoVaccinazioni GetVaccinazioni(string cfPaziente, string cfMedico, string tipoErogatore)
        {
            if (string.IsNullOrEmpty(cfPaziente))
                return new ElencoVaccinazioni { successo = new Vaccinazione[0], errore = new[] { new Errore { codice = "E00001", descrizione = "Codice fiscale del paziente mancante" } } };
            return new ElencoVaccinazioni
            {
                successo = Load().Vaccinazioni.Where(v => !v.eliminata && v.cfPaziente == cfPaziente).ToArray(),
                errore = new Errore[0]
            };
        }

        /// <summary>
        /// Records a new dose (the stand-in has no drug catalogue: the drug's name is its AIC code). Missing required data is refused; a dose of the same patient, product
        /// and day already recorded is refused with L00010 and the id it has.
        /// </summary>
        public Esito SetVaccinazione(bool oscurato, string categoriaRischio, string codiceAic, string cfPaziente, string cfMedico,
            string aziendaSanitaria, string condizioneRischio, string dataSomministrazione, string tipoFornitura, string numeroLotto,
            string scadenzaLotto, string sitoInoculo, string tipoErogatore, string viaSomministrazione, string gravidanza,
            string luogo, string cellulare, string email)
        {
            var v = new Vaccinazione
            {
                oscurato = oscurato, categoriaRischio = categoriaRischio, codiceAic = codiceAic, nomeFarmaco = codiceAic,
                cfPaziente = cfPaziente, cfMedico = cfMedico, aziendaSanitaria = aziendaSanitaria, condizioneRischio = condizioneRischio,
                dataSomministrazione = dataSomministrazione, tipoFornitura = tipoFornitura, numeroLotto = numeroLotto,
                scadenzaLotto = scadenzaLotto, sitoInoculo = sitoInoculo, tipoErogatore = tipoErogatore,
                viaSomministrazione = viaSomministrazione, gravidanza = gravidanza, luogo = luogo, cellulare = cellulare, email = email
            };
            Errore[] mancanti = Mancanti(v);
            if (mancanti.Length > 0)
                return Errori(mancanti);
            Registro registro = Load();
            Vaccinazione presente = registro.Vaccinazioni.FirstOrDefault(x => !x.eliminata && x.cfPaziente == cfPaziente
                && x.codiceAic == codiceAic && x.dataSomministrazione == dataSomministrazione);
            if (presente != null)
                return Errori(new Errore { codice = "L00010", descrizione = "Vaccinazione già registrata", idVaccinazione = presente.idVaccinazione });
            registro.UltimoId++;
            v.idVaccinazione = registro.UltimoId.ToString();
            registro.Vaccinazioni.Add(v);
            Save(registro);
            return new Esito { successo = new Successo { esito = "OK", idVaccinazione = v.idVaccinazione }, errore = new Errore[0] };
        }

        /// <summary>Replaces the data of a recorded dose; an unknown or deleted id is refused.</summary>
        public Esito UpdateVaccinazione(string idVaccinazione, bool oscurato, string categoriaRischio, string codiceAic, string cfPaziente,
            string cfMedico, string aziendaSanitaria, string condizioneRischio, string dataSomministrazione, string tipoFornitura,
            string numeroLotto, string scadenzaLotto, string sitoInoculo, string tipoErogatore, string viaSomministrazione,
            string gravidanza, string luogo, string cellulare, string email)
        {
            Registro registro = Load();
            Vaccinazione v = registro.Vaccinazioni.FirstOrDefault(x => !x.eliminata && x.idVaccinazione == idVaccinazione);
            if (v == null)
                return Errori(new Errore { codice = "L00020", descrizione = "Vaccinazione non trovata", idVaccinazione = idVaccinazione });
            var nuova = new Vaccinazione
            {
                idVaccinazione = idVaccinazione, oscurato = oscurato, categoriaRischio = categoriaRischio, codiceAic = codiceAic,
                nomeFarmaco = codiceAic, cfPaziente = cfPaziente, cfMedico = cfMedico, aziendaSanitaria = aziendaSanitaria,
                condizioneRischio = condizioneRischio, dataSomministrazione = dataSomministrazione, tipoFornitura = tipoFornitura,
                numeroLotto = numeroLotto, scadenzaLotto = scadenzaLotto, sitoInoculo = sitoInoculo, tipoErogatore = tipoErogatore,
                viaSomministrazione = viaSomministrazione, gravidanza = gravidanza, luogo = luogo, cellulare = cellulare, email = email
            };
            Errore[] mancanti = Mancanti(nuova);
            if (mancanti.Length > 0)
                return Errori(mancanti);
            registro.Vaccinazioni[registro.Vaccinazioni.IndexOf(v)] = nuova;
            Save(registro);
            return new Esito { successo = new Successo { esito = "OK", idVaccinazione = idVaccinazione }, errore = new Errore[0] };
        }

        /// <summary>Marks a recorded dose deleted; an unknown or already deleted id is refused.</summary>
        public Esito DeleteVaccinazione(string cfMedico, string idVaccinazione)
        {
            Registro registro = Load();
            Vaccinazione v = registro.Vaccinazioni.FirstOrDefault(x => !x.eliminata && x.idVaccinazione == idVaccinazione);
            if (v == null)
                return Errori(new Errore { codice = "L00020", descrizione = "Vaccinazione non trovata", idVaccinazione = idVaccinazione });
            v.eliminata = true;
            Save(registro);
            return new Esito { successo = new Successo { esito = "OK", idVaccinazione = idVaccinazione }, errore = new Errore[0] };
        }

        private static Errore[] Mancanti(Vaccinazione v)
        {
            var errori = new List<Errore>();
            var obbligatori = new Dictionary<string, string>
            {
                { "codice AIC", v.codiceAic }, { "codice fiscale del paziente", v.cfPaziente }, { "codice fiscale del medico", v.cfMedico },
                { "data di somministrazione", v.dataSomministrazione }, { "lotto", v.numeroLotto },
            };
            foreach (var campo in obbligatori.Where(c => string.IsNullOrEmpty(c.Value)))
                errori.Add(new Errore { codice = "E00001", descrizione = "Campo obbligatorio mancante: " + campo.Key });
            return errori.ToArray();
        }
    }
}
