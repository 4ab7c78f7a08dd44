using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Evritra.ImController.Contracts.SystemManagement.FlipToBoot;
using Evritra.ImController.Contracts.SystemManagement.SuperResolution;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json.Linq;
using FlipToBootContract = Evritra.ImController.Contracts.SystemManagement.FlipToBoot.ContractConstants;
using SuperResolutionContract = Evritra.ImController.Contracts.SystemManagement.SuperResolution.ContractConstants;

namespace Evritra.ImController.Contracts
{
    /// <summary>
    /// Converts a client's JSON payload to the XML that ImController takes for a contract, and its answer back.
    /// A contract with classes of its own converts through them (their JSON and XML attributes); any other
    /// converts generically through the JSON-to-XML mapping of System.Runtime.Serialization, which keeps every
    /// JSON value and its type.
    /// </summary>
    public static class ImcContractConverter
    {
        public const string GenericDataType = "Generic";

        // contract => { request class, response class }
        private static readonly Dictionary<string, Type[]> ContractTypes = new Dictionary<string, Type[]>
        {
            [FlipToBootContract.ContractName] = new[] { typeof(FTBSettingsRequest), typeof(FTBSettingsResponse) },
            [SuperResolutionContract.ContractName] = new[] { typeof(SRSettingsRequest), typeof(SRSettingsResponse) }
        };

        private static readonly Dictionary<string, Type> DataTypes = new Dictionary<string, Type>();

        static ImcContractConverter()
        {
            foreach (var types in ContractTypes.Values)
            {
                foreach (var type in types)
                {
                    DataTypes[type.FullName] = type;
                }
            }
        }

        public static string GetRequestDataType(string contract, string command)
        {
            return ContractTypes.TryGetValue(contract, out var types) ? types[0].FullName : GenericDataType;
        }

        public static string GetResponseDataType(string contract, string command)
        {
            return ContractTypes.TryGetValue(contract, out var types) ? types[1].FullName : GenericDataType;
        }

        /// <summary>A progress report converts only for a contract whose response has a class of its own.</summary>
        public static string GetIntermideatResponseDataType(string contract, string command, string responseData)
        {
            return !string.IsNullOrEmpty(responseData) && ContractTypes.TryGetValue(contract, out var types) ? types[1].FullName : null;
        }

        public static string ConvertJsonToXml(string dataType, string json)
        {
            if (DataTypes.TryGetValue(dataType, out var type))
            {
                var serialization = typeof(Serialization<>).MakeGenericType(type);
                return (string)serialization.GetMethod("ToXml").Invoke(serialization.GetMethod("FromJson").Invoke(null, new object[] { json }), null);
            }

            var xml = new StringWriter();
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max))
            using (var writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteNode(reader, false);
            }
            return xml.ToString();
        }

        public static string ConvertXmlToJson(string dataType, string xml)
        {
            if (DataTypes.TryGetValue(dataType, out var type))
            {
                var serialization = typeof(Serialization<>).MakeGenericType(type);
                return (string)serialization.GetMethod("ToJson").Invoke(serialization.GetMethod("FromXml").Invoke(null, new object[] { xml }), null);
            }

            using (var json = new MemoryStream())
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(json, Encoding.UTF8, false))
                using (var reader = XmlReader.Create(new StringReader(xml), settings))
                {
                    writer.WriteNode(reader, false);
                }
                return JToken.Parse(Encoding.UTF8.GetString(json.ToArray())).ToString(Newtonsoft.Json.Formatting.None);
            }
        }
    }
}
