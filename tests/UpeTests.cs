/*
 * Checks that the UPE contract's GetUpeEssiential and RegisterDevice commands fail with their
 * error texts. Even so, a UPE user id is left in the Windows PasswordVault and stays the same on a
 * later call, and the device id UPE uses matches the device information's. The vault entry read
 * before the test lets Dispose remove it only when the test created it.
 */
using System;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper;
using Evritra.VantageService.ContractHandler.DeviceInfo;
using Evritra.VantageService.Tests.Support;
using Windows.Security.Credentials;
using Xunit;

namespace Evritra.VantageService.Tests
{
    // in the service process collection, as the other tests that set machine state
    [Collection("service process")]
    public class UpeTests : IDisposable
    {
        private const string Keystore = "Evritra Vantage Keystore";
        /// <summary>
        /// xUnit builds a new instance for each test, so this records the vault state before every
        /// test.
        /// </summary>
        private readonly string _userIdBefore = VaultUserId();

        private static string VaultUserId()
        {
            try
            {
                // PasswordVault.Retrieve throws when no such credential exists, which VaultUserId
                // reports as null.
                return new PasswordVault().Retrieve(Keystore, CredentialHelper.CredName_UPEUserID).Password;
            }
            catch (Exception)
            {
                return null;
            }
        }

        [Fact]
        public void UpeEssentialIsRefusedAndTheUserIdKeptInTheVault()
        {
            var response = Dispatcher.Dispatch("VantageService.UPE", "GetUpeEssiential", null);
            Assert.Equal(-1, (int)response["ErrorCode"]);
            Assert.Equal("Can't get upe essential", (string)response["ErrorDesc"]);
            var userId = VaultUserId();
            Assert.False(string.IsNullOrEmpty(userId));

            response = Dispatcher.Dispatch("VantageService.UPE", "RegisterDevice", "null");
            Assert.Equal("Can't register device", (string)response["ErrorDesc"]);
            // A second call must not replace the user id stored by the first.
            Dispatcher.Dispatch("VantageService.UPE", "GetUpeEssiential", null);
            Assert.Equal(userId, VaultUserId());

            // the device id UPE uses is the device information's
            var deviceId = new UpeEssentialHelper().GetEssentialFromCred().DeviceId;
            Assert.Equal(DeviceInfoResponder.GenerateDeviceId(), deviceId);
            Assert.False(string.IsNullOrEmpty(deviceId));
        }

        public void Dispose()
        {
            // An entry that was already there before the test is left in place.
            if (_userIdBefore == null && VaultUserId() != null)
            {
                new CredentialHelper().RemoveCredential(new PasswordCredential(Keystore, CredentialHelper.CredName_UPEUserID, ""));
            }
        }
    }
}
