/*
 * Loads exam results and entries queued for deletion into the extractor form's grid, sends them
 * through a plugin helper, and records each outcome in a JSON link attachment kept per patient.
 * Init must run first: it stores the user and the form, then loads the plugin chosen by the domain
 * name and hands it stored credentials, keeping the helper in Provider. ExtractAndShowData fills
 * Rows either from local exams plus deletion entries or from an online query, then sorts Rows and
 * binds it to the grid. Send walks the rows marked for sending and calls the plugin to send or to
 * delete. It updates each row's state and writes it back through SaveReferenceAttachment, and a
 * successful send also stores the returned PDF as an attachment. The JSON attachment is the state
 * shared between runs: loading reads it to decide each row's state, and sending updates it.
 */
using ExtractionResults;
using Eu.Dedalus.MilleCommons.Beans;
using Eu.Dedalus.MilleCommons.Utility;
using Beans;
using Beans.Interface;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Batching;
using MiMr1HZVobs6QCutHU0;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Newtonsoft.Json;
using Utility;
using DAO;
using DAO.Millewin;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using MilleExtractor;

namespace MilleExtraction
{
    /// <summary>
    /// Implements the extractor contract used by the form: load, show, click handling, send, print
    /// and grid setup.
    /// </summary>
    internal class ResultSender : IExtractor
    {
        /// <summary>
        /// Form whose controls, image list, connection settings and patient adapter are read and
        /// written throughout; it is null until Init runs.
        /// </summary>
        internal frmExtractor Extractor;
        internal IUser User;
        /// <summary>
        /// Query object used by the local load; it is replaced on every ExtractAndShowData call.
        /// </summary>
        internal IIdentityFinder Batch;
        /// <summary>
        /// Rows shown in the grid. A load clears the list, then replaces it with a sorted copy, so
        /// any earlier reference to the old list goes stale.
        /// </summary>
        internal List<ExtractionResult> Rows;
        /// <summary>
        /// Plugin helper created in RegisterCredentials. Its methods are bound at run time, so a
        /// wrong name or argument list only fails when the call runs.
        /// </summary>
        internal dynamic Provider;
        private readonly string domainName;

        /// <summary>
        /// Rows starts empty so Send and Stampa can run before any load.
        /// </summary>
        public ResultSender(string domainName)
        {
            this.Rows = new List<ExtractionResult>();
            this.domainName = domainName;
        }

