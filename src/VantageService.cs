/*
 * Hosts the service's RPC endpoint. Start clears out other service processes, sets the shared
 * state machine's starting state, starts the background parts and then the RPC server; Stop tears
 * them down and releases Wait. Each incoming request is routed by the current state: served
 * directly in S mode, served after a trust check of the calling process in Idle, Busy or
 * WaitingMaintain, and answered with a fixed 403 reply while Maintaining or Stoping. Pending
 * requests keep a ManualResetEvent in a map so Stop can release them all.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DeviceInformation.OS;
using Evritra.Vantage;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.VantageService.Addin;
using Evritra.VantageService.AutoUpdate;
using Evritra.VantageService.ContractHandler;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.LocalSettings;
using Evritra.VantageService.StateMachine;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Request = Evritra.VantageService.Utilities.Contract.Request;

namespace Evritra.VantageService
{
    public class VantageService
    {
        #region Global Error Message
        /// <summary>
        /// These prebuilt JSON replies are sent instead of serving a request, and RequestMade still
        /// returns true for them.
        /// </summary>
        static readonly string ServiceShuttingResponse = new Response()
        {
            ErrorCode = 403,
            ErrorDesc = "Service is Shuttingdown",
            Type = ResponseType.Serialized
        }.ToJson();
        
        static readonly string ServiceMaintainResponse = new Response()
        {
            ErrorCode = 403,
            ErrorDesc = "Service is Maintain, please wait for a while",
            Type = ResponseType.Serialized
        }.ToJson();

        static readonly string DenyResponse = new Response()
        {
            ErrorCode = 403,
            ErrorDesc = "Service do not trust the connecting Client",
            Type = ResponseType.Serialized
        }.ToJson();
        #endregion

        private RpcServer _rpcServerCtrl;

        private HypothesisManager _hypothesis;
        private ServiceStateMachine _stateMachine;

        #region public function

        // RequestMap maintains pairs of requestID and corresponding ManualResetEvent.
        private readonly ConcurrentDictionary<string, ManualResetEvent> _requestMap = new ConcurrentDictionary<string, ManualResetEvent>();

        private readonly ManualResetEvent _waitExitEvent = new ManualResetEvent(false);
        public VantageService()
        {
            ServiceRunningSignal.CreateSignal();
            FileSystemUtil.SystemSecureFolder.CreateFolder(VantageConfigUtil.ConfigurationRoot);
        }
        /// <summary>
        /// Resets the exit event so Wait blocks again after an earlier Stop. In S mode the machine
        /// moves to ServingSMode, and the update, hypothesis, event pump and add-in registration
        /// steps are skipped. Otherwise the machine goes to Busy when clients are already
        /// connected, so a later Idle is needed before deferred maintenance can begin. TLS 1.2 is
        /// forced whether or not the RPC server started, and the server's start result is returned.
        /// </summary>
        public bool Start(string endpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D", AutoResetEvent hypothesisUpdateEvent = null)
        {
            _waitExitEvent.Reset();
            KillProcess("EvritraVantageService");
            KillProcess("Evritra.VantageService.Console");
            _rpcServerCtrl = new RpcServer(endpoint);
            _stateMachine = ServiceStateMachine.Instance;

            if (VantageSvcBootStraper.Locator.GetInstance<IWindowsInfo>().IsSMode)
            {
                _stateMachine.Fire(ServiceStateTrigger.ServeInSMode);
            }
            else
            {
                if (!UwpClientHelper.AllClientsExited())
                {
                    _stateMachine.Fire(ServiceStateTrigger.HandleRequest);
                }

                InitSuperResolutionAgent();
                LocalSettingsDb.Setup();
                UpdateManager.Activate();
                _hypothesis = new HypothesisManager(hypothesisUpdateEvent);
                EventPump.EventPump.Instance.Start();
                AddinRegistrationHelper.RegisterAddins();
            }

            var ret = _rpcServerCtrl.Start(RequestMade);
            if (!ret)
            {
                LogUtil.Logger.Error("not able to start RPC server, endpoint might be occupied by another process");
            }

            InternetSettingHelper.TLSHelper.ForceEnableTLS1_2();
            return ret;
        }

        /// <summary>
        /// Other processes with this name are killed, and each is given three seconds to exit; a
        /// timeout is only logged. An exception ends the loop, so later processes of the same name
        /// may be left running.
        /// </summary>
        private static void KillProcess(string processName)
        {
            try
            {
                var current = Process.GetCurrentProcess().Id;
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    if(process.Id!=current)
                    { 
                        process.Kill();
                        if (!process.WaitForExit(3000))
                        {
                            LogUtil.Logger.Info($"Kill process {processName} timeout");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Exception while KillProcess. ErrMsg: {ex.Message}");
            }
        }

        /// <summary>
        /// The agent is created on a pool thread so Start does not wait for it; errors are only
        /// logged.
        /// </summary>
        private static void InitSuperResolutionAgent()
        {
            Task.Run(() =>
            {
                try
                {
                    ContractHandler.WMIHandler.SuperResolutionAgent.GetInstance();
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("start super resolution error "+e.Message);
                }
            });
        }


        // this function return true: ipc response msg is succssesful  false: ipc response msg is failed
        private bool RequestMade(string request, out string response, string requestId)
        {
            // The caller's process id is the hex text before the first dot of the request id; for
            // example, "1A2C.7" gives 0x1A2C = 6700.
            var procId = Convert.ToUInt32(requestId.Split('.')[0], 16);
            switch (_stateMachine.State)
            {
                case ServiceState.ServingSMode:
                    // The counter fires HandleRequest on creation, moving Idle to Busy. On dispose
                    // it fires Idle once no request is running and all clients have exited; in
                    // WaitingMaintain, that Idle is what starts Maintaining.
                    using (new RpcRequestCounter())
                    {
                        UwpClientHelper.AddConnectedClient(procId);
                        // The event stays in the map only while the dispatcher runs, so Stop can
                        // set it to release a request still in progress.
                        _requestMap[requestId] = new ManualResetEvent(false);
                        using (var serviceCaller = new MessageDispacher(_requestMap[requestId], procId))
                        {
                            var ret= serviceCaller.RequestMade(request, out response);
                            _requestMap.TryRemove(requestId, out _);
                            return ret;
                        }
                    }
                case ServiceState.Idle:
                case ServiceState.WaitingMaintain:
                case ServiceState.Busy:
                    // Only trusted processes reach the shared serving path; others get
                    // DenyResponse.
                    if(ProcTrustedStatusHelper.IsTrusted(procId))
                        goto case ServiceState.ServingSMode;
                    response = DenyResponse;
                    return true;
                case ServiceState.Stoping:
                    response = ServiceShuttingResponse;
                    return true;
                case ServiceState.Maintaining:
                    response = ServiceMaintainResponse;
                    return true;
                default:
                    // A state not listed here throws.
                    throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        public void Wait()
        {
            _waitExitEvent.WaitOne();
        } 

        /// <summary>
        /// A Stop from WaitingMaintain moves to Maintaining rather than Stoping, which still raises
        /// MaintainState. Every pending request event is set before the RPC server stops, and the
        /// exit event is set last, so Wait returns only after teardown. Always returns true.
        /// </summary>
        public bool Stop()
        {
            _stateMachine.Fire(ServiceStateTrigger.Stop);
            var feature = ContractHandler.WMIHandler.SuperResolutionAgent.GetInstance();
            if (feature.GetFeatureState())
            {
                feature.StopECMonitor();
            }

            EventPump.EventPump.Instance.Stop();
            _hypothesis?.Dispose();

            foreach (var pair in _requestMap)
            {
                pair.Value?.Set();
            }

            LocalSettingsDb.Dispose();
            _rpcServerCtrl.Stop();
            _waitExitEvent.Set();
            return true;
        }
    }
}
