/*
 * Stores, reads and deletes named secrets in the Windows PasswordVault under one fixed resource
 * name, so every entry handled here differs only by its user name. Each operation catches any
 * exception and logs a warning instead of throwing, so callers see a failure only as a null from
 * GetCredential or as no effect from the other two.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using Windows.Security.Credentials;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper
{
    class CredentialHelper
    {
        private PasswordVault passwordVault = new PasswordVault();
        /// <summary>
        /// Shared by all three methods; entries saved under a different resource value would not be
        /// found here.
        /// </summary>
        private const string CREDENTIAL_RESOURCE = "Evritra Vantage Keystore";
        public const string CredName_UPEAPIKey = "UPEAPIKey";
        public const string CredName_UPEUserID = "UPEUserID";

        public PasswordCredential GetCredential(string credName)
        {
            PasswordCredential retPwdCredential = null;

            try
            {
                // Retrieve throws when no matching entry exists, so a missing credential becomes a
                // logged warning and a null return.
                retPwdCredential = passwordVault.Retrieve(CREDENTIAL_RESOURCE, credName);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Get Credential failed: {ex.Message}");
            }

            return retPwdCredential;
        }

        public void SetCredential(string credName, string credSecret)
        {
            try
            {
                var credentialObj = new PasswordCredential(CREDENTIAL_RESOURCE, credName, credSecret);
                passwordVault.Add(credentialObj);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Set Credential failed: {ex.Message}");
            }
        }

        public void RemoveCredential(PasswordCredential passwordCredential)
        {
            try
            {
                // In this document the credential passed here is always one just obtained from
                // GetCredential.
                passwordVault.Remove(passwordCredential);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Remove Credential failed: {ex.Message}");
            }
        }
    }
}