        public virtual void ExtractAndShowData(DateTime? dateFrom, DateTime? dateTo)
        {
            // An unchecked online-only box takes rows from the local database, and a checked one
            // takes them from the plugin's remote query. Both dates must have values, since
            // Nullable.Value throws InvalidOperationException on null.
            if (!Extractor.chkOnlyOnline.Checked)
            {
                // The time of day is dropped. A range picked from 15:40 on the 3rd to 10:00 on the
                // 5th becomes midnight on the 3rd to midnight on the 5th.
                DateTime daStd = new DateTime(dateFrom.Value.Year, dateFrom.Value.Month, dateFrom.Value.Day);
                DateTime aStd = new DateTime(dateTo.Value.Year, dateTo.Value.Month, dateTo.Value.Day);

                this.Batch = new AccertamentiQuery();
                this.Batch.FindIdentities(Extractor.SelectedPatient, this.User, daStd, aStd);
                // LoadAccertamenti clears Rows and the binding source itself, so the deletion rows
                // added below are appended after the exam rows just loaded.
                this.LoadAccertamenti(this.Batch);


                // The storage object is opened here only to obtain the provider factory used for
                // the connection below.
                using (var dbStorage = new MilleDbStorage(Extractor.ConnectionParams))
                {
                    var providerFac = dbStorage.ProviderFactory;

                    using (var conn = Extractor.CreateConnection(providerFac, Extractor.ConnectionParams))
                    {
                        using (var selectCommand = conn.CreateCommand())
                        {
                            // Picks the patient ids in vaccinati whose asl column equals the
                            // user's IdStr, passed as a parameter rather than pasted into the
                            // text.
                            selectCommand.CommandText = "select Id from vaccinati where ( mw_data_invio_app is null or mw_data_invio_app <  '' ) and asl = @asl";
                            var aslParameter = selectCommand.CreateParameter();
                            aslParameter.ParameterName = "asl";
                            aslParameter.Value = this.User.IdMw.IdStr;
                            selectCommand.Parameters.Add(aslParameter);

                            using (var selectReader = selectCommand.ExecuteReader())
                            {

                                while (selectReader.Read())
                                {
                                    // Each patient's link attachment is read on its own. Patients
                                    // with no attachment, or whose JSON has no data list, are
                                    // skipped.
                                    var reference = GetReferenceByPatientId(selectReader[0].ToString());

                                    if (reference?.Data == null)
                                    {
                                        continue;
                                    }

                                    // Only entries flagged ToBeDeleted become rows here.
                                    foreach (JsonGeneric d in reference.Data.FindAll(d => d.ToBeDeleted))
                                    {
                                        // Entries whose error already carries the " |E|" marker
                                        // stay out of the grid.
                                        if (d?.Error?.Contains(" |E|") == true)
                                        {
                                            continue;
                                        }

                                        // The patient is fetched again for every flagged entry,
                                        // even when several entries belong to the same patient.
                                        var paziente = Extractor.GetPatientAdapter().GetPatientFromId(selectReader[0].ToString());

                                        // State Da_eliminare with DaInviare true makes Send pick
                                        // the row up and route it to the delete call. The service
                                        // Id comes from the entry and the phone from CustomData.
                                        ExtractionResult ord = new ExtractionResult()
                                        {
                                            StatoImg = Extractor.imageList1.Images[3],
                                            Data = "",
                                            Telefono = d.CustomData,
                                            Nome = paziente.Cognome + " " + paziente.Nome,
                                            CodiceFiscale = paziente.CodiceFiscale,
                                            Risultato = d.CheckData,
                                            Id = d.Id,
                                            Errore = d.Error,
                                            pdf = Extractor.imageList1.Images[16],
                                            StatoDescrizione = "Da_eliminare",
                                            DaInviare = true
                                        };

                                        ord.Elimina = Extractor.imageList1.Images[14];
                                        ord.InErrore = false;
                                        ord.Stato = enStati.Da_eliminare;
                                        ord.Paziente = paziente;

                                        Rows.Add(ord);

                                        // An entry already holding a 404 reply gets the marker
                                        // appended and is saved with no exam. The next load then
                                        // skips it through the check above, although the row still
                                        // shows in this load.
                                        if (d?.Error?.StartsWith("404 : NOT FOUND") == true)
                                        {
                                            ord.Errore += " |E|";
                                            this.SaveReferenceAttachment(ord, null);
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
                // Adesso le vaccinazioni
                Extractor.ResultsBindingSource.Clear();
                // Clearing the binding source and Rows first keeps rows from an earlier load out
                // of this one.
                Extractor.ResultsBindingSource.ResumeBinding();
                this.Rows.Clear();



                Extractor.resultsGrid.DataSource = Extractor.ResultsBindingSource;

                // The method is bound at run time on Provider. It receives both dates as
                // yyyy-MM-dd and the user's CodiceFiscale twice, and returns one dictionary per
                // record.
                List<Dictionary<string, string>> ds = this.Provider.jNo7Z1sIhC(dateFrom.Value.ToString("yyyy-MM-dd"), dateTo.Value.ToString("yyyy-MM-dd"), ((IPdsUser)this.User).CodiceFiscale, ((IPdsUser)this.User).CodiceFiscale);



                foreach (var row in ds)
                {
                    try
                    {
                        // Lets the form repaint and handle input while the loop runs.
                        Application.DoEvents();
                        var e = false;
                        // Online rows appear as already sent (Inviato) and are not selected for
                        // sending. They carry no exam or patient, so Send skips them and both
                        // click branches of GridCellClick return early on them.
                        ExtractionResult vaccinazione = new ExtractionResult()
                        {
                            StatoImg = Extractor.imageList1.Images[1],
                            Data = row["DataSomministrazione"],
                            Nome = row["Cognome"].Trim() + " " + row["Nome"].Trim(),
                            CodiceFiscale = row["CodiceFiscale"],
                            Telefono = row["Telefono"],
                            Risultato = row["NomeCommerciale"],
                            Id = row["Id"],
                            pdf = Extractor.imageList1.Images[16],
                            StatoDescrizione = "Da_inviare",
                            DaInviare = false
                        };
                        vaccinazione.Elimina = Extractor.imageList1.Images[14];
                        vaccinazione.InErrore = e;
                        vaccinazione.Errore = "";
                        vaccinazione.Stato = enStati.Inviato;
                        vaccinazione.Dati = null;
                        vaccinazione.Paziente = null;
                        this.Rows.Add(vaccinazione);

                    }
                    catch (Exception)
                    {
                        // A record missing any of the keys read above throws KeyNotFoundException
                        // and is skipped.
                        continue;
                    }



                }
            }

            // Rows in error come first, then rows to send, then the rest by name. An error row for
            // "B", a row to send for "C" and a sent row for "A" end up in that order.
            Rows = this.Rows.OrderByDescending(o => o.InErrore).ThenByDescending(o => o.DaInviare).ThenBy(o => o.Nome).ToList();
            // ToList produced a new list, so the binding source must be pointed at it again.
            Extractor.ResultsBindingSource.DataSource = this.Rows;
            // Sending and printing are enabled only when at least one row exists.
            Extractor.btnSend.Enabled = this.Rows.Count > 0;
            Extractor.lblTotali.Text = "Totali:" + this.Rows.Count().ToString();
            Extractor.btnStampa.Enabled = this.Rows.Count > 0;

        }

        /// <summary>
        /// Reads the patient's LINK attachment stored under the fixed id and page 0, and parses its
        /// text as JSON. The error handler marks each parse error as handled, so malformed text
        /// gives a partial object or null rather than an exception. A missing attachment also gives
        /// null.
        /// </summary>
        internal JsonGenericReference GetReferenceByPatientId(string patientId)
        {
            JsonGenericReference reference = null;
            IAllegatiAdapter<Beans.Allegato> daImmagini = new AllegatiAdapter(Extractor.ConnectionParams);
            var allegato = daImmagini.GetAllegatoByID(patientId, "MilleExtractor", 0, TipoAllegato.LINK);
            if (allegato != null)
            {
                reference = JsonConvert.DeserializeObject<JsonGenericReference>(allegato.Testo, new JsonSerializerSettings { Error = (se, ev) => { ev.ErrorContext.Handled = true; } });

            }

            return reference;

        }

        /// <summary>
        /// Turns the query's exams into grid rows. The state of each row comes from the matching
        /// entry in the patient's JSON attachment.
        /// </summary>
        internal virtual void LoadAccertamenti(IIdentityFinder batch)
        {
            int ix = 0;

            Extractor.ResultsBindingSource.Clear();
            Extractor.ResultsBindingSource.ResumeBinding();
            this.Rows.Clear();


            Extractor.resultsGrid.DataSource = Extractor.ResultsBindingSource;

            // Only items that are List<Accertamento> are used; any other item type is ignored.
            foreach (object item in batch.GetItems())
            {
                if (item is List<Beans.Accertamento>)
                {
                    List<Beans.Accertamento> accertamenti = (List<Beans.Accertamento>)item;

                    if (accertamenti != null)

                    {
                        foreach (var accertamento in accertamenti)
                        {
                            // Filro su solo fuori norma

                            if (string.IsNullOrEmpty(accertamento.CodiceMwRisultatoFuoriNorma) == false)
                            {
                                // Only exams with a non-empty CodiceMwRisultatoFuoriNorma reach
                                // this point.
                                IPaziente paziente = null;


                                // An exception for one exam, such as a null patient or a null
                                // DataRegistrazione, skips only that exam.
                                try
                                {
                                    bool inErrore = false;

                                    // ix is reset to 0 before each exam, so rows in state
                                    // Da_inviare take image 0.
                                    ix = 0;
                                    // Guardo se c'è nella tabella link degli allegati recupero id_ws_vaccPrenotata


                                    paziente = Extractor.GetPatientAdapter().GetPatientFromId(accertamento.IdPazienteMw.IdStr);


                                    JsonGenericReference json = this.GetReferenceByPatientId(accertamento.IdPazienteMw.IdStr);

                                    // The last entry whose MwId equals this exam's Id decides the
                                    // state: a non-empty service Id means Inviato, and anything
                                    // else means Da_inviare.
                                    JsonGeneric entry = json?.Data?.LastOrDefault(d => d.MwId == accertamento.Id);

                                    var statoVacc = string.IsNullOrEmpty(entry?.Id) ? enStati.Da_inviare : enStati.Inviato;

                                    // Inside the try, continue moves straight on to the next exam,
                                    // so marked entries produce no row.
                                    if (entry?.Error?.Contains(" |E|") == true)
                                    {
                                        continue;
                                    }

                                    // CodiceMwRisultatoFuoriNorma "1" gives NOVAX and any other
                                    // value gives YESVAX. The phone keeps digits only, from the
                                    // stored CustomData when the exam was sent and otherwise from
                                    // the patient's mobile.
                                    ExtractionResult ord = new ExtractionResult()
                                    {
                                        StatoImg = statoVacc == enStati.Da_inviare ? Extractor.imageList1.Images[ix] : Extractor.imageList1.Images[1],
                                        Data = accertamento.DataRegistrazione.Value.ToString("dd/MM/yyyy"),
                                        Nome = paziente.Cognome + " " + paziente.Nome,
                                        CodiceFiscale = paziente.CodiceFiscale,
                                        Telefono = statoVacc == enStati.Inviato ? KeepDigits(entry?.CustomData) : KeepDigits(paziente.Cellulare),
                                        Risultato = accertamento.CodiceMwRisultatoFuoriNorma == "1" ? "NOVAX" : "YESVAX",
                                        Id = entry?.Id,
                                        pdf = string.IsNullOrEmpty(entry?.Id) ? Extractor.imageList1.Images[16] : Extractor.imageList1.Images[12],
                                        StatoDescrizione = statoVacc.ToString(),
                                        DaInviare = string.IsNullOrEmpty(entry?.Id) || statoVacc == enStati.Da_aggiornare
                                    };
                                    ord.Elimina = Extractor.imageList1.Images[14];
                                    ord.InErrore = inErrore;
                                    ord.Errore = entry?.Error;
                                    ord.Stato = statoVacc;
                                    // Dati keeps the exam so that Send and GridCellClick can cast
                                    // it back.
                                    ord.Dati = accertamento;
                                    ord.Paziente = paziente;



                                    Rows.Add(ord);

                                    // A stored 400 error gets the marker and is saved together
                                    // with the exam. With no service Id, SaveReferenceAttachment
                                    // matches the entry by MwId, so the next load skips this exam.
                                    if (entry?.Error?.StartsWith("400 : Bad Requ") == true)
                                    {
                                        ord.Errore += " |E|";
                                        this.SaveReferenceAttachment(ord, accertamento);
                                    }
                                    ix++;
                                }
                                catch (Exception)
                                {
                                    continue;

                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reacts to clicks on the patient column, which reloads exams for one patient, and on the
        /// id column, which opens the exam's external page in a new process.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            // Column names are compared in lower case, so this matches the "Paziente" column added
            // in SetGUI.
            if (Extractor.resultsGrid.Columns[columnIndex].Name.ToLower() == "paziente" && Extractor.resultsGrid.SelectedCells.Count > 0)
            {
                // The row comes from the first selected cell, not from the clicked column.
                int rowIndex = Extractor.resultsGrid.SelectedCells[0].RowIndex;
                ExtractionResult row = (ExtractionResult)Extractor.resultsGrid.Rows[rowIndex].DataBoundItem;

                if (row.Paziente == null)
                {
                    return;
                }

                if (TopMostMessageBox.Show("Vuoi caricare gli accertamenti di " + row.Nome + " ?", "Avviso", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The reload goes through the form's extract handler, with the chosen patient
                    // stored in SelectedPatient and shown on radioButton2.
                    Extractor.SelectedPatient = row.Paziente.IdMw;
                    Extractor.radioButton2.Checked = true;
                    Extractor.radioButton2.Text = row.Nome ?? "";
                    Extractor.btnEstrai_Click(null, null);
                }
            }

            if (Extractor.resultsGrid.Columns[columnIndex].Name.ToLower() == "id" && Extractor.resultsGrid.SelectedCells.Count > 0)
            {

                int rowIndex = Extractor.resultsGrid.SelectedCells[0].RowIndex;
                ExtractionResult row = (ExtractionResult)Extractor.resultsGrid.Rows[rowIndex].DataBoundItem;

                if (string.IsNullOrEmpty(row.Id) == false)
                {


                    // Dati holds an exam only for rows loaded from local exams. Deletion and
                    // online rows have null and return here.
                    Beans.Accertamento accertamento = (Beans.Accertamento)row.Dati;

                    if (accertamento == null)
                    {
                        return;
                    }


                    ProcessStartInfo psI = new ProcessStartInfo("BROWSER_EXECUTABLE");
                    // The arguments carry the patient's and the user's IdEsa and the exam Id
                    // converted with StringToHex.
                    psI.Arguments = "http://go.millewin.it/apzm-prenotazione-pub/?patientId=" + ((Beans.Interface.IPazienteBase)row.Paziente).IdMw.IdEsa + "&cfAsl=" + this.User.IdMw.IdEsa + "&ref=" + Eu.Dedalus.MilleCommons.Beans.Beans.GenericExtensionMethods.StringToHex(accertamento.Id) + "&optionId=1";
                    psI.WindowStyle = ProcessWindowStyle.Normal;
                    psI.CreateNoWindow = false;
                    // UseShellExecute must be false for RedirectStandardError to be allowed.
                    psI.UseShellExecute = false;
                    psI.RedirectStandardError = true;
                    Process.Start(psI);


                }

            }

        }

        /// <summary>
        /// User and Extractor must be set before RegisterCredentials, which reads the user's id and
        /// the form's connection settings.
        /// </summary>
        public void Init(IUser user, frmExtractor extractor)
        {
            this.User = user;
            Extractor = extractor;

            // se il dominio è LOM devo fare la chiamata al server RA e recuperare la password dell'operatore (se esiste)
            this.RegisterCredentials(this.GetSessionToken());

            // The notice is shown after registration, whether or not registration succeeded.
            TopMostMessageBox.Show("Attenzione le operazioni dipendono dall'efficienza del sistema di messaggistica e potrebbero richiedere anche svariati minuti per ogni estrazione.", "Informazione", MessageBoxButtons.OK);

        }

        /// <summary>
        /// Returns the domain name given to the constructor. RegisterCredentials uses it to choose
        /// the plugin.
        /// </summary>
        public string GetSessionToken()
        {
            return this.domainName;
        }

        /// <summary>
        /// Loads one of two plugin assemblies, creates its helper and passes it credentials read
        /// through EncryptedCredentialsWrapper for the current user.
        /// </summary>
        private void RegisterCredentials(string domainName)
        {
            // Every failure is dropped. Provider then keeps its previous value, which is null
            // after construction.
            try
            {
                // One exact domain name selects the first plugin, which gets a username and
                // password. Any other name selects the second plugin, which also gets a PIN and a
                // proxy built from the connection settings.
                if (domainName == "MLELOMBARDIAPARAGON")

                {
                    // The relative path resolves against the process's current directory. If the
                    // type is not found, GetType returns null and CreateInstance throws, which
                    // ends up in the catch below.
                    Type T = Assembly.LoadFrom(@"Plugin\Authentication.OnBoarding.dll").GetType("Authentication.OnBoarding.Helper");
                    this.Provider = Activator.CreateInstance(T);
                    X509Certificate2 certificate;

                    // The certificate returned through the out parameter is not used.
                    var credenziali = EncryptedCredentialsWrapper.GetCredenziali("MWMLELOMBARDIAPARAGON", false, this.User.IdMw.IdStr, out certificate, "CREDENTIALS_KEY_PLACEHOLDER");
                    var password = credenziali.Password;

                    var username = credenziali.Username;



                    this.Provider.SaveCredentialRA(username, password);
                }
                else
                {


                    Type T = Assembly.LoadFrom(@"Plugin\PrenotazioneASLMI.dll").GetType("Cup.PrenotazioneASLMI.WebApi.Helper");
                    this.Provider = Activator.CreateInstance(T);
                    X509Certificate2 certificate;

                    var credenziali = EncryptedCredentialsWrapper.GetCredenziali("MWCUPOPER", true, this.User.IdMw.IdStr, out certificate, "CREDENTIALS_KEY_PLACEHOLDER");
                    var password = credenziali.Password;

                    var username = credenziali.Username;
                    var pin = credenziali.Pincode;
                    // The proxy is derived from the same connection settings the form uses for the
                    // database.
                    var proxy = MillepatPorting.GetProxy(Extractor.ConnectionParams);

                    this.Provider.SaveCredential(username, password, pin, proxy);


                }
            }
            catch (Exception)
            {

            }



        }


        /// <summary>
        /// Tengo solo i numeri....
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string KeepDigits(string text)
        {
            try
            {
                // Keeps characters that char.IsDigit accepts: "+39 333-12" gives "3933312". A null
                // text makes Where throw, and the catch turns that into "".
                return new string(text.Where(c => char.IsDigit(c)).ToArray());

            }
            catch (Exception)
            {

                return "";
            }
        }

        /// <summary>
        /// Sends or deletes each row marked DaInviare and saves every outcome in the patient's JSON
        /// attachment. Returns true when at least one row failed.
        /// </summary>
        public virtual bool Send()
        {
            bool daSalvare = false;
            // FindAll returns a separate list, so changing DaInviare inside the loop does not
            // disturb the iteration.
            foreach (ExtractionResult row in Rows.FindAll(l => l.DaInviare))
            {
                Accertamento accertamento = null;
                try
                {
                    Application.DoEvents();
                    // Deletion rows have no exam, so accertamento stays null for them; only the
                    // Da_inviare branch reads it.
                    accertamento = (Accertamento)row.Dati;
                    switch (row.Stato)
                    {
                        case enStati.Da_inviare:
                            // A Da_inviare row that already has a service Id is not sent again,
                            // but it is still saved below.
                            if (string.IsNullOrEmpty(row.Id))
                            {
                                var valoreNormale = accertamento.ValoreNormale;
                                string esito = "";
                                string data = "";
                                string ora = "";
                                if (!string.IsNullOrEmpty(valoreNormale))
                                {
                                    var firstLine = GetLine(valoreNormale, 1);
                                    // The result is the first line of ValoreNormale up to the
                                    // first ':'. For example, "Positivo: 12" gives "Positivo". A
                                    // line without ':' gives an empty result, so the default below
                                    // applies.
                                    esito = firstLine?.Substring(0, Math.Max(0, firstLine.IndexOf(":")));
                                    var secondLine = GetLine(valoreNormale, 2);
                                    // The date is the second line up to "Me"; it stays empty
                                    // without "Me" or without a second line.
                                    data = secondLine?.Substring(0, Math.Max(0, secondLine.IndexOf("Me")));
                                    // The time follows the "Date" label. If "Date" is missing, the
                                    // whole second line is taken.
                                    ora = secondLine?.Substring(secondLine.IndexOf("Date") < 0 ? 0 : secondLine.IndexOf("Date") + "Date".Length);
                                }
                                // Defaults: no result text becomes "Solo ciclo", "Punti" becomes
                                // "Negativo", a missing date falls back to the row's dd/MM/yyyy
                                // date, and a missing time falls back to the registration time.
                                if (string.IsNullOrEmpty(esito))
                                {
                                    esito = "Solo ciclo";
                                }
                                if (esito == "Punti")
                                {
                                    esito = "Negativo";
                                }
                                if (string.IsNullOrEmpty(data))
                                {
                                    data = row.Data;
                                }
                                if (string.IsNullOrEmpty(ora))
                                {
                                    ora = accertamento.DataRegistrazione.Value.ToString("HH:mm");
                                }

                                // The arguments are "NO" or "SI" from Risultato, the phone, the
                                // user's CodiceFiscale twice, the patient's CodiceFiscale, both
                                // dates, the result and the exam's code. Date and time are joined
                                // so that "12/03/2021" and "10:30" give "12-03-2021T10:30".
                                var esitoInvio = this.Provider.CYy7599LTt53jIM0Ik1(row.Risultato == "NOVAX" ? "NO" : "SI", row.Telefono, ((Beans.IPdsUser)this.User).CodiceFiscale, ((Beans.IPdsUser)this.User).CodiceFiscale, ((Beans.Interface.IPazienteBase)row.Paziente).CodiceFiscale, row.Data, accertamento.DataRegistrazione.Value.ToString("dd/MM/yyyy"), esito, data.Replace("/", "-") + "T" + ora, ((Beans.Interface.IPazienteBase)row.Paziente).Email, accertamento.CodiceAccertamento);

                                // On OK the row takes the returned service Id and becomes Inviato,
                                // and the PDF bytes in the reply are stored as an attachment
                                // linked to the exam.
                                if (esitoInvio.Esito == "OK")
                                {
                                    row.Id = esitoInvio.Id;
                                    row.StatoImg = Extractor.imageList1.Images[1];
                                    row.Stato = enStati.Inviato;
                                    row.StatoDescrizione = row.Stato.ToString();
                                    row.pdf = Extractor.imageList1.Images[12];
                                    row.InErrore = false;
                                    row.Errore = "";

                                    LinkRefertoToAccertamento(accertamento, esitoInvio.Referto, this.User.IdMw, row.Paziente.IdMw, esitoInvio.Id);
                                }
                                else

                                {
                                    // On failure the reply is shown as "Esito : Messaggio" and the
                                    // row stays Da_inviare, so a later Send tries it again.
                                    row.pdf = Extractor.imageList1.Images[16];
                                    row.StatoImg = Extractor.imageList1.Images[2];
                                    row.Errore = esitoInvio.Esito + " : " + esitoInvio.Messaggio;
                                    row.InErrore = true;
                                    daSalvare = true;
                                }
                            }
                            break;
                        case enStati.Da_eliminare:

                            // The delete call names the entry by the service Id stored in the row.
                            var esitoEliminazione = this.Provider.pEU7RPWjPs1i2fLNbbh(row.Id, ((Beans.IPdsUser)this.User).CodiceFiscale, ((Beans.IPdsUser)this.User).CodiceFiscale, ((Beans.Interface.IPazienteBase)row.Paziente).CodiceFiscale);

                            if (esitoEliminazione.Esito == "OK")
                            {

                                row.DaInviare = false;
                                row.StatoImg = Extractor.imageList1.Images[1];
                                row.Stato = enStati.Eliminato;
                                row.StatoDescrizione = row.Stato.ToString();

                                row.InErrore = false;
                                row.Errore = "";
                            }
                            else

                            {
                                row.StatoImg = Extractor.imageList1.Images[2];
                                row.Errore = esitoEliminazione.Esito + " : " + esitoEliminazione.Messaggio;
                                row.InErrore = true;
                                // A "404" reply counts as already deleted: the row becomes
                                // Eliminato and leaves the send list, yet its message is kept and
                                // the method still reports an error.
                                if (esitoEliminazione.Esito == "404")
                                {
                                    row.InErrore = false;
                                    row.Stato = enStati.Eliminato;
                                    row.DaInviare = false;
                                }
                                daSalvare = true;
                            }
                            break;
                        case enStati.Inviato:
                            // Non c'è nulla da fare...
                            break;
                    }
                    // Every processed row is saved, including Inviato rows that did nothing. An
                    // Eliminato state marks the stored entry as deleted.
                    this.SaveReferenceAttachment(row, accertamento);
                }
                catch (Exception ex)
                {
                    // Controllo se c'è stato un errore    
                    string message = ex.Message;
                    // Any message containing NODATA is replaced by a readable text.
                    if (message.Contains("NODATA"))
                    {
                        message = "Nessun dato recuperato dal Framework";
                    }


                    row.StatoImg = Extractor.imageList1.Images[2];
                    row.Errore = "Errore in trasmissione: " + message + "\nNel caso di errori anonimi provare a ritentare dopo qualche ora.";
                    row.InErrore = true;
                    daSalvare = true;

                    // Tento di aggiornare la tabella allegati 
                    this.SaveReferenceAttachment(row, accertamento);
                    // The row is saved even after an exception, so its error is kept in the
                    // attachment.
                    continue;
                }
            }

            return daSalvare;
        }


        /// <summary>
        /// Returns valorenormale from the first risultati row of the exam whose code is either the
        /// one given or the fixed code in the query. Returns an empty string when no row matches.
        /// </summary>
        public static string QueryFirstString(string codiceRisultato, string idAccertamento, DBConnectionParams connectionParams)
        {
            using (System.Data.Common.DbConnection connection = CreateMySqlConnection(connectionParams.ConnectionString()))
            {
                connection.Open();
                var query = "select valorenormale from risultati where (codicerisultato = @c or codicerisultato = '1066204689') and idaccertamento = @p";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    var codeParameter = command.CreateParameter();
                    codeParameter.ParameterName = "c";
                    codeParameter.Value = codiceRisultato;
                    command.Parameters.Add(codeParameter);
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "p";
                    parameter.Value = idAccertamento;
                    command.Parameters.Add(parameter);
                    // Prepare is called after both parameters are added.
                    command.Prepare();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The loop exits on its first row, so only one value is ever read.
                            return (string)reader["valorenormale"];
                        }
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// lineNumber starts at 1. Asking past the last line, or passing an empty text, gives null.
        /// </summary>
        public static string GetLine(string text, int lineNumber)
        {

            // A null text makes the StringReader constructor throw ArgumentNullException. ReadLine
            // splits on "\r\n", "\n" and "\r".
            int count = 0;
            using (StringReader reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    count++;
                    if (lineNumber.Equals(count))
                    {
                        return line;
                    }
                }
            }


            return null;

        }
        private static System.Data.Common.DbConnection CreateMySqlConnection(string connectionString)
        {
            // Resolves the factory by invariant name, which throws ArgumentException if that
            // provider is not registered. The connection is returned unopened, and the caller
            // opens it.
            var conn = System.Data.Common.DbProviderFactories.GetFactory("MySql.Data.MySqlClient").CreateConnection();
            conn.ConnectionString = connectionString;
            return conn;
        }


        /// <summary>
        /// Reads the patient's JSON attachment, adds or updates the entry for this row, and stores
        /// the whole document back. row.Paziente must not be null.
        /// </summary>
        internal void SaveReferenceAttachment(ExtractionResult row, Accertamento accertamento)
        {
            JsonGenericReference json = null;

            IAllegatiAdapter<Beans.Allegato> daImmagini = new AllegatiAdapter(Extractor.ConnectionParams);
            var allegato = daImmagini.GetAllegatoByID(row.Paziente.IdMw.IdStr, "MilleExtractor", 0, TipoAllegato.LINK);
            if (allegato != null)
            {
                json = JsonConvert.DeserializeObject<JsonGenericReference>(allegato.Testo, new JsonSerializerSettings { Error = (se, ev) => { ev.ErrorContext.Handled = true; } });

            }

            // Creo la chiave se non esiste
            if (json == null)
            {
                json = new JsonGenericReference();
                json.Data = new List<JsonGeneric>();

            }


            // Aggiungo
            // An entry without a service Id is told apart by its exam.
            Predicate<JsonGeneric> sameEntry = d => d.Id == row.Id && (!string.IsNullOrEmpty(row.Id) || d.MwId == (accertamento == null ? "" : accertamento.Id));
            // Example: row Id "X7" matches entries with Id "X7". A row with an empty Id matches
            // entries with the same Id value whose MwId equals the exam's Id.
            if (json.Data.FindAll(sameEntry).Count == 0)
            {
                // A new entry starts with ToBeDeleted and Deleted false, and MwId is "" when no
                // exam is given.
                json.Data.Add(new JsonGeneric()
                {
                    Deleted = false,
                    CheckData = row.Risultato,
                    Id = row.Id,
                    IdCustom = row.IdSecondario,

                    CustomData = row.Telefono,
                    PatientId = row.Paziente.IdMw.IdStr,
                    MwId = accertamento == null ? "" : accertamento.Id,
                    ToBeDeleted = false,
                    Error = row.Errore


                });
            }
            else
            {
                // Aggiorno
                foreach (JsonGeneric l in json.Data.FindAll(sameEntry))
                {
                    // With a null exam, IdCustom and Error are written before the MwId assignment
                    // throws, and the catch keeps those two changes.
                    try
                    {
                        l.IdCustom = row.IdSecondario;


                        l.Error = row.Errore;
                        l.MwId = accertamento.Id;
                    }
                    catch (Exception)
                    {

                    }


                    // A successful or 404 deletion clears the queue flag and sets Deleted on the
                    // matching entries.
                    if (row.Stato == enStati.Eliminato)
                    {
                        l.ToBeDeleted = false;
                        l.Deleted = true;
                    }

                }
            }



            // The serialized document is stored under the same id, page and type it was read from,
            // so GetReferenceByPatientId finds it on the next load.
            List<Beans.Allegato> allegati = new List<Beans.Allegato>() {
            new Beans.Allegato()
            {

                IdPazienteMw = ((Beans.Interface.IPazienteBase)row.Paziente).IdMw,
                IdMedico = this.User.IdMw,
                Id = "MilleExtractor",
                Testo = Newtonsoft.Json.JsonConvert.SerializeObject(json),
                DataInserimento = DateTime.Now,
                DataAggiornamento = DateTime.Now,
                Tipo = TipoAllegato.LINK,
                Pagina = 0,
                Riferimento = "MilleExtractor"
            } };



            daImmagini.Store(allegati, false);

        }
        /// <summary>
        /// Writes the report bytes to a temporary PDF and copies it into the images directory. It
        /// then stores a PDF attachment keyed by the exam Id and returns true on success.
        /// </summary>
        public bool LinkRefertoToAccertamento(Beans.Accertamento accertamento, byte[] referto, IIdMw userId, IIdMw patientId, string nre)
        {
            bool result = false;
            try
            {
                // The GUID gives each temporary file a distinct name.
                string filename = Path.Combine(Path.GetTempPath(), string.Format("Referto_{0}.pdf", Guid.NewGuid()));
                if (File.Exists(filename))
                    File.Delete(filename);
                File.WriteAllBytes(filename, referto);


                string dir = GenericUtils.GetDirImmagini();
                var fn = Path.GetFileName(filename);
                fn = Path.Combine(dir, fn);
                // The target name goes through Tools.GetUniqueFilename before File.Copy, which
                // does not overwrite an existing file.
                fn = Tools.GetUniqueFilename(fn);

                File.Copy(filename, fn);

                var allegato = new Beans.Allegato()
                {
                    IdPazienteMw = patientId,
                    IdMedico = userId,
                    Id = accertamento.Id,

                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Pagina = 0,

                    Riferimento = "MilleExtractor",
                    NomeFile = Path.GetFileName(fn),


                    FullPathName = fn,
                    NomeDirectory = dir,
                    Tipo = TipoAllegato.PDF,

                    Annotazione = "Esito Vaccinale",
                    Testo = null
                };
                new AllegatiAdapter(Extractor.ConnectionParams).Store(new List<Beans.Allegato>() { allegato }, true);

                result = true;
            }
            catch (Exception ex)
            {
                // Any failure, such as null report bytes or an I/O error, is shown to the user and
                // the method returns false.
                TopMostMessageBox.Show(ex.Message);

            }
            return result;
        }

        /// <summary>
        /// Adds eleven columns bound to ExtractionResult properties, sets the default date range
        /// and hides the vaccine selectors.
        /// </summary>
        public virtual void SetGUI()
        {
            DataGridViewColumn column = new DataGridViewImageColumn();
            column.DataPropertyName = "StatoImg";
            // Text and link columns take their Name as the header, and GridCellClick looks columns
            // up by that name.
            column.Name = "";
            column.Width = 50;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "N_p_t_e";
            column.Name = "N_p_t_e";
            column.Width = 70;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "Nome";
            column.Name = "Paziente";
            column.Width = 160;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "CodiceFiscale";
            column.Name = "Cod. Fiscale";
            column.Width = 120;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "Telefono";
            column.Name = "Telefono";
            column.Width = 120;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "DataNascita";
            column.Name = "Nascita";
            column.Width = 120;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "codiceAss";
            column.Name = "Cod.Ass";
            column.Width = 70;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "Data";
            column.Name = "Data Inv./eff";
            column.Width = 130;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewImageColumn();
            column.DataPropertyName = "pdf";
            column.Name = "Collegato";
            column.Width = 50;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewCheckBoxColumn();
            column.DataPropertyName = "DaInviare";
            column.Name = "Da Inv.";
            column.Width = 70;
            Extractor.resultsGrid.Columns.Add(column);


            column = new DataGridViewTextBoxColumn();
            column.DefaultCellStyle.ForeColor = Color.Red;
            column.DataPropertyName = "Errore";
            column.Name = "Note";
            column.Width = 300;
            Extractor.resultsGrid.Columns.Add(column);


            // The default range runs from the first day of the current month to now.
            Extractor.fromDatePicker.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            Extractor.toDatePicker.Value = DateTime.Now;
            Extractor.Text = "COVID 19";
            Extractor.chkInfluenza.Visible = false;
            Extractor.chkPneumo.Visible = false;
            Extractor.chkZoster.Visible = false;
            Extractor.chkCovid.Visible = false;
            Extractor.lblVaccino.Visible = false;

        }

        /// <summary>
        /// Crea il file html da stampare ( qui dentro ho implementato tutti gli algoritmi di stampa )
        /// </summary>
        /// <param name="htmlPage">stringa che rappresenta il file html</param>
        /// <returns></returns>
        public string Stampa(out string htmlPage)
        {
            // The outer handler turns any failure into empty results.
            try
            {
                // htmlPage is set first because an out parameter must be assigned on every return
                // path.
                htmlPage = string.Empty;
                Cursor.Current = Cursors.WaitCursor;
                if (this.Rows.Count == 0)
                {
                    TopMostMessageBox.Show("Non ci sono dati da stampare", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return "";
                }


                try
                {
                    string htmlTrs = "<tbody>";

                    List<string> righe = new List<string>();


                    string htmlTitle = "<div class='titolo'>" + ((IPdsUser)this.User).Cognome + " " + ((IPdsUser)this.User).Nome + " dal " + Extractor.fromDatePicker.Value.ToShortDateString() + "  al " + Extractor.toDatePicker.Value.ToShortDateString() + " - Data estrazione : " + DateTime.Now.ToShortDateString() + " </div>";


                    foreach (ExtractionResult row in this.Rows)
                    {
                        bool daInviare = row.DaInviare;

                        // Unsent rows show "DaInviare" in the first cell. Sent rows show their Id,
                        // followed by IdSecondario in brackets when it has more than one
                        // character.
                        righe.Add(
                        "<tr>" +
                        "<td>" + (!daInviare ? row.Id + (row != null && row.IdSecondario?.Length > 1 ? " (" + row?.IdSecondario + ") " : "") : "DaInviare") + "</td>" +
                        "<td>" + row.Nome + "</td>" +
                        "<td>" + row.CodiceFiscale + "</td>" +
                        "<td>" + row.Telefono + "</td>" +
                        "<td>" + row.Risultato + "</td>" + "</tr>");


                    }

                    if (righe.Count == 0)
                    {
                        TopMostMessageBox.Show("Non ci sono vaccinazioni da stampare per questo periodo", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "";
                    }

                    // The total counts every row in Rows.
                    var htmlContaTotVax = "Totale Vaccinazioni trovate " + this.Rows.Count;

                    // Rows sort by their whole HTML text with the default culture-aware comparer,
                    // so the first cell decides. "A12…" comes before "DaInviare…". The count check
                    // above keeps Aggregate, which has no seed, away from an empty list.
                    var htmlTrs2 = righe.OrderBy(o => o).Aggregate((o, i) => o + i);


                    htmlPage =

                    "<style>.titolo{font-family: 'Open Sans', 'HelveticaNeue', 'Helvetica Neue', Helvetica, Arial, sans-serif;font-size:14px;text-align:left;}" +
                    ".tableNewLoo{width100 % ;border-collapse:collapse;font-size:11px;text-align:left;}" +
                    "td.titleCell{background-color:#eee;color:#000000;text-align:left;}" +
                    "tr{page-break-inside:avoid;}" +
                    "th{border-style:solid;border-width:1px;border-color:#e0e0e0;}" +
                    "tbody th{text-align:left;font-size:14px;}" +
                    "tbody{font-weight: bold;font-family:sans-serif;}" +
                    "thead{display:table-header-group;}</style>" +

                    "<table > " + htmlTrs +
                    "<tr> " +
                    "<td class='titleCell'  colspan='5'> " + htmlTitle + " </td> " +
                    "</tr>" +

                    "<tr> " +
                    "<th ' style='background-color:#ddd;width:60px;text-align:left'>Cod.Pren.  </th> " +
                    "<th ' style='background-color:#ddd;width:60px;text-align:left'>    Cognome  </th> " +
                    "<th ' style='background-color:#ddd;width:200px;text-align:left'>   Codice fiscale  </th> " +
                    "<th ' style='background-color:#ddd;width:150px;text-align:left'>        Telefono  </th> " +
                    "<th ' style='background-color:#ddd;width:150px;text-align:left'>        Esito  </th> " +
                    "</tr>" +

                    htmlTrs2 + "</tbody>" + "<tfoot>" + htmlContaTotVax + " </tfoot></table>";
                }
                catch (Exception ex)
                {

                    throw ex;
                }



                // The returned text is the generation stamp; the HTML itself comes back through
                // htmlPage.
                return "Data generazione documento : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }
            catch (Exception)
            {
                // On any error both results are empty.
                htmlPage = "";
                return "";
            }
            finally
            {
                // The cursor is restored on every exit path, including the early returns.
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Returns a fixed retrieval mode.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.SingleAndAll;
        }

        /// <summary>
        /// Does nothing after a send, and the value passed in is ignored.
        /// </summary>
        public void PostSend(bool value)
        {
        }


    }
}
