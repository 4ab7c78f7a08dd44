/*
 * Builds device-level and user-level tag dictionaries from registry keys and hardware probes, and
 * writes user tags back to the registry. DeviceTags is built on first read by layering the probed
 * system tags, then two reads of the shared tag key, then the service's device tag key; a later
 * source overwrites an earlier one that has the same name. UserTags is also cached on first read
 * and is read from the user tag key inside an ImpersonateHelper scope, the same scope that the
 * static SetUserTags writes under. Because each instance keeps its cache, tags written after the
 * first read are only seen by a new instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DeviceInformation.OS;
using Windows.Devices.Enumeration;
using Windows.Devices.Power;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.ContractHandler.DeviceFilter
{
    /// <summary>
    /// Agent for device tag manipulations
    /// </summary>
    internal class VantageTagAgent : IDeviceTagAgent
    {
        private const string TagLocation = @"HKLM\SOFTWARE\Evritra\ImController\Applicability\Tags";
        private const string VantageDeviceTagLocation = @"HKLM\SOFTWARE\WOW6432Node\Evritra\VantageService\DeviceTags";
        private const string VantageUserTagLocation = @"HKCU\SOFTWARE\WOW6432Node\Evritra\VantageService\UserTags";

        /// <summary>
        /// Both caches stay null until their property is first read, and after that they are never
        /// rebuilt.
        /// </summary>
        private Dictionary<string, string> _deviceTags;
        private Dictionary<string, string> _userTags;

        private readonly IWindowsInfo _windowsInfo;
        private readonly IRegistryQuery _registryQuery;

        public VantageTagAgent(IWindowsInfo windowsInfo, IRegistryQuery registryQuery)
        {
            _windowsInfo = windowsInfo;
            _registryQuery = registryQuery;
        }

        public Dictionary<string, string> DeviceTags
        {
            get
            {
                if (_deviceTags == null)
                {
                    _deviceTags = new Dictionary<string, string>();
                    // Merge order decides precedence. If a system tag sets "System.SMode"="true"
                    // and the device tag key holds "System.SMode"="false", the result is "false".
                    MergeTags(GetSystemTags(), _deviceTags);
                    MergeTags(_registryQuery.QueryAll(TagLocation, true), _deviceTags);
                    // The same key is read twice with different flags, and values from this second
                    // read replace same-named values from the first.
                    MergeTags(_registryQuery.QueryAll(TagLocation, false), _deviceTags);
                    MergeTags(_registryQuery.QueryAll(VantageDeviceTagLocation, true), _deviceTags);
                }
                return _deviceTags;
            }
        }

        /// <summary>
        /// Each constant is a class registration key. The audio tag below is added when any one of
        /// these keys exists.
        /// </summary>
        private const string Pcee = @"HKEY_CLASSES_ROOT\CLSID\{E0760680-E3E3-41A6-A5BE-275F5C21BDD9}";
        private const string Ds1 = @"HKEY_CLASSES_ROOT\CLSID\{54E2FC61-FA9E-4667-BC4B-005BD2EF3EA1}";
        private const string Dax2 = @"HKEY_CLASSES_ROOT\CLSID\{6A28A945-790C-4B68-B0F4-34EEB1626EE3}";
        
        
        /// <summary>
        /// A tag is added only when its condition holds, and then usually with the string "true". A
        /// condition that fails leaves the key out rather than setting it to "false".
        /// </summary>
        private Dictionary<string, string> GetSystemTags()
        {
            var systemTags = new Dictionary<string, string>();
            if (_windowsInfo.IsSMode)
            {
                systemTags["System.SMode"] = "true";
            }

            if (_windowsInfo.IsEnterpriseDomain)
            {
                systemTags["System.IsEnterpriseDevice"] = "true";
            }

            if (_windowsInfo.PreloadSignature != null)
            {
                systemTags["System.Preload.Signature"] = _windowsInfo.PreloadSignature;
            }

            // .Result blocks until the async probe finishes. Each probe catches its own exceptions
            // and returns false, so a failed probe only leaves its tag out.
            if (IsBatteryInstalled().Result)
            {
                systemTags["System.Battery.Installed"] = "true";
            }

            if (IsCameraInstalled().Result)
            {
                systemTags["System.Camera.Installed"] = "true";
            }

            if (IsMicrophoneInstalled().Result)
            {
                systemTags["System.Microphone.Installed"] = "true";
            }

            // The checks short-circuit, so the search stops at the first registration key found.
            if (RegistryKeyExists(Pcee) || RegistryKeyExists(Ds1) || RegistryKeyExists(Dax2))
            {
                systemTags["System.Audio.Dolby"] = "true";
            }

            // Check registry key 'Error Code' in 'HKEY_USERS\.DEFAULT\Software\Waves Audio\Installer' is 0
            if (_registryQuery.QueryValue(@"HKEY_USERS\.DEFAULT\Software\Waves Audio\Installer", "Error Code", true) == "0")
            {
                systemTags["System.Audio.MaxxAudio"] = "true";
            }
            return systemTags;
        }

        /// <summary>
        /// Each pair is written under the impersonation scope. Names not present in the dictionary
        /// are left untouched, an empty dictionary writes nothing, and no instance's cached
        /// UserTags is refreshed.
        /// </summary>
        public static void SetUserTags(Dictionary<string, string> tagsDictionary)
        {
            var registryHelper = new RegistryHelper();
            using (new ImpersonateHelper())
            {
                foreach (var kv in tagsDictionary)
                {
                    registryHelper.WriteValue(VantageUserTagLocation, kv.Key, kv.Value, true);
                }
            }
        }

        public Dictionary<string, string> UserTags
        {
            get
            {
                if (_userTags == null)
                {
                    _userTags = new Dictionary<string, string>();
                    using (new ImpersonateHelper())
                    {
                        MergeTags(_registryQuery.QueryAll(VantageUserTagLocation, true), _userTags);
                    }
                }
                return _userTags;
            }
        }

        /// <summary>
        /// Merge IMC tags with Vantage tags
        /// </summary>
        /// <param name="imcTags64">IMC tags (HKLM Virtual Store, /64 view)</param>
        /// <param name="tagDictionary">Vantage tags</param>
        private static void MergeTags(Dictionary<string, string> imcTags64, Dictionary<string, string> tagDictionary)
        {
            // A missing or unreadable source comes back as null, and it then adds nothing instead
            // of clearing tags already merged.
            if (imcTags64 == null)
            {
                return;
            }
            foreach (var kv in imcTags64)
            {
                // The indexer overwrites an existing value, which is what gives later sources
                // precedence.
                tagDictionary[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Any capture device present yields true. If the lookup returns null, the count comparison
        /// is false, and exceptions are logged as warnings and also leave false.
        /// </summary>
        private async Task<bool> IsCameraInstalled()
        {
            bool isCameraInstalled = false;
            try
            {
                var devices = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
                if (devices?.Count >= 1)
                    isCameraInstalled = true;
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn($"{exception.Message}, HardwareTagAgent: Error while checking the camera");
            }
            return isCameraInstalled;
        }

        /// <summary>
        /// This works like the camera probe but uses the battery device selector, so any enumerated
        /// battery sets the tag.
        /// </summary>
        private async Task<bool> IsBatteryInstalled()
        {
            bool isBatteryInstalled = false;
            try
            {
                var devices = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Battery.GetDeviceSelector());
                if (devices?.Count >= 1)
                    isBatteryInstalled = true;
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn($"{exception.Message}, HardwareTagAgent: Error while checking the battery");
            }
            return isBatteryInstalled;
        }

        /// <summary>
        /// This works like the camera probe but for audio capture devices.
        /// </summary>
        private async Task<bool> IsMicrophoneInstalled()
        {
            bool isMicrophoneInstalled = false;
            try
            {
                var devices = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
                if (devices?.Count >= 1)
                    isMicrophoneInstalled = true;
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn($"{exception.Message}, HardwareTagAgent: Error while checking the microphone");
            }
            return isMicrophoneInstalled;
        }

        /// <summary>
        /// A key counts as present when QueryAll returns a non-null dictionary, even an empty one.
        /// A thrown exception is logged and treated as absent.
        /// </summary>
        private bool RegistryKeyExists(string path)
        {
            try
            {
                return _registryQuery.QueryAll(path, true) != null;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message + ", checking registry key " + path);
            }

            return false;
        }
    }
}
