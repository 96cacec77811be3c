// Stand-in for the host's install folder: the folder of the running program, ending with a
// separator (callers append file names to it).
using System;
using System.IO;

namespace Utility
{
    public static partial class GenericUtils
    {
        public static string ROOTFOLDER
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
            }
        }
    }
}
