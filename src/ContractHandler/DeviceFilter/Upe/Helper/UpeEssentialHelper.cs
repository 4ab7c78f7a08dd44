/*
 * Builds the identity used for UPE requests and computes its API key with a proof-of-work search.
 * GetEssentialFromCred reads stored credentials and creates a persistent anonymous user id on
 * first use. RefreshApiKey then hashes a seed built from those fields with changing nonces. It
 * runs four parallel tasks that share one KeyGeneratorHelper for counter bases and for recording
 * the result.
 */
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Evritra.VantageService.ContractHandler.DeviceInfo;
using Evritra.VantageService.Utilities;
using System;

using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Credentials;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper
{
    class UpeEssentialHelper
    {
        /// <summary>
        /// Computed once per process, when the class is first used, and shared by every instance.
        /// </summary>
        private static readonly string DeviceId = DeviceInfoResponder.GenerateDeviceId();
        /// <summary>
        /// The number of nonces a task tries before it asks the helper for a new counter base.
        /// </summary>
        private const ulong CALC_UPEKEY_INTERVAL = 20000;

        public UpeEssential GetEssentialFromCred()
        {
            var helper = new CredentialHelper();
            var upeEssential = new UpeEssential();
            var apiKeyCred = helper.GetCredential("UPEAPIKey");
            if (apiKeyCred != null) upeEssential.APIKey = apiKeyCred.Password;

            // If UPEAPIKey is absent, APIKey stays unset. A missing UPEUserID gets a fresh GUID
            // that is stored at once, so later calls reuse the same anonymous user id.
            var upeUserIdCred = helper.GetCredential("UPEUserID");
            if (upeUserIdCred != null)
            {
                upeEssential.AnonUserId = upeUserIdCred.Password;
            }
            else
            {
                upeEssential.AnonUserId = Guid.NewGuid().ToString();
                helper.SetCredential("UPEUserID", upeEssential.AnonUserId);
            }
            upeEssential.DeviceId = DeviceId;

            return upeEssential;
        }

        public UpeEssential RefreshApiKey(UpeEssential upeEssential)
        {
            // Get API Key before register upe
            var anonUserId = upeEssential.AnonUserId;
            var clientAgentId = upeEssential.ClientAgentId;
            var sn = upeEssential.DeviceId;
            var upeSalt = upeEssential.UpeSalt;
            upeEssential.UtcTime = DateTime.UtcNow;
            var timeStamp = upeEssential.UtcTimeStamp;

            // The seed is built in this order: salt, timestamp, user id, device id, client agent
            // id. The same timestamp string is passed to the tasks, so the recorded key info
            // matches the seed.
            var staticSeed = upeSalt + timeStamp + anonUserId + sn + clientAgentId;

            var generatorhelper = new KeyGeneratorHelper(CALC_UPEKEY_INTERVAL);
            List<Task> tskList = new List<Task>();
            for (int i = 0; i < 4; i++)
            {
                tskList.Add(
                Task.Run(() =>
               {
                   GenerateApiKey(staticSeed, timeStamp, generatorhelper);
               }));
            }
            // Blocks the caller until all four tasks stop. A task stops once some task has found a
            // hash, or when it throws.
            Task.WaitAll(tskList.ToArray());

            // If no key was found, Cnonce and APIKey keep their previous values. The object is
            // changed in place and also returned.
            if (generatorhelper.KeyInfo != null)
            {
                upeEssential.Cnonce = generatorhelper.KeyInfo.Cnonce;
                upeEssential.APIKey = generatorhelper.KeyInfo.APIKey;
            }

            return upeEssential;
        }

        private void GenerateApiKey(string staticSeed, string timeStamp, KeyGeneratorHelper generatorhelper)
        {
            try
            {
                ulong tmpCount = 0;

                SHA512 mySHA512 = SHA512.Create();
                byte[] staticSeedHex = Encoding.UTF8.GetBytes(staticSeed);

                ulong cNonceDigit = generatorhelper.GetCounterBase();
                while (true)
                {
                    if (generatorhelper.IsDone) break;

                    // Each candidate input is the UTF-8 seed bytes followed by the 8 bytes of the
                    // 64-bit nonce in machine byte order. For example, on a little-endian machine
                    // nonce 1 is 01 00 00 00 00 00 00 00, which is recorded as Cnonce
                    // "0100000000000000".
                    byte[] nonceBytes = BitConverter.GetBytes(cNonceDigit + tmpCount);

                    byte[] complex = Utils.Concat(staticSeedHex, nonceBytes);

                    var hash = mySHA512.ComputeHash(complex);
                    // Accepts a hash whose first 18 bits are zero: two zero bytes, then a third
                    // byte with its top two bits clear. That gives about one hit per 262,144
                    // tries.
                    if ((hash != null) && (0 == hash[0]) && (0 == hash[1]) && (0 == (0xc0 & hash[2])))
                    {
                        // Found the target, write back the value and finish the thread.
                        generatorhelper.Done(new ApiKeyInfo()
                        {
                            Cnonce = (BitConverter.ToString(nonceBytes).Replace("-", "")),
                            APIKey = Utils.BytesToHex(hash),
                            TimeStamp = timeStamp
                        });
                        break;
                    }

                    tmpCount++;
                    // GetCounterBase return first available nonce
                    if (tmpCount >= CALC_UPEKEY_INTERVAL)
                    {
                        // After 20000 tries, the local offset restarts at 0 from a fresh base
                        // taken from the shared helper.
                        tmpCount = 0;
                        cNonceDigit = generatorhelper.GetCounterBase();
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Create UPE API key failed: {e.Message}");
            }
        }

    }
}
