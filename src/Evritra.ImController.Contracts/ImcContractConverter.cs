using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Evritra.ImController.Contracts
{
    /// <summary>
    /// Converts a client's JSON payload to the XML that ImController takes for a contract, and its answer back,
    /// through the JSON-to-XML mapping of System.Runtime.Serialization, which keeps every JSON value and its type.
    /// </summary>
    public static class ImcContractConverter
    {
        public const string GenericDataType = "Generic";

        /// <summary>
        /// Every contract and command uses the generic mapping, and the converters never read
        /// dataType.
        /// </summary>
        public static string GetRequestDataType(string contract, string command)
        {
            return GenericDataType;
        }

        public static string GetResponseDataType(string contract, string command)
        {
            return GenericDataType;
        }

        /// <summary>A progress report converts when it carries data.</summary>
        public static string GetIntermideatResponseDataType(string contract, string command, string responseData)
        {
            // Null or empty data means the progress report is not converted.
            return string.IsNullOrEmpty(responseData) ? null : GenericDataType;
        }

        public static string ConvertJsonToXml(string dataType, string json)
        {
            var xml = new StringWriter();
            // Max quotas lift the reader's size and depth limits, so large payloads convert.
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max))
            using (var writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                // The JSON reader presents the mapping's XML: {"a":1} becomes <root
                // type="object"><a type="number">1</a></root>.
                writer.WriteNode(reader, false);
            }
            return xml.ToString();
        }

        public static string ConvertXmlToJson(string dataType, string xml)
        {
            using (var json = new MemoryStream())
            {
                // DTDs are refused and no external resource is resolved.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(json, Encoding.UTF8, false))
                using (var reader = XmlReader.Create(new StringReader(xml), settings))
                {
                    // The XML must follow the same mapping, with a root element and type
                    // attributes, or the writer throws.
                    writer.WriteNode(reader, false);
                }
                // The result is parsed again only to give compact JSON.
                return JToken.Parse(Encoding.UTF8.GetString(json.ToArray())).ToString(Newtonsoft.Json.Formatting.None);
            }
        }
    }
}
