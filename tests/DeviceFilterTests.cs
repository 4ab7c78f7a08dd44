/*
 * Exercises the device filter contract, which evaluates JSON rules (eval) or computes values
 * (calc) against device data: SMBIOS strings from the BIOS key, user and device tags, the
 * self-select config, and missing properties with their fallbacks. SModeTests restarts the shared
 * service with the S mode policy value set and checks that an unsigned RpcClient is still
 * answered. Both classes run in the service process collection.
 */
using System;
using System.IO;
using Evritra.Vantage;
using Evritra.VantageService.Tests.Support;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.VantageService.Tests
{
    // In the service process collection, as the other tests that set the device's data.
    [Collection("service process")]
    public class DeviceFilterTests
    {
        private const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string Filter = "Utilities.DeviceFilter";
        private const string SelfSelect = "CustomerInfo.SelfSelect";

        /// <summary>
        /// Takes the "result" member of the JSON inside the Payload string; it is returned as a
        /// JToken because calc can yield a string, bool, array or null.
        /// </summary>
        private static JToken Result(string command, string rule)
        {
            return JObject.Parse((string)Dispatcher.Dispatch(Filter, command, rule)["Payload"])["result"];
        }

        [Fact]
        public void RulesReadTheDeviceSmbiosStrings()
        {
            using (var registry = new RegistryValues()
                .Set(Registry.LocalMachine, Bios, "SystemFamily", "Vantage Book 14")
                .Set(Registry.LocalMachine, Bios, "SystemManufacturer", "EVRITRA")
                .Set(Registry.LocalMachine, Bios, "SystemProductName", "20AB0001US"))
            {
                // SMBIOS strings come back in lower case, which is why the rule compares against
                // lower-case literals.
                Assert.Equal("vantage book 14", (string)Result("calc", "{\"var\":\"Family\"}"));
                const string rule = "{\"and\":[{\"==\":[{\"var\":\"Mtm\"},\"20ab0001us\"]},{\"==\":[{\"var\":\"Manufacturer\"},\"evritra\"]}]}";
                Assert.True((bool)Result("eval", rule));
                // Inside the same block the product name changes and the same rule must turn
                // false, so each evaluation reads the value again.
                registry.Set(Registry.LocalMachine, Bios, "SystemProductName", "20AB0002US");
                Assert.False((bool)Result("eval", rule));
            }
        }

        [Fact]
        public void UserTagsAndDeviceTagsAreReadByKey()
        {
            const string userTags = @"SOFTWARE\WOW6432Node\Evritra\VantageService\UserTags";
            using (new RegistryValues()
                .Keep(Registry.CurrentUser, userTags, "color")
                .Keep(Registry.CurrentUser, userTags, "Team.Name")
                .Set(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\VantageService\DeviceTags", "Lab.Device", "yes"))
            {
                Dispatcher.Dispatch(Filter, "setUserTags", "{\"tags\":{\"color\":\"blue\",\"Team.Name\":\"red sox\"}}");
                var tags = JObject.Parse((string)Dispatcher.Dispatch(Filter, "getUserTags", "")["Payload"])["tags"];
                Assert.Equal("blue", (string)tags["color"]);
                Assert.Equal("red sox", (string)tags["Team.Name"]);
                // The tag name Team.Name holds a dot, yet UserTags.Team.Name still reaches it, so
                // the rest after UserTags is looked up as a single dictionary key.
                Assert.True((bool)Result("eval", "{\"==\":[{\"var\":\"UserTags.Team.Name\"},\"red sox\"]}"));
                Assert.Equal("yes", (string)Result("calc", "{\"var\":\"DeviceTags.Lab.Device\"}"));
            }
        }

        [Fact]
        public void SelfSelectUpdateKeepsTheFieldsItLeavesOut()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Lenovo";
            var file = folder + "/Vantage/SystemData/SelfSelect/selfselect.config";
            // The prior state is recorded so the finally block restores exactly that: delete the
            // folder if it was new, delete only the file if the folder existed without it, or
            // write the saved text back.
            var folderExisted = Directory.Exists(folder);
            var saved = File.Exists(file) ? File.ReadAllText(file) : null;
            const string key = @"Software\WOW6432Node\Evritra\VantageService";
            using (new RegistryValues().Keep(Registry.CurrentUser, key, "Segment").Keep(Registry.CurrentUser, key, "SMBRole").Keep(Registry.CurrentUser, key, "CustomTags"))
            {
                try
                {
                    Dispatcher.Dispatch(SelfSelect, "Update-Config", "{\"segment\":\"SMB\",\"smbRole\":\"Owner\"}");
                    // This update names only customtags; Get-Config below still shows segment and
                    // smbRole from the first update, so an update merges into the stored config
                    // rather than replacing it.
                    var updated = Dispatcher.Dispatch(SelfSelect, "Update-Config", "{\"customtags\":\"gamer,creator\"}");
                    Assert.True((bool)JObject.Parse((string)updated["Payload"])["result"]);

                    var config = JObject.Parse((string)Dispatcher.Dispatch(SelfSelect, "Get-Config", "")["Payload"]);
                    Assert.Equal("SMB", (string)config["segment"]);
                    Assert.Equal("Owner", (string)config["smbRole"]);
                    Assert.Equal("gamer,creator", (string)config["customtags"]);
                    using (var written = Registry.CurrentUser.OpenSubKey(key))
                    {
                        Assert.Equal("SMB", written.GetValue("Segment"));
                    }
                    Assert.True((bool)Result("eval", "{\"and\":[{\"==\":[{\"var\":\"Segment\"},\"SMB\"]},{\"in\":[\"creator\",{\"var\":\"CustomTags\"}]}]}"));
                }
                finally
                {
                    if (!folderExisted)
                    {
                        Directory.Delete(folder, true);
                    }
                    else if (saved == null)
                    {
                        File.Delete(file);
                    }
                    else
                    {
                        File.WriteAllText(file, saved);
                    }
                }
            }
        }

        [Fact]
        public void RuleThatIsNotJsonAnswersAnError()
        {
            // A rule that cannot be parsed yields a nonzero ErrorCode and no Payload rather than a
            // null result.
            var response = Dispatcher.Dispatch(Filter, "eval", "not json");
            Assert.NotEqual(0, (int)response["ErrorCode"]);
            Assert.Null((string)response["Payload"]);
        }

        [Theory]
        [InlineData("{\"var\":[\"DeviceTags.System.NoSuchTag\",\"fallback\"]}", "\"fallback\"")]
        [InlineData("{\"var\":\"ADSettings.NoSuchPolicy\"}", "null")]
        [InlineData("{\"var\":\"NoSuchProperty\"}", "null")]
        [InlineData("{\"in\":[\"b\",{\"var\":\"UpeTags\"}]}", "false")]
        [InlineData("{\"map\":[[\"a\",\"b\"],{\"cat\":[{\"var\":\"\"},\"!\"]}]}", "[\"a!\",\"b!\"]")]
        public void VarReadsPropertiesAndDictionaryKeysWithDots(string rule, string expected)
        {
            // Results are compared as compact JSON text, so null, false and quoted strings stay
            // distinct; the cases cover a var default for a missing tag, null for an unknown
            // policy or property, an in test that finds nothing, and a map whose empty var is the
            // current element.
            Assert.Equal(expected, Result("calc", rule).ToString(Newtonsoft.Json.Formatting.None));
        }
    }

    [Collection("service process")]
    public class SModeTests
    {
        private const string SModeTag = "{\"Contract\":\"Utilities.DeviceFilter\",\"Command\":\"calc\",\"Payload\":\"{\\\"var\\\":\\\"DeviceTags.System.SMode\\\"}\"}";

        private readonly ServiceFixture _service;

        public SModeTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void InSModeTheServiceServesAnUnsignedClient()
        {
            using (new RegistryValues().Set(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\CI\Policy", "SkuPolicyRequired", 1))
            {
                // The restart happens while the policy value is set, so the service starts up in S
                // mode.
                _service.Stop();
                _service.Start();
                // The request goes through a plain RpcClient rather than a client built with the
                // test signing maker, and must still get ErrorCode 0 with the SMode tag reported
                // as "true".
                var response = JObject.Parse(new RpcClient(_service.Endpoint).MakeRequest(SModeTag));
                Assert.Equal(0, (int)response["ErrorCode"]);
                Assert.Equal("true", (string)JObject.Parse((string)response["Payload"])["result"]);
            }
            // A second restart, after the registry value has been undone, returns the shared
            // service to its usual mode for later tests.
            _service.Stop();
            _service.Start();
        }
    }
}
