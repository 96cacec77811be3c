/*
 * Builds a results grid of test records (Accertamento) for the current user and submits the
 * pending ones to a remote service. SetGUI sets up the grid columns and the default date range.
 * ExtractAndShowData has two sources: local records, loaded through an identity finder and
 * LoadBatchResults together with entries flagged for deletion in stored JSON references, or, when
 * the online-only box is checked, rows fetched from portalClient through dynamically bound calls.
 * Both paths fill the shared items list, which is then sorted and bound to the grid. Send runs the
 * base send, then makes a second submission for each eligible item, using GetAccessToken and
 * LookupTestCode, and passes every outcome to SaveResultToAttachment.
 */
namespace Vaccinations
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using Batching;
    using Beans;
    using DAO.Millewin;
    using ExtractionResults;
    using IO.Swagger.Api;
    using IO.Swagger.Model;
    using Microsoft.CSharp.RuntimeBinder;
    using MilleBridge;
    using MilleBridge.Adapter;
    using MilleExtractor;
    using Newtonsoft.Json;
    using PatientResultExtraction;
    using RestSharp;
    using StringResources;

    /// <summary>
    /// Works on state inherited from ResultExtractor: parentForm, currentUser, portalClient,
    /// identityFinder and items. Each extraction rebuilds items, and Send reads it, so Send only
    /// processes what the last extraction left in the list.
    /// </summary>
    internal class VaccinationReport : ResultExtractor
    {
        public VaccinationReport(string pluginPath) : base(pluginPath)
        {
        }

        /// <summary>
        /// The two ServicePointManager settings are process-wide, so they affect every HTTP call in
        /// the application, not just this report. A server certificate is accepted only when the
        /// validation reports no SSL policy errors, and TLS 1.0, 1.1 and 1.2 are allowed.
        /// </summary>
        public override void SetGUI()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            parentForm.chkOnlyOnline.Text = StringDecoder.GetText(-244398653 << 3 ^ -1955180282);

            // Columns are added in display order, and each is bound by DataPropertyName to an
            // ExtractionResult property. The first and tenth are image columns, three are link
            // columns and one is a checkbox.
            DataGridViewColumn column = new DataGridViewImageColumn();
            column.DataPropertyName = StringDecoder.GetText(1445282058 ^ 1445294954);
            column.Name = "";
            column.Width = 50;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringDecoder.GetText(-713839751 ^ -713844233);
            column.Name = StringDecoder.GetText(454451013 ^ 454454731);
            column.Width = 70;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = StringDecoder.GetText(unchecked(41300812 - 127308084) ^ -86011774);
            column.Name = StringDecoder.GetText(-1450788476 >> 3 ^ -181350680);
            column.Width = 160;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringDecoder.GetText(-268778304 >> 4 ^ -16802070);
            column.Name = StringDecoder.GetText(1282741219 ^ 1282738669);
            column.Width = 120;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringDecoder.GetText(1069989234 ^ 1069990402);
            column.Name = StringDecoder.GetText(-2039775095 ^ -2039742471);
            column.Width = 120;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringDecoder.GetText(-301933021 ^ 1367082212 ^ -1082350269);
            column.Name = StringDecoder.GetText(-268778304 >> 4 ^ -16788522);
            column.Width = 120;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringDecoder.GetText(-2103204214 >> 1 ^ -1051611923);
            column.Name = StringDecoder.GetText(unchecked(733476156 + -811958510) ^ -78490736);
            column.Width = 70;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = StringDecoder.GetText(720798922 ^ 720809464);
            column.Name = StringDecoder.GetText(unchecked(517556498 - -1233293890) ^ 1750836376);
            column.Width = 130;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = StringDecoder.GetText(-1303509447 >> 4 ^ -81485937);
            column.Name = StringDecoder.GetText(-1303509447 >> 4 ^ -81502101);
            column.Width = 130;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewImageColumn();
            column.DataPropertyName = StringDecoder.GetText(unchecked(1641700876 + -960771349) ^ 680931867);
            column.Name = StringDecoder.GetText(unchecked(733476156 + -811958510) ^ -78449562);
            column.Width = 50;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewCheckBoxColumn();
            column.DataPropertyName = StringDecoder.GetText(1282741219 ^ 1282744519);
            column.Name = StringDecoder.GetText(824046174 ^ 824033636);
            column.Width = 70;
            parentForm.resultsGrid.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            // The last column draws its text in red and is the widest, at 300 pixels.
            column.DefaultCellStyle.ForeColor = Color.Red;
            column.DataPropertyName = StringDecoder.GetText(-440946334 ^ -440958416);
            column.Name = StringDecoder.GetText(-566839692 ^ -566852314);
            column.Width = 300;
            parentForm.resultsGrid.Columns.Add(column);

            // The default range runs from the first day of the current month to now; on the 17th,
            // for example, it covers days 1 to 17.
            parentForm.fromDatePicker.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            parentForm.toDatePicker.Value = DateTime.Now;
            parentForm.Text = StringDecoder.GetText(-301933021 ^ 1367082212 ^ -1082369283);
            // None of the code here reads the vaccine-type checkboxes or their label, so they are
            // hidden.
            parentForm.chkInfluenza.Visible = false;
            parentForm.chkPneumo.Visible = false;
            parentForm.chkCovid.Visible = false;
            parentForm.chkZoster.Visible = false;
            parentForm.lblVaccino.Visible = false;
        }

        /// <summary>
        /// Both dates must have values, because .Value throws InvalidOperationException on null in
        /// either branch. The online-only checkbox picks the data source; in both cases items is
        /// rebuilt and then sorted and bound at the end.
        /// </summary>
        public override void ExtractAndShowData(DateTime? dateFrom, DateTime? dateTo)
        {
            if (!parentForm.chkOnlyOnline.Checked)
            {
                // The time part is dropped so the range starts at midnight; a picker value of
                // 15:30 becomes 00:00 of the same day.
                DateTime start = new DateTime(dateFrom.Value.Year, dateFrom.Value.Month, dateFrom.Value.Day);
                DateTime end = new DateTime(dateTo.Value.Year, dateTo.Value.Month, dateTo.Value.Day);
                // Each extraction creates a new finder and stores it in the inherited
                // identityFinder field. LoadBatchResults clears items and fills it from the
                // finder's batches before the deletion entries below are appended.
                identityFinder = new MiMr1HZVobs6QCutHU0.AccertamentiQuery();
                identityFinder.FindIdentities(parentForm.SelectedPatient, currentUser, start, end);
                LoadBatchResults(identityFinder);

                using (MilleDbStorage storage = new MilleDbStorage(parentForm.ConnectionParams))
                {
                    DbProviderFactory factory = storage.ProviderFactory;
                    using (DbConnection connection = parentForm.CreateConnection(factory, parentForm.ConnectionParams))
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // The user's id goes through EscapeSql before it is placed in the query
                        // text. Column 0 of each returned row is read as a patient id.
                        command.CommandText = StringDecoder.GetText(1774406310 ^ 1774419326) + EscapeSql(currentUser.IdMw.IdStr) + StringDecoder.GetText(-301933021 ^ 1367082212 ^ -1082369463);
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // LoadJsonReference is called once per returned patient row, and
                                // only entries in its Data list flagged ToBeDeleted produce grid
                                // rows.
                                foreach (JsonGeneric item in LoadJsonReference(reader[0].ToString()).Data.FindAll(d => d.ToBeDeleted))
                                {
                                    // Entries whose error text contains one particular marker are
                                    // skipped and never shown.
                                    if (item?.Error != null && item.Error.Contains(StringDecoder.GetText(unchecked(590123762 - -145425536) ^ 735516620)))
                                    {
                                        continue;
                                    }

                                    string patientId = reader[0].ToString();
                                    // With no patient selected, every patient's entries are shown;
                                    // otherwise only entries whose id matches the selected
                                    // patient.
                                    if (string.IsNullOrEmpty(parentForm.SelectedPatient?.IdStr) || parentForm.SelectedPatient.IdStr == patientId)
                                    {
                                        IPaziente patient = parentForm.GetPatientAdapter().GetPatientFromId(patientId);
                                        // Deletion rows carry DaInviare true and state
                                        // Da_eliminare, so the final sort places them ahead of
                                        // rows whose DaInviare is false.
                                        ExtractionResult result = new ExtractionResult
                                        {
                                            StatoImg = parentForm.imageList1.Images[3],
                                            Data = "",
                                            Telefono = KeepDigits(item.CustomData),
                                            Nome = patient.Cognome + StringDecoder.GetText(unchecked(1798684269 - 1290779822) ^ 507908111) + patient.Nome,
                                            CodiceFiscale = patient.CodiceFiscale,
                                            Risultato = item.CheckData,
                                            Id = item.Id,
                                            pdf = parentForm.imageList1.Images[16],
                                            StatoDescrizione = StringDecoder.GetText(-1456391170 ^ -1456405634),
                                            DaInviare = true
                                        };
                                        result.Elimina = parentForm.imageList1.Images[14];
                                        result.InErrore = false;
                                        result.Errore = item.Error;
                                        result.Stato = enStati.Da_eliminare;
                                        result.Paziente = patient;
                                        items.Add(result);

                                        // When the error starts with a particular prefix, extra
                                        // text is appended and the row is passed at once to
                                        // SaveResultToAttachment. No test record is passed,
                                        // because this branch loads none.
                                        if (item?.Error != null && item.Error.StartsWith(StringDecoder.GetText(unchecked(2128924381 - -1795761916) ^ -370313929)))
                                        {
                                            result.Errore = result.Errore + StringDecoder.GetText(-1603613251 << 3 ^ 56028502);
                                            SaveResultToAttachment(result, null);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The binding source and items are cleared before the grid is rebound, so rows
                // from the earlier extraction do not stay visible. LoadBatchResults does the same
                // for the other branch.
                parentForm.ResultsBindingSource.Clear();
                parentForm.ResultsBindingSource.ResumeBinding();
                items.Clear();
                parentForm.resultsGrid.DataSource = parentForm.ResultsBindingSource;

                // Each call site is built on the first online extraction and cached in
                // CallSiteCache for every later one. This one converts the dynamic response to a
                // list of string dictionaries and throws a binder exception if the response cannot
                // be converted.
                if (CallSiteCache.ConvertToDictionaryListSite == null)
                {
                    CallSiteCache.ConvertToDictionaryListSite = CallSite<Func<CallSite, object, List<Dictionary<string, string>>>>.Create(
                        Binder.Convert(CSharpBinderFlags.None, typeof(List<Dictionary<string, string>>), typeof(VaccinationReport)));
                }

                // The member name is resolved against portalClient's runtime type. The receiver is
                // bound dynamically, and the four string arguments are bound by their compile-time
                // type.
                if (CallSiteCache.InvokeMemberSite == null)
                {
                    CallSiteCache.InvokeMemberSite = CallSite<Func<CallSite, object, string, string, string, string, object>>.Create(
                        Binder.InvokeMember(
                            CSharpBinderFlags.None,
                            StringDecoder.GetText(unchecked(-1460634022 + 923026967) ^ -537639799),
                            null,
                            typeof(VaccinationReport),
                            new[]
                            {
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                            }));
                }

                // The member is resolved at run time on portalClient with two formatted dates and
                // the user's tax code passed twice. A missing member or mismatched signature
                // throws a binder exception here.
                object response = CallSiteCache.InvokeMemberSite.Target(
                    CallSiteCache.InvokeMemberSite,
                    portalClient,
                    dateFrom.Value.ToString(StringDecoder.GetText(1914414010 >> 4 ^ 119618333)),
                    dateTo.Value.ToString(StringDecoder.GetText(-2081370564 ^ -2081403110)),
                    currentUser.CodiceFiscale,
                    currentUser.CodiceFiscale);
                // Each dictionary in the list becomes one grid row, and its keys are the field
                // names the portal returns.
                List<Dictionary<string, string>> rows = CallSiteCache.ConvertToDictionaryListSite.Target(CallSiteCache.ConvertToDictionaryListSite, response);

                foreach (Dictionary<string, string> row in rows)
                {
                    try
                    {
                        // DoEvents lets the form repaint and handle input between rows, so it
                        // stays responsive while a long list loads.
                        Application.DoEvents();
                        bool inError = false;
                        // A row missing any expected key throws KeyNotFoundException and is
                        // skipped with its error shown, so the other rows still load.
                        ExtractionResult result = new ExtractionResult
                        {
                            StatoImg = parentForm.imageList1.Images[1],
                            Data = row[StringDecoder.GetText(514153870 >> 5 ^ 16100304)],
                            Nome = row[StringDecoder.GetText(-232188783 ^ -1995218635 ^ 2067461364)].Trim() + StringDecoder.GetText(unchecked(1641700876 + -960771349) ^ 680933703) + row[StringDecoder.GetText(458708231 >> 2 ^ 114644021)].Trim(),
                            CodiceFiscale = row[StringDecoder.GetText(-1161168575 ^ -1161201453)],
                            Telefono = KeepDigits(row[StringDecoder.GetText(679675482 ^ 679708662)]),
                            Risultato = row[StringDecoder.GetText(1026082460 ^ 1026049884)],
                            Id = row[StringDecoder.GetText(1774406310 ^ 1774439280)],
                            pdf = parentForm.imageList1.Images[16],
                            StatoDescrizione = StringDecoder.GetText(1296118472 << 4 ^ -736946774),
                            DaInviare = false
                        };
                        result.Elimina = parentForm.imageList1.Images[14];
                        result.InErrore = inError;
                        result.Errore = "";
                        // Portal rows are shown as already sent, with DaInviare false and no
                        // patient or test record, so the second stage of Send never selects them.
                        result.Stato = enStati.Inviato;
                        result.Dati = null;
                        result.Paziente = null;
                        items.Add(result);
                    }
                    catch (Exception ex)
                    {
                        // The error is shown for the bad row and the loop continues, so only that
                        // row is lost.
                        Utility.TopMostMessageBox.Show(ex.Message);
                    }
                }
            }

            // Failed rows come first, then rows still to send, then the rest by name ascending.
            // For example, a failed row named Z comes before a pending row named A, which comes
            // before a sent row named A.
            items = items
                .OrderByDescending(r => r.InErrore)
                .ThenByDescending(r => r.DaInviare)
                .ThenBy(r => r.Nome)
                .ToList();
            parentForm.ResultsBindingSource.DataSource = items;
            // Send and print are enabled only when at least one row was loaded.
            parentForm.btnSend.Enabled = items.Count > 0;
            parentForm.lblTotali.Text = StringDecoder.GetText(unchecked(-212670490 + 390110933) ^ 177407167) + items.Count.ToString();
            parentForm.btnStampa.Enabled = items.Count > 0;
        }

        /// <summary>
        /// Rebuilds items from the finder's batches. Only records with CodiceMwRisultatoFuoriNorma
        /// set are kept, and each is paired with its last matching JSON entry to decide whether it
        /// was already sent.
        /// </summary>
        internal override void LoadBatchResults(IIdentityFinder finder)
        {
            parentForm.ResultsBindingSource.Clear();
            parentForm.ResultsBindingSource.ResumeBinding();
            items.Clear();
            parentForm.resultsGrid.DataSource = parentForm.ResultsBindingSource;

            foreach (object batch in finder.GetItems())
            {
                // Batches of any other type are ignored.
                if (!(batch is List<Accertamento> accertamenti))
                {
                    continue;
                }

                foreach (Accertamento accertamento in accertamenti)
                {
                    if (string.IsNullOrEmpty(accertamento.CodiceMwRisultatoFuoriNorma))
                    {
                        continue;
                    }

                    IPaziente patient = null;
                    try
                    {
                        patient = parentForm.GetPatientAdapter().GetPatientFromId(accertamento.IdPazienteMw.IdStr);
                        JsonGenericReference reference = LoadJsonReference(accertamento.IdPazienteMw.IdStr);
                        // LastOrDefault takes the last entry whose MwId matches this record. A
                        // null reference or null Data gives null, which counts as not sent.
                        JsonGeneric sent = reference?.Data?.LastOrDefault(d => d.MwId == accertamento.Id);

                        // An entry with an Id means the record was already submitted. No entry, or
                        // an entry without an Id, leaves it to send.
                        enStati state = string.IsNullOrEmpty(sent?.Id) ? enStati.Da_inviare : enStati.Inviato;
                        ExtractionResult result = new ExtractionResult
                        {
                            StatoImg = state == enStati.Da_inviare ? parentForm.imageList1.Images[0] : parentForm.imageList1.Images[1]
                        };
                        // DataRegistrazione.Value throws when the date is missing. The catch below
                        // shows the message and skips only this record.
                        result.Data = accertamento.DataRegistrazione.Value.ToString(StringDecoder.GetText(-1601525117 << 6 ^ 581575408));
                        result.Nome = string.Concat(patient.Cognome.Trim(), StringDecoder.GetText(-414577081 >> 2 ^ -103640543), patient.Nome.Trim());
                        result.CodiceFiscale = patient.CodiceFiscale;
                        // Sent rows show the phone stored with the submission; unsent rows show
                        // the patient's current phone.
                        result.Telefono = state == enStati.Inviato ? KeepDigits(sent?.CustomData) : KeepDigits(patient.Telefono);
                        // One particular result code maps to the first label, and every other
                        // non-empty code maps to the second.
                        result.Risultato = accertamento.CodiceMwRisultatoFuoriNorma == StringDecoder.GetText(~203105575 ^ -203102910)
                            ? StringDecoder.GetText(unchecked(1874045711 - 1509116340) ^ 364962567)
                            : StringDecoder.GetText(1445282058 ^ 1445315394);
                        result.Id = sent?.Id;
                        result.IdSecondario = sent?.IdCustom;
                        result.pdf = string.IsNullOrEmpty(sent?.Id) ? parentForm.imageList1.Images[16] : parentForm.imageList1.Images[12];
                        result.StatoDescrizione = state.ToString();
                        // DaInviare is true when either id is missing and the entry is not marked
                        // deleted. An entry with Id set, IdCustom empty and Deleted false gives
                        // true; the same entry with Deleted true gives false. With no entry,
                        // sent?.Deleted is null, so the sent == null test is what makes it true.
                        result.DaInviare = (string.IsNullOrEmpty(sent?.Id) || string.IsNullOrEmpty(sent?.IdCustom) || state == enStati.Da_aggiornare)
                            && (sent?.Deleted == false || sent == null);
                        result.Elimina = parentForm.imageList1.Images[14];
                        result.InErrore = false;
                        // The stored error is hidden once IdCustom is set and differs from one
                        // particular value. Otherwise the entry's error is shown, or null when
                        // there is no entry.
                        result.Errore = !string.IsNullOrEmpty(sent?.IdCustom) && sent?.IdCustom != StringDecoder.GetText(-294024932 ^ -294013386)
                            ? ""
                            : sent?.Error;
                        result.Stato = state;
                        result.Dati = accertamento;
                        result.Paziente = patient;
                        items.Add(result);
                    }
                    catch (Exception ex)
                    {
                        Utility.TopMostMessageBox.Show(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies the global TLS settings and runs the base send. Then each item that is Inviato
        /// and DaInviare with no IdSecondario gets a second submission, and its outcome is stored
        /// on the item and saved. Returns false if the base send or any of these items failed.
        /// </summary>
        public override bool Send()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            bool success = base.Send();
            AllegatiAdapter attachments = new AllegatiAdapter(parentForm.ConnectionParams);

            foreach (ExtractionResult result in items.FindAll(r => r.Stato == enStati.Inviato && r.DaInviare))
            {
                // Items that already have an IdSecondario are not submitted again.
                if (!string.IsNullOrEmpty(result.IdSecondario))
                {
                    continue;
                }

                // Dati is set to the Accertamento in LoadBatchResults. If it is null, the first
                // member access below throws inside the try, and the item is marked failed.
                Accertamento accertamento = (Accertamento)result.Dati;
                try
                {
                    string normalValue = accertamento.ValoreNormale;
                    string testCode = string.Empty;
                    string testDate = string.Empty;
                    string testTime = string.Empty;
                    if (!string.IsNullOrEmpty(normalValue))
                    {
                        // Line 1 of the normal value holds the kit code up to a separator. Line 2
                        // holds the date before a separator and the time after it. A missing line
                        // or separator leaves the part empty, so its default below applies.
                        string firstLine = GetLineAt2(normalValue, 1);
                        // If the separator is absent, IndexOf returns -1, Math.Max turns that into
                        // 0, and Substring gives an empty code, so the default below applies. A
                        // separator at index 4 gives the first 4 characters.
                        testCode = firstLine?.Substring(0, Math.Max(0, firstLine.IndexOf(StringDecoder.GetText(unchecked(16505531 - 1481217963) ^ -1464697798))));
                        string secondLine = GetLineAt2(normalValue, 2);
                        testDate = secondLine?.Substring(0, Math.Max(0, secondLine.IndexOf(StringDecoder.GetText(-1377312812 << 6 ^ 2046289072))));
                        // For the time, a missing separator makes IndexOf + 1 equal 0, so the
                        // whole second line is kept rather than an empty string.
                        testTime = secondLine?.Substring(secondLine.IndexOf(StringDecoder.GetText(unchecked(-(1681606225)) ^ -1681610721)) + 1);
                    }

                    // The fallbacks are a fixed kit code, the row's displayed date, and the
                    // registration time in a fixed format.
                    if (string.IsNullOrEmpty(testCode))
                    {
                        testCode = StringDecoder.GetText(514153870 >> 5 ^ 16083484);
                    }

                    if (string.IsNullOrEmpty(testDate))
                    {
                        testDate = result.Data;
                    }

                    if (string.IsNullOrEmpty(testTime))
                    {
                        testTime = accertamento.DataRegistrazione.Value.ToString(StringDecoder.GetText(-1450788476 >> 3 ^ -181381824));
                    }

                    // Records with no attachment are not submitted; they are marked Eliminato in
                    // the else branch.
                    List<Allegato> allegati = attachments.GetAllegatiByIDAccertamento(result.Paziente.IdMw.IdStr, accertamento.Id);
                    if (allegati.Count > 0)
                    {
                        // One particular kit code is never sent to the service. The item gets a
                        // fixed IdSecondario and message instead, which keeps it out of the filter
                        // above in later passes.
                        if (testCode == StringDecoder.GetText(unchecked(-1392751251 - 1978854523) ^ 923344898))
                        {
                            result.IdSecondario = StringDecoder.GetText(583919670 ^ 583915292);
                            result.InErrore = false;
                            result.Errore = StringDecoder.GetText(-2103204214 >> 1 ^ -1051635397);
                        }
                        else
                        {
                            // A new access token is requested for every item submitted.
                            ControllerAntigenicoApi api = new ControllerAntigenicoApi(new IO.Swagger.Client.Configuration { AccessToken = GetAccessToken() });
                            // The ASL value is the last character of CodiceAsl read as an integer,
                            // so a code ending in 3 gives enum value 3. A non-digit last character
                            // throws FormatException and fails the item.
                            AntigeniciInput.AslOperatoreEnum? asl = (AntigeniciInput.AslOperatoreEnum)Convert.ToInt32(currentUser.CodiceAsl.Substring(currentUser.CodiceAsl.Length - 1));
                            // Only one result string maps to P; anything else is sent as N.
                            AntigeniciInput.RisultatoEnum risultato = result.Risultato == StringDecoder.GetText(unchecked(1092594531 + 359812886) ^ 1452374053)
                                ? AntigeniciInput.RisultatoEnum.P
                                : AntigeniciInput.RisultatoEnum.N;
                            string formattedDate = testDate.Replace(StringDecoder.GetText(580331266 << 6 ^ -1513488470), StringDecoder.GetText(-566839692 ^ -566846906));
                            // LookupTestCode returns an empty string for an unknown code, and
                            // Convert.ToInt32 then throws FormatException, so an unknown kit fails
                            // the item.
                            long? kitCode = Convert.ToInt32(LookupTestCode(testCode));
                            string registrationTime = accertamento.DataRegistrazione.Value.ToShortTimeString();

                            // The arguments follow the AntigeniciInput constructor order.
                            // result.Id appears in two positions, and the operator's tax code in
                            // two.
                            AntigeniciInput input = new AntigeniciInput(
                                asl,
                                null,
                                result.Paziente.CodiceFiscale,
                                currentUser.CodiceFiscale,
                                null,
                                result.Data,
                                formattedDate,
                                null,
                                null,
                                currentUser.CodiceFiscale,
                                null,
                                null,
                                result.Id,
                                testTime,
                                registrationTime,
                                string.Empty,
                                result.Id,
                                risultato,
                                null,
                                null,
                                null,
                                AntigeniciInput.SoggettoOperatoreEnum.Medicopressostudio,
                                result.Telefono,
                                kitCode);
                            AntigeniciOutput output = api.SendAntigeniciUsingPOST(input);
                            // The service's Message is stored as IdSecondario, which keeps this
                            // item out of later passes.
                            result.IdSecondario = output.Message;
                            result.InErrore = false;
                            result.Errore = "";
                        }
                    }
                    else
                    {
                        result.Stato = enStati.Eliminato;
                    }
                }
                catch (Exception ex)
                {
                    // On failure, the pdf icon is reset and the error icon is shown. One of two
                    // messages is chosen depending on whether the exception text contains a
                    // particular marker.
                    result.pdf = parentForm.imageList1.Images[16];
                    result.StatoImg = parentForm.imageList1.Images[2];
                    if (ex.Message.Contains(StringDecoder.GetText(unchecked(1641700876 + -960771349) ^ 680962629)))
                    {
                        result.Errore = StringDecoder.GetText(1318362807 ^ 1318329779);
                    }
                    else
                    {
                        result.Errore = StringDecoder.GetText(unchecked(733476156 + -811958510) ^ -78448850);
                    }

                    result.InErrore = true;
                    // success becomes false, but the loop carries on with the remaining items.
                    success = false;
                }

                // Runs after both success and failure, so every processed item's outcome is passed
                // on, including Eliminato.
                SaveResultToAttachment(result, accertamento);
            }

            return success;
        }

        /// <summary>
        /// Maps a kit code to the first column of the first matching row, or to an empty string
        /// when no row matches. The code is quoted with EscapeSql before it is placed in the query.
        /// </summary>
        private string LookupTestCode(string testCode)
        {
            using (MilleDbStorage storage = new MilleDbStorage(parentForm.ConnectionParams))
            {
                DbProviderFactory factory = storage.ProviderFactory;
                using (DbConnection connection = parentForm.CreateConnection(factory, parentForm.ConnectionParams))
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = StringDecoder.GetText(517556498 - -1233293890 ^ 1750816974) + EscapeSql(testCode) + StringDecoder.GetText(unchecked(-2063351997 - 122480649) ^ 2109135254);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return reader[0].ToString();
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted SQL literal; a'b becomes
        /// a''b, and null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Line numbers start at 1. For "a\nb", 2 gives "b", and 3 or 0 gives null.
        /// </summary>
        public static string GetLineAt2(string text, int lineNumber)
        {
            // ReadLine splits on \n, \r or \r\n and returns no empty line after a trailing break,
            // so "a\n" has one line. A null text makes the StringReader constructor throw
            // ArgumentNullException; Send checks for empty text first.
            int current = 0;
            using (StringReader reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    current++;
                    if (lineNumber.Equals(current))
                    {
                        return line;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Requests a token from a token URL. The URL, client id and client secret each come from
        /// region resources and fall back to built-in defaults when the resource is empty. Returns
        /// the token, null if the token field is empty, or an empty string when parsing or logging
        /// throws.
        /// </summary>
        private string GetAccessToken()
        {
            string tokenUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringDecoder.GetText(679675482 ^ 679676648), StringDecoder.GetText(unchecked(388487315 + 1998858126) ^ -1907615889), "");
            if (string.IsNullOrEmpty(tokenUrl))
            {
                tokenUrl = StringDecoder.GetText(unchecked(-565624928 + -826803644) ^ -1392431458);
            }

            string clientId = StringDecoder.GetText(unchecked(-212670490 + 390110933) ^ 177446551);
            string configuredClientId = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringDecoder.GetText(-696657086 ^ -696657936), StringDecoder.GetText(454451013 ^ 454444923), "");
            if (!string.IsNullOrEmpty(configuredClientId))
            {
                clientId = configuredClientId;
            }

            string clientSecret = StringDecoder.GetText(458708231 >> 2 ^ 114674979);
            string configuredClientSecret = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringDecoder.GetText(-566839692 ^ -566838586), StringDecoder.GetText(-1863454079 ^ -2138911307 ^ 275720090), "");
            if (!string.IsNullOrEmpty(configuredClientSecret))
            {
                clientSecret = configuredClientSecret;
            }

            // The request is a POST with two headers and three encoded parameters: the client id,
            // the client secret and a fixed third value.
            RestClient client = new RestClient(tokenUrl);
            RestRequest request = new RestRequest { Method = Method.Post };
            request.AddHeader(StringDecoder.GetText(1238438599 >> 3 ^ 154810194), StringDecoder.GetText(824046174 ^ 824049036));
            request.AddHeader(StringDecoder.GetText(unchecked(2128924381 - -1795761916) ^ -370283243), StringDecoder.GetText(~-1987624560 ^ 1987618439));
            request.AddParameter(StringDecoder.GetText(-414577081 >> 2 ^ -103638337), clientId, true);
            request.AddParameter(StringDecoder.GetText(unchecked(517556498 - -1233293890) ^ 1750843920), clientSecret, true);
            request.AddParameter(StringDecoder.GetText(unchecked(563496963 + 1941682983) ^ -1789781432), StringDecoder.GetText(-1855971481 ^ -1855977955), true);
            RestResponse response = client.Execute(request);
            string content = response.Content;
            try
            {
                // Logging sits inside the try, so an exception while logging also ends in the
                // empty-string result.
                ManagerProxy.getInstance().DebugLogManager.LogRequest(tokenUrl, StringDecoder.GetText(580331266 << 6 ^ -1513501382), StringDecoder.GetText(-513248714 ^ -513250412), StringDecoder.GetText(-696657086 ^ -696658260), false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), StringDecoder.GetText(-950076429 ^ -950077879), StringDecoder.GetText(-1863454079 ^ -2138911307 ^ 275719830), StringDecoder.GetText(1211925939 ^ 1211926621), false);
                // The content is parsed as a JSON object and one field is read from it. Null
                // content, a body that is not an object, or a missing key throws and lands in the
                // empty catch.
                string token = JsonConvert.DeserializeObject<Dictionary<string, object>>(content)[StringDecoder.GetText(unchecked(41300812 - 127308084) ^ -86000728)].ToString();
                return token.Length > 0 ? token : null;
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Being static, the two call sites are shared by every VaccinationReport instance and
        /// built only once; ExtractAndShowData creates each one on first use.
        /// </summary>
        private static class CallSiteCache
        {
            public static CallSite<Func<CallSite, object, string, string, string, string, object>> InvokeMemberSite;

            public static CallSite<Func<CallSite, object, List<Dictionary<string, string>>>> ConvertToDictionaryListSite;
        }
    }
}
