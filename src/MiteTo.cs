using System;
using System.ComponentModel;
using System.Globalization;
using System.IO.Pipes;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using Obrotro.VirtApp.Vda.Service;


namespace Obrotro.Service
{
    using Newtonsoft.Json;

    using PackageDiscovery;

    /// <summary>
    /// Windows service hosting two named pipe servers, one for the Broker Agent and one for user
    /// processes, each on its own thread. Every connection carries exactly one request and one
    /// response. After that the pipe and the PowerShell runspace for that request are closed, and
    /// fresh ones are built for the next client.
    /// </summary>
    public class MiteTo : ServiceBase
    {
        #region Variables

        /// <summary>
        /// Loop condition for the broker agent thread. The thread keeps accepting connections until
        /// a permitted StopStreamServer request sets this to false.
        /// </summary>
        private bool brokerAgentPipeCanRun = true;
        /// <summary>
        /// Loop condition for the user pipe thread, with the same rule as brokerAgentPipeCanRun.
        /// </summary>
        private bool userPipeCanRun = true;
        private Runspace brokerAgentRunspace;
        private Runspace userRunspace;
        /// <summary>
        /// Set on each pass just before the broker agent thread waits for a client, and cleared
        /// after its loop ends. ShutdownPipeServer only connects to the pipe while this is true.
        /// </summary>
        private bool brokerAgentPipeIsRunning;
        /// <summary>
        /// Gate for StopStreamServer on the broker agent pipe. It stays false while the service
        /// runs, so a client sending StopStreamServer gets an ApplicationError response and the
        /// thread keeps serving. Only ShutdownPipeServer sets it to true.
        /// </summary>
        private bool brokerAgentPipeCanStop;
        private Thread brokerAgentPipeThread;
        /// <summary>
        /// User pipe counterparts of the broker agent flags above, with the same rules.
        /// </summary>
        private bool userPipeIsRunning;
        private bool userPipeCanStop;
        private Thread userPipeThread;
        private IContainer components;
        /// <summary>
        /// The discovery calls are only reachable from the broker agent pipe. The user pipe rejects
        /// all of them.
        /// </summary>
        private readonly DiscoveryManager discoveryManager = new DiscoveryManager();
        /// <summary>
        /// Evaluated once per process. Pipe access rules and Message transmission mode are only
        /// used when this is true.
        /// </summary>
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        #endregion

        public MiteTo()
        {
            // Exceptions are logged rather than rethrown, so a failing initialisation does not
            // stop the service object from being created.
            try
            {
                InitializeComponent();
                Logger.LogEntry(".ctor");
            }
            catch (Exception ex)
            {
                LogUnhandledException(ex);
            }
            finally
            {
                Logger.LogExit(".ctor");
            }
        }

        /// <summary>
        /// Logs an unhandled exception that occurred while initializing
        /// the Obrotro AppV Service.
        /// </summary>
        private static void LogUnhandledException(Exception ex)
        {
            // Called from the constructor, OnStart and OnStop. The exception is logged and never
            // rethrown.
            Logger.LogError("An unhandled exception occured while initializing the Obrotro AppV Service.", ex, nameof(LogUnhandledException));
        }

        protected override void OnStart(string[] args)
        {
            Logger.LogEntry(nameof(OnStart));

            // StartNamedPipeServer returns as soon as both threads are started, and requests are
            // served on those threads. Exceptions here are only logged, so OnStart still returns
            // normally if starting the threads fails.
            try
            {
                StartNamedPipeServer();
            }
            catch (Exception ex)
            {
                LogUnhandledException(ex);
            }
            finally
            {
                Logger.LogExit(nameof(OnStart));
            }
        }

