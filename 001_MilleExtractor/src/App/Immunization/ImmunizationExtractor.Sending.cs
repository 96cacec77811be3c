/*
 * Sends pending immunization rows to an external service and keeps a per-patient JSON record of
 * what was sent. Send refreshes the rows for the form's date range. For each row not yet sent, it
 * reads the vaccine's stored code string and converts two three-character slices of it through
 * ConvertFromCovidFormat, then splits the lot text into lot and expiry and fills a default site
 * and route when empty. It then calls SendVaccination, SubmitVaccine or TryEliminate according to
 * the row state, and records the outcome through SaveImmunizationRecord. Each lookup helper opens
 * its own MilleDbStorage and connection from extractorForm.ConnectionParams and builds its SQL
 * text with EscapeSqlValue. When sync is enabled, a queue row is added after the loop.
 */
using DAO.Millewin;
using MilleBridge;
using Beans;
using MilleExtractor;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Windows.Forms;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using Utility;
using Microsoft.Win32;
using System.Globalization;
using Beans.Interface;
using System.IO;
using System.Threading;
using System.Linq;

namespace App.Immunization 
{
    partial class ImmunizationExtractor: IExtractor 
    { 
        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, e.g. D'A
        /// becomes D''A; a null input returns null, which string concatenation then renders as
        /// empty text.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("'", "''");
        }

        //Metodo per la estrazione del codice rischio, suddiviso per patologia
        Tuple<string, string> GetRiskCategoryPathology(Vaccino vaccine, Tuple<string, string> riskPathology)
        {
            // Returns the category code and pathology from the first matching row; when no row
            // matches, the tuple passed in comes back unchanged, so the caller supplies the
            // fallback.
            using (MilleDbStorage MilleDbStorage = new MilleDbStorage(extractorForm.ConnectionParams))
            {
                var factory = MilleDbStorage.ProviderFactory;

                using (var conn1 = extractorForm.CreateConnection(factory, extractorForm.ConnectionParams))
                using (var command1 = conn1.CreateCommand())
                {
                    command1.CommandText = "select CODICE_CAT_RISCHIO, PATOLOGIA from BEANS_CATEGORIE_RISCHIO_PATOLOGIE where CODICE_CAT_RISCHIO='" + EscapeSqlValue(vaccine.CodiceCatRischio) + "'";
                    using (var reader = command1.ExecuteReader())
                    {

                        while (reader.Read())
                        {
                            // The break keeps only the first row even if the category has several
                            // pathologies.
                            riskPathology = new Tuple<string, string>(reader[0].ToString(), reader[1].ToString());
                            break;
                        }
                    }
                }
            }
            return riskPathology;
        }

