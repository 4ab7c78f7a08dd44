/*
 * Decides when to turn a driver-level super resolution feature on or off, based on which known
 * video player processes are running. One shared agent builds a list of player executables and
 * asks PlayerManager to watch them start and exit. On each change it re-runs CheckSRStatus, which
 * starts an EC monitor when exactly one non-suspended supported player is open. EC events then
 * call InvokeIntelAPI to switch the feature on or off through SuperResolutionWrapper. The enabled
 * flag is stored in a JSON file, and support needs a minimum display driver version plus
 * ECManager.GetCapability.
 */
using Evritra.Vantage.Dependency;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.VersionUtil;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace Evritra.VantageService.ContractHandler.WMIHandler
{
    /// <summary>
    /// Callers reach the shared agent through GetInstance, which the responder uses for every
    /// command, so all player and monitor state lives in one object.
    /// </summary>
    public class SuperResolutionAgent
    {
        /// <summary>
        /// Created on the first GetInstance call; that call runs the constructor, which may start
        /// monitoring straight away.
        /// </summary>
        private static SuperResolutionAgent instance = null;
        /// <summary>
        /// Built lazily by the PlayerList getter, and left null until then.
        /// </summary>
        private List<Player> playerList;

        /// <summary>
        /// Cached after the first read, so a driver update made while the process runs is not
        /// picked up unless the setter is used.
        /// </summary>
        private Version currentDriverVersion;
        private Version supportDriverVersion;
        /// <summary>
        /// Minimum driver version; GetLocalIsSupported compares CurrentDriverVersion against it
        /// field by field, so "26.20.100.7000" passes because its major part 26 is above 25.
        /// </summary>
        private static readonly string DRIVER_TARGET_VERSION = "25.20.100.7212";

        private const string fileName = "SuperResolution.json";

        //api
        private static readonly Int32 PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
        /// <summary>
        /// Win32 code that the first GetApplicationUserModelId call in VerifyUWP returns when it is
        /// only asking for the needed length.
        /// </summary>
        private static readonly Int32 ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Win32 code for a process that has no package identity, which VerifyUWP treats as a
        /// desktop app rather than an error.
        /// </summary>
        private static readonly Int32 APPMODEL_ERROR_NO_APPLICATION = 15703;

        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern Int32 GetApplicationUserModelId(IntPtr hProcess, ref uint AppModelIDLength, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder sbAppUserModelID);

        /// <summary>
        /// Lazy creation with no locking; the first caller pays for the constructor's package,
        /// file, registry and WMI checks.
        /// </summary>
        public static SuperResolutionAgent GetInstance()
        {
            if (instance == null) instance = new SuperResolutionAgent();
            return instance;
        }

        /// <summary>
        /// The list is built once, so IsSupport flags and the extra movies-app entry are fixed for
        /// the agent's lifetime. Players with IsSupport false are still watched, but CheckSRStatus
        /// never starts the EC monitor for them.
        /// </summary>
        private List<Player> PlayerList
        {
            get 
            {
                if (playerList == null)
                {
                    playerList = new List<Player>()
                    {
                        new Player { Name = "wmplayer.exe", IsSupport = true},
                        new Player { Name = "stormplayer.exe", IsSupport = false},
                        new Player { Name = "xmp.exe", IsSupport = false },
                        new Player {Name = "pplive.exe", IsSupport = false },
                        new Player {Name = "xigua.exe", IsSupport = false },
                        new Player {Name = "funshion.exe", IsSupport = false },
                        new Player {Name = "leplayer.exe", IsSupport = false },
                        new Player {Name = "kmplayer.exe", IsSupport = false },
                        new Player {Name = "potplayerMini.exe", IsSupport = true },
                        new Player {Name = "PotPlayerMini64.exe", IsSupport = true },
                        new Player {Name = "chrome.exe", IsSupport = true },
                    };
                    // Appends a packaged-app entry whose Filter changes a registry bit when that
                    // player opens and when it exits.
                    AddMoivesTVApp(playerList);
                }
                return playerList;
            }
            set
            {
                playerList = value;
            }
        }

        public Version CurrentDriverVersion
        {
            get 
            {
                if (currentDriverVersion == null)
                {
                    object currentV = GetDriverVersion();
                    if (currentV == null)
                    {
                        currentV = GetDriverVersionFromHardware();
                    }
                    // Version parsing throws on a value that is not dotted numbers, and that
                    // exception reaches whoever first reads this property.
                    currentDriverVersion = new Version(currentV.ToString());
                }
                return currentDriverVersion;
            }
            set { currentDriverVersion = value; }
        }

        public Version SupportDriverVersion
        {
            get 
            {
                if (supportDriverVersion == null)
                {
                    supportDriverVersion = new Version(DRIVER_TARGET_VERSION);
                }
                return supportDriverVersion;
            }
            set { supportDriverVersion = value; }
        }

        /// <summary>
        /// The &amp;&amp; operators short-circuit, so GetVantageIsInstallation runs first. If
        /// neither package is installed, it deletes the data file before GetFeatureState reads it,
        /// so the flag then counts as off. Monitoring starts only when all three checks pass.
        /// </summary>
        public SuperResolutionAgent()
        {
            if (GetVantageIsInstallation() && GetFeatureState() && GetLocalIsSupported())
            {
                StartPlayerMonitor();
                CheckSRStatus();
            }
        }

        /// <summary>
        /// Both conditions must hold: the driver must be at or above the target, and the EC must
        /// report the capability.
        /// </summary>
        public bool GetLocalIsSupported()
        {
            if (CurrentDriverVersion >= SupportDriverVersion && ECManager.GetCapability())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the driver version string from a fixed device class key under HKLM. Returns null
        /// when the key is missing or the read throws, and the caller then falls back to WMI.
        /// </summary>
        private object GetDriverVersion()
        {

            string path = "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}\\0000";
            string keyName = "DriverVersion";
            RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
            try
            {
                using (RegistryKey sys = localMachine.OpenSubKey(path))
                {
                    if (sys != null)
                    {
                        return sys.GetValue(keyName);
                    }
                }
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Error("SR:GetDriverVersion Exception " + exp.Message);
            }
            return null;
        }

        /// <summary>
        /// Scans Win32_VideoController and takes the first adapter whose Name has a fixed vendor
        /// string and whose PNPDeviceID has a fixed vendor code. Only ManagementException is
        /// caught, so other errors reach the caller.
        /// </summary>
        private string GetDriverVersionFromHardware()
        {
            string ver = "0.0.0.0";
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_VideoController"))
                
                {
                    ManagementObjectCollection collection = searcher.Get();
                    foreach (ManagementObject mo in collection)
                    {
                        if (mo["Name"].ToString().Contains("Intel") && mo["PNPDeviceID"].ToString().Contains(@"VEN_8086"))
                        {
                            ver = mo["DriverVersion"].ToString();
                            break;
                        }
                        
                    }
                }

            }
            catch (ManagementException e)
            {
                LogUtil.Logger.Error("SR:GetDriverVersionFromHardware error " + e.Message);
            }
            
            return ver;
        }

        /// <summary>
        /// Looks up packages by family name and returns true as soon as any user has one in the
        /// Installed state. Returns false when nothing matches or the lookup throws.
        /// </summary>
        private bool CheckSingleAppInstalled(string pfn)
        {
            try
            {
                PackageManager packageManager = new PackageManager();
                var packages = packageManager.FindPackages(pfn);
                if (packages != null && packages.Any())
                {
                    foreach (Package package in packages)
                    {
                        string fullName = package.Id.FullName;
                        var usersList = packageManager.FindUsers(fullName);
                        if (usersList.Where(o => o.InstallState == PackageInstallState.Installed).Count() > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("SR:CheckSingleAppInstalled Exception " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Either of the two package family names counts as installed. When neither is found, the
        /// stored feature flag is deleted as a side effect, so a later reinstall starts with the
        /// feature off.
        /// </summary>
        public bool GetVantageIsInstallation()
        {
            try
            {
                if (CheckSingleAppInstalled("E046963F.EvritraCompanion_k1h2ywk1493x8"))
                {
                    return true;
                }
                if (CheckSingleAppInstalled("E046963F.EvritraCompanionBeta_k1h2ywk1493x8"))
                {
                    return true;
                }

                //uninstall, remove data file
                string filePath = GetDataFileName();
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("SR:IsInstallationVantage Exception " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Re-evaluated after every player open or exit. With exactly one open, non-suspended
        /// player that is also supported, it runs that player's PreAction and starts the EC
        /// monitor. With zero or several open players it stops the monitor, which also forces the
        /// feature off. With one unsupported player it changes nothing.
        /// </summary>
        public void CheckSRStatus()
        {
            try
            {
                List<Player> openPlayerList = FilterList();
                List<Player> supportPlayerList = PlayerList.Where(x => x.IsSupport == true)?.ToList();
                // The first open player may be null when nothing is open; the lambda below checks
                // for that, so findPlayer is then null too.
                Player player = openPlayerList.FirstOrDefault();
                Player findPlayer = supportPlayerList.FirstOrDefault(x => player != null && x.Name.ToLower() == player.Name.ToLower());

                // Example: two players open gives Count 2, so the else branch stops the EC monitor
                // even if both players are supported.
                if (openPlayerList != null && openPlayerList.Count == 1)
                {
                    if (findPlayer != null && supportPlayerList != null && supportPlayerList.Where(x => x.Name.Trim().ToLower() == findPlayer.Name.ToLower()).Count() > 0)
                    {
                        LogUtil.Logger.Info("current player: " + findPlayer.Name);
                        findPlayer.Filter?.PreAction();
                        StartECMonitor();
                    }
                }
                else
                {
                    StopECMonitor();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("SR:CheckSRStatus error " + e.Message);
            }
        }
        /// <summary>
        /// Starts from PlayerManager.CurrentOpenPlayerList, or an empty list when that is null, and
        /// drops every player whose process has a suspended first thread.
        /// </summary>
        private List<Player> FilterList()
        {
            List<Player> list = PlayerManager.CurrentOpenPlayerList;
            if (list == null) { list = new List<Player>(); }
            foreach(Player p in list)
            {
                Process[] psArray = new Process[0];
                try
                {
                    // Process names are looked up without the extension, so "wmplayer.exe" becomes
                    // "wmplayer".
                    psArray = Process.GetProcessesByName(p.Name.ToLower().Replace(".exe","").Trim());
                    foreach(Process ps in psArray)
                    {
                        if (ps != null && ps.Threads.Count > 0)
                        {
                            ProcessThread thread = ps.Threads[0];
                            // A thread that is waiting with reason Suspended marks the whole
                            // player as suspended; one such process is enough, hence the break.
                            if (thread != null && thread.ThreadState == System.Diagnostics.ThreadState.Wait && thread.WaitReason == ThreadWaitReason.Suspended)
                            {
                                LogUtil.Logger.Info(ps.ProcessName + " is Suspended");
                                p.Suspended = true;
                                break;
                            }
                        }

                    }
                }
                catch(Exception e)
                {
                    LogUtil.Logger.Warn("SR cannot find process for " + p.Name + ", "+  e.Message);
                }
                finally
                {
                    // Runs even after the break or an exception, so every Process object from
                    // GetProcessesByName is disposed.
                    foreach (Process ps in psArray)
                    {
                        ps.Dispose();
                    }
                }
            }
            // Suspended players are removed after the loop, because removing them inside the
            // foreach would break the enumeration.
            list.RemoveAll(n => n.Suspended);
            return list;
        }

        /// <summary>
        /// Hands the full player list and both handlers to PlayerManager, which raises
        /// OpenPlayerEvent when a listed process starts.
        /// </summary>
        public void StartPlayerMonitor()
        {
            PlayerManager.StartAppMonitor(PlayerList, OpenPlayerEvent, ExitedPlayerEvent);
        }

        /// <summary>
        /// Reads the process id and name from the WMI event, lower-cased, and matches the name
        /// against PlayerList. For a known player it stores the pid, registers the exit handler for
        /// that player and re-checks the status. Unknown names are ignored.
        /// </summary>
        private void OpenPlayerEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                string pid = e.NewEvent.Properties["ProcessID"].Value.ToString().ToLower();
                string processName = e.NewEvent.Properties["ProcessName"].Value.ToString().ToLower();
                Player player = PlayerList.Where(x => x.Name.Trim().ToLower() == processName.ToLower()).FirstOrDefault();
                if(player != null)
                {
                    player.Pid = pid;
                    PlayerManager.ExitedEvent(player, ExitedPlayerEvent);
                    CheckSRStatus();
                }
            }
            catch(Exception exp)
            {
                LogUtil.Logger.Error("SR:OpenPlayerEvent Exception " + exp.Message);
            }

        }
        /// <summary>
        /// The sender is the exited Process. Its ProcessName has no extension, so ".exe" is
        /// appended to match the list: "wmplayer" becomes "wmplayer.exe".
        /// </summary>
        private void ExitedPlayerEvent(object sender, EventArgs e)
        {
            try
            {
                Process p = (Process)sender;
                string exeName = p.ProcessName + ".exe";
                string processName = exeName.Trim().ToLower();
                LogUtil.Logger.Info("ExitedPlayerEvent event " + processName);

                Player findPlayer = PlayerManager.CurrentOpenPlayerList.Where(x => x.Name.ToLower() == processName.ToLower()).FirstOrDefault();
                if (findPlayer != null)
                {
                    // PostAction undoes the PreAction done on open, for example setting the
                    // registry bit back for the movies app, before the player leaves the open
                    // list.
                    findPlayer.Filter?.PostAction();
                    PlayerManager.CurrentOpenPlayerList?.Remove(findPlayer);
                    CheckSRStatus();
                }



            }
            catch (Exception exp)
            {
                LogUtil.Logger.Error("SR:ExitedPlayerEvent Exception " + exp.Message);
            }
        }

        public void StopPlayerMonitor()
        {
            PlayerManager.StopAppMonitor();
        }

        /// <summary>
        /// Returns true only when the process with this pid is a packaged app whose user model id
        /// equals the given one, ignoring case. Uses the usual two-call pattern: first ask for the
        /// length, then fill a buffer.
        /// </summary>
        private bool VerifyUWP(string pid, string playerUserModelId)
        {
            // Int32.Parse throws on a pid that is not numeric; a zero handle, such as when access
            // is denied, returns false.
            IntPtr hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, Int32.Parse(pid));

            if (hProcess == IntPtr.Zero)
            {
                return false;
            }

            uint AppModelIDLength = 0;
            int rc = GetApplicationUserModelId(hProcess, ref AppModelIDLength, null);

            // The function only succeeds when a buffer of sufficient size is provided,
            // so this is an error *if it's something else*
            if (rc != ERROR_INSUFFICIENT_BUFFER)
            {
                if (rc == APPMODEL_ERROR_NO_APPLICATION)
                {
                    LogUtil.Logger.Info("ignore for desktop app");
                }
                else
                {
                    LogUtil.Logger.Error(String.Format("Error in GetApplicationUserModelId {0}", rc));
                }
                return false;
            }

            // Allocate a buffer sufficient to be filled with as many Unicode
            // characters as AppModelIDLength indicates, and try again.
            StringBuilder sbAppUserModelID = new StringBuilder(Marshal.SizeOf(hProcess) * (int)AppModelIDLength);
            // Zero is the success code; the filled id is then compared case-insensitively with the
            // expected one.
            rc = GetApplicationUserModelId(hProcess, ref AppModelIDLength, sbAppUserModelID);
            if (rc == 0)
            {
                string strCallerUserModelId = sbAppUserModelID.ToString();
                if (String.Compare(playerUserModelId, strCallerUserModelId, true) == 0)
                {
                    return true;
                }
                return false;
            }
            LogUtil.Logger.Error(String.Format("Error in GetApplicationUserModelId {0}", rc));
            return false;
        }
        /// <summary>
        /// After subscribing, the handler is called once directly so the current EC status takes
        /// effect at once instead of waiting for the next event. The handler ignores both
        /// arguments, so passing null is fine.
        /// </summary>
        public void StartECMonitor()
        {
            ECManager.StartECMonitor();
            ECManager.StartEvent(new EventArrivedEventHandler(ECEventHandler));
            ECEventHandler(null, null);
        }

        /// <summary>
        /// Besides unsubscribing, this always asks the driver to switch the feature off, so
        /// stopping never leaves it on.
        /// </summary>
        public void StopECMonitor()
        {
            ECManager.StopECMonitor();
            ECManager.StopEvent();
            InvokeIntelAPI(false);
        }
        /// <summary>
        /// Maps the EC status directly to the feature: status true turns it on and false turns it
        /// off, on every event.
        /// </summary>
        private void ECEventHandler(object sender, EventArrivedEventArgs e)
        {
            try
            {
                LogUtil.Logger.Info("SR:new event arrive");

                if (ECManager.GetStatus())
                {
                    InvokeIntelAPI(true);
                }
                else
                {
                    InvokeIntelAPI(false);
                }
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Error("SR:WmiEventHandler Exception " + exp.Message);
            }
        }

        /// <summary>
        /// Returns true only when both the wrapper's return value and its out code are zero. Each
        /// other case, including an exception, is logged and yields false.
        /// </summary>
        public bool InvokeIntelAPI(bool enable)
        {
            string enableStr = enable ? "On" : "Off";

            try
            {
                int invokeReturn = 0;
                int invokeResult = SuperResolutionWrapper.SetSuperRStatus(enable ? 1 : 0, ref invokeReturn);

                if (invokeReturn == 0)
                {
                    if (invokeResult == 0)
                    {
                        LogUtil.Logger.Info($"SR:InvokeIntelAPI [{enableStr}] Success");
                        return true;
                    }
                    else
                    {
                        LogUtil.Logger.Warn($"SR:InvokeIntelAPI [{enableStr}] return errorcode：{invokeResult} represents failure");
                    }
                }
                else
                {
                    LogUtil.Logger.Warn($"SR:InvokeIntelAPI [{enableStr}] return errorcode：{invokeReturn} result {invokeResult} represents failure");
                }
                
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Error($"SR:InvokeIntelAPI [{enableStr}] error {exp.Message}");
            }

            return false;
        }

        /// <summary>
        /// Missing file, null JSON or an exception all count as disabled. Only an Enabled value
        /// whose text is exactly "1" counts as enabled.
        /// </summary>
        public bool GetFeatureState()
        {
            try
            {
                string filePath = GetDataFileName();
                if (File.Exists(filePath))
                {
                    DataShield data = JsonConvert.DeserializeObject<DataShield>(File.ReadAllText(filePath));
                    if (data != null)
                    {
                        return data.SettingList.Enabled.ToString().Trim() == "1";
                    }
                }
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Error("SR:GetFeatureState Exception " + exp.Message);
            }
            return false;
        }

        /// <summary>
        /// Overwrites the whole file rather than appending, so it holds only the latest flag. The
        /// folder is not created here, so a write into a missing folder throws, is logged, and
        /// returns false.
        /// </summary>
        public bool SetFeatureState(bool enable)
        {
            try
            {
                DataShield data = new DataShield();
                data.SettingList = new Settings() { Enabled = enable ? 1 : 0};
                string infos = JsonConvert.SerializeObject(data);
                using (StreamWriter sw = new StreamWriter(GetDataFileName(), false))
                {
                    sw.WriteLine(infos);
                    sw.Flush();
                }
                return true;
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Error("SR:SetFeatureState Exception " + exp.Message);
            }
            return false;
        }

        /// <summary>
        /// Builds a fixed path under the machine-wide common application data folder, shared by the
        /// read, write and delete code above.
        /// </summary>
        private string GetDataFileName()
        {
            string cmnAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(Path.Combine(cmnAppData, @"Evritra\Vantage"), fileName);
        }

        /// <summary>
        /// Combines the UWP, Win32 and plugin models in one detector and returns its version
        /// string, or "" if detection throws.
        /// </summary>
        private string GetInstalledAppVersion(string name)
        {
            string version = "";
            try
            {
                IUapAppModel uapApp = new UapAppModel();
                Win32AppModel win32App = new Win32AppModel();
                var imcModel = new ImcPluginModel();
                var detector = new AppsVersionDetector(win32App, uapApp, imcModel);
                version = detector.DetectVersion(name);
            }
            catch(Exception e)
            {
                LogUtil.Logger.Error("cannot get version of " + name + ", " + e.Message);
            }
            return version;
        }

        /// <summary>
        /// The Filter's two actions edit bit 5 (value 32) of a DisplayFeatureControl DWORD.
        /// Enabling clears the bit and disabling sets it.
        /// </summary>
        private void AddMoivesTVApp(List<Player> playList)
        {
            Player player = new Player
            {
                Name = "video.ui.exe",
                UserModelId = "Microsoft.ZuneVideo_8wekyb3d8bbwe!Microsoft.ZuneVideo",
                IsSupport = false
            };

            // The lambda reads the value once and writes only when the bit must change. A missing
            // key or a value that does not parse leaves the registry untouched.
            Action<bool> changeFun = new Action<bool>(enable =>
            {
                RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
                string path = "SYSTEM\\ControlSet001\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}\\0000";
                string keyName = "DisplayFeatureControl";
                try
                {
                    // Opens the key for writing. If it is missing, sys is null and the next call
                    // throws, which the catch below logs.
                    using (RegistryKey sys = localMachine.OpenSubKey(path, true))
                    {
                        string existKey = sys.GetValueNames().ToList().FirstOrDefault(n => n.ToLower() == keyName.ToLower());
                        if (existKey != null)
                        {
                            string oldData = sys.GetValue(keyName).ToString();
                            LogUtil.Logger.Info("SR video.ui.exe current value: " + oldData);

                            if (int.TryParse(oldData, out int oldNum))
                            {
                                int filterNum = 32;
                                int newNum = oldNum;
                                // Example: 33 has bit 5 set, so enabling XORs 32 away and gives 1;
                                // disabling a value of 1 ORs 32 in and gives 33.
                                int oldBit = (oldNum >> 5 & 1);
                                if (enable && oldBit == 1)
                                {
                                    newNum = oldNum ^ filterNum;
                                }
                                else if(!enable && oldBit == 0)
                                {
                                    newNum = oldNum | filterNum;
                                }
                                if (newNum != oldNum)
                                {
                                    LogUtil.Logger.Info($"SR video.ui.exe new value: {newNum}");
                                    sys.SetValue(keyName, newNum);
                                }
                                else
                                {
                                    LogUtil.Logger.Info($"SR video.ui.exe not need to change value");
                                }
                            
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Info("SR Moives&TV path " + path + " not exist, " + e.Message);
                }
            });
            

            // The first delegate runs as the player's PreAction when the player becomes active,
            // and the second as its PostAction when it exits.
            player.Filter = new RegistryActionFilter(() => {
                changeFun(true);
            }, () => {
                changeFun(false);
            });

            playerList.Add(player);
        }

        /// <summary>
        /// Adds a supported entry for the given browser package only when its detected version
        /// parses and is at least the fixed minimum. An empty version adds nothing.
        /// </summary>
        private void AddEdgeApp(List<Player> playList)
        {
            string edgeVersion = GetInstalledAppVersion("Microsoft.MicrosoftEdge_8wekyb3d8bbwe");
            if (!string.IsNullOrEmpty(edgeVersion))
            {
                Version filterEdgeVersion = new Version("80.0.361.69");
                try
                {
                    Version localVersion = new Version(edgeVersion);
                    if (localVersion >= filterEdgeVersion)
                    {
                        Player player = new Player()
                        {
                            Name = "MicrosoftEdgeCP.exe",
                            IsSupport = true
                        };
                        playerList.Add(player);
                    }
                }
                catch(Exception e)
                {
                    LogUtil.Logger.Error("cannot convert version string " + e.Message);
                }
            }
        }

    }
}
