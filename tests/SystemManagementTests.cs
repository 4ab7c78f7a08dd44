using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Vantage.Stubs;
using Evritra.VantageService.ContractHandler.UEFIHandler;
using Evritra.VantageService.ContractHandler.WMIHandler;
using Evritra.VantageService.Tests.Support;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.VantageService.Tests
{
    /// <summary>Keeps the text of the host state files a test writes and puts it back when disposed.</summary>
    internal sealed class HostFiles : IDisposable
    {
        /// <summary>
        /// Maps each path to its text before the first write, or to null when the file did not
        /// exist.
        /// </summary>
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public JToken Read(string path)
        {
            return File.Exists(path) ? JToken.Parse(File.ReadAllText(path)) : null;
        }

        public void Write(string path, object content)
        {
            // Only the first write of a path records anything, so a later write cannot overwrite
            // the original content.
            if (!_saved.ContainsKey(path))
            {
                _saved[path] = File.Exists(path) ? File.ReadAllText(path) : null;
            }
            // Null content means the file should not exist, which lets a test declare the absence
            // of state.
            if (content == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, content.ToString());
            }
        }

        public void Dispose()
        {
            // Writing the saved text back reuses the null-means-delete rule, so files that did not
            // exist before are removed again.
            foreach (var file in _saved)
            {
                Write(file.Key, file.Value);
            }
        }
    }

    // In the service process collection, so that no service start or stop plays its own part in the SR state meanwhile.
    [Collection("service process")]
    public sealed class SuperResolutionTests : IDisposable
    {
        private const string Contract = "SystemManagement.SuperResolution";
        private const string DriverKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000";
        private static readonly string WmiFile = HostState.PathOf("wmi.json");
        private static readonly string DriverFile = HostState.PathOf("superresolution.json");
        private static readonly string FeatureFile = Path.Combine(VantageConfigUtil.ConfigurationRoot, "SuperResolution.json");

        private readonly HostFiles _host = new HostFiles();
        private readonly string _createdKey;
        /// <summary>
        /// Read before any test changes it, so Dispose can put back the machine's own value.
        /// </summary>
        private readonly object _driverVersion = Registry.LocalMachine.OpenSubKey(DriverKey)?.GetValue("DriverVersion");
        private readonly List<Process> _players = new List<Process>();

        public SuperResolutionTests()
        {
            Directory.CreateDirectory(VantageConfigUtil.ConfigurationRoot);
            // Finds the shortest prefix of DriverKey, up to five segments, that does not exist.
            // For example, if everything up to Class exists, it is the path through the class GUID
            // key, and Dispose deletes that whole tree; when all five exist it is null, and only
            // the value is restored.
            _createdKey = Enumerable.Range(1, 5).Select(n => string.Join("\\", DriverKey.Split('\\').Take(n)))
                .FirstOrDefault(key => Registry.LocalMachine.OpenSubKey(key) == null);
            // Each test starts with the companion package declared as installed.
            DeclareCompanion("E046963F.EvritraCompanion_k1h2ywk1493x8");
            _host.Write(FeatureFile, null);
            _host.Write(DriverFile, null);
        }

        public void Dispose()
        {
            // Turns the feature off through the dispatcher before the players and host files are
            // removed.
            Dispatcher.Dispatch(Contract, "Disable-Feature", "");
            foreach (var player in _players)
            {
                if (!player.HasExited)
                {
                    player.Kill();
                }
                player.WaitForExit();
                // Each player lives in a temporary folder of its own, deleted together with its
                // copied executable.
                Directory.Delete(Path.GetDirectoryName(player.StartInfo.FileName), true);
            }
            if (_createdKey != null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(_createdKey, false);
            }
            else
            {
                SetDriverVersion(_driverVersion);
            }
            _host.Dispose();
        }

        private void DeclareCompanion(string familyName)
        {
            // Null family name writes an empty package list, which declares that no companion is
            // installed.
            var packages = new JArray();
            if (familyName != null)
            {
                packages.Add(new JObject
                {
                    ["fullName"] = familyName.Replace("_", "_10.2301.1.0_x64__"),
                    ["familyName"] = familyName,
                    ["users"] = new JArray(new JObject { ["sid"] = "S-1-5-21-1", ["installState"] = "Installed" })
                });
            }
            _host.Write(HostState.PathOf("packages.json"), packages);
        }

        private static void SetDriverVersion(object version)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(DriverKey))
            {
                if (version == null)
                {
                    key.DeleteValue("DriverVersion", false);
                }
                else
                {
                    key.SetValue("DriverVersion", version);
                }
            }
        }

        private void DeclareHost(string registryVersion, string wmiVersion, int capability, int status)
        {
            SetDriverVersion(registryVersion);
            // Loads the existing WMI state and replaces only the two classes it sets, so other
            // namespaces and classes written elsewhere are kept.
            var wmi = _host.Read(WmiFile) as JObject ?? new JObject();
            wmi["root\\CIMV2"] = wmi["root\\CIMV2"] ?? new JObject();
            wmi["root\\CIMV2"]["Win32_VideoController"] = JArray.FromObject(new[]
            {
                new { Properties = new { Name = "Intel(R) UHD Graphics 620", PNPDeviceID = @"PCI\VEN_8086&DEV_5917", DriverVersion = wmiVersion ?? "1.0" } }
            });
            wmi["root\\wmi"] = wmi["root\\wmi"] ?? new JObject();
            wmi["root\\wmi"]["EVRITRA_SR_DATA"] = JArray.FromObject(new[]
            {
                new
                {
                    Properties = new { },
                    Methods = new { GetCapability = new { Data = capability }, GetDataValue = new { Data = status }, StartECMonitor = new { ret = 1 }, StopECMonitor = new { ret = 1 } }
                }
            });
            _host.Write(WmiFile, wmi);
            // the agent reads the driver version once, at service start
            SuperResolutionAgent.GetInstance().CurrentDriverVersion = null;
        }

        private static Dictionary<string, string> Call(string command, string contract = Contract, string payload = "")
        {
            var response = Dispatcher.Dispatch(contract, command, payload);
            Assert.Equal(0, (int)response["ErrorCode"]);
            // Expects the envelope to report success, then turns the settingList array into a
            // key-to-value map; a repeated key would make ToDictionary throw.
            return JObject.Parse((string)response["Payload"])["settingList"].ToDictionary(s => (string)s["key"], s => (string)s["value"]);
        }

        private void StartPlayer(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "player-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The player is a copy of sleep under the player's name, so a process of that name
            // runs for 60 seconds.
            File.Copy("/bin/sleep", Path.Combine(folder, name));
            _players.Add(Process.Start(Path.Combine(folder, name), "60"));
        }

        /// <summary>Waits for the driver's super-resolution state to become the expected one.</summary>
        private int DriverState(int expected)
        {
            // Polls up to 100 times at 50 ms, about five seconds, and returns the last state read,
            // -1 when the file or its status is missing, so a failed assertion shows the actual
            // state.
            var state = -1;
            for (var tries = 0; tries < 100 && state != expected; tries++, Thread.Sleep(50))
            {
                try
                {
                    state = (int?)_host.Read(DriverFile)?["status"] ?? -1;
                }
                catch (JsonReaderException)
                {
                    // caught while the driver stand-in writes it
                }
            }
            return state;
        }

        /// <summary>
        /// Rows 1 to 3 show the registry driver version deciding support; row 4 takes the version
        /// from WMI when the registry has none; row 5 shows an EC capability of 0 refusing even a
        /// new driver. CurrentMode stays 0 because the feature is never enabled.
        /// </summary>
        [Theory]
        [InlineData("26.20.100.7000", null, 1, "1")]
        [InlineData("25.20.100.7212", null, 1, "1")]
        [InlineData("24.20.100.6000", null, 1, "0")]
        [InlineData(null, "26.20.100.7000", 1, "1")]
        [InlineData("26.20.100.7000", null, 0, "0")]
        public void CapabilityNeedsTheDriverVersionAndTheEc(string registryVersion, string wmiVersion, int capability, string supported)
        {
            DeclareHost(registryVersion, wmiVersion, capability, 1);
            var settings = Call("Get-Capability");
            Assert.Equal("0", settings["ErrorCode"]);
            Assert.Equal(supported, settings["Supported"]);
            Assert.Equal("0", settings["CurrentMode"]);
        }

        [Fact]
        public void EnableDrivesSuperResolutionForTheOneOpenPlayerAndDisableTurnsItOff()
        {
            // After Enable, the driver state follows the EC status (1, then 0, then 1 again) while
            // exactly one player runs.
            DeclareHost("26.20.100.7000", null, 1, 1);
            StartPlayer("chrome");
            Assert.Equal("0", Call("Enable-Feature")["ErrorCode"]);
            Assert.Equal("1", Call("Get-Capability")["CurrentMode"]);
            Assert.Equal(1, DriverState(1));

            DeclareHost("26.20.100.7000", null, 1, 0);
            Assert.Equal(0, DriverState(0));
            DeclareHost("26.20.100.7000", null, 1, 1);
            Assert.Equal(1, DriverState(1));

            // Killing the only player clears the state, and restarting it sets the state again; a
            // second, different player clears it, because the feature only drives one open player.
            _players[0].Kill();
            Assert.Equal(0, DriverState(0));
            StartPlayer("chrome");
            Assert.Equal(1, DriverState(1));
            StartPlayer("wmplayer");
            Assert.Equal(0, DriverState(0));

            Assert.Equal("0", Call("Disable-Feature")["ErrorCode"]);
            Assert.Equal("0", Call("Get-Capability")["CurrentMode"]);
            Assert.Equal(0, DriverState(0));
        }

        [Fact]
        public void FeatureStateIsDroppedWhenNoCompanionAppIsInstalled()
        {
            // Calls the agent directly instead of through the dispatcher, so the feature file and
            // the installation check can be observed in turn.
            var agent = SuperResolutionAgent.GetInstance();
            Assert.True(agent.SetFeatureState(true));
            // A different companion family, the beta one, still counts as an installed companion,
            // and the feature state survives it.
            DeclareCompanion("E046963F.EvritraCompanionBeta_k1h2ywk1493x8");
            Assert.True(agent.GetVantageIsInstallation());
            Assert.True(agent.GetFeatureState());

            // With no companion package left, the installation check fails and the saved feature
            // file is deleted.
            DeclareCompanion(null);
            Assert.False(agent.GetVantageIsInstallation());
            Assert.False(File.Exists(FeatureFile));
        }

        [Theory]
        [InlineData(Contract)]
        [InlineData("SystemManagement.FlipToBoot")]
        public void UnknownCommandAnswers404(string contract)
        {
            // Set-Mode is not a command of either contract, so both answer with the 404 envelope
            // instead of a settings payload.
            var response = Dispatcher.Dispatch(contract, "Set-Mode", "");
            Assert.Equal(404, (int)response["ErrorCode"]);
            Assert.Equal("CommandNotSupported", (string)response["ErrorDesc"]);
        }
    }

    /// <summary>
    /// Not in the service process collection, since these tests only use the in-process dispatcher
    /// and the UEFI state file.
    /// </summary>
    public sealed class FlipToBootTests : IDisposable
    {
        private const string Contract = "SystemManagement.FlipToBoot";
        private static readonly string UefiFile = HostState.PathOf("uefi.json");

        private readonly HostFiles _host = new HostFiles();

        public void Dispose()
        {
            _host.Dispose();
        }

        private void DeclareVariable(string hex)
        {
            // An empty object without the vendor GUID declares firmware that lacks the variable.
            var uefi = new JObject();
            if (hex != null)
            {
                uefi[FTBResponder.VendorGuid] = new JObject { [FTBResponder.VariableName] = hex };
            }
            _host.Write(UefiFile, uefi);
        }

        private string Variable()
        {
            // Null when the GUID or the variable is absent from the file.
            return (string)_host.Read(UefiFile)[FTBResponder.VendorGuid]?[FTBResponder.VariableName];
        }

        private static Dictionary<string, string> Call(string command, string payload = "")
        {
            var response = Dispatcher.Dispatch(Contract, command, payload);
            Assert.Equal(0, (int)response["ErrorCode"]);
            return JObject.Parse((string)response["Payload"])["settingList"].ToDictionary(s => (string)s["key"], s => (string)s["value"]);
        }

        [Fact]
        public void CapabilityIsTheFirmwareVariable()
        {
            // A present variable of 00 means supported but off; without the variable the feature
            // is not supported.
            DeclareVariable("00");
            var settings = Call("Get-Capability");
            Assert.Equal(("0", "1", "0"), (settings["ErrorCode"], settings["Supported"], settings["CurrentMode"]));

            DeclareVariable(null);
            settings = Call("Get-Capability");
            Assert.Equal(("0", "0"), (settings["ErrorCode"], settings["Supported"]));
        }

        [Fact]
        public void EnableAndDisableWriteTheVariable()
        {
            // Enable writes 01 and Disable writes 00, and Get-Capability reads the mode back from
            // the variable.
            DeclareVariable("00");
            Assert.Equal("0", Call("Enable-Feature")["ErrorCode"]);
            Assert.Equal("01", Variable());
            Assert.Equal("1", Call("Get-Capability")["CurrentMode"]);
            Assert.Equal("0", Call("Disable-Feature")["ErrorCode"]);
            Assert.Equal("00", Variable());
        }

        [Fact]
        public void FirmwareWithoutTheVariableRefusesAndKeepsWithoutIt()
        {
            // Enable fails with -1 and does not create the variable.
            DeclareVariable(null);
            Assert.Equal("-1", Call("Enable-Feature")["ErrorCode"]);
            Assert.Null(Variable());
        }

        /// <summary>
        /// Row 1 turns the variable off. Row 2 shows the Enabled key found among others regardless
        /// of case, with True accepted as on. Rows 3 and 4 show an unreadable value or payload
        /// answering -2 and leaving the starting 02 untouched.
        /// </summary>
        [Theory]
        [InlineData("{\"settingList\":[{\"key\":\"Enabled\",\"value\":\"0\"}]}", "0", "00")]
        [InlineData("{\"settingList\":[{\"key\":\"Other\",\"value\":\"0\"},{\"key\":\"enabled\",\"value\":\"True\"}]}", "0", "01")]
        [InlineData("{\"settingList\":[{\"key\":\"Enabled\",\"value\":\"on\"}]}", "-2", "02")]
        [InlineData("not json", "-2", "02")]
        public void SetSettingsTakesTheEnabledSetting(string payload, string errorCode, string variable)
        {
            DeclareVariable("02");
            Assert.Equal(errorCode, Call("Set-Settings", payload)["ErrorCode"]);
            Assert.Equal(variable, Variable());
        }
    }
}
