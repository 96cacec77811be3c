using System;
using System.Linq;
using System.Windows.Forms;

namespace MilleExtractor
{
    /// <summary>
    /// Asks for the injection site to use for the doses that have none. The choices are the sites
    /// the vaccination extractors' site map knows; sitoInoculo stays null when the dialog is closed
    /// without a choice.
    /// </summary>
    public partial class frmInoculo : Form
    {
        public string sitoInoculo;

        public frmInoculo()
        {
            InitializeComponent();
            cmbSito.Items.AddRange(App.Immunization.ImmunizationExtractor.SiteLookup.Keys.Cast<object>().ToArray());
            if (cmbSito.Items.Count > 0)
                cmbSito.SelectedIndex = 0;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            sitoInoculo = cmbSito.SelectedItem as string;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnAnnulla_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
