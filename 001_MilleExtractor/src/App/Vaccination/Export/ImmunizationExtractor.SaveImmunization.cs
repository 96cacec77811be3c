/*
 * Keeps one JSON attachment per patient that lists exported immunizations, and adds or updates the
 * entry for a single immunization. The attachment is loaded through AllegatiAdapter and
 * deserialized, or started as an empty list. The code then either appends a new entry or refreshes
 * the entries that share the immunization's Id. Finally the whole list is serialized and stored
 * under the same key, with current timestamps.
 */
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace App.Vaccination.Export
{
    internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Only Item1 of datiCatRischio is used, as the third value of the check-data format.
        /// </summary>
        private void SaveImmunization(MilleExtractor.ImmunizationView immunizationView, Beans.Vaccino vaccino, Tuple<string, string> datiCatRischio)
        {
            ImmunizationLookup lookup = new ImmunizationLookup();
            lookup.Immunization = immunizationView;
            MilleExtractor.JsonReference jsonReference = null;
            IAllegatiAdapter<Beans.Allegato> allegatiAdapter = new AllegatiAdapter(extractorForm.ConnectionParams);
            // The key text passed here is the same one used as the attachment Id when saving, so
            // reading and writing reach the same attachment (page 0, JSON type).
            Beans.Allegato allegato = allegatiAdapter.GetAllegatoByID(lookup.Immunization.Paziente.IdMw.IdStr, StringResources.StringDecoder.GetText(26062), 0, Beans.TipoAllegato.Json);
            if (allegato != null)
            {
                // The error handler lets deserialization continue past serialization errors
                // instead of throwing.
                jsonReference = Newtonsoft.Json.JsonConvert.DeserializeObject<MilleExtractor.JsonReference>(allegato.Testo, new Newtonsoft.Json.JsonSerializerSettings {
                    Error = CachedDelegates.Instance.OnSerializationErrorSuppressed
                });
            }
            // If nothing was found or deserialization produced null, an empty list is started so
            // the rest of the method always has a Data list to work on.
            if (jsonReference == null)
            {
                jsonReference = new MilleExtractor.JsonReference();
                jsonReference.Data = new System.Collections.Generic.List<MilleExtractor.JsonImmunization>();
            }
            // A new entry is added only when no stored entry matches the lookup's identity test,
            // so saving the same immunization twice does not duplicate it.
            if (jsonReference.Data.FindAll(new System.Predicate<MilleExtractor.JsonImmunization>(lookup.MatchesIdentity)).Count == 0)
            {
                jsonReference.Data.Add(new MilleExtractor.JsonImmunization
                {
                    Deleted = false,
                    ImmuCheckData = string.Format(StringResources.StringDecoder.GetText(26496), new object[]
                    {
                        vaccino.DataEsecuzione,
                        vaccino.CodiceCodifa,
                        datiCatRischio.Item1,
                        vaccino.FornitoDaAsl,
                        vaccino.Lotto,
                        vaccino.SitoInoculo,
                        vaccino.ViaDiSomministrazione
                    }),
                    ImmunizationId = lookup.Immunization.Id,
                    ImmuDescription = vaccino.Nome + StringResources.StringDecoder.GetText(14606) + vaccino.Descrizione,
                    PatientId = vaccino.IdPazienteMw.IdStr,
                    MwId = vaccino.Id,
                    ToBeDeleted = false,
                    Error = lookup.Immunization.Errore
                });
            }
            else
            {
                // Existing entries are selected by ImmunizationId alone, and each one gets the
                // latest error text and MwId.
                foreach (MilleExtractor.JsonImmunization item in jsonReference.Data.FindAll((MilleExtractor.JsonImmunization x) => x.ImmunizationId == immunizationView.Id))
                {
                    try
                    {
                        item.Error = lookup.Immunization.Errore;
                        item.MwId = vaccino.Id;
                    }
                    catch
                    {
                    }
                    // An entry marked for deletion becomes Deleted only once the immunization is
                    // no longer in error; while it is still in error, the pending mark stays for a
                    // later save.
                    if (item.ToBeDeleted)
                    {
                        if (!lookup.Immunization.InErrore)
                        {
                            item.ToBeDeleted = false;
                            item.Deleted = true;
                        }
                    }
                    else
                    {
                        // The same seven-value format as for new entries is used, so check data
                        // for refreshed and new entries is built the same way.
                        item.ImmuCheckData = string.Format(StringResources.StringDecoder.GetText(26496), new object[]
                        {
                            vaccino.DataEsecuzione,
                            vaccino.CodiceCodifa,
                            datiCatRischio.Item1,
                            vaccino.FornitoDaAsl,
                            vaccino.Lotto,
                            vaccino.SitoInoculo,
                            vaccino.ViaDiSomministrazione
                        });
                    }
                }
            }
            string str = StringResources.StringDecoder.GetText(26062);
            System.Collections.Generic.List<Beans.Allegato> list;
// The whole serialized list is written as a single attachment and replaces the content loaded
// above.
list = new System.Collections.Generic.List<Beans.Allegato> {new Beans.Allegato
                {
                    IdPazienteMw = lookup.Immunization.Paziente.IdMw,
                    IdMedico = currentUser.IdMw,
                    Id = str,
                    Testo = Newtonsoft.Json.JsonConvert.SerializeObject(jsonReference),
                    DataInserimento = new DateTime?(DateTime.Now),
                    DataAggiornamento = new DateTime?(DateTime.Now),
                    Tipo = new Beans.TipoAllegato?(Beans.TipoAllegato.Json),
                    Pagina = 0,
                    Riferimento = StringResources.StringDecoder.GetText(11944)
                }};
            // Storing happens on every call, even when no entry changed.
            allegatiAdapter.Store(list, false);
        }
    }
}
