// Stand-in for WMI (System.Management): the repository of class instances the stand-in answers from.
// Host state: wmi.json under HostState.Root, namespaces -> classes -> instances:
// { "root\\CIMV2": { "Win32_VideoController": [ { "Properties": { "Name": "...", "DriverVersion": "..." } } ] },
//   "root\\wmi": { "EVRITRA_SR_DATA": [ { "Properties": {}, "Methods": { "GetCapability": { "Data": 1 } } } ] } }
// Namespace, class, property and method names are case-insensitive, as in WMI. A property value is a plain JSON
// value, or { "Type": "System.UInt64", "Value": 8589934592 } to come back boxed as that .NET type.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evritra.Vantage.Stubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class WmiRepository
    {
        internal const string DefaultNamespace = @"root\cimv2";

        internal static string FilePath => HostState.PathOf("wmi.json");

        internal static JObject Load()
        {
            var path = FilePath;
            if (!File.Exists(path)) return new JObject();
            using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        /// <summary>"\\localhost\root\WMI", "root/wmi" -> "root\WMI"; empty -> root\cimv2.</summary>
        internal static string NormalizeNamespace(string path)
        {
            var ns = (path ?? "").Replace('/', '\\').Trim();
            if (ns.StartsWith(@"\\"))
            {
                var server = ns.IndexOf('\\', 2);
                ns = server < 0 ? "" : ns.Substring(server + 1);
            }
            ns = ns.Trim('\\');
            return ns.Length == 0 ? DefaultNamespace : ns;
        }

        /// <summary>The instances of a class in a namespace, or null when the repository has no such class.</summary>
        internal static JArray FindClass(JObject repository, string ns, string className)
        {
            var nsObject = Property(repository, NormalizeNamespace(ns)) as JObject;
            return nsObject == null ? null : Property(nsObject, className) as JArray;
        }

        internal static JToken Property(JObject obj, string name)
        {
            return obj?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        /// <summary>The class a WQL "SELECT ... FROM Class" names; ManagementException("Invalid query") otherwise.
        /// A WHERE clause is not played: NotSupportedException.</summary>
        internal static string ClassOfQuery(string query)
        {
            var m = Regex.Match(query ?? "", @"^\s*select\s+.+?\s+from\s+(\w+)\s*(\swhere\s.*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            if (m.Groups[2].Success) throw new NotSupportedException("The WMI stand-in plays no WHERE clause: " + query);
            return m.Groups[1].Value;
        }

        /// <summary>A WMI object built from a JSON object of name -> value.</summary>
        internal static void Fill(ManagementBaseObject target, JObject values)
        {
            if (values == null) return;
            foreach (var p in values.Properties()) target[p.Name] = ToValue(p.Value);
        }

        private static object ToValue(JToken token)
        {
            switch (token)
            {
                case JObject typed when typed["Type"] != null:
                    return typed["Value"]?.ToObject(Type.GetType((string)typed["Type"], true));
                case JArray array:
                    if (array.All(t => t.Type == JTokenType.String)) return array.Select(t => (string)t).ToArray();
                    return array.Select(ToValue).ToArray();
                case JValue value:
                    return value.Value;
                default:
                    return token?.ToString(Formatting.None);
            }
        }
    }
}
