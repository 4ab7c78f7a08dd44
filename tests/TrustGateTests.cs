/*
 * Tests the service's caller trust gate and its signature check over the shared service process
 * from ServiceFixture. A request from this unsigned test process is refused with 403, while the
 * same request from a child built and signed with the trusted signing identity is served.
 * CvHelper.IsAssemblyTrusted is checked directly against clients signed by other identities and
 * against a signed client with one changed byte. The last test stops the service and starts it
 * again for the other tests in the collection.
 */
using System;
using System.IO;
using Evritra.Vantage;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Tests.Support;
using Mono.Security;
using Mono.Security.Authenticode;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.VantageService.Tests
{
    [Collection("service process")]
    public class TrustGateTests
    {
        /// <summary>
        /// The Payload is itself a JSON string inside the request, so its quotes are escaped twice.
        /// </summary>
        private const string ReadSetting =
            "{\"Contract\":\"Evritra.Vantage.AddinSetting\",\"Command\":\"ReadSetting\",\"Payload\":\"{\\\"Component\\\":\\\"Gate\\\",\\\"Key\\\":\\\"k\\\",\\\"UserName\\\":\\\"u\\\"}\"}";

        private readonly ServiceFixture _service;

        public TrustGateTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void UnsignedCallerIsDeniedAndSignedChildIsServed()
        {
            // RpcClient sends from the test process itself, which is the unsigned caller.
            var denied = JObject.Parse(new RpcClient(_service.Endpoint).MakeRequest(ReadSetting));
            Assert.Equal(403, (int)denied["ErrorCode"]);
            Assert.Equal("Service do not trust the connecting Client", (string)denied["ErrorDesc"]);

            var served = JObject.Parse(_service.SendFrom(ServiceFixture.BuildClient(TestSigning.Maker), ReadSetting));
            Assert.Equal(0, (int)served["ErrorCode"]);
        }

        [Fact]
        public void SignatureMustChainToATrustedRootAndNameTheMaker()
        {
            var untrusted = ServiceFixture.BuildClient(TestSigning.Untrusted);
            Assert.False(CvHelper.IsAssemblyTrusted(untrusted, out _));

            var stranger = ServiceFixture.BuildClient(TestSigning.Stranger);
            Assert.False(CvHelper.IsAssemblyTrusted(stranger, out _));

            // a byte changed in the signature itself, the image and the certificates untouched
            var signed = ServiceFixture.BuildClient(TestSigning.Maker);
            var signature = new PKCS7.SignedData(new PKCS7.ContentInfo(new AuthenticodeDeformatter(signed).Signature).Content).SignerInfo.Signature;
            var bytes = File.ReadAllBytes(signed);
            // BitConverter.ToString writes each byte as two hex digits followed by a dash, so a
            // hex index divided by 3 gives the byte offset. For example, a match at index 300 is
            // byte 100, and the changed byte is then 110, inside the signature value.
            var forged = BitConverter.ToString(bytes).IndexOf(BitConverter.ToString(signature), StringComparison.Ordinal) / 3 + 10;
            bytes[forged] ^= 0xFF;
            File.WriteAllBytes(signed, bytes);
            Assert.False(CvHelper.IsAssemblyTrusted(signed, out _));

            // a byte changed inside the signed image breaks the signature
            bytes[forged] ^= 0xFF;
            bytes[200] ^= 0xFF;
            File.WriteAllBytes(signed, bytes);
            Assert.False(CvHelper.IsAssemblyTrusted(signed, out _));
        }

        [Fact]
        public void StopsCleanlyOnSigterm()
        {
            // The service is started again so later tests sharing the fixture still find it
            // running.
            Assert.Equal(0, _service.Stop());
            _service.Start();
        }
    }
}
