/*
 * Builds a grid of vaccination doses for the checked vaccine groups, then sends the doses marked
 * for sending. LoadImmunizations walks the finder's items and keeps doses whose code is in a
 * checked group. For each one it derives risk-category text through database lookups and reads the
 * patient's JSON attachment to decide whether the dose is new, already sent, or changed since
 * sending. It then adds an ImmunizationView to the shared immunizationViews list. Send reads that
 * same list, so it must run after a load; it redoes the lookups, splits lot and expiry, and
 * dispatches on each view's state. Each lookup helper creates its own storage and connection per
 * call.
 */
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Newtonsoft.Json;
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;

using Eu.Dedalus.MilleCommons.Beans;
using Utility;
using System.Data.SqlClient;
using System.Linq;
using MilleExtractor;
using MilleExtractor.Properties;
using Newtonsoft.Json.Serialization;
using Beans;
using System.Net.Http;
using System.Globalization;
using Batching;

namespace App.Vaccination.Export
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Clears the binding source and the view list before rebuilding, so views from an earlier
        /// load are discarded.
        /// </summary>
        private void LoadImmunizations(IIdentityFinder finder)
        {

            int imageIndex = 0;


            extractorForm.ResultsBindingSource.Clear();
            // ResumeBinding lets the grid pick up changes again in case binding was left
            // suspended.
            extractorForm.ResultsBindingSource.ResumeBinding();
            immunizationViews.Clear();


            extractorForm.resultsGrid.DataSource = extractorForm.ResultsBindingSource;


            // Codes from every checked group are collected here. A dose whose CodiceVaccino is not
            // in this list is skipped, so with no box checked nothing is loaded.
            List<string> listaCodiciVaccini = new List<string>();
            if (extractorForm.chkInfluenza.Checked)
                listaCodiciVaccini.Add(Constants.VaccinoInfluenza);

            if (extractorForm.chkPneumo.Checked)
            {
                listaCodiciVaccini.Add(Constants.VaccinoPnemo);
                listaCodiciVaccini.Add(Constants.VaccinoPnemo7);
                listaCodiciVaccini.Add(Constants.VaccinoPnemo13);
                listaCodiciVaccini.Add(Constants.VaccinoPnemo23);
                listaCodiciVaccini.Add(Constants.VaccinoPnemo15);
                listaCodiciVaccini.Add(Constants.VaccinoPnemo20);
                listaCodiciVaccini.Add(Constants.VaccinoPnemo23);
                listaCodiciVaccini.Add(Constants.VaccinoZosterNew00);
                listaCodiciVaccini.Add(Constants.VaccinoPnemo21);
            }
            if (extractorForm.chkCovid.Checked)
            {
                listaCodiciVaccini.Add(Constants.VaccinoCovidComirnaty);
                listaCodiciVaccini.Add(Constants.VaccinoCovidVaxzevria);
                listaCodiciVaccini.Add(Constants.VaccinoCovidSpikevax);
                listaCodiciVaccini.Add(Constants.VaccinoCovidNuvaxovid);
                listaCodiciVaccini.Add(Constants.VaccinoCovidVidprevtyn);
            }
            if (extractorForm.chkZoster.Checked)
            {
                listaCodiciVaccini.Add(Constants.VaccinoZoster);
            }
            // Only items that are List<Vaccino> are used; the finder's other item types are
            // ignored.
            foreach (object item in finder.GetItems())
            {
                if (item is List<Vaccino>)
                {
                    foreach (Vaccino v in (List<Vaccino>)item)
                    {
                        if (listaCodiciVaccini.Contains(v.CodiceVaccino))
                        {
                            IPaziente pazienteMW = null;
                            // Any exception for a dose, such as a missing patient, a non-numeric
                            // user id or a failed query, shows a message and moves on to the next
                            // dose, so one bad record does not stop the load.
                            try
                            {
                                bool errore = false;

                                string diagnosi = string.Empty;
                                string diagnosi2 = string.Empty;

                                string vaccinoAssociato = string.Empty;
                                Tuple<string, string> datiCatRischio;
                                JsonReference jsonReference;
                                Allegato allegato;

                                enStati vStato;
                                bool ToBeSent;
                                string msg = null, stato;

                                // imageIndex is set to 0 here and incremented only after the view
                                // is built. So every dose in state Da_inviare shows image 0 and
                                // any other state shows image 1.
                                imageIndex = 0;
                                pazienteMW = extractorForm.GetPatientAdapter().GetPatientFromId(v.IdPazienteMw.IdStr);

                                diagnosi = string.Empty;
                                // This default stays when the dose's risk category has no
                                // CAT_RISCHIO row: empty sentinel text and the default category
                                // code.
                                datiCatRischio = new Tuple<string, string>("", Constants.CodCategoriaDefault);

                                diagnosi = GetCodiceDiagnosi(v);
                                try
                                {
                                    // Item1 is the SENTINELLA text, and its prefix decides which
                                    // of the two display values it fills; the other value gets its
                                    // default. Errors are swallowed so the defaults remain.
                                    datiCatRischio = GetVaccinoAssSentinella(v, datiCatRischio);


                                    vaccinoAssociato =
                                        datiCatRischio.Item1.StartsWith(Constants.CatRischioInfluenza0) ?
                                        datiCatRischio.Item1.Replace(Constants.CatRischioInfluenza0, "") :
                                        Constants.VaccinoAssociatoDefault;

                                    diagnosi2 =
                                        datiCatRischio.Item1.StartsWith(Constants.CatRischioPnemoAss) ?
                                        datiCatRischio.Item1.Replace(Constants.CatRischioPnemoAss, "") :
                                        Constants.CatRischioInfluenza0;

                                }
                                catch (Exception)
                                {
                                }

                                try
                                {
                                    // Sub-codes are sliced from the VACCIN1 code: characters 1 to
                                    // 3 give the first and characters 4 to 6 the second, each
                                    // trimmed. E.g. "A12 34" gives "12" and "34"; a code of length
                                    // 2 to 4 yields only the first. A lookup that finds nothing
                                    // sets the value to empty, replacing what the sentinel step
                                    // set.
                                    if (diagnosi.Length >= 2)
                                    {
                                        string codCatRischio1 = diagnosi.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                        vaccinoAssociato = LookupCode(v.CodiceVaccino, codCatRischio1);
                                    }
                                    if (diagnosi.Length >= 5)
                                    {
                                        string codCatRischio2 = diagnosi.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                        diagnosi2 = LookupCode(v.CodiceVaccino, codCatRischio2);

                                    }
                                }
                                catch (Exception)
                                {
                                }

                                jsonReference = null;
                                // The attachment is fetched by patient id only, so one attachment
                                // covers all of that patient's doses and is read again for each
                                // dose.
                                allegato = ((IAllegatiAdapter<Allegato>)new AllegatiAdapter(extractorForm.ConnectionParams)).GetAllegatoByID(pazienteMW.IdMw.IdStr, Constants.Vaccinazione, 0, TipoAllegato.JSON);
                                if (allegato != null)
                                {
                                    // The error handler marks every deserialization error as
                                    // handled, so malformed JSON yields a partial or null object
                                    // instead of an exception.
                                    jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegato.Testo, new JsonSerializerSettings()
                                    {
                                        Error = (sender, args) =>
                                        {
                                            args.ErrorContext.Handled = true;
                                        }
                                    });
                                }
                                JsonImmunization lastImmunizationForCurrentSeason;
                                if (jsonReference == null)
                                {
                                    lastImmunizationForCurrentSeason = null;
                                }
                                else
                                {
                                    List<JsonImmunization> dataList = jsonReference.Data;
                                    if (dataList == null)
                                    {
                                        lastImmunizationForCurrentSeason = null;
                                    }
                                    else
                                    {
                                        // Matches the last entry sent by the current user for this
                                        // same dose, whatever its fingerprint; a changed dose is
                                        // told apart below.
                                        lastImmunizationForCurrentSeason = dataList.LastOrDefault(
                                        (e =>
                                            e.MwId == v.Id &&
                                            e.IdUtente == int.Parse(DatiGlobali.getInstance().IDUtente())));
                                    }
                                }
                                // A dose counts as sent when the last matching entry has a
                                // non-empty ImmunizationId. No attachment, no data list, no match,
                                // or an entry without an id all give Da_inviare.
                                vStato = string.IsNullOrEmpty(lastImmunizationForCurrentSeason?.ImmunizationId) ? enStati.Da_inviare : enStati.Inviato;

                                if (vStato == enStati.Inviato)
                                {
                                    // This looks the first entry of the dose up by id, patient
                                    // and user, so a dose that was sent and then edited is told
                                    // apart by its fingerprint.
                                    JsonImmunization jsonImmunization = jsonReference.Data.Find((e => e.MwId == v.Id
                     && e.PatientId == v.IdPazienteMw.IdStr
                     && e.IdUtente == Int32.Parse(DatiGlobali.getInstance().IDUtente())));

                                    if (allegato != null)
                                    {
                                        // Fingerprint of the dose: execution time, code, sentinel
                                        // risk category, ASL-supplied flag, lot, site and route,
                                        // joined with '|'. It must stay identical to the string
                                        // stored when the dose is sent, or every sent dose would
                                        // be seen as changed.
                                        string ImmuCheckData = String.Format("{0:yyyy-MM-ddTHH:mm:ss.fffzzzz}|{1}|{2}|{3}|{4}|{5}|{6}", v.DataEsecuzione, v.CodiceCodifa, datiCatRischio.Item1, v.FornitoDaAsl, v.Lotto, v.SitoInoculo, v.ViaDiSomministrazione);
                                        // If no entry also matches the patient id, the dose keeps
                                        // state Inviato.
                                        if (jsonImmunization != null)
                                        {
                                            if (jsonImmunization.ImmuCheckData != ImmuCheckData)
                                                vStato = enStati.Da_aggiornare;
                                        }
                                    }
                                }
                                // True for new doses and for changed ones; a sent, unchanged dose
                                // starts unchecked.
                                ToBeSent = string.IsNullOrEmpty(lastImmunizationForCurrentSeason?.ImmunizationId)
                                  || vStato == enStati.Da_aggiornare;


                                // The error stored with the last sent entry, if any, is shown
                                // again in the grid, while InErrore always starts false at load.
                                msg = lastImmunizationForCurrentSeason?.Error;
                                stato = vStato.ToString();

                                // The view keeps the Vaccino and patient objects, which Send later
                                // uses instead of reloading the dose.
                                immunizationViews.Add(
                                    new ImmunizationView()
                                    {

                                        StatoImg = vStato == enStati.Da_inviare ? extractorForm.imageList1.Images[imageIndex] : extractorForm.imageList1.Images[1],
                                        DataVaccino = v.DataEsecuzione.Value.ToShortDateString(),
                                        Dettaglio = extractorForm.imageList1.Images[4],
                                        Nome = pazienteMW.Cognome + " " + pazienteMW.Nome,
                                        CodiceFiscale = pazienteMW.CodiceFiscale,
                                        NomeVaccino = v.Nome + " " + v.Descrizione + "  Lotto " + v.Lotto,
                                        Dato = diagnosi2 + " " + vaccinoAssociato,
                                        Id = lastImmunizationForCurrentSeason?.ImmunizationId,
                                        Stato = stato,
                                        DaInviare = ToBeSent,
                                        Elimina = extractorForm.imageList1.Images[14],
                                        InErrore = errore,
                                        Errore = msg,
                                        StatoVaccino = vStato,
                                        Vaccino = v,
                                        Paziente = pazienteMW
                                    }
                                );

                                imageIndex++;
                            }
                            catch (Exception ex)
                            {
                                // Shown per failing dose, so several bad records produce several
                                // message boxes during one load.
                                TopMostMessageBox.Show(ex.Message);
                            }

                        }
                    }
                }
            }
        }

    
        /// <summary>
        /// Returns "IS" for one contract type and "MMG" for every other; currentUser must be set
        /// before the call.
        /// </summary>
        private string GestioneConsensi()
        {
            if (currentUser.Contratto == TipoContratto.Dedalus)
                return "IS";
            else
                return "MMG";
        }


        /// <summary>
        /// A null value becomes DBNull.Value, since ADO.NET treats a parameter with a null Value as
        /// not supplied rather than as SQL NULL.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }


        /// <summary>
        /// Returns SENTINELLA and CODICE from the first CAT_RISCHIO row matching the dose's risk
        /// category, or the passed-in default unchanged when no row exists; the break stops after
        /// the first row.
        /// </summary>
        private Tuple<string, string> GetVaccinoAssSentinella(Vaccino vac, Tuple<string, string> Risultato)
        {
            using (MilleDbStorage storageOrig = new MilleDbStorage(this.extractorForm.ConnectionParams))
            {
                DbProviderFactory factoryWeb = storageOrig.ProviderFactory;
                using (DbConnection conn = extractorForm.CreateConnection(factoryWeb, extractorForm.ConnectionParams))
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "SELECT CAT_RISCHIO.SENTINELLA, CAT_RISCHIO.CODICE FROM CAT_RISCHIO WHERE CAT_RISCHIO.CODICE = @codice";
                        AddParameter(comm, "@codice", vac.CodiceCatRischio);
                        using (DbDataReader dr = comm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                Risultato = new Tuple<string, string>(dr[0].ToString(), dr[1].ToString());
                                break;
                            }
                        }
                    }
                }
            }
            return Risultato;
        }
        /// <summary>
        /// Used by Send: reads CODIFICA.INDFAR for the vaccine code and sub-code, and if that is
        /// empty falls back to VACCINO_ASS.DESCRIZIONE by sub-code alone. When several rows match,
        /// the last one read wins; when both queries miss, the result is empty.
        /// </summary>
        private string LookupCleanCode(string _codiceVaccino, string _codCatRischio)
        {
            string _vaccinoAssociato = string.Empty;
            using (MilleDbStorage _milleWeb = new MilleDbStorage(this.extractorForm.ConnectionParams))
            {
                DbProviderFactory factoryWeb = _milleWeb.ProviderFactory;
                using (DbConnection conn = extractorForm.CreateConnection(factoryWeb, extractorForm.ConnectionParams))
                {
                    // Opens the connection only if CreateConnection did not already open it.
                    if (conn.State != ConnectionState.Open)
                        conn.Open();
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "SELECT CODIFICA.INDFAR FROM CODIFICA where CODIFICA.CODCODIFA = @codCodifica and CODIFICA.CODICE = @codice";
                        AddParameter(comm, "@codCodifica", _codiceVaccino);
                        AddParameter(comm, "@codice", _codCatRischio);
                        using (DbDataReader dr = comm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                _vaccinoAssociato = dr[0].ToString();
                            }
                        }
                        if (string.IsNullOrEmpty(_vaccinoAssociato))
                        {
                            // Parameters are cleared because the fallback query binds only
                            // @codice; reusing the command keeps the same open connection.
                            comm.Parameters.Clear();
                            comm.CommandText = "SELECT VACCINO_ASS.DESCRIZIONE FROM VACCINO_ASS WHERE VACCINO_ASS.CODICE = @codice";
                            AddParameter(comm, "@codice", _codCatRischio);
                            using (DbDataReader dr = comm.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    _vaccinoAssociato = dr[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            // Replace strips both prefixes wherever they occur in the text, not only at its start.
            return _vaccinoAssociato.Replace("POSE ", "").Replace("TIFF. ", "");
        }
        /// <summary>
        /// Same two-step lookup as LookupCleanCode, but it reads CODIFICA.NOME for the grid and
        /// returns the text unchanged. It returns empty when neither table has a row.
        /// </summary>
        private string LookupCode(string _codiceVaccino, string _codVaccinoAssociato)
        {
            string _vaccinoAssociato = string.Empty;
            using (MilleDbStorage milleWeb = new MilleDbStorage(this.extractorForm.ConnectionParams))
            {
                DbProviderFactory factoryWeb = milleWeb.ProviderFactory;
                using (DbConnection conn = extractorForm.CreateConnection(factoryWeb, extractorForm.ConnectionParams))
                {
                    if (conn.State != ConnectionState.Open)
                        conn.Open();
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "SELECT CODIFICA.NOME FROM CODIFICA WHERE CODIFICA.CODCODIFA = @codCodifica and CODIFICA.CODICE = @codice";
                        AddParameter(comm, "@codCodifica", _codiceVaccino);
                        AddParameter(comm, "@codice", _codVaccinoAssociato);
                        using (DbDataReader dr = comm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                _vaccinoAssociato = dr[0].ToString();
                            }
                        }

                        if (string.IsNullOrEmpty(_vaccinoAssociato))
                        {
                            comm.Parameters.Clear();
                            comm.CommandText = "SELECT VACCINO_ASS.DESCRIZIONE FROM VACCINO_ASS WHERE VACCINO_ASS.CODICE = @codice";
                            AddParameter(comm, "@codice", _codVaccinoAssociato);
                            using (DbDataReader dr = comm.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    _vaccinoAssociato = dr[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            return _vaccinoAssociato;
        }
        /// <summary>
        /// Returns VACCIN1.CODICE for the dose's id, which both load and send slice into sub-codes,
        /// or "" when no row exists. Returning from inside the reader loop still disposes the
        /// reader, command and connection through the using blocks.
        /// </summary>
        public string GetCodiceDiagnosi(Vaccino vaccino)
        {
            using (MilleDbStorage milleWeb = new MilleDbStorage(this.extractorForm.ConnectionParams))
            {
                DbProviderFactory factoryWeb = milleWeb.ProviderFactory;
                using (DbConnection conn = extractorForm.CreateConnection(factoryWeb, extractorForm.ConnectionParams))
                {

                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "SELECT VACCIN1.CODICE FROM VACCIN1 WHERE  VACCIN1.ID = @id";
                        AddParameter(comm, "@id", vaccino.Id);
                        using (DbDataReader dr = comm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                return dr[0].ToString();
                            }
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Codes with either associated-vaccine prefix are looked up in VACCINO_ASS and all others
        /// in CAT_RISCHIO. The table name is one of two literals, and the code is bound as a
        /// parameter. Returns the first column, CODCODIFA, of the first row, or "NA" when none
        /// matches; the catch only rethrows.
        /// </summary>
        private string GetDescrizioneRischio(string codice)
        {
            try
            {
                string table = (codice.StartsWith(Constants.CatRischioInfluenza0) || codice.StartsWith(Constants.CatRischioPnemoAss)) ? "VACCINO_ASS" : "CAT_RISCHIO";
                using (MilleDbStorage milleWeb = new MilleDbStorage(this.extractorForm.ConnectionParams))
                {
                    DbProviderFactory factoryWeb = milleWeb.ProviderFactory;
                    using (DbConnection conn = extractorForm.CreateConnection(factoryWeb, extractorForm.ConnectionParams))
                    {
                        using (DbCommand comm = conn.CreateCommand())
                        {
                            comm.CommandText = "SELECT CODCODIFA, NOME, CODICE, DESCRIZIONE FROM " + table + " WHERE CODICE = @codice";
                            AddParameter(comm, "@codice", codice);
                            using (DbDataReader dr = comm.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    return dr[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return "NA";
        }

        /// <summary>
        /// Works only on views from the last load that have DaInviare set, so LoadImmunizations
        /// must run first. Returns true when any item failed, and false when all succeeded or
        /// nothing was flagged.
        /// </summary>
        public bool Send()
        {
            bool errori = false;
            List<ImmunizationView> listaObjectsFilt = immunizationViews.FindAll(e => e.DaInviare == true);

            foreach (ImmunizationView item in listaObjectsFilt)
            {
                try
                {
                    // DoEvents lets the form repaint and handle input between items, so UI events
                    // can run in the middle of the loop.
                    Application.DoEvents();
                    Vaccino v = null;
                    string vaccinoAssociato = string.Empty;
                    string vaccinoAssociato2 = string.Empty;
                    string lotto = string.Empty;
                    string Tipo_vac_sentinella = string.Empty;
                    string scadenza = string.Empty;
                    string numeroDoseInterno = string.Empty;


                    IPaziente paz = null;
                    // The lookups are repeated with LookupCleanCode, so the text sent can differ
                    // from the grid text produced by LookupCode.
                    Tuple<string, string> datiCatRischio = new Tuple<string, string>("", Constants.CodCategoriaDefault);
                    if (item.Vaccino != null)
                    {
                        v = item.Vaccino;

                        numeroDoseInterno = GetCodiceDiagnosi(v);

                        try
                        {
                            datiCatRischio = GetVaccinoAssSentinella(v, datiCatRischio);
                            vaccinoAssociato = datiCatRischio.Item1.StartsWith(Constants.CatRischioInfluenza0) ? datiCatRischio.Item1.Replace(Constants.CatRischioInfluenza0, "") : Constants.VaccinoAssociatoDefault;
                            vaccinoAssociato2 = datiCatRischio.Item1.StartsWith(Constants.CatRischioPnemoAss) ? datiCatRischio.Item1.Replace(Constants.CatRischioPnemoAss, "") : Constants.CatRischioInfluenza0;
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {

                            if (numeroDoseInterno.Length >= 2)
                            {
                                string codCatRischio1 = numeroDoseInterno.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                vaccinoAssociato = LookupCleanCode(v.CodiceVaccino, codCatRischio1);
                            }

                            if (numeroDoseInterno.Length >= 5)
                            {
                                string codCatRischio2 = numeroDoseInterno.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                vaccinoAssociato2 = LookupCleanCode(v.CodiceVaccino, codCatRischio2);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // The lot field holds the lot in its first 14 characters and an expiry
                        // after them. A longer value is cut to 14 and trimmed; a shorter one is
                        // kept as is.
                        lotto = v.Lotto;
                        if (!string.IsNullOrEmpty(lotto))
                        {
                            if (v.Lotto.Length > 14)
                            {
                                lotto = v.Lotto?.Substring(0, 14).Trim();
                            }
                            else
                            {
                                lotto = v.Lotto;
                            }
                        }
                        // Any tail after character 14 is parsed as yyyyMMdd and sent as MMyy:
                        // two-digit month, then two-digit year. A tail in another format throws,
                        // and the outer catch marks the item failed without saving it.
                        scadenza = v.Lotto != null && v.Lotto.Length > 14 ? v.Lotto.Substring(14).Trim() : null;
                        if (!string.IsNullOrEmpty(scadenza))
                        {
                            scadenza = DateTime.ParseExact(scadenza, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("MMyy");
                        }
                        paz = extractorForm.GetPatientAdapter().GetPatientFromId(v.IdPazienteMw.IdStr);
                        // Only for male patients is the first character of the VACCIN1 code sent
                        // as the sentinel type; for any other sex it stays empty.
                        if (paz.Sesso == Sesso.M)
                        {
                            Tipo_vac_sentinella = numeroDoseInterno;
                            if (Tipo_vac_sentinella.Length >= 1)
                                Tipo_vac_sentinella = Tipo_vac_sentinella.Substring(0, 1).Trim();
                        }


                    }

                    bool error = false;
                    bool ret = false;
                    // Dispatches on the state set at load: new doses are added, changed doses
                    // updated and doses marked for deletion deleted. For a new dose, either an
                    // existing record or v.Oscurato being true sets the error flag passed to the
                    // add.
                    switch (item.StatoVaccino)
                    {
                        case enStati.Da_inviare:

                            error = CheckExistingRecord(item, error) || v.Oscurato.GetValueOrDefault();
                            ret = TryAddVaccination(item, v, vaccinoAssociato, vaccinoAssociato2, lotto, scadenza, paz, error, Tipo_vac_sentinella);
                            break;
                        case enStati.Da_aggiornare:
                            error = CheckExistingRecord(item, error);
                            ret = TryUpdateVaccination(item, v, vaccinoAssociato, vaccinoAssociato2, lotto, scadenza, paz, error, Tipo_vac_sentinella);
                            break;
                        case enStati.Da_eliminare:
                            ret = DeleteVaccination(item);
                            break;
                        // ret stays false for states with no action, and the check below counts
                        // that as a failure.
                        case enStati.Inviato:
                            break;
                        default:
                            break;
                    }

                    if (item.InErrore || !ret)
                        errori = true;

                    // The outcome is saved for every item that gets this far, whether or not it
                    // succeeded; an exception earlier in the loop skips saving for that item.
                    SaveImmunization(item, v, datiCatRischio);
                }
                catch (Exception)
                {
                    // Any exception marks the whole send as having errors, and the loop goes on
                    // with the next item.
                    errori = true;
                }
            }

            return errori;
        }
    }
}
