using System;
using Millennium.PDS.Contract;
using System.Windows.Forms;

namespace Launcher
{
    /// <summary>
    /// The entry point only sets up Windows Forms rendering. It opens no form and returns right
    /// away.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any control is created in the process, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
