/*
 * Handles host notifications by event name. Two scanned-document events mark matching entries in a
 * JSON attachment for deletion, and OPEN_IMMUNIZATION opens the extractor window for a patient.
 * The scanned events carry a second XML document as base64 text, and its hex-encoded identifiers
 * are decoded by ConvertHexToString. Other event names do nothing, and every call that does not
 * throw returns an empty string.
 */
using Beans;
using Beans.Interface;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Millennium.PDS.Contract;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Utility;

namespace MilleExtractor
{
    public class Notifications : IPdsNotification
    {
        DBConnectionParams sqlParams;
        /// <summary>
        /// Event names are matched exactly; the three checks are separate ifs, but because the
        /// names differ, at most one runs.
        /// </summary>
        public string Notification(string evento, string datiXml, string custom)
        {
            if (evento == @"OPEN_SCANNED_IMMUNIZATION")
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(datiXml);

                // LoadXml replaces the outer document with the decoded inner one, so every later
                // lookup reads the inner document.
                string xmlToParse = Base64ToString(xmldoc.SelectSingleNode("//OPEN_SCANNED_IMMUNIZATION_RESULT").InnerText);
                xmldoc.LoadXml(xmlToParse);

                // Each hex pair becomes one character, so 3132 yields 12; each of these nodes must
                // exist, or reading InnerText on null throws.
                string idPaziente = ConvertHexToString(xmldoc.SelectSingleNode("//segpaz").InnerText);
                string idAccertamento = ConvertHexToString(xmldoc.SelectSingleNode("//segvac").InnerText);

                string idMedico = ConvertHexToString(xmldoc.SelectSingleNode("//segmed").InnerText);

                JsonGenericReference reference = null;
                IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(this.sqlParams);
                // The error handler marks every deserialization error as handled, so malformed
                // text gives null or a partly filled object instead of an exception.
                Allegato allegato = allegatiAdapter.GetAllegatoByID(idPaziente, @"XENTRY_IMMU_SCAN", 0, TipoAllegato.JSON);
                if(allegato != null)
                    reference = JsonConvert.DeserializeObject<JsonGenericReference>(allegato.Testo, new JsonSerializerSettings { Error = (se, ev) => { ev.ErrorContext.Handled = true; } });
                // The empty fallback matches nothing, so in that case nothing is deleted or
                // stored.
                if(reference == null)
                {
                    reference = new JsonGenericReference();
                    reference.Data = new List<JsonGeneric>();
                }

                bool anyFlagged = false;

                if (reference.Data.FindAll(d => d.MwId == idAccertamento).Count > 0)
                {
                    foreach (JsonGeneric entry in reference.Data.FindAll(d => d.MwId == idAccertamento))
                    {
                        if (!string.IsNullOrEmpty(entry.Id))
                        {
                            entry.ToBeDeleted = true;
                            entry.Deleted = false;
                            anyFlagged = true;
                            // Runs once per flagged entry, so two matching entries fetch and
                            // delete this record's attachments twice. Exceptions are swallowed, so
                            // a failed delete neither stops the loop nor prevents the JSON from
                            // being stored.
                            try
                            {
                                AllegatiAdapter adapterAllegati = new AllegatiAdapter(this.sqlParams);
                                List<Allegato> allegati = adapterAllegati.GetAllegatiByIDAccertamento(idPaziente, idAccertamento);
                                adapterAllegati.Delete(allegati, new IdMwUser(idMedico), true);
                            }
                            catch (Exception) { }
                        }
                    }
                    if (anyFlagged)
                    {
                        // All entries, flagged or not, are serialized back under the fixed ID they
                        // were read from, with both dates set to now.
                        List<Allegato> allegatiAll = new List<Allegato> {
                                new Allegato() {
                                    IdPazienteMw = IdMwPatient.GetIdMw(idPaziente),
                                    IdMedico = IdMwUser.GetIdMw(idMedico),
                                    Id = @"XENTRY_IMMU_SCAN",
                                    Testo = JsonConvert.SerializeObject(reference),
                                    DataInserimento = DateTime.Now,
                                    DataAggiornamento = DateTime.Now,
                                    Tipo = TipoAllegato.JSON,
                                    Pagina = 0,
                                    Riferimento = "Informazioni estratte da scansioni"
                                }
                        };
                        allegatiAdapter.Store(allegatiAll, false);
                    }
                }
            }

            // This payload is not base64-wrapped; only segpaz is hex-decoded, while segprov and
            // segtvac are passed on as read.
            if (evento == @"OPEN_IMMUNIZATION")
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(datiXml);

