using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ZenmeNia
{
    public static class AppReinstaller
    {
        /// <summary>
        /// Runs for the life of the process: at once and then every minute it moves each
        /// zenmenia*.exe from the Upload folder beside the exe into the exe's folder. A file that
        /// already stands there is left in Upload. TestUpgrade then ends the run.
        /// </summary>
        public static void UploadServiceThread()
        {
            string exeDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string upload = Path.Combine(exeDirectory, "Upload");
            while (true)
            {
                try
                {
                    if (Directory.Exists(upload))
                    {
                        foreach (var file in Directory.GetFiles(upload, "*.exe").Where(a => Path.GetFileName(a).ToLower().StartsWith("zenmenia")))
                        {
                            string target = Path.Combine(exeDirectory, Path.GetFileName(file));
                            if (File.Exists(target))
                            {
                                Gurock.SmartInspect.SiAuto.Main.LogWarning("Soubor " + target + " už existuje, zůstává v Upload");
                                continue;
                            }
                            File.Move(file, target);
                            Gurock.SmartInspect.SiAuto.Main.LogMessage("Přesunut upgrade " + file + " do " + target);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Gurock.SmartInspect.SiAuto.Main.LogException("UploadServiceThread", ex);
                }
                Thread.Sleep(TimeSpan.FromMinutes(1));
            }
        }
    }
}
