/*
 * Runs a background update loop that wakes on Activate or every eight hours, downloads the
 * subscription, updates add-ins and the service component, and hands installation to a separate
 * installer helper process over RPC. The single private instance starts its thread in the
 * constructor, and it exists, with the thread running, no later than the first Activate call.
 * After a successful update, PendingUpdate fires Maintain on the shared service state machine. The
 * Install request is sent from the MaintainState handler once the machine reaches Maintaining, and
 * a WaitExit request follows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Vantage;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.StateMachine;
using Evritra.VantageService.Addin;
using Evritra.VantageService.AutoUpdate.Updater;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Request = Evritra.VantageService.Utilities.Contract.Request;

namespace Evritra.VantageService.AutoUpdate
{
    public class UpdateManager
    {
        #region PipeCommunication with InstallHelper

        private const string InstallerEndpoint = "0AFD4806-1684-4413-AF9E-355CCE12611B";
        private const string InstallerRpcContract = "VantageServiceInstall";

        #endregion

        private static readonly string CloudLocation = CloudLinks.PackagesLocation;
        private static readonly string NewSubscriptionFilePath =
            VantageConfigUtil.ConfigurationRoot + "\\Update\\subscription.xml.new";


        private static UpdateManager Instance { get; } = new UpdateManager();
        /// <summary>
        /// The event is auto-reset and starts unsignaled. An Activate that happens before the
        /// thread reaches WaitOne stays latched, so the first wait returns at once. Several
        /// Activate calls in a row collapse into one pass.
        /// </summary>
        private readonly AutoResetEvent _updateEvent = new AutoResetEvent(false);

        private readonly string _installCmdPayload = string.Empty;

        private UpdateManager()
        {
            // This is a background thread, so it does not keep the process alive. It loops forever
            // and has no stop signal.
            new Thread(UpdateThread)
            {
                Name = "ServiceUpdaterThread",
                IsBackground = true
            }.Start();
        }

        #region ServiceUpdaterThread
        /// <summary>
        /// Returns the first running process with that name, or null if none. If several exist,
        /// only one is waited on.
        /// </summary>
        private Process GetInstallerHelperProc()
        {
            return Process.GetProcessesByName("Evritra.VantageService.InstallerHelper").FirstOrDefault();
        }

        private void UpdateThread()
        {
            while (true)
            {
                try
                {
                    // Wait installer helper has exited in case of last update just ended.
                    GetInstallerHelperProc()?.WaitForExit();
                    // Returns on Activate or after eight hours, so a check happens at least every
                    // eight hours even with no signal. The return value is ignored, so a timeout
                    // proceeds exactly like a signal.
                    _updateEvent.WaitOne(TimeSpan.FromHours(8));
                    // When CvHelper.ShouldBypassCV returns true the pass is skipped and the loop
                    // goes back to waiting.
                    if(CvHelper.ShouldBypassCV())
                        continue;
                    TryUpdateComponents();
                }
                catch (Exception ex)
                {
                    // Any exception is logged and the loop continues, so one failing pass does not
                    // end the thread.
                    LogUtil.Logger.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Stops early on an empty download or a failed save of the new subscription file. Both
        /// updaters run on every pass, add-ins first; if neither reports an update nothing else
        /// happens. When only add-ins changed, maintenance is entered only if
        /// AddinComponentUpdater.StartInstallerHelperForAddin returns true. Exceptions, including
        /// ones from the RPC calls in PendingUpdate, are caught and logged here.
        /// </summary>
        private void TryUpdateComponents()
        {
            // Get latest subscription from serivce.
            try
            {
                var subscription = SubscriptionManager.GetSubscriptionFromServer();
                if (string.IsNullOrEmpty(subscription))
                {
                    LogUtil.Logger.Warn("Failed to get a valid subscription content, update process exit");
                    return;
                }

                // The raw downloaded XML is written to subscription.xml.new under the Update
                // folder before it is parsed. If that write fails, the pass ends without updating
                // anything.
                if (!SaveCache(NewSubscriptionFilePath, subscription))
                    return;
                var vantageSubscription = VantageSubscription.FromXml(subscription);
                bool addinIsUpdated = TryUpdateAddins(vantageSubscription.Addins);
                bool serviceIsUpdated = TryUpdateService(vantageSubscription.Service);
                if (!addinIsUpdated && !serviceIsUpdated)
                    return;
                // Addin should only be updated when service doesn't need an update.
                if (serviceIsUpdated)
                    PendingUpdate();
                else if (addinIsUpdated && AddinComponentUpdater.StartInstallerHelperForAddin())
                    PendingUpdate();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("CheckForNewVersion:" + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when the service component needs an update and DoUpdate succeeds. A
        /// failed DoUpdate is logged and reported as no update.
        /// </summary>
        private static bool TryUpdateService(UpdateComponent serviceUpdateInfo)
        {
            var targetVS = new ServiceComponentUpdater(serviceUpdateInfo, CloudLocation);
            if (!targetVS.NeedUpdate())
                return false;
            if (!targetVS.DoUpdate())
            {
                LogUtil.Logger.Warn("Failed to Update Service");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each manifest is checked and updated on its own, and a failed add-in is logged and
        /// skipped. The result is true when at least one add-in was updated: three add-ins needing
        /// an update with one failing still yields true. A null array yields false.
        /// </summary>
        private static bool TryUpdateAddins(AddinManifest[] addins)
        {
            bool addinUpdated = false;
            if (addins == null)
                return false;
            foreach (var addin in addins)
            {
                var targetAddin = new AddinComponentUpdater(addin, CloudLocation);
                if (!targetAddin.NeedUpdate())
                    continue;
                LogUtil.Logger.Trace("Updating " + targetAddin.Name + "...");
                if (!targetAddin.DoUpdate())
                {
                    LogUtil.Logger.Warn("Failed to update component " + targetAddin.Name);
                    continue;
                }
                addinUpdated = true;
            }

            return addinUpdated;
        }

        /// <summary>
        /// Wakes the update thread for an immediate pass; the caller does not wait for the pass to
        /// run.
        /// </summary>
        public static void Activate()
        {
            Instance._updateEvent.Set();
        }
        #endregion

        #region InstallHelper
        /// <summary>
        /// Subscribes the install handler, then fires Maintain; the handler must be attached first,
        /// since the entry event can be raised during Fire. From Idle the machine goes straight to
        /// Maintaining and its entry action raises MaintainState on a pool thread. From Busy it
        /// goes to WaitingMaintain, and Install is sent only once an Idle trigger moves it to
        /// Maintaining. WaitExit is sent right after Fire returns, without waiting for the handler.
        /// </summary>
        public void PendingUpdate()
        {
            ServiceStateMachine.Instance.MaintainState += ExecuteSrvsInstallCommand;

            ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Maintain);

            WaitTilInstallFinish();
        }
        #region Track update status

        /// <summary>
        /// Call "WaitExit" command of InstallHelper to track the installer helper proc.
        /// </summary>
        private void WaitTilInstallFinish()
        {
            MakeRequestToInstallerHelper("WaitExit", "");
        }
        #endregion

        #region Execute update

        /// <summary>
        /// Send install command to InstallHelper.
        /// </summary>
        private void ExecuteSrvsInstallCommand(object sender, object e)
        {
            // The handler removes itself in finally, so each PendingUpdate subscription sends at
            // most one Install request, even if the call throws.
            try
            {
                MakeRequestToInstallerHelper("Install", _installCmdPayload);
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Error(exception.Message);
            }
            finally
            {
                ServiceStateMachine.Instance.MaintainState -= ExecuteSrvsInstallCommand;
            }
        }

        #endregion

        /// <summary>
        /// Opens a new RpcClient per call and logs the JSON reply. ErrorCode 0 counts as success;
        /// anything else, including a reply that parses to null, is logged as an error. Failure is
        /// only logged, never returned to the caller.
        /// </summary>
        private void MakeRequestToInstallerHelper(string command, string payload)
        {
            var rpcClient = new RpcClient(InstallerEndpoint);
            var request = new Request
            {
                Contract = InstallerRpcContract,
                Command = command,
                Payload = payload
            };
            var responseString = rpcClient.MakeRequest(request.ToJson());
            var response = Response.FromJson(responseString);

            if (response?.ErrorCode == 0)
                LogUtil.Logger.Info("Request for executing update has been sent:" + responseString);
            else
                LogUtil.Logger.Error("Connect to installer RPC server failed:" + responseString);
        }
        #endregion


        /// <summary>
        /// Creates the target directory through SystemSecureFolder first and refuses to write if
        /// that fails. Any exception from the write is logged and turned into false, so callers
        /// only need the return value.
        /// </summary>
        private bool SaveCache(string path, string content)
        {
            try
            {
                var file = new FileInfo(path);
                if (!FileSystemUtil.SystemSecureFolder.CreateFolder(file.DirectoryName))
                {
                    LogUtil.Logger.Error("Fail to create secured path:" + file.DirectoryName);
                    return false;
                }
                File.WriteAllText(path, content);
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("faile to write file " + path + ":" + ex.Message);
            }

            return false;
        }

    }
}
