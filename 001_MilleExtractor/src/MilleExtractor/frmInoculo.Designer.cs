namespace MilleExtractor
{
    partial class frmInoculo
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblSito;
        private System.Windows.Forms.ComboBox cmbSito;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnAnnulla;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblSito = new System.Windows.Forms.Label();
            this.cmbSito = new System.Windows.Forms.ComboBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnAnnulla = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblSito
            // 
            this.lblSito.AutoSize = true;
            this.lblSito.Location = new System.Drawing.Point(12, 15);
            this.lblSito.Name = "lblSito";
            this.lblSito.Text = "Sito di inoculo predefinito";
            // 
            // cmbSito
            // 
            this.cmbSito.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSito.Location = new System.Drawing.Point(12, 35);
            this.cmbSito.Name = "cmbSito";
            this.cmbSito.Size = new System.Drawing.Size(280, 21);
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(136, 70);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.Text = "Ok";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnAnnulla
            // 
            this.btnAnnulla.Location = new System.Drawing.Point(217, 70);
            this.btnAnnulla.Name = "btnAnnulla";
            this.btnAnnulla.Size = new System.Drawing.Size(75, 23);
            this.btnAnnulla.Text = "Annulla";
            this.btnAnnulla.Click += new System.EventHandler(this.btnAnnulla_Click);
            // 
            // frmInoculo
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnAnnulla;
            this.ClientSize = new System.Drawing.Size(304, 105);
            this.Controls.Add(this.lblSito);
            this.Controls.Add(this.cmbSito);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnAnnulla);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmInoculo";
            this.Text = "Sito di inoculo";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
