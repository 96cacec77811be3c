/*
 * Builds a grid of patients' mobile and email contacts, lets the user pick between the patient's
 * own addresses and those of linked relatives, and sends each chosen pair to a REST contacts
 * service with a bearer token. Init reads the service credentials and opens the database session.
 * SetGUI lays out the grid and starts an extraction as soon as the form shows. ExtractAndShowData
 * has LoadContacts turn patient records into ContactsView rows in the shared items list, and Send
 * posts the rows marked to send. Each send's outcome is written back to a per-patient JSON
 * attachment, which LoadContacts reads on the next extraction to show the row as sent and restore
 * the chosen addresses and owners. After sending and on close, a sync row is queued when sync is
 * enabled for the user.
 */
using Batching;
using Loading;
using PatientRegistration;
using MilleBridge.Adapter;
using System.Xml.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Millennium.Millewin.Contract;
using MilleBridge.Adapter.Interface;
using Beans;
using Utility;
using MilleBridge;
using RestSharp;
using MilleExtractor.Plugin.RenroviaDatiContattoSSR;
using DAO.Millewin;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using static DAO.Millewin.DaoTools;
using System.Text.RegularExpressions;
using Utility.Tools;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using Newtonsoft.Json;


namespace Vaccination.Extraction
{
    /// <summary>
    /// Implements the extractor contract driven by frmExtractor. One instance holds the grid rows,
    /// the service token and the database session for the current user.
    /// </summary>
    class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Built in Init from the form's connection parameters and used to look up linked people
        /// when candidate address lists are built.
        /// </summary>
        private IPatientAdapter<IPaziente> patientAdapter;
        private Dictionary<string, Contact> mailContacts = new Dictionary<string, Contact>();
        private Dictionary<string, Contact> mobileContacts = new Dictionary<string, Contact>();
        /// <summary>
        /// Host window whose grid, buttons, labels and image list are set directly. It is assigned
        /// in Init, so Init must run before SetGUI or any other member.
        /// </summary>
        private frmExtractor form;
        private IIdentityFinder finder = null!;
        /// <summary>
        /// Supplies the doctor id for queries and sync, the doctor tax code sent with each contact,
        /// and the names shown on the printout.
        /// </summary>
        private IUser currentUser;
        /// <summary>
        /// Rows behind the grid. They are rebuilt on each extraction and read by Send, Stampa and
        /// the sort in ExtractAndShowData.
        /// </summary>
        private List<ContactsView> items = new List<ContactsView>();
        /// <summary>
        /// Opened in Init, closed when the form closes and again in the finalizer.
        /// </summary>
        private IMillewin millewin = new DAO.Millewin.Millewin();
        /// <summary>
        /// Created and first fetched in Init. SendContact calls Get on it again for every request
        /// header.
        /// </summary>
        private TokenJwt token;
        /// <summary>
        /// Set to true when Send starts and back to false when Send returns normally.
        /// </summary>
        private bool isSending = false;

        /// <summary>
        /// Each of its seven entries maps a key to an identical string.
        /// </summary>
        public static Dictionary<string, string> LookupTable = new Dictionary<string, string>()
        {
            {"mrossi","mrossi" },
            {"lbianchi", "lbianchi" },
            {"gverdi","gverdi" },
            {"aneri","aneri" },
            {"cgialli","cgialli" },
            {"pmarrone","pmarrone" },
            {"sviola","sviola" }};

        /// <summary>
        /// Must run first. It stores the user and the form, builds the patient adapter, prepares
        /// the service token and opens the database session that later members use.
        /// </summary>
        public void Init(IUser user, frmExtractor frm)
        {
            currentUser = user;
            form = frm;
            patientAdapter = new PazienteAdapter(form.ConnectionParams);

            try
            {
                // Both credentials come from the region settings. An empty or missing value falls
                // back to a fixed built-in value below.
                string clientId = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("ELISABETTA", "ClientId", "");
                string secret = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("ELISABETTA", "Secret", "");

                if (string.IsNullOrEmpty(clientId))
                {
                    clientId = "<CLIENT_ID>";
                }

                if (string.IsNullOrEmpty(secret))
                {
                    secret = "<CLIENT_SECRET>";
                }

                // Get is called once here, so a token is obtained up front. Any exception while
                // reading the settings or fetching the token is caught and ignored, and Init still
                // goes on to connect.
                token = new TokenJwt(clientId, secret);
                token.Get();

            }
            catch (System.Exception)
            {
            }


            // The session opens with the user's own name and password, whether or not the token
            // step succeeded.
            millewin.Connetti("ELISABETTA", string.Empty, currentUser.Username, currentUser.Password, null);

        }

        /// <summary>
        /// Closes the session when the object is collected, in addition to the close done in
        /// Form_FormClosed.
        /// </summary>
        ~ImmunizationExtractor()
        {
            millewin.Disconnetti();
        }


