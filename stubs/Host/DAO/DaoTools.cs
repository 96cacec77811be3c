// Stand-in for the host's contact chooser: a dialog listing the contacts' addresses of one kind, with a
// box for another address. indexSelected is the chosen contact's index, contacts.Count for the typed
// address (customInput), -1 when cancelled.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Utility.Tools;

namespace DAO.Millewin
{
    public static partial class DaoTools
    {
        public static void GetContactAddress(string title, string message, string addressLabel, ContactAddressType type,
            List<Contact> contacts, Silent silent, bool forceDialog, out int indexSelected, out string customInput,
            string customLabel, string customButton, string customDefault, int timeWindow)
        {
            indexSelected = -1;
            customInput = string.Empty;

            using (Form dlg = new Form())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.MinimizeBox = dlg.MaximizeBox = false;
                dlg.TopMost = true;
                dlg.ClientSize = new Size(460, 300);

                Label lblMessage = new Label { Text = message, Location = new Point(10, 10), AutoSize = true };
                Label lblAddress = new Label { Text = addressLabel, Location = new Point(10, 32), AutoSize = true };
                ListBox list = new ListBox { Location = new Point(10, 52), Size = new Size(440, 130) };
                foreach (Contact c in contacts)
                {
                    string address;
                    c.contactAddresses.TryGetValue(type, out address);
                    list.Items.Add(c.fullName + " (" + c.role + "): " + address);
                }
                if (list.Items.Count > 0)
                    list.SelectedIndex = 0;

                Label lblCustom = new Label { Text = customLabel, Location = new Point(10, 192), AutoSize = true };
                TextBox txtCustom = new TextBox { Text = customDefault, Location = new Point(10, 212), Size = new Size(330, 22) };
                Button btnCustom = new Button { Text = customButton, Location = new Point(350, 210), Size = new Size(100, 25) };
                Button btnOk = new Button { Text = "OK", Location = new Point(270, 260), Size = new Size(85, 28), DialogResult = DialogResult.OK };
                Button btnCancel = new Button { Text = "Annulla", Location = new Point(365, 260), Size = new Size(85, 28), DialogResult = DialogResult.Cancel };

                bool useCustom = false;
                btnCustom.Click += (s, e) =>
                {
                    useCustom = true;
                    dlg.DialogResult = DialogResult.OK;
                };

                dlg.Controls.AddRange(new Control[] { lblMessage, lblAddress, list, lblCustom, txtCustom, btnCustom, btnOk, btnCancel });
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                if (dlg.ShowDialog() != DialogResult.OK)
                    return;

                if (useCustom)
                {
                    indexSelected = contacts.Count;
                    customInput = txtCustom.Text.Trim();
                }
                else
                {
                    indexSelected = list.SelectedIndex;
                }
            }
        }
    }
}