        /// <summary>
        /// Converts a code in two steps: first a row in VACCINI_CODIFA that matches both the
        /// vaccine and the category code, then, only if that gives nothing, a row in VACCINI_TEL
        /// keyed on the code alone. Returns empty text when neither table matches.
        /// </summary>
        private string ConvertFromCovidFormat(string vaccineCode, string code)
        {
            string result = string.Empty;
            using (MilleDbStorage MilleDbStorage = new MilleDbStorage(extractorForm.ConnectionParams))
            {
                var factory = MilleDbStorage.ProviderFactory;

                using (var conn1 = extractorForm.CreateConnection(factory, extractorForm.ConnectionParams))
                {
                    // The connection is opened only if the provider returned it closed, so both
                    // queries share one open connection.
                    if (conn1.State != ConnectionState.Open) conn1.Open();

                    using (var command1 = conn1.CreateCommand())
                    {
                        command1.CommandText = "select CODICE from VACCINI_CODIFA where CODICE2='" + EscapeSqlValue(vaccineCode) + "' and CATEGORIA='" + EscapeSqlValue(code) + "'";

                        using (var reader = command1.ExecuteReader())
                        {
                            // The loop keeps reading, so with several matching rows the last one
                            // read wins.
                            while (reader.Read())
                            {
                                result = reader[0].ToString();
                            }
                        }

                        if (string.IsNullOrEmpty(result))
                        {
                            command1.CommandText = "select CODICE from VACCINI_TEL where CODICE2='" + EscapeSqlValue(code) + "'";
                            using (var reader = command1.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    result = reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }

            // Hyphens are removed, as is every occurrence of the text returned by resource 15366;
            // on an empty result this still returns empty text.
            return result.Replace("-", "").Replace(StringResources.StringDecoder.GetText(15366), "");
        }

        /// <summary>
        /// Looks up an administration route, first restricted to the given vaccine and then, if
        /// nothing matched, among all vaccines. The result is the route code itself when some row
        /// has it, otherwise empty text; with several rows the last one read wins.
        /// </summary>
        private string LookupVaccineCodeRaw(string vaccineCode, string code)
        {
            string result = string.Empty;
            using (MilleDbStorage MilleDbStorage = new MilleDbStorage(extractorForm.ConnectionParams))
            {
                var factory = MilleDbStorage.ProviderFactory;

                using (var conn1 = extractorForm.CreateConnection(factory, extractorForm.ConnectionParams))
                {
                    if (conn1.State != ConnectionState.Open) conn1.Open();

                    using (var command1 = conn1.CreateCommand())
                    {
                        command1.CommandText = "select VIA_DI_SOMMINISTRAZIONE from VIA_SOMMINISTRAZIONE where VACCINO='" + EscapeSqlValue(vaccineCode) + "' AND VIA_DI_SOMMINISTRAZIONE='" + EscapeSqlValue(code) + "'";

                        using (var reader = command1.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result = reader[0].ToString();
                            }
                        }

                        if (string.IsNullOrEmpty(result))
                        {
                            command1.CommandText = "select VIA_DI_SOMMINISTRAZIONE from VIA_SOMMINISTRAZIONE where VIA_DI_SOMMINISTRAZIONE='" + EscapeSqlValue(code) + "'";
                            using (var reader = command1.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    result = reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns CODICE_TS of the first Immunizations row whose INTERNAL_ID equals the vaccine
        /// id, or empty text when no row exists. Callers slice this string by position: character
        /// 0, characters 1 to 3 and characters 4 to 6.
        /// </summary>
        public string GetVaccineCodes(Vaccino vaccine)
        {
            using (MilleDbStorage MilleDbStorage = new MilleDbStorage(extractorForm.ConnectionParams))
            {
                var factory = MilleDbStorage.ProviderFactory;

                using (var conn1 = extractorForm.CreateConnection(factory, extractorForm.ConnectionParams))
                using (var command1 = conn1.CreateCommand())
                {
                    command1.CommandText = "SELECT CODICE_TS FROM Immunizations where INTERNAL_ID='" + EscapeSqlValue(vaccine.Id) + "'";
                    using (var reader = command1.ExecuteReader())
                    {

                        while (reader.Read())
                        {
                            return reader[0].ToString();
                        }
                    }
                }
            }

            return "";
        }

        private string GetDescrizioneRischio(string codice)
        {
            try
            {
                // Codes starting with N0 or N1 are looked up under ICD-9-cm and all others under
                // RGEM; a null code throws here before any query runs.
                string codeSystem = codice.StartsWith("N0") || codice.StartsWith("N1") ? "ICD-9-cm" : "RGEM";

                using (MilleDbStorage MilleDbStorage = new MilleDbStorage(extractorForm.ConnectionParams))
                {
                    var factory = MilleDbStorage.ProviderFactory;

                    using (var conn1 = extractorForm.CreateConnection(factory, extractorForm.ConnectionParams))
                    using (var command1 = conn1.CreateCommand())
                    {
                        //controllo in più il filtro del CodeSystem
                        command1.CommandText = "SELECT DESCRIPTION FROM SYS_CLASSIFICATIONS where CODE_SYSTEM='" + EscapeSqlValue(codeSystem) + "' AND CODICE='" + EscapeSqlValue(codice) + "'";
                        // Returns the first description found, or empty text when no row matches;
                        // exceptions are rethrown unchanged to the caller.
                        using (var reader = command1.ExecuteReader())
                        {
                            
                            while (reader.Read())
                            {
                                return reader[0].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return "";
        }

        /// <summary>
        /// Counts whole years completed on the reference date: born 15 Mar 1960 and measured on 14
        /// Mar 2024 gives 2024-1960=64, minus one because the birthday has not yet come, so 63.
        /// </summary>
        private static int CalculateAge(DateTime birthDate, DateTime referenceDate)
        {
            int age = 0;
            age = referenceDate.Year - birthDate.Year;
            if (referenceDate.Month < birthDate.Month || (referenceDate.Month == birthDate.Month && referenceDate.Day < birthDate.Day))
                age--;

            return age;
        }

        /// <summary>
        /// Returns true when at least one row failed or threw, and false when every processed row
        /// succeeded.
        /// </summary>
        public bool Send()
        {
            try
            {
                // Rebuilds immunizationViews for the picker range before sending; an extraction
                // failure is swallowed and the loop runs over the list as it already is.
                ExtractAndShowData(extractorForm.fromDatePicker.Value, extractorForm.toDatePicker.Value);
            }
            catch (Exception)
            {
            }

            bool hasErrors = false;
            isSending = true;
            // FindAll gives a new list, so state changes made while sending do not alter which
            // rows this loop visits.
            foreach (ImmunizationView view in immunizationViews.FindAll(x => x.StatoVaccino != enStati.Inviato))
            {
                try
                {
                    // Lets the form repaint and handle input between rows, because each row makes
                    // several database and network calls.
                    Application.DoEvents();

                    Vaccino vaccine = null;
                    string firstCode = string.Empty;
                    string secondCode = string.Empty;
                    string sexCode = string.Empty;
                    string lot = string.Empty;
                    string lotExpiry = string.Empty;
                    string vaccineCodes = string.Empty;
                    IPaziente patient = null;
                    Tuple<string, string> riskPathology = new Tuple<string, string>("", "");

                    if (view.Vaccino != null)
                    {
                        vaccine = view.Vaccino;

                        vaccineCodes = GetVaccineCodes(vaccine);

                        // A failed code lookup leaves both codes empty and the row is still sent.
                        try
                        {
                            if (vaccineCodes.Length >= 2)
                            {
                                // Takes characters 1 to 3, padded so short strings do not throw:
                                // for ABCDEFG this gives BCD, and for ABC it gives BC.
                                string firstPart = vaccineCodes.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                firstCode = ConvertFromCovidFormat(vaccine.CodiceVaccino, firstPart);
                            }

                            // The second code needs at least five characters; for ABCDEFG the
                            // slice from position 4 is EFG.
                            if (vaccineCodes.Length >= 5)
                            {
                                string secondPart = vaccineCodes.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                secondCode = ConvertFromCovidFormat(vaccine.CodiceVaccino, secondPart);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        lot = vaccine.Lotto;

                        if (!string.IsNullOrEmpty(lot))
                        {
                            // Lot text longer than 14 characters carries the expiry after position
                            // 14 as ddMMyy. For example, 14 lot characters followed by 310125 give
                            // that lot and the expiry 31/01/2025. A tail that is not a valid
                            // ddMMyy date throws, and the whole row is counted as failed.
                            if (vaccine.Lotto.Length > 14)
                            {
                                lot = vaccine.Lotto?.Substring(0, 14).Trim();
                                lotExpiry = vaccine.Lotto?.Substring(14).Trim();

                                if (!string.IsNullOrEmpty(lotExpiry))
                                    lotExpiry = DateTime.ParseExact(lotExpiry, "ddMMyy", System.Globalization.CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                            }
                            else { lot = vaccine.Lotto; }
                        }

                        // A patient lookup that returns null makes the next line throw, which
                        // marks the row as failed.
                        patient = extractorForm.GetPatientAdapter().GetPatientFromId(vaccine.IdPazienteMw.IdStr);
                        // Only male patients get a sex code, the first character of the stored
                        // code string; for all other patients it stays empty.
                        if (patient.Sesso == Beans.Sesso.Maschile)
                        {
                            sexCode = vaccineCodes;
                            if (sexCode.Length >= 1) sexCode = sexCode.Substring(0, 1).Trim();
                        }
                    }

                    bool sent = false;
                    bool forceSend = false;

                    //forzo a default i parametri liberi di configurazione
                    bool defaultSiteUsed = false;
                    bool defaultRouteUsed = false;

                    // A row to delete has no dose, so the defaults apply only to rows with one.
                    if (vaccine != null && string.IsNullOrEmpty(vaccine.SitoInoculo))
                    {
                        // These flags record that a default was written into the vaccine, so the
                        // value can be cleared again after the send.
                        defaultSiteUsed = true;
                        vaccine.SitoInoculo = defaultInjectionSite;
                    }
                    if (vaccine != null && string.IsNullOrEmpty(vaccine.ViaDiSomministrazione))
                    {
                        defaultRouteUsed = true;
                        vaccine.ViaDiSomministrazione = defaultAdministrationRoute;
                    }

                    // Rows in the Da_eliminare state are handled from the view alone, without the
                    // converted codes or lot.
                    switch (view.StatoVaccino)
                    {
                        case enStati.Da_inviare:
                            sent = SendVaccination(view, vaccine, firstCode, secondCode, lot, lotExpiry, patient, forceSend, sexCode);
                            break;
                        case enStati.Da_aggiornare:
                            sent = SubmitVaccine(view, vaccine, firstCode, secondCode, lot, lotExpiry, patient, forceSend, sexCode);
                            break;
                        case enStati.Da_eliminare:
                            sent = TryEliminate(view);
                            break;
                        case enStati.Inviato:
                            break;
                    }

                    // A row counts as failed if the send call returned false or the view was
                    // flagged as in error.
                    if (view.InErrore || !sent)
                        hasErrors = true;

                    //riporto i parametri a stringa vuota per l'estrapolazione delle metadate
                    if (defaultRouteUsed)
                        vaccine.ViaDiSomministrazione = string.Empty;
                    // Clearing the defaults before saving means the stored check data keeps an
                    // empty site or route rather than the default.
                    if (defaultSiteUsed)
                        vaccine.SitoInoculo = string.Empty;

                    // Runs for every row that reached this point, whether sent or not, so error
                    // text from the view is stored in the patient record.
                    SaveImmunizationRecord(view, vaccine, riskPathology, false, lot);
                }
                catch (Exception)
                {
                    hasErrors = true;
                }
                
                // The delay is read on every iteration and converted with Convert.ToInt16, so it
                // is treated as milliseconds and must fit in a 16-bit integer; this runs outside
                // the per-row try.
                string callDelay = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("MilleExtractorCovid", "TempoChiamate");
                if (!string.IsNullOrEmpty(callDelay))
                    Thread.Sleep(Convert.ToInt16(callDelay));
            }

            // After all rows, one sync queue row is added for the current user when sync is
            // enabled.
            if (IsSyncEnabled())
            {
                using (var syncQueue = new SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    syncQueue.AddRowForNewSync(currentUser.IdMw);
                }
            }

            isSending = false;
            return hasErrors;
        }

        /// <summary>
        /// A missing or non-boolean VERIFICA_STATO_SINCRONIZZA property counts as false; that flag
        /// and the user id are then passed to the storage check.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (MilleDbStorage storage = new MilleDbStorage(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
            {
                //richiesta
                bool checkSyncState;
                if (!bool.TryParse(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("MilleExtractorCovid", "VERIFICA_STATO_SINCRONIZZA"), out checkSyncState))
                    checkSyncState = false;

                //restituisco la richiesta
                return storage.IsSyncEnabled(currentUser.IdMw.IdStr, checkSyncState);
            }
        }

        /// <summary>
        /// Maps the vaccine's risk category to a risk code and pathology code through
        /// fieldMappings, then converts both through ConvertFromCovidFormat. Any exception,
        /// including a missing execution date, is swallowed and leaves the ref values as last
        /// assigned.
        /// </summary>
        void ApplyRiskCategory(Vaccino vaccine, ref string riskCode, ref string pathologyCode, IPaziente patient)
        {
            try
            {
                if (fieldMappings.ContainsKey(vaccine.CodiceCatRischio))
                {
                    riskCode = fieldMappings[vaccine.CodiceCatRischio].Item1;
                    pathologyCode = fieldMappings[vaccine.CodiceCatRischio].Item2;
                }

                // USE0401 at ages 60 to 64 on the execution date overrides the mapping. For
                // example, someone born 10 Jun 1960 and vaccinated 1 Jun 2021 is 60, which gives
                // risk 2-3 and pathology 111; ages 61 to 64 give 112.
                if (vaccine.CodiceCatRischio == "USE0401")
                    if (CalculateAge(patient.DataNascita, vaccine.DataEsecuzione.Value) >= 60)
                        if (CalculateAge(patient.DataNascita, vaccine.DataEsecuzione.Value) < 65)
                        {
                            riskCode = "2-3";
                            if (CalculateAge(patient.DataNascita, vaccine.DataEsecuzione.Value) == 60)
                            {
                                pathologyCode = "111";
                            }

                            if (CalculateAge(patient.DataNascita, vaccine.DataEsecuzione.Value) > 60)
                            {
                                pathologyCode = "112";
                            }
                        }

                // Both codes go through the table lookup with an empty vaccine code; a code with
                // no matching row becomes empty text.
                riskCode = ConvertFromCovidFormat("", riskCode);
                pathologyCode = ConvertFromCovidFormat("", pathologyCode);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Loads the patient's Covid attachment, updates the JSON entry for this vaccine and stores
        /// the attachment back under the same id, page and reference.
        /// </summary>
        void SaveImmunizationRecord(ImmunizationView view, Vaccino vaccine, Tuple<string, string> riskPathology, bool markDeleted, string lot)
        {
            JsonReference reference = null; IAllegatiAdapter<Allegato> attachmentAdapter = new AllegatiAdapter(extractorForm.ConnectionParams);
            Allegato attachment = attachmentAdapter.GetAllegatoByID(view.Paziente.IdMw.IdStr, "{E609AAE8-793E-450D-A707-35B76E39A9C1}", 0, TipoAllegato.Covid);
            if (attachment != null)
            {
                // The error handler marks every JSON error as handled, so bad fields are skipped
                // instead of throwing; a null result is replaced by an empty record below.
                reference = JsonConvert.DeserializeObject<JsonReference>(attachment.Testo,
                    new JsonSerializerSettings { Error = delegate (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args) { args.ErrorContext.Handled = true; } });
            }

            if (reference == null)
            {
                reference = new JsonReference();
                reference.Data = new List<JsonImmunization>();
            }

            string firstCode = string.Empty;
            string secondCode = string.Empty;
            string placeCode = string.Empty;
            try
            {
                string vaccineCodes = GetVaccineCodes(vaccine);
                if (vaccineCodes.Length >= 2)
                {
                    string firstPart = vaccineCodes.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                    firstCode = ConvertFromCovidFormat(vaccine.CodiceVaccino, firstPart);
                }

                if (vaccineCodes.Length >= 5)
                {
                    string secondPart = vaccineCodes.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                    secondCode = ConvertFromCovidFormat(vaccine.CodiceVaccino, secondPart);
                }

                // The place code is S only for the SanitaTerritorio location and empty for every
                // other location.
                placeCode = vaccine.Luogo == LuogoEsecuzioneVaccino.SanitaTerritorio ? "S" : "";
            }
            catch (Exception)
            {
            }

            // The entry is matched on MwId. A new entry is added even when the view is in error,
            // and it stores the eleven values joined with # in the order shown.
            if (reference.Data.FindAll(x => x.MwId == vaccine.Id).Count == 0)
            {
                reference.Data.Add(new JsonImmunization
                {
                    Deleted = false,
                    ImmuCheckData = string.Format("{0}#{1}#{2}#{3}#{4}#{5}#{6}#{7}#{8}#{9}#{10}",
                                vaccine.Gravidanza,
                                placeCode,
                            vaccine.ViaDiSomministrazione,
                                vaccine.SitoInoculo,
                                firstCode,
                            secondCode,
                                lot,
                                vaccine.LottoScadenza,
                            vaccine.CodiceCodifa,
                                vaccine.PregressoCovid,
                                vaccine.TamponeCovid),
                    ImmunizationId = view.Id,
                    ImmuDescription = vaccine.Nome + "-" + vaccine.Descrizione,
                    PatientId = vaccine.IdPazienteMw.IdStr,
                    MwId = vaccine.Id,
                    ToBeDeleted = false,
                    Error=view.Errore
                });
            }
            else
            {
                foreach (var immunization in reference.Data.FindAll(x => x.MwId == vaccine.Id))
                {
                    try
                    {
                        immunization.Error = view.Errore;
                        // An existing immunization id is kept; the view's id is copied only into
                        // entries that lack one.
                        if (string.IsNullOrEmpty(immunization.ImmunizationId))
                        {
                            immunization.ImmunizationId = view.Id;
                        }
                        immunization.MwId = vaccine.Id;
                    }
                    catch (Exception)
                    {
                    }

                    // Entries for rows in error keep their previous check data, and only their
                    // error text and ids change.
                    if (!view.InErrore)
                    {
                        if (immunization.ToBeDeleted || markDeleted)
                        {
                            immunization.ToBeDeleted = false;
                            immunization.Deleted = true;
                            immunization.ImmunizationId = "";
                            // The _Cancelled suffix stops later lookups by the vaccine id from
                            // matching this entry, so a later save for that vaccine adds a fresh
                            // entry.
                            immunization.MwId = immunization.MwId + "_Cancelled";
                        }

                        else
                        {
                            immunization.ImmuCheckData = string.Format("{0}#{1}#{2}#{3}#{4}#{5}#{6}#{7}#{8}#{9}#{10}",
                                vaccine.Gravidanza,
                                placeCode,
                            vaccine.ViaDiSomministrazione,
                                vaccine.SitoInoculo,
                                firstCode,
                            secondCode,
                                lot,
                                vaccine.LottoScadenza,
                            vaccine.CodiceCodifa,
                                vaccine.PregressoCovid,
                                vaccine.TamponeCovid);
                        }
                    }
                }
            }

            // Both timestamps are set to now on every save, so the insertion date reflects the
            // latest save, not the first one.
            List <Allegato> attachments = new List<Allegato>
            {
                new Allegato
                {
                    IdPazienteMw =view.Paziente.IdMw,
                    IdMedico = (IIdMw)currentUser.IdMw,
                    Id = "{E609AAE8-793E-450D-A707-35B76E39A9C1}",
                    Testo = JsonConvert.SerializeObject(reference),
                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Tipo = TipoAllegato.Covid,
                    Pagina = 0,
                    Riferimento = "02667b4c-ffd5-431c-8e5e-b6c180e85253"
                }
            };
            // The whole JSON record is serialized again and written back, replacing the earlier
            // text.
            attachmentAdapter.Store(attachments, false);

        }
    }
}