        /// <summary>
        /// Lays out the grid columns, hooks the form events, and hides the date range, vaccine and
        /// online-only controls.
        /// </summary>
        public void SetGUI()
        {
            // Each column binds by DataPropertyName to a ContactsView property. This first one
            // shows the status image, and its empty name leaves the header blank.
            DataGridViewColumn col1 = new DataGridViewImageColumn();
            col1.DataPropertyName = "StatoImg";
            col1.Name = "";
            col1.Width = 50;

            form.resultsGrid.Columns.Add(col1);

            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = "Id";
            col1.Name = "Id";
            col1.Width = 160;

            form.resultsGrid.Columns.Add(col1);

            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = "Nome";
            col1.Name = "Nome";
            col1.Width = 120;

            form.resultsGrid.Columns.Add(col1);

            // Link columns render the tax code, mobile and email as clickable text. GridCellClick
            // edits the mobile and email cells, and acts on the tax code cell only when
            // chkOnlyOnline is checked.
            col1 = new DataGridViewLinkColumn();
            col1.DataPropertyName = "CodiceFiscale";
            col1.Name = "CodiceFiscale";
            col1.Width = 200;
            col1.ReadOnly = true;

            form.resultsGrid.Columns.Add(col1);

            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = "DataNascita";
            col1.Name = "DataNascita";
            col1.HeaderText = "Data di nascita";
            col1.Width = 100;

            form.resultsGrid.Columns.Add(col1);

            col1 = new DataGridViewLinkColumn();
            col1.DataPropertyName = "Cellulare";
            col1.Name = "Cellulare";
            col1.Width = 200;
            col1.ReadOnly = true;
            col1.Visible = true;

            form.resultsGrid.Columns.Add(col1);


            // Headed 'Contatto', this column shows who owns the mobile number: 'Proprio' for the
            // patient, or the relative role picked in GridCellClick.
            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = "ProprietarioCellulare";
            col1.Name = "ProprietarioCellulare";
            col1.HeaderText = "Contatto";
            col1.Width = 100;

            form.resultsGrid.Columns.Add(col1);

            // Two columns bind to Email under the same name: a narrow text one and a wider link
            // one. Both match the 'email' name check in GridCellClick.
            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = "Email";
            col1.Name = "Email";
            col1.Width = 70;

            form.resultsGrid.Columns.Add(col1);

            col1 = new DataGridViewLinkColumn();
            col1.DataPropertyName = "Email";
            col1.Name = "Email";
            col1.Width = 120;

            form.resultsGrid.Columns.Add(col1);

            // Binds DaInviare, the flag Send filters on, so the user can include or leave out a
            // row by hand.
            col1 = new DataGridViewCheckBoxColumn();
            col1.DataPropertyName = "DaInviare";
            col1.Name = "DaInviare";
            col1.HeaderText = "Da inviare";
            col1.Width = 70;

            form.resultsGrid.Columns.Add(col1);

            col1 = new DataGridViewTextBoxColumn();
            // Errors show in red in a wide column. The wrap mode and row auto-size set below keep
            // long messages readable.
            col1.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            col1.DataPropertyName = "Errore";
            col1.Name = "Errore";
            col1.Width = 450;
            form.resultsGrid.Columns.Add(col1);



            // A double-click on a row offers to rerun the extraction for that patient. Closing the
            // form queues a sync and closes the session.
            form.resultsGrid.CellDoubleClick += ResultsGrid_CellDoubleClick;
            form.FormClosed += Form_FormClosed;

            form.fromDatePicker.Visible = false;
            form.toDatePicker.Visible = false;
            form.lDataDa.Visible = false;
            form.lblAl.Visible = false;
            form.lblVaccino.Visible = false;
            form.Text = "Estrai dati di contatto";

            form.chkZoster.Checked = false;
            form.chkCovid.Checked = false;
            form.chkZoster.Visible = false;
            form.chkCovid.Visible = false;
            form.chkInfluenza.Visible = false;
            form.chkPneumo.Visible = false;

            form.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            form.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            form.msgError = "Errore";

            form.chkOnlyOnline.Visible = false;
            form.lblTotali.Text = "";

            // Shown starts an extraction as soon as the window appears, so the grid fills without
            // a button press.
            form.Shown += Form_Shown;
        }

        private void Form_Shown(object? sender, EventArgs e)
        {
            // Passing null sender and event args runs the same path as a click on the extract
            // button.
            form.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// Queues a new sync row for the doctor when sync is enabled, then closes the database
        /// session if it exists.
        /// </summary>
        private void Form_FormClosed(object? sender, FormClosedEventArgs e)
        {


            if (IsSyncEnabled())
            {

                // The DAO is disposed by the using block right after its one row is added.
                using (SyncQueueDao dao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    dao.AddRowForNewSync(currentUser.IdMw);
                }

            }

            if (millewin != null)
            {
                millewin.Disconnetti();
            }


        }

        private void ResultsGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Acts only when a process whose name contains 'millewin' is running and the click is
            // on a data row. RowIndex is -1 for the header row.
            if (IsProcessRunning("millewin") && millewin != null && e.RowIndex >= 0)
            {                
                AskAndLoadPatient();                
            }
        }

