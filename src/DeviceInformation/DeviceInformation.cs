using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace DeviceInformation
{
    /// <summary>
    /// Where Windows keeps the device's description: registry values first, WMI (root\cimv2) for the rest.
    /// </summary>
    internal static class HostData
    {
        /// <summary>
        /// One helper serves every registry read; HostData is static, so all callers share this
        /// instance.
        /// </summary>
        private static readonly IRegistryQuery Registry = new RegistryHelper();

        /// <summary>A registry value as text; null when the key or the value does not exist.</summary>
        public static string RegistryValue(string keyPath, string valueName)
        {
            // Callers that promise a string turn the null for an absent key or value into ""
            // themselves.
            return Registry.QueryValue(keyPath, valueName, true);
        }

        /// <summary>The instances of a WMI class; none when WMI has no such class.</summary>
        public static List<ManagementBaseObject> WmiInstances(string className)
        {
            // SELECT * brings every property, so one query serves any property name. The class
            // name goes into the WQL text as it is.
            using (var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM " + className))
            using (var instances = searcher.Get())
            {
                // The list is built inside the using blocks because the collection cannot be
                // enumerated once it is disposed.
                return instances.Cast<ManagementBaseObject>().ToList();
            }
        }

        /// <summary>A property of a WMI object; null when there is no object or it does not have the property.</summary>
        public static object WmiProperty(ManagementBaseObject instance, string name)
        {
            try
            {
                // A null instance gives null, and an unknown property name makes the indexer throw
                // ManagementException, which also maps to null.
                return instance?[name];
            }
            catch (ManagementException)
            {
                return null;
            }
        }

        /// <summary>A property of the first instance of a WMI class; null when there is none.</summary>
        public static object Wmi(string className, string name)
        {
            // Only the first instance is read; on a machine with several, such as several
            // processors or enclosures, the rest are ignored.
            return WmiProperty(WmiInstances(className).FirstOrDefault(), name);
        }
    }
}

namespace DeviceInformation.OS
{
    /// <summary>
    /// Every string member of WindowsInfo gives "" rather than null when Windows has no value,
    /// except PreloadSignature.
    /// </summary>
    public interface IWindowsInfo
    {
        bool IsSMode { get; }

        bool IsEnterpriseDomain { get; }

        string PreloadSignature { get; }

        string OsFullVersion { get; }

        string OsBitness { get; }

        string CurrentGeo { get; }

        string CurrentLocale { get; }

        string OsName { get; }

        string OsSku { get; }

        string FirstRunDate { get; }
    }

    /// <summary>
    /// Windows' own description of itself, read where Windows keeps it.
    /// </summary>
    public class WindowsInfo : IWindowsInfo
    {
        private const string CiPolicyKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CI\Policy";
        /// <summary>
        /// ProductName, EditionID, InstallDate and the version numbers come from this key.
        /// OsFullVersion stops at the first missing number: with 10, 0 and 19045 but no UBR it
        /// reads "10.0.19045", and with no major number it reads "".
        /// </summary>
        private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string OemInformationKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\OEMInformation";
        /// <summary>
        /// This key is under HKEY_CURRENT_USER, so CurrentGeo and CurrentLocale describe the
        /// account the process runs as, not the machine.
        /// </summary>
        private const string InternationalKey = @"HKEY_CURRENT_USER\Control Panel\International";

        /// <summary>
        /// Windows in S mode requires signed code by SKU policy.
        /// </summary>
        public bool IsSMode => HostData.RegistryValue(CiPolicyKey, "SkuPolicyRequired") == "1";

        /// <summary>
        /// PartOfDomain is a boolean. Comparing with Equals gives false when WMI returns null or no
        /// instance, and there is no cast that could throw.
        /// </summary>
        public bool IsEnterpriseDomain => true.Equals(HostData.Wmi("Win32_ComputerSystem", "PartOfDomain"));

        /// <summary>
        /// The signature the maker's factory image leaves; null on a device without one.
        /// </summary>
        public string PreloadSignature => HostData.RegistryValue(OemInformationKey, "PreloadSignature");

        /// <summary>
        /// Major.Minor.Build.UBR, as far as Windows records them.
        /// </summary>
        public string OsFullVersion => string.Join(".", new[] { "CurrentMajorVersionNumber", "CurrentMinorVersionNumber", "CurrentBuildNumber", "UBR" }
            .Select(name => HostData.RegistryValue(CurrentVersionKey, name)).TakeWhile(value => value != null));

        /// <summary>
        /// e.g. "64-bit".
        /// </summary>
        public string OsBitness => HostData.Wmi("Win32_OperatingSystem", "OSArchitecture")?.ToString() ?? string.Empty;

        /// <summary>
        /// The two-letter name of the user's region, e.g. "US".
        /// </summary>
        public string CurrentGeo => HostData.RegistryValue(InternationalKey + @"\Geo", "Name") ?? string.Empty;

        /// <summary>
        /// The user's locale, e.g. "en-US".
        /// </summary>
        public string CurrentLocale => HostData.RegistryValue(InternationalKey, "LocaleName") ?? string.Empty;

        /// <summary>
        /// e.g. "Windows 10 Pro".
        /// </summary>
        public string OsName => HostData.RegistryValue(CurrentVersionKey, "ProductName") ?? string.Empty;

        /// <summary>
        /// The edition, e.g. "Professional".
        /// </summary>
        public string OsSku => HostData.RegistryValue(CurrentVersionKey, "EditionID") ?? string.Empty;

        /// <summary>
        /// When Windows was installed (InstallDate holds seconds since 1970), in UTC, e.g. "2023-04-01T10:20:30Z".
        /// </summary>
        public string FirstRunDate => long.TryParse(HostData.RegistryValue(CurrentVersionKey, "InstallDate"), out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            : string.Empty;
    }
}

namespace DeviceInformation.Smbios
{
    /// <summary>
    /// SmbInfo gives "" for every absent value. Each property reads again on every get; nothing is
    /// cached.
    /// </summary>
    public interface ISmbInfo
    {
        string Family { get; }

        string Enclosure { get; }

        object Brand { get; }

        string SubBrand { get; }

        string Manufacturer { get; }

        string MTM { get; }

        string SerialNumber { get; }

        string BiosVersion { get; }

        string BiosDate { get; }

        string EcVersion { get; }

        string Sku { get; }
    }

    public interface IProcessor
    {
        ProcessorInfo ProcessorInfo { get; }
    }

    /// <summary>
    /// All four values are text and "" when Windows does not report them. AddressWidth is the WMI
    /// number as text, e.g. "64".
    /// </summary>
    public class ProcessorInfo
    {
        public string Name { get; set; }

        public string ProcessorType { get; set; }

        public string Vendor { get; set; }

        public string AddressWidth { get; set; }
    }

    /// <summary>
    /// The SMBIOS strings Windows copies to HKLM\HARDWARE\DESCRIPTION\System\BIOS; an absent value reads as "".
    /// </summary>
    public class SmbInfo : ISmbInfo
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";

        /// <summary>
        /// Brand and SubBrand are split from this value, so an empty family leaves both empty.
        /// </summary>
        public string Family => Bios("SystemFamily");

        /// <summary>
        /// The SMBIOS chassis type number (e.g. "10" for a notebook).
        /// </summary>
        public string Enclosure => (HostData.Wmi("Win32_SystemEnclosure", "ChassisTypes") as Array)?.Cast<object>().FirstOrDefault()?.ToString() ?? string.Empty;

        /// <summary>
        /// The family's first word, e.g. "ThinkPad" of "ThinkPad X1 Carbon".
        /// </summary>
        public object Brand => FamilyWord(0);

        /// <summary>
        /// The family's second word, e.g. "X1" of "ThinkPad X1 Carbon".
        /// </summary>
        public string SubBrand => FamilyWord(1);

        public string Manufacturer => Bios("SystemManufacturer");

        /// <summary>
        /// The machine type model, which the maker writes as the SMBIOS product name.
        /// </summary>
        public string MTM => Bios("SystemProductName");

        /// <summary>
        /// Windows keeps no copy of the serial number in the registry: WMI's Win32_BIOS.
        /// </summary>
        public string SerialNumber => HostData.Wmi("Win32_BIOS", "SerialNumber")?.ToString().Trim() ?? string.Empty;

        public string BiosVersion => Bios("BIOSVersion");

        public string BiosDate => Bios("BIOSReleaseDate");

        /// <summary>
        /// The embedded controller's firmware release, "major.minor".
        /// </summary>
        public string EcVersion
        {
            get
            {
                var major = Bios("ECFirmwareMajorRelease");
                // Without a major release the result is "" and the minor is not read; with one,
                // the minor follows a dot, e.g. "1.12".
                return major.Length == 0 ? major : major + "." + Bios("ECFirmwareMinorRelease");
            }
        }

        public string Sku => Bios("SystemSKU");

        /// <summary>
        /// Every registry read of an SMBIOS string goes through here, so an absent value is "" and
        /// never null.
        /// </summary>
        private static string Bios(string valueName)
        {
            return HostData.RegistryValue(BiosKey, valueName) ?? string.Empty;
        }

        private string FamilyWord(int index)
        {
            // RemoveEmptyEntries keeps leading or doubled spaces from producing empty words: "
            // ThinkPad  X1" still gives "ThinkPad" and "X1".
            var words = Family.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // An index past the last word gives "", e.g. SubBrand of a one-word family.
            return index < words.Length ? words[index] : string.Empty;
        }
    }

    /// <summary>
    /// The first processor as Windows describes it in the registry, and its address width from WMI.
    /// </summary>
    public class Processor : IProcessor
    {
        /// <summary>
        /// Only processor 0 is described; other processors are not read.
        /// </summary>
        private const string CentralProcessorKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        /// <summary>
        /// PROCESSOR_ARCHITECTURE is read from the machine's environment in the registry, e.g.
        /// "AMD64", not from this process's own environment.
        /// </summary>
        private const string EnvironmentKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        /// <summary>
        /// A new ProcessorInfo is built on every get, so each read queries the registry and WMI
        /// again.
        /// </summary>
        public ProcessorInfo ProcessorInfo => new ProcessorInfo
        {
            Name = HostData.RegistryValue(CentralProcessorKey, "ProcessorNameString")?.Trim() ?? string.Empty,
            ProcessorType = HostData.RegistryValue(EnvironmentKey, "PROCESSOR_ARCHITECTURE") ?? string.Empty,
            Vendor = HostData.RegistryValue(CentralProcessorKey, "VendorIdentifier") ?? string.Empty,
            AddressWidth = HostData.Wmi("Win32_Processor", "AddressWidth")?.ToString() ?? string.Empty
        };
    }
}

namespace DeviceInformation.Contracts.SystemInfomation.MachineInformation
{
    using Evritra.VantageService.ContractHandler.DeviceInfo.Contract;
    using Newtonsoft.Json;

    /// <summary>
    /// The machine's information for add-ins: Get-MachineInformation, and Shared\MachineInformation.xml.
    /// </summary>
    public class MachineInformation : Evritra.VantageService.Utilities.SerializeUtil.Serialization<MachineInformation>
    {
        /// <summary>
        /// These JSON names are what add-ins see. Renaming a C# property keeps the JSON, but
        /// changing an attribute changes the output.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("bios")]
        public BiosInfo Bios { get; set; }

        [JsonProperty("cpu")]
        public CPUInfo Cpu { get; set; }

        [JsonProperty("os")]
        public OperatingSystemInfo Os { get; set; }
    }
}
