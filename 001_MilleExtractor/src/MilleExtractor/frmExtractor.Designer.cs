namespace MilleExtractor
{
    partial class frmExtractor
    {
        private System.ComponentModel.IContainer components = null;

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
            this.components = new System.ComponentModel.Container();
            this.resultsGrid = new System.Windows.Forms.DataGridView();
            this.ResultsBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.radioButton3 = new System.Windows.Forms.RadioButton();
            this.lDataDa = new System.Windows.Forms.Label();
            this.fromDatePicker = new System.Windows.Forms.DateTimePicker();
            this.lblAl = new System.Windows.Forms.Label();
            this.toDatePicker = new System.Windows.Forms.DateTimePicker();
            this.chkInfluenza = new System.Windows.Forms.CheckBox();
            this.chkPneumo = new System.Windows.Forms.CheckBox();
            this.chkCovid = new System.Windows.Forms.CheckBox();
            this.chkZoster = new System.Windows.Forms.CheckBox();
            this.chkOnlyOnline = new System.Windows.Forms.CheckBox();
            this.lblVaccino = new System.Windows.Forms.Label();
            this.lblPaz = new System.Windows.Forms.Label();
            this.lblTotali = new System.Windows.Forms.Label();
            this.btnEstrai = new System.Windows.Forms.Button();
            this.btnSend = new System.Windows.Forms.Button();
            this.btnStampa = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.resultsGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ResultsBindingSource)).BeginInit();
            this.SuspendLayout();
            //
            // imageList1: blank placeholders for the 17 state and action images
            //
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            for (int i = 0; i < 17; i++)
                this.imageList1.Images.Add(new System.Drawing.Bitmap(16, 16));
            //
            // radioButton1
            //
            this.radioButton1.Location = new System.Drawing.Point(12, 10);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(160, 20);
            this.radioButton1.Text = "Tutti i pazienti";
            this.radioButton1.Checked = true;
            //
            // radioButton2
            //
            this.radioButton2.Location = new System.Drawing.Point(180, 10);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(220, 20);
            this.radioButton2.Text = "Singolo assistito";
            this.radioButton2.Click += new System.EventHandler(this.radioButton2_Click);
            //
            // radioButton3
            //
            this.radioButton3.Location = new System.Drawing.Point(408, 10);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.Size = new System.Drawing.Size(180, 20);
            this.radioButton3.Text = "radioButton3";
            this.radioButton3.Visible = false;
            //
            // dates
            //
            this.lDataDa.Location = new System.Drawing.Point(12, 42);
            this.lDataDa.Name = "lDataDa";
            this.lDataDa.Size = new System.Drawing.Size(30, 20);
            this.lDataDa.Text = "Dal";
            this.fromDatePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.fromDatePicker.Location = new System.Drawing.Point(45, 40);
            this.fromDatePicker.Name = "fromDatePicker";
            this.fromDatePicker.Size = new System.Drawing.Size(110, 20);
            this.lblAl.Location = new System.Drawing.Point(165, 42);
            this.lblAl.Name = "lblAl";
            this.lblAl.Size = new System.Drawing.Size(25, 20);
            this.lblAl.Text = "Al";
            this.toDatePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.toDatePicker.Location = new System.Drawing.Point(192, 40);
            this.toDatePicker.Name = "toDatePicker";
            this.toDatePicker.Size = new System.Drawing.Size(110, 20);
            //
            // vaccine kinds
            //
            this.lblVaccino.Location = new System.Drawing.Point(12, 72);
            this.lblVaccino.Name = "lblVaccino";
            this.lblVaccino.Size = new System.Drawing.Size(60, 20);
            this.lblVaccino.Text = "Vaccino";
            this.chkInfluenza.Location = new System.Drawing.Point(75, 70);
            this.chkInfluenza.Name = "chkInfluenza";
            this.chkInfluenza.Size = new System.Drawing.Size(90, 20);
            this.chkInfluenza.Text = "Influenza";
            this.chkInfluenza.Checked = true;
            this.chkPneumo.Location = new System.Drawing.Point(170, 70);
            this.chkPneumo.Name = "chkPneumo";
            this.chkPneumo.Size = new System.Drawing.Size(100, 20);
            this.chkPneumo.Text = "Pneumococco";
            this.chkPneumo.Checked = true;
            this.chkCovid.Location = new System.Drawing.Point(275, 70);
            this.chkCovid.Name = "chkCovid";
            this.chkCovid.Size = new System.Drawing.Size(80, 20);
            this.chkCovid.Text = "Covid-19";
            this.chkCovid.Checked = true;
            this.chkZoster.Location = new System.Drawing.Point(360, 70);
            this.chkZoster.Name = "chkZoster";
            this.chkZoster.Size = new System.Drawing.Size(80, 20);
            this.chkZoster.Text = "Zoster";
            this.chkZoster.Checked = true;
            this.chkOnlyOnline.Location = new System.Drawing.Point(450, 70);
            this.chkOnlyOnline.Name = "chkOnlyOnline";
            this.chkOnlyOnline.Size = new System.Drawing.Size(120, 20);
            this.chkOnlyOnline.Text = "Solo online";
            //
            // buttons
            //
            this.btnEstrai.Location = new System.Drawing.Point(600, 8);
            this.btnEstrai.Name = "btnEstrai";
            this.btnEstrai.Size = new System.Drawing.Size(90, 26);
            this.btnEstrai.Text = "Estrai";
            this.btnEstrai.Click += new System.EventHandler(this.btnEstrai_Click);
            this.btnSend.Location = new System.Drawing.Point(600, 38);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(90, 26);
            this.btnSend.Text = "Invia";
            this.btnSend.Click += new System.EventHandler(this.btnOk_Click);
            this.btnStampa.Location = new System.Drawing.Point(600, 68);
            this.btnStampa.Name = "btnStampa";
            this.btnStampa.Size = new System.Drawing.Size(90, 26);
            this.btnStampa.Text = "Stampa";
            this.btnStampa.Click += new System.EventHandler(this.btnStampa_Click);
            //
            // labels
            //
            this.lblPaz.Location = new System.Drawing.Point(320, 42);
            this.lblPaz.Name = "lblPaz";
            this.lblPaz.Size = new System.Drawing.Size(270, 20);
            this.lblTotali.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.lblTotali.Location = new System.Drawing.Point(12, 478);
            this.lblTotali.Name = "lblTotali";
            this.lblTotali.Size = new System.Drawing.Size(300, 20);
            //
            // resultsGrid
            //
            this.resultsGrid.AllowUserToAddRows = false;
            this.resultsGrid.AllowUserToDeleteRows = false;
            this.resultsGrid.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.resultsGrid.AutoGenerateColumns = false;
            this.resultsGrid.DataSource = this.ResultsBindingSource;
            this.resultsGrid.Location = new System.Drawing.Point(12, 100);
            this.resultsGrid.Name = "resultsGrid";
            this.resultsGrid.Size = new System.Drawing.Size(776, 372);
            this.resultsGrid.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.resultsGrid_CellClick);
            //
            // frmExtractor
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 504);
            this.Controls.Add(this.resultsGrid);
            this.Controls.Add(this.radioButton1);
            this.Controls.Add(this.radioButton2);
            this.Controls.Add(this.radioButton3);
            this.Controls.Add(this.lDataDa);
            this.Controls.Add(this.fromDatePicker);
            this.Controls.Add(this.lblAl);
            this.Controls.Add(this.toDatePicker);
            this.Controls.Add(this.lblVaccino);
            this.Controls.Add(this.chkInfluenza);
            this.Controls.Add(this.chkPneumo);
            this.Controls.Add(this.chkCovid);
            this.Controls.Add(this.chkZoster);
            this.Controls.Add(this.chkOnlyOnline);
            this.Controls.Add(this.lblPaz);
            this.Controls.Add(this.lblTotali);
            this.Controls.Add(this.btnEstrai);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.btnStampa);
            this.Name = "frmExtractor";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Estrattore";
            ((System.ComponentModel.ISupportInitialize)(this.resultsGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ResultsBindingSource)).EndInit();
            this.ResumeLayout(false);
        }

        public System.Windows.Forms.DataGridView resultsGrid;
        public System.Windows.Forms.BindingSource ResultsBindingSource;
        public System.Windows.Forms.ImageList imageList1;
        public System.Windows.Forms.RadioButton radioButton1;
        public System.Windows.Forms.RadioButton radioButton2;
        public System.Windows.Forms.RadioButton radioButton3;
        public System.Windows.Forms.Label lDataDa;
        public System.Windows.Forms.DateTimePicker fromDatePicker;
        public System.Windows.Forms.Label lblAl;
        public System.Windows.Forms.DateTimePicker toDatePicker;
        public System.Windows.Forms.CheckBox chkInfluenza;
        public System.Windows.Forms.CheckBox chkPneumo;
        public System.Windows.Forms.CheckBox chkCovid;
        public System.Windows.Forms.CheckBox chkZoster;
        public System.Windows.Forms.CheckBox chkOnlyOnline;
        public System.Windows.Forms.Label lblVaccino;
        public System.Windows.Forms.Label lblPaz;
        public System.Windows.Forms.Label lblTotali;
        public System.Windows.Forms.Button btnEstrai;
        public System.Windows.Forms.Button btnSend;
        public System.Windows.Forms.Button btnStampa;
    }
}
