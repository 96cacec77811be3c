/*
 * An empty Windows Forms window: the constructor runs InitializeComponent, which sets a 350 by 108
 * client area, font-based autoscaling and the title, adding no controls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MilleExtractor.forms
{
    public class frmRinnovoDiabete : Form
    {
        private System.ComponentModel.IContainer components = null;

        public frmRinnovoDiabete()
        {
            InitializeComponent();
        }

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
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(350, 108);
            this.Name = "frmRinnovoDiabete";
            this.Text = "frmRinnovoDiabete";
            this.ResumeLayout(false);
        }
    }
}
