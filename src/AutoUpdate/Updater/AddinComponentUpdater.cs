/*
 * Updates one add-in. It downloads the add-in's manifest and cab into a per-add-in temp folder,
 * expands the cab with the system expand.exe into a versioned folder under the add-in root, and
 * checks the result with AddinValidator. The base DoUpdate runs DownloadPackages, ExtractPackages
 * and GenerateMaintainRecords in that order, and each step writes a state word ("downloading",
 * "extracting", "ready") to a State file beside the downloads. Both download and extract skip the
 * cab when the versioned folder already validates. NeedUpdate compares the installed manifest hash
 * and folder, then cleans the temp files; when nothing is needed it also prunes older version
 * folders to two.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.AutoUpdate.Updater
{
    internal class AddinComponentUpdater : ComponentUpdaterBase
    {
        /// <summary>
        /// Versions live under AddinFolder\&lt;Name&gt;\&lt;Version&gt;\, while the installed
        /// manifest that NeedUpdate hashes sits at AddinFolder\&lt;Name&gt;\AddinManifest.xml.
        /// </summary>
        private static readonly string AddinFolder = VantageConfigUtil.ConfigurationRoot + "\\Addins\\";
        /// <summary>
        /// The helper executable is expected in the same folder as the running assembly.
        /// </summary>
        private static readonly string InstallerHelperPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Evritra.VantageService.InstallerHelper.exe";
        private readonly UpdateComponent _updateComponentInfo;
        private readonly string _manifestUrl;
        private readonly string _manifestSavePath;
        private readonly string _manifestHash;//apex:ignore-line

        private readonly string _addinCabUrl;
        private readonly string _addinCabSavePath;
        private readonly string _addinCabHash;
        private const string AddinCabRegex = ".+Addin\\.\\d+\\.\\d+\\.\\d+\\.\\d+\\.cab";//apex:ignore-line

        public AddinComponentUpdater(UpdateComponent updateComponentInfo, string packagesUrlBase)
        {
            _updateComponentInfo = updateComponentInfo;

            _manifestUrl = packagesUrlBase + "/Addins/" + updateComponentInfo.Name + "/" + updateComponentInfo.Version + "/AddinManifest.xml";

            _manifestSavePath = UpdateTempFolder + "Addins\\" + updateComponentInfo.Name + "\\AddinManifest.xml";
            _manifestHash = updateComponentInfo.ManifestHash;

            // The cab comes from the same versioned URL folder and is stored next to the manifest
            // and the State file.
            _addinCabUrl = packagesUrlBase + "/Addins/" + updateComponentInfo.Name + "/" + updateComponentInfo.Version + "/" + updateComponentInfo.File;
            _addinCabSavePath = UpdateTempFolder + "Addins\\" + updateComponentInfo.Name + "\\" + updateComponentInfo.File;
            _addinCabHash = updateComponentInfo.Hash;
        }

        public override string Name
        {
            get
            {
                return _updateComponentInfo.Name;
            }
        }

        /// <summary>
        /// Start InstallerHelper to prepare for installing latest addin.
        /// </summary>
        /// <returns></returns>
        public static bool StartInstallerHelperForAddin()
        {
            bool isNew;
            try
            {
                // The named event is created or opened before the helper starts, so a ready signal
                // sent right after launch is not missed.
                using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, InstallerRpcStartUpEventId, out isNew))
                {
                    var process = Process.Start(InstallerHelperPath, "InstParam:WaitCommand");
                    if (process != null)
                    {
                        // True only when the helper signals within 30 seconds; a null process, a
                        // timeout or an exception all give false.
                        if (signal.WaitOne(TimeSpan.FromSeconds(30)))
                        {
                            Logger.Trace("Installer for updating addin is ready to receive command.");
                            return true;
                        }

                        Logger.Trace("Installer for updating addin is NOT ready to receive command.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("exception when starting InstallerHelper, " + ex.Message);
            }
            return false;
        }

        protected override bool DownloadPackages()
        {
            // The result of the state write is ignored, and before Download creates the temp
            // folder this write can fail, which only logs a warning.
            UpdateMaintainRecord("downloading");

            // Download metadata
            if (!SecureFileDownloader.Download(_manifestUrl, _manifestSavePath, _manifestHash))
            {
                Logger.Warn("Failed to Download AddinManifest from " + _manifestUrl);
                return false;
            }

            // When the versioned folder already validates, the cab download is skipped, and
            // ExtractPackages repeats this check so it does not look for the absent cab.
            if (ValidateAddin(AddinFolder + "\\" + _updateComponentInfo.Name + "\\" + _updateComponentInfo.Version + "\\"))
            {
                return true;
            }

            // Download Addin Cab
            if (!SecureFileDownloader.Download(_addinCabUrl, _addinCabSavePath, _addinCabHash))
            {
                Logger.Warn("Faled to dowanload addin from " + _addinCabSavePath);
                return false;
            }

            return true;
        }

        protected override bool ExtractPackages()
        {
            // Extract Addin Package
            UpdateMaintainRecord("extracting");
            var destinationPath = AddinFolder + "\\" + _updateComponentInfo.Name + "\\" + _updateComponentInfo.Version + "\\";

            // the add-in folder of this version already holds, so no cab was downloaded
            if (ValidateAddin(destinationPath))
            {
                return true;
            }

            // ExtractPackage wipes and recreates the destination before expanding, so a failed run
            // can leave the versioned folder empty or partial.
            if (!ExtractPackage(_addinCabSavePath, destinationPath))
            {
                Logger.Warn("Failed to Extract the cab file");
                return false;
            }

            // Validating after expansion rejects a cab whose contents do not form a valid add-in
            // even though expand.exe ran.
            if (!ValidateAddin(destinationPath))
            {
                Logger.Warn("Addins files are crupted:" + destinationPath);
                return false;
            }

            try
            {
                // Removing the cab is part of success: if the delete throws, false is returned
                // although the folder validated, and DoUpdate stops before writing "ready".
                File.Delete(_addinCabSavePath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to delete addinCab:" + ex.Message);
            }
            return false;
        }

        private static bool ValidateAddin(string destinationPath)
        {
            return AddinValidator.ValidateAddin(destinationPath);
        }

        protected override bool GenerateMaintainRecords()
        {
            return UpdateMaintainRecord("ready");
        }

        protected override bool UpdateMaintainRecord(string state)
        {
            try
            {
                // The State file shares the per-add-in temp folder with the downloads and is only
                // written in this class; a missing folder makes the write throw, which gives
                // false.
                File.WriteAllText(UpdateTempFolder + "Addins\\" + _updateComponentInfo.Name + "\\" + "State", state);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("failed to GenerateMaintainRecord " + ex.Message);
            }
            return false;
        }

        public override bool NeedUpdate()
        {
            var targetManifestPath = AddinFolder + "\\" + _updateComponentInfo.Name + "\\" + "AddinManifest.xml";
            var destinationPath = AddinFolder + "\\" + _updateComponentInfo.Name + "\\" + _updateComponentInfo.Version + "\\";

            // An update is needed when the installed manifest's hash differs from the expected one
            // or the versioned folder does not validate.
            bool needUpdate = !CvHelper.CheckFileHash(targetManifestPath, _updateComponentInfo.ManifestHash) || !ValidateAddin(destinationPath);
            // Cleanup runs on every check; true, meaning nothing is needed, removes this add-in's
            // whole temp folder and prunes old versions.
            CleanupPreviousUpdates(!needUpdate);
            
            return needUpdate;
        }

        protected override void CleanupPreviousUpdates(bool allMatches)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(UpdateTempFolder + "\\Addins\\" + _updateComponentInfo.Name);
                if (!dirInfo.Exists)
                    return;

                // With nothing pending the temp folder is dropped; otherwise only cabs named like
                // "<x>Addin.a.b.c.d.cab" whose names lack the target version are deleted, keeping
                // the one being installed.
                if (allMatches)
                {
                    dirInfo.Delete(true);
                    // cleanup old addin folders
                    KeepOnly2Versions();
                    return;
                }

                foreach (FileInfo f in dirInfo.GetFiles("*.cab"))
                {
                    if (Regex.IsMatch(f.Name, AddinCabRegex) && !f.Name.Contains(_updateComponentInfo.Version))
                        System.IO.File.Delete(f.FullName);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Exception while cleanup " + ex.Message);
            }
        }

        private void KeepOnly2Versions()
        {
            try
            {
                List<string> directoryNames = new List<string>(Directory.GetDirectories(AddinFolder + "\\" + _updateComponentInfo.Name));
                // Folders are sorted ascending by the System.Version parsed from their names. A
                // folder name that is not a version makes the comparison throw, so nothing is
                // deleted and a warning is logged.
                directoryNames.Sort((first, second) => (new Version(Path.GetFileName(first))).CompareTo(new Version(Path.GetFileName(second))));
                for (int i = 0; i < directoryNames.Count - 2; i++)
                {
                    Directory.Delete(directoryNames[i], true);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to clean oldfolders: " + ex.Message);
            }
        }
        private static bool ExtractPackage(string sourcePath, string destinationPath)
        {
            bool succeed = false;
            try
            {
                string errorHint;
                // The cab must pass CvHelper.IsAssemblyTrusted before expand.exe runs; on failure
                // the hint is logged and nothing on disk changes.
                if (!CvHelper.IsAssemblyTrusted(sourcePath, out errorHint))
                {
                    Logger.Debug(errorHint);
                    return false;
                }

                string expandPath = Environment.SystemDirectory + "\\expand.exe";
                string extractArgument = "-F:* \"" + sourcePath + "\" \"" + destinationPath.TrimEnd('\\') + "\"";
                var startInfo = new ProcessStartInfo
                {
                    FileName = expandPath,
                    Arguments = extractArgument,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false
                };

                using (var proc = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
                {
                    try
                    {
                        // Previous contents are wiped; a missing folder throws here, and that is
                        // ignored.
                        Directory.Delete(destinationPath, true);
                    }
                    catch
                    {
                        // ignored
                    }

                    SystemSecureFolder.CreateFolder(destinationPath);
                    // Success means only that expand.exe started and exited, without regard to its
                    // exit code; whether the files are usable is decided by the ValidateAddin call
                    // in ExtractPackages.
                    proc.Start();
                    proc.WaitForExit();
                    succeed = true;
                }
            }
            catch (Exception exp)
            {
                Logger.Warn("Faile to extract package from the " + sourcePath + " to " + destinationPath + ":" + exp.Message);
            }
            return succeed;
        }
    }
}
