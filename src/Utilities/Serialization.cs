/*
 * Gives each contract type JSON and XML conversions through one generic base: the static FromJson
 * and FromXml read into T, and the instance methods write the object back out. JsonUtil formats
 * JSON text for display and passes invalid input through unchanged.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    /// <summary>
    /// Base of the contract objects: JSON through Json.NET, XML through XmlSerializer.
    /// </summary>
    public class Serialization<T>
    {
        public static T FromJson(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static T FromXml(string xml)
        {
            // Prohibiting DTDs and dropping the resolver makes any document with a DOCTYPE throw,
            // instead of expanding entities or fetching external files.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                // The serializer is built for T, so the XML root must match T's root name.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public string ToJson()
        {
            // Default Json.NET settings are used, so null properties are written as null.
            return JsonConvert.SerializeObject(this);
        }

        public string ToIntentedJson()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// The XML declares UTF-8, the encoding in which File.WriteAllText stores it.
        /// </summary>
        public string ToXml()
        {
            using (var writer = new Utf8StringWriter())
            {
                // GetType() uses the runtime type, so a derived object such as WebResourceCache is
                // written with all of its properties.
                new XmlSerializer(GetType()).Serialize(writer, this);
                return writer.ToString();
            }
        }

        private sealed class Utf8StringWriter : StringWriter
        {
            /// <summary>
            /// StringWriter reports UTF-16 by default, which would make the declaration say utf-16;
            /// this override makes it say utf-8.
            /// </summary>
            public override Encoding Encoding => Encoding.UTF8;
        }
    }

    public static class JsonUtil
    {
        public static string Prettify(string json)
        {
            try
            {
                return Newtonsoft.Json.Linq.JToken.Parse(json).ToString(Newtonsoft.Json.Formatting.Indented);
            }
            catch (JsonException)
            {
                // Text that is not JSON, such as "abc", is returned unchanged.
                return json;
            }
        }
    }
}
