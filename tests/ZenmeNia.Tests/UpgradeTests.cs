/*
 * Checks the program's self-upgrade. A ZenmeNia_2.exe beside the running exe ends the run with the
 * upgrade message. A ZenmeNia_2.exe placed in Upload is moved beside the exe, after which the same
 * upgrade follows.
 */
using System.IO;
using Xunit;

namespace ZenmeNia.Tests
{
    [Collection("stand-in")]
    public class UpgradeTests
    {
        readonly StandIn standIn;
        readonly string dir;

        public UpgradeTests(StandIn standIn)
        {
            this.standIn = standIn;
            dir = standIn.CopyProgram();
        }

        [Fact]
        public void Upgrade_EndsTheRunWhenAGreaterProgramFileStandsBeside()
        {
            // The copy holds the same program; only its name, with _2, makes it the upgrade.
            File.Copy(Path.Combine(dir, "ZenmeNia.exe"), Path.Combine(dir, "ZenmeNia_2.exe"));
            using (var run = standIn.Start(dir, "-debug /instance=Branch1", StandIn.Uid))
            {
                Assert.True(run.Exited(30), run.Output);
                Assert.Contains("Nalezen upgrade from ZenmeNia.exe to ZenmeNia_2.exe", run.Output);
            }
        }

        [Fact]
        public void UploadThread_MovesANewProgramFileBesideTheExe()
        {
            string upload = Directory.CreateDirectory(Path.Combine(dir, "Upload")).FullName;
            File.Copy(Path.Combine(dir, "ZenmeNia.exe"), Path.Combine(upload, "ZenmeNia_2.exe"));
            // The plain ZenmeNia.exe in Upload must stay, so only the numbered file is moved.
            File.Copy(Path.Combine(dir, "ZenmeNia.exe"), Path.Combine(upload, "ZenmeNia.exe"));
            using (var run = standIn.Start(dir, "/instance=Branch1", StandIn.Uid))
            {
                // Started without -debug; the test waits until the moved file appears beside the
                // exe.
                Assert.True(run.WaitFor(() => File.Exists(Path.Combine(dir, "ZenmeNia_2.exe")), 30), run.Output);
                Assert.False(File.Exists(Path.Combine(upload, "ZenmeNia_2.exe")));
                Assert.True(File.Exists(Path.Combine(upload, "ZenmeNia.exe")));
                Assert.True(run.WaitFor("Nenalezen mutex za parametrem -runapp", 5), run.Output);
                Assert.True(run.Exited(90), run.Output);
                Assert.Contains("Nalezen upgrade from ZenmeNia.exe to ZenmeNia_2.exe", run.Output);
            }
        }
    }
}
