// Stand-in for the host's manager proxy: settings come from one plain file (host.settings, or the
// file named by MILLE_SETTINGS), lines "section|key=value"; logging writes to a log file.
using System;
using System.Collections.Generic;
using System.IO;

namespace DAO.Millewin
{
    public partial class ManagerProxy
    {
        private static readonly ManagerProxy instance = new ManagerProxy();
        public static ManagerProxy getInstance() { return instance; }

        public PropertiesManager PropertiesManager { get; } = new PropertiesManager();
        public DebugLogManager DebugLogManager { get; } = new DebugLogManager();
    }

    public partial class PropertiesManager
    {
        private Dictionary<string, string> values;

        public static string SettingsFile
        {
            get
            {
                return Environment.GetEnvironmentVariable("MILLE_SETTINGS")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.settings");
            }
        }

        private string Read(string section, string key)
        {
            if (values == null)
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(SettingsFile))
                    foreach (string line in File.ReadAllLines(SettingsFile))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0 && !line.StartsWith("#"))
                            values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
            }
            string v;
            return values.TryGetValue(section + "|" + key, out v) ? v : null;
        }

        /// <summary>Setting of the region; the region code is not used by the stand-in.</summary>
        public string getResourceForRegion(string section, string key, string region)
        {
            return Read(section, key);
        }

        public string getResourceForNation(string section, string key)
        {
            return Read(section, key);
        }
    }

    public partial class DebugLogManager
    {
        public static string LogFile
        {
            get { return Path.Combine(Path.GetTempPath(), "mille-host.log"); }
        }

        private static void Write(string kind, string text, string[] parts)
        {
            File.AppendAllText(LogFile, DateTime.Now.ToString("s") + " " + kind + " " + string.Join(" ", parts) + ": " + text + Environment.NewLine);
        }

        public void LogRequest(string text) { Write("REQUEST", text, new string[0]); }
        public void LogResponse(string text) { Write("RESPONSE", text, new string[0]); }
        public void LogRequest(string text, string company, string operation, string ext, bool onlyWrite) { Write("REQUEST", text, new[] { company, operation }); }
        public void LogResponse(string text, string company, string operation, string ext, bool onlyWrite) { Write("RESPONSE", text, new[] { company, operation }); }
    }
}
