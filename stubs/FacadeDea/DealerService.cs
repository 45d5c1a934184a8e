// Stand-in for the FacadeDea DealerService, the company's server that hands out tasks to many
// connection points. It serves the client's own IDealerService over WSHttpBinding with transport
// security and answers from a data folder:
//   DATA/<ConnectionPoint_UID>.xml          the connection point's refresh reply (XmlSerializer)
//   DATA/received/<DestinationPointSettings_UID>/   the files sent to it
//   DATA/outbox/<DestinationPointSettings_UID>/     the documents waiting, handed out by name
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml.Serialization;
using FacadeDeaClient.ServiceReference_FacadeDea;

namespace FacadeDea
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DealerService : IDealerService
    {
        readonly string data;
        readonly Dictionary<Guid, string> docs = new Dictionary<Guid, string>();

        public DealerService(string data)
        {
            this.data = data;
        }

        static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "https://localhost:9528/FacadeDea/DealerService";
            string data = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
            var binding = new WSHttpBinding(SecurityMode.Transport) { MaxReceivedMessageSize = 262144000 };
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            var host = new ServiceHost(new DealerService(data));
            host.AddServiceEndpoint(typeof(IDealerService), binding, url);
            host.Open();
            Console.WriteLine("DealerService stand-in at " + url + ", data " + data);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// An unknown connection point gets a fault.
        /// </summary>
        FiTRefreshConnectionPointTasksResponse Load(Guid connectionPointUid)
        {
            string file = Path.Combine(data, connectionPointUid + ".xml");
            if (!File.Exists(file))
                throw new FaultException("Unknown connection point " + connectionPointUid);
            using (var stream = File.OpenRead(file))
                return (FiTRefreshConnectionPointTasksResponse)new XmlSerializer(typeof(FiTRefreshConnectionPointTasksResponse)).Deserialize(stream);
        }

        public AboutModule About()
        {
            var remote = (RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name];
            return new AboutModule { About = "FacadeDea DealerService stand-in\nClient IP: " + remote.Address + "\n" };
        }

        public FiTInstallCheckResponse FiTInstallCheck(FiTInstallCheckRequest request)
        {
            Load(request.ConnectionPoint_UID);
            return new FiTInstallCheckResponse { ResponseMessage = $"Instance {request.Instance} on {request.ComputerName} is connection point {request.ConnectionPoint_UID}" };
        }

        public FiTRefreshConnectionPointTasksResponse FiTRefreshConnectionPointTasks(FiTRefreshConnectionPointTasksRequest request)
        {
            var tasks = Load(request.ConnectionPoint_UID);
            tasks.FiTRecipientTaskItems = tasks.FiTRecipientTaskItems ?? new FiTRecipientTaskItem[0];
            tasks.FiTSenderTaskItems = tasks.FiTSenderTaskItems ?? new FiTSenderTaskItem[0];
            return tasks;
        }

        public FiTSendFileResponse FiTSendFile(FiTSendFileRequest request)
        {
            Load(request.ConnectionPoint_UID);
            string dir = Path.Combine(data, "received", request.DestinationPointSettings_UID.ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(request.FileName)), request.Content);
            return new FiTSendFileResponse { ResponseMessage = "Received " + request.FileName };
        }

        public FiTGetDocResponse FiTGetDoc(FiTGetDocRequest request)
        {
            Load(request.ConnectionPoint_UID);
            string dir = Path.Combine(data, "outbox", request.DestinationPointSettings_UID.ToString());
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(a => a, StringComparer.Ordinal).FirstOrDefault() : null;
            if (file == null)
                return new FiTGetDocResponse();
            var uid = Guid.NewGuid();
            docs[uid] = file;
            return new FiTGetDocResponse { Doc_UID = uid, FileName = Path.GetFileName(file), Content = File.ReadAllBytes(file) };
        }

        /// <summary>
        /// Code 0 (OK) deletes the document; any other code leaves it waiting.
        /// </summary>
        public FiTDocSavedResponse FiTDocSaved(FiTDocSavedRequest request)
        {
            Load(request.ConnectionPoint_UID);
            if (request.Doc_UID == null || !docs.TryGetValue(request.Doc_UID.Value, out string file))
                throw new FaultException("Unknown document " + request.Doc_UID);
            docs.Remove(request.Doc_UID.Value);
            if (request.SaveReturnCode == 0)
                File.Delete(file);
            else
                Console.WriteLine($"Document {file} not saved, code {request.SaveReturnCode}");
            return new FiTDocSavedResponse { ResponseMessage = "Saved " + Path.GetFileName(file) };
        }
    }
}
