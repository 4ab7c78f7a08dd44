/*
 * UpeEssential carries a device identity and API key that serialize to JSON, plus a time and
 * cnonce that stay out of JSON. Clone and Equal by default cover only AnonUserId, APIKey and
 * DeviceId; with entire set they also copy or compare UtcTime and Cnonce. UpeTagsModel holds a tag
 * list and a last-update string, both serializable through the shared base class.
 */
using System;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model
{
    public class UpeEssential:Utilities.SerializeUtil.Serialization<UpeEssential>
    {
        private const string SaltPrefix = "UPE_SALT_PREFIX_PLACEHOLDER";

        private const string ClientIdPrefix = "UPE_CLIENT_ID_PREFIX_PLACEHOLDER";

        /// <summary>
        /// Four-digit year, month, day, a literal T, 24-hour time and a literal Z, with no
        /// separators.
        /// </summary>
        private const string DateTimeFormat = "yyyyMMdd'T'HHmmss'Z'";

        [JsonProperty(PropertyName = "anonUserId")]
        public string AnonUserId { get; set; }

        [JsonProperty(PropertyName = "apiKey")]
        public string APIKey { get; set; }

        [JsonProperty(PropertyName = "deviceId")]
        public string DeviceId { get; set; }

        [JsonIgnore]
        public DateTime UtcTime { get; set; }

        [JsonIgnore]
        public string UtcTimeStamp => UtcTime.ToString(DateTimeFormat, new System.Globalization.CultureInfo("en"));

        [JsonIgnore]
        public string Cnonce { get; set; }


        [JsonIgnore]
        public string UpeSalt=> Utils.DecodeBase64("utf-8", "UPE_SALT_BASE64_PLACEHOLDER");



        [JsonProperty(PropertyName = "clientAgentId")]
        public string ClientAgentId => Utils.DecodeBase64("utf-8", "UPE_CLIENT_AGENT_ID_BASE64_PLACEHOLDER");



        [JsonProperty(PropertyName = "upeUrlBase")]
        public string UpeUrlBase => CloudLinks.UpeUrlBase;

        public UpeEssential Clone(bool entire = false)
        {
            var upeEssential = new UpeEssential()
            {
                AnonUserId = this.AnonUserId,
                APIKey = this.APIKey,
                DeviceId = this.DeviceId
            };

            if (entire == true)
            {
                upeEssential.UtcTime = this.UtcTime;
                upeEssential.Cnonce = this.Cnonce;
            }

            return upeEssential;
        }

        /// <summary>
        /// other must not be null; with entire, times are compared through the formatted string, so
        /// differences below one second count as equal.
        /// </summary>
        public bool Equal(UpeEssential other, bool entire = false)
        {
            var isSame = (AnonUserId == other.AnonUserId && APIKey == other.APIKey &&
                        DeviceId == other.DeviceId);
            if (entire)
            {
                isSame = isSame && UtcTimeStamp == other.UtcTimeStamp && Cnonce == other.Cnonce;
            }
            return isSame;
        }
    }

    public class UpeTagsModel:Utilities.SerializeUtil.Serialization<UpeTagsModel>
    {
        public string[] Tags { get; set; }

        public string LastUpdate { get; set; }
    }
}
