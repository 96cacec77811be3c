/*
 * Loads screening records for the logged-in user's fiscal code from a web service, shows them in
 * the extractor form's grid, and turns a clicked row into a PDF receipt that is opened from a temp
 * file. Init must run first: it stores the user and form that every other instance method
 * dereferences, and it tries once to obtain an access token. SetGUI then builds the grid columns
 * and hooks the form events, and the form's Shown event calls the form's extract button handler.
 * The screening and receipt requests each fetch a new token, read their endpoint from region
 * properties with a built-in default, and log the request and response. Patient names come from
 * the local database, and the receipt request carries a certificate signature over its JSON body.
 */
using Beans;
using Beans.Interface;
using DAO.Millewin;
using static DAO.Millewin.DaoTools;
using Eu.Dedalus.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Utility;
using Utility.Tools;

namespace VaccinationExtraction
{
  internal class ScreeningExtractor : IExtractor
  {
    /// <summary>
    /// Seven fixed key/value pairs built once when the type initializes. The collection initializer
    /// calls Add, so two equal keys would throw during static initialization and make every use of
    /// the class fail.
    /// </summary>
    public static Dictionary<string, string> LookupTable = new Dictionary<string, string>()
    {
      {
        StringResources.StringDecoder.GetText(1615266745 ^ -2012212199 ^ -396941824), StringResources.StringDecoder.GetText(517556498 - -1233293890 ^ 1750854406)
      },
      {
        StringResources.StringDecoder.GetText(1874045711 - 1509116340 ^ 364925175), StringResources.StringDecoder.GetText(-566839692 ^ -566852090)
      },
      {
        StringResources.StringDecoder.GetText(-225839388 ^ -225851566), StringResources.StringDecoder.GetText(-225839388 ^ -225851770)
      },
      {
        StringResources.StringDecoder.GetText(-2039775095 ^ -2039762615), StringResources.StringDecoder.GetText(1238438599 >> 3 ^ 154800642)
      },
      {
        StringResources.StringDecoder.GetText(-2012770518 ^ -2012758298), StringResources.StringDecoder.GetText(-(-1431574082) ^ 1431578168)
      },
      {
        StringResources.StringDecoder.GetText(-565624928 + -826803644 ^ -1392441294), StringResources.StringDecoder.GetText(-1403674375 ^ -1505463636 ^ 168944191)
      },
      {
        StringResources.StringDecoder.GetText(-848466762 << 1 ^ -1696926004), StringResources.StringDecoder.GetText(unchecked(511588910 + 1860197735) ^ -1923172299)
      }
    };

    private IPatientAdapter<IPaziente> patientAdapter;

    /// <summary>
    /// Set in Init. SetGUI, the event handlers and the extraction all go through this reference, so
    /// they need Init to have run.
    /// </summary>
    private frmExtractor form;

    private IUser user;

    /// <summary>
    /// The list currently bound to the grid. ExtractAndShowData clears it and then replaces it with
    /// a new deserialized, filtered and sorted list, so code holding the old reference no longer
    /// sees the grid's data.
    /// </summary>
    private List<Scheda> screenings;

    private string accessToken;

    /// <summary>
    /// Connection parameters built from the local database connection string. ExtractAndShowData
    /// passes them to LookupPatientName to resolve each record's patient name.
    /// </summary>
    private DBConnectionParams dbParams;

    public ScreeningExtractor()
    {
      screenings = new List<Scheda>();
      // The parameters are derived once here and reused for every name lookup, so a change to the
      // connection string takes effect only for a new instance.
      dbParams = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());
    }

