/*
 * Defines the Super Resolution response body as a list of key/value Setting entries that starts
 * empty. In XML each entry becomes a sibling element named Setting; in JSON the list is named
 * settingList.
 */
namespace Evritra.ImController.Contracts.SystemManagement.SuperResolution
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;

    /// <summary>
    /// Super Resolution response.
    /// </summary>
    [JsonObject]
    public class SRSettingsResponse : Serialization<SRSettingsResponse>
    {
        public SRSettingsResponse()
        {
            this.SettingList = new List<Setting>();
        }

        [JsonProperty("settingList")]
        [XmlElement("Setting", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<Setting> SettingList { get; set; }
    }
}
