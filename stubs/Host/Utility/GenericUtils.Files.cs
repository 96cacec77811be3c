// Stand-in for the host's file helpers (images directory, unique file names), its hex encoding of ids
// and its proxy setting.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Utility
{
    public static partial class GenericUtils
    {
        /// <summary>The host's images directory: env MILLE_IMMAGINI, else "immagini" in the temp directory; created when missing.</summary>
        public static string GetDirImmagini()
        {
            string dir = Environment.GetEnvironmentVariable("MILLE_IMMAGINI") ?? Path.Combine(Path.GetTempPath(), "immagini");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}

namespace Eu.Dedalus.MilleCommons.Utility
{
    public static partial class Tools
    {
        /// <summary>The name itself when no such file exists, else the name with " (n)" before the extension.</summary>
        public static string GetUniqueFilename(string fileName)
        {
            string dir = Path.GetDirectoryName(fileName);
            string name = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            string candidate = fileName;
            for (int n = 1; File.Exists(candidate); n++)
                candidate = Path.Combine(dir, name + " (" + n + ")" + ext);
            return candidate;
        }
    }
}

namespace Eu.Dedalus.MilleCommons.Beans.Beans
{
    public static partial class GenericExtensionMethods
    {
        /// <summary>The UTF-8 bytes of the text as upper-case hex digits.</summary>
        public static string StringToHex(this string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(text ?? ""))
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}

namespace DAO.Millewin
{
    public static partial class MillepatPorting
    {
        /// <summary>The proxy of the settings (Proxy|Address, Proxy|User, Proxy|Password); null when none is set.</summary>
        public static WebProxy GetProxy(global::Utility.DBConnectionParams connectionParams)
        {
            PropertiesManager settings = ManagerProxy.getInstance().PropertiesManager;
            string address = settings.getResourceForNation("Proxy", "Address");
            if (string.IsNullOrEmpty(address))
                return null;
            WebProxy proxy = new WebProxy(address);
            string user = settings.getResourceForNation("Proxy", "User");
            if (!string.IsNullOrEmpty(user))
                proxy.Credentials = new NetworkCredential(user, settings.getResourceForNation("Proxy", "Password"));
            return proxy;
        }
    }
}