        protected override void OnStop()
        {
            Logger.LogEntry(nameof(OnStop));
            try
            {

                // The stop requests must reach both threads before the joins. Each thread is
                // blocked in WaitForConnection and only leaves its loop after handling a permitted
                // StopStreamServer.
                ShutdownPipeServer();

                // Waits for the broker agent loop to finish its last pass, which closes that
                // thread's pipe and runspace in its finally block.
                brokerAgentPipeThread?.Join();

                userPipeThread?.Join();

                // Runs after both joins, so no thread is still using a runspace while it is closed
                // and disposed.
                CloseBrokerAgentRunspace();

                brokerAgentRunspace?.Dispose();

                CloseUserRunspace();

                userRunspace?.Dispose();
            }
            catch (Exception ex)
            {
                LogUnhandledException(ex);
            }
            finally
            {
                Logger.LogExit(nameof(OnStop));
            }
        }

        /// <summary>
        /// Send a shutdown command to the named pipes to close the threads.
        /// </summary>
        private void ShutdownPipeServer()
        {
            // Skipped when the thread never reached its pipe creation. Connect below has no
            // timeout and would wait for a server that is not there.
            if (brokerAgentPipeIsRunning)
            {
                // Must be set before the request is sent. The server thread checks this flag when
                // StopStreamServer arrives and rejects the request while it is false.
                brokerAgentPipeCanStop = true;
                using (NamedPipeClientStream brokerAgentPipeClient = new NamedPipeClientStream(
                    ".",
                    "galretiaAppVSeviceBrokerAgentPipe",
                    PipeDirection.InOut,
                    PipeOptions.WriteThrough,
                    TokenImpersonationLevel.Impersonation))
                {
                    // Completes the server's WaitForConnection, so the thread reads the stop
                    // request, replies and leaves its loop.
                    brokerAgentPipeClient.Connect();
                    ServiceBrokerProtocolHelper.SendRequest(new Request() {RequestTask = RequestTask.StopStreamServer}, brokerAgentPipeClient);
                }
            }

            if (userPipeIsRunning)
            {
                // Same handshake as for the broker agent pipe: the flag is set first, then the
                // stop request is sent.
                userPipeCanStop = true;
                using (NamedPipeClientStream userPipeClient = new NamedPipeClientStream(
                    ".",
                    "galretiaAppVSeviceUserPipe",
                    PipeDirection.InOut,
                    PipeOptions.WriteThrough,
                    TokenImpersonationLevel.Impersonation))
                {
                    userPipeClient.Connect();
                    ServiceBrokerProtocolHelper.SendRequest(new Request() {RequestTask = RequestTask.StopStreamServer}, userPipeClient);
                }
            }
        }

        /// <summary>
        /// Closes the runspace used by the Broker Agent.
        /// </summary>
        private void CloseBrokerAgentRunspace()
        {
            try
            {
                // Only transport and runspace state errors are caught and logged here. Any other
                // exception propagates to the caller.
                brokerAgentRunspace.Close();
            }
            catch (System.Management.Automation.Remoting.PSRemotingTransportException ex)
            {
                Logger.LogError("The Broker Agent runspace failed to close a remote session.", ex, nameof(CloseBrokerAgentRunspace));
            }
            catch (InvalidRunspaceStateException ex)
            {
                Logger.LogError("The Broker Agent runspace is not in a state that allows it to be closed.", ex, nameof(CloseBrokerAgentRunspace));
            }
        }

        /// <summary>
        /// Closes the runspace used by the user.
        /// </summary>
        private void CloseUserRunspace()
        {
            try
            {
                userRunspace.Close();
            }
            catch (System.Management.Automation.Remoting.PSRemotingTransportException ex)
            {
                Logger.LogError("The user runspace failed to close a remote session.", ex, nameof(CloseUserRunspace));
            }
            catch (InvalidRunspaceStateException ex)
            {
                Logger.LogError("The user runspace is not in a state that allows it to be closed.", ex, nameof(CloseUserRunspace));
            }
        }


