/*
 * Drives the sender and recipient tasks of a running program through the service's folders. Each
 * test registers an active refresh reply for its own connection point and prepares files in the
 * program copy and in the service's outbox. It then starts the program in debug mode, waits for
 * the task's result line and inspects the folders on both sides. xUnit builds a new instance for
 * every test, so the constructor gives each test a fresh uid and its own program copy.
 */
using System;
using System.IO;
using System.Linq;
using FacadeDeaClient.ServiceReference_FacadeDea;
using Xunit;

namespace ZenmeNia.Tests
{
    [Collection("stand-in")]
    public class ResolverTests
    {
        readonly StandIn standIn;
        readonly Guid uid = Guid.NewGuid();
        readonly string dir;

        public ResolverTests(StandIn standIn)
        {
            this.standIn = standIn;
            dir = standIn.CopyProgram();
        }

        /// <summary>
        /// Either array may be null; the service replaces null with an empty array.
        /// </summary>
        void Tasks(FiTSenderTaskItem[] senders, FiTRecipientTaskItem[] recipients)
        {
            standIn.Tasks(uid, new FiTRefreshConnectionPointTasksResponse { IsActive = true, NextRefreshPeriodInMinutes = 1, FiTSenderTaskItems = senders, FiTRecipientTaskItems = recipients });
        }

        string Outbox(Guid destination, params string[] names)
        {
            // FiTGetDoc hands out the files placed here one per call, in ordinal name order. Each
            // file holds "new " plus its name, so a saved copy can be told apart from an older
            // file.
            string outbox = Directory.CreateDirectory(Path.Combine(standIn.Data, "outbox", destination.ToString())).FullName;
            foreach (var name in names)
                File.WriteAllText(Path.Combine(outbox, name), "new " + name);
            return outbox;
        }

        static string[] Names(string folder)
        {
            // Sorted, so the arrays compare equal whatever order the directory lists them in.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(a => a).ToArray();
        }

        [Fact]
        public void Sender_SendsTheFilesMatchingItsMaskAndArchivesThem()
        {
            var destination = Guid.NewGuid();
            string send = Directory.CreateDirectory(Path.Combine(dir, "Send")).FullName;
            foreach (var name in new[] { "a.xml", "b.xml", "c.txt" })
                File.WriteAllText(Path.Combine(send, name), name);
            // Mask *.xml should pick a.xml and b.xml and leave c.txt. LocalDir is the relative
            // "Send", and the files sit in Send under the program copy.
            Tasks(new[] { new FiTSenderTaskItem { DestinationPointSettings_UID = destination, PipeCode = "OUT", LocalDir = "Send", Mask = "*.xml", SendMethod = "file", IsActive = true } }, null);
            using (var run = standIn.Start(dir, "-debug /instance=Branch1", uid))
            {
                Assert.True(run.WaitFor("OUT: OK (0)", 30), run.Output);
                string received = Path.Combine(standIn.Data, "received", destination.ToString());
                Assert.Equal(new[] { "a.xml", "b.xml" }, Names(received));
                Assert.Equal("b.xml", File.ReadAllText(Path.Combine(received, "b.xml")));
                // The sent files must move to an archive subfolder and leave Send, while the
                // unmatched c.txt stays in place.
                Assert.Equal(new[] { "a.xml", "b.xml" }, Names(Path.Combine(send, "archive")));
                Assert.Equal(new[] { "c.txt" }, Names(send));
            }
        }

        [Fact]
        public void Recipient_SavesTheWaitingDocumentsAndCopiesBesideAnExistingName()
        {
            var destination = Guid.NewGuid();
            // Two documents wait for this destination, and doc1.txt already exists in Receive with
            // other content.
            string outbox = Outbox(destination, "doc1.txt", "doc2.txt");
            string receive = Directory.CreateDirectory(Path.Combine(dir, "Receive")).FullName;
            File.WriteAllText(Path.Combine(receive, "doc1.txt"), "old");
            // With Copy001, the incoming doc1.txt must land as doc1_001.txt beside the old file
            // and not overwrite it.
            Tasks(null, new[] { new FiTRecipientTaskItem { DestinationPointSettings_UID = destination, PipeCode = "IN", LocalDir = "Receive", SaveMethod = "Copy001" } });
            using (var run = standIn.Start(dir, "-debug /instance=Branch1", uid))
            {
                Assert.True(run.WaitFor("IN: OK (0)", 30), run.Output);
                Assert.Equal(new[] { "doc1.txt", "doc1_001.txt", "doc2.txt" }, Names(receive));
                Assert.Equal("old", File.ReadAllText(Path.Combine(receive, "doc1.txt")));
                Assert.Equal("new doc1.txt", File.ReadAllText(Path.Combine(receive, "doc1_001.txt")));
                // An empty outbox shows both documents were reported with code 0, which makes the
                // service delete them.
                Assert.Empty(Names(outbox));
            }
        }

        [Fact]
        public void Resolvers_ShowTheCodesOfTheirFailures()
        {
            // Three tasks, each failing in its own way: an unknown send method, Save onto an
            // existing name, and a LocalDir that does not exist.
            Guid unknownMethod = Guid.NewGuid(), existing = Guid.NewGuid(), missing = Guid.NewGuid();
            string outbox = Outbox(existing, "doc1.txt");
            // The missing task also gets a document; with none waiting, the recipient would return
            // None and never reach the directory check.
            Outbox(missing, "doc1.txt");
            string receive = Directory.CreateDirectory(Path.Combine(dir, "Receive")).FullName;
            File.WriteAllText(Path.Combine(receive, "doc1.txt"), "old");
            Directory.CreateDirectory(Path.Combine(dir, "Send"));
            Tasks(new[] { new FiTSenderTaskItem { DestinationPointSettings_UID = unknownMethod, PipeCode = "FTP", LocalDir = "Send", SendMethod = "Ftp", IsActive = true } },
                new[]
                {
                    new FiTRecipientTaskItem { DestinationPointSettings_UID = existing, PipeCode = "SAVE", LocalDir = "Receive", SaveMethod = "Save" },
                    new FiTRecipientTaskItem { DestinationPointSettings_UID = missing, PipeCode = "MISSING", LocalDir = "Missing", SaveMethod = "Save" }
                });
            using (var run = standIn.Start(dir, "-debug /instance=Branch1", uid))
            {
                Assert.True(run.WaitFor("FTP: UnknownMethod (102)", 30), run.Output);
                Assert.True(run.WaitFor("SAVE: FileExist (212)", 30), run.Output);
                Assert.True(run.WaitFor("MISSING: SaveDirectoryNotExists (206)", 30), run.Output);
                // A failed Save leaves the old file untouched and the document waiting, because a
                // nonzero code does not delete it.
                Assert.Equal("old", File.ReadAllText(Path.Combine(receive, "doc1.txt")));
                Assert.Equal(new[] { "doc1.txt" }, Names(outbox));
            }
        }
    }
}
