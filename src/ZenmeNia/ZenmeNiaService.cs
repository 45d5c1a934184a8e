using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZenmeNia
{
    public static class ZenmeNiaService
    {
        /// <summary>
        /// Full path of the program file that should run: among the *.exe beside the running exe
        /// whose names start with its name cut at the first "_", the highest FileVersion, and of
        /// equal versions the greater name (ordinal, ignoring case).
        /// </summary>
        public static string GetValidApp()
        {
            string thisExe = Assembly.GetExecutingAssembly().Location;
            string prefix = Path.GetFileNameWithoutExtension(thisExe);
            if (prefix.Contains("_"))
                prefix = prefix.Substring(0, prefix.IndexOf("_"));
            return Directory.GetFiles(Path.GetDirectoryName(thisExe), "*.exe")
                .Where(a => Path.GetFileName(a).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(a => new Version(FileVersionInfo.GetVersionInfo(a).FileVersion))
                .ThenByDescending(a => Path.GetFileName(a), StringComparer.OrdinalIgnoreCase)
                .First();
        }
    }
}
