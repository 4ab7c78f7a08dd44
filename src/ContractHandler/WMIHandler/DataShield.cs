/*
 * Json.NET model for a document of the form {"settings":{"enabled":<int>}}.
 */
using Newtonsoft.Json;
namespace Evritra.VantageService.ContractHandler.WMIHandler
{
    public class DataShield
    {
        [JsonProperty("settings")]
        public Settings SettingList;
    }

    [JsonObject("settings")]
    public class Settings
    {
        [JsonProperty("enabled")]
        public int Enabled;
    }
}
