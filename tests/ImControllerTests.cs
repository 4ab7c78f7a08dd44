/*
 * Sends a request for a contract the service does not serve itself, and checks that it goes
 * through ImController: first a progress report at 50 percent, then an answer with error code 0.
 * Both echo the request's JSON payload, compared by structure, not by text. A second test calls
 * the contract converter directly: a non-empty XML response is given the generic data type, and
 * JSON converts to type-annotated XML and back unchanged.
 */
using Evritra.ImController.Contracts;
using Evritra.VantageService.Tests.Support;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.VantageService.Tests
{
    [Collection("service process")]
    public class ImControllerTests
    {
        private readonly ServiceFixture _service;

        public ImControllerTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void UnservedContractComesBackThroughImController()
        {
            // The payload has a string with slash and markup characters, an integer, a fraction, a
            // boolean, a null, a mixed array and a nested object, so each JSON type must come
            // through the conversion.
            var payload = "{\"Name\":\"a/b <&>\",\"Count\":5,\"Ratio\":1.5,\"On\":true,\"None\":null,\"List\":[1,\"x\",{}],\"Child\":{\"Key\":\"v\"}}";
            var request = new JObject { ["Contract"] = "Demo.Echo", ["Command"] = "Get-Value", ["Payload"] = payload }.ToString(Newtonsoft.Json.Formatting.None);
            // SendFrom returns everything the client printed; each line is one response object.
            var lines = _service.SendFrom(ServiceFixture.ListeningClient.Value, request).Trim().Split('\n');

            // ImController's progress report reaches the client before the answer
            Assert.Equal(2, lines.Length);
            var progress = Response.FromJson(lines[0]);
            // Type and percentage are compared as one array; 50 is the progress value the client
            // is expected to see.
            Assert.Equal(new object[] { ResponseType.Progress, 50 }, new object[] { progress.Type, progress.Percentage });
            // DeepEquals compares the token trees, so whitespace and formatting may differ, but
            // key names, values and value types must match.
            Assert.True(JToken.DeepEquals(JObject.Parse(payload), JObject.Parse(progress.Payload)));

            var response = JObject.Parse(lines[1]);
            Assert.Equal(0, (int)response["ErrorCode"]);
            Assert.True(JToken.DeepEquals(JObject.Parse(payload), JObject.Parse((string)response["Payload"])));
        }

        [Fact]
        public void ContractsConvertGenericallyKeepingTypes()
        {
            // When the response is XML, the generic data type is chosen for the contract and
            // command.
            Assert.Equal(ImcContractConverter.GenericDataType, ImcContractConverter.GetIntermideatResponseDataType("Demo.Echo", "Get-Value", "<root type=\"string\">x</root>"));
            // An empty response has no data type, so the result is null.
            Assert.Null(ImcContractConverter.GetIntermideatResponseDataType("Demo.Echo", "Get-Value", ""));

            var xml = ImcContractConverter.ConvertJsonToXml(ImcContractConverter.GenericDataType, "{\"n\":5,\"s\":\"5\",\"l\":[true]}");
            // Each element records its JSON type in a type attribute, so the number 5 and the
            // string "5" stay distinct, and array items become item elements.
            Assert.Equal("<root type=\"object\"><n type=\"number\">5</n><s type=\"string\">5</s><l type=\"array\"><item type=\"boolean\">true</item></l></root>", xml);
            // The reverse conversion uses those attributes to rebuild the exact original JSON,
            // with 5 unquoted and "5" quoted.
            Assert.Equal("{\"n\":5,\"s\":\"5\",\"l\":[true]}", ImcContractConverter.ConvertXmlToJson(ImcContractConverter.GenericDataType, xml));
        }
    }
}
