/*
 * Records one vaccination in a patient's "Vaccini" attachment, which holds a JSON list of
 * immunization entries. The attachment is loaded through the attachments adapter and parsed; if it
 * is missing or does not parse, an empty list is used instead. Code descriptions and an
 * association flag are worked out from the vaccine record. The entry is then added if no match
 * exists, or matching entries are updated or marked deleted. The whole list is serialized and
 * stored again as a single attachment.
 */
namespace Immunization.Extraction
{
    using System;
    using Beans;
    using Beans.Interface;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using MilleBridge.Adapter;
    using MilleBridge.Adapter.Interface;
    using MilleExtractor;



    internal partial class ImmunizationExtractor : IExtractor
    {
        private void SaveImmunization(ImmunizationView immunizationView, Vaccino vaccino, Tuple<string, string> codes, bool delete, string lot)
        {
            ImmunizationState state = new ImmunizationState();
            state.Vaccine = vaccino;
            JsonReference jsonReference = null;
            IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(extractorForm.ConnectionParams);
            // The attachment is looked up by the patient's IdMw string, id "Vaccini" and page 0,
            // the same keys used when it is written back at the end.
            Allegato attachment = allegatiAdapter.GetAllegatoByID(((IPazienteBase)immunizationView.Paziente).IdMw.IdStr, "Vaccini", 0, TipoAllegato.Vaccini);
            if (attachment != null)
            {
                // Parse errors go to a shared handler that ignores them, so damaged text can still
                // give a partial or null result instead of throwing.
                jsonReference = JsonConvert.DeserializeObject<JsonReference>(attachment.Testo, new JsonSerializerSettings()
                {
                    Error = new EventHandler<Newtonsoft.Json.Serialization.ErrorEventArgs>(DelegateCache.Instance.IgnoreSerializationError)
                });
            }
            // A null here, from a missing attachment or text that did not parse, starts a new
            // empty list, so Data is never null below.
            if (jsonReference == null)
            {
                jsonReference = new JsonReference();
                jsonReference.Data = new List<JsonImmunization>();
            }
            string firstCodeDescription = string.Empty;
            string secondCodeDescription = string.Empty;
            string associationFlag = string.Empty;
            try
            {
                string vaccineCode = GetVaccineCode(state.Vaccine);
                if (vaccineCode.Length >= 2)
                {
                    // Takes up to three characters after the first, padded and then trimmed of
                    // trailing whitespace. For example, "V1" gives "1", padded to "1  " and
                    // trimmed back to "1".
                    string firstCode = vaccineCode.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
                    firstCodeDescription = LookupVaccineCode(state.Vaccine.CodiceVaccino, firstCode);
                }
                if (vaccineCode.Length >= 5)
                {
                    // Same slicing from index 4. For example, "V1234" gives "4", which is padded
                    // and trimmed back to "4".
                    string secondCode = vaccineCode.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
                    secondCodeDescription = LookupVaccineCode(state.Vaccine.CodiceVaccino, secondCode);
                }
                LuogoEsecuzioneVaccino? luogo = state.Vaccine.Luogo;
                LuogoEsecuzioneVaccino executionPlace = LuogoEsecuzioneVaccino.Associazione;
                // The HasValue test means a null place never yields "X", even when the enum
                // default equals Associazione.
                associationFlag = luogo.GetValueOrDefault() == executionPlace & luogo.HasValue ? "X" : "";
            }
            catch (Exception ex)
            {
            }
            // A new entry is added only when nothing matches the MatchesVaccineMwId predicate.
            // Otherwise the else branch updates the entries matched by MatchesVaccineId.
            if (jsonReference.Data.FindAll(new Predicate<JsonImmunization>(state.MatchesVaccineMwId)).Count == 0)
            {
                List<JsonImmunization> data = jsonReference.Data;
                JsonImmunization jsonImmunization = new JsonImmunization();
                jsonImmunization.Deleted = false;
                // Eleven comma-separated fields; lot and LottoScadenza are joined by "/" into one
                // field. The same layout is rebuilt in the update branch.
                jsonImmunization.ImmuCheckData = string.Format("{0},{1},{2},{3},{4},{5},{6},{7}/{8},{9},{10}", new object[]
                {
                    state.Vaccine.Gravidanza,
                    associationFlag,
                    state.Vaccine.ViaDiSomministrazione,
                    state.Vaccine.SitoInoculo,
                    firstCodeDescription,
                    secondCodeDescription,
                    lot,
                    state.Vaccine.LottoScadenza,
                    state.Vaccine.CodiceCodifa,
                    state.Vaccine.PregressoCovid,
                    state.Vaccine.TamponeCovid
                });
                jsonImmunization.ImmunizationId = immunizationView.Id;
                jsonImmunization.ImmuDescription = state.Vaccine.Nome + "," + state.Vaccine.Descrizione;
                jsonImmunization.PatientId = state.Vaccine.IdPazienteMw.IdStr;
                jsonImmunization.MwId = state.Vaccine.Id;
                jsonImmunization.ToBeDeleted = false;
                jsonImmunization.Error = immunizationView.Errore;
                data.Add(jsonImmunization);
            }
            else
            {
                foreach (JsonImmunization item in jsonReference.Data.FindAll(new Predicate<JsonImmunization>(state.MatchesVaccineId)))
                {
                    try
                    {
                        // Error and MwId are always overwritten, but an ImmunizationId that is
                        // already set is kept.
                        item.Error = immunizationView.Errore;
                        if (string.IsNullOrEmpty(item.ImmunizationId))
                            item.ImmunizationId = immunizationView.Id;
                        item.MwId = state.Vaccine.Id;
                    }
                    catch (Exception ex)
                    {
                    }
                    // For a view that is in error, the entry only gets the updated error and ids,
                    // with no deletion and no refresh of the check data.
                    if (!immunizationView.InErrore)
                    {
                        // A pending ToBeDeleted flag or the delete argument marks the entry
                        // deleted. Its ImmunizationId is cleared and "_deleted" is appended to its
                        // MwId.
                        if (item.ToBeDeleted || delete)
                        {
                            item.ToBeDeleted = false;
                            item.Deleted = true;
                            item.ImmunizationId = "";
                            item.MwId = item.MwId + "_deleted";
                        }
                        else
                        {
                            item.ImmuCheckData = string.Format
                            (
                                "{0},{1},{2},{3},{4},{5},{6},{7}/{8},{9},{10}",
                                new object[]
                                {
                                    state.Vaccine.Gravidanza,
                                    associationFlag,
                                    state.Vaccine.ViaDiSomministrazione,
                                    state.Vaccine.SitoInoculo,
                                    firstCodeDescription,
                                    secondCodeDescription,
                                    lot,
                                    state.Vaccine.LottoScadenza,
                                    state.Vaccine.CodiceCodifa,
                                    state.Vaccine.PregressoCovid,
                                    state.Vaccine.TamponeCovid
                                }
                            );
                        }
                    }
                }
            }
            List<Allegato> allegatoList = new List<Allegato>()
      {
        new Allegato()
        {
          // The full list is serialized into the attachment text, and both the insertion and
          // update dates are set to the current time.
          IdPazienteMw = ((IPazienteBase) immunizationView.Paziente).IdMw,
          IdMedico = this.currentUser.IdMw,
          Id = "Vaccini",
          Testo = JsonConvert.SerializeObject(jsonReference),
          DataInserimento = new DateTime?(DateTime.Now),
          DataAggiornamento = new DateTime?(DateTime.Now),
          Tipo = new TipoAllegato?(TipoAllegato.Vaccini),
          Pagina = 0,
          Riferimento = "Vaccini"
        }
      };
            allegatiAdapter.Store(allegatoList, false);
        }


    }
}
