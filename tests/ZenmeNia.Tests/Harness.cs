using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using FacadeDeaClient.ServiceReference_FacadeDea;
using Xunit;

namespace ZenmeNia.Tests
{
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }

    /// <summary>
    /// The DealerService stand-in, started once with stubs/FacadeDea/start on its own port and data
    /// folder, where Uid is an active connection point without tasks, and the program run from
    /// copies of its build output.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string Url = "https://localhost:9530/FacadeDea/DealerService";
        public static readonly Guid Uid = Guid.Parse("3f2b8c1e-5d4a-4e7b-9c61-2a8f0d7e4b15");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "zenmenia-tests-" + Guid.NewGuid());
        public readonly string Data;
        readonly Run server;

        public StandIn()
        {
            Data = Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "ZenmeNia.slnx")))
                repo = Path.GetDirectoryName(repo);
            server = new Run(repo, "bash", $"stubs/FacadeDea/start 9530 \"{Data}\"");
            Assert.True(server.WaitFor("DealerService stand-in at", 60), server.Output);
            Tasks(Uid, new FiTRefreshConnectionPointTasksResponse { IsActive = true, NextRefreshPeriodInMinutes = 1 });
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// The refresh reply that the stand-in gives the connection point.
        /// </summary>
        public void Tasks(Guid uid, FiTRefreshConnectionPointTasksResponse tasks)
        {
            using (var stream = File.Create(Path.Combine(Data, uid + ".xml")))
                new XmlSerializer(typeof(FiTRefreshConnectionPointTasksResponse)).Serialize(stream, tasks);
        }

        /// <summary>
        /// A fresh folder with the built program under exeName, its libraries, config.conf and
        /// Default.screen.
        /// </summary>
        public string CopyProgram(string exeName = "ZenmeNia.exe")
        {
            string dir = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString())).FullName;
            string build = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in new[] { "FacadeDeaClient.dll", "SmartInspect.dll", "config.conf", "Default.screen" })
                File.Copy(Path.Combine(build, file), Path.Combine(dir, file));
            File.Copy(Path.Combine(build, "ZenmeNia.exe"), Path.Combine(dir, exeName));
            return dir;
        }

        /// <summary>
        /// Starts the program against the stand-in; a null uid leaves CGFITUID unset.
        /// </summary>
        public Run Start(string dir, string args, Guid? uid, string exeName = "ZenmeNia.exe")
        {
            return new Run(dir, "mono", exeName + " " + args, uid);
        }
    }

    /// <summary>
    /// A process whose standard output and error are gathered together; standard input is closed.
    /// </summary>
    public sealed class Run : IDisposable
    {
        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder();

        public Run(string dir, string file, string args, Guid? uid = null)
        {
            var info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["FacadeDeaExtra"] = StandIn.Url;
            info.EnvironmentVariables.Remove("CGFITUID");
            if (uid != null)
                info.EnvironmentVariables["CGFITUID"] = uid.ToString();
            Process = Process.Start(info);
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            Process.StandardInput.Close();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public bool WaitFor(string text, int seconds)
        {
            return WaitFor(() => Output.Contains(text), seconds);
        }

        public bool WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Waits for the end of the process and of its output.
        /// </summary>
        public bool Exited(int seconds)
        {
            if (!Process.WaitForExit(seconds * 1000))
                return false;
            Process.WaitForExit();
            return true;
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
        }
    }
}
