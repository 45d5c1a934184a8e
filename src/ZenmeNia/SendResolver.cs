using System;
using System.IO;
using System.Threading;
using FacadeDeaClient.ServiceReference_FacadeDea;

namespace ZenmeNia
{
    /// <summary>
    /// Sends the files of one sender task: files of LocalDir matching Mask go into LocalDir/work,
    /// each is sent whole and then moved into LocalDir/archive.
    /// </summary>
    public class SendResolver : Resolver<FiTSenderTaskItem>
    {
        public SendResolver(IDealerService client, Guid connectionPointUid, Display display, CancellationToken token)
            : base(client, connectionPointUid, display, token)
        {
        }

        protected override string PipeCode => item.PipeCode;

        public SendResolver LoadFrom(FiTSenderTaskItem first)
        {
            Start(first);
            return this;
        }

        protected override Enum Pass()
        {
            var task = item;
            // Senders leave the pool only at the end, so a server switches one off this way.
            if (task.IsActive == false)
                return SendFileError.NotActive;
            if (!string.Equals(task.SendMethod, "File", StringComparison.OrdinalIgnoreCase))
                return SendFileError.UnknownMethod;
            if (!Directory.Exists(task.LocalDir))
                return SendFileError.InputDirectoryNotExists;

            string work = Path.Combine(task.LocalDir, "work");
            string archive = Path.Combine(task.LocalDir, "archive");
            if (!Try(() => Directory.CreateDirectory(work), "work"))
                return SendFileError.CannotCreateWorkDirectory;
            if (!Try(() => Directory.CreateDirectory(archive), "archive"))
                return SendFileError.CannotCreateArchiveDirectory;

            string mask = string.IsNullOrEmpty(task.Mask) ? "*" : task.Mask;
            if (!Try(() => Array.ForEach(Directory.GetFiles(task.LocalDir, mask), f => File.Move(f, Path.Combine(work, Path.GetFileName(f)))), "move to work"))
                return SendFileError.CannotMoveToWorkDir;

            var files = Directory.GetFiles(work);
            if (files.Length == 0)
                return SendFileError.NoFile;
            foreach (var file in files)
            {
                lastFile = Path.GetFileName(file);
                // A file that is not sent stays in work and is sent again on the next pass.
                if (!Try(() => client.FiTSendFile(new FiTSendFileRequest
                {
                    ConnectionPoint_UID = connectionPointUid,
                    DestinationPointSettings_UID = task.DestinationPointSettings_UID,
                    FileName = lastFile,
                    Content = File.ReadAllBytes(file)
                }), "send"))
                    return SendFileError.ErrorLoading;
                if (!Try(() => File.Move(file, Path.Combine(archive, lastFile)), "move to archive"))
                    return SendFileError.ErrorMovingToArchive;
            }
            return SendFileError.OK;
        }
    }
}