    public void Init(IUser user, frmExtractor gui)
    {
      this.user = user;
      form = gui;
      // The patient adapter works on the connection parameters the form already holds, so the form
      // must be fully set up before Init is called.
      patientAdapter = new PazienteAdapter(form.ConnectionParams);
      // A failed token fetch is swallowed so that the form can still open. The data requests do
      // not depend on this stored value, because each one fetches its own token.
      try
      {
        accessToken = GetAccessToken();
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Posts form parameters to the token endpoint and reads one field from the JSON reply. The
    /// endpoint and two of the three parameter values come from region properties when set, and
    /// from built-in defaults otherwise. Returns the token when it is non-empty, null when the
    /// field is an empty string, and an empty string when anything inside the try throws.
    /// </summary>
    private string GetAccessToken()
    {
      string url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(-(76516385) ^ -76513427), StringResources.StringDecoder.GetText(-225839388 ^ -225844822), "");
      // A missing and an empty property are treated alike, so an empty value in the configuration
      // cannot clear the endpoint.
      if (string.IsNullOrEmpty(url))
      {
        url = StringResources.StringDecoder.GetText(1641700876 + -960771349 ^ 680935309);
      }
      string text = StringResources.StringDecoder.GetText(1798684269 - 1290779822 ^ 507910547);
      string text2 = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(-1108573971 >> 5 ^ -34641739), StringResources.StringDecoder.GetText(1026082460 ^ 1026088610), "");
      if (!string.IsNullOrEmpty(text2))
      {
        text = text2;
      }
      string arg = StringResources.StringDecoder.GetText(518443752 >> 6 ^ 8094505);
      string text3 = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(unchecked(-1097587599 + -2003165916) ^ 1194216743), StringResources.StringDecoder.GetText(-1161168575 ^ -1161174545), "");
      if (!string.IsNullOrEmpty(text3))
      {
        arg = text3;
      }
      RestClient client = new RestClient(url);
      RestRequest restRequest = new RestRequest();
      restRequest.Method = Method.Post;
      restRequest.AddHeader(StringResources.StringDecoder.GetText(1373966908 ^ 1373964086), StringResources.StringDecoder.GetText(1550022866 ^ 1550022400));
      restRequest.AddHeader(StringResources.StringDecoder.GetText(679675482 ^ 679681686), StringResources.StringDecoder.GetText(-1603184488 ^ -1603190672));
      // Because the request is a POST, GetOrPost parameters are sent in the request body rather
      // than the query string. The last argument asks RestSharp to encode the values.
      restRequest.AddParameter(StringResources.StringDecoder.GetText(679675482 ^ 679681908), text, ParameterType.GetOrPost, true);
      restRequest.AddParameter(StringResources.StringDecoder.GetText(unchecked(388487315 + 1998858126) ^ -1907615387), arg, ParameterType.GetOrPost, true);
      restRequest.AddParameter(StringResources.StringDecoder.GetText(518443752 >> 6 ^ 8094249), StringResources.StringDecoder.GetText(-759667596 ^ -759661298), ParameterType.GetOrPost, true);
      // The call runs before the try, so transport faults that RestSharp raises here reach the
      // caller. An HTTP error status does not throw, and its body simply fails the field lookup
      // below.
      RestResponse restResponse = client.Execute(restRequest);
      string content = restResponse.Content;
      // The logging calls share the try with the parsing, so a failure in logging also makes the
      // method return an empty string even when a token arrived.
      try
      {
        ManagerProxy.getInstance().DebugLogManager.LogRequest(url, StringResources.StringDecoder.GetText(2086403107 << 6 ^ 385811834), StringResources.StringDecoder.GetText(-60836364 ^ -1252009448 ^ 1224767054), StringResources.StringDecoder.GetText(-903325803 ^ -903325061));
        ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString(), StringResources.StringDecoder.GetText(-665832344 ^ -665830958), StringResources.StringDecoder.GetText(1615266745 ^ -2012212199 ^ -396947966), StringResources.StringDecoder.GetText(-498347316 ^ -498344158));
        // A null or non-JSON body, or a body without the expected key, throws here
        // (KeyNotFoundException for a missing key) and ends in the catch.
        string token = JsonConvert.DeserializeObject<Dictionary<string, object>>(content)[StringResources.StringDecoder.GetText(1317445789 ^ 1317452077)].ToString();
        // Example: a reply whose token field is an empty string gives null here, while a reply
        // with no token field at all gives "" from the end of the method. Callers that concatenate
        // the result treat both cases the same way.
        return token.Length > 0 ? token : null;
      }
      catch (Exception)
      {
      }
      return "";
    }

    /// <summary>
    /// Adds the grid columns in display order and switches the form to this extractor's layout.
    /// Each DataPropertyName must match a property of Scheda, because the grid binds to that list.
    /// Each call adds another set of columns and another set of event handlers, so this should run
    /// once per form.
    /// </summary>
    public void SetGUI()
    {
      DataGridViewColumn dataGridViewColumn = new DataGridViewImageColumn();
      dataGridViewColumn = new DataGridViewTextBoxColumn();
      dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(1211925939 ^ 1211931775);
      dataGridViewColumn.Name = StringResources.StringDecoder.GetText(-713839751 ^ -713837919);
      dataGridViewColumn.Width = 240;
      form.resultsGrid.Columns.Add(dataGridViewColumn);
      dataGridViewColumn = new DataGridViewTextBoxColumn();
      dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(1238438599 >> 3 ^ 154811308);
      dataGridViewColumn.Name = StringResources.StringDecoder.GetText(-1460634022 + 923026967 ^ -537600385);
      dataGridViewColumn.Width = 120;
      form.resultsGrid.Columns.Add(dataGridViewColumn);
      dataGridViewColumn = new DataGridViewTextBoxColumn();
      dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(-818844866 ^ -818852732);
      dataGridViewColumn.Name = StringResources.StringDecoder.GetText(unchecked(388487315 + 1998858126) ^ -1907611649);
      dataGridViewColumn.Width = 300;
      form.resultsGrid.Columns.Add(dataGridViewColumn);
      dataGridViewColumn = new DataGridViewTextBoxColumn();
      dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(1445282058 ^ 1445291750);
      dataGridViewColumn.Name = StringResources.StringDecoder.GetText(1874045711 - 1509116340 ^ 364923211);
      dataGridViewColumn.Width = 120;
      form.resultsGrid.Columns.Add(dataGridViewColumn);
      dataGridViewColumn = new DataGridViewTextBoxColumn();
      dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(-903325803 ^ -903315533);
      dataGridViewColumn.Name = StringResources.StringDecoder.GetText(1282741219 ^ 1282751409);
      dataGridViewColumn.Width = 120;
      form.resultsGrid.Columns.Add(dataGridViewColumn);
      dataGridViewColumn = new DataGridViewTextBoxColumn();
      dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(-665832344 ^ -665838592);
      dataGridViewColumn.Name = StringResources.StringDecoder.GetText(916371590 ^ 916361242);
      dataGridViewColumn.Width = 180;
      form.resultsGrid.Columns.Add(dataGridViewColumn);
      dataGridViewColumn = new DataGridViewTextBoxColumn();
      dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(~433088189 ^ -433081862);
      dataGridViewColumn.Name = StringResources.StringDecoder.GetText(580331266 << 6 ^ -1513494418);
      dataGridViewColumn.Width = 180;
      form.resultsGrid.Columns.Add(dataGridViewColumn);
      dataGridViewColumn = new DataGridViewTextBoxColumn();
      dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(2049035959 ^ 2049042363);
      dataGridViewColumn.Name = StringResources.StringDecoder.GetText(-71340335 ^ -71350301);
      dataGridViewColumn.Width = 40;
      form.resultsGrid.Columns.Add(dataGridViewColumn);
      dataGridViewColumn = new DataGridViewImageColumn();
      dataGridViewColumn.DataPropertyName = StringResources.StringDecoder.GetText(-1603184488 ^ -1603190156);
      dataGridViewColumn.Name = StringResources.StringDecoder.GetText(-(-1841220229) ^ 1841226687);
      dataGridViewColumn.Width = 50;
      form.resultsGrid.Columns.Add(dataGridViewColumn);
      // The handlers go onto the shared form, so they keep firing for as long as the form lives.
      form.resultsGrid.CellDoubleClick += OnCellDoubleClick;
      form.resultsGrid.CellFormatting += OnCellFormatting;
      form.FormClosed += OnFormClosed;
      form.fromDatePicker.Visible = false;
      form.toDatePicker.Visible = false;
      form.lDataDa.Visible = false;
      form.lblAl.Visible = false;
      form.lblVaccino.Visible = false;
      form.Text = StringResources.StringDecoder.GetText(-414577081 >> 2 ^ -103634209);
      form.chkZoster.Checked = false;
      form.chkCovid.Checked = false;
      form.chkZoster.Visible = false;
      form.chkCovid.Visible = false;
      form.chkInfluenza.Visible = false;
      form.chkPneumo.Visible = false;
      // Wrapped text combined with auto-sized rows lets long cell values grow the row height
      // instead of being cut off.
      form.resultsGrid.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
      form.resultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
      form.msgError = StringResources.StringDecoder.GetText(1798684269 - 1290779822 ^ 507910777);
      form.chkOnlyOnline.Visible = false;
      form.lblTotali.Text = StringResources.StringDecoder.GetText(512327493 ^ 464766318 ^ 87730033);
      form.btnSend.Visible = false;
      form.btnStampa.Visible = false;
      // Hooking Shown here makes the extraction start as soon as the form first appears, with no
      // click from the user.
      form.Shown += OnFormShown;
    }

    /// <summary>
    /// For the one column whose name matches, the displayed value is replaced by the same image
    /// from the form's image list on every paint. The bound data is left untouched. The list must
    /// hold at least 13 images, or the index 12 throws.
    /// </summary>
    private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
    {
      if (form.resultsGrid.Columns[e.ColumnIndex].Name == StringResources.StringDecoder.GetText(1798684269 - 1290779822 ^ 507914373))
      {
        e.Value = form.imageList1.Images[12];
      }
    }

    /// <summary>
    /// Returns an unopened connection from the provider registered under the decoded invariant
    /// name. The caller owns it and must dispose it. GetFactory throws if that provider is not
    /// registered on the machine.
    /// </summary>
    private static DbConnection CreateConnection(string connectionString)
    {
      DbProviderFactory factory = DbProviderFactories.GetFactory(StringResources.StringDecoder.GetText(-1403674375 ^ -1505463636 ^ 168939485));
      DbConnection dbConnection = factory.CreateConnection();
      dbConnection.ConnectionString = connectionString;
      return dbConnection;
    }

    /// <summary>
    /// Runs a text query built around the fiscal code and returns the named column of the first
    /// row, or an empty string when no row matches. The connection, command and reader are all
    /// disposed by the using blocks, including on the early return.
    /// </summary>
    public static string LookupPatientName(string fiscalCode, DBConnectionParams connectionParams)
    {
      using (DbConnection dbConnection = CreateConnection(connectionParams.ConnectionString()))
      {
        dbConnection.Open();
        // Doubling each single quote keeps the code inside the SQL string literal. For example,
        // O'X becomes O''X. A null code adds nothing between the two fixed parts.
        string commandText = StringResources.StringDecoder.GetText(-1161352424 ^ 1644495979 ^ -658373089) + fiscalCode?.Replace("'", "''") + StringResources.StringDecoder.GetText(-(-1690996967) ^ 1691000395);
        using (DbCommand dbCommand = dbConnection.CreateCommand())
        {
          dbCommand.CommandText = commandText;
          dbCommand.Prepare();
          using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
          {
            while (dbDataReader.Read())
            {
              // Returns on the first row, so when several rows match only the first is used. A
              // DBNull in the column makes the cast throw. ExtractAndShowData catches that and
              // leaves the record's name unchanged.
              return (string)dbDataReader[StringResources.StringDecoder.GetText(-188834014 ^ -188828358)];
            }
          }
        }
      }
      return string.Empty;
    }

    private void OnFormShown(object sender, EventArgs e)
    {
      // Calls the form's extract button handler directly with null sender and event arguments, as
      // if the user had clicked it.
      form.btnEstrai_Click(null, null);
    }

    private void OnFormClosed(object sender, FormClosedEventArgs e)
    {
      // When sync is enabled for this user, closing the form adds one row to the sync queue. The
      // DAO opens its own connection for that single insert and is disposed right after.
      if (IsSyncEnabled())
      {
        using (SyncQueueDao syncQueueDao = new SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
        {
          syncQueueDao.AddRowForNewSync(user.IdMw);
        }
      }
    }

    private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
    {
    }

    /// <summary>
    /// Acts on the row of the first selected cell, so it throws if nothing is selected. A contact
    /// without a patient object is filled in by a lookup on the contact's fiscal code and cached on
    /// the bound item. A patient with a blank id leads to an informational message box.
    /// </summary>
    private void CheckSelectedPatient()
    {
      int rowIndex = form.resultsGrid.SelectedCells[0].RowIndex;
      ContactsView contactsView = (ContactsView)form.resultsGrid.Rows[rowIndex].DataBoundItem;
      if (contactsView.Paziente == null)
      {
        PazienteAdapter pazienteAdapter = new PazienteAdapter(form.ConnectionParams);
        IPaziente patientFromCF = pazienteAdapter.GetPatientFromCF(user.IdMw.IdStr, contactsView.CodiceFiscale);
        contactsView.Paziente = patientFromCF;
      }
      if (string.IsNullOrWhiteSpace(contactsView.Paziente.IdMw.IdStr))
      {
        TopMostMessageBox.Show(StringResources.StringDecoder.GetText(-1172961957 ^ -1172951177) + Environment.NewLine + Environment.NewLine + StringResources.StringDecoder.GetText(-1460634022 + 923026967 ^ -537596409), form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
      }
    }

    /// <summary>
    /// Matches case-insensitively on a substring of each running process name. For example, "note"
    /// matches a process named Notepad. An empty name matches the first process, because every
    /// string contains the empty string.
    /// </summary>
    internal static bool IsProcessRunning(string processName)
    {
      Process[] processes = Process.GetProcesses();
      for (int i = 0; i < processes.Length; i++)
      {
        if (processes[i].ProcessName.ToLower().Contains(processName.ToLower()))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Clears the grid, fetches the raw JSON for the user's fiscal code, and deserializes it with
    /// null values skipped. It keeps only the selected patient's records, fills in names, sorts,
    /// rebinds and updates the buttons and total. When the fetch returns null or empty, the list
    /// stays empty and the grid shows zero rows.
    /// </summary>
    public void ExtractAndShowData(DateTime? from, DateTime? to)
    {
      form.ResultsBindingSource.Clear();
      // ResumeBinding after Clear makes sure the binding source is not left suspended before new
      // data is assigned to it.
      form.ResultsBindingSource.ResumeBinding();
      screenings.Clear();
      form.resultsGrid.DataSource = form.ResultsBindingSource;
      // The cast assumes the logged-in user also implements IPdsUser. Any other user type throws
      // InvalidCastException here.
      string text = FetchScreenings(((IPdsUser)user).CodiceFiscale);
      if (!string.IsNullOrEmpty(text))
      {
        screenings = JsonConvert.DeserializeObject<List<Scheda>>(text, new JsonSerializerSettings
        {
          NullValueHandling = NullValueHandling.Ignore
        });
        if (!(form.SelectedPatient is null))
        {
          IPaziente patient = form.GetPatientAdapter().GetPatientFromId(form.SelectedPatient.IdStr);
          // Compares with ordinary string equality, so case or whitespace differences between the
          // service's assisted-person id and the local fiscal code drop the record.
          screenings = screenings.FindAll((Scheda p) => p.idAssistito == ((IPazienteBase)patient).CodiceFiscale);
        }
        foreach (Scheda item in screenings)
        {
          // Errors are caught per record, so one failed lookup leaves that record's name as
          // deserialized and the loop goes on to the next one.
          try
          {
            string patientName = LookupPatientName(item.idAssistito, dbParams);
            // A found name gets a fixed prefix. A record with no match gets a fixed fallback text
            // instead, so the name is never empty after a successful lookup.
            item.nome = ((!string.IsNullOrEmpty(patientName)) ? (StringResources.StringDecoder.GetText(-414577081 >> 2 ^ -103640543) + patientName) : StringResources.StringDecoder.GetText(185069933 + -641386814 ^ -456326435));
          }
          catch (Exception)
          {
          }
        }
      }
      // Sorting by the filled-in name groups the records by patient. OrderBy puts null names first
      // and keeps the original order among equal names.
      screenings = screenings.OrderBy((Scheda ord) => ord.nome).ToList();
      form.ResultsBindingSource.DataSource = screenings;
      // The send and print buttons are enabled only when at least one record is shown. SetGUI
      // hides both of them.
      form.btnSend.Enabled = (screenings.Count > 0);
      form.lblTotali.Text = StringResources.StringDecoder.GetText(-2069061909 ^ -2069056083) + screenings.Count().ToString() + StringResources.StringDecoder.GetText(-(-1690996967) ^ 1690992983);
      form.btnStampa.Enabled = (screenings.Count > 0);
    }

    /// <summary>
    /// Runs a GET against the configured screening endpoint with a fiscal code appended to the URL
    /// and a freshly fetched token in a header. Returns the raw body whatever the status code, so
    /// callers see an error body the same way as data.
    /// </summary>
    public string FetchScreenings(string fiscalCode)
    {
      // Both ServicePointManager settings are process-wide, so they apply to every later HTTPS
      // call in the process, not only to this one.
      ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
      ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
      string url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(586020034 ^ 586020976), StringResources.StringDecoder.GetText(~203105575 ^ -203099722), "");
      if (string.IsNullOrEmpty(url))
      {
        url = StringResources.StringDecoder.GetText(-301933021 ^ 1367082212 ^ -1082330783);
      }
      // The fiscal code is appended to the URL as it is, with no escaping, after a fixed path
      // segment.
      url = url + StringResources.StringDecoder.GetText(-2039775095 ^ -2039763781) + fiscalCode;
      RestClient client = new RestClient(url);
      RestRequest restRequest = new RestRequest();
      restRequest.Method = Method.Get;
      restRequest.AddHeader(StringResources.StringDecoder.GetText(-2103204214 >> 1 ^ -1051605425), StringResources.StringDecoder.GetText(-696657086 ^ -696658800));
      // GetAccessToken makes its own HTTP call, so every fetch costs two round trips. When the
      // token call fails, the header carries only the fixed prefix.
      restRequest.AddHeader(StringResources.StringDecoder.GetText(-1243387684 ^ 1752658274 ^ -577499804), StringResources.StringDecoder.GetText(-188834014 ^ -188841558) + GetAccessToken());
      RestResponse restResponse = client.Execute(restRequest);
      string content = restResponse.Content;
      // A failure in logging is swallowed so that it cannot stop the content from being returned.
      try
      {
        ManagerProxy.getInstance().DebugLogManager.LogRequest(url, StringResources.StringDecoder.GetText(1550022866 ^ 1550021992), StringResources.StringDecoder.GetText(-950076429 ^ -950085685), StringResources.StringDecoder.GetText(-1161168575 ^ -1161169745));
        ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + StringResources.StringDecoder.GetText(1417232629 ^ 1417235783) + restResponse.Content, StringResources.StringDecoder.GetText(-2103204214 >> 1 ^ -1051599105), StringResources.StringDecoder.GetText(-1601525117 << 6 ^ 581602552), StringResources.StringDecoder.GetText(1103725019 ^ 1103727669));
      }
      catch (Exception)
      {
      }
      return content;
    }

    public bool Send()
    {
      return true;
    }

    /// <summary>
    /// Reads a nation-level property as a boolean, using false when it is missing or not parseable
    /// as true/false. It then lets the local storage decide for this user, passing that value
    /// along.
    /// </summary>
    private bool IsSyncEnabled()
    {
      using (MilleDbStorage milleDbStorage = new MilleDbStorage(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
      {
        if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", StringResources.StringDecoder.GetText(517556498 - -1233293890 ^ 1750844606)), out bool result))
        {
          result = false;
        }
        return milleDbStorage.IsSyncEnabled(user.IdMw.IdStr, result);
      }
    }

    /// <summary>
    /// Asks the user to confirm, using the contact's name in the message. On Yes it makes that
    /// contact the selected patient, switches the form's patient radio button and runs the
    /// extraction again, so ExtractAndShowData then filters to that patient.
    /// </summary>
    private void FilterOnSelectedContact()
    {
      int rowIndex = form.resultsGrid.SelectedCells[0].RowIndex;
      ContactsView contactsView = (ContactsView)form.resultsGrid.Rows[rowIndex].DataBoundItem;
      if (TopMostMessageBox.Show(StringResources.StringDecoder.GetText(-1987798044 + 1576459346 ^ -411347164) + contactsView.Nome + StringResources.StringDecoder.GetText(733476156 + -811958510 ^ -78488810), StringResources.StringDecoder.GetText(-1548022260 ^ -1548017326), MessageBoxButtons.YesNo) == DialogResult.Yes)
      {
        form.SelectedPatient = new IdMwPatient(contactsView.PatientId);
        form.radioButton2.Checked = true;
        form.radioButton2.Text = (contactsView.Nome ?? "");
        form.btnEstrai_Click(null, null);
      }
    }

    public string Stampa(out string htmlPage)
    {
      htmlPage = string.Empty;
      return "";
    }

    /// <summary>
    /// Handles a click only when the column name, lowercased, equals the decoded name. It reads the
    /// current row's cells, requests the receipt PDF, writes it to a temp file and opens that file.
    /// Any failure, including a null cell value, is swallowed, and the cursor is restored in
    /// finally.
    /// </summary>
    public void GridCellClick(int columnIndex)
    {
      if (form.resultsGrid.Columns[columnIndex].Name.ToLower() == StringResources.StringDecoder.GetText(-759667596 ^ -759674834))
      {
        try
        {
          Cursor.Current = Cursors.WaitCursor;
          // The waiver flag is true when the named cell's text contains a fixed substring. That
          // flag selects the endpoint used in RicevutaArruolamento.
          bool rinuncia = form.resultsGrid.CurrentRow.Cells[StringResources.StringDecoder.GetText(~-1987624560 ^ 1987615153)].Value.ToString().Contains(StringResources.StringDecoder.GetText(1673298140 ^ 2055200849 ^ 432229603));
          string cfPaziente = form.resultsGrid.CurrentRow.Cells[StringResources.StringDecoder.GetText(-1403674375 ^ -1505463636 ^ 168937563)].Value.ToString();
          string idScheda = form.resultsGrid.CurrentRow.Cells[StringResources.StringDecoder.GetText(824046174 ^ 824040300)].Value.ToString();
          byte[] pdf = RicevutaArruolamento(((IPdsUser)form.CurrentUser).CodiceFiscale, cfPaziente, StringResources.StringDecoder.GetText(-(76516385) ^ -76521635), idScheda, rinuncia);
          // A new GUID in the name keeps earlier receipts from being overwritten. The files are
          // left in the temp folder.
          string tempFileName = Path.GetTempPath() + Guid.NewGuid().ToString() + StringResources.StringDecoder.GetText(-(-1841220229) ^ 1841228419);
          // If no PDF came back, the pdf is null and WriteAllBytes throws. The catch below then
          // means nothing is opened.
          File.WriteAllBytes(tempFileName, pdf);
          // Process.Start on a file path hands it to whichever application is associated with that
          // extension.
          Process.Start(tempFileName);
        }
        catch (Exception)
        {
        }
        finally
        {
          Cursor.Current = Cursors.Default;
        }
      }
    }

    /// <summary>
    /// Posts a JSON receipt request to one of two endpoints, chosen by the waiver flag. Each
    /// endpoint is overridable by a region property and has its own default. The request object is
    /// signed with a certificate and the signature goes in a header. Returns the decoded PDF bytes
    /// when the reply contains a marker string, and null otherwise.
    /// </summary>
    private byte[] RicevutaArruolamento(string cfArruolatore, string cfPaziente, string idProgramma, string idScheda, bool rinuncia = false)
    {
      ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
      ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
      string text = string.Empty;
      // Ignoring missing members lets the reply carry fields that ResponseInvio does not declare
      // without failing the parse.
      JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
      {
        NullValueHandling = NullValueHandling.Ignore,
        MissingMemberHandling = MissingMemberHandling.Ignore
      };
      if (!rinuncia)
      {
        text = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(1318362807 ^ 1318359557), StringResources.StringDecoder.GetText(41300812 - 127308084 ^ -86012268), "");
        if (string.IsNullOrEmpty(text))
        {
          text = StringResources.StringDecoder.GetText(-(1681606225) ^ -1681615599);
        }
      }
      else
      {
        text = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(-1603613251 << 3 ^ 55992666), StringResources.StringDecoder.GetText(-(-1690996967) ^ 1691008385), "");
        if (string.IsNullOrEmpty(text))
        {
          text = StringResources.StringDecoder.GetText(514153870 >> 5 ^ 16058182);
        }
      }
      RestClient restClient = new RestClient(text);
      RestRequest restRequest = new RestRequest();
      restRequest.Method = Method.Post;
      restRequest.AddHeader(StringResources.StringDecoder.GetText(-1987798044 + 1576459346 ^ -411341508), StringResources.StringDecoder.GetText(517556498 - -1233293890 ^ 1750848646));
      restRequest.AddHeader(StringResources.StringDecoder.GetText(-301933021 ^ 1367082212 ^ -1082339811), StringResources.StringDecoder.GetText(~2011954514 ^ -2011947995) + GetAccessToken());
      RicevutaRequest ricevutaRequest = new RicevutaRequest();
      ricevutaRequest.idAssistito = cfPaziente;
      ricevutaRequest.idProgramma = idProgramma;
      ricevutaRequest.cfUtente = cfArruolatore;
      ricevutaRequest.idSchedaScreening = idScheda;
      // The role is a fixed value, so every receipt is requested with the same role whatever user
      // is logged in.
      ricevutaRequest.ruolo = StringResources.StringDecoder.GetText(2002574487 ^ 2002580185);
      restRequest.AddJsonBody(ricevutaRequest, StringResources.StringDecoder.GetText(-2008100727 ^ -2008096933));
      string text2 = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(StringResources.StringDecoder.GetText(583919670 ^ 583918724), StringResources.StringDecoder.GetText(-1715055053 ^ 1186948035 ^ -545707202), "");
      if (string.IsNullOrEmpty(text2))
      {
        text2 = StringResources.StringDecoder.GetText(unchecked(563496963 + 1941682983) ^ -1789780516);
      }
      // The certificate file is the configured file name appended to a fixed prefix, opened with a
      // fixed second argument as its password. A missing file or a wrong password throws here, and
      // GridCellClick catches it.
      X509Certificate2 certificate = new X509Certificate2(StringResources.StringDecoder.GetText(-449916207 ^ -645818748 ^ 1018125129) + text2, StringResources.StringDecoder.GetText(1317445789 ^ 1317453751));
      // The signature covers Newtonsoft's compact serialization of the request object with null
      // fields kept. Any field added to RicevutaRequest is therefore covered by it.
      byte[] value = SignWithCertificate(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ricevutaRequest, Formatting.None)), certificate);
      restRequest.AddHeader(StringResources.StringDecoder.GetText(1641700876 + -960771349 ^ 680933301), Convert.ToBase64String(value, Base64FormattingOptions.None));
      RestResponse restResponse = restClient.Execute(restRequest);
      string content = restResponse.Content;
      try
      {
        // The log entry is labelled differently for waiver and normal receipts, and the same label
        // is used for both the request and the response.
        string requestHeader = (rinuncia ? StringResources.StringDecoder.GetText(181108754 ^ 181120662) : StringResources.StringDecoder.GetText(-440946334 ^ -440950982));
        ManagerProxy.getInstance().DebugLogManager.LogRequest(text, StringResources.StringDecoder.GetText(454451013 ^ 454447871), requestHeader, StringResources.StringDecoder.GetText(1041191187 + -594691161 ^ 446497108));
        ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + StringResources.StringDecoder.GetText(1550022866 ^ 1550021984) + restResponse.Content, StringResources.StringDecoder.GetText(-818844866 ^ -818846076), requestHeader, StringResources.StringDecoder.GetText(-1863454079 ^ -2138911307 ^ 275722970));
      }
      catch (Exception)
      {
      }
      // The marker check guards the parse. An error body without the marker gives null, while a
      // marked body with an invalid or null Base64 field throws to the caller.
      if (content != null && content.Contains(StringResources.StringDecoder.GetText(1417232629 ^ 1417239065)))
      {
        return Convert.FromBase64String(JsonConvert.DeserializeObject<ResponseInvio>(content, jsonSerializerSettings).pdf);
      }
      return null;
    }

    /// <summary>
    /// Accepts the server certificate only when there are no SSL policy errors of any kind, which
    /// matches the default check. Because it is installed globally, it applies to every connection
    /// in the process.
    /// </summary>
    private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Builds the mobile-number contact list. The patient always comes first. Father, mother, first
    /// and second guardian and caregiver follow in that fixed order, each one only when its id is
    /// set and its record is found with a non-empty mobile number. The related people are always
    /// marked as adults.
    /// </summary>
    private static List<Contact> BuildMobileContacts(IPatientAdapter<IPaziente> adapter, ContactsView contact, Dictionary<ContactAddressType, string> addresses)
    {
      List<Contact> list = new List<Contact>();
      IPaziente paziente = adapter.GetPatientFromId(new IdMwPatient(contact.PatientId).IdStr);
      Contact patientContact = new Contact();
      Dictionary<ContactAddressType, string> patientAddresses;
      // When the owner field differs from the fixed value, the patient's own stored mobile number
      // is used. Otherwise the passed dictionary is attached by reference, so later changes to it
      // also show up in the contact.
      if (!contact.ProprietarioCellulare.Equals(StringResources.StringDecoder.GetText(-212670490 + 390110933 ^ 177448979)))
      {
        patientAddresses = new Dictionary<ContactAddressType, string>();
        patientAddresses.Add(ContactAddressType.Cellulare, paziente.Cellulare);
      }
      else
      {
        patientAddresses = addresses;
      }
      patientContact.contactAddresses = patientAddresses;
      patientContact.fullName = contact.Nome;
      patientContact.idMw = contact.PatientId;
      patientContact.isUnderage = (CalculateAge(contact.DataNascita) < 18);
      patientContact.role = StringResources.StringDecoder.GetText(~433088189 ^ -433080342);
      list.Add(patientContact);
      // The check is on IdEsa while the lookup uses IdStr. An entry with an empty IdEsa is skipped
      // even if IdStr is set.
      if (!string.IsNullOrEmpty(contact.Padre?.IdEsa))
      {
        IPaziente padre = adapter.GetPatientFromId(contact.Padre?.IdStr);
        if (padre != null && !string.IsNullOrEmpty(padre.Cellulare))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Cellulare, padre.Cellulare } },
            fullName = padre.Cognome + StringResources.StringDecoder.GetText(1837166122 ^ 1837170586) + padre.Nome,
            idMw = padre.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(~2011954514 ^ -2011943919)
          });
        }
      }
      if (!string.IsNullOrEmpty(contact.Madre?.IdEsa))
      {
        IPaziente madre = adapter.GetPatientFromId(contact.Madre?.IdStr);
        if (madre != null && !string.IsNullOrEmpty(madre.Cellulare))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Cellulare, madre.Cellulare } },
            fullName = madre.Cognome + StringResources.StringDecoder.GetText(-1987798044 + 1576459346 ^ -411342458) + madre.Nome,
            idMw = madre.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(-244398653 << 3 ^ -1955200814)
          });
        }
      }
      if (!string.IsNullOrEmpty(contact.Tutore?.IdEsa))
      {
        IPaziente tutore = adapter.GetPatientFromId(contact.Tutore?.IdStr);
        if (tutore != null && !string.IsNullOrEmpty(tutore.Cellulare))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Cellulare, tutore.Cellulare } },
            fullName = tutore.Cognome + StringResources.StringDecoder.GetText(-1603613251 << 3 ^ 55999576) + tutore.Nome,
            idMw = tutore.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(-759667596 ^ -759674196)
          });
        }
      }
      if (!string.IsNullOrEmpty(contact.Tutore2?.IdEsa))
      {
        IPaziente secondoTutore = adapter.GetPatientFromId(contact.Tutore2?.IdStr);
        if (secondoTutore != null && !string.IsNullOrEmpty(secondoTutore.Cellulare))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Cellulare, secondoTutore.Cellulare } },
            fullName = secondoTutore.Cognome + StringResources.StringDecoder.GetText(-1715055053 ^ 1186948035 ^ -545708992) + secondoTutore.Nome,
            idMw = secondoTutore.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(-1161168575 ^ -1161177175)
          });
        }
      }
      if (!string.IsNullOrEmpty(contact.CareGiver?.IdEsa))
      {
        IPaziente careGiver = adapter.GetPatientFromId(contact.CareGiver?.IdStr);
        if (careGiver != null && !string.IsNullOrEmpty(careGiver.Cellulare))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Cellulare, careGiver.Cellulare } },
            fullName = careGiver.Cognome + StringResources.StringDecoder.GetText(1211925939 ^ 1211929603) + careGiver.Nome,
            idMw = careGiver.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(-1403674375 ^ -1505463636 ^ 168950959)
          });
        }
      }
      return list;
    }

    /// <summary>
    /// Builds the e-mail contact list in the same way as BuildMobileContacts: the patient first,
    /// then each related person whose record has a non-empty e-mail address. The patient's address
    /// is taken from the record or from the passed dictionary, depending on the owner field.
    /// </summary>
    private static List<Contact> BuildEmailContacts(IPatientAdapter<IPaziente> adapter, ContactsView contact, Dictionary<ContactAddressType, string> addresses)
    {
      List<Contact> list = new List<Contact>();
      IPaziente paziente = adapter.GetPatientFromId(new IdMwPatient(contact.PatientId).IdStr);
      Contact patientContact = new Contact();
      Dictionary<ContactAddressType, string> patientAddresses;
      if (!contact.ProprietarioEmail.Equals(StringResources.StringDecoder.GetText(646971472 ^ 646983416)))
      {
        patientAddresses = new Dictionary<ContactAddressType, string>();
        patientAddresses.Add(ContactAddressType.Email, paziente.Email);
      }
      else
      {
        patientAddresses = addresses;
      }
      patientContact.contactAddresses = patientAddresses;
      patientContact.fullName = contact.Nome;
      patientContact.idMw = contact.PatientId;
      patientContact.isUnderage = (CalculateAge(contact.DataNascita) < 18);
      patientContact.role = StringResources.StringDecoder.GetText(1282741219 ^ 1282751819);
      list.Add(patientContact);
      if (!string.IsNullOrEmpty(contact.Padre?.IdEsa))
      {
        IPaziente padre = adapter.GetPatientFromId(contact.Padre?.IdStr);
        if (padre != null && !string.IsNullOrEmpty(padre.Email))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, padre.Email } },
            fullName = padre.Cognome + StringResources.StringDecoder.GetText(-(135048538) ^ -135052522) + padre.Nome,
            idMw = padre.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(2086403107 << 6 ^ 385820284)
          });
        }
      }
      if (!string.IsNullOrEmpty(contact.Madre?.IdEsa))
      {
        IPaziente madre = adapter.GetPatientFromId(contact.Madre?.IdStr);
        if (madre != null && !string.IsNullOrEmpty(madre.Email))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, madre.Email } },
            fullName = madre.Cognome + StringResources.StringDecoder.GetText(512327493 ^ 464766318 ^ 87731099) + madre.Nome,
            idMw = madre.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(-1855971481 ^ -1855966803)
          });
        }
      }
      if (!string.IsNullOrEmpty(contact.Tutore?.IdEsa))
      {
        IPaziente tutore = adapter.GetPatientFromId(contact.Tutore?.IdStr);
        if (tutore != null && !string.IsNullOrEmpty(tutore.Email))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, tutore.Email } },
            fullName = tutore.Cognome + StringResources.StringDecoder.GetText(2049035959 ^ 2049040135) + tutore.Nome,
            idMw = tutore.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(-2013121487 ^ -2013127959)
          });
        }
      }
      if (!string.IsNullOrEmpty(contact.Tutore2?.IdEsa))
      {
        IPaziente secondoTutore = adapter.GetPatientFromId(contact.Tutore2?.IdStr);
        if (secondoTutore != null && !string.IsNullOrEmpty(secondoTutore.Email))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, secondoTutore.Email } },
            fullName = secondoTutore.Cognome + StringResources.StringDecoder.GetText(389390839 ^ -368896418 ^ -46750183) + secondoTutore.Nome,
            idMw = secondoTutore.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(-440946334 ^ -440950902)
          });
        }
      }
      if (!string.IsNullOrEmpty(contact.CareGiver?.IdEsa))
      {
        IPaziente careGiver = adapter.GetPatientFromId(contact.CareGiver?.IdStr);
        if (careGiver != null && !string.IsNullOrEmpty(careGiver.Email))
        {
          list.Add(new Contact
          {
            contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, careGiver.Email } },
            fullName = careGiver.Cognome + StringResources.StringDecoder.GetText(411959035 ^ 1105152292 ^ 1498588783) + careGiver.Nome,
            idMw = careGiver.IdMw.IdEsa,
            isUnderage = false,
            role = StringResources.StringDecoder.GetText(1069989234 ^ 1069978504)
          });
        }
      }
      return list;
    }

    /// <summary>
    /// Hashes the data with SHA-256 and signs that hash with the certificate's RSA private key. The
    /// OID passed to SignHash comes from the decoded algorithm name and must name the same hash. A
    /// certificate without a private key reaches the throw, and a key of another type fails at the
    /// cast instead.
    /// </summary>
    public byte[] SignWithCertificate(byte[] data, X509Certificate2 certificate)
    {
      RSACryptoServiceProvider rSACryptoServiceProvider = (RSACryptoServiceProvider)certificate.PrivateKey;
      if (rSACryptoServiceProvider == null)
      {
        throw new Exception(StringResources.StringDecoder.GetText(-(76516385) ^ -76523821));
      }
      SHA256Managed sHA256Managed = new SHA256Managed();
      byte[] rgbHash = sHA256Managed.ComputeHash(data);
      return rSACryptoServiceProvider.SignHash(rgbHash, CryptoConfig.MapNameToOID(StringResources.StringDecoder.GetText(-1788264668 << 2 ^ 1436866990)));
    }

    /// <summary>
    /// Counts whole years, taking one off when this year's birthday has not come yet. Example: born
    /// on day 15 of month 8 and checked on day 14 of month 8, fourteen years later, gives 14 - 1 =
    /// 13. A 29 February birthday counts only from 1 March in non-leap years. The time of day in
    /// birthDate is ignored.
    /// </summary>
    public static int CalculateAge(DateTime birthDate)
    {
      DateTime today = DateTime.Today;
      int age = today.Year - birthDate.Year;
      if (birthDate.Month > today.Month)
      {
        age--;
      }
      else if (birthDate.Month == today.Month && birthDate.Day > today.Day)
      {
        age--;
      }
      return age;
    }

    /// <summary>
    /// Tells the caller that this extractor works on a single patient.
    /// </summary>
    public enRetrieveType GetRetrieveType()
    {
      return enRetrieveType.OnlySinglePAtient;
    }

    public void PostSend(bool result)
    {
    }

    /// <summary>
    /// Turns the vaccine's administration route into a pair of strings through exact,
    /// case-sensitive comparisons, checked in order. Two different inputs lead to the same pair.
    /// Any other value, including null, gets the final default pair.
    /// </summary>
    private static Tuple<string, string> MapAdministrationRoute(Vaccino vaccine)
    {
      string viaDiSomministrazione = vaccine.ViaDiSomministrazione;
      if (viaDiSomministrazione == StringResources.StringDecoder.GetText(-1896151945 ^ -1896142055))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(-2039775095 ^ -2039763161), StringResources.StringDecoder.GetText(-71340335 ^ -71351961));
      }
      if (viaDiSomministrazione == StringResources.StringDecoder.GetText(-(-1841220229) ^ 1841227251))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(1359944587 - 1537204376 ^ -177269467), StringResources.StringDecoder.GetText(-1924692078 >> 2 ^ -481178054));
      }
      if (viaDiSomministrazione == StringResources.StringDecoder.GetText(389390839 ^ -368896418 ^ -46753577))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(-1172961957 ^ -1172952415), StringResources.StringDecoder.GetText(-1036671920 ^ -1036676014));
      }
      if (viaDiSomministrazione == StringResources.StringDecoder.GetText(580331266 << 6 ^ -1513492730))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(-2008100727 ^ -2008096617), StringResources.StringDecoder.GetText(1874045711 - 1509116340 ^ 364925309));
      }
      if (viaDiSomministrazione == StringResources.StringDecoder.GetText(~203105575 ^ -203098794) || viaDiSomministrazione == StringResources.StringDecoder.GetText(-665832344 ^ -665838648))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(-818844866 ^ -818849014), StringResources.StringDecoder.GetText(1384192966 << 4 ^ 672238684));
      }
      return new Tuple<string, string>(StringResources.StringDecoder.GetText(-1303509447 >> 4 ^ -81473587), StringResources.StringDecoder.GetText(-1303509447 >> 4 ^ -81473579));
    }

    /// <summary>
    /// Maps the injection site to a pair of strings, testing the site values first and the vaccine
    /// code only when no site matched. A record with both a known site and a known code therefore
    /// gets the site's pair. When neither matches, the result is a pair of empty strings.
    /// </summary>
    private static Tuple<string, string> MapInjectionSite(Vaccino vaccine)
    {
      string sitoInoculo = vaccine.SitoInoculo;
      if (sitoInoculo == StringResources.StringDecoder.GetText(210142092 >> 6 ^ 3287644))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(702515460 ^ -48136646 ^ -721495920), StringResources.StringDecoder.GetText(1384192966 << 4 ^ 672238818));
      }
      if (sitoInoculo == StringResources.StringDecoder.GetText(1069989234 ^ 1069976872))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(-565624928 + -826803644 ^ -1392437730), StringResources.StringDecoder.GetText(-713839751 ^ -713843759));
      }
      if (sitoInoculo == StringResources.StringDecoder.GetText(-1303509447 >> 4 ^ -81473535))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(-1392751251 - 1978854523) ^ 923356964), StringResources.StringDecoder.GetText(-2081370564 ^ -2081358090));
      }
      if (sitoInoculo == StringResources.StringDecoder.GetText(590123762 - -145425536 ^ 735553304))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(-1097587599 + -2003165916) ^ 1194226059), StringResources.StringDecoder.GetText(2049035959 ^ 2049048485));
      }
      if (sitoInoculo == StringResources.StringDecoder.GetText(517556498 - -1233293890 ^ 1750854438))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(2128924381 - -1795761916) ^ -370293267), StringResources.StringDecoder.GetText(1550022866 ^ 1550010756));
      }
      if (sitoInoculo == StringResources.StringDecoder.GetText(1104297842 ^ 1104285448))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(1281937071 ^ 1281949655), StringResources.StringDecoder.GetText(-1303509447 >> 4 ^ -81473311));
      }
      if (sitoInoculo == StringResources.StringDecoder.GetText(~-1987624560 ^ 1987613135))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(2128924381 - -1795761916) ^ -370293671), StringResources.StringDecoder.GetText(41300812 - 127308084 ^ -86011238));
      }
      // The vaccine code is the fallback only. These three codes supply a site when the record's
      // own site value is missing or not recognized.
      if (vaccine.CodiceVaccino == StringResources.StringDecoder.GetText(733476156 + -811958510 ^ -78494266))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(389390839 ^ -368896418 ^ -46753709), StringResources.StringDecoder.GetText(2002574487 ^ 2002578495));
      }
      if (vaccine.CodiceVaccino == StringResources.StringDecoder.GetText(583919670 ^ 583915942))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(1103725019 ^ 1103736437), StringResources.StringDecoder.GetText(-950076429 ^ -950088847));
      }
      if (vaccine.CodiceVaccino == StringResources.StringDecoder.GetText(-1460634022 + 923026967 ^ -537594391))
      {
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(824046174 ^ 824040944), StringResources.StringDecoder.GetText(-440946334 ^ -440958496));
      }
      return new Tuple<string, string>("", "");
    }
  }
}
