/*
 * Keeps a device registration and a tag list up to date. The constructor loads saved tags and
 * starts a background loop that obtains the current essential, fetches tags, re-registers once
 * when the server answers Unauthorized, saves any new tags and then waits up to eight hours, or
 * until the network returns or Dispose is called. _curUpeEssential is shared by the loop and the
 * request handlers and is read or replaced only while _essentialLockSemaphore is held; callers get
 * clones. A successful registration writes its API key to the credential vault, and a failed one
 * removes the stored key.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Newtonsoft.Json.Linq;
using Windows.Networking.Connectivity;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.Utilities;
using Windows.Web.Http;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe
{
    public class UpeAgent : IUpeAgent, IDisposable
    {
        /// <summary>
        /// 8 h × 60 min × 60 s × 1000 ms = 28,800,000 ms.
        /// </summary>
        private const int EightHours = 28800000;
        /// <summary>
        /// Starts at zero with a maximum of one, so WaitAsync blocks until a Release or the
        /// timeout.
        /// </summary>
        private SemaphoreSlim _refreshTagsSemaphore = new SemaphoreSlim(0,1);
        private UpeAgentHelper _upeAgentHelper;

        private UpeTagsModel _upeTagsModel = new UpeTagsModel(); 
        private UpeEssential _curUpeEssential = new UpeEssential();
        /// <summary>
        /// Guards _curUpeEssential; a SemaphoreSlim is used because a lock statement cannot contain
        /// await.
        /// </summary>
        private SemaphoreSlim _essentialLockSemaphore = new SemaphoreSlim(1,1);

        private bool _exit = false;

        public string[] Tags => _upeTagsModel.Tags;

        public UpeAgent()
        {
            _upeAgentHelper = new UpeAgentHelper();
            Init();
        }

        public async Task<UpeEssential> HandleRegisterDeviceRequest(UpeEssential upeEssential)
        {
            return await SafeRegisterDevice(upeEssential);
        }

        public async Task<UpeEssential> HandleGetUpeEssentialRequest()
        {
            var tmpUpeEssential = await SafeGetUpeEssential();
            // No usable essential, so registration is called with null, which always forces a new
            // registration.
            if (tmpUpeEssential == null || tmpUpeEssential.APIKey == null)
            {
                tmpUpeEssential = await SafeRegisterDevice(tmpUpeEssential);
            }

            return tmpUpeEssential;
        }

        private void Init()
        {
            var loadedUpeTagsModel = _upeAgentHelper.LoadTagConfig();
            if (loadedUpeTagsModel != null)
            {
                _upeTagsModel = loadedUpeTagsModel;
            }

            RunUpdateThread();
        }

        private void RunUpdateThread()
        {
            Task.Run(async () =>
            {
                do
                {
                    UpeEssential upeEssential = null;

                    //Get new essential or local
                    if (_upeTagsModel.LastUpdate == null)
                    {
                        // A null LastUpdate means no tags were ever saved, so a registration is
                        // done before the first fetch.
                        upeEssential = await SafeRegisterDevice(null);
                    }

                    if (upeEssential == null)
                    {
                        // Reached when registration failed or tags were already saved.
                        upeEssential =  await SafeGetUpeEssential();
                    }

                    //Get new tags
                    var tagReponse = await _upeAgentHelper.FetchUpeTagsAsync(upeEssential);
                    // Passing the essential that was rejected makes SafeRegisterDevice register
                    // again only if it still matches the current one; otherwise it returns the
                    // newer current essential. The fetch is retried once.
                    if (tagReponse != null && tagReponse.Item2 == HttpStatusCode.Unauthorized)
                    {
                        upeEssential = await SafeRegisterDevice(upeEssential);
                        if (upeEssential != null)
                        {
                            tagReponse = await _upeAgentHelper.FetchUpeTagsAsync(upeEssential);
                        }
                        else
                        {
                            // Clearing the response sends the loop to the wait-for-network branch.
                            tagReponse = null;
                        }
                    }

                    //Update tags if has tags, else wait for the network to come back
                    if (tagReponse != null && tagReponse.Item1 != null)
                    {
                        UpdateUpeTags(tagReponse);
                    }
                    else
                    {
                        // Lets a reconnect wake the loop before the eight-hour timeout.
                        NetworkInformation.NetworkStatusChanged += this.OnNetworkStatusChanged;
                    }

                    // The timeout result is ignored because both outcomes lead to the next round.
                    await _refreshTagsSemaphore.WaitAsync(EightHours);
                    // Unsubscribing every round keeps the handler from being added more than once.
                    NetworkInformation.NetworkStatusChanged -= this.OnNetworkStatusChanged;
                } while (!_exit);
            });
        }

        public async Task<UpeEssential> SafeGetUpeEssential()
        {
            UpeEssential retEssential = null;
            await _essentialLockSemaphore.WaitAsync();

            // A null DeviceId means nothing is loaded yet, so the essential is read from stored
            // credentials.
            if (_curUpeEssential.DeviceId == null)
            {
                _curUpeEssential = new UpeEssentialHelper().GetEssentialFromCred();
            }

            // A set Cnonce is treated like a missing key and reported as null.
            if (_curUpeEssential.APIKey == null || _curUpeEssential.Cnonce != null)
            {
                retEssential = null;
            }
            else
            {
                // Clone without entire, so UtcTime and Cnonce are not copied out.
                retEssential = _curUpeEssential.Clone();
            }

            _essentialLockSemaphore.Release();
            return retEssential;
        }

        private async Task<UpeEssential> SafeRegisterDevice(UpeEssential oldEssential)
        {
            await _essentialLockSemaphore.WaitAsync();

            UpeEssential retEssential = null;
            if (_curUpeEssential.DeviceId == null)
            {
                _curUpeEssential = new UpeEssentialHelper().GetEssentialFromCred();
            }

            // Null forces registration; equality means the caller holds the current essential, so
            // it is registered again; otherwise another caller already replaced it and the current
            // one is returned without a network call.
            if (oldEssential == null || oldEssential.Equal(_curUpeEssential))
            {
                try
                {
                    var registeredEssential = await RegisterDevice();
                    if (registeredEssential != null)
                    {
                        // Stored and returned as separate clones; Clone without entire drops
                        // UtcTime, so the next RegisterDevice sees the default DateTime and
                        // refreshes the key.
                        _curUpeEssential = registeredEssential.Clone();
                        retEssential = registeredEssential.Clone();
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn($"[UPE]Registor device failed, {e.Message}");
                }
               
            }
            else
            {
                retEssential = _curUpeEssential.Clone();
            }

            _essentialLockSemaphore.Release();
            return retEssential;
        }

        private async Task<UpeEssential> RegisterDevice()
        {
            // The shared instance itself is passed, so the refresh acts on _curUpeEssential.
            if (NeedRefreshKey(_curUpeEssential.UtcTime))
            {
                new UpeEssentialHelper().RefreshApiKey(_curUpeEssential);
            }

            var ret = await _upeAgentHelper.PostRegisterDevice(_curUpeEssential);

            var upeCredentialHelper = new CredentialHelper();
            if (ret != null)
            {
                // On success the new API key is saved; on failure any stored key is removed so it
                // is not reused.
                upeCredentialHelper.SetCredential(CredentialHelper.CredName_UPEAPIKey, ret.APIKey);
            }
            else
            {
                var passwordCredential = upeCredentialHelper.GetCredential(CredentialHelper.CredName_UPEAPIKey);
                if (passwordCredential != null)
                {
                    upeCredentialHelper.RemoveCredential(passwordCredential);
                }
            }

            return ret;
        }

        private void OnNetworkStatusChanged(object sender)
        {
            var conn = NetworkInformation.GetInternetConnectionProfile();
            // The null-conditional makes a missing connection profile compare unequal, so nothing
            // happens.
            if (conn?.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess)
            {
                // Unsubscribing first means one reconnect causes only one Release.
                NetworkInformation.NetworkStatusChanged -= this.OnNetworkStatusChanged;
                Task.Run(async () =>
                {
                    // Waits five seconds after connectivity returns before waking the loop.
                    await Task.Delay(5000);
                    _refreshTagsSemaphore.Release(); 
                });
            }
        }

        private bool NeedRefreshKey(DateTime utcTime)
        {
            // Refresh is the default; only a timestamp between zero and thirty minutes in the past
            // skips it. Example: 10 minutes ago gives false, while the default DateTime or a
            // future time gives true.
            var refresh = true;
            try
            {
                var span = DateTime.UtcNow - utcTime;
                if (span.TotalMinutes > 0 && span.TotalMinutes < 30)
                {
                    refresh = false;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"[UPE]Fefresh api key failed, {e.Message}");
            }
            return refresh;
        }

        private void UpdateUpeTags(Tuple<string,HttpStatusCode> response)
        {
            UpeTagsModel tagsConfig = null;
            try
            {
                // A deserialization failure is logged with the raw response text and leaves the
                // current tags unchanged.
                tagsConfig = Utilities.SerializeUtil.Serialization<UpeTagsModel>.FromJson(response.Item1);
            }
            catch (Exception)
            {
                LogUtil.Logger.Warn($"deserialize the tag response failed {response.Item1}");
            }

            if (tagsConfig != null)
            {
                // A non-null LastUpdate also marks that tags exist, which makes later loop rounds
                // skip the initial registration.
                tagsConfig.LastUpdate = DateTime.Now.ToString(new System.Globalization.CultureInfo("en"));
                _upeTagsModel = tagsConfig;
                _upeAgentHelper.SaveTagConfig(tagsConfig);
            }
        }

        public void Dispose()
        {
            // The flag is set before Release so the woken loop sees it and ends after its current
            // round.
            _exit = true;
            _refreshTagsSemaphore.Release();
        }
    }
}
