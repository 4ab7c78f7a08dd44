using Evritra.ImController.Contracts;
using Evritra.ImController.Contracts.SystemManagement.FlipToBoot;
using Evritra.VantageService.Tests.Support;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Xunit;

namespace Evritra.VantageService.Tests
{
    // in the service process collection, as the other tests that set machine state
    [Collection("service process")]
    public class ImControllerTests
    {
        private const string FlipToBoot = "SystemManagement.FlipToBoot";
        private const string SuperResolution = "SystemManagement.SuperResolution";

        [Fact]
        public void UnservedContractComesBackThroughImController()
        {
            var payload = "{\"Name\":\"a/b <&>\",\"Count\":5,\"Ratio\":1.5,\"On\":true,\"None\":null,\"List\":[1,\"x\",{}],\"Child\":{\"Key\":\"v\"}}";
            using (new RegistryValues().Set(Registry.LocalMachine, RegistryValues.CloudLinks, "Subscription", RegistryValues.Nowhere + "/VantageSubscription.xml"))
            {
                var response = Dispatcher.Dispatch("Demo.Echo", "Get-Value", payload);
                Assert.Equal(0, (int)response["ErrorCode"]);
                Assert.True(JToken.DeepEquals(JObject.Parse(payload), JObject.Parse((string)response["Payload"])));
            }
        }

        [Fact]
        public void ContractClassesConvertThroughTheirXmlForm()
        {
            var requestType = ImcContractConverter.GetRequestDataType(FlipToBoot, "Set-Settings");
            Assert.Equal(typeof(FTBSettingsRequest).FullName, requestType);
            var xml = ImcContractConverter.ConvertJsonToXml(requestType, "{\"settingList\":[{\"key\":\"Enabled\",\"value\":\"1\"}]}");
            Assert.Equal("1", FTBSettingsRequest.FromXml(xml).SettingList[0].Value);
            Assert.Contains("<SettingList key=\"Enabled\">1</SettingList>", xml);

            var responseType = ImcContractConverter.GetResponseDataType(SuperResolution, "Get-Capability");
            var json = ImcContractConverter.ConvertXmlToJson(responseType,
                "<SRSettingsResponse><Setting key=\"Supported\">1</Setting><Setting key=\"CurrentMode\">0</Setting></SRSettingsResponse>");
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"settingList\":[{\"key\":\"Supported\",\"value\":\"1\"},{\"key\":\"CurrentMode\",\"value\":\"0\"}]}"), JObject.Parse(json)));
            Assert.Equal(responseType, ImcContractConverter.GetIntermideatResponseDataType(SuperResolution, "Set-Settings", "<x/>"));
        }

        [Fact]
        public void OtherContractsConvertGenericallyKeepingTypes()
        {
            Assert.Equal(ImcContractConverter.GenericDataType, ImcContractConverter.GetRequestDataType("Demo.Echo", "Get-Value"));
            Assert.Equal(ImcContractConverter.GenericDataType, ImcContractConverter.GetResponseDataType("Demo.Echo", "Get-Value"));
            Assert.Null(ImcContractConverter.GetIntermideatResponseDataType("Demo.Echo", "Get-Value", "<root type=\"string\">x</root>"));
            Assert.Null(ImcContractConverter.GetIntermideatResponseDataType(FlipToBoot, "Set-Settings", ""));

            var xml = ImcContractConverter.ConvertJsonToXml(ImcContractConverter.GenericDataType, "{\"n\":5,\"s\":\"5\",\"l\":[true]}");
            Assert.Equal("<root type=\"object\"><n type=\"number\">5</n><s type=\"string\">5</s><l type=\"array\"><item type=\"boolean\">true</item></l></root>", xml);
            Assert.Equal("{\"n\":5,\"s\":\"5\",\"l\":[true]}", ImcContractConverter.ConvertXmlToJson(ImcContractConverter.GenericDataType, xml));
        }
    }
}
