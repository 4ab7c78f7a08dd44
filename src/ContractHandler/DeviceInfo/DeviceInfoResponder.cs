/*
 * Answers three device-information commands by building contract objects and serializing each to a
 * JSON payload through Answer. The objects are filled from the SMBIOS, processor and Windows
 * providers taken from the service locator, and from WMI queries through HostData. Get-MachineInfo
 * combines the device id, BIOS, CPU and OS sections with one entry per Win32_PhysicalMemory
 * module; Get-DiskInfo pairs WMI disk drives with ready logical drives; Get-MemoryUsageInfo reads
 * the first Win32_OperatingSystem instance. The id, BIOS, CPU and OS helpers are also called by
 * the machine-information responder, so both contracts carry the same values. Missing WMI values
 * become 0 or empty text through Number and Text instead of raising errors.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DeviceInformation;
using DeviceInformation.OS;
using DeviceInformation.Smbios;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe;
using Evritra.VantageService.ContractHandler.DeviceInfo.Contract;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceInfo
{
    /// <summary>
    /// VantageService.DeviceInfo: the machine, its disks and its memory use, from the device-data providers and WMI.
    /// </summary>
    public static class DeviceInfoResponder
    {
        /// <summary>
        /// WMI reports TotalVisibleMemorySize and FreePhysicalMemory in kilobytes, and multiplying
        /// by this gives bytes, e.g. 16,654,336 KB becomes 17,054,040,064 bytes.
        /// </summary>
        private const long BytesPerKilobyte = 1024;

        /// <summary>
        /// SMBIOS memory device types (SMBIOS 3, table 7.18.2) by number.
        /// </summary>
        private static readonly Dictionary<string, string> MemoryTypes = new Dictionary<string, string>
        {
            ["18"] = "DDR", ["19"] = "DDR2", ["24"] = "DDR3", ["26"] = "DDR4", ["29"] = "LPDDR3", ["30"] = "LPDDR4", ["34"] = "DDR5", ["35"] = "LPDDR5"
        };

        /// <summary>
        /// Resolved through the locator on every read, so callers copy it to a local and read all
        /// fields from that one reference.
        /// </summary>
        private static ISmbInfo Smbios => VantageSvcBootStraper.Locator.GetInstance<ISmbInfo>();

        /// <summary>
        /// Only the command selects the answer; each successful case returns a synchronous response
        /// with ErrorCode left at its default.
        /// </summary>
        public static Response HandleCommand(string command, string payload)
        {
            switch (command)
            {
                case "Get-MachineInfo":
                    return Answer(new MachineInfo
                    {
                        DeviceId = GenerateDeviceId(),
                        Bios = GetBiosInfo(),
                        Cpu = GetCpuInfo(),
                        Os = GetOsInfo(),
                        Memories = HostData.WmiInstances("Win32_PhysicalMemory").Select(module => new MemoryInfo
                        {
                            Type = MemoryType(HostData.WmiProperty(module, "SMBIOSMemoryType")),
                            SizeInBytes = Number(HostData.WmiProperty(module, "Capacity")),
                            SerialNumber = Text(module, "SerialNumber")
                        }).ToList()
                    });
                case "Get-DiskInfo":
                    return Answer(new DiskInfo { Disks = GetDisks() });
                case "Get-MemoryUsageInfo":
                    // FirstOrDefault gives null when WMI returns no instance; WmiProperty then
                    // yields null and Number gives 0, so both sizes come back as 0 instead of
                    // throwing.
                    var system = HostData.WmiInstances("Win32_OperatingSystem").FirstOrDefault();
                    return Answer(new MemoryUsageInfo
                    {
                        TotalSizeInBytes = Number(HostData.WmiProperty(system, "TotalVisibleMemorySize")) * BytesPerKilobyte,
                        AvaliableSize = Number(HostData.WmiProperty(system, "FreePhysicalMemory")) * BytesPerKilobyte
                    });
                default:
                    // Unknown commands fail with 404 and no payload.
                    return new Response { ErrorCode = 404, ErrorDesc = "CommandNotSupported", Type = ResponseType.SynchronousResponse };
            }
        }

        /// <summary>
        /// This device's id: the SHA-256 (hex) of its machine type model and serial number, so the same on every call and start.
        /// </summary>
        public static string GenerateDeviceId()
        {
            var smbios = Smbios;
            using (var sha = SHA256.Create())
            {
                // Hashing the model, a slash and the serial gives a fixed-length hex id that
                // changes if either value changes; the slash keeps model "AB" with serial "C"
                // apart from model "A" with serial "BC".
                return Utils.BytesToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(smbios.MTM + "/" + smbios.SerialNumber)));
            }
        }

        internal static BiosInfo GetBiosInfo()
        {
            var smbios = Smbios;
            var mtm = smbios.MTM;
            return new BiosInfo
            {
                Manufacturer = smbios.Manufacturer,
                BiosVersion = smbios.BiosVersion,
                BiosDate = smbios.BiosDate,
                EcVersion = smbios.EcVersion,
                Family = smbios.Family,
                Sku = smbios.Sku,
                EnclosureType = smbios.Enclosure,
                Mtm = mtm,
                // the machine type is the model's first four characters
                Mt = mtm.Length > 4 ? mtm.Substring(0, 4) : mtm,
                Brand = smbios.Brand.ToString(),
                SubBrand = smbios.SubBrand,
                SerialNumber = smbios.SerialNumber
            };
        }

        internal static CPUInfo GetCpuInfo()
        {
            // ProcessorInfo is read once, so all four fields come from one object.
            var processor = VantageSvcBootStraper.Locator.GetInstance<IProcessor>().ProcessorInfo;
            return new CPUInfo { Name = processor.Name, Vendor = processor.Vendor, Type = processor.ProcessorType, AddressWidth = processor.AddressWidth };
        }

        internal static OperatingSystemInfo GetOsInfo()
        {
            var windows = VantageSvcBootStraper.Locator.GetInstance<IWindowsInfo>();
            return new OperatingSystemInfo
            {
                Sku = windows.OsSku,
                Name = windows.OsName,
                Version = windows.OsFullVersion,
                Bitness = windows.OsBitness,
                FirstRunDate = windows.FirstRunDate,
                Geo = windows.CurrentGeo,
                Locale = windows.CurrentLocale,
                IsSMode = windows.IsSMode
            };
        }

        /// <summary>
        /// WMI's disk drives; the partitions of each are the drives that Win32_LogicalDiskToPartition places on it.
        /// </summary>
        private static IList<PhysicalDisk> GetDisks()
        {
            // Maps each logical drive id to the indexes of the disks holding it: a link whose
            // Dependent contains DeviceID="C:" and whose Antecedent names "Disk #0, Partition #1"
            // adds key "C:" with value "0". A string that does not match contributes an empty key
            // or value.
            var diskOfDrive = HostData.WmiInstances("Win32_LogicalDiskToPartition").ToLookup(
                link => Regex.Match(HostData.WmiProperty(link, "Dependent")?.ToString() ?? "", "DeviceID=\"([^\"]*)\"").Groups[1].Value,
                link => Regex.Match(HostData.WmiProperty(link, "Antecedent")?.ToString() ?? "", @"Disk #(\d+)").Groups[1].Value);
            // Only ready drives are kept, because DriveInfo cannot read size or free space from a
            // drive that is not ready.
            var drives = DriveInfo.GetDrives().Where(drive => drive.IsReady).ToList();
            return HostData.WmiInstances("Win32_DiskDrive").Select(disk =>
            {
                // Index is compared as text to match the digits captured from the Antecedent.
                var index = HostData.WmiProperty(disk, "Index")?.ToString();
                // DriveInfo names end in a backslash ("C:\"), so it is trimmed to match the WMI
                // key; a drive with no link gets an empty lookup group and joins no disk.
                var partitions = drives.Where(drive => diskOfDrive[drive.Name.TrimEnd('\\')].Contains(index)).Select(drive => new Partition
                {
                    DriveLetter = drive.Name,
                    SizeInBytes = drive.TotalSize,
                    AvaliableSize = drive.AvailableFreeSpace
                }).ToList();
                // A disk's free space is the sum over its ready drives, so a disk with none reads
                // 0.
                return new PhysicalDisk
                {
                    Manufacturer = Text(disk, "Manufacturer"),
                    Model = Text(disk, "Model"),
                    Serialnumber = Text(disk, "SerialNumber"),
                    BusType = Text(disk, "InterfaceType"),
                    DriveType = Text(disk, "MediaType"),
                    SizeInBytes = Number(HostData.WmiProperty(disk, "Size")),
                    AvaliableSize = partitions.Sum(partition => partition.AvaliableSize),
                    Partitions = partitions
                };
            }).ToList();
        }

        /// <summary>
        /// Serializes with Json.NET default settings; ErrorCode and ErrorDesc stay unset.
        /// </summary>
        private static Response Answer(object contract)
        {
            return new Response { Payload = JsonConvert.SerializeObject(contract), Type = ResponseType.SynchronousResponse };
        }

        /// <summary>
        /// Trims surrounding spaces and turns a missing property into an empty string.
        /// </summary>
        private static string Text(ManagementBaseObject instance, string name)
        {
            return HostData.WmiProperty(instance, name)?.ToString().Trim() ?? string.Empty;
        }

        /// <summary>
        /// Parses the value's text, so a Capacity of 8589934592 gives 8589934592; null, non-numeric
        /// text or a number beyond long.MaxValue gives 0.
        /// </summary>
        private static long Number(object value)
        {
            return long.TryParse(value?.ToString(), out var number) ? number : 0;
        }

        /// <summary>
        /// Null becomes an empty string; "26" maps to "DDR4", while a code not in the table is
        /// returned as its own number text.
        /// </summary>
        private static string MemoryType(object smbiosType)
        {
            var number = smbiosType?.ToString() ?? string.Empty;
            return MemoryTypes.TryGetValue(number, out var name) ? name : number;
        }
    }
}
