/*
 * Defines the Flip to Boot response body as a list of key/value Setting entries that starts empty.
 * In XML each entry becomes a sibling element named Setting; in JSON the list is named
 * settingList.
 */
namespace Evritra.ImController.Contracts.SystemManagement.FlipToBoot
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;

    /// <summary>
    /// Flip to Boot response.
    /// </summary>
    [JsonObject]
    public class FTBSettingsResponse : Serialization<FTBSettingsResponse>
    {
        public FTBSettingsResponse()
        {
            this.SettingList = new List<Setting>();
        }

        [JsonProperty("settingList")]
        [XmlElement("Setting", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<Setting> SettingList { get; set; }
    }
}
