/*
 * Supplies the service's remote endpoints from one registry key. Each property reads a named value
 * and, when it is absent, writes the built-in default back so the key holds it from then on.
 * Registry errors are logged and the default is returned, so every property yields a non-null
 * string.
 */
using System;
using Evritra.VantageService.ContractHandler;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Configurations
{
    internal static class CloudLinks
    {
        private const string CloudLinksKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService\CloudLinks";
        private const string DefaultHypothesisLocation = @"https://downloads.example/enm/vantage30/service/Hypothesis/HypothesisGroups.xml";
        private const string DefaultSubscriptionLocation = @"https://downloads.example/enm/vantage30/subscription/stable/VantageSubscription.xml";
        private const string DefaultPackages = @"https://downloads.example/enm/vantage30/packages";
        private const string DefaultUpeUrlHost = @"https://api.upe.example";

        public static string HypothesisLocation
        {
            get
            {
                return GetVauleOrDefault("Hypothesis", DefaultHypothesisLocation);
            }
        }

        public static string SubscriptionLocation
        {
            get
            {
                return GetVauleOrDefault("Subscription", DefaultSubscriptionLocation);
            }
        }

        public static string PackagesLocation
        {
            get
            {
                return GetVauleOrDefault("Packages", DefaultPackages);
            }
        }

        public static string UpeUrlBase
        {
            get
            {
                return GetVauleOrDefault("UpeUrlHost", DefaultUpeUrlHost);
            }
        }

        /// <summary>
        /// The locator result is cast with as, so an IRegistryQuery that is not a RegistryHelper
        /// gives null; each lookup then throws, is caught and falls back to the default.
        /// </summary>
        private static readonly RegistryHelper RegistryHelper = VantageSvcBootStraper.Locator.GetInstance<IRegistryQuery>() as RegistryHelper;
        private static string GetVauleOrDefault(string valueName, string defaultValue)
        {
            try
            {
                // A stored value, even an empty string, wins over the default; only a missing
                // value, returned as null, triggers the write-back.
                string value = RegistryHelper.QueryValue(CloudLinksKey, valueName, true);
                if (value != null)
                    return value;

                RegistryHelper.WriteValue(CloudLinksKey, valueName, defaultValue, true, RegistryValueType.String);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            return defaultValue;
        }
    }
}
