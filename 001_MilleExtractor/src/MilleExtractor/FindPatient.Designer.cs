namespace MilleExtractor
{
    partial class FindPatient
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblCognome;
        private System.Windows.Forms.Label lblNome;
        private System.Windows.Forms.TextBox txtCognome;
        private System.Windows.Forms.TextBox txtNome;
        private System.Windows.Forms.TextBox txtCodiceFiscale;
        private System.Windows.Forms.Label lblCodiceFiscale;
        private System.Windows.Forms.Button btnRicerca;
        private System.Windows.Forms.ListView lstPatient;
        private System.Windows.Forms.ColumnHeader colCognome;
        private System.Windows.Forms.ColumnHeader colNome;
        private System.Windows.Forms.ColumnHeader colCodiceFiscale;
        private System.Windows.Forms.Button btAnonimo;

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
            this.lblCognome = new System.Windows.Forms.Label();
            this.lblNome = new System.Windows.Forms.Label();
            this.txtCognome = new System.Windows.Forms.TextBox();
            this.txtNome = new System.Windows.Forms.TextBox();
            this.txtCodiceFiscale = new System.Windows.Forms.TextBox();
            this.lblCodiceFiscale = new System.Windows.Forms.Label();
            this.btnRicerca = new System.Windows.Forms.Button();
            this.lstPatient = new System.Windows.Forms.ListView();
            this.colCognome = new System.Windows.Forms.ColumnHeader();
            this.colNome = new System.Windows.Forms.ColumnHeader();
            this.colCodiceFiscale = new System.Windows.Forms.ColumnHeader();
            this.btAnonimo = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblCognome
            // 
            this.lblCognome.AutoSize = true;
            this.lblCognome.Location = new System.Drawing.Point(24, 23);
            this.lblCognome.Name = "lblCognome";
            this.lblCognome.Size = new System.Drawing.Size(52, 13);
            this.lblCognome.TabIndex = 0;
            this.lblCognome.Text = "lblCognome";
            // 
            // lblNome
            // 
            this.lblNome.AutoSize = true;
            this.lblNome.Location = new System.Drawing.Point(341, 23);
            this.lblNome.Name = "lblNome";
            this.lblNome.Size = new System.Drawing.Size(35, 13);
            this.lblNome.TabIndex = 1;
            this.lblNome.Text = "lblNome";
            // 
            // txtCognome
            // 
            this.txtCognome.Location = new System.Drawing.Point(82, 20);
            this.txtCognome.Name = "txtCognome";
            this.txtCognome.Size = new System.Drawing.Size(219, 20);
            this.txtCognome.TabIndex = 2;
            this.txtCognome.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtCognome_KeyDown);
            // 
            // txtNome
            // 
            this.txtNome.Location = new System.Drawing.Point(382, 20);
            this.txtNome.Name = "txtNome";
            this.txtNome.Size = new System.Drawing.Size(219, 20);
            this.txtNome.TabIndex = 3;
            this.txtNome.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtNome_KeyDown);
            // 
            // txtCodiceFiscale
            // 
            this.txtCodiceFiscale.Location = new System.Drawing.Point(82, 56);
            this.txtCodiceFiscale.MaxLength = 16;
            this.txtCodiceFiscale.Name = "txtCodiceFiscale";
            this.txtCodiceFiscale.Size = new System.Drawing.Size(219, 20);
            this.txtCodiceFiscale.TabIndex = 5;
            this.txtCodiceFiscale.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtCodiceFiscale_KeyDown);
            // 
            // lblCodiceFiscale
            // 
            this.lblCodiceFiscale.AutoSize = true;
            this.lblCodiceFiscale.Location = new System.Drawing.Point(24, 59);
            this.lblCodiceFiscale.Name = "lblCodiceFiscale";
            this.lblCodiceFiscale.Size = new System.Drawing.Size(49, 13);
            this.lblCodiceFiscale.TabIndex = 4;
            this.lblCodiceFiscale.Text = "lblCodiceFiscale";
            // 
            // btnRicerca
            // 
            this.btnRicerca.Location = new System.Drawing.Point(493, 56);
            this.btnRicerca.Name = "btnRicerca";
            this.btnRicerca.Size = new System.Drawing.Size(108, 23);
            this.btnRicerca.TabIndex = 9;
            this.btnRicerca.Text = "btnRicerca";
            this.btnRicerca.UseVisualStyleBackColor = true;
            this.btnRicerca.Click += new System.EventHandler(this.btnRicerca_Click);
            // 
            // lstPatient
            // 
            this.lstPatient.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstPatient.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colCognome,
            this.colNome,
            this.colCodiceFiscale});
            this.lstPatient.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lstPatient.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lstPatient.FullRowSelect = true;
            this.lstPatient.GridLines = true;
            this.lstPatient.Location = new System.Drawing.Point(0, 94);
            this.lstPatient.MultiSelect = false;
            this.lstPatient.Name = "lstPatient";
            this.lstPatient.ShowItemToolTips = true;
            this.lstPatient.Size = new System.Drawing.Size(612, 198);
            this.lstPatient.TabIndex = 10;
            this.lstPatient.UseCompatibleStateImageBehavior = false;
            this.lstPatient.View = System.Windows.Forms.View.Details;
            this.lstPatient.SelectedIndexChanged += new System.EventHandler(this.lstPatient_SelectedIndexChanged);
            this.lstPatient.DoubleClick += new System.EventHandler(this.lstPatient_DoubleClick);
            // 
            // colCognome
            // 
            this.colCognome.Text = "colCognome";
            this.colCognome.Width = 210;
            // 
            // colNome
            // 
            this.colNome.Text = "colNome";
            this.colNome.Width = 210;
            // 
            // colCodiceFiscale
            // 
            this.colCodiceFiscale.Text = "colCodiceFiscale";
            this.colCodiceFiscale.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.colCodiceFiscale.Width = 160;
            // 
            // btAnonimo
            // 
            this.btAnonimo.Location = new System.Drawing.Point(382, 56);
            this.btAnonimo.Name = "btAnonimo";
            this.btAnonimo.Size = new System.Drawing.Size(105, 23);
            this.btAnonimo.TabIndex = 11;
            this.btAnonimo.Text = "btAnonimo";
            this.btAnonimo.UseVisualStyleBackColor = true;
            this.btAnonimo.Click += new System.EventHandler(this.btAnonimo_Click);
            // 
            // FindPatient
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(612, 292);
            this.Controls.Add(this.btAnonimo);
            this.Controls.Add(this.lstPatient);
            this.Controls.Add(this.btnRicerca);
            this.Controls.Add(this.txtCodiceFiscale);
            this.Controls.Add(this.lblCodiceFiscale);
            this.Controls.Add(this.txtNome);
            this.Controls.Add(this.txtCognome);
            this.Controls.Add(this.lblNome);
            this.Controls.Add(this.lblCognome);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FindPatient";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FindPatient";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FindPatient_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