                string idPaziente = ConvertHexToString(xmldoc.SelectSingleNode("//segpaz").InnerText);

                string provider = xmldoc.SelectSingleNode("//segprov").InnerText;
                string vaccType = xmldoc.SelectSingleNode("//segtvac").InnerText;

                string patientNuID = xmldoc.SelectSingleNode("//segnuid")?.InnerText;
                string patientLocID = xmldoc.SelectSingleNode("//segdanuid")?.InnerText;

                // In the Launcher's argument order, provider takes the user ID slot, username and
                // password are empty, and vaccType takes the project slot.
                ExtractorGUI.OpenGUI(provider, "", "", vaccType, idPaziente);
            }

            if (evento == @"OPEN_SCANNED_RECIPE")
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(datiXml);

                string xmlToParse = Base64ToString(xmldoc.SelectSingleNode("//OPEN_SCANNED_RECIPE_RESULT").InnerText);
                // segall must be read before LoadXml swaps in the inner document, where this
                // lookup would run against the inner document instead.
                string idAllegato = xmldoc.SelectSingleNode("//segall").InnerText;

                xmldoc.LoadXml(xmlToParse);

                string idAccertamento = ConvertHexToString(xmldoc.SelectSingleNode("//segvac").InnerText);
                string idPaziente = ConvertHexToString(xmldoc.SelectSingleNode("//segpaz").InnerText);

                string idMedico = ConvertHexToString(xmldoc.SelectSingleNode("//segmed").InnerText);

                JsonReference reference = null;
                IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(this.sqlParams);
                Allegato allegato = allegatiAdapter.GetAllegatoByID(idPaziente, idAllegato, 0, TipoAllegato.JSON);
                if (allegato != null)
                    reference = JsonConvert.DeserializeObject<JsonReference>(allegato.Testo, new JsonSerializerSettings { Error = (se, ev) => { ev.ErrorContext.Handled = true; } });
                if (reference == null)
                {
                    reference = new JsonReference();
                    reference.Data = new List<JsonImmunization>();
                }

                // The attachment is stored only when an entry matches, so a missing or unreadable
                // attachment is left as it is.
                if (reference.Data.FindAll(d => d.MwId == idAccertamento).Count > 0)
                {
                    // Unlike the scanned immunization path, entries are flagged whatever their Id,
                    // and no attachments are deleted.
                    foreach (JsonImmunization entry in reference.Data.FindAll(d => d.MwId == idAccertamento))
                    {
                        entry.ToBeDeleted = true;
                        entry.Deleted = false;
                    }
                }
                List<Allegato> allegatiAll = new List<Allegato> {
                        new Allegato() {
                            IdPazienteMw = IdMwPatient.GetIdMw(idPaziente),
                            IdMedico = IdMwUser.GetIdMw(idMedico),
                            Id = idAllegato,
                            Testo = JsonConvert.SerializeObject(reference),
                            DataInserimento = DateTime.Now,
                            DataAggiornamento = DateTime.Now,
                            Tipo = TipoAllegato.JSON,
                            Pagina = 0,
                            Riferimento = @"Informazioni estratte da scansioni"
                        }
                };
                // The same match test decides the store, and the list built above is discarded
                // when nothing matches.
                if (reference.Data.FindAll(d => d.MwId == idAccertamento).Count > 0)
                    allegatiAdapter.Store(allegatiAll, false);
            }
            return string.Empty;
        }

        /// <summary>
        /// Invalid base64 makes FromBase64String throw FormatException; the bytes are decoded as
        /// UTF-8.
        /// </summary>
        public static string Base64ToString(string base64string)
        {
            byte[] bytes = Convert.FromBase64String(base64string);
            return Encoding.GetEncoding(@"UTF-8").GetString(bytes);
        }

        /// <summary>
        /// Turns each pair of hex digits into the character with that code, so 4142 becomes AB and
        /// empty input gives an empty string. A lone trailing digit makes Substring throw, and a
        /// non-hex pair makes ToUInt32 throw.
        /// </summary>
        public static string ConvertHexToString(string HexValue)
        {
            string StrValue = "";
            while (HexValue.Length > 0)
            {
                StrValue += Convert.ToChar(Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return StrValue;
        }

        /// <summary>
        /// Connection parameters are parsed once per instance and shared by every adapter that
        /// Notification builds.
        /// </summary>
        public Notifications()
        {
            sqlParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        }
    }
}
