/*
 * Runs a client for a remote dealer service over WCF. It works out its variant, instance and
 * connection point from the exe name, the command line, a config file, the registry or an
 * environment variable, builds the service client, and then polls the service for recipient and
 * sender tasks. Run starts a watcher thread on a named mutex and an upload thread. It then loops
 * in MainThreadRoutineAsync, keeping one resolver per destination UID in two pools and waiting
 * between rounds for the period the server returns. One CancellationTokenSource is shared by the
 * loop, the resolvers, the mutex watcher and the upgrade check, and cancelling it makes the loop
 * leave through a handler that waits for both pools to stop. Run, RunInstallCheck and
 * RunConfigCheck each call DecodeAndCreateClient first, because it fills the fields the rest of
 * the class reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Threading.Tasks;

using System.Windows.Forms;
using SPSI.Base;

namespace ZenmeNia
{
    public class ZenmeNiaApp
    {
        /// <summary>
        /// Name of the environment variable that, when present, supplies the connection point Guid
        /// directly and bypasses the config file and registry checks in CheckConfig.
        /// </summary>
        const string STR_CGFITUID = "CGFITUID";
        /// <summary>
        /// Shared by the main routine, every resolver created in EnsureRecipient and EnsureSender,
        /// the mutex watcher, TestUpgrade and SlowShutdownAsync. It is only assigned here, so once
        /// cancelled the object can only shut down.
        /// </summary>
        CancellationTokenSource cancellation = new CancellationTokenSource();
        const int dbgMainThreadSleepCycle = 1000 * 20;

        /// <summary>
        /// Set from each refresh reply, defaulting to 1 when the reply has none;
        /// MainThreadRoutineAsync clamps it to 1..40 minutes before waiting.
        /// </summary>
        public int NextRefreshPeriodInMinutes = 1;
        /// <summary>
        /// Both threads are created by Run and started only when -debug is absent from the command
        /// line.
        /// </summary>
        Thread externalBreakThread;
        Thread uploadServiceThread;
        /// <summary>
        /// Resolvers keyed by DestinationPointSettings_UID; entries stay until their resolver
        /// reports Stopped and are then removed by the main loop or by EndReceivers.
        /// </summary>
        Dictionary<Guid, RecipientResolver> ReceiverPool = new Dictionary<Guid, RecipientResolver>();
        /// <summary>
        /// Keyed the same way as ReceiverPool; entries are removed only by EndSenders during
        /// shutdown.
        /// </summary>
        Dictionary<Guid, SendResolver> SenderPool = new Dictionary<Guid, SendResolver>();

        /// <summary>
        /// Instance name to Guid pairs parsed from config.conf by LoadConfig, cleared on each load.
        /// </summary>
        Dictionary<string, Guid> fileConfig = new Dictionary<string, Guid>();
        /// <summary>
        /// Registry value name to Guid pairs filled by LoadRegConfig, cleared on each load.
        /// </summary>
        Dictionary<string, Guid> regConfig = new Dictionary<string, Guid>();
        /// <summary>
        /// Built by CreateClient and passed to every resolver; it is null until
        /// DecodeAndCreateClient has run.
        /// </summary>
        FacadeDeaClient.ServiceReference_FacadeDea.IDealerService client;


        string ExeDirectory;
        string thisExeName;
        string thisFullExeName;
        string Variant;
        string Instance;
        string FileVersion;
        string FileVersionSvc;

        /// <summary>
        /// The Guid sent to the service. CheckConfig sets it from the environment variable, or else
        /// only when the config file and the registry agree.
        /// </summary>
        Guid ConnectionPoint_UID;
        /// <summary>
        /// The raw lookups are kept separately so CheckConfig can compare the file and registry
        /// sources before using either.
        /// </summary>
        Guid? ConnectionPoint_UID_config;
        Guid? ConnectionPoint_UID_reg;

        Display display;

        public ZenmeNiaApp()
        {
        }

        /// <summary>
        /// Lets a parent process stop this app through a named mutex whose name follows -runapp.
        /// Releasing the mutex cancels the main routine, while abandoning it cancels and also
        /// forces an exit after five seconds. Runs on externalBreakThread and blocks for the app's
        /// lifetime.
        /// </summary>
        void ExternalBreakThread()
        {
            try
            {
                var arg = Environment.GetCommandLineArgs().ToList();
                // IndexOf returns -1 when the switch is missing, so ix becomes 0 and fails the
                // check. With the args exe, -runapp, M, the index is 2 and M is taken as the
                // handle name.
                var ix = arg.IndexOf("-runapp") + 1;
                if (ix > 0 && ix < arg.Count)
                {
                    string handle = arg[ix];
                    // The literal "no" turns the watcher off, so the app runs without a parent
                    // mutex.
                    if (handle == "no")
                    {
                        Gurock.SmartInspect.SiAuto.Main.LogWarning("ignoruji mutex 'no'");
                        return;
                    }
                    // OpenExisting throws if no mutex by that name exists; the general catch below
                    // only logs that, and the app keeps running with no external stop.
                    using (Mutex m = Mutex.OpenExisting(handle))
                    {
                        // With a single handle, WaitAny blocks until this thread acquires the
                        // mutex and returns 0: the owner released it to stop this app, so the
                        // mutex is given back and the main routine cancelled. If the owner ends
                        // without releasing it, AbandonedMutexException is thrown instead.
                        switch (WaitHandle.WaitAny(new[] { m }))
                        {
                            case 0:
                                SPSI.Base.BaseSmartInspect.LogMessage("Got signalled.");
                                // WaitAny acquired the mutex on this thread, so it has to be
                                // released here before the thread ends, or it would be left
                                // abandoned.
                                m.ReleaseMutex();
                                // Cancelling ends the main loop, which then waits for the pools to
                                // stop; Run exits the process after that.
                                cancellation.Cancel();
                                break;
                            case 1:
                                SPSI.Base.BaseSmartInspect.LogMessage("Exitted normally.");
                                break;
                        }
                    }
                }
                else
                {
                    Gurock.SmartInspect.SiAuto.Main.LogWarning("Nenalezen mutex za parametrem -runapp");
                }

            }
            catch (AbandonedMutexException)
            {
                // The parent ended while still holding the mutex. Cancelling first lets the loop
                // begin stopping, and the process is then forced to exit after 5 seconds whether
                // or not the pools have drained.
                Gurock.SmartInspect.SiAuto.Main.LogMessage("Abandoned mutex - closing app");
                cancellation.Cancel();
                Task.Delay(5000).ContinueWith((t) =>
                {
                    Gurock.SmartInspect.SiAuto.Main.LogWarning("Exiting after 5sec");
                    Environment.Exit(0);
                }
                    );

            }
            catch (Exception ex)
            {
                // Any other failure, such as an unknown mutex name, is only logged, and the app
                // continues until it is cancelled another way.
                Gurock.SmartInspect.SiAuto.Main.LogException(ex.GetType().FullName, ex);
            }
        }

        /// <summary>
        /// Accepts the server certificate only when TLS reports no policy errors at all;
        /// DecodeAndCreateClient registers it process-wide on ServicePointManager.
        /// </summary>
        bool MyServerCertificateValidationCallback(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Builds the WCF client for the endpoint that matches Variant, which DecodeAndCreateClient
        /// must set first. Only the truck and truck-devel variants look at newClient, and any
        /// variant with no case keeps the default endpoint assigned first.
        /// </summary>
        void CreateClient(bool throwErrors, bool newClient = false)
        {
            // Transport security means HTTPS, with Basic credentials carried inside it; the
            // credentials are set on the client below.
            WSHttpBinding wsBinding = new WSHttpBinding(SecurityMode.Transport);

            wsBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            // 262144000 bytes is 250 × 1024 × 1024, so replies up to 250 MiB are accepted;
            // opening, sending and receiving are each allowed 10 minutes.
            wsBinding.MaxReceivedMessageSize = 262144000;
            wsBinding.SendTimeout = TimeSpan.FromMinutes(10);
            wsBinding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            wsBinding.OpenTimeout = TimeSpan.FromMinutes(10);


            EndpointAddress endpoint = new EndpointAddress("https://192.168.131.11:9528/FacadeDea/DealerService");
            switch (Variant.ToLower())
            {
                case "car-devel":
                    endpoint = new EndpointAddress("https://192.168.131.11:9528/FacadeDea/DealerService");
                    break;
                case "car-test":
                    endpoint = new EndpointAddress("https://facadedea-test.car.example/FacadeDea/DealerService");
                    break;
                case "car":
                    endpoint = new EndpointAddress("https://facadedea.car.example/FacadeDea/DealerService");
                    break;

                case "truck-devel":
                    if (newClient)
                        endpoint = new EndpointAddress("https://192.168.131.11:9914/FacadeFiT/DealerService");
                    else
                        endpoint = new EndpointAddress("https://192.168.131.11:9728/FacadeDea/DealerService");
                    break;

                case "truck-test":
                    endpoint = new EndpointAddress("https://facadedea-test.truck.example:9728/FacadeDea/DealerService");
                    break;
                case "truck":
                    if (newClient)
                        endpoint = new EndpointAddress("https://fit.vendor.example:9914/FacadeFiT/DealerService");
                    else
                        endpoint = new EndpointAddress("https://facadedea.truck.example:9728/FacadeDea/DealerService");
                    break;

            }

            // A non-empty FacadeDeaExtra environment variable replaces whatever endpoint the
            // variant chose, for every variant.
            var extrauri = Environment.GetEnvironmentVariable("FacadeDeaExtra");
            if (!string.IsNullOrEmpty(extrauri))
            {
                endpoint = new EndpointAddress(extrauri);
            }
            var dealerClient = new FacadeDeaClient.ServiceReference_FacadeDea.DealerServiceClient(wsBinding, endpoint);
            var cred = dealerClient.Endpoint.Behaviors.OfType<System.ServiceModel.Description.ClientCredentials>().First();

            cred.UserName.UserName = "userZenmeNia";
            cred.UserName.Password = string.Empty;

            client = dealerClient;

        }

        /// <summary>
        /// Reads a manifest resource into a byte array sized from the stream length. An unknown
        /// resource name gives a null stream, and the method then throws with that name in the
        /// message.
        /// </summary>
        static byte[] GetEmbeddedResource(string resourceName, Assembly assembly)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new Exception("Resource not found: " + resourceName);
                }
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        /// <summary>
        /// Service entry point. It configures the client with errors enabled, starts the helper
        /// threads, then blocks on the main routine and exits the process with code 0 when that
        /// routine returns. A configuration failure is logged and rethrown.
        /// </summary>
        public void Run()
        {
            try
            {
                using (new LogEnterLeaveMethod(null))
                {
                    Gurock.SmartInspect.SiAuto.Main.LogWarning("Running app");
                    // Has to exist before MainThreadRoutineAsync runs and before any resolver is
                    // created, since both use it.
                    display = new Display();

                    Gurock.SmartInspect.SiAuto.Main.LogWarning("decodeclient");
                    // Fills the paths, variant, instance and connection point and builds the
                    // client. With throwErrors true, a bad exe name, a missing config file or an
                    // unknown instance throws here and stops Run.
                    DecodeAndCreateClient(throwErrors: true);



                    Gurock.SmartInspect.SiAuto.Main.LogWarning("breakmutex");
                    // Both helper threads are created whatever the arguments, so the fields are
                    // never null; with -debug neither one is started.
                    externalBreakThread = new Thread(ExternalBreakThread);

                    // only if running under run.cmd - started from the service
                    if (!Environment.GetCommandLineArgs().Contains("-debug"))
                    {
                        externalBreakThread.Start();
                    }


                    Gurock.SmartInspect.SiAuto.Main.LogWarning("uploadservice");
                    uploadServiceThread = new Thread(AppReinstaller.UploadServiceThread);
                    if (!Environment.GetCommandLineArgs().Contains("-debug"))
                    {
                        uploadServiceThread.Start();
                    }

                    try
                    {
                        Gurock.SmartInspect.SiAuto.Main.LogWarning("run main task");
                        // The async routine runs on the thread pool while this thread blocks on
                        // it. The routine handles the exceptions raised inside its loop, so Wait
                        // normally returns once the routine ends.
                        var worker = Task.Run(MainThreadRoutineAsync);
                        try
                        {
                            worker.Wait();
                        }
                        catch (OperationCanceledException ex)
                        {
                            BaseSmartInspect.LogError("OperationCanceledException thrown with message: " + ex.Message);
                        }

                        BaseSmartInspect.LogWarning("End of main thread");
                    }
                    catch (Exception ex)
                    {
                        Gurock.SmartInspect.SiAuto.Main.LogException(ex);
                    }
                    // Exit ends the process even if the helper threads are still blocked, because
                    // the main routine is the only thing Run waits for.
                    Environment.Exit(0);

                }
            }
            catch (Exception ex)
            {
                Gurock.SmartInspect.SiAuto.Main.LogException("cgfitapp203", ex);
                throw;
            }
        }

        /// <summary>
        /// Starts or refreshes the receiver for one task item. If the pool already has an entry for
        /// the same destination UID, that entry gets UpdateFrom. Otherwise a new resolver sharing
        /// the client, connection point, display and cancellation token is created, and whatever
        /// its LoadFrom returns is stored. Items without a UID are ignored.
        /// </summary>
        void EnsureRecipient(FacadeDeaClient.ServiceReference_FacadeDea.FiTRecipientTaskItem rec)
        {
            if (rec.DestinationPointSettings_UID == null)
                return;

            if (ReceiverPool.TryGetValue(rec.DestinationPointSettings_UID.Value, out RecipientResolver resolver))
            {
                resolver.UpdateFrom(rec);
                return;
            }
            BaseSmartInspect.LogWarning("Starting Recipient " + rec.PipeCode);

            ReceiverPool[rec.DestinationPointSettings_UID.Value] =
                new RecipientResolver(client, ConnectionPoint_UID, display, cancellation.Token).LoadFrom(rec);

        }

        /// <summary>
        /// Sender counterpart of EnsureRecipient, with the same keying; sender pool entries are
        /// only reconciled at shutdown, by EndSenders.
        /// </summary>
        void EnsureSender(FacadeDeaClient.ServiceReference_FacadeDea.FiTSenderTaskItem rec)
        {
            if (rec.DestinationPointSettings_UID == null)
                return;

            if (SenderPool.TryGetValue(rec.DestinationPointSettings_UID.Value, out SendResolver resolver))
            {
                resolver.UpdateFrom(rec);
                return;
            }
            SenderPool[rec.DestinationPointSettings_UID.Value] =
                new SendResolver(client, ConnectionPoint_UID, display, cancellation.Token).LoadFrom(rec);
        }
        /// <summary>
        /// Blocks until every sender reports Stopped, polling every 100 ms and dropping each
        /// stopped entry. It returns only once the pool is empty, with no time limit, and an empty
        /// pool returns at once.
        /// </summary>
        void EndSenders()
        {
            while (SenderPool.Any())
            {
                // ToArray takes a snapshot of the matches, so entries can be removed without
                // changing the dictionary while it is being enumerated.
                foreach (var st in SenderPool.Where(a => a.Value.Stopped).ToArray())
                {
                    SenderPool.Remove(st.Key);
                }
                if (SenderPool.Any())
                {
                    BaseSmartInspect.LogWarning($"Waiting for senderpool {SenderPool.Count}");
                    Task.Delay(100).Wait();
                }
            }
        }

        /// <summary>
        /// Same drain loop as EndSenders, applied to ReceiverPool. The main routine calls it after
        /// EndSenders, so senders finish stopping first.
        /// </summary>
        void EndReceivers()
        {
            while (ReceiverPool.Any())
            {
                foreach (var st in ReceiverPool.Where(a => a.Value.Stopped).ToArray())
                {
                    ReceiverPool.Remove(st.Key);
                }
                if (ReceiverPool.Any())
                {
                    BaseSmartInspect.LogWarning($"Waiting for ReceiverPool {ReceiverPool.Count}");
                    Task.Delay(100).Wait();
                }
            }
        }


        /// <summary>
        /// Cancels when the file name of the service's current valid app differs, ignoring case,
        /// from this exe's name; the main loop then ends at its next delay.
        /// </summary>
        void TestUpgrade()
        {
            string validappname = Path.GetFileName(ZenmeNiaService.GetValidApp());
            if (thisExeName.ToLower() != validappname.ToLower())
            {
                BaseSmartInspect.LogWarning("Nalezen upgrade from " + thisExeName + " to " + validappname);
                cancellation.Cancel();
            }
        }

        /// <summary>
        /// Logs, waits 10 seconds and then cancels. The wait uses the same token, so if
        /// cancellation has already been requested the delay throws OperationCanceledException
        /// instead of waiting.
        /// </summary>
        async Task SlowShutdownAsync()
        {
            BaseSmartInspect.LogWarning("Refresh talks IsActive False");

            await Task.Delay(10000, cancellation.Token);
            cancellation.Cancel();

        }
        /// <summary>
        /// Main polling loop. Each round asks the service for this connection point's tasks, makes
        /// sure a resolver exists for each one, retires receivers the reply no longer lists, checks
        /// for an upgrade and waits. It returns on cancellation (after draining both pools), on a
        /// faulted channel, or after more than 50 errors.
        /// </summary>
        async Task MainThreadRoutineAsync()
        {
            object failure = null;
            int errcnt = 0;
            using (new LogEnterLeaveMethod(null))
            {
                try
                {
                    CancellationToken cancel = cancellation.Token;
                    display.SetInfo(ExeDirectory, Instance, ConnectionPoint_UID);
                    Gurock.SmartInspect.SiAuto.Main.LogDebug($"Main thread: {ExeDirectory} instance: {Instance}  client:{ConnectionPoint_UID}");

                    // Built once and reused every round, so the host name, versions, instance,
                    // directory and MAC info stay as they were at start.
                    var rq = new FacadeDeaClient.ServiceReference_FacadeDea.FiTRefreshConnectionPointTasksRequest
                    {
                        ConnectionPoint_UID = ConnectionPoint_UID,
                        PcName = Environment.MachineName,
                        VersionExe = FileVersion,
                        VersionSvc = FileVersionSvc,
                        Instance = Instance,
                        LocalDir = ExeDirectory,
                        PcInfo = GetPcInfo(),
                        UserName = Environment.UserName
                    };

                    while (true)
                    {


                        try
                        {
                            // Throwing here lands in the general catch below, so the cancellation
                            // is logged once as an error; the cancelled delay at the end of the
                            // round then carries it to the outer handler.
                            if (cancel.IsCancellationRequested)
                            {
                                BaseSmartInspect.LogWarning("MainThreadRoutine Cancellation requested");
                                cancel.ThrowIfCancellationRequested();
                            }

                            // 1. refresh outgoing tasks
                            var tasks = client.FiTRefreshConnectionPointTasks(rq);
                            display.LastMainError(tasks);
                            // A reply with no period means one minute.
                            NextRefreshPeriodInMinutes = tasks.NextRefreshPeriodInMinutes ?? 1;
                            // A null IsActive counts as active. False cancels after 10 s, but the
                            // rest of this round still runs, and the cancelled delay then ends the
                            // loop.
                            if (tasks.IsActive == false)
                            {
                                await SlowShutdownAsync();
                            }

                            // Items without a destination UID are dropped. These queries are lazy
                            // and are evaluated again on each Count, foreach and Select below.
                            var recipients = tasks.FiTRecipientTaskItems.Where(a => a.DestinationPointSettings_UID != null);
                            var senders = tasks.FiTSenderTaskItems.Where(a => a.DestinationPointSettings_UID != null);
                            Gurock.SmartInspect.SiAuto.Main.LogDebug($"RefreshFiTConnectionPointTasks  Recipients: {recipients.Count()}  Senders:{senders.Count()}");
                            foreach (var rec in recipients)
                            {
                                Gurock.SmartInspect.SiAuto.Main.LogDebug($"Recipient: {rec.PipeCode} {rec.DestinationPointSettings_UID} ");
                                EnsureRecipient(rec);
                            }

                            foreach (var sender in senders)
                            {
                                Gurock.SmartInspect.SiAuto.Main.LogDebug("Sender: " + sender.LocalDir + " " + sender.Mask + " " + sender.SendMethod + " " + sender.PipeCode);
                                EnsureSender(sender);
                            }

                            // notused holds the pool keys missing from this reply, and NotUsed is
                            // called on each of them. Any resolver that then reports Stopped is
                            // removed and its display entry dropped. Example: with pool {A, B} and
                            // a reply listing only A, B gets NotUsed.
                            var foundIds = recipients.Select(a => a.DestinationPointSettings_UID.Value);
                            var poolIds = ReceiverPool.Select(a => a.Key);
                            var notused = poolIds.Except(foundIds);
                            Gurock.SmartInspect.SiAuto.Main.LogDebug($"recip{ReceiverPool.Count} send {SenderPool.Count} notused {notused.Count()}");
                            foreach (var n in notused)
                            {
                                ReceiverPool[n].NotUsed();
                            }
                            var remove = ReceiverPool.Where(a => a.Value.Stopped).ToArray();
                            foreach (var x in remove)
                            {
                                ReceiverPool.Remove(x.Key);
                                x.Value.RemoveDisplay();
                            }
                        }
                        catch (CommunicationObjectFaultedException ex)
                        {
                            // The three catches only record the exception; the switch below
                            // chooses what to do from its runtime type.
                            failure = ex;
                        }
                        catch (FaultException ex)
                        {
                            failure = ex;
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }

                        // A faulted WCF channel cannot be used again, so that case shuts down at
                        // once. Other errors increase errcnt, which is never reset, so the 51st
                        // failure over the app's life stops it; until then the loop waits and
                        // tries again.
                        switch (failure)
                        {
                            case CommunicationObjectFaultedException e:
                                Gurock.SmartInspect.SiAuto.Main.LogException("CommunicationObjectFaultedException " + e.Message, e);
                                display.LastMainError(e);
                                await SlowShutdownAsync();
                                return;
                            case FaultException ex:
                                Gurock.SmartInspect.SiAuto.Main.LogException("Fault exception " + ex.Message, ex);
                                display.LastMainError(ex);
                                if (++errcnt > 50)
                                {
                                    Gurock.SmartInspect.SiAuto.Main.LogWarning("Too many errors, stopping app");
                                    await SlowShutdownAsync();
                                    return;
                                }
                                break;
                            case Exception ex:

                                Gurock.SmartInspect.SiAuto.Main.LogException(ex);
                                display.LastMainError(ex);
                                if (++errcnt > 50)
                                {
                                    Gurock.SmartInspect.SiAuto.Main.LogWarning("Too many errors, stopping app");
                                    await SlowShutdownAsync();
                                    return;
                                }
                                break;
                        }
                        // Cleared so that each failure is handled only in the round where it
                        // happened.
                        failure = null;


                        TestUpgrade();
                        // Clamped to 1..40 minutes: a period of 0 waits 1 minute, and a period of
                        // 90 waits 40.
                        int waitTime = NextRefreshPeriodInMinutes;
                        if (waitTime < 1)
                            waitTime = 1;
                        if (waitTime > 40)
                            waitTime = 40;

                        // Cancellation during the wait throws OperationCanceledException, which is
                        // the normal way out of this loop.
                        await Task.Delay(TimeSpan.FromMinutes(waitTime), cancel).ConfigureAwait(false);

                    }
                }
                catch (OperationCanceledException ex)
                {
                    // Waits for every sender and then every receiver to stop before returning, so
                    // Run exits only after both pools drain; an error while draining is logged and
                    // ends the wait.
                    display.LastMainError(ex);
                    BaseSmartInspect.LogWarning("Main thread op cancel");
                    try
                    {
                        EndSenders();
                        EndReceivers();
                        return;
                    }
                    catch (Exception ex1)
                    {
                        BaseSmartInspect.LogException("In cancelling", ex1);
                        return;

                    }

                }
                catch (Exception ex)
                {
                    Gurock.SmartInspect.SiAuto.Main.LogException(ex);
                    return;
                }
            }
        }


        /// <summary>
        /// Reports only the MAC address, such as "Mac:" followed by hex digits with no separators,
        /// or just "Mac:" when no Ethernet adapter is up.
        /// </summary>
        string GetPcInfo()
        {
            return "Mac:" + GetMacAddress();
        }
        /// <summary>
        /// Each console helper sets a colour, writes one line and resets the colours, so the colour
        /// does not carry over into later output.
        /// </summary>
        void Red(string str)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(str);
            Console.ResetColor();
        }
        void Info(string str)
        {
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine(str);
            Console.ResetColor();
        }
        void Data(string str)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(str);
            Console.ResetColor();
        }
        void OK(string str)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(str);
            Console.ResetColor();
        }

        /// <summary>
        /// Interactive install check. It resolves the configuration, calls About, then registers
        /// the install with FiTInstallCheck, printing each stage. A failed stage prints in red and
        /// rethrows to the outer catch, which skips the later stages; either way it waits for Enter
        /// and exits with 0.
        /// </summary>
        public void RunInstallCheck()
        {
            using (new LogEnterLeaveMethod(null))
            {
                try
                {
                    try
                    {
                        Info("Zjišťuji konfiguraci");
                        DecodeAndCreateClient(throwErrors: true);
                    }
                    catch (Exception ex)
                    {
                        Red("Nedopadlo zjištění konfigurace -  nahlašte chybu " + ex.Message);
                        throw;
                    }
                    Info("Připojuji se na komunikační server");
                    Gurock.SmartInspect.SiAuto.Main.LogDebug("Connecting to Facade ");
                    FacadeDeaClient.ServiceReference_FacadeDea.AboutModule res;
                    try
                    {
                        res = client.About();
                        OK("Připojení proběhlo v pořádku");
                        // Prints only the first line of the About text that contains "Client IP";
                        // if there is none, FirstOrDefault gives null and an empty line is
                        // printed.
                        Data(res.About.Split('\n').Where(a => a.Contains("Client IP")).FirstOrDefault());
                        Gurock.SmartInspect.SiAuto.Main.LogDebug("Connected to " + res.About + " ");
                    }
                    catch (Exception ex)
                    {
                        Red("Nedopadlo zkušební připojení -  nahlašte chybu " + ex.Message);
                        throw;
                    }
                    Info("Propojuji se na komunikační server");
                    Gurock.SmartInspect.SiAuto.Main.LogDebug("Log install to Facade ");
                    var rq = new FacadeDeaClient.ServiceReference_FacadeDea.FiTInstallCheckRequest
                    {
                        ComputerName = Environment.MachineName,
                        ConnectionPoint_UID = ConnectionPoint_UID,
                        Instance = Instance,
                        LocalDir = ExeDirectory,
                        UserName = Environment.UserName,
                        FileVersion = FileVersion,
                        PcInfo = GetPcInfo(),
                    };
                    Gurock.SmartInspect.SiAuto.Main.LogObject("rq", rq);

                    try
                    {
                        var resp = client.FiTInstallCheck(rq);
                        Gurock.SmartInspect.SiAuto.Main.LogDebug("Reply " + resp.ResponseMessage + " ");
                        OK("Spojení proběhlo:");
                        Data(resp.ResponseMessage);
                    }
                    catch (Exception ex)
                    {
                        Red("Nedopadlo zkušební propojení -  nahlašte chybu " + ex.Message);
                        throw;
                    }

                }
                catch (Exception ex)
                {
                    Gurock.SmartInspect.SiAuto.Main.LogException(ex);
                }

                Console.WriteLine("Press Enter to continue...");
                Console.ReadLine();
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Sends the main loop's refresh request once and returns whether the connection point is
        /// active. A null IsActive or any exception, including a null display, gives false.
        /// </summary>
        bool TestActiveCP()
        {
            try
            {
                Gurock.SmartInspect.SiAuto.Main.LogDebug("testing FitSYLAREN");
                var rq = new FacadeDeaClient.ServiceReference_FacadeDea.FiTRefreshConnectionPointTasksRequest
                {
                    ConnectionPoint_UID = ConnectionPoint_UID,
                    PcName = Environment.MachineName,
                    VersionExe = FileVersion,
                    VersionSvc = FileVersionSvc,
                    Instance = Instance,
                    LocalDir = ExeDirectory,
                    PcInfo = GetPcInfo(),
                    UserName = Environment.UserName
                };

                // 1. refresh outgoing tasks
                var tasks = client.FiTRefreshConnectionPointTasks(rq);
                display.LastMainError(tasks);
                Gurock.SmartInspect.SiAuto.Main.LogDebug($"FitSYLAREN reply ok, active: {tasks.IsActive}");
                return tasks.IsActive ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The order matters: paths and version come first, then variant and instance from the exe
        /// name and arguments, then CheckConfig resolves the connection point, and only after that
        /// are TLS settings applied and the client built. The name and config-file checks throw
        /// only when throwErrors is true.
        /// </summary>
        void DecodeAndCreateClient(bool throwErrors)
        {
            thisFullExeName = Assembly.GetExecutingAssembly().Location;
            ExeDirectory = Path.GetDirectoryName(thisFullExeName);
            thisExeName = Path.GetFileName(thisFullExeName);
            // This is the exe version sent to the service in every request.
            FileVersion = FileVersionInfo.GetVersionInfo(thisFullExeName).FileVersion;
            Gurock.SmartInspect.SiAuto.Main.LogDebug("exe: " + thisFullExeName);
            string exename = Path.GetFileNameWithoutExtension(thisFullExeName);
            if (!exename.ToLower().StartsWith("zenmenia"))
            {
                if (throwErrors)
                    throw new Exception("Unknown appname " + exename + " not starting with zenmenia.Cannot find config filename. Cannot continue");
            }
            // Variant is the exe name after "zenmenia", cut at the first underscore. For example
            // "ZenmeNiatruck-test_2.exe" gives "truck-test_2" and then "truck-test". CreateClient
            // lower-cases it to pick the endpoint.
            string variant = exename.Substring("zenmenia".Length);
            if (variant.Contains("_"))
                variant = variant.Substring(0, variant.IndexOf("_"));
            Variant = variant;

            // Only the first argument starting with /instance= is used; without one, Instance
            // stays unset and is replaced by "Invalid" below.
            var namearg = Environment.GetCommandLineArgs().Where(a => a.StartsWith("/instance=")).FirstOrDefault();
            if (!string.IsNullOrEmpty(namearg))
            {
                // Example: "/instance=ZenmeNiaTruck-Test-Branch1" loses "ZenmeNiaTruck" to give
                // "-Test-Branch1", then loses "-Test" to give "-Branch1", and TrimStart leaves
                // "Branch1". Replace is case-sensitive, so differently cased prefixes stay in the
                // name.
                Instance = namearg.Substring("/instance=".Length).Replace("ZenmeNiaCar", string.Empty).Replace("ZenmeNiaTruck", string.Empty).Replace("-Test", string.Empty).Replace("-Devel", string.Empty).TrimStart('-');
            }
            // pokud se pousti ze PC a nikoliv ze service, tak nenastavi vstupni parametr /svcver
            var svcverarg = Environment.GetCommandLineArgs().Where(a => a.StartsWith("/svcver=")).FirstOrDefault();
            if (!string.IsNullOrEmpty(svcverarg))
            {
                FileVersionSvc = svcverarg.Substring("/svcver=".Length);
            }


            // config.conf has to sit next to the exe. Unless the environment variable is set,
            // LoadConfig reads it even when throwErrors is false, so a missing file still throws
            // there.
            string configFileName = Path.Combine(ExeDirectory, "config.conf");
            if (!File.Exists(configFileName))
            {
                if (throwErrors)
                    throw new Exception("Cannot find config filename. Cannot continue");
            }
            if (string.IsNullOrEmpty(Instance))
            {
                // The placeholder lets CheckConfig try to infer the instance, and gives LoadConfig
                // a non-null key to look up.
                Instance = "Invalid";
            }

            CheckConfig(configFileName, throwErrors);

            // Relative paths used later resolve against the exe directory.
            Directory.SetCurrentDirectory(ExeDirectory);
            Gurock.SmartInspect.SiAuto.Main.LogDebug("Current data directory: " + ExeDirectory);
            // The callback is added again on each call and applies to HTTPS connections across the
            // process; TLS 1.2 is added to whatever protocols are already enabled.
            ServicePointManager.ServerCertificateValidationCallback += MyServerCertificateValidationCallback;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            CreateClient(throwErrors, false);
        }

        /// <summary>
        /// Resolves ConnectionPoint_UID. A set CGFITUID environment variable wins outright and
        /// skips every check below, and Guid.Parse throws if its value is malformed. Otherwise the
        /// Guid is taken only when config.conf and the registry give the same value for the
        /// instance.
        /// </summary>
        void CheckConfig(string configFileName, bool throwErrors)
        {

            if (Environment.GetEnvironmentVariables().Contains(STR_CGFITUID))
            {
                var uidenv = Environment.GetEnvironmentVariable(STR_CGFITUID);
                if (uidenv != null)
                {
                    ConnectionPoint_UID = Guid.Parse(uidenv);
                    return;
                }
            }
            ConnectionPoint_UID_config = LoadConfig(configFileName);
            ConnectionPoint_UID_reg = LoadRegConfig();

            // When there is no usable instance name, a config file with exactly one entry is
            // adopted, but only if the registry has a value of the same name with an equal Guid.
            // Example: file line "Branch1=G" plus registry value Branch1 = G gives Instance
            // Branch1.
            if (string.IsNullOrEmpty(Instance) || Instance == "Invalid")
            {
                if (fileConfig.Count == 1)
                {
                    string instancename = fileConfig.First().Key;

                    ConnectionPoint_UID_config = fileConfig.First().Value;
                    if (regConfig.TryGetValue(instancename, out Guid regval))
                    {
                        ConnectionPoint_UID_reg = regval;
                        if (regval == ConnectionPoint_UID_config)
                        {
                            Instance = instancename;
                            ConnectionPoint_UID = ConnectionPoint_UID_config.Value;
                        }
                    }

                }
            }
            // Inference failed. Without throwErrors the method only logs this and carries on.
            if (string.IsNullOrEmpty(Instance) || Instance == "Invalid")
            {
                BaseSmartInspect.LogError("Cannot determine Instance name " + Instance);
                if (throwErrors)
                    throw new Exception("Cannot determine Instance name " + Instance);
            }

            // Nullable comparison: a registry value that is null or different leaves
            // ConnectionPoint_UID unchanged.
            if (ConnectionPoint_UID_config != null)
            {
                if (ConnectionPoint_UID_config == ConnectionPoint_UID_reg)
                {
                    ConnectionPoint_UID = ConnectionPoint_UID_config.Value;
                }

            }

        }
        /// <summary>
        /// Parses config.conf lines of the form name=Guid. Lines without exactly one '=' or with an
        /// unparsable Guid are skipped, and a later duplicate name overwrites an earlier one.
        /// Returns the Guid for the current Instance, matched case-sensitively, or null.
        /// </summary>
        Guid? LoadConfig(string configFileName)
        {
            fileConfig.Clear();
            foreach (var line in File.ReadAllLines(configFileName))
            {
                var pair = line.Trim().Split('=');
                if (pair.Length == 2 && Guid.TryParse(pair[1], out Guid guid))
                {
                    fileConfig[pair[0]] = guid;
                }
            }
            if (fileConfig.TryGetValue(Instance, out Guid result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reads every value under the local machine key for this Variant, keeps those whose text
        /// parses as a Guid, and returns the one named like Instance. A missing key returns null
        /// and leaves regConfig empty.
        /// </summary>
        Guid? LoadRegConfig()
        {
            regConfig.Clear();
            string key = @"Software\WOW6432Node\CalvaNo\CargisticFiT" + Variant;    // no instance
            var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            if (k == null)
                return null;
            using (k)
            {
                foreach (var valueName in k.GetValueNames())
                {
                    if (Guid.TryParse((string)k.GetValue(valueName), out Guid val))
                    {
                        regConfig[valueName] = val;
                    }
                }
                if (regConfig.TryGetValue(Instance, out Guid result1))
                {
                    return result1;
                }
                return null;
            }
        }

        /// <summary>
        /// Takes the first Ethernet adapter that is up, in the order the system lists them, and
        /// returns its physical address as hex digits without separators. Wireless and other
        /// adapter types are ignored, and the result is an empty string if none qualifies.
        /// </summary>
        static string GetMacAddress()
        {
            string macAddresses = string.Empty;

            foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                    if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        macAddresses += nic.GetPhysicalAddress().ToString();
                        break;
                    }
            }

            return macAddresses;
        }

        /// <summary>
        /// Screen preview loop. It configures with errors only logged, then every 1.5 s reloads
        /// Default.screen from the exe directory and shows it; it retries after 2 s when the file
        /// is missing and after 1 s following an error. It runs until the process is ended from
        /// outside.
        /// </summary>
        public void RunConfigCheck()
        {
            using (new LogEnterLeaveMethod(null))
            {
                try
                {
                    try
                    {
                        DecodeAndCreateClient(throwErrors: false);
                    }
                    catch (Exception ex)
                    {
                        Gurock.SmartInspect.SiAuto.Main.LogException(ex);
                    }


                    while (true)
                    {
                        try
                        {
                            string screenname = "Default";
                            string filename = Path.Combine(ExeDirectory, screenname + ".screen");
                            if (File.Exists(filename))
                            {
                                // Reloaded on every pass, so edits to the file show up on the next
                                // refresh; a null result is skipped.
                                var scr = Screen.LoadFromFile(filename);
                                if (scr != null)
                                {
                                    Display.ShowScreen(scr, "");
                                    System.Threading.Thread.Sleep(1500);
                                }
                            }
                            else
                            {
                                BaseSmartInspect.LogMessage("Neexistuje soubor " + filename);
                                System.Threading.Thread.Sleep(2000);
                            }
                        }
                        catch (Exception ex)
                        {
                            Gurock.SmartInspect.SiAuto.Main.LogException(ex);
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Gurock.SmartInspect.SiAuto.Main.LogException(ex);
                }

                Environment.Exit(0);
            }
        }
    }
}
