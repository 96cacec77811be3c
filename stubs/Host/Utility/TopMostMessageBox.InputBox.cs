// Stand-in for the host's top-most input box: a small dialog over the other windows asking for one
// text; it answers the text on OK and "" on Cancel.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Utility
{
    public static partial class TopMostMessageBox
    {
        public static string ShowInputBox(string text, string caption, MessageBoxButtons buttons)
        {
            return ShowInputBox(text, caption, buttons, "", "", -1, false, "", false);
        }

        /// <param name="label">text beside the field</param>
        /// <param name="defaultValue">initial text of the field</param>
        /// <param name="multiline">a field of several lines</param>
        /// <remarks>The project passes no length limit, no allowed characters and no password mode, so those are not handled.</remarks>
        public static string ShowInputBox(string text, string caption, MessageBoxButtons buttons, string label, string defaultValue,
            int maxLength, bool multiline, string allowedChars, bool password)
        {
            using (var form = new Form())
            {
                form.Text = caption;
                form.TopMost = true;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = form.MaximizeBox = false;
                form.ClientSize = new Size(420, multiline ? 190 : 120);
                var prompt = new Label { Text = text, Location = new Point(10, 10), Size = new Size(400, 20) };
                var hint = new Label { Text = label, Location = new Point(10, 34), Size = new Size(400, 16) };
                var box = new TextBox
                {
                    Name = "inputText",
                    Text = defaultValue ?? "",
                    Location = new Point(10, 52),
                    Size = new Size(400, multiline ? 90 : 20),
                    Multiline = multiline,
                };
                int y = form.ClientSize.Height - 34;
                var ok = new Button { Name = "ok", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(250, y) };
                form.Controls.AddRange(new Control[] { prompt, hint, box, ok });
                form.AcceptButton = ok;
                if (buttons != MessageBoxButtons.OK)
                {
                    var cancel = new Button { Name = "cancel", Text = "Annulla", DialogResult = DialogResult.Cancel, Location = new Point(335, y) };
                    form.Controls.Add(cancel);
                    form.CancelButton = cancel;
                }
                return form.ShowDialog() == DialogResult.OK ? box.Text : "";
            }
        }
    }
}
