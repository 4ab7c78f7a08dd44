/*
 * One hypothesis group from the configuration: a name, an optional JSON-logic filter, and choices
 * keyed by name. Applicable evaluates the filter against a filter data source, and the static
 * processor and data source are shared by every group.
 */
using System.Linq;
using Evritra.VantageService.Utilities;
using Evritra.JsonLogic.Engine;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model
{
    public class HypothesisGroup : SerializeUtil.Serialization<HypothesisGroup>
    {
        private static LogicProcessor Processor = new LogicProcessor();
        private static FilterDataSource DataSource = new FilterDataSource();

        [XmlAttribute("name")]
        public string Name { get; set; }
        /// <summary>
        /// The filter is written as a CDATA section, and on reading only the node's Value is kept
        /// in Filter.
        /// </summary>
        [XmlElement("Filter")]
        public XmlNode CDataFilter
        {
            get { return new XmlDocument().CreateCDataSection(Filter); }
            set { Filter = value?.Value; }
        }

        [XmlIgnore]
        public string Filter { get; set; }

        /// <summary>
        /// The setter keys choices by name, so a duplicate name replaces the earlier entry; the
        /// getter returns them in dictionary order.
        /// </summary>
        [XmlArray]
        [XmlArrayItem("Choice")]
        public Choice[] Choices
        {
            get
            {
                return ChoicesMap.Values.ToArray();
            }
            set
            {
                ChoicesMap = new Dictionary<string, Choice>();
                foreach (var choice in value)
                {
                    ChoicesMap[choice.Name] = choice;
                }
            }
        }
        [XmlIgnore]
        public Dictionary<string, Choice> ChoicesMap { get; set; }

        /// <summary>
        /// An empty or whitespace filter always applies. Otherwise the filter is parsed as JSON and
        /// evaluated, and any parse or evaluation error returns false, which drops the group from
        /// the configuration.
        /// </summary>
        public bool Applicable()
        {
            if (string.IsNullOrWhiteSpace(Filter))
                return true;
            try
            {
                var result = Processor.Evaluate(JToken.Parse(Filter), DataSource);
                return result.IsTruthy();
            }
            catch
            {
                return false;
            }
        }
    }
}
