/*
 * Lets the user search patients by txtCognome, txtNome or txtCodiceFiscale, lists the matches, and
 * publishes a selection through OnSelectPatient, with SelectedID and Nominativo set first.
 * StartSearch queries the queue database. When the extractor is exactly an ImmunizationExtractor,
 * it also reloads the matches through the PDS back end and keeps only Interno patients.
 * ShowPatientInfosList then stores each patient's IdEsa in its row Tag, and the selection handler
 * turns that Tag back into an IdMwPatient. btAnonimo and double-click both close the form;
 * btAnonimo also clears SelectedID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter;
using MilleBridge.Queue;
using Millennium.PDS.Contract;
using Utility;
using Vaccination.Extraction;

namespace MilleExtractor
{
    public partial class FindPatient : Form
    {
        public event SelectedGridItemChangedEventHandler OnSelectPatient;
        private DBConnectionParams paramsDbConfig;

        public IExtractor ExtractorConfig { get; set; }

        /// <summary>
        /// ID Patient selezionato.
        /// N.B. da utilizzare solo dopo la raisa del'evento OnSelectPatient
        /// </summary>
        public IdMwPatient SelectedID { get; set; }

        /// <summary>
        /// Nominativo del paziente nel formato &lt;Cognome&gt; &lt;Nome&gt;
        /// </summary>
        public string Nominativo { get; set; }

        private bool FormClosedExternally { get; set; }

        public FindPatient()
        {
            // The DB parameters are read once, when the form is built, and every search reuses
            // them.
            paramsDbConfig = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            InitializeComponent();
        }

        private void btnRicerca_Click(object sender, EventArgs e)
        {
            StartSearch();
        }

        private void ShowPatientInfosList(List<Paziente> pazienti)
        {
            lstPatient.Items.Clear();

            Cursor = Cursors.WaitCursor;

            // Each patient becomes one row: Cognome as the item text, then Nome, CodiceFiscale and
            // a sex letter. Any Sesso other than Male shows as F. The list has only three columns,
            // so the sex sub-item is stored but not displayed.
            foreach (IPaziente paziente in pazienti)
            {
                ListViewItem item = new ListViewItem();
                item.Text = paziente.Cognome;
                // lstPatient_SelectedIndexChanged reads this Tag back with ToString to build
                // SelectedID.
                item.Tag = paziente.IdMw.IdEsa;

                ListViewItem.ListViewSubItem nome = new ListViewItem.ListViewSubItem(item, paziente.Nome, System.Drawing.Color.Green, item.BackColor, item.Font);
                ListViewItem.ListViewSubItem codiceFiscale = new ListViewItem.ListViewSubItem(item, paziente.CodiceFiscale, System.Drawing.Color.Green, item.BackColor, item.Font);
                string sesso = (paziente.Sesso == Sesso.Male)?"M":"F";
                ListViewItem.ListViewSubItem sessoVal = new ListViewItem.ListViewSubItem(item, sesso, System.Drawing.Color.Green, item.BackColor, item.Font);

                item.SubItems.Add(nome);
                item.SubItems.Add(codiceFiscale);
                item.SubItems.Add(sessoVal);

                lstPatient.Items.Add(item);                
            }

            // DoEvents lets the filled list repaint before the wait cursor is cleared.
            Application.DoEvents();
            Cursor = Cursors.Default;
        }

        private void StartSearch()
        {
            // At least one of the three fields must be non-empty. Otherwise a message is shown and
            // nothing is queried.
            if (string.IsNullOrEmpty(txtCognome.Text) && string.IsNullOrEmpty(txtNome.Text)
                && string.IsNullOrEmpty(txtCodiceFiscale.Text))
            {
                MessageBox.Show(Utility.Translation.InputCodiceFiscaleOCognome);
                return;
            }

            List<Paziente> pazienti = new List<Paziente>();
            using (AdoQueueDao dao = new AdoQueueDao(paramsDbConfig))
            {
                string cognome = txtCognome.Text;
                string nome = txtNome.Text;
                string codFis = txtCodiceFiscale.Text;

                pazienti = dao.GetPazienti(cognome, nome, codFis, string.Empty);
            }

            try
            {
                // The type must match exactly, so a subclass of ImmunizationExtractor skips the
                // reload and the filter.
                if (ExtractorConfig != null && ExtractorConfig.GetType() == typeof(ImmunizationExtractor))
                {
                    using (PazienteAdapter paziAdapter = new PazienteAdapter(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                    {
                        // Reloads the matches by IdStr through the PDS back end and casts each
                        // result to Paziente. A failure in this step, including a bad cast, lands
                        // in the catch block.
                        pazienti =
                            paziAdapter.GetPatientFromIdLst(pazienti.Select(item => item.IdMw.IdStr).ToList()).ConvertAll(
                                p => (Paziente)p);
                    }
                    //Filtro i soli interni
                    pazienti = pazienti.FindAll(p => p.TipoConvenzione == Beans.Convenzione.Interno);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                pazienti.Clear();
            }

            // If the reload or filter throws, its error is shown and the list is left empty.
            ShowPatientInfosList(pazienti);
        }

        private void lstPatient_SelectedIndexChanged(object sender, EventArgs e)
        {
            string pdsID = null;

            Cursor = Cursors.WaitCursor;

            // MultiSelect is false, so at most one item is visited. Nominativo is the item text
            // plus a space and the first sub-item: for example, text X and sub-item Y give "X Y".
            foreach (ListViewItem item in ((ListView)sender).SelectedItems)
            {
                pdsID = item.Tag.ToString();
                Nominativo = item.Text;

                if (item.SubItems.Count > 1)
                {
                    Nominativo += " ";
                    Nominativo += item.SubItems[1].Text;
                }
            }

            // The event also fires when the selection is emptied, for example by Items.Clear in
            // ShowPatientInfosList. In that case only the cursor is restored and nothing is
            // published.
            if (pdsID == null)
            {
                Cursor = Cursors.Default;
                return;
            }

            SelectedID = new IdMwPatient(pdsID);

            if (OnSelectPatient != null)
            {
                // Subscribers receive a null sender and null args, so they must read SelectedID
                // and Nominativo from the form itself.
                OnSelectPatient(null, null);
            }

            Cursor = Cursors.Default;
        }

        private void txtCognome_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                StartSearch();
            }
        }

        private void txtNome_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                StartSearch();
            }
        }

        private void txtCodiceFiscale_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                StartSearch();
            }
        }

        private void btnTrova_Click(object sender, EventArgs e)
        {
            StartSearch();
        }

        private void btnCerca_Click(object sender, EventArgs e)
        {
            StartSearch();
        }

        public void CloseForm()
        {
            FormClosedExternally = true;
            Close();
        }

        private void FindPatient_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void btnChiudi_MouseDown(object sender, MouseEventArgs e)
        {
            this.Close();
        }

        private void btAnonimo_Click(object sender, EventArgs e)
        {
            // Clears SelectedID, so a caller reading it after the form closes sees null.
            // OnSelectPatient is not raised on this path.
            SelectedID = null;
            this.Close();
        }

        private void lstPatient_DoubleClick(object sender, EventArgs e)
        {
            // A double-click closes the form. The selection was already published by
            // SelectedIndexChanged when the row was first clicked.
            this.Close();
        }
    }
}
