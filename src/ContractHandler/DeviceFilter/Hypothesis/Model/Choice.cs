/*
 * One named option of a group and its share in percent, read from XML attributes.
 */
using System.Xml.Serialization;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model
{
    public class Choice
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("percent")]
        public int Percentage { get; set; }
    }
}
