/*
 * Supports the service's request handling with a version lookup, tracking of store-app client
 * processes so the state machine can be told to go idle, and a per-request dispatcher.
 * MessageDispacher.RequestMade parses a JSON request and routes it by contract name to a local
 * responder, an add-in or ImController. On the ImController path, the broker call runs on a
 * background task that feeds progress items through a queue. The calling thread relays those items
 * to the client while watching a cancel event and sending heartbeats. ServiceRunningSignal
 * publishes a randomly named global mutex.
 */
namespace Evritra.VantageService
{
    using Evritra.Vantage;
    using Evritra.Vantage.RpcCommon;
    using Evritra.Vantage.Utilities.CVHelper;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.ServiceProcess;
    using System.Security.Cryptography.X509Certificates;
    using Evritra.VantageService.ContractHandler.CustomerInfo.SelfSelect;
    using Evritra.VantageService.ContractHandler.DeviceFilter;
    using Evritra.VantageService.ContractHandler.DeviceFilter.Upe;
    using Evritra.VantageService.ContractHandler.DeviceInfo;
    using Evritra.VantageService.ContractHandler.RegistryQuery;
    using Evritra.VantageService.ContractHandler.SystemInfo;
    using Evritra.VantageService.ContractHandler.UEFIHandler;
    using Evritra.VantageService.ContractHandler.WMIHandler;
    using Evritra.VantageService.StateMachine;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.WinRTHelper;
    using Evritra.VantageService.Addin;
    using Evritra.VantageService.ContractHandler.DependencyHandler;
    using Evritra.VantageService.Utilities.Contract;
    using Evritra.VantageService.Utilities.CollectionUtil;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using System.Text.RegularExpressions;
    using Evritra.VantageService.ContractHandler.AddinSetting;
    using System.Threading.Tasks;
    using System.Threading;
    using Evritra.ImController.Contracts;
    using Evritra.Vantage.ImClient;
    using Evritra.Vantage.ImClient.Models;

    internal static class VentageSvcVersionDetector
    {
        /// <summary>
        /// Resolves a version in three steps: the file version when the assembly is signed, then a
        /// parent folder name shaped like a version, then DisplayVersion from the uninstall
        /// registry entry. It returns string.Empty when the fallback throws, and null when the
        /// uninstall key is absent, because the ?. short-circuits before ToString is reached.
        /// </summary>
        public static string GetVantageSvcVersion()
        {
            string version = string.Empty;

            // GetCallingAssembly is the assembly of the method that called this one, so the path
            // depends on the caller.
            string assemblyPath = System.Reflection.Assembly.GetCallingAssembly().Location;
            try
            {
                // CreateFromSignedFile throws when the file has no Authenticode signature, so only
                // a signed file reaches the FileVersion read; any throw moves on to the fallbacks.
                using (var cert = X509Certificate.CreateFromSignedFile(assemblyPath))
                {
                    return FileVersionInfo.GetVersionInfo(assemblyPath).FileVersion;
                }
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Info()?.Invoke("Exception while GetVantageSvcVersion. Msg: " + ex.Message);
                try
                {
                    var file = new FileInfo(assemblyPath);

                    // check parent folder for potential version special folder.

                    if (file.Directory?.Name != null && Regex.IsMatch(file.Directory.Name, @"\d+\.\d+\.\d+\.\d+"))
                    {
                        return file.Directory?.Name;
                    }
                    else
                    {
                        // To Read Version from Registry x86
                        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            using (RegistryKey regKeyVantage = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VantageSRV_is1"))
                            {
                                version = regKeyVantage?.GetValue("DisplayVersion", string.Empty).ToString();
                            }
                        }
                    }
                }
                catch (Exception exx)
                {
                    LogUtil.Logger.Info()?.Invoke("Exception while GetVantageSvcVersion. Msg: " + exx.Message);
                }
            }
            return version;
        }
    }


    /// <summary>
    /// Ms Store Client Helpers
    /// </summary>
    public static class UwpClientHelper
    {
        /// <summary>
        /// Tracks the client processes currently known. Every access holds Locker, and entries are
        /// removed only by the Exited handler.
        /// </summary>
        private static readonly List<Process> ConnectedClients;
        private static readonly object Locker;

        /// <summary>
        /// Application user model IDs accepted by the process scan. AddConnectedClient itself
        /// checks only that a process is a UWP process, not that its ID is in this list.
        /// </summary>
        private static readonly string[] AppIds =
        {
            "<companion-app-aumid>",
            "<enterprise-settings-app-aumid>"
        };


