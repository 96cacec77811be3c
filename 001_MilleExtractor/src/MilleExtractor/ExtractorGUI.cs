/*
 * Keeps a single extractor window, shown modally on its own STA thread. A second OpenGUI call
 * while that window is open does not create another one: it waits until the form has been shown,
 * then maximizes the existing window, brings it to the front and activates it.
 * _formCloseCompleteFlag is changed back only after ShowDialog returns and the form is disposed.
 */
using System.Threading;
using System.Windows.Forms;

namespace MilleExtractor
{
    public class ExtractorGUI
    {
        private static bool _formCloseCompleteFlag = true;
        private static frmExtractor _GUI = null;
        private static readonly ManualResetEvent _shown = new ManualResetEvent(false);

        public static void OpenGUI(string userId, string username = "", string password = "", string project = "", string patientId = "")
        {
            lock (_shown)
            {
                if (_formCloseCompleteFlag == false)
                {
                    // Blocks until the Shown handler fires, so _GUI is assigned and has a window
                    // handle before Invoke marshals the call onto the form's thread.
                    _shown.WaitOne();
                    _GUI.Invoke((MethodInvoker)delegate
                    {
                        _GUI.WindowState = FormWindowState.Maximized;
                        _GUI.BringToFront();
                        _GUI.Activate();
                    });
                    return;
                }
                _formCloseCompleteFlag = false;
                _shown.Reset();
            }

            Thread thread = new Thread(delegate ()
            {
                _GUI = new frmExtractor(userId, username, password, project, patientId);
                _GUI.Shown += delegate { _shown.Set(); };
                _GUI.ShowDialog();
                _GUI.Dispose();
                _formCloseCompleteFlag = true;
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }
}
