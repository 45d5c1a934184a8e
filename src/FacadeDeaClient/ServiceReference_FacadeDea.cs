/*
 * Declares the client side of the dealer service contract. IDealerService lists six request/reply
 * operations, and plain classes carry the request and reply data. DealerServiceClient forwards
 * each call unchanged to the WCF channel that ClientBase builds from the binding and address given
 * to its constructor. Every request except About names the calling connection point by
 * ConnectionPoint_UID. Tasks come back from FiTRefreshConnectionPointTasks, and each task's
 * DestinationPointSettings_UID then addresses FiTSendFile and FiTGetDoc. A document from FiTGetDoc
 * is answered with FiTDocSaved under the same Doc_UID, as RecipientResolver does.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace FacadeDeaClient.ServiceReference_FacadeDea
{
    /// <summary>
    /// The DealerService contract, with only the operations and members that ZenmeNia calls. The
    /// classes carry no attributes: their public properties are the data members.
    /// </summary>
    [ServiceContract]
    public interface IDealerService
    {
        /// <summary>
        /// The only operation that takes no connection point UID; its reply is a single text.
        /// </summary>
        [OperationContract]
        AboutModule About();

        [OperationContract]
        FiTInstallCheckResponse FiTInstallCheck(FiTInstallCheckRequest request);

        [OperationContract]
        FiTRefreshConnectionPointTasksResponse FiTRefreshConnectionPointTasks(FiTRefreshConnectionPointTasksRequest request);

        [OperationContract]
        FiTSendFileResponse FiTSendFile(FiTSendFileRequest request);

        [OperationContract]
        FiTGetDocResponse FiTGetDoc(FiTGetDocRequest request);

        [OperationContract]
        FiTDocSavedResponse FiTDocSaved(FiTDocSavedRequest request);
    }

    public class AboutModule
    {
        public string About { get; set; }
    }

    public class FiTInstallCheckRequest
    {
        public string ComputerName { get; set; }
        public Guid ConnectionPoint_UID { get; set; }
        public string Instance { get; set; }
        public string LocalDir { get; set; }
        public string UserName { get; set; }
        public string FileVersion { get; set; }
        public string PcInfo { get; set; }
    }

    public class FiTInstallCheckResponse
    {
        public string ResponseMessage { get; set; }
    }

    public class FiTRefreshConnectionPointTasksRequest
    {
        public Guid ConnectionPoint_UID { get; set; }
        public string PcName { get; set; }
        public string VersionExe { get; set; }
        public string VersionSvc { get; set; }
        public string Instance { get; set; }
        public string LocalDir { get; set; }
        public string PcInfo { get; set; }
        public string UserName { get; set; }
    }

    public class FiTRefreshConnectionPointTasksResponse
    {
        /// <summary>
        /// Both values are nullable, so a reply may leave them out and callers must decide what
        /// null means.
        /// </summary>
        public bool? IsActive { get; set; }
        public int? NextRefreshPeriodInMinutes { get; set; }
        /// <summary>
        /// Either task array may arrive as null when the reply leaves it out.
        /// </summary>
        public FiTRecipientTaskItem[] FiTRecipientTaskItems { get; set; }
        public FiTSenderTaskItem[] FiTSenderTaskItems { get; set; }
    }

    public class FiTRecipientTaskItem
    {
        /// <summary>
        /// Nullable; RecipientResolver copies it as is into its FiTGetDoc requests to choose the
        /// destination whose documents are handed out.
        /// </summary>
        public Guid? DestinationPointSettings_UID { get; set; }
        public string PipeCode { get; set; }
        public string LocalDir { get; set; }
        /// <summary>
        /// RecipientResolver accepts only "Save" and "Copy001"; any other value, null included,
        /// gives UnknownSaveMethod before anything is written.
        /// </summary>
        public string SaveMethod { get; set; }
    }

    public class FiTSenderTaskItem
    {
        public Guid? DestinationPointSettings_UID { get; set; }
        public string PipeCode { get; set; }
        public string LocalDir { get; set; }
        public string Mask { get; set; }
        public string SendMethod { get; set; }
        public bool? IsActive { get; set; }
    }

    public class FiTSendFileRequest
    {
        public Guid ConnectionPoint_UID { get; set; }
        public Guid? DestinationPointSettings_UID { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// The whole file travels as one byte array, so the message grows with the file and must
        /// fit the binding's message size and array quotas.
        /// </summary>
        public byte[] Content { get; set; }
    }

    public class FiTSendFileResponse
    {
        public string ResponseMessage { get; set; }
    }

    public class FiTGetDocRequest
    {
        public Guid ConnectionPoint_UID { get; set; }
        public Guid? DestinationPointSettings_UID { get; set; }
    }

    /// <summary>
    /// No Doc_UID means that no document is waiting.
    /// </summary>
    public class FiTGetDocResponse
    {
        /// <summary>
        /// RecipientResolver writes a document only when FileName is non-empty and Content is not
        /// null; otherwise it reports CannotStoreNull or DocContentNull.
        /// </summary>
        public Guid? Doc_UID { get; set; }
        public string FileName { get; set; }
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// SaveReturnCode is the number of ZenmeNia's SaveReturnCode; the service drops the document
    /// only on 0 (OK).
    /// </summary>
    public class FiTDocSavedRequest
    {
        public Guid ConnectionPoint_UID { get; set; }
        public Guid? Doc_UID { get; set; }
        /// <summary>
        /// Filled by casting the enum value with (int), so the service sees the enum's number, not
        /// its name.
        /// </summary>
        public int SaveReturnCode { get; set; }
    }

    public class FiTDocSavedResponse
    {
        public string ResponseMessage { get; set; }
    }

    /// <summary>
    /// Each method only returns what the matching Channel call returns; service faults and
    /// communication errors reach the caller as exceptions thrown from these calls.
    /// </summary>
    public class DealerServiceClient : ClientBase<IDealerService>, IDealerService
    {
        /// <summary>
        /// Sets no timeouts or quotas of its own; large Content arrays depend on what the given
        /// binding allows.
        /// </summary>
        public DealerServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public AboutModule About()
        {
            return Channel.About();
        }

        public FiTInstallCheckResponse FiTInstallCheck(FiTInstallCheckRequest request)
        {
            return Channel.FiTInstallCheck(request);
        }

        public FiTRefreshConnectionPointTasksResponse FiTRefreshConnectionPointTasks(FiTRefreshConnectionPointTasksRequest request)
        {
            return Channel.FiTRefreshConnectionPointTasks(request);
        }

        public FiTSendFileResponse FiTSendFile(FiTSendFileRequest request)
        {
            return Channel.FiTSendFile(request);
        }

        public FiTGetDocResponse FiTGetDoc(FiTGetDocRequest request)
        {
            return Channel.FiTGetDoc(request);
        }

        public FiTDocSavedResponse FiTDocSaved(FiTDocSavedRequest request)
        {
            return Channel.FiTDocSaved(request);
        }
    }
}