        /// <summary>
        /// Runs once, before the class is first used, so the list starts out holding the matching
        /// processes that are already running.
        /// </summary>
        static UwpClientHelper()
        {
            ConnectedClients = new List<Process>();
            Locker = new object();
            FindUwpProcesses();
        }

        /// <summary>
        /// Adds every running process that is a UWP process and whose AUMID is in AppIds. The catch
        /// sits outside the loop, so one process that fails, for example by exiting between the
        /// listing and the lookup, ends the rest of the scan.
        /// </summary>
        private static void FindUwpProcesses()
        {
            string aumid;

            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    if( ProcTrustedStatusHelper.IsUWPProcess((UInt32)process.Id, out aumid) && AppIds.Contains(aumid))
                    {
                        AddConnectedClient((UInt32)process.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Adds each process only once: a pid that is already tracked, or one that is not a UWP
        /// process, is ignored. EnableRaisingEvents must be set for Exited to fire. GetProcessById
        /// throws if the process has already ended, and the throw reaches the caller.
        /// </summary>
        public static void AddConnectedClient(UInt32 pid)
        {
            lock (Locker)
            {
                if (ConnectedClients.Any(o => o.Id == pid) || !ProcTrustedStatusHelper.IsUWPProcess(pid))
                {
                    return;
                }

                var client = Process.GetProcessById((Int32)pid);
                client.EnableRaisingEvents = true;
                client.Exited += OnProcessExit;
                ConnectedClients.Add(client);
            }
        }

        /// <summary>
        /// Monitor locks are reentrant, so OnProcessExit can call this while it already holds
        /// Locker.
        /// </summary>
        public static bool AllClientsExited()
        {
            lock (Locker)
            {
                return ConnectedClients.Count == 0;
            }
        }

        /// <summary>
        /// Runs on the thread that raises Exited. The rescan happens first, outside the lock, so
        /// any matching process started since is added before the count is tested. The exited
        /// process is not added again, because its pid is still in the list until the Remove below.
        /// </summary>
        private static void OnProcessExit(object sender, object e)
        {
            FindUwpProcesses();

            lock (Locker)
            {
                // Removes by reference the same Process object that AddConnectedClient stored and
                // subscribed.
                ConnectedClients.Remove((Process)sender);
                LogUtil.Logger.Trace($"{((Process)sender).Id} exits,connected count:{ConnectedClients.Count}");

                // Goes idle only when no tracked client remains and no RPC request is in progress.
                // For example, if the last client exits while RequestingCount is 0, Idle fires; if
                // one request is still running, it does not.
                if (AllClientsExited() && RpcRequestCounter.RequestingCount <= 0)
                {
                    ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Idle);
                }
            }
        }
    }

    /// <summary>
    /// Handles one client request. The cancel event and the pid come from the creator. The contract
    /// and command fields are set per request and read by the logging, the ImController call and
    /// the progress parsing.
    /// </summary>
    internal class MessageDispacher : IDisposable
    {
        /// <summary>
        /// A single shared reply, with ErrorCode -1, for contracts that this service answers as
        /// unsupported.
        /// </summary>
        private static readonly Response Unsupported = new Response() { ErrorCode = -1, ErrorDesc = "not supported", Type = ResponseType.Response };
        private readonly ManualResetEvent _requestCancelEvent;
        private readonly UInt32 _requestPid;
        /// <summary>
        /// Set by RequestMade and reset by ForwardCallToImc, so one instance carries the state of
        /// one request at a time.
        /// </summary>
        private string _requestContract = string.Empty;
        private string _requestCommand = string.Empty;

        public MessageDispacher(ManualResetEvent manualResetEvent, UInt32 requestPid)
        {
            _requestCancelEvent = manualResetEvent;
            _requestPid = requestPid;
        }

        /// <summary>
        /// Progress callback given to add-ins. If sending fails, the initial ClientCanceled value
        /// is returned, so a failed send reports the same result as a client cancel.
        /// </summary>
        private RpcCallbackResult ReportProgress(string data)
        {
            var rpcResult = RpcCallbackResult.ClientCanceled;
            try
            {
                rpcResult = RpcServer.ReportProgress(data);
                LogUtil.Logger.Debug()?.Invoke($"{_requestContract} {_requestCommand} Invoked Callback: {JsonUtil.Prettify(data)}");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("ReportProgress Failed, message:" + e.Message);
            }

            return rpcResult;
        }

        /// <summary>
        /// Always returns true; failures are reported inside response instead. The response stays
        /// null when a responder returns null.
        /// </summary>
        public bool RequestMade(string request, out string response)
        {
            var sw = new Stopwatch();
            sw.Start();
            response = null;

            try
            {
                LogUtil.Logger.Debug()?.Invoke($"Request Recieved: {JsonUtil.Prettify(request)}");

                var requestMessage = Request.FromJson(request);
                _requestContract = requestMessage.Contract;
                _requestCommand = requestMessage.Command;

                // These two contracts are keyed by contract and command together. For example,
                // SystemInformation.Machine with Get-MachineInformation becomes
                // SystemInformation.Machine-Get-MachineInformation, which matches a case label
                // below. Other commands of these contracts fall through to the default branch.
                if (_requestContract.Equals("SystemInformation.Machine") && _requestCommand.Equals("Get-MachineInformation"))
                {
                    _requestContract = _requestContract + "-" + _requestCommand;
                }

                if (_requestContract.Equals("SystemUtilities.Registry") && _requestCommand.Equals("Get-KeyChildren"))
                {
                    _requestContract = _requestContract + "-" + _requestCommand;
                }

                Response responseMessage;
                // Read once; the FlipToBoot and SuperResolution cases answer Unsupported when the
                // code runs inside an app container.
                var inAppContainer = WinRtUtil.IsInAppContainer;

                switch (_requestContract)
                {
                    case "VantageService.DeviceInfo":
                        responseMessage = DeviceInfoResponder.HandleCommand(_requestCommand, requestMessage.Payload);
                        break;

                    case "DeviceInfomation":
                        responseMessage = Unsupported;
                        break;

                    case "Utilities.DeviceFilter":
                        responseMessage = DeviceFilterResponder.HandleContract(_requestCommand, requestMessage.Payload);
                        break;

                    case "SystemUtilities.Registry-Get-KeyChildren":
                        responseMessage = RegistryQueryResponsder.RequestKeyChildren(requestMessage.Payload);
                        break;

                    case "SystemInformation.Machine-Get-MachineInformation":
                        // machine contract
                        responseMessage = MachineInfoResponder.GetMachineInformation();
                        break;

                    case "Dependency":
                        responseMessage = DependencyContractResponder.HandleContract(_requestCommand, requestMessage.Payload, _requestPid);
                        break;

                    case "SystemManagement.FlipToBoot":
                        //for win10native, UEFI not supported
                        responseMessage = inAppContainer ? Unsupported : FTBResponder.HandleCommand(_requestCommand, requestMessage.Payload);
                        break;

                    case "SystemManagement.SuperResolution":
                        // for win10native, SuperResolution not supported
                        responseMessage = inAppContainer ? Unsupported : SuperResolutionResponder.HandleCommand(_requestCommand, requestMessage.Payload);
                        break;

                    case "CustomerInfo.SelfSelect":
                        responseMessage = SelfSelectResponder.HandleContract(_requestCommand, requestMessage.Payload);
                        break;

                    case "Evritra.Vantage.EventHub":
                        responseMessage = ContractHandler.EventPump.EventResponder.HandleCommand(_requestCommand, requestMessage.Payload, _requestPid);
                        break;

                    case "VantageService.UPE":
                        responseMessage = UpeResponder.HandleContract(_requestCommand, requestMessage.Payload);
                        break;

                    case "Evritra.Vantage.AddinSetting":
                        responseMessage = AddinSettingResponder.HandleCommand(_requestCommand, requestMessage.Payload);
                        break;

                    default:
                        // Looks up the add-in by the request's own contract and passes
                        // ReportProgress as its progress callback. A contract with no add-in goes
                        // to ImController.
                        var addin = AddinHost.GetByContract(requestMessage.Contract);
                        responseMessage = addin != null ? addin.ForwardRequest(requestMessage, ReportProgress) : ForwardCallToImc(requestMessage);
                        break;
                }

                if (responseMessage != null)
                {
                    response = responseMessage.ToJson();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"{_requestContract} {_requestCommand}");
                LogUtil.Logger.Warn($"{e}");
                // Any throw, including a failed ImController call, becomes an error response
                // carrying the HResult. The inner message is preferred, which is the real cause
                // when task.Wait wraps a worker failure in an AggregateException.
                response = new Response
                {
                    ErrorCode = e.HResult,
                    ErrorDesc = e.InnerException == null ? e.Message : e.InnerException.Message,
                    Payload = null,
                    Type = ResponseType.Response
                }.ToJson();
            }

            sw.Stop();
            //print time cost
            LogUtil.Logger.Info()?.Invoke($"{_requestContract} {_requestCommand} time cost {sw.ElapsedMilliseconds} ms" + "，Response: " + (LogUtil.Logger.Debug() == null ? null : JsonUtil.Prettify(response)));

            return true;
        }

        // to compatilbe with old implementation, those contract not in contract index file
        // will be forwarded to ImController
        private Response ForwardCallToImc(Request requestMessage)
        {
            // Converts the JSON payload to the XML type that is looked up by contract and command,
            // runs the call, and converts the final XML data back to JSON. An empty or whitespace
            // payload sends an empty parameter. A null broker response throws, and RequestMade
            // turns that into an error reply.
            var xmlRequestStr = string.Empty;
            // Restores the raw contract and command, which TryHandleImcRequest sends to the
            // broker.
            _requestContract = requestMessage.Contract;
            _requestCommand = requestMessage.Command;

            if (!string.IsNullOrWhiteSpace(requestMessage.Payload))
            {
                xmlRequestStr = ImcContractConverter.ConvertJsonToXml(ImcContractConverter.GetRequestDataType(requestMessage.Contract, requestMessage.Command), requestMessage.Payload);
            }

            var response = MakeImcRequest(xmlRequestStr);
            if (response == null)
            {
                throw new Exception("null Response get from ImClient.");
            }

            // This is null when any level is missing, in which case Payload stays null.
            var responseData = response.Task?.ContractResponse?.Response?.Data;
            string jsonData = null;
            if (!string.IsNullOrEmpty(responseData))
            {
                jsonData = ImcContractConverter.ConvertXmlToJson(ImcContractConverter.GetResponseDataType(requestMessage.Contract, requestMessage.Command), responseData);
            }

            return new Response
            {
                Payload = jsonData,
                ErrorDesc = response.Error.ResultDescription,
                ErrorCode = response.Error.ResultCode,
                Type = ResponseType.Response
            };
        }

        /// <summary>
        /// This is the action handed to TryDequeue in MakeImcRequest. WaitOne(0) polls the cancel
        /// event without blocking; if the event is set, it cancels and skips the heartbeat.
        /// Otherwise it sends a heartbeat, and a throw is treated as the client being gone.
        /// </summary>
        private void IntervalAction(CancellationTokenSource cancellation)
        {
            if (_requestCancelEvent.WaitOne(0))
            {
                cancellation.Cancel();
                return;
            }

            try
            {
                RpcServer.MakeHeartBeat();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Client might exited, canceling requests message:{e.Message}");
                cancellation.Cancel();
            }
        }

        /// <summary>
        /// Runs the broker call on a long-running task while this thread drains the queue. Progress
        /// items are relayed to the client, and a Response-type item or a failed TryDequeue ends
        /// the loop. Cancelling the token does not leave the loop; the worker checks the token in
        /// its broker callbacks.
        /// </summary>
        private BrokerResponse MakeImcRequest(string requestXml)
        {
            BrokerResponse response = null;
            using (var responseQueue = new EventDrivenQueue<Response>())
            {
                using (var cancellation = new CancellationTokenSource())
                {
                    using (var task = new Task(() => {
                        response = TryHandleImcRequest(requestXml, responseQueue, cancellation.Token);
                    }, TaskCreationOptions.LongRunning))
                    {
                        task.Start();
                        while (true)
                        {
                            var dequeued = responseQueue.TryDequeue(out var item, () =>
                            {
                                IntervalAction(cancellation);
                            }, 3000);

                            // A Response-type item serves only as a stop marker; the real result
                            // arrives through the captured response variable.
                            if (!dequeued || item.Type == ResponseType.Response)
                            {
                                break;
                            }

                            try
                            {
                                var callBackResult = RpcServer.ReportProgress(item.ToJson());
                                // A client cancel reaches the worker through the token, and the
                                // loop keeps running until its stop marker arrives.
                                if (callBackResult == RpcCallbackResult.ClientCanceled)
                                {
                                    cancellation.Cancel();
                                }
                            }
                            catch (Exception e)
                            {
                                LogUtil.Logger.Warn("Client might exit, error:" + e.Message);
                                cancellation.Cancel();
                            }
                        }

                        // Waits for the worker so that response is assigned before it is read. If
                        // the worker threw, Wait rethrows the failure wrapped in an
                        // AggregateException.
                        task.Wait();
                        return response;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the request to the broker as a sync contract call and blocks until the broker
        /// answers. The enqueue given to DisposeAction produces the Response-type item that ends
        /// MakeImcRequest's loop. Returns null when no broker request could be created.
        /// </summary>
        private BrokerResponse TryHandleImcRequest(string req, EventDrivenQueue<Response> responseQueue, CancellationToken cancellationToken)
        {
            using (var autoEnqueue = new DisposeAction(() =>
            {
                responseQueue.Enqueue(new Response { Type = ResponseType.Response });
            }))
            {
                var request = new ContractRequest
                {
                    Name = _requestContract,
                    Command = new ContractCommandRequest
                    {
                        Name = _requestCommand,
                        Parameter = req,
                        RequestType = "sync"
                    },
                };

                var brokerRequestGuid = ContractRequestAgent.CreateBorkerReqeust(request);

                if (brokerRequestGuid == Guid.Empty)
                {
                    return null;
                }

                // Both callbacks check the token; on cancel, they cancel the broker request and
                // throw OperationCanceledException. The first callback also queues each
                // intermediate result that parses into a progress item.
                return ContractRequestAgent.GetRequestResponse(brokerRequestGuid, interResponse =>
                {
                    var iResponse = ParseIntermediateResponse(interResponse);
                    if (iResponse != null)
                    {
                        responseQueue.Enqueue(iResponse);
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        ContractRequestAgent.CancelRequest(brokerRequestGuid);
                        throw new OperationCanceledException("the Client has requested to cancel the request.");
                    }
                }, () =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        ContractRequestAgent.CancelRequest(brokerRequestGuid);
                        throw new OperationCanceledException("the Client has requested to cancel the request.");
                    }
                });
            }
        }

        /// <summary>
        /// Turns a broker intermediate update into a Progress item. It returns null when the update
        /// is complete, has no contract response, has no data, or has no known data type for this
        /// contract and command. For example, data with a known type at 40 percent gives a Progress
        /// item with Percentage 40 and ErrorCode 0.
        /// </summary>
        private Response ParseIntermediateResponse(BrokerResponseTask intermediateResponse)
        {
            if (intermediateResponse.IsComplete || intermediateResponse.ContractResponse == null)
            {
                return null;
            }

            var responseData = intermediateResponse.ContractResponse.Response?.Data;

            var dtype = ImcContractConverter.GetIntermideatResponseDataType(_requestContract, _requestCommand, responseData);

            if (!string.IsNullOrEmpty(responseData) && !string.IsNullOrEmpty(dtype))
            {
                var jsonData = ImcContractConverter.ConvertXmlToJson(dtype, responseData);

                return new Response
                {
                    Payload = jsonData,
                    ErrorCode = 0,
                    Type = ResponseType.Progress,
                    Percentage = intermediateResponse.PercentageComplete
                };
            }

            return null;
        }

        /// <summary>
        /// Disposes the cancel event passed to the constructor, so the dispatcher owns that event
        /// once it is constructed.
        /// </summary>
        public void Dispose()
        {
            _requestCancelEvent?.Dispose();
        }
    }


    /// <summary>
    /// Signals that the service is running through a named mutex in the Global namespace.
    /// </summary>
    public static class ServiceRunningSignal
    {
        static Mutex _runningMutex = null;
        /// <summary>
        /// A new GUID is made each time the class loads, so the mutex name differs on every run,
        /// and another process must know this value to open it.
        /// </summary>
        public static string SignalId = Guid.NewGuid().ToString();
        public static void CreateSignal()
        {
            bool createNew;
            var sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
            var security = new System.Security.AccessControl.MutexSecurity();
            // Grants Authenticated Users only Synchronize, which lets them open the mutex and wait
            // on it.
            var rule = new System.Security.AccessControl.MutexAccessRule(sid,
                                System.Security.AccessControl.MutexRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);
            security.AddAccessRule(rule);
            // Created already owned by the calling thread and visible across sessions. The static
            // field holds it for the life of the process, and createNew is not checked.
            _runningMutex = new Mutex(true, @"Global\" + SignalId, out createNew, security);
        }
    }
}