        /// <summary>
        /// Starts the named pipe servers that handle requests from the Broker Agent and from users, each on its own thread.
        /// </summary> 
        private void StartNamedPipeServer()
        {
            // Both flags are reset on every start, so the thread loops until ShutdownPipeServer
            // allows a stop.
            brokerAgentPipeCanRun = true;
            brokerAgentPipeCanStop = false;
            brokerAgentPipeThread = new Thread(() =>
            {
                // Each pass serves one connection with a fresh runspace. The loop condition is
                // only checked after the finally block has closed the pipe and the runspace.
                do
                {
                    NamedPipeServerStream brokerAgentPipeServer = null;

                    try
                    {
                        // Create the runspace.
                        CreateBrokerAgentRunspace();

                        // The runspace is created and opened before the pipe exists. A failure
                        // here ends the pass before any client can connect, and the loop starts
                        // the next pass straight away.
                        brokerAgentRunspace.Open();

                        CommonAdminFunctions commonAdminFunctions = 
                            new CommonAdminFunctions(ref brokerAgentRunspace);

                        // Setup the pipe access permissions.
                        PipeSecurity brokerAgentPipeSecurity = IsWindows ? new PipeSecurity() : null;

                        // Allow Current User
                        brokerAgentPipeSecurity?.AddAccessRule(new PipeAccessRule(
                            WindowsIdentity.GetCurrent().User, PipeAccessRights.ReadWrite, AccessControlType.Allow));

                        // Allow the Broker Agent Service logon account.
                        brokerAgentPipeSecurity?.AddAccessRule(new PipeAccessRule(
                             "NT Service\\BrokerAgent", 
                             PipeAccessRights.ReadWrite,
                             AccessControlType.Allow));

                        // The access rules above are only built on Windows. Adding the rule for
                        // the "NT Service\BrokerAgent" account name requires mapping that name to
                        // a SID, and that raises IdentityNotMappedException when the account does
                        // not exist. One server instance is allowed, so a second client waits
                        // until this pass closes the pipe and the next pass creates a new one.
                        // Buffers are 1024 bytes each way. Message mode is only used on Windows;
                        // other platforms get Byte mode.
                        brokerAgentPipeServer = new NamedPipeServerStream(
                            "galretiaAppVSeviceBrokerAgentPipe",
                            PipeDirection.InOut,
                            1,
                            IsWindows ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
                            PipeOptions.WriteThrough,
                            1024,
                            1024,
                            brokerAgentPipeSecurity);

                        // Set on every pass just before the wait, so ShutdownPipeServer sees it as
                        // true while the thread is between connections.
                        brokerAgentPipeIsRunning = true;
                        Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture, 
                                "Waiting for connection on thread {0}", 
                                Thread.CurrentThread.ManagedThreadId), 
                            nameof(StartNamedPipeServer));

                        // Blocks with no timeout. At stop time, the client connection made by
                        // ShutdownPipeServer is what releases it.
                        brokerAgentPipeServer.WaitForConnection();
                        StreamString pipeStream = new StreamString(brokerAgentPipeServer);

                        // Reading, deserialising and logging happen outside the inner try. A
                        // failure here reaches the outer catch, and no response is written back to
                        // the client.
                        string incomingMessage = pipeStream.ReadString();
                        Request incomingRequest = ServiceBrokerProtocolHelper.Deserialize<Request>(incomingMessage);

                        // Default reply for handlers that return nothing: Success with an empty
                        // body. Only the discovery tasks replace it, with a Custom response
                        // carrying indented JSON.
                        Response response = new Response {MessageBody = string.Empty, ResponseCode = ResponseCode.Success};

                        Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Received new message from Broker Agent Plugin. Type={0} MessageBody={1}",
                                incomingRequest.RequestTask,
                                incomingRequest.MessageBody),
                            nameof(StartNamedPipeServer));

                        // Any exception from a handler, including the deliberate rejections below,
                        // becomes an ApplicationError response whose body carries the exception
                        // message. The finally block then always sends whichever response is
                        // current.
                        try
                        {
                            switch (incomingRequest.RequestTask)
                            {
                                case RequestTask.AddPackageWithUpdatedDynamicDeploymentFile:
                                    commonAdminFunctions.AddAppVPackageWithUpdatedDynamicDeploymentFile(incomingRequest.MessageBody);
                                    break;
                                case RequestTask.AddPublishingServer:
                                    commonAdminFunctions.AddPublishingServer(incomingRequest.MessageBody);
                                    break;
                                case RequestTask.InitialiseIsolationGroups:
                                    commonAdminFunctions.UpdateIsolationGroups();
                                    break;
                                case RequestTask.RemoveAllPublishingServers:
                                    commonAdminFunctions.RemoveAllPublishingServers();
                                    break;
                                // Accepted and answered with the default Success response without
                                // doing any work. The user pipe rejects this task.
                                case RequestTask.NeverRun:
                                    break;
                                case RequestTask.StopStreamServer:
                                    // Only honoured once ShutdownPipeServer has set the flag. The
                                    // Success response is still sent, and the loop ends after this
                                    // pass.
                                    if (brokerAgentPipeCanStop)
                                    {
                                        brokerAgentPipeCanRun = false;
                                        Logger.LogMessage("Shutting down named pipe server thread on request.", nameof(StartNamedPipeServer));
                                    }
                                    else
                                    {
                                        throw new InvalidOperationException("The named pipe server is not authorised to stop at this point.");
                                    }

                                    break;
                                // Rejected on this pipe as well as on the user pipe, so no request
                                // of this kind is carried out by either.
                                case RequestTask.InitialiseUserGroups:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The Broker Agent pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                case RequestTask.MountApplication:
                                    commonAdminFunctions.MountAppAttachDisk(new AppAttachApplication(incomingRequest.MessageBody));
                                    break;
                                case RequestTask.StageMsixPackage:
                                    commonAdminFunctions.StageAppAttachMsixPackage(incomingRequest.MessageBody);
                                    break;
                                // The result is serialised with Newtonsoft.Json into MessageBody
                                // with ResponseCode.Custom, so the caller has to parse the body
                                // instead of checking for Success.
                                case RequestTask.PrepareAppVServerDiscovery:
                                    var resultForPrepareAppVServerDiscovery =
                                        this.discoveryManager.PrepareAppVServerDiscovery(
                                            incomingRequest.MessageBody);
                                    response = new Response
                                                   {
                                                       MessageBody =
                                                           JsonConvert.SerializeObject(
                                                               resultForPrepareAppVServerDiscovery,
                                                               Formatting.Indented),
                                                       ResponseCode = ResponseCode.Custom
                                                   };
                                    break;
                                case RequestTask.StartAppVServerDiscovery:
                                    var discoveryResultForAppVServer =
                                        this.discoveryManager.StartAppVServerDiscovery(
                                            incomingRequest.MessageBody);
                                    response = new Response
                                                   {
                                                       MessageBody =
                                                           JsonConvert.SerializeObject(
                                                               discoveryResultForAppVServer,
                                                               Formatting.Indented),
                                                       ResponseCode = ResponseCode.Custom
                                                   };
                                    break;
                                case RequestTask.StartPackageDiscovery:
                                    var discoveryResult =
                                        this.discoveryManager.StartPackageDiscovery(
                                            incomingRequest.MessageBody);
                                    response = new Response
                                                   {
                                                       MessageBody =
                                                           JsonConvert.SerializeObject(discoveryResult, Formatting.Indented),
                                                       ResponseCode = ResponseCode.Custom
                                                   };
                                    break;
                                case RequestTask.ReportDiscoveryProgress:
                                    var discoveryProgressResult =
                                        this.discoveryManager.ReportDiscoveryProgress(
                                            incomingRequest.MessageBody);
                                    response = new Response
                                                   {
                                                       MessageBody =
                                                           JsonConvert.SerializeObject(discoveryProgressResult, Formatting.Indented),
                                                       ResponseCode = ResponseCode.Custom
                                                   };
                                    break;
                                case RequestTask.PublishPackagedApplicationsAtLogon:
                                    commonAdminFunctions.PublishPackagedApplicationsAtLogon(incomingRequest.MessageBody);
                                    break;
                                // Also reached by RegisterMsixPackage, which only the user pipe
                                // handles.
                                default:
                                    throw new InvalidOperationException(
                                        string.Format(
                                            CultureInfo.InvariantCulture, 
                                            "Unknown message received from Broker Agent Plugin: {0}",
                                            incomingMessage));
                            }
                        }
                        catch (Exception ex)
                        {
                            string exceptionMessage = 
                                string.Format(
                                    CultureInfo.InvariantCulture, 
                                    "Error occured while running protocol request: {0}", 
                                    ex.Message);
                            Logger.LogMessage(exceptionMessage, nameof(StartNamedPipeServer));
                            response = new Response { ResponseCode = ResponseCode.ApplicationError, MessageBody = exceptionMessage };
                        }
                        finally
                        {
                            Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Sending response of '{0}' type='{1}'",
                                    response.MessageBody,
                                    response.ResponseCode),
                                nameof(StartNamedPipeServer));
                            // Runs whether the handler succeeded or failed, so every request that
                            // was read gets one reply. If the write itself throws, the outer catch
                            // logs it.
                            pipeStream.WriteString(ServiceBrokerProtocolHelper.Serialize(response));
                        }
                    }
                    catch (IdentityNotMappedException ex)
                    {
                        Logger.LogError(
                            string.Format(
                                CultureInfo.InvariantCulture, 
                                "Unexpected exception occured setting up named pipe. Message = '{0}', StackTrace = {1}", 
                                ex.Message, 
                                ex.StackTrace), 
                            null, 
                            nameof(StartNamedPipeServer));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(
                            string.Format(
                                CultureInfo.InvariantCulture, 
                                "Unexpected exception occured setting up named pipe. Message = '{0}', StackTrace = {1}", 
                                ex.Message, 
                                ex.StackTrace), 
                            null, 
                            nameof(StartNamedPipeServer));
                    }
                    finally
                    {
                        Logger.LogMessage("Finished with connection...", nameof(StartNamedPipeServer));
                        // Null when the failure happened before the pipe was created.
                        if (brokerAgentPipeServer != null)
                        {
                            Logger.LogMessage("Closing server pipe.", nameof(StartNamedPipeServer));
                            brokerAgentPipeServer.Close();
                        }

                        // Closed after every connection. The next pass disposes it and builds a
                        // new one in CreateBrokerAgentRunspace.
                        CloseBrokerAgentRunspace();
                    }

                } while (brokerAgentPipeCanRun);
                // Cleared once the loop has ended, after the last pipe and runspace have been
                // closed.
                brokerAgentPipeIsRunning = false;
            });
            brokerAgentPipeThread.Start();

            userPipeCanRun = true;
            userPipeCanStop = false;
            // Same one-request-per-connection loop as the broker agent thread. This pipe admits
            // any authenticated user, and its switch allows a smaller set of tasks.
            userPipeThread = new Thread(() =>
            {
                do
                {
                    NamedPipeServerStream userPipeServer = null;

                    try
                    {
                        // Create the runspace.
                        CreateUserRunspace();

                        userRunspace.Open();

                        CommonAdminFunctions commonAdminFunctions = new CommonAdminFunctions(ref userRunspace);

                        // Setup the pipe access permissions.
                        PipeSecurity userPipeSecurity = IsWindows ? new PipeSecurity() : null;

                        // Allow Current User
                        userPipeSecurity?.AddAccessRule(new PipeAccessRule(
                            WindowsIdentity.GetCurrent().User, PipeAccessRights.ReadWrite, AccessControlType.Allow));

                        // Allow Authenticated User
                        userPipeSecurity?.AddAccessRule(new PipeAccessRule(
                            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

                        // Same pipe settings as the broker agent pipe. The access rules grant
                        // read/write to the service's own account and to authenticated users,
                        // instead of the Broker Agent account.
                        userPipeServer = new NamedPipeServerStream(
                            "galretiaAppVSeviceUserPipe",
                            PipeDirection.InOut,
                            1,
                            IsWindows ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
                            PipeOptions.WriteThrough,
                            1024,
                            1024,
                            userPipeSecurity);

                        userPipeIsRunning = true;
                        Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture, 
                                "Waiting for connection on thread {0}", 
                                Thread.CurrentThread.ManagedThreadId), 
                            nameof(StartNamedPipeServer));

                        userPipeServer.WaitForConnection();
                        StreamString pipeStream = new StreamString(userPipeServer);

                        string incomingMessage = pipeStream.ReadString();
                        Request incomingRequest = ServiceBrokerProtocolHelper.Deserialize<Request>(incomingMessage);

                        Response response = new Response { MessageBody = string.Empty, ResponseCode = ResponseCode.Success };

                        Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture, 
                                "Received new message from user. Type={0} MessageBody={1}", 
                                incomingRequest.RequestTask, 
                                incomingRequest.MessageBody), 
                            nameof(StartNamedPipeServer));

                        try
                        {
                            // Tasks that change publishing servers, run discovery or publish at
                            // logon are rejected here with UnauthorizedAccessException. They reach
                            // the client as ApplicationError responses.
                            switch (incomingRequest.RequestTask)
                            {
                                case RequestTask.AddPackageWithUpdatedDynamicDeploymentFile:
                                    commonAdminFunctions.AddAppVPackageWithUpdatedDynamicDeploymentFile(incomingRequest.MessageBody);
                                    break;
                                case RequestTask.AddPublishingServer:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The user pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                case RequestTask.InitialiseIsolationGroups:
                                    // A body that parses as a GUID is passed on as the identity.
                                    // Any other body, including an empty or null one, falls back
                                    // to the parameterless call that the broker agent pipe makes.
                                    if (Guid.TryParse(incomingRequest.MessageBody, out Guid identity))
                                    {
                                        commonAdminFunctions.UpdateIsolationGroups(identity);
                                    }
                                    else
                                    {
                                        commonAdminFunctions.UpdateIsolationGroups();
                                    }
                                    break;
                                case RequestTask.RemoveAllPublishingServers:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The user pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                case RequestTask.NeverRun:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The user pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                // Only honoured after ShutdownPipeServer has set userPipeCanStop.
                                // Until then the request is answered with an ApplicationError and
                                // the thread keeps serving.
                                case RequestTask.StopStreamServer:
                                    if (userPipeCanStop)
                                    {
                                        userPipeCanRun = false;
                                        Logger.LogMessage("Shutting down named pipe server thread on request.", nameof(StartNamedPipeServer));
                                    }
                                    else
                                    {
                                        throw new InvalidOperationException("The named pipe server is not authorised to stop at this point.");
                                    }
                                    break;
                                case RequestTask.InitialiseUserGroups:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The user pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                case RequestTask.MountApplication:
                                    commonAdminFunctions.MountAppAttachDisk(new AppAttachApplication(incomingRequest.MessageBody));
                                    break;
                                case RequestTask.StageMsixPackage:
                                    commonAdminFunctions.StageAppAttachMsixPackage(incomingRequest.MessageBody);
                                    break;
                                // Handled only on this pipe. The broker agent pipe treats this
                                // task as unknown.
                                case RequestTask.RegisterMsixPackage:
                                    commonAdminFunctions.RegisterAppAttachMsixPackage(incomingRequest.MessageBody);
                                    break;
                                case RequestTask.PrepareAppVServerDiscovery:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The user pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                case RequestTask.StartAppVServerDiscovery:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The user pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                case RequestTask.StartPackageDiscovery:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The user pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                case RequestTask.ReportDiscoveryProgress:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The user pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                case RequestTask.PublishPackagedApplicationsAtLogon:
                                    throw new UnauthorizedAccessException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "The user pipe does not have permission to process this request: {0}",
                                            incomingMessage));
                                default:
                                    throw new InvalidOperationException(
                                        string.Format(
                                            CultureInfo.InvariantCulture, 
                                            "Unknown message received from user process: {0}", 
                                            incomingMessage));
                            }
                        }
                        catch (Exception ex)
                        {
                            string exceptionMessage = 
                                string.Format(
                                    CultureInfo.InvariantCulture, 
                                    "Error occured while running protocol request: {0}", 
                                    ex.Message);
                            Logger.LogMessage(exceptionMessage, nameof(StartNamedPipeServer));
                            response = new Response { ResponseCode = ResponseCode.ApplicationError, MessageBody = exceptionMessage };
                        }
                        finally
                        {
                            Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture, 
                                    "Sending response of '{0}' type='{1}'", 
                                    response.MessageBody, 
                                    response.ResponseCode), 
                                nameof(StartNamedPipeServer));
                            pipeStream.WriteString(ServiceBrokerProtocolHelper.Serialize(response));
                        }
                    }
                    catch (IdentityNotMappedException ex)
                    {
                        Logger.LogError(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Unexpected exception occured setting up named pipe. Message = '{0}', StackTrace = {1}",
                                ex.Message,
                                ex.StackTrace),
                            null,
                            nameof(StartNamedPipeServer));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Unexpected exception occured setting up named pipe. Message = '{0}', StackTrace = {1}",
                                ex.Message,
                                ex.StackTrace),
                            null,
                            nameof(StartNamedPipeServer));
                    }
                    finally
                    {
                        Logger.LogMessage("Finished with connection...", nameof(StartNamedPipeServer));
                        if (userPipeServer != null)
                        {
                            Logger.LogMessage("Closing server pipe.", nameof(StartNamedPipeServer));
                            userPipeServer.Close();
                        }

                        CloseUserRunspace();
                    }

                } while (userPipeCanRun);
                userPipeIsRunning = false;
            });
            userPipeThread.Start();
        }

        /// <summary>
        /// Creates a runspace used by the Broker Agent.
        /// </summary>
        private void CreateBrokerAgentRunspace()
        {
            // Releases the runspace from the previous pass before the field is replaced, so each
            // connection gets a runspace with no state left over from the previous request.
            brokerAgentRunspace?.Dispose();
            InitialSessionState initialSessionState = InitialSessionState.CreateDefault();

            // The runspace uses an AuthorizationManager with the "MiteTo" shell ID and imports the
            // App-V client module from its fixed install path under Program Files.
            initialSessionState.AuthorizationManager = new AuthorizationManager("MiteTo");
            initialSessionState.ImportPSModule(new[] { @"C:\Program Files\Microsoft Application Virtualization\Client\AppvClient\AppvClient.psd1" });
            brokerAgentRunspace = RunspaceFactory.CreateRunspace(initialSessionState);
        }

        /// <summary>
        /// Creates a runspace used by the user.
        /// </summary>
        private void CreateUserRunspace()
        {
            // Releases the runspace from the previous pass before the field is replaced, so each
            // user request starts with a new runspace.
            userRunspace?.Dispose();
            InitialSessionState initialSessionState = InitialSessionState.CreateDefault();

            initialSessionState.AuthorizationManager = new AuthorizationManager("MiteTo");
            initialSessionState.ImportPSModule(new[] { @"C:\Program Files\Microsoft Application Virtualization\Client\AppvClient\AppvClient.psd1" });
            userRunspace = RunspaceFactory.CreateRunspace(initialSessionState);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "MiteTo";
        }
        #endregion
    }
}
