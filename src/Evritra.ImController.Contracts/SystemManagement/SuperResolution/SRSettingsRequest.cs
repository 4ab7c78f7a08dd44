/*
 * Defines the Super Resolution request body as a list of key/value Setting entries that serializes
 * to both JSON and XML. In XML each key is written as an attribute and each value as the element
 * text.
 */
namespace Evritra.ImController.Contracts.SystemManagement.SuperResolution
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;

    /// <summary>
    /// Super Resolution request.
    /// </summary>
    [JsonObject]
    public class SRSettingsRequest : Serialization<SRSettingsRequest>
    {
        public SRSettingsRequest()
        {
            // The list starts empty, so callers can add entries without a null check, and an empty
            // request still serializes.
            this.SettingList = new List<Setting>();
        }

        /// <summary>
        /// Each entry is written as its own XML element named Setting directly under the request,
        /// with no wrapping container element.
        /// </summary>
        [JsonProperty("settingList")]
        [XmlElement("Setting", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<Setting> SettingList { get; set; }
    }

    public class SettingList
    {
        private List<Setting> settingField;

        public SettingList()
        {
            settingField = new List<Setting>();
        }

        [JsonProperty("setting")]
        [XmlElement("Setting", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<Setting> Setting { get { return settingField; } set { settingField = value; } }
    }

    public class Setting
    {
        [JsonProperty("key")]
        [XmlAttribute("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        [XmlText]
        public string Value { get; set; }
    }
}
