using System;
using Millennium.PDS.Contract;
using System.Windows.Forms;

namespace Launcher
{
    /// <summary>
    /// The entry point sets up Windows Forms rendering and opens the extractor window with the
    /// arguments: userId, username, password, project, patientId.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // This must run before any control is created in the process, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Array.Resize(ref args, 5);
            // Stands in for the host's login: the host knows its user before it opens the window.
            Utility.DatiGlobali.getInstance().SetIDUtente(args[0]);
            MilleExtractor.ExtractorGUI.OpenGUI(args[0], args[1] ?? "", args[2] ?? "", args[3] ?? "", args[4] ?? "");
        }
    }
}
