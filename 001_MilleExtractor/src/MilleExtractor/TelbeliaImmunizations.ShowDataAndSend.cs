/*
 * Lists a patient's vaccination doses in the results grid and passes the selected ones to
 * InviaVaccino, AggiornaVaccino or EliminaVaccino. ShowData fills the shared `list` of
 * ImmunizationView rows, and Send then walks the rows flagged DaInviare, so ShowData must run
 * first. Each patient's send status is kept in a JSON attachment with id "vacpugl". ShowData reads
 * that attachment to choose a row's state, and AggiornaListaVacciniPaziente rewrites it after
 * every send attempt. Risk categories and conditions are looked up in tbl_attributi, keyed by
 * codes sliced out of a per-dose extension string read from cart_virtual.
 */
using Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor.DataExtractors;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace MilleExtractor
{
    internal partial class TelbeliaImmunizations : IExtractor
    {
        /// <summary>
        /// Rebuilds the grid rows. Each accepted dose's state comes from comparing the dose with
        /// its entry in the patient's JSON attachment.
        /// </summary>
        private void ShowData(Batching.IIdentityFinder extractor)
        {
            // The binding source and the shared list are emptied and the grid is rebound before
            // any row is added. ResumeBinding turns change notifications back on in case binding
            // was suspended.
            mainFrm.ResultsBindingSource.Clear();
            mainFrm.ResultsBindingSource.ResumeBinding();
            list.Clear();
            mainFrm.resultsGrid.DataSource = mainFrm.ResultsBindingSource;
            // The filter is built only from the four checkboxes. With none checked the list stays
            // empty, no dose passes, and the grid shows nothing.
            List<string> acceptedVax = new List<string>();
            if (mainFrm.chkInfluenza.Checked)
            {
                acceptedVax.Add("0005");
            }
            if (mainFrm.chkPneumo.Checked)
            {
                acceptedVax.Add("001Q");
                acceptedVax.Add("001G");
                acceptedVax.Add("000Q");
                acceptedVax.Add("001H");
                acceptedVax.Add("PCV2");
                acceptedVax.Add("PCV");
                acceptedVax.Add("001H");
                acceptedVax.Add("002S");
                acceptedVax.Add("003S");
            }
            if (mainFrm.chkCovid.Checked)
            {
                acceptedVax.Add("CO01");
                acceptedVax.Add("CO02");
                acceptedVax.Add("CO03");
                acceptedVax.Add("CO04");
                acceptedVax.Add("CO05");
            }
            if (mainFrm.chkZoster.Checked)
            {
                acceptedVax.Add("AHZ0");
            }
            // Only items that are List<Vaccino> take part; any other item type returned by the
            // extractor is skipped.
            List<object> data = extractor.GetItems();
            foreach (object item in data)
            {
                if (!(item is List<Vaccino>))
                {
                    continue;
                }
                List<Vaccino> vaccini = (List<Vaccino>)item;
                foreach (Vaccino vaccino in vaccini)
                {
                    // CodiceVaccino must equal one of the accepted codes exactly, including case.
                    if (!acceptedVax.Contains(vaccino.CodiceVaccino))
                    {
                        continue;
                    }
                    IPaziente paziente = null;
                    // Any exception in this block skips the dose with no row and no message. For
                    // example, a null patient or a DataEsecuzione with no value both end here.
                    try
                    {
                        int indiceImmagine = 0;
                        bool inErrore = false;
                        string _vacCategoriaRischioCalc = string.Empty;
                        string _vacCatetgoriaCondizioRischioCalc = string.Empty;
                        indiceImmagine = 0;
                        paziente = mainFrm.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                        string vaccineExt = string.Empty;
                        // This default tuple survives when the category lookup finds no row or
                        // throws.
                        Tuple<string, string> categoria = new Tuple<string, string>("", "Nessuna indicazione");
                        vaccineExt = GetVaccineExt(vaccino);
                        try
                        {
                            categoria = GetCategoriaRischio(vaccino, categoria);
                            // For example, Item1 "CS12" gives risk "12" and condition "01". Item1
                            // "CR07" gives risk "00" and condition "07". An empty Item1 gives "00"
                            // and "01".
                            _vacCategoriaRischioCalc = ((!categoria.Item1.StartsWith("CS")) ? "00" : categoria.Item1.Replace("CS", ""));
                            _vacCatetgoriaCondizioRischioCalc = ((!categoria.Item1.StartsWith("CR")) ? "01" : categoria.Item1.Replace("CR", ""));
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            // Characters 1–3 of the extension string hold the category code,
                            // padded and trimmed. For example, "XAB" gives "AB", and "XABCD" gives
                            // "ABC" here and "D" for the condition below. These overrides store
                            // descriptions for display, while Send uses the code-returning
                            // overload with the same slicing. A lookup that finds nothing sets the
                            // value to empty, which replaces the "00"/"01" default.
                            if (vaccineExt.Length >= 2)
                            {
                                string mwCategoriaRischio = vaccineExt.Substring(1).PadRight(3, ' ').Substring(0, 3)
                                    .TrimEnd();
                                _vacCategoriaRischioCalc = GetCategoriaRischioDescrizione(vaccino.CodiceVaccino, mwCategoriaRischio);
                            }
                            if (vaccineExt.Length >= 5)
                            {
                                string mwCondizioneRischio = vaccineExt.Substring(4).PadRight(3, ' ').Substring(0, 3)
                                    .TrimEnd();
                                _vacCatetgoriaCondizioRischioCalc = GetCategoriaRischioDescrizione(vaccino.CodiceVaccino, mwCondizioneRischio);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        JsonReference jsonReference = null;
                        IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(mainFrm.ConnectionParams);
                        // Reads the patient's JSON attachment at page 0. Its absence means the
                        // patient has no recorded sends.
                        Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(paziente.IdMw.IdStr, "vacpugl", 0, TipoAllegato.JSON);
                        if (allegatoByID != null)
                        {
                            // Marking errors as handled makes Json.NET skip members it cannot read
                            // instead of throwing. A damaged attachment therefore yields a partial
                            // object or null rather than losing the row.
                            jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                            {
                                Error = delegate (object se, ErrorEventArgs ev)
                                {
                                    ev.ErrorContext.Handled = true;
                                }
                            });
                        }
                        // When several entries share the local dose id, the last one wins.
                        // AggiornaListaVacciniPaziente appends new entries at the end of the list.
                        JsonImmunization immuReference = jsonReference?.Data?.LastOrDefault((JsonImmunization d) => d.MwId == vaccino.Id);
                        // A registry id on the entry means the dose was sent. An entry without
                        // one, or no entry at all, means it still has to be sent.
                        enStati stato = ((!string.IsNullOrEmpty(immuReference?.ImmunizationId)) ? enStati.Inviato : enStati.Da_inviare);
                        if (stato == enStati.Inviato)
                        {
                            // Find returns the first entry carrying this registry id, which may
                            // differ from immuReference when entries repeat.
                            JsonImmunization jsonImmunization = jsonReference.Data.Find((JsonImmunization d) => d.ImmunizationId == immuReference?.ImmunizationId);
                            if (allegatoByID != null)
                            {
                                // This string must stay character for character the same as the
                                // ImmuCheckData written by AggiornaListaVacciniPaziente, or every
                                // sent dose would show as Da_aggiornare. Date and coding are
                                // joined by "-", and the other five values by "|".
                                string checkData = string.Format("{0}-{1}|{2}|{3}|{4}|{5}|{6}", vaccino.DataEsecuzione, vaccino.CodiceCodifa, categoria.Item1, vaccino.FornitoDaAsl, vaccino.Lotto, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione);
                                if (jsonImmunization != null && jsonImmunization.ImmuCheckData != checkData)
                                {
                                    stato = enStati.Da_aggiornare;
                                }
                            }
                        }
                        // Da_inviare and Da_aggiornare rows are flagged for Send. Unchanged
                        // Inviato rows are shown but skipped.
                        bool daInviare = string.IsNullOrEmpty(immuReference?.ImmunizationId) || stato == enStati.Da_aggiornare;
                        string error = immuReference?.Error;
                        // Image 0 marks Da_inviare rows and image 1 every other state; images 4
                        // and 14 are the detail and delete icons. The row keeps the Vaccino and
                        // the patient so Send can use them without reloading. Errore shows any
                        // error stored in the attachment by an earlier attempt.
                        list.Add(new ImmunizationView
                        {
                            StatoImg = ((stato == enStati.Da_inviare) ? mainFrm.imageList1.Images[indiceImmagine] : mainFrm.imageList1.Images[1]),
                            DataVaccino = vaccino.DataEsecuzione.Value.ToShortDateString(),
                            Dettaglio = mainFrm.imageList1.Images[4],
                            Nome = paziente.Cognome + " " + paziente.Nome,
                            CodiceFiscale = paziente.CodiceFiscale,
                            NomeVaccino = vaccino.Nome + " - " + vaccino.Descrizione + " Lotto " + vaccino.Lotto,
                            Dato = _vacCatetgoriaCondizioRischioCalc + " - " + _vacCategoriaRischioCalc,
                            Id = immuReference?.ImmunizationId,
                            Stato = stato.ToString(),
                            DaInviare = daInviare,
                            Elimina = mainFrm.imageList1.Images[14],
                            InErrore = inErrore,
                            Errore = error,
                            StatoVaccino = stato,
                            Vaccino = vaccino,
                            Paziente = paziente
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns "4" when the practitioner's contract is libero_professionista and "3" for any
        /// other contract.
        /// </summary>
        private string GetTipoErogatore()
        {
            if (practitioner.Contratto == Eu.Dedalus.MilleCommons.Beans.TipoContratto.libero_professionista)
            {
                return "4";
            }
            return "3";
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; for example,
        /// O'Neil becomes O''Neil. Convert.ToString turns null into an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return Convert.ToString(value)?.Replace("'", "''");
        }

        /// <summary>
        /// Looks up the dose's CodiceCatRischio and returns (valore, descrizione) from the first
        /// matching row. When no row matches, the passed-in default is returned unchanged.
        /// </summary>
        private Tuple<string, string> GetCategoriaRischio(Vaccino vac, Tuple<string, string> categoria)
        {
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(mainFrm.ConnectionParams))
            {
                DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
                using (DbConnection dbConnection = mainFrm.CreateConnection(providerFactory, mainFrm.ConnectionParams))
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = "SELECT valore, descrizione FROM tbl_attributi WHERE tabella = 'categoria_rischio' AND attributo = 'cod_reg' AND regione='160' AND codice= '" + EscapeSqlLiteral(vac.CodiceCatRischio) + "'";
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                categoria = new Tuple<string, string>(dbDataReader[0].ToString(), dbDataReader[1].ToString());
                                // The break keeps only the first row, even if several match.
                                break;
                            }
                        }
                    }
                }
            }
            return categoria;
        }

        /// <summary>
        /// Returns a category code for Send. It first tries the key "&lt;vaccine
        /// code&gt;_&lt;category&gt;", then the category alone.
        /// </summary>
        private string GetCategoriaRischio(string mwCodiceVaccino, string mwCategoriaRischio)
        {
            string valore = string.Empty;
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(mainFrm.ConnectionParams))
            {
                DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
                using (DbConnection dbConnection = mainFrm.CreateConnection(providerFactory, mainFrm.ConnectionParams))
                {
                    if (dbConnection.State != ConnectionState.Open)
                    {
                        dbConnection.Open();
                    }
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        // For vaccine code "V1" and category "AB", the first key tried is "V1_AB".
                        dbCommand.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '" + EscapeSqlLiteral(mwCodiceVaccino) + "_" + EscapeSqlLiteral(mwCategoriaRischio) + "'";
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            // There is no break, so when several rows match, the last one read
                            // wins.
                            while (dbDataReader.Read())
                            {
                                valore = dbDataReader[0].ToString();
                            }
                        }
                        // The bare category key is queried only when the combined key gave nothing
                        // or an empty value.
                        if (string.IsNullOrEmpty(valore))
                        {
                            dbCommand.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '" + EscapeSqlLiteral(mwCategoriaRischio) + "'";
                            using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    valore = dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            // Removes "CR" and "CS" anywhere in the value, so "CR07" becomes "07". The result is
            // empty when neither key matched.
            return valore.Replace("CR", "").Replace("CS", "");
        }

        /// <summary>
        /// Same two-step lookup as the code overload, but it returns the descrizione column
        /// unchanged. This is what ShowData puts in the Dato column; the result is empty when
        /// neither key matched.
        /// </summary>
        private string GetCategoriaRischioDescrizione(string mwCodiceVaccino, string mwCategoriaRischio)
        {
            string descrizione = string.Empty;
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(mainFrm.ConnectionParams))
            {
                DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
                using (DbConnection dbConnection = mainFrm.CreateConnection(providerFactory, mainFrm.ConnectionParams))
                {
                    if (dbConnection.State != ConnectionState.Open)
                    {
                        dbConnection.Open();
                    }
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = "SELECT descrizione from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '" + EscapeSqlLiteral(mwCodiceVaccino) + "_" + EscapeSqlLiteral(mwCategoriaRischio) + "'";
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                descrizione = dbDataReader[0].ToString();
                            }
                        }
                        if (string.IsNullOrEmpty(descrizione))
                        {
                            dbCommand.CommandText = "SELECT descrizione from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '" + EscapeSqlLiteral(mwCategoriaRischio) + "'";
                            using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    descrizione = dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            return descrizione;
        }

        /// <summary>
        /// Returns the valore of the first cart_virtual row for this dose, or an empty string when
        /// there is none. Character 0 is used by Send for female patients, characters 1–3 hold the
        /// risk category and characters 4–6 the risk condition.
        /// </summary>
        public string GetVaccineExt(Vaccino vac)
        {
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(mainFrm.ConnectionParams))
            {
                DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
                using (DbConnection dbConnection = mainFrm.CreateConnection(providerFactory, mainFrm.ConnectionParams))
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = "select valore from cart_virtual where item_id='vaccino_ext' AND virtual_sub_id='" + EscapeSqlLiteral(vac.Id) + "' AND virtual_id='vaccino' ";
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                return dbDataReader[0].ToString();
                            }
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the first matching risk description, or "-" when no row matches.
        /// </summary>
        private string GetDescrizioneRischio(string codice)
        {
            try
            {
                // Codes starting with "CS" or "CR" are matched against the valore column and
                // anything else against codice. The column name is always one of these two fixed
                // names.
                string colonna = ((codice.StartsWith("CS") || codice.StartsWith("CR")) ? "valore" : "codice");
                using (MilleDbStorage milleDbStorage = new MilleDbStorage(mainFrm.ConnectionParams))
                {
                    DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
                    using (DbConnection dbConnection = mainFrm.CreateConnection(providerFactory, mainFrm.ConnectionParams))
                    {
                        using (DbCommand dbCommand = dbConnection.CreateCommand())
                        {
                            dbCommand.CommandText = "SELECT descrizione FROM tbl_attributi WHERE tabella = 'categoria_rischio' AND attributo = 'cod_reg' AND regione='160' AND " + colonna + "= '" + EscapeSqlLiteral(codice) + "'";
                            using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    return dbDataReader[0].ToString();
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
            return "-";
        }

        /// <summary>
        /// Sends every flagged row from the last ShowData. It returns true when at least one row
        /// failed or raised an exception, and false when every flagged row succeeded, including
        /// when none were flagged.
        /// </summary>
        public bool Send()
        {
            bool result = false;
            foreach (ImmunizationView item in list.FindAll((ImmunizationView riga) => riga.DaInviare))
            {
                try
                {
                    // Window messages are processed before each row so the form stays responsive.
                    // Handlers may therefore run between rows while the loop is in progress.
                    Application.DoEvents();
                    Vaccino vaccino = null;
                    string codiceCatRischCalc = string.Empty;
                    string codiceCatRischCondCalc = string.Empty;
                    string nomeLottoCalc = string.Empty;
                    string scadenzaLottoCalc = string.Empty;
                    string somministratoDaCalc = string.Empty;
                    string mwCategoriaRischioExt = string.Empty;
                    IPaziente paziente = null;
                    // This category is later passed to AggiornaListaVacciniPaziente. Computing it
                    // the same way as ShowData keeps the stored check data comparable.
                    Tuple<string, string> categoria = new Tuple<string, string>("", "Nessuna indicazione");
                    if (item.Vaccino != null)
                    {
                        vaccino = item.Vaccino;
                        mwCategoriaRischioExt = GetVaccineExt(vaccino);
                        try
                        {
                            categoria = GetCategoriaRischio(vaccino, categoria);
                            codiceCatRischCalc = ((!categoria.Item1.StartsWith("CS")) ? "00" : categoria.Item1.Replace("CS", ""));
                            codiceCatRischCondCalc = ((!categoria.Item1.StartsWith("CR")) ? "01" : categoria.Item1.Replace("CR", ""));
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            // Same slicing as in ShowData, but here the lookups return codes
                            // rather than descriptions.
                            if (mwCategoriaRischioExt.Length >= 2)
                            {
                                string mwCategoriaRischio = mwCategoriaRischioExt.Substring(1).PadRight(3, ' ').Substring(0, 3)
                                    .TrimEnd();
                                codiceCatRischCalc = GetCategoriaRischio(vaccino.CodiceVaccino, mwCategoriaRischio);
                            }
                            if (mwCategoriaRischioExt.Length >= 5)
                            {
                                string mwCondizioneRischio = mwCategoriaRischioExt.Substring(4).PadRight(3, ' ').Substring(0, 3)
                                    .TrimEnd();
                                codiceCatRischCondCalc = GetCategoriaRischio(vaccino.CodiceVaccino, mwCondizioneRischio);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // A lot of up to 14 characters is used whole and untrimmed, with no
                        // expiry. A 20-character lot splits into a trimmed 14-character name and a
                        // 6-character expiry.
                        nomeLottoCalc = vaccino.Lotto;
                        if (!string.IsNullOrEmpty(nomeLottoCalc))
                        {
                            nomeLottoCalc = ((vaccino.Lotto.Length > 14) ? vaccino.Lotto.Substring(0, 14).Trim() : vaccino.Lotto);
                        }
                        scadenzaLottoCalc = ((vaccino.Lotto != null && vaccino.Lotto.Length > 14) ? vaccino.Lotto.Substring(14).Trim() : string.Empty);
                        if (!string.IsNullOrEmpty(scadenzaLottoCalc))
                        {
                            // The suffix must be six yyMMdd digits and is reformatted as
                            // yyyy-MM-dd. A malformed suffix throws into the outer catch, which
                            // marks the run as failed and skips the attachment update for this
                            // row.
                            scadenzaLottoCalc = DateTime.ParseExact(scadenzaLottoCalc, "yyMMdd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                        }
                        paziente = mainFrm.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                        // This value is filled only for female patients: it is the first character
                        // of the extension string, trimmed. For everyone else it stays empty.
                        if (paziente.Sesso == Sesso.Femmina)
                        {
                            somministratoDaCalc = mwCategoriaRischioExt;
                            if (somministratoDaCalc.Length >= 1)
                            {
                                somministratoDaCalc = somministratoDaCalc.Substring(0, 1).Trim();
                            }
                        }
                    }
                    bool riuscito = false;
                    bool oscurato = false;
                    // For any state other than these three, riuscito stays false and the row
                    // counts as failed.
                    switch (item.StatoVaccino)
                    {
                        case enStati.Da_inviare:
                            // New sends also honour the dose's own Oscurato flag, with null read
                            // as false. Updates below use only GetOscuramentoFSE.
                            oscurato = GetOscuramentoFSE(item, oscurato) || vaccino.Oscurato.GetValueOrDefault();
                            riuscito = InviaVaccino(item, vaccino, codiceCatRischCalc, codiceCatRischCondCalc, nomeLottoCalc, scadenzaLottoCalc, paziente, oscurato, somministratoDaCalc);
                            break;
                        case enStati.Da_aggiornare:
                            oscurato = GetOscuramentoFSE(item, oscurato);
                            riuscito = AggiornaVaccino(item, vaccino, codiceCatRischCalc, codiceCatRischCondCalc, nomeLottoCalc, scadenzaLottoCalc, paziente, oscurato, somministratoDaCalc);
                            break;
                        case enStati.Da_eliminare:
                            riuscito = EliminaVaccino(item);
                            break;
                    }
                    // InErrore is read after the call, so a flag set during sending makes the row
                    // count as failed even when the call returned true.
                    if (item.InErrore || !riuscito)
                    {
                        result = true;
                    }
                    // Runs after every attempt, successful or not, so the error text reaches the
                    // attachment and shows on the next ShowData.
                    AggiornaListaVacciniPaziente(item, vaccino, categoria);
                }
                catch (Exception)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Merges the outcome of one send into the patient's JSON attachment and stores the whole
        /// document again.
        /// </summary>
        private void AggiornaListaVacciniPaziente(ImmunizationView v, Vaccino vaccino, Tuple<string, string> categoria)
        {
            JsonReference jsonReference = null;
            IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(mainFrm.ConnectionParams);
            Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(v.Paziente.IdMw.IdStr, "vacpugl", 0, TipoAllegato.JSON);
            if (allegatoByID != null)
            {
                jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                {
                    Error = delegate (object se, ErrorEventArgs ev)
                    {
                        ev.ErrorContext.Handled = true;
                    }
                });
            }
            // When the attachment is missing or cannot be read, a new empty list is started.
            if (jsonReference == null)
            {
                jsonReference = new JsonReference();
                jsonReference.Data = new List<JsonImmunization>();
            }
            // Entries are keyed by registry id, those without one by the local dose id. When no entry
            // matches, a new entry is added.
            if (jsonReference.Data.FindAll((JsonImmunization d) => d.ImmunizationId == v.Id && (!string.IsNullOrEmpty(v.Id) || d.MwId == vaccino.Id)).Count == 0)
            {
                // A dose sent without a resulting registry id is stored with an empty
                // ImmunizationId. The next ShowData then still shows it as Da_inviare, along with
                // its error.
                jsonReference.Data.Add(new JsonImmunization
                {
                    Deleted = false,
                    ImmuCheckData = string.Format("{0}-{1}|{2}|{3}|{4}|{5}|{6}", vaccino.DataEsecuzione, vaccino.CodiceCodifa, categoria.Item1, vaccino.FornitoDaAsl, vaccino.Lotto, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione),
                    ImmunizationId = v.Id,
                    ImmuDescription = vaccino.Nome + " - " + vaccino.Descrizione,
                    PatientId = vaccino.IdPazienteMw.IdStr,
                    MwId = vaccino.Id,
                    ToBeDeleted = false,
                    Error = v.Errore
                });
            }
            else
            {
                foreach (JsonImmunization item in jsonReference.Data.FindAll((JsonImmunization d) => d.ImmunizationId == v.Id && (!string.IsNullOrEmpty(v.Id) || d.MwId == vaccino.Id)))
                {
                    try
                    {
                        // The error text and the local dose id are refreshed on every matching
                        // entry.
                        item.Error = v.Errore;
                        item.MwId = vaccino.Id;
                    }
                    catch (Exception)
                    {
                    }
                    // Entries waiting for deletion become Deleted only after an attempt without
                    // error. Either way their check data is left alone.
                    if (item.ToBeDeleted)
                    {
                        if (!v.InErrore)
                        {
                            item.ToBeDeleted = false;
                            item.Deleted = true;
                        }
                        continue;
                    }
                    // Check data is updated only on success, so a failed update keeps the old
                    // value and the row comes back as Da_aggiornare on the next ShowData.
                    if (!v.InErrore)
                        item.ImmuCheckData = string.Format("{0}-{1}|{2}|{3}|{4}|{5}|{6}", vaccino.DataEsecuzione, vaccino.CodiceCodifa, categoria.Item1, vaccino.FornitoDaAsl, vaccino.Lotto, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione);
                }
            }
            // The entire document is serialized into one attachment with the same id and page that
            // ShowData reads. Both of its dates are set to now.
            List<Allegato> allegati = new List<Allegato>
            {
                new Allegato
                {
                    IdPazienteMw = v.Paziente.IdMw,
                    IdMedico = practitioner.IdMw,
                    Id = "vacpugl",
                    Testo = JsonConvert.SerializeObject(jsonReference),
                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Tipo = TipoAllegato.JSON,
                    Pagina = 0,
                    Riferimento = "paziente"
                }
            };
            allegatiAdapter.Store(allegati, false);
        }
    }
}
