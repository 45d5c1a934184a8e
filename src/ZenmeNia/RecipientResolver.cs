/*
 * Receives documents for one recipient task. Each step asks the service for the next waiting
 * document of the task's destination, writes it into the task's local folder and reports the
 * resulting SaveReturnCode with FiTDocSaved. Pass repeats these steps until no document waits, a
 * save fails or the token is cancelled, and returns one code for the whole pass. The client,
 * connection point, token, current item, Try and lastFile come from the base class
 * Resolver<FiTRecipientTaskItem>.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FacadeDeaClient.ServiceReference_FacadeDea;

namespace ZenmeNia
{
    /// <summary>
    /// Saves the documents of one recipient task into LocalDir and reports each result to the
    /// service, which drops a document only when it was saved.
    /// </summary>
    public class RecipientResolver : Resolver<FiTRecipientTaskItem>
    {
        public RecipientResolver(IDealerService client, Guid connectionPointUid, Display display, CancellationToken token)
            : base(client, connectionPointUid, display, token)
        {
        }

        /// <summary>
        /// The tests expect results shown as this code, a colon and the result, such as "IN: OK
        /// (0)".
        /// </summary>
        protected override string PipeCode => item.PipeCode;

        /// <summary>
        /// Hands the task to the base class's Start and returns this, so creating and loading fit
        /// in one expression.
        /// </summary>
        public RecipientResolver LoadFrom(FiTRecipientTaskItem first)
        {
            Start(first);
            return this;
        }

        /// <summary>
        /// Repeats while documents are waiting and saving succeeds. A pass that saved documents
        /// until none was left gives OK.
        /// </summary>
        protected override Enum Pass()
        {
            var code = SaveNext();
            bool saved = false;
            // Cancellation is checked only between documents, so a document in progress is written
            // and reported before the loop stops.
            while (code == SaveReturnCode.OK && !token.IsCancellationRequested)
            {
                saved = true;
                code = SaveNext();
            }
            // Two waiting documents give OK, OK, then None, so saved is true and the pass returns
            // OK. With nothing waiting the first call gives None, and None is returned because
            // saved stays false. A failure after one save returns that failure's code.
            return saved && code == SaveReturnCode.None ? SaveReturnCode.OK : code;
        }

        SaveReturnCode SaveNext()
        {
            // Takes item into a local, so the request and Save work on the same task object.
            var task = item;
            FiTGetDocResponse doc = null;
            // A failed FiTGetDoc gives ExcInGetDoc and nothing is reported, since there is no
            // Doc_UID to answer.
            if (!Try(() => doc = client.FiTGetDoc(new FiTGetDocRequest
            {
                ConnectionPoint_UID = connectionPointUid,
                DestinationPointSettings_UID = task.DestinationPointSettings_UID
            }), "get doc"))
                return SaveReturnCode.ExcInGetDoc;
            // A reply without Doc_UID means nothing is waiting; None ends the loop in Pass.
            if (doc.Doc_UID == null)
                return SaveReturnCode.None;

            var code = Save(task, doc);
            // Every received document is answered, failures included, so the service decides by
            // the code whether to drop it. This call is not wrapped in Try, so an exception here
            // leaves SaveNext instead of becoming a code.
            client.FiTDocSaved(new FiTDocSavedRequest
            {
                ConnectionPoint_UID = connectionPointUid,
                Doc_UID = doc.Doc_UID,
                SaveReturnCode = (int)code
            });
            return code;
        }

        SaveReturnCode Save(FiTRecipientTaskItem task, FiTGetDocResponse doc)
        {
            // The checks run from the task's settings to the document, and the first one that
            // fails decides the code.
            if (task.SaveMethod != "Save" && task.SaveMethod != "Copy001")
                return SaveReturnCode.UnknownSaveMethod;
            if (string.IsNullOrEmpty(task.LocalDir))
                return SaveReturnCode.DirectoryIsNull;
            // A relative LocalDir resolves against the exe directory, the current directory.
            string dir = null;
            // Path.GetFullPath throws on a malformed path, and Try turns that into
            // CannotComputeRealDir.
            if (!Try(() => dir = Path.GetFullPath(task.LocalDir), "full path"))
                return SaveReturnCode.CannotComputeRealDir;
            bool isFile = false, exists = false;
            // A path that names an existing file gives InvalidOutputDirectory. A path that is
            // neither a file nor a directory gives SaveDirectoryNotExists, and the folder is never
            // created.
            if (!Try(() => { isFile = File.Exists(dir); exists = Directory.Exists(dir); }, "check dir"))
                return SaveReturnCode.ExcValidOutputDirectory;
            if (isFile)
                return SaveReturnCode.InvalidOutputDirectory;
            if (!exists)
                return SaveReturnCode.SaveDirectoryNotExists;
            if (string.IsNullOrEmpty(doc.FileName))
                return SaveReturnCode.CannotStoreNull;
            if (doc.Content == null)
                return SaveReturnCode.DocContentNull;

            string path = Path.Combine(dir, doc.FileName);
            if (File.Exists(path))
            {
                // Save never overwrites: an existing name gives FileExist, and the service then
                // keeps the document.
                if (task.SaveMethod == "Save")
                    return SaveReturnCode.FileExist;
                string name = Path.GetFileNameWithoutExtension(doc.FileName), ext = Path.GetExtension(doc.FileName);
                // Copy001 tries name_001.ext through name_999.ext and takes the first free one.
                // For doc1.txt beside an existing doc1.txt, that is doc1_001.txt. If all 999
                // exist, FirstOrDefault gives null.
                path = Enumerable.Range(1, 999).Select(i => Path.Combine(dir, $"{name}_{i:000}{ext}")).FirstOrDefault(p => !File.Exists(p));
                if (path == null)
                    return SaveReturnCode.Copy001OutOfTries;
            }
            if (!Try(() => File.WriteAllBytes(path, doc.Content), "write"))
                return SaveReturnCode.ExcInFileWrite;
            // Set only after a successful write, so it always names a file that was actually
            // written.
            lastFile = path;
            return SaveReturnCode.OK;
        }
    }
}
