/*
 * Drives the device information contracts against a faked machine: the registry gets SMBIOS,
 * processor and Windows version values, and wmi.json gets BIOS, memory, disk and disk-to-partition
 * instances. The tests then check the answers of the machine, disk and memory commands, the
 * written machine information file, the device id and registry key listing. xUnit creates a new
 * instance for each test, so the constructor and Dispose wrap every test with the fake data and
 * its removal.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Evritra.Vantage.Stubs;
using Evritra.VantageService.ContractHandler.DeviceInfo;
using Evritra.VantageService.Tests.Support;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.VantageService.Tests
{
    // In the service process collection, as the other tests that set the device's data.
    [Collection("service process")]
    public sealed class DeviceInfoTests : IDisposable
    {
        private const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private static readonly string WmiFile = HostState.PathOf("wmi.json");

        /// <summary>
        /// Field initializers run before the constructor body, so this captures wmi.json before
        /// WriteWmi overwrites it; null means no file existed.
        /// </summary>
        private readonly string _savedWmi = File.Exists(WmiFile) ? File.ReadAllText(WmiFile) : null;
        private readonly RegistryValues _registry = new RegistryValues()
            .Set(Registry.LocalMachine, Bios, "SystemProductName", "20AB0001US")
            .Set(Registry.LocalMachine, Bios, "ECFirmwareMajorRelease", 1)
            .Set(Registry.LocalMachine, Bios, "ECFirmwareMinorRelease", 23)
            .Set(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "Evritra X9 ")
            .Set(Registry.LocalMachine, CurrentVersion, "CurrentMajorVersionNumber", 10)
            .Set(Registry.LocalMachine, CurrentVersion, "CurrentMinorVersionNumber", 0)
            .Set(Registry.LocalMachine, CurrentVersion, "CurrentBuildNumber", "22631")
            .Set(Registry.LocalMachine, CurrentVersion, "UBR", 3296)
            .Set(Registry.LocalMachine, CurrentVersion, "InstallDate", 1680344430);

        private readonly ServiceFixture _service;

        public DeviceInfoTests(ServiceFixture service)
        {
            _service = service;
            WriteWmi("PF2ABCDE");
        }

        public void Dispose()
        {
            _registry.Dispose();
            // The repository is put back as it was found: deleted if there was no file, otherwise
            // rewritten with the saved text.
            if (_savedWmi == null)
            {
                File.Delete(WmiFile);
            }
            else
            {
                File.WriteAllText(WmiFile, _savedWmi);
            }
        }

        private static void WriteWmi(string serialNumber)
        {
            JObject Typed(string type, object value) => new JObject { ["Type"] = type, ["Value"] = JToken.FromObject(value) };
            JArray Instance(JObject properties) => new JArray(new JObject { ["Properties"] = properties });
            // The link instance ties "Disk #0" to the logical disk "/", matching the single
            // drive's Index 0, so Get-DiskInfo reports one disk with one partition whose
            // driveLetter is "/".
            File.WriteAllText(WmiFile, new JObject
            {
                ["root\\cimv2"] = new JObject
                {
                    ["Win32_BIOS"] = Instance(new JObject { ["SerialNumber"] = serialNumber }),
                    ["Win32_OperatingSystem"] = Instance(new JObject
                    {
                        ["TotalVisibleMemorySize"] = Typed("System.UInt64", 16601524),
                        ["FreePhysicalMemory"] = Typed("System.UInt64", 8123456)
                    }),
                    ["Win32_PhysicalMemory"] = Instance(new JObject
                    {
                        ["Capacity"] = Typed("System.UInt64", 8589934592),
                        ["SMBIOSMemoryType"] = Typed("System.UInt32", 26)
                    }),
                    ["Win32_DiskDrive"] = Instance(new JObject
                    {
                        ["Index"] = Typed("System.UInt32", 0),
                        ["Model"] = "Evritra NVMe",
                        ["Size"] = Typed("System.UInt64", 512105932800)
                    }),
                    ["Win32_LogicalDiskToPartition"] = Instance(new JObject
                    {
                        ["Antecedent"] = "\\\\HOST\\root\\cimv2:Win32_DiskPartition.DeviceID=\"Disk #0, Partition #1\"",
                        ["Dependent"] = "\\\\HOST\\root\\cimv2:Win32_LogicalDisk.DeviceID=\"/\""
                    })
                }
            }.ToString());
        }

        private static JObject Payload(string contract, string command, string payload = "")
        {
            var response = Dispatcher.Dispatch(contract, command, payload);
            Assert.Equal(0, (int)response["ErrorCode"]);
            // DateParseHandling.None leaves date-like strings such as firstRunDate as the exact
            // text sent instead of turning them into DateTime values.
            return JsonConvert.DeserializeObject<JObject>((string)response["Payload"], new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        [Fact]
        public void DeviceInfoAnswersTheMachineItsDisksAndMemoryUse()
        {
            var machine = Payload("VantageService.DeviceInfo", "Get-MachineInfo");
            Assert.Equal("20AB0001US", (string)machine["bios"]["mtm"]);
            // mt is the first four characters of the mtm, and ecVersion joins EC major 1 and minor
            // 23 into "1.23".
            Assert.Equal("20AB", (string)machine["bios"]["mt"]);
            Assert.Equal("1.23", (string)machine["bios"]["ecVersion"]);
            Assert.Equal("PF2ABCDE", (string)machine["bios"]["serialNumber"]);
            // The registry value ends in a space, which the answer trims.
            Assert.Equal("Evritra X9", (string)machine["cpu"]["name"]);
            // The version joins major 10, minor 0, build 22631 and UBR 3296.
            Assert.Equal("10.0.22631.3296", (string)machine["os"]["version"]);
            Assert.Equal("2023-04-01T10:20:30Z", (string)machine["os"]["firstRunDate"]);
            Assert.Equal(8589934592, (long)machine["memorys"][0]["sizeInBytes"]);
            // SMBIOSMemoryType 26 from wmi.json must come back as the name "DDR4".
            Assert.Equal("DDR4", (string)machine["memorys"][0]["type"]);

            var disk = Payload("VantageService.DeviceInfo", "Get-DiskInfo")["disks"].Single();
            Assert.Equal("Evritra NVMe", (string)disk["model"]);
            Assert.Equal(512105932800, (long)disk["sizeInBytes"]);
            var partition = disk["partitions"].Single();
            Assert.Equal("/", (string)partition["driveLetter"]);
            // The partition size comes from the real root filesystem; wmi.json holds no partition
            // size.
            Assert.Equal(new DriveInfo("/").TotalSize, (long)partition["sizeInBytes"]);

            var memory = Payload("VantageService.DeviceInfo", "Get-MemoryUsageInfo");
            // Win32_OperatingSystem gives kilobytes, so both answers are those figures times 1024.
            Assert.Equal(16601524L * 1024, (long)memory["totalSizeInBytes"]);
            Assert.Equal(8123456L * 1024, (long)memory["avaliableSize"]);

            // Called without Payload, which would assert ErrorCode 0; the unknown command answers
            // 404 with "CommandNotSupported".
            var unknown = Dispatcher.Dispatch("VantageService.DeviceInfo", "Get-Nothing", "");
            Assert.Equal(404, (int)unknown["ErrorCode"]);
            Assert.Equal("CommandNotSupported", (string)unknown["ErrorDesc"]);
        }

        [Fact]
        public void MachineInformationIsWrittenAtStartAsAnswered()
        {
            var file = Path.Combine(VantageConfigUtil.ConfigurationRoot, "Shared", "MachineInformation.xml");
            // Stopping the service, deleting the file and starting again shows that the file is
            // written at service start.
            _service.Stop();
            File.Delete(file);
            _service.Start();
            var written = XDocument.Load(file).Root;
            Assert.Equal("20AB0001US", written.Element("Bios").Element("Mtm").Value);
            var answered = Payload("SystemInformation.Machine", "Get-MachineInformation");
            Assert.Equal(written.Element("DeviceId").Value, (string)answered["deviceId"]);
            Assert.Equal("20AB0001US", (string)answered["bios"]["mtm"]);
            Assert.Equal("10.0.22631.3296", (string)answered["os"]["version"]);
        }

        [Fact]
        public void DeviceIdIsStableAndFollowsTheDeviceIdentity()
        {
            var id = DeviceInfoResponder.GenerateDeviceId();
            Assert.Equal(id, DeviceInfoResponder.GenerateDeviceId());
            // Changing only the BIOS serial changes the id and restoring the serial restores it,
            // so the id is computed from device data rather than stored.
            WriteWmi("PF2OTHER");
            Assert.NotEqual(id, DeviceInfoResponder.GenerateDeviceId());
            WriteWmi("PF2ABCDE");
            Assert.Equal(id, DeviceInfoResponder.GenerateDeviceId());
        }

        [Fact]
        public void KeyChildrenAreTheSubkeyNamesAndAMissingKeyIsAnError()
        {
            const string parent = @"SOFTWARE\EvritraTest\Parent";
            Registry.LocalMachine.CreateSubKey(parent + @"\ChildA").Dispose();
            Registry.LocalMachine.CreateSubKey(parent + @"\ChildB").Dispose();
            try
            {
                // The path is escaped once for C# and once for JSON, so KeyPath in the payload
                // holds single backslashes.
                var children = Payload("SystemUtilities.Registry", "Get-KeyChildren", "{\"KeyPath\":\"HKLM\\\\" + parent.Replace("\\", "\\\\") + "\"}")["KeyChildren"];
                // Names are lowered and sorted before comparing, so neither their case nor their
                // returned order matters.
                Assert.Equal(new[] { "childa", "childb" }, children.Select(child => ((string)child).ToLowerInvariant()).OrderBy(name => name));

                var missing = Dispatcher.Dispatch("SystemUtilities.Registry", "Get-KeyChildren", "{\"KeyPath\":\"HKLM\\\\SOFTWARE\\\\EvritraTest\\\\Missing\"}");
                Assert.Equal(404, (int)missing["ErrorCode"]);
            }
            finally
            {
                // Deleting the whole test tree removes the parent and both children even when an
                // assertion failed.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\EvritraTest");
            }
        }
    }
}
