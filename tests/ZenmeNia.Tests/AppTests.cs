/*
 * Runs the program as a process against the service held by the shared StandIn fixture and judges
 * it by its console output and its exit. Each test copies the program into its own folder with
 * CopyProgram and starts it with Start, passing switches and a connection point UID or null. It
 * then waits on the run with WaitFor or Exited, each limited by seconds; a false result fails the
 * assertion and shows run.Output. Test classes in the same xUnit collection share the fixture and
 * never run in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using FacadeDeaClient.ServiceReference_FacadeDea;
using Microsoft.Win32;
using Xunit;

namespace ZenmeNia.Tests
{
    [Collection("stand-in")]
    public class AppTests
    {
        readonly StandIn standIn;

        public AppTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void InstallCheck_ConnectsAndReportsTheInstance()
        {
            // The service must know StandIn.Uid, because FiTInstallCheck faults for an unknown
            // connection point.
            using (var run = standIn.Start(standIn.CopyProgram(), "-installcheck /instance=Branch1", StandIn.Uid))
            {
                Assert.True(run.Exited(60), run.Output);
                Assert.Contains("Připojení proběhlo v pořádku", run.Output);
                // About reports the caller's address, so this line proves the program called About
                // over loopback.
                Assert.Contains("Client IP: 127.0.0.1", run.Output);
                // The reply echoes the request, which proves the request carried the instance
                // switch, the machine name and the UID.
                Assert.Contains("Instance Branch1 on " + Environment.MachineName + " is connection point " + StandIn.Uid, run.Output);
            }
        }

        [Fact]
        public void ConfigCheck_ShowsDefaultScreenAndItsEdits()
        {
            string dir = standIn.CopyProgram();
            File.WriteAllText(Path.Combine(dir, "Default.screen"), "first screen\n");
            using (var run = standIn.Start(dir, "-configcheck", null))
            {
                Assert.True(run.WaitFor("first screen", 30), run.Output);
                // The file is rewritten while the run is live, and the new text must appear within
                // 3 seconds, so the screen must follow edits and not read the file only once.
                File.WriteAllText(Path.Combine(dir, "Default.screen"), "edited screen\n");
                Assert.True(run.WaitFor("edited screen", 3), run.Output);
            }
        }

        [Fact]
        public void RefreshLoop_EndsAboutTenSecondsAfterIsActiveFalse()
        {
            // A fresh UID keeps this connection point's reply apart from those of other tests.
            var uid = Guid.NewGuid();
            standIn.Tasks(uid, new FiTRefreshConnectionPointTasksResponse { IsActive = false, NextRefreshPeriodInMinutes = 1 });
            using (var run = standIn.Start(standIn.CopyProgram(), "-debug /instance=Branch1", uid))
            {
                // Both task arrays were left null in the reply, and the service replaces them with
                // empty ones, hence zero recipients and senders.
                Assert.True(run.WaitFor("refresh  active: False  recipients: 0  senders: 0", 30), run.Output);
                // Timing starts once the inactive refresh is shown. An exit 8 to 15 seconds later
                // leaves slack around ten seconds and rules out waiting for the one-minute refresh
                // period.
                var watch = Stopwatch.StartNew();
                Assert.True(run.Exited(30), run.Output);
                Assert.InRange(watch.Elapsed.TotalSeconds, 8, 15);
            }
        }

        [Fact]
        public void RefreshLoop_ShowsTheServiceFaultForAnUnknownConnectionPoint()
        {
            var uid = Guid.NewGuid();
            // No reply is registered for this fresh UID, so the service's Load faults with
            // "Unknown connection point".
            using (var run = standIn.Start(standIn.CopyProgram(), "-debug /instance=Branch1", uid))
            {
                // Matches a line that starts with a date and a time, then a type name containing
                // FaultException, then the fault's message.
                var displayLine = new Regex(@"^[-\d]+ [:\d]+ \S*FaultException\S*: Unknown connection point " + uid, RegexOptions.Multiline);
                Assert.True(run.WaitFor(() => displayLine.IsMatch(run.Output), 30), run.Output);
                Assert.True(run.WaitFor("EXCEPTION Fault exception Unknown connection point " + uid, 5), run.Output);
                // The fault is shown twice but does not end the process.
                Assert.False(run.Process.HasExited);
            }
        }

        /// <summary>
        /// Without /instance the instance is the single config.conf entry when the registry holds
        /// the same GUID under its name; CGFITUID skips both.
        /// </summary>
        [Theory]
        [InlineData("Confirmed", true, true, false, "Instance Branch1 on")]
        [InlineData("Differs", true, false, false, "Nedopadlo zjištění konfigurace")]
        [InlineData("NoConfig", false, true, false, "Nedopadlo zjištění konfigurace")]
        [InlineData("Environment", true, false, true, "Instance Invalid on")]
        public void InstallCheck_DeterminesTheInstance(string variant, bool config, bool registryConfirms, bool environment, string expected)
        {
            // Both the exe name and the registry key end in the variant, so each case works with
            // its own key.
            string exeName = "ZenmeNia" + variant + ".exe";
            string dir = standIn.CopyProgram(exeName);
            if (!config)
                File.Delete(Path.Combine(dir, "config.conf"));
            // WOW6432Node is the 32-bit view of HKLM on 64-bit Windows, and writing under HKLM
            // needs administrator rights.
            string key = @"Software\WOW6432Node\CalvaNo\CargisticFiT" + variant;
            using (var values = Registry.LocalMachine.CreateSubKey(key))
                values.SetValue("Branch1", (registryConfirms ? StandIn.Uid : Guid.NewGuid()).ToString());
            try
            {
                // Only the Environment case passes a UID to Start, and then the expected instance
                // is Invalid, not the config entry.
                using (var run = standIn.Start(dir, "-installcheck", environment ? StandIn.Uid : (Guid?)null, exeName))
                {
                    Assert.True(run.Exited(60), run.Output);
                    Assert.Contains(expected, run.Output);
                }
            }
            finally
            {
                // Deleted in finally, so a failed assertion does not leave the key behind for
                // later runs.
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }
    }
}
