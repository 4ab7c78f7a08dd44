// Stand-in for WMI (System.Management): searching class instances, reading their properties and invoking their
// methods, answered from the repository file wmi.json under HostState.Root (see WmiRepository.cs).
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    /// <summary>Only the type of the null options argument of ManagementScope's constructor.</summary>
    public class ConnectionOptions { }

    /// <summary>Only the type of the null options argument of InvokeMethod.</summary>
    public class InvokeMethodOptions { }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
        }

        internal string Path { get; }

        /// <summary>
        /// Does nothing and never throws, unlike System.Management, which connects here and fails
        /// for a namespace it cannot reach.
        /// </summary>
        public void Connect() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject() { }

        /// <summary>A property's value; a name the object does not have throws ManagementException("Not found").</summary>
        public object this[string propertyName]
        {
            get
            {
                if (!_values.TryGetValue(propertyName, out var value)) throw new ManagementException("Not found");
                return value;
            }
            // A name the object lacks is added here, unlike System.Management, which throws
            // ManagementException for it.
            set { _values[propertyName] = value; }
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        public void Dispose() { }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner) { _owner = owner; }

        public PropertyData this[string propertyName] => new PropertyData(_owner[propertyName]);
    }

    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }

        public object Value { get; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string _namespace;
        private readonly string _className;
        private readonly int _index;

        internal ManagementObject(string ns, string className, int index, JObject instance)
        {
            _namespace = ns;
            _className = className;
            _index = index;
            WmiRepository.Fill(this, WmiRepository.Property(instance, "Properties") as JObject);
        }

        /// <summary>An empty in-parameters object for a method of this instance's class.</summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            FindMethod(methodName);
            return new ManagementBaseObject();
        }

        /// <summary>The out-parameters the repository holds for the method, read when the method is invoked.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // inParameters and options are ignored; the answer depends only on the repository's
            // entry for the method.
            var outParameters = new ManagementBaseObject();
            WmiRepository.Fill(outParameters, FindMethod(methodName));
            return outParameters;
        }

        private JObject FindMethod(string methodName)
        {
            var instances = WmiRepository.FindClass(WmiRepository.Load(), _namespace, _className);
            var instance = instances != null && _index < instances.Count ? instances[_index] as JObject : null;
            var methods = WmiRepository.Property(instance, "Methods") as JObject;
            var method = WmiRepository.Property(methods, methodName) as JObject;
            if (method == null) throw new ManagementException("Not found");
            return method;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { _objects = objects; }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        /// <summary>The instances of the class the query names ("SELECT * FROM Class"); none when the class is absent.</summary>
        public ManagementObjectCollection Get()
        {
            var className = WmiRepository.ClassOfQuery(_query);
            var ns = WmiRepository.NormalizeNamespace(_scope);
            var instances = WmiRepository.FindClass(WmiRepository.Load(), ns, className);
            var objects = new List<ManagementObject>();
            for (var i = 0; instances != null && i < instances.Count; i++)
            {
                objects.Add(new ManagementObject(ns, className, i, instances[i] as JObject));
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose() { }
    }
}
