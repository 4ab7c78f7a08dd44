/*
 * Updates the service itself through a versioned installer executable. NeedUpdate compares the
 * target version with the installed service version and deletes stale installer files. DoUpdate
 * then downloads the installer with a hash check, verifies it with CvHelper.IsAssemblyTrusted, and
 * starts it silently in a waiting mode. It succeeds once the installer signals the shared named
 * event. The state-record calls write nothing here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.AutoUpdate.Updater
{
    internal class ServiceComponentUpdater : ComponentUpdaterBase
    {
        private readonly UpdateComponent _updateComponentInfo;
        private readonly string _svcInstallerUrl;
        private readonly string _svcInstallerSavePath;
        private readonly string _svcInstallerHash;
        private const string ServiceInstallerNameRegex = ".+\\d+\\.\\d+\\.\\d+\\.\\d+\\.exe";//apex:ignore-line

        public ServiceComponentUpdater(UpdateComponent updateComponentInfo, string packagesUrlBase)
        {
            _updateComponentInfo = updateComponentInfo;

            _svcInstallerUrl = packagesUrlBase + "/svc/" + updateComponentInfo.File;
            // Installers go straight into the update folder rather than a per-component subfolder,
            // which is where CleanupPreviousUpdates scans for them.
            _svcInstallerSavePath = UpdateTempFolder + "\\" + updateComponentInfo.File;
            _svcInstallerHash = updateComponentInfo.Hash;
        }

        protected override bool DownloadPackages()
        {
            UpdateMaintainRecord("downloading");
            return SecureFileDownloader.Download(_svcInstallerUrl, _svcInstallerSavePath, _svcInstallerHash);
        }

        protected override bool ExtractPackages()
        {
            UpdateMaintainRecord("extracting");
            try
            {
                bool isNew;
                // The event exists before the installer starts so its ready signal is caught, and
                // it is disposed when the method returns.
                using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, InstallerRpcStartUpEventId, out isNew))
                {
                    // check signature then start
                    string errorHint;
                    if (!CvHelper.IsAssemblyTrusted(_svcInstallerSavePath, out errorHint))
                    {
                        Logger.Debug(errorHint);
                        return false;
                    }

                    // The arguments run the installer silently, without a restart, and ask it to
                    // wait for a command.
                    using (var process = Process.Start(_svcInstallerSavePath, "/VERYSILENT /NORESTART /InstParam WaitCommand"))
                    {
                        // After a fixed 5-second pause, success needs a started process that is
                        // still running and a signal within a further 5 minutes; an installer that
                        // exits early or never signals gives false.
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                        if (process != null && !process.HasExited && signal.WaitOne(TimeSpan.FromMinutes(5)))
                        {
                            Logger.Trace("Installer is ready to receive command.");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Exception during Extracting svc:" + ex.Message);
            }

            return false;
        }

        protected override bool GenerateMaintainRecords()
        {
            UpdateMaintainRecord("ready");
            return true;
        }

        protected override bool UpdateMaintainRecord(string state)
        {
            // Nothing is recorded for the service, so the state calls made in the other steps have
            // no effect here.
            return true;
        }

        public override bool NeedUpdate()
        {
            var targetVersion = new Version(_updateComponentInfo.Version);
            var currentVersion = new Version(VentageSvcVersionDetector.GetVantageSvcVersion());
            Logger.Trace(string.Format("TargetVersion:{0}, CurrentVersion:{1}", targetVersion, currentVersion));
            // When the target is not newer, allMatches is true and every installer file matching
            // the name pattern is deleted.
            CleanupPreviousUpdates(targetVersion <= currentVersion);
            return targetVersion > currentVersion;
        }

        protected override void CleanupPreviousUpdates(bool allMatches)
        {
            try
            {
                var updateFolder = new DirectoryInfo(UpdateTempFolder);
                foreach (FileInfo f in updateFolder.GetFiles("*.exe"))
                {
                    // A file is deleted when it looks like "<name>a.b.c.d.exe" and either no
                    // update is pending or its name lacks the target version.
                    if (Regex.IsMatch(f.Name, ServiceInstallerNameRegex) && (allMatches || !f.Name.Contains(_updateComponentInfo.Version)))
                        File.Delete(f.FullName);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Exception while cleanup " + ex.Message);
            }
        }

        public override string Name
        {
            get
            {
                return _updateComponentInfo.Name;
            }
        }
    }
}
