/*
 * Handles a dependency contract with three commands: report whether the IMC service is installed
 * and running, delete the Upgrade staging folder on Ping, and run an upgrade. An upgrade resolves
 * the caller's executable path from its process id, creates the secured staging folder, and copies
 * "Dependency.tar" from the caller's directory into it under a random .exe name. It then copies
 * the helper executable beside it, checks trust on the copied installer, and starts the helper
 * with a named event. It waits up to ten seconds for that event and returns a random id. Every
 * response uses Type Exception, and ErrorCode 0 marks success.
 */
using Evritra.Vantage.ImClient.Models;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Dependency;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.InternetSettingHelper;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace Evritra.VantageService.ContractHandler.DependencyHandler
{
    public static class DependencyContractResponder
    {

        private const string ImcServiceName = "ImControllerService";
        private const string ProcsyncHelper = "Evritra.Vantage.ProcsyncHelper.exe";
        /// <summary>
        /// Created by an upgrade, and deleted recursively by Ping and by a failed trust check.
        /// </summary>
        private static readonly string InstallerDestFolder = VantageConfigUtil.ConfigurationRoot
                                                      + "\\" + "Upgrade";

        /// <summary>
        /// requestPid is used only by "Upgrade"; an unknown command returns null.
        /// </summary>
        public static Response HandleContract(string command, string payload, uint requestPid)
        {
            Response response = null;
            switch (command)
            {
                case "Get-ImcStatus":
                    response = GetImcStatus();
                    break;
                case "Ping":
                    CleanupInstallerFolder();
                    response = new Response
                    {
                        ErrorCode = 0,
                        Type = ResponseType.Exception
                    };
                    break;
                case "Upgrade":
                    response = GenerateUpgradeResponse(requestPid);
                    break;
                default:
                    break;
            }
            return response;
        }

        /// <summary>
        /// Recursive delete; a missing folder or a locked file is logged and ignored.
        /// </summary>
        private static void CleanupInstallerFolder()
        {
            try
            {
                DirectoryInfo destFolder = new DirectoryInfo(InstallerDestFolder);
                destFolder.Delete(true);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("not able to cleanup hte installerFolder" + e.Message);
            }

        }

        private static Response GenerateUpgradeResponse(uint callerPid)
        {
            string callerPath = ProcTrustedStatusHelper.GetProcessFullPath(callerPid);
            // Short-circuit: the folder is created only when the caller's path was resolved, and
            // both failures return 403.
            if (callerPath == null
                || !FileSystemUtil.SystemSecureFolder.CreateFolder(InstallerDestFolder))
            {
                return new Response
                {
                    ErrorCode = 403,
                    Type = ResponseType.Exception,
                    ErrorDesc = "Not Able to CreateSecured Folder"
                };
            }

            var folder = new FileInfo(callerPath).DirectoryName;
            // Example: a caller at C:\App\front.exe gives C:\App\Dependency.tar as the source
            // package.
            var package = folder + "\\" + "Dependency.tar";
            // A new GUID gives each upgrade its own installer file name in the staging folder.
            var destFile = $@"{InstallerDestFolder}\{Guid.NewGuid()}.exe";
   
            // Copy failures are not caught here; they propagate out of HandleContract.
            FileExtension.StreamingCopy(package, destFile);
            //Copy procsync file
            string newProcSyncPath = InstallerDestFolder + "\\" + ProcsyncHelper;
            string procsync = AppDomain.CurrentDomain.BaseDirectory + "\\" + ProcsyncHelper;
            FileExtension.StreamingCopy(procsync, newProcSyncPath);

            string msg;
            // The trust check runs on the staged copy, the same file the helper is given to run.
            if (!CvHelper.IsAssemblyTrusted(destFile, out msg))
            {
                // Removes both the installer and the helper copy before returning 403.
                CleanupInstallerFolder();
                return new Response
                {
                    ErrorCode = 403,
                    Type = ResponseType.Exception,
                    ErrorDesc = "File Not Trusted, " + destFile + ", " + msg
                };
            }
            string wakeupEventName = Guid.NewGuid().ToString();
            // The event is created before the helper starts, so the name already exists when the
            // helper is launched; manual reset keeps it signalled once set.
            using (EventWaitHandle flagEvent = new EventWaitHandle(false, EventResetMode.ManualReset, wakeupEventName))
            {
                string randomId = Guid.NewGuid().ToString();
                //call dependency installer, PrcosyncHelper will handle process operation
                //PrcosyncHelper lives in SYSTEM folder with read only permissions, LocalSystem can start it, frontend only have read&execute permissions
                Process.Start(newProcSyncPath, wakeupEventName + " " + randomId + "  " + destFile
                                + " /VERYSILENT /NORESTART");
                //wait till procsync helper notifies it's time to continue 
                flagEvent.WaitOne(TimeSpan.FromSeconds(10));
                // Returns the same id passed to the helper, so both sides share one value for this
                // run.
                return new Response
                {
                    ErrorCode = 0,
                    Type = ResponseType.Exception,
                    Payload = randomId
                };
            }
        }

        private static Response GetImcStatus()
        {
            TLSHelper.ForceEnableTLS1_2();

            var errorCode = 0;
            var imcStatus = new ImcStatus()
            {
                IsImcInstalled = false,
                IsImcRunning = false
            };

            try
            {
                // The running check is done only when the service key exists; the version lookup
                // is attempted either way.
                imcStatus.IsImcInstalled = IsImcServiceExist();
                if (imcStatus.IsImcInstalled)
                {
                    imcStatus.IsImcRunning = IsImcServiceRunning();
                }
                imcStatus.VantageSvcVersion = VentageSvcVersionDetector.GetVantageSvcVersion();
            }
            catch (Exception e)
            {
                // The exception's HResult becomes the ErrorCode, and the payload still carries
                // whatever fields were set before the throw.
                errorCode = e.HResult;
                LogUtil.Logger.Info()?.Invoke("Exception while GetImcStatus. Msg: " + e.Message);
            }

            return new Response
            {
                ErrorCode = errorCode,
                Payload = imcStatus.ToJson(),
                Type = ResponseType.Exception
            };
        }

        private static bool IsImcServiceExist()
        {
            try
            {
                using (RegistryKey sKey = Registry.LocalMachine.OpenSubKey(
                          "SYSTEM\\CurrentControlSet\\Services\\" + ImcServiceName, false))
                {
                    // Only the presence of the service's registry key is tested.
                    return sKey == null ? false : true;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("Exception while IsImcServiceExist. ErrMsg: " + e.Message);
            }
            return false;
        }

        private static bool IsImcServiceRunning()
        {
            try
            {
                // Status is read once; any state other than Running returns false.
                using (ServiceController sc = new ServiceController { ServiceName = ImcServiceName })
                {
                    //Even if IMC is running, Get-Status request may not handled yet, 
                    //It's in the middle of AccountManager.TryAutoLoginAsync 
                    //which may waits for 130s or 30s(GetDevice Api timeour test injection)
                    //before we send other IMC requests.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        // Sent before returning true; its own failures are caught and logged, so
                        // the result stays true.
                        SendImcGetStatusRequest();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info()?.Invoke("Exception while IsImcServiceRunning. Msg: " + e.Message);
            }
            return false;
        }

        private static void SendImcGetStatusRequest()
        {
            try
            {
                LogUtil.Logger.Info("Start sending ImController.Get-Status request to IMC");
                var request = new ContractRequest()
                {
                    Name = "ImController"
                };
                request.Command = new ContractCommandRequest()
                {
                    Name = "Get-Status",
                    Parameter = string.Empty,
                    RequestType = "sync"
                };

                // The callback passed to InvokeContract throws OperationCanceledException once
                // five seconds have passed since this source was created; that exception is caught
                // below.
                var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                var brokerResp = Vantage.ImClient.ContractRequestAgent.InvokeContract(request, null, () =>
                   {
                       cts.Token.ThrowIfCancellationRequested();
                   });
                // The null-conditional chain logs an empty response rather than throwing when any
                // part of the reply is missing.
                LogUtil.Logger.Info("ImController.Get-Status sent to IMC. Response: " + brokerResp?.Task?.ContractResponse?.Response?.Data);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while SendImcGetStatusRequest. ErrMsg: " + e.Message);
            }
        }
    }
}
