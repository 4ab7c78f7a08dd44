using System;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper;
using Evritra.VantageService.ContractHandler.DeviceInfo;
using Evritra.VantageService.Tests.Support;
using Windows.Security.Credentials;
using Microsoft.Win32;
using Xunit;

namespace Evritra.VantageService.Tests
{
    // in the service process collection, as the other tests that set machine state
    [Collection("service process")]
    public class UpeTests : IDisposable
    {
        private const string Keystore = "Evritra Vantage Keystore";
        private readonly string _userIdBefore = VaultUserId();
        private readonly RegistryValues _upeHost = new RegistryValues().Set(Registry.LocalMachine, RegistryValues.CloudLinks, "UpeUrlHost", RegistryValues.Nowhere);

        private static string VaultUserId()
        {
            try
            {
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
            Dispatcher.Dispatch("VantageService.UPE", "GetUpeEssiential", null);
            Assert.Equal(userId, VaultUserId());
        }

        [Fact]
        public void EssentialCarriesTheDeviceIdAndTheVaultsUserId()
        {
            var essential = new UpeEssentialHelper().GetEssentialFromCred();
            Assert.Equal(DeviceInfoResponder.GenerateDeviceId(), essential.DeviceId);
            Assert.False(string.IsNullOrEmpty(essential.DeviceId));
            Assert.Equal(VaultUserId(), essential.AnonUserId);
            Assert.Equal(essential.AnonUserId, new UpeEssentialHelper().GetEssentialFromCred().AnonUserId);
        }

        public void Dispose()
        {
            _upeHost.Dispose();
            if (_userIdBefore == null && VaultUserId() != null)
            {
                new CredentialHelper().RemoveCredential(new PasswordCredential(Keystore, CredentialHelper.CredName_UPEUserID, ""));
            }
        }
    }
}