        /// <summary>
        /// Case-insensitive substring match over every running process, so the name also matches
        /// any longer process name containing it. Returns false when none match.
        /// </summary>
        internal static bool IsProcessRunning(string processName)
        {
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
            {
                if (process.ProcessName.ToLower().Contains(processName.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds items and rebinds the grid. With chkOnlyOnline unchecked, both dates must be
        /// non-null because their Value is read. The time of day is dropped, so a value at 15:30
        /// becomes midnight of the same day.
        /// </summary>
        public void ExtractAndShowData(DateTime? dalle, DateTime? alle)
        {
            if (!form.chkOnlyOnline.Checked)
            {
                DateTime from = new DateTime(dalle!.Value.Year, dalle.Value.Month, dalle.Value.Day);
                DateTime to = new DateTime(alle!.Value.Year, alle.Value.Month, alle.Value.Day);

                // A new repository is made on each extraction, so identities from an earlier run
                // are not carried over. LoadContacts clears items before filling them from it.
                finder = new PatientRepository();    

                finder.FindIdentities(form.SelectedPatient, currentUser, from, to);

                LoadContacts(finder);

                // A separate connection, opened from the storage's provider factory, lists the
                // immunization attachments. It is disposed before the rows are sorted.
                using (MilleDbStorage md = new MilleDbStorage(form.ConnectionParams))
                {
                    DbProviderFactory fct = md.ProviderFactory;

                    using (DbConnection cnn = form.CreateConnection(fct, form.ConnectionParams))
                    {
                        using (DbCommand cmd = cnn.CreateCommand())
                        {
                            // Lists this doctor's patients that have an attachment of the
                            // immunization category. Single quotes in the doctor id are doubled,
                            // so the value stays one SQL string literal.
                            cmd.CommandText = "select id_paziente from dbo.allegato where id_medico = '" + currentUser.IdMw.IdStr.Replace("'", "''") + "' and tipo_allegato = '" + MilleExtractor.JsonImmunization.CATEGORY + "'";

                            using (DbDataReader sqlRead = cmd.ExecuteReader())
                            {

                                while (sqlRead.Read())
                                {
                                    JsonReference? report = null;
                                    // The attachment is read per listed patient. Its JSON is
                                    // parsed with an error handler that marks every error handled,
                                    // so malformed text yields a partial object or null instead of
                                    // an exception.
                                    Beans.Allegato alg = ((IAllegatiAdapter<Beans.Allegato>)new AllegatiAdapter(form.ConnectionParams)).GetAllegatoByID(sqlRead[0].ToString(), JsonImmunization.CATEGORY, 0, TipoAllegato.TestoLibero);
                                    if (alg != null)
                                    {
                                        report = JsonConvert.DeserializeObject<JsonReference>(alg.Testo, new JsonSerializerSettings
                                        {
                                            Error = (se, ev) =>
                                            {
                                                ev.ErrorContext.Handled = true;
                                            }
                                        });
                                    }
                                    // A patient without a readable attachment adds no rows.
                                    if (report?.Data == null)
                                    {
                                        continue;
                                    }
                                    // Only immunizations flagged ToBeDeleted and carrying an id
                                    // become rows. Each uses the immunization id as Id, status
                                    // image 3, the state 'Da Eliminare' and DaInviare true, and is
                                    // appended after the contact rows.
                                    foreach (JsonImmunization imm in report.Data.FindAll(d => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId)))
                                    {
                                        // The patient lookup sits inside the inner loop, so it
                                        // runs once for each matching immunization of the same
                                        // patient.
                                        var pz = form.GetPatientAdapter().GetPatientFromId(sqlRead[0].ToString());

                                        items.Add(new ContactsView
                                        {
                                            StatoImg = form.imageList1.Images[3],
                                            Dettaglio = null,
                                            Nome = pz.Cognome + " " + pz.Nome,
                                            CodiceFiscale = pz.CodiceFiscale,
                                            Id = imm.ImmunizationId,
                                            Stato = "Da Eliminare",
                                            DaInviare = true,
                                            Elimina = form.imageList1.Images[14],
                                            InErrore = false,
                                            Paziente = pz,
                                        });

                                    }

                                }

                            }
                        }
                    }

                }
            }
            else
            {
                // In the online-only path the grid is emptied and rebound with no new rows, so the
                // totals below come out as zero.
                form.ResultsBindingSource.Clear();
                form.ResultsBindingSource.ResumeBinding();

                items.Clear();

                form.resultsGrid.DataSource = form.ResultsBindingSource;
            }

            //Ordinamento tabella

            items = items

                .OrderByDescending(ord => ord.InErrore)
                .ThenByDescending(ord => ord.StatoContatto == enStati.Da_aggiornare)
                .ThenByDescending(ord => ord.DaInviare)
                .ThenBy(ord => ord.Nome)
                .ToList();

            // The sort just above puts rows in error first, then rows whose StatoContatto is
            // Da_aggiornare, then rows to send, then the rest by name. For example, an error row
            // named 'Z' comes before a clean row named 'A'.
            form.ResultsBindingSource.DataSource = items;

            // Send and print are enabled only when there is at least one row.
            form.btnSend.Enabled = items.Count > 0;
            // The three counts are all rows, rows with a non-empty Id, and rows with an empty Id,
            // in that order.
            form.lblTotali.Text = string.Format("Totale pazienti: {0} - Da inviare: {1} - Inviati: {2}", items.Count().ToString(), items.Count(v => !string.IsNullOrEmpty(v.Id)), items.Count(v => string.IsNullOrEmpty(v.Id)));

            form.btnStampa.Enabled = items.Count > 0;

        }

        /// <summary>
        /// Clears items and rebinds the grid. It then builds one ContactsView per patient record
        /// that has a tax code, combining registry data with the JSON reference saved by an earlier
        /// send.
        /// </summary>
        private void LoadContacts(IIdentityFinder identityFinder)
        {
            int i = 0;

            form.ResultsBindingSource.Clear();
            form.ResultsBindingSource.ResumeBinding();

            items.Clear();

            form.resultsGrid.DataSource = form.ResultsBindingSource;

          
            // GetItems returns plain objects. Only those that are a List<PatientRecord> are read;
            // any other object is passed over.
            foreach (object obj in identityFinder.GetItems())
            {

                if (obj is List<PatientRecord>)
                {
                    foreach (PatientRecord record in (List<PatientRecord>)obj)
                    {
                        try
                        {
                            // A record without a tax code gets no row, since the tax code is the
                            // patient key sent to the service.
                            if (string.IsNullOrEmpty(record.CodiceFiscale))
                            {
                                continue;
                            }

                            int img = 0;
                            bool isErr = false;

                            //Se paziente elaborato

                            JsonGenericReference? report = null;
                            // This attachment holds what SaveContactReference stored: the service
                            // id, the last error and the chosen contacts.
                            Beans.Allegato alg = ((IAllegatiAdapter<Beans.Allegato>)new AllegatiAdapter(form.ConnectionParams)).GetAllegatoByID(record.GetPatient().IdStr, JsonGenericReference.CATEGORY, 0, TipoAllegato.TestoLibero);
                            if (alg != null)
                            {
                                report = JsonConvert.DeserializeObject<JsonGenericReference>(alg.Testo, new JsonSerializerSettings
                                {
                                    Error = (se, ev) =>
                                    {
                                        ev.ErrorContext.Handled = true;
                                    }
                                });
                            }


                            // Only the first entry is read, the same entry SaveContactReference
                            // writes.
                            JsonGeneric? json = report?.Data?.FirstOrDefault();

                            // A stored service id means the contact was sent before, and the row
                            // shows Inviato. Without one the row is Da_inviare. No other state is
                            // set here.
                            enStati stato = string.IsNullOrEmpty(json?.IdCustom) ? enStati.Da_inviare : enStati.Inviato;

                            // A row starts marked to send when no service id is stored.
                            bool dainviare = string.IsNullOrEmpty(json?.IdCustom) || stato == enStati.Da_aggiornare;

                            // The last stored error is shown again until a later save overwrites
                            // it.
                            string error = json?.Error!;

                            string statName = stato.ToString();
                            
                            string cellulare = record.Cellulare;
                            // Every character except '+' and digits is stripped, so '+39 333-123
                            // 4567' becomes '+393331234567'. A null registry value makes
                            // Regex.Replace throw, and the catch below reports it.
                            cellulare = Regex.Replace(cellulare, "[^+0-9]", "");


                            string email = record.Email;
                            string proprCellulare = "Proprio";
                            string proprEmail = "Proprio";

                            // For a row already sent, the saved CustomData replaces the registry
                            // values, so the grid shows the addresses and owners chosen at send
                            // time.
                            if (!string.IsNullOrEmpty(json?.IdCustom))
                            {
                                if (!string.IsNullOrEmpty(json?.CustomData))
                                {
                                    // The format is mobile|email|mobile owner|email owner, as
                                    // written by SaveContactReference. Missing trailing parts keep
                                    // the defaults, so '3331234567|x|madre' leaves the email owner
                                    // as 'Proprio'.
                                    string[] contacts = json?.CustomData.Split(new char[] { '|' })!;
                                    cellulare = contacts.Length >= 1 ? contacts[0] : cellulare;
                                    email = contacts.Length > 1 ? contacts[1] : email;
                                    proprCellulare = contacts.Length > 2 ? contacts[2] : proprCellulare;
                                    proprEmail = contacts.Length > 3 ? contacts[3] : proprEmail;
                                }

                            }

                            //Se non ha ne email ne cellulare
                            if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(cellulare))
                            {
                                // The three checks are mutually exclusive, so at most one message
                                // is set. A row needs both an email and a mobile to stay marked
                                // for sending.
                                error = "Il paziente non ha email né cellulare";
                                dainviare = false;
                                isErr = true;
                            }

                            //Se non ha email ma cellulare
                            if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(cellulare))
                            {
                                error = "Il paziente non ha email";
                                dainviare = false;
                                isErr = true;
                            }

                            //Se non ha cellulare ma email
                            if (!string.IsNullOrEmpty(email) && string.IsNullOrEmpty(cellulare))
                            {
                                error = "Il paziente non ha cellulare";
                                dainviare = false;
                                isErr = true;
                            }
                                   
                                  
                            // Missing addresses show as fixed placeholder texts, which SendContact
                            // and GridCellClick turn back into empty strings. Image 0 marks a row
                            // still to send and image 1 a row already sent. Padre, Madre, Tutore,
                            // Tutore2 and CareGiver hold the record's relative, guardian,
                            // referral, insurer and sponsor links, which the candidate lists read
                            // later.
                            ContactsView view = new ContactsView
                            {
                                StatoImg = stato == enStati.Da_inviare ? form.imageList1.Images[img] : form.imageList1.Images[1],
                                Dettaglio = form.imageList1.Images[4],
                                Nome = record.Cognome + " " + record.Nome,
                                CodiceFiscale = record.CodiceFiscale,
                                Id = json?.IdCustom,
                                Stato = statName,
                                DaInviare = dainviare,
                                Elimina = form.imageList1.Images[14],
                                InErrore = isErr,
                                Errore = error,
                                Cellulare = string.IsNullOrEmpty(cellulare) ? "Cellulare non disponibile" : cellulare,
                                Email = string.IsNullOrEmpty(email) ? "Email non disponibile" : email,
                                ProprietarioCellulare = proprCellulare,
                                ProprietarioEmail = proprEmail,
                                Padre = record.GetRelative(),
                                Madre = record.GetGuardian(),
                                Tutore = record.GetReferral(),
                                Tutore2 = record.GetInsurer(),
                                CareGiver = record.GetSponsor(),
                                PatientId = record.GetPatient().IdEsa,
                                DataNascita = record.DataNascita,
                            };


                            // Only rows that have not been sent are checked for competing
                            // addresses.
                            if (string.IsNullOrEmpty(json?.IdCustom))
                            {
                                //Minorenne con un genitore collegato, oppure paziente con tutore o caregiver collegato:
                                //verifica quanti contatti sono disponibili
                                if (((GetAgeInYears(record.DataNascita) < 18)
                                    && (!string.IsNullOrEmpty(record.GetRelative()?.IdEsa) || !string.IsNullOrEmpty(record.GetGuardian()?.IdEsa))
                                    || !string.IsNullOrEmpty(record.GetReferral()?.IdEsa) || !string.IsNullOrEmpty(record.GetInsurer()?.IdEsa) || !string.IsNullOrEmpty(record.GetSponsor()?.IdEsa)))
                                {
                                    // The condition reads as (under 18 and a parent linked) or any
                                    // of the other three links set. An adult with a linked
                                    // caregiver is checked, while an adult with only a linked
                                    // parent is not. The patient's own registry email and mobile
                                    // seed the first candidate.
                                    Dictionary<ContactAddressType, string> contactAddressesMailContacts = new Dictionary<ContactAddressType, string>();
                                    contactAddressesMailContacts.Add(ContactAddressType.userMail, record.Email);

                                    var allMailContacts = GetContactsForEmail(patientAdapter, view, contactAddressesMailContacts);

                                    Dictionary<ContactAddressType, string> contactAddressesMobileContacts = new Dictionary<ContactAddressType, string>();
                                    contactAddressesMobileContacts.Add(ContactAddressType.mobilePhoneNumber, record.Cellulare);

                                    var allMobileContacts = GetContactsForSMS(patientAdapter, view, contactAddressesMobileContacts);

                                    //Se più di una email o sms lo metto in errore
                                    if (allMailContacts.Count > 1 || allMobileContacts.Count > 1)
                                    {
                                        // Each list always holds the patient's own entry, so a
                                        // count above 1 means a linked person also has an address.
                                        // The row is then emptied of addresses, unmarked and
                                        // flagged. Picking an address in GridCellClick marks it
                                        // for sending again.
                                        view.Email = "Email non disponibile";
                                        view.Cellulare = "Cellulare non disponibile";
                                        view.Errore = "Questo paziente ha più contatti presenti nell'anagrafe Miliary";
                                        view.ProprietarioCellulare = string.Empty;
                                        view.ProprietarioEmail = string.Empty;
                                        view.DaInviare = false;
                                        view.InErrore = true;
                                    }
                                }
                            }



                            // A record adds a row only if nothing above threw.
                            items.Add(view);

                            i++;

                        }
                        catch (Exception ex)
                        {
                            // A failure on one record is shown in a message box, and that record
                            // gets no row. The loop goes on with the next record.
                            Utility.TopMostMessageBox.Show(ex.Message);
                        }

                    }
                }
            }


        }

        /// <summary>
        /// Sends every row marked DaInviare, one at a time. Returns true if any row failed, and
        /// false when all succeeded or none were marked.
        /// </summary>
        public bool Send()
        {
            bool isErr = false;
            isSending = true;

            // FindAll copies the marked rows into a new list before the loop, so flag changes made
            // while sending do not change which rows are visited.
            foreach (ContactsView row in items.FindAll(v => v.DaInviare))
            {
                try
                {
                    // DoEvents lets the window repaint and handle input between rows while the
                    // loop runs on the UI thread.
                    Application.DoEvents();

                    // id starts as the stored service id and is replaced by whatever SendContact
                    // returns.
                    string id = row.Id;

                    string note = "NoteA";

                    // The mobile owner's role becomes a note code. 'padre' and 'madre' give NoteB;
                    // 'tutore', 'tutore2' and 'caregiver' give NoteC; anything else, 'Proprio'
                    // included, gives NoteA. ToLower lets the role 'CareGiver' from the candidate
                    // lists match.
                    switch (row.ProprietarioCellulare.ToLower())
                    {
                        case "padre":
                        case "madre":
                            note = "NoteB";
                            break;

                        case "tutore":
                        case "tutore2":
                        case "caregiver":
                            note = "NoteC";
                            break;

                        default:
                            note = "NoteA";
                            break;
                    }

                    string nota = "NoteA";
                    // The same mapping, applied to the email owner.
                    switch (row.ProprietarioEmail.ToLower())
                    {
                        case "padre":
                        case "madre":
                            nota = "NoteB";
                            break;

                        case "tutore":
                        case "tutore2":
                        case "caregiver":
                            nota = "NoteC";
                            break;

                        default:
                            nota = "NoteA";
                            break;
                    }



                    switch (row.StatoContatto)
                    {


                        case enStati.Da_inviare:
                            try
                            {
                                // A new contact is sent with the row's own id, normally empty, so
                                // SendContact uses POST.
                                id = SendContact(id, row.CodiceFiscale, currentUser.CodiceFiscale, row.Email!, row.Cellulare!, note, nota);
                            }
                            catch (Exception ex)
                            {
                                // When the service reports a duplicate, the send is repeated with
                                // the id 'PATCH', which is non-empty and so makes SendContact use
                                // PUT. Any other error goes to the row-level catch.
                                if (ex.Message.Contains("Duplicate entry"))
                                {
                                    id = SendContact("PATCH", row.CodiceFiscale, currentUser.CodiceFiscale, row.Email!, row.Cellulare!, note, nota);
                                }
                                else
                                {
                                    throw ex;
                                }

                            }
                            break;
                        case enStati.Da_aggiornare:

                            // An update sends the stored id, so PUT is used.
                            id = SendContact(id, row.CodiceFiscale, currentUser.CodiceFiscale, row.Email!, row.Cellulare!, note, nota);

                            break;
                        // Rows to delete or already sent make no call. id keeps row.Id, so a row
                        // with an id is saved again below and a row without one counts as a
                        // failure.
                        case enStati.Da_eliminare:
                            break;
                        case enStati.Inviato:
                            break;
                    }



                    // A non-empty id means success: the row's error is cleared and the id is saved
                    // in the patient's reference attachment.
                    if (!string.IsNullOrEmpty(id))
                    {
                        row.InErrore = false;
                        row.Errore = "";
                        SaveContactReference(row, id, false);
                    }
                    else
                    {
                        isErr = true;
                    }

                }
                catch (Exception ex)
                {
                    // A failure is recorded on the row and saved with an empty id.
                    // SaveContactReference then keeps any id stored earlier and updates only the
                    // error and the contacts.
                    row.InErrore = true;
                    row.Errore = ex.Message;

                    SaveContactReference(row, "", false);

                    isErr = true;

                }

                // Optional pause between rows, in milliseconds. It is parsed as Int16, so a value
                // above 32767 or a non-numeric value throws outside the row's try and ends Send.
                string waitTimeSync = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("ELISABETTA", "WaitTimeSync");

                if (!string.IsNullOrEmpty(waitTimeSync))
                {
                    Thread.Sleep(Convert.ToInt16(waitTimeSync));
                }

            }

            // After the loop ends, one sync row is queued for the doctor when sync is enabled.
            if (IsSyncEnabled())
            {

                using (SyncQueueDao dao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    dao.AddRowForNewSync(currentUser.IdMw);
                }

            }

            isSending = false;
            return isErr;
        }

        /// <summary>
        /// SYNC_FORCE is read as a bool, and a missing or unparsable value counts as false. The
        /// storage then decides for this doctor's id.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (MilleDbStorage connector = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool isForce;

                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation(string.Empty, "SYNC_FORCE"), out isForce ))
                {
                    isForce = false;
                }

                return connector.IsSyncEnabled(currentUser.IdMw.IdStr, isForce);

            }
        }





        /// <summary>
        /// Creates or updates one contact on the service and returns the id from the response. It
        /// throws with the service's detail text, or a generic message, when no id comes back. The
        /// proprCellulare and proprEmail parameters receive the note codes chosen in Send.
        /// </summary>
        public string SendContact(string id, string cf, string codiceFiscaleMedico, string email, string cell, string proprCellulare, string proprEmail)
        {

            // These settings are process-wide, so they apply to every later HTTPS request. The
            // callback accepts a server certificate only when there are no policy errors.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;


            // The base URL comes from the region settings, with a fixed fallback when the value is
            // empty.
            string urlSSR = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("ELISABETTA", "SSR", "");

            if (string.IsNullOrEmpty(urlSSR))
            {
                urlSSR = "https://contatti.example:9088/api";

            }


            // Each owner is sent as an object whose only field, id, holds the note code.
            ContattoRequest contatto = new ContattoRequest
            {
                codice_fiscale = cf,
                codice_fiscale_medico = codiceFiscaleMedico,
                // the placeholder of a missing address is not an address
                email = email == "Email non disponibile" ? "" : email,
                mobile = cell == "Cellulare non disponibile" ? "" : cell,
                proprietario_cellulare = new ProprietarioCellulare { id = proprCellulare },
                proprietario_email = new ProprietarioEmail { id = proprEmail }
            };


            RestClient client = new RestClient();
            client.Options.BaseUrl = new Uri(urlSSR);
            RestRequest request = new RestRequest();

            // POST creates when there is no id. Any non-empty id, 'PATCH' from Send included,
            // selects PUT, and the id is placed in neither the URL nor the body.
            if (string.IsNullOrEmpty(id))
            {
                request.Method = Method.Post;
            }
            else
            {
                request.Method = Method.Put;
            }



            request.Resource = "/contatti";
            // The token's Get is called for each request. The body goes as JSON under a vendor
            // media type.
            request.AddHeader("Authorization", "Bearer " + token.Get());
            request.AddJsonBody(contatto, "application/vnd.renrovia.sanita.prestazioni.it.v1.1.0+json");

            // The request body and the response text are written to the debug log before and after
            // the call.
            ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(contatto));

            var response = client.Execute(request);
            // A null content makes the Contains call below throw a NullReferenceException, which
            // the row catch in Send records as an error.
            string content = response!.Content!;

            ManagerProxy.getInstance().DebugLogManager.LogResponse(content);


            // Responses are told apart by substring. Text containing '"id"' counts as success and
            // its id is returned. Otherwise, text containing 'title' is read as an error body and
            // its detail is thrown. Anything else throws 'Errore'.
            if (content.Contains("\"id\""))
            {
                return JsonConvert.DeserializeObject<ContattoResponse>(content)!.id;
            }
            else if (content.Contains("title"))
            {
                var err = JsonConvert.DeserializeObject<ContattoError>(content);

                throw new Exception(err!.detail);
            }


            throw new Exception("Errore");
        }

        /// <summary>
        /// Read-modify-write of the patient's generic reference attachment. It loads and parses the
        /// current JSON, creates or updates the first entry, then stores the whole reference back.
        /// </summary>
        private void SaveContactReference(ContactsView item, string idCustom, bool soloContattati)
        {

            JsonGenericReference reference = null!;
            IAllegatiAdapter<Beans.Allegato> attachmentsAdapter = new AllegatiAdapter(form.ConnectionParams);
            // PatientId is turned back into the database id string, for both the lookup and the
            // store.
            Beans.Allegato attachment = attachmentsAdapter.GetAllegatoByID(new IdMwPatient(item.PatientId).IdStr, JsonGenericReference.CATEGORY, 0, TipoAllegato.TestoLibero);
            if (attachment != null)
            {
                reference = JsonConvert.DeserializeObject<JsonGenericReference>(attachment.Testo, new JsonSerializerSettings
                {
                    Error = (se, ev) =>
                    {
                        ev.ErrorContext.Handled = true;
                    }
                });

            }


            // A missing attachment, or JSON that parsed to null, starts a fresh reference with an
            // empty list.
            if (reference == null)
            {
                reference = new JsonGenericReference();
                reference.Data = new List<JsonGeneric>();
            }


            // The first save creates the only entry. Later saves update Data[0] and leave any
            // other entries as they are.
            if (reference.Data.Count == 0)
            {
                reference.Data.Add(new JsonGeneric
                {
                    Deleted = false,
                    IdCustom = idCustom,
                    PatientId = new IdMwPatient(item.PatientId).IdStr,
                    ToBeDeleted = false,
                    Error = item.Errore,
                    CustomData = item.Cellulare + "|" + item.Email + "|" + item.ProprietarioCellulare + "|" + item.ProprietarioEmail
                });
            }
            else
            {

                // Error is always overwritten, so a success clears the stored message. IdCustom
                // changes only when a non-empty id is given, so a failed send keeps the earlier
                // id.
                reference.Data[0].Error = item.Errore;

                if (!string.IsNullOrEmpty(idCustom))
                {
                    reference.Data[0].IdCustom = idCustom;
                }

                reference.Data[0].PatientId = new IdMwPatient(item.PatientId).IdStr;
                // CustomData uses the pipe format that LoadContacts splits. Placeholder texts such
                // as 'Email non disponibile' are stored as they are.
                reference.Data[0].CustomData = item.Cellulare + "|" + item.Email + "|" + item.ProprietarioCellulare + "|" + item.ProprietarioEmail;
            }


            List<Beans.Allegato> attachments = new List<Beans.Allegato>();


            // The attachment is stored with the current user as doctor and both timestamps set to
            // now.
            attachments.Add(new Beans.Allegato
            {
                IdPazienteMw = new IdMwPatient(item.PatientId),
                IdMedico = currentUser.IdMw,
                Id = "-2147483648",
                Testo = JsonConvert.SerializeObject(reference),
                DataInserimento = new DateTime?(DateTime.Now),
                DataAggiornamento = new DateTime?(DateTime.Now),
                Tipo = new TipoAllegato?(TipoAllegato.TestoLibero),
                Pagina = 0,
                Riferimento = JsonGenericReference.CATEGORY
            });


            // The attachment is written through the same adapter used to read it.
            attachmentsAdapter.Store(attachments, false);


        }

        /// <summary>
        /// Builds an HTML table of all rows into htmlPage and returns a 'Stampato il' line with
        /// today's date. With no rows, or on any exception, both outputs are empty strings.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                // The finally block resets the wait cursor on every path.
                Cursor.Current = Cursors.WaitCursor;

                htmlPage = string.Empty;

                if (items.Count == 0)
                {
                    // With no rows a warning is shown and nothing is built.
                    Utility.TopMostMessageBox.Show("Non ci sono pazienti da stampare.", "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = string.Empty;
                    return "";

                }
                else
                {
                    try
                    {
                        string css = string.Empty;

                        string abc = string.Empty;
                        // The title row names the current user and today's short date.
                        string thead = "<thead><tr style=\"background-color: rgb( 184,204,228 )\"><th colspan=3>Estrazione del "
                          + currentUser.Cognome + " " + currentUser.Nome + " " + DateTime.Now.ToShortDateString()
                          + "</th></tr>";

                        List<string> lstTr = new List<string>();

                        abc = string.Empty;

                        foreach (ContactsView item in items)
                        {
                            var p = item.Paziente;


                            // The first cell shows a red 'Da inviare' for rows still marked to
                            // send, and the service id otherwise.
                            bool iNote = item.DaInviare;
                            lstTr.Add("<tr>"

                                + "<td>" + (iNote ? "<span style=\"color:Red\" >Da inviare</span>" : item.Id) + "</td>"
                                + "<td>" + item.Nome + "</td>"

                                + "<td>" + item.CodiceFiscale + "</td>"
                                + "<td>" + item.Cellulare + "</td>"
                                + "<td>" + item.Email + "</td>"
                                + "</tr>");

                        }

                        if (lstTr.Count == 0)
                        {
                            Utility.TopMostMessageBox.Show("Non ci sono contatti da stampare.", "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return "";
                        }

                        string header = "<tr>"
                            + "<th>Stato</th>"
                            + "<th>Id</th>"
                            + "<th>Nome</th>"
                            + "<th>CodiceFiscale</th>"
                            + "<th>Cellulare</th>"
                            + "<th>Email</th>"
                        + " </thead>";

                        string sTr = "<h1>" + items.Count.ToString() + " Contatti</h1>";

                        // Rows are sorted by their full markup string, so the first cell's text
                        // decides the order, then joined. Aggregate needs at least one element,
                        // which the empty-items check above ensures.
                        string sTb = lstTr.OrderBy(l => l).Aggregate((o, a) => o + a);

                        // The count heading is placed after the table.
                        htmlPage = css + "<table cellpadding=\"3\" cellspacing=\"0\" border=\"1\">" +
                            thead +
                            header +
                            sTb +
                        "</table>" + sTr;


                    }
                    catch (Exception ex)
                    {
                        // The rethrown exception reaches the outer catch, which returns empty
                        // outputs.
                        throw ex;
                    }

                    return "Stampato il " + DateTime.Now.ToString("dd/MM/yyyy");
                }


            }
            catch (Exception)
            {
                htmlPage = "";
                return "";
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

        }

        /// <summary>
        /// Handles a click by column name. Email and mobile cells open a chooser of candidate
        /// addresses; the tax code cell offers a delete prompt when chkOnlyOnline is checked. The
        /// row comes from the first selected cell, not from columnIndex.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {


            if (form.resultsGrid.Columns[columnIndex].Name.ToLower() == "email")
            {
                int rowIndex = form.resultsGrid.SelectedCells[0].RowIndex;

                ContactsView item = (ContactsView)form.resultsGrid.Rows[rowIndex].DataBoundItem;
                // The placeholder text counts as no address, so the current value is seeded as
                // empty.
                string oldValue = item.Email == "Email non disponibile" ? "" : item.Email;
                const int timeWindow = 250;

                var contactAddressesMailContacts = new Dictionary<ContactAddressType, string>();
                contactAddressesMailContacts.Add(ContactAddressType.userMail, oldValue);

                var allMailContacts = GetContactsForEmail(patientAdapter, item, contactAddressesMailContacts);
                // The chooser lists every candidate plus an 'Altro' entry for typed input.
                // indexSelected and customInput come back as out values.
                GetContactAddress("Contatti disponibili", "Seleziona il contatto da utilizzare", "Indirizzo email", ContactAddressType.userMail,
                    allMailContacts, Silent.Enabled, true, out var indexSelected, out var customInput, "Altro indirizzo email", "Altro", "", timeWindow);

                var maxMailId = allMailContacts.Count - 1;
                // An index inside the list picks that contact's address, any higher index means
                // the typed value, and a negative index gives empty, so nothing changes. With 3
                // candidates, index 2 picks the third contact and index 3 the typed text.
                var newValue = 0 <= indexSelected && indexSelected <= maxMailId ? allMailContacts[indexSelected].contactAddresses[ContactAddressType.userMail] :
                    indexSelected >= 0 ? customInput : string.Empty;

                if (!string.IsNullOrEmpty(newValue))
                {
                    form.resultsGrid.SelectedCells[0].Value = newValue; // new email selected or typed
                    // A listed pick records that contact's role as owner. A typed address is
                    // recorded as the patient's own.
                    if (0 <= indexSelected && indexSelected <= maxMailId)
                        form.resultsGrid.Rows[rowIndex].Cells["ProprietarioEmail"].Value = allMailContacts[indexSelected].role;
                    else
                        form.resultsGrid.Rows[rowIndex].Cells["ProprietarioEmail"].Value = "Proprio";

                    // Only a changed value marks the row for sending again.
                    if (oldValue != newValue)
                        form.resultsGrid.Rows[rowIndex].Cells["DaInviare"].Value = true;

                }
            }

            if (form.resultsGrid.Columns[columnIndex].Name.ToLower() == "cellulare")
            {
                int rowIndex = form.resultsGrid.SelectedCells[0].RowIndex;

                ContactsView item = (ContactsView)form.resultsGrid.Rows[rowIndex].DataBoundItem;
                string oldValue = item.Cellulare == "Cellulare non disponibile" ? "" : item.Cellulare;
                const int timeWindow = 250;

                var contactAddressesMobileContacts = new Dictionary<ContactAddressType, string>();
                contactAddressesMobileContacts.Add(ContactAddressType.mobilePhoneNumber, oldValue);

                var allMobileContacts = GetContactsForSMS(patientAdapter, item, contactAddressesMobileContacts);
                GetContactAddress("Contatti disponibili", "Seleziona il contatto da utilizzare", "Numero di cellulare", ContactAddressType.mobilePhoneNumber,
                    allMobileContacts, Silent.Enabled, true, out var indexSelected, out var customInput, "Altro numero di cellulare", "Altro", "", timeWindow);

                // Same steps as the email branch, applied to the mobile number and
                // ProprietarioCellulare.
                var maxMailId = allMobileContacts.Count - 1;
                var newValue = 0 <= indexSelected && indexSelected <= maxMailId ? allMobileContacts[indexSelected].contactAddresses[ContactAddressType.mobilePhoneNumber] :
                    indexSelected >= 0 ? customInput : string.Empty;

                if (!string.IsNullOrEmpty(newValue))
                {
                    form.resultsGrid.SelectedCells[0].Value = newValue; // new number selected or typed
                    if (0 <= indexSelected && indexSelected <= maxMailId)
                        form.resultsGrid.Rows[rowIndex].Cells["ProprietarioCellulare"].Value = allMobileContacts[indexSelected].role;
                    else
                        form.resultsGrid.Rows[rowIndex].Cells["ProprietarioCellulare"].Value = "Proprio";

                    if (oldValue != newValue)
                        form.resultsGrid.Rows[rowIndex].Cells["DaInviare"].Value = true;

                }
            }

            if (form.resultsGrid.Columns[columnIndex].Name.ToLower() == "codicefiscale" && form.chkOnlyOnline.Checked)
            {
                int rowIndex = form.resultsGrid.SelectedCells[0].RowIndex;

                // This branch reads the bound row as an ImmunizationView, and rows without an id
                // are ignored.
                ImmunizationView item = (ImmunizationView)form.resultsGrid.Rows[rowIndex].DataBoundItem;
                if (string.IsNullOrEmpty(item.Id))
                {
                    return;
                }
                // On Yes, only the grid is refreshed.
                if (Utility.TopMostMessageBox.Show("Si desidera eliminare il record " + item.Id + "?", "UPTV", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {

                    form.resultsGrid.Refresh();


                }
            }

        }

        /// <summary>
        /// Builds the candidate email list for a row: the patient's own entry first, then father,
        /// mother, tutor, second tutor and caregiver. Each person is added only if linked and
        /// having a non-empty email in the registry. This order fixes the indexes GridCellClick
        /// uses.
        /// </summary>
        private static List<Contact> GetContactsForEmail(IPatientAdapter<IPaziente> patientAdapter, ContactsView contactsView, Dictionary<ContactAddressType, string> contactAddresses)
        {
            List<Contact> allContactsForEmail = new List<Contact>();
            IPaziente? pCheck = patientAdapter.GetPatientFromId(new IdMwPatient(contactsView.PatientId).IdStr);

            // When the row's email owner is not 'Proprio', the own entry takes the patient's
            // registry email instead of the passed dictionary, so the chooser still offers the
            // patient's address after a relative's was picked. The own entry is added even when
            // its address is empty.
            allContactsForEmail.Add(new Contact
            {
                contactAddresses = !contactsView.ProprietarioEmail.Equals("Proprio") ?
            new Dictionary<ContactAddressType, string> { { ContactAddressType.userMail, pCheck!.Email } } : contactAddresses,
                fullName = contactsView.Nome,
                idMw = contactsView.PatientId,
                isUnderage = GetAgeInYears(contactsView.DataNascita) < 18,
                role = "Proprio",
            });

            // Links are tested by IdEsa but looked up by IdStr. A lookup that returns null skips
            // that person.
            if (!string.IsNullOrEmpty(contactsView.Padre?.IdEsa))
            {
                IPaziente pCheckPadre = patientAdapter.GetPatientFromId(contactsView.Padre?.IdStr!);
                if (pCheckPadre != null && !string.IsNullOrEmpty(pCheckPadre.Email))
                {
                    allContactsForEmail.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.userMail, pCheckPadre.Email } },
                        fullName = pCheckPadre.Cognome + " " + pCheckPadre.Nome,
                        idMw = pCheckPadre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "padre",
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactsView.Madre?.IdEsa))
            {
                IPaziente pCheckMadre = patientAdapter.GetPatientFromId(contactsView.Madre?.IdStr!);
                if (pCheckMadre != null && !string.IsNullOrEmpty(pCheckMadre.Email))
                {
                    allContactsForEmail.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.userMail, pCheckMadre.Email } },
                        fullName = pCheckMadre.Cognome + " " + pCheckMadre.Nome,
                        idMw = pCheckMadre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "madre",
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactsView.Tutore?.IdEsa))
            {
                IPaziente pCheckTutor = patientAdapter.GetPatientFromId(contactsView.Tutore?.IdStr!);
                if (pCheckTutor != null && !string.IsNullOrEmpty(pCheckTutor.Email))
                {
                    allContactsForEmail.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.userMail, pCheckTutor.Email } },
                        fullName = pCheckTutor.Cognome + " " + pCheckTutor.Nome,
                        idMw = pCheckTutor.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore",
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactsView.Tutore2?.IdEsa))
            {
                IPaziente pCheckTutor2 = patientAdapter.GetPatientFromId(contactsView.Tutore2?.IdStr!);
                if (pCheckTutor2 != null && !string.IsNullOrEmpty(pCheckTutor2.Email))
                {
                    allContactsForEmail.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.userMail, pCheckTutor2.Email } },
                        fullName = pCheckTutor2.Cognome + " " + pCheckTutor2.Nome,
                        idMw = pCheckTutor2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore2",
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactsView.CareGiver?.IdEsa))
            {
                IPaziente pCheckCareGiver = patientAdapter.GetPatientFromId(contactsView.CareGiver?.IdStr!);
                if (pCheckCareGiver != null && !string.IsNullOrEmpty(pCheckCareGiver.Email))
                {
                    allContactsForEmail.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.userMail, pCheckCareGiver.Email } },
                        fullName = pCheckCareGiver.Cognome + " " + pCheckCareGiver.Nome,
                        idMw = pCheckCareGiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = "CareGiver",
                    });
                }
            }

            return allContactsForEmail;
        }

        /// <summary>
        /// Same shape as GetContactsForEmail, using mobile numbers and ProprietarioCellulare. The
        /// role strings are the ones Send maps to note codes.
        /// </summary>
        private static List<Contact> GetContactsForSMS(IPatientAdapter<IPaziente> patientAdapter, ContactsView contactsView, Dictionary<ContactAddressType, string> contactAddresses)
        {
            List<Contact> allContactsForSMS = new List<Contact>();
            IPaziente? pCheck = patientAdapter.GetPatientFromId(new IdMwPatient(contactsView.PatientId).IdStr);

            // As in the email list, the own entry falls back to the registry mobile when a
            // relative's number was chosen, and it is added even when empty.
            allContactsForSMS.Add(new Contact
            {
                contactAddresses = !contactsView.ProprietarioCellulare.Equals("Proprio") ?
            new Dictionary<ContactAddressType, string> { { ContactAddressType.mobilePhoneNumber, pCheck!.Cellulare } } : contactAddresses,
                fullName = contactsView.Nome,
                idMw = contactsView.PatientId,
                isUnderage = GetAgeInYears(contactsView.DataNascita) < 18,
                role = "Proprio",
            });

            if (!string.IsNullOrEmpty(contactsView.Padre?.IdEsa))
            {
                IPaziente pCheckPadre = patientAdapter.GetPatientFromId(contactsView.Padre?.IdStr!);
                if (pCheckPadre != null && !string.IsNullOrEmpty(pCheckPadre.Cellulare))
                {
                    allContactsForSMS.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.mobilePhoneNumber, pCheckPadre.Cellulare } },
                        fullName = pCheckPadre.Cognome + " " + pCheckPadre.Nome,
                        idMw = pCheckPadre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "padre",
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactsView.Madre?.IdEsa))
            {
                IPaziente pCheckMadre = patientAdapter.GetPatientFromId(contactsView.Madre?.IdStr!);
                if (pCheckMadre != null && !string.IsNullOrEmpty(pCheckMadre.Cellulare))
                {
                    allContactsForSMS.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.mobilePhoneNumber, pCheckMadre.Cellulare } },
                        fullName = pCheckMadre.Cognome + " " + pCheckMadre.Nome,
                        idMw = pCheckMadre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "madre",
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactsView.Tutore?.IdEsa))
            {
                IPaziente pCheckTut = patientAdapter.GetPatientFromId(contactsView.Tutore?.IdStr!);
                if (pCheckTut != null && !string.IsNullOrEmpty(pCheckTut.Cellulare))
                {
                    allContactsForSMS.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.mobilePhoneNumber, pCheckTut.Cellulare } },
                        fullName = pCheckTut.Cognome + " " + pCheckTut.Nome,
                        idMw = pCheckTut.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore",
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactsView.Tutore2?.IdEsa))
            {
                IPaziente pCheckTut2 = patientAdapter.GetPatientFromId(contactsView.Tutore2?.IdStr!);
                if (pCheckTut2 != null && !string.IsNullOrEmpty(pCheckTut2.Cellulare))
                {
                    allContactsForSMS.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.mobilePhoneNumber, pCheckTut2.Cellulare } },
                        fullName = pCheckTut2.Cognome + " " + pCheckTut2.Nome,
                        idMw = pCheckTut2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore2",
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactsView.CareGiver?.IdEsa))
            {
                IPaziente pCheckCareGiver = patientAdapter.GetPatientFromId(contactsView.CareGiver?.IdStr!);
                if (pCheckCareGiver != null && !string.IsNullOrEmpty(pCheckCareGiver.Cellulare))
                {
                    allContactsForSMS.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.mobilePhoneNumber, pCheckCareGiver.Cellulare } },
                        fullName = pCheckCareGiver.Cognome + " " + pCheckCareGiver.Nome,
                        idMw = pCheckCareGiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = "CareGiver",
                    });
                }
            }

            return allContactsForSMS;
        }

        /// <summary>
        /// Counts full years up to today: the year difference drops by one while this year's
        /// birthday is still ahead. With a difference of 14, the birth month equal to today's and
        /// the birth day one later than today's, the result is 13. A birth date in the future gives
        /// a negative age.
        /// </summary>
        public static int GetAgeInYears(DateTime birthDate)
        {
            DateTime today = DateTime.Today; // avoid time of day issues

            int age = today.Year - birthDate.Year; // possible age

            if (birthDate.Month > today.Month)
            {
                age--; // birthday hasn't occurred this year
            }
            else if (birthDate.Month == today.Month &&
                     birthDate.Day > today.Day)
            {
                age--; // birthday hasn't occurred this month
            }

            return age;
        }


        /// <summary>
        /// After confirmation, makes the chosen row's patient the form's selected patient and
        /// reruns the extraction. radioButton2 is checked and labelled with the name; a null name
        /// gives an empty label.
        /// </summary>
        private void AskAndLoadPatient()
        {


            int index = form.resultsGrid.SelectedCells[0].RowIndex;

            ContactsView item = (ContactsView)form.resultsGrid.Rows[index].DataBoundItem;

            if (Utility.TopMostMessageBox.Show("Si desidera caricare il paziente " + item.Nome + "?", form.Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                form.SelectedPatient = new IdMwPatient(item.PatientId);
                form.radioButton2.Checked = true;
                form.radioButton2.Text = item.Nome ?? "";

                form.btnEstrai_Click(null, null);

            }

        }

        /// <summary>
        /// Tells the form that this extractor works on a single patient.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return MilleExtractor.enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// Empty body, so a call after sending has no effect.
        /// </summary>
        public void PostSend(bool allsend)
        {

        }
    }
}
