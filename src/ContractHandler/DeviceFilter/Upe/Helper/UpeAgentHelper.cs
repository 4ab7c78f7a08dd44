/*
 * Talks to the UPE cloud service and keeps a local file copy of its tags. FetchUpeTagsAsync reads
 * a device's tags using credential headers. PostRegisterDevice sends the same credentials, plus a
 * cnonce and a timestamp, in a JSON body. Both methods report failure through their return values
 * and do not throw. SaveTagConfig and LoadTagConfig share ConfigFilePath, writing indented JSON
 * and reading it back.
 */
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Web.Http;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper
{
    class UpeAgentHelper
    {
        private const string UpeTagApi = "/upe/tag/api/row/tag/user_tags/sn/";
        private const string UpeRegistryApi = "/upe/auth/registerDevice";
        private const string HKLMVantageLocation = @"HKLM\SOFTWARE\WOW6432Node\Evritra\VantageService";
        /// <summary>
        /// Resolved once, when the class is first used, from the value of
        /// VantageConfigUtil.ConfigurationRoot at that moment.
        /// </summary>
        private static readonly string ConfigFilePath = $@"{ VantageConfigUtil.ConfigurationRoot }\SystemData\Upe\UpeTags.config";

        /// <summary>
        /// Returns the response body together with the HTTP status. If any identity field is
        /// missing, it returns an empty body with Unauthorized and sends no request.
        /// </summary>
        public async Task<Tuple<string, HttpStatusCode>> FetchUpeTagsAsync(UpeEssential upeEssential)
        {
            string content = null;
            HttpStatusCode responseCode = HttpStatusCode.None;
            try
            {
                // check if param qulified to access upe tags api
                if (upeEssential == null || upeEssential.DeviceId == null ||
                    upeEssential.AnonUserId == null || upeEssential.ClientAgentId == null ||
                    upeEssential.APIKey == null)
                {
                    return new Tuple<string, HttpStatusCode>(string.Empty, HttpStatusCode.Unauthorized);
                }
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("anonDeviceId", upeEssential.DeviceId);
                    httpClient.DefaultRequestHeaders.Add("anonUserId", upeEssential.AnonUserId);
                    httpClient.DefaultRequestHeaders.Add("clientAgentId", upeEssential.ClientAgentId);
                    httpClient.DefaultRequestHeaders.Add("apikey", upeEssential.APIKey);
                    httpClient.DefaultRequestHeaders.Add("User-Agent", $"VantageService/{ VentageSvcVersionDetector.GetVantageSvcVersion() }");
                    // The URL is the base, then the tag path, then DeviceId, then a query asking
                    // for all tags.
                    var url = $"{Evritra.VantageService.Configurations.CloudLinks.UpeUrlBase}{UpeTagApi}{upeEssential.DeviceId}?type=all_tag";
                    var response = await httpClient.GetAsync(new Uri(url));

                    // The status is captured before EnsureSuccessStatusCode can throw. For
                    // example, a 404 returns (null, NotFound). If no response arrived at all, the
                    // status stays None.
                    responseCode = response.StatusCode;
                    response.EnsureSuccessStatusCode();

                    // A null body becomes an empty string, so a successful call always yields a
                    // non-null string.
                    content = await response.Content.ReadAsStringAsync() ?? string.Empty;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"access upe tags api failed, {e.Message}");
            }
            return new Tuple<string, HttpStatusCode>(content, responseCode);
        }

        /// <summary>
        /// Returns the same upeEssential object when the server answers with a success status, and
        /// null otherwise. A null argument also ends in the catch and returns null, so callers must
        /// check for null.
        /// </summary>
        public async Task<UpeEssential> PostRegisterDevice(UpeEssential upeEssential)
        {
            UpeEssential upeResponseEssential = null;

            try
            {
                using (var httpClient = new HttpClient())
                {
                    var credential = new
                    {
                        anonUserId = upeEssential.AnonUserId,
                        anonDeviceId = upeEssential.DeviceId,
                        clientAgentId = upeEssential.ClientAgentId,
                        apiKey = upeEssential.APIKey
                    };
                    // The body has the shape {"credential":{anonUserId, anonDeviceId,
                    // clientAgentId, apiKey}, "request":{cnonce, timestamp}}. It is serialised
                    // with Json.NET and sent as UTF-8 application/json.
                    var upeRequestBody = new
                    {
                        credential = credential,
                        request = new
                        {
                            cnonce = upeEssential.Cnonce,
                            timestamp = upeEssential.UtcTimeStamp
                        }
                    };

                    var url = $"{Evritra.VantageService.Configurations.CloudLinks.UpeUrlBase}{UpeRegistryApi}";
                    var registryContent = new HttpStringContent(JsonConvert.SerializeObject(upeRequestBody), UnicodeEncoding.Utf8, "application/json");
                    httpClient.DefaultRequestHeaders.Add("User-Agent", $"VantageService/{ VentageSvcVersionDetector.GetVantageSvcVersion() }");
                    var response = await httpClient.PostAsync(new Uri(url), registryContent);
                    response.EnsureSuccessStatusCode();

                    // Nothing is read from the response body; success only echoes the input back.
                    upeResponseEssential = upeEssential;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"upe registry api failed, {e.Message}");
            }
            return upeResponseEssential;
        }

        /// <summary>
        /// Writes only when FileSystemUtil.SystemSecureFolder.CreateFolder returns true for the
        /// file's directory; otherwise nothing is written and nothing is logged. Write failures are
        /// logged as warnings and swallowed.
        /// </summary>
        public void SaveTagConfig(UpeTagsModel modelToSave)
        {
            try
            {
                var directory = (new FileInfo(ConfigFilePath)).Directory;
                if (directory != null && FileSystemUtil.SystemSecureFolder.CreateFolder(directory.FullName))
                {
                    File.WriteAllText(ConfigFilePath, modelToSave.ToIntentedJson());
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("excpetion while saving configModel, " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or not valid JSON for UpeTagsModel, so
        /// callers must treat null as having no cached tags.
        /// </summary>
        public UpeTagsModel LoadTagConfig()
        {
            try
            {
                return SerializeUtil.Serialization<UpeTagsModel>.FromJson(File.ReadAllText(ConfigFilePath));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to Load Config: " + e.Message);
            }

            return null;
        }
    }
}
