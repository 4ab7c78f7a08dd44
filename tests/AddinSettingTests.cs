/*
 * Checks the add-in settings contract through Dispatcher.Dispatch: values written per component
 * and key read back one by one and all at once, a later write replaces an earlier one, reads only
 * see the user named in the payload, and a payload that is not JSON gets error code 498.
 */
using System.IO;
using Evritra.VantageService.LocalSettings;
using Evritra.VantageService.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.VantageService.Tests
{
    public class AddinSettingTests
    {
        /// <summary>
        /// Runs once before any test of the class; the GUID in the file name gives each run its own
        /// empty database in the temp folder, so no settings from earlier runs leak into the
        /// assertions.
        /// </summary>
        static AddinSettingTests()
        {
            LocalSettingsDb.Setup(Path.Combine(Path.GetTempPath(), "settings-" + System.Guid.NewGuid().ToString("N") + ".db"));
        }

        private static JObject Setting(string command, string component, string key, string value = null)
        {
            // Value stays null for read commands, and every call made through this helper carries
            // the same user name.
            var payload = new JObject { ["Component"] = component, ["Key"] = key, ["Value"] = value, ["UserName"] = "alice" };
            return Dispatcher.Dispatch("Evritra.Vantage.AddinSetting", command, payload.ToString());
        }

        [Fact]
        public void WrittenSettingsReadBackOneByOneAndAll()
        {
            // The component name holds spaces, a colon, a dot and parentheses, so the store has to
            // take it as an opaque key.
            const string component = "My Add-in: v2.0 (beta)";
            Assert.Equal("True", (string)Setting("WriteSetting", component, "color", "blue")["Payload"]);
            Setting("WriteSetting", component, "size", "7");
            Setting("WriteSetting", component, "size", "8");

            Assert.Equal("blue", (string)JObject.Parse((string)Setting("ReadSetting", component, "color")["Payload"])["Value"]);
            var all = JObject.Parse((string)Setting("ReadAllSettings", component, null)["Payload"])["AllSettings"];
            Assert.Equal("blue", (string)all["color"]);
            Assert.Equal("8", (string)all["size"]);

            var never = JObject.Parse((string)Setting("ReadSetting", component, "never")["Payload"]);
            Assert.Equal(JTokenType.Null, never["Value"].Type);
        }

        [Fact]
        public void SettingsAreKeptPerUser()
        {
            Setting("WriteSetting", "PerUser", "k", "alice's");
            var bob = new JObject { ["Component"] = "PerUser", ["Key"] = "k", ["UserName"] = "bob" };
            var read = Dispatcher.Dispatch("Evritra.Vantage.AddinSetting", "ReadSetting", bob.ToString());
            Assert.Equal(JTokenType.Null, JObject.Parse((string)read["Payload"])["Value"].Type);
        }

        [Fact]
        public void PayloadThatIsNotASettingAnswers498()
        {
            var response = Dispatcher.Dispatch("Evritra.Vantage.AddinSetting", "ReadSetting", "not json");
            Assert.Equal(498, (int)response["ErrorCode"]);
        }
    }
}
