/*
 * Tests the Dependency contract. Get-ImcStatus derives its flags and the service version from
 * registry values, Ping deletes a leftover Upgrade folder, and Upgrade, sent from a built client,
 * refuses an unsigned package and leaves no Upgrade folder. The class sits in the service process
 * collection to reach the running service through ServiceFixture.
 */
using System;
using System.IO;
using Evritra.VantageService.Tests.Support;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Xunit;

namespace Evritra.VantageService.Tests
{
    [Collection("service process")]
    public class DependencyTests
    {
        private readonly ServiceFixture _service;

        public DependencyTests(ServiceFixture service)
        {
            _service = service;
        }

        private static JObject ImcStatus()
        {
            return JObject.Parse((string)Dispatcher.Dispatch("Dependency", "Get-ImcStatus", null)["Payload"]);
        }

        [Fact]
        public void ImcStatusFollowsTheImControllerServiceKey()
        {
            // This value supplies VantageSvcVersion; no ImControllerService key exists yet, so the
            // controller counts as neither installed nor running.
            using (new RegistryValues().Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VantageSRV_is1", "DisplayVersion", "3.2.1.0"))
            {
                var status = ImcStatus();
                Assert.False((bool)status["IsImcInstalled"]);
                Assert.False((bool)status["IsImcRunning"]);
                Assert.Equal("3.2.1.0", (string)status["VantageSvcVersion"]);

                // Adding just the ImagePath value under the service key is enough to turn
                // IsImcInstalled true.
                using (new RegistryValues().Set(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\ImControllerService", "ImagePath", "ImController.Service.exe"))
                {
                    status = ImcStatus();
                    Assert.True((bool)status["IsImcInstalled"]);
                    // Mono cannot read the service's status, so it is not known to run
                    Assert.False((bool)status["IsImcRunning"]);
                }
            }
        }

        [Fact]
        public void PingRemovesTheUpgradeFolder()
        {
            var upgrade = VantageConfigUtil.ConfigurationRoot + "\\Upgrade";
            Directory.CreateDirectory(upgrade);
            File.WriteAllText(upgrade + "\\left.exe", "left over");

            // Ping has to answer ErrorCode 0 and, as a side effect, remove the folder and the file
            // created above.
            Assert.Equal(0, (int)Dispatcher.Dispatch("Dependency", "Ping", null)["ErrorCode"]);
            Assert.False(Directory.Exists(upgrade));
        }

        [Fact]
        public void UpgradeRefusesAnUnsignedPackage()
        {
            // the ProcsyncHelper is installed beside the service; it is another program and is not started here
            var procsync = Path.Combine(ServiceFixture.OutputFolder, "Evritra.Vantage.ProcsyncHelper.exe");
            // placed records whether this test creates the helper file, so the finally block
            // deletes only a file the test wrote and never one that was already installed.
            var placed = !File.Exists(procsync);
            var client = ServiceFixture.BuildClient(TestSigning.Maker);
            try
            {
                if (placed)
                {
                    File.WriteAllText(procsync, "ProcsyncHelper");
                }
                // The package lies beside the client built with the test signing maker and holds
                // plain text, so its signature check has to fail with 403.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(client), "Dependency.tar"), "not signed");

                var response = JObject.Parse(_service.SendFrom(client, "{\"Contract\":\"Dependency\",\"Command\":\"Upgrade\"}"));
                Assert.Equal(403, (int)response["ErrorCode"]);
                Assert.StartsWith("File Not Trusted", (string)response["ErrorDesc"]);
                Assert.False(Directory.Exists(VantageConfigUtil.ConfigurationRoot + "\\Upgrade"));
            }
            finally
            {
                if (placed)
                {
                    File.Delete(procsync);
                }
                // Removing the client's whole folder also takes the package written next to it.
                Directory.Delete(Path.GetDirectoryName(client), true);
            }
        }
    }
}
