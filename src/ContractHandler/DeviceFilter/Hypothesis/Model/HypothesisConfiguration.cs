/*
 * Root of the downloaded configuration XML, where group filtering happens during deserialization:
 * only groups that apply to this machine end up in Groups.
 */
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities;
using System.Xml.Serialization;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model
{
    [XmlRoot("HypothesisConfiguration")]
    public class HypothesisConfiguration : SerializeUtil.Serialization<HypothesisConfiguration>
    {
        /// <summary>
        /// The setter keeps only groups whose Applicable returns true, keyed by Name so that a
        /// later duplicate replaces an earlier one; the getter returns that filtered set, so
        /// serializing back omits groups that did not apply.
        /// </summary>
        public HypothesisGroup[] HypothesisGroups
        {
            get { return Groups.Values.ToArray(); }
            set
            {
                Groups = new Dictionary<string, HypothesisGroup>();
                foreach (var item in value)
                {
                    if (item.Applicable())
                    {
                        Groups[item.Name] = item;
                    }
                }
            }
        }
        [XmlIgnore]
        public Dictionary<string, HypothesisGroup> Groups { get; set; }
    }
}
