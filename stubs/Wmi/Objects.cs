// Stand-in for System.Management's objects, scopes, queries and searchers: they read and write the JSON repository file.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        /// <summary>
        /// Only a message is kept; the library's ManagementException also carries an ErrorCode such
        /// as NotFound, which code here cannot test.
        /// </summary>
        public ManagementException(string message) : base(message) { }
    }

    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope() : this(null) { }
        public ManagementScope(string path) : this(path, null) { }
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = Repository.NormalizeNamespace(path);
            // The options are stored but never applied, so Impersonation changes nothing here.
            Options = options ?? new ConnectionOptions();
        }

        /// <summary>The namespace, e.g. root\cimv2.</summary>
        public string Path { get; }
        public ConnectionOptions Options { get; }
        public bool IsConnected { get; private set; }

        /// <summary>Fails like WMI's "Invalid namespace" when the repository does not hold the namespace.</summary>
        public void Connect()
        {
            // Only checks that the repository file holds the namespace; no connection to any
            // machine is made.
            Repository.Read(root => { Repository.RequireNamespace(root, Path); return 0; });
            IsConnected = true;
        }
    }

    public class ManagementQuery
    {
        public ManagementQuery(string query) { QueryString = query; }
        public string QueryString { get; set; }
        public override string ToString() => QueryString;
    }

    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery(string query) : base(query) { }
    }

    public class EventQuery : ManagementQuery
    {
        public EventQuery(string query) : base(query) { }
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery(string query) : base(query) { }
    }

    public class InvokeMethodOptions { }

    public class PropertyData
    {
        private readonly ManagementBaseObject owner;
        internal PropertyData(ManagementBaseObject owner, string name) { this.owner = owner; Name = name; }
        public string Name { get; }
        public object Value { get => owner[Name]; set => owner[Name] = value; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly ManagementBaseObject owner;
        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }
        public int Count => owner.Names.Count(n => !n.StartsWith("__"));
        public PropertyData this[string name] => owner.TryGet(name, out _) ? new PropertyData(owner, owner.Names.First(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) : throw new ManagementException("Not found");
        public IEnumerator<PropertyData> GetEnumerator() => owner.Names.Where(n => !n.StartsWith("__")).Select(n => new PropertyData(owner, n)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A property bag of one class; system properties (__CLASS, __InstanceId, ...) stay out of Properties.</summary>
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Names = new List<string>();
        internal string Namespace;
        internal JObject Stored;   // what the repository held when this was read; identifies it for Put/Get
        internal JObject Types;

        internal ManagementBaseObject(string ns, string className)
        {
            Namespace = ns;
            ClassName = className;
        }

        public string ClassName { get; internal set; }

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        public object this[string propertyName]
        {
            get => GetPropertyValue(propertyName);
            set
            {
                // Any new name becomes a property here; WMI rejects setting a property that the
                // instance's class does not define.
                if (!values.ContainsKey(propertyName)) Names.Add(propertyName);
                values[propertyName] = value;
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            if (!TryGet(propertyName, out var value)) throw new ManagementException("Not found");
            return value;
        }

        internal bool TryGet(string name, out object value) => values.TryGetValue(name, out value);

        internal static ManagementBaseObject FromJson(string ns, string cls, JObject json, JObject types)
        {
            var obj = new ManagementObject(ns, cls) { Stored = json, Types = types };
            obj.Load(json);
            return obj;
        }

        internal void Load(JObject json)
        {
            values.Clear();
            Names.Clear();
            foreach (var p in json.Properties())
            {
                if (p.Name == "__CLASS") continue;
                this[p.Name] = Repository.ToValue(p.Value, Types?[p.Name]?.ToString());
            }
        }

        internal JObject ToJson(bool withClass = true)
        {
            var json = new JObject();
            if (withClass && ClassName != null && (Namespace == null || Stored?["__CLASS"] != null)) json["__CLASS"] = ClassName;
            foreach (var n in Names) json[n] = Repository.ToJson(values[n]);
            return json;
        }

        internal ManagementBaseObject Project(List<string> select)
        {
            var copy = new ManagementObject(Namespace, ClassName) { Stored = Stored, Types = Types };
            foreach (var n in Names.Where(n => n.StartsWith("__") || select.Any(s => string.Equals(s, n, StringComparison.OrdinalIgnoreCase))))
                copy[n] = values[n];
            return copy;
        }

        /// <summary>The object path: \\machine\namespace:Class.Prop="value",... (the repository declares no keys, so every property names it).</summary>
        internal string PathText()
        {
            var keys = Names.Where(n => !n.StartsWith("__") && values[n] != null && !(values[n] is Array) && !(values[n] is ManagementBaseObject))
                            .Select(n => n + "=" + (values[n] is string s ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : Convert.ToString(values[n], Globalization.CultureInfo.InvariantCulture)));
            return $@"\\{Environment.MachineName}\{Namespace}:{ClassName}." + string.Join(",", keys);
        }

        public virtual void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string ns, string className) : base(ns, className) { }

        public override string ToString() => PathText();

        /// <summary>Writes this object's properties over the stored instance's.</summary>
        public void Put()
        {
            var json = ToJson();
            Stored = Repository.Update(root =>
            {
                var stored = Repository.FindStored(root, Namespace, ClassName, Stored);
                // WMI's Put creates the instance when it is missing and returns its path; here a
                // missing instance throws and nothing is returned.
                if (stored == null) throw new ManagementException("Not found");
                foreach (var p in json.Properties()) stored[p.Name] = p.Value;
                return (JObject)stored.DeepClone();
            });
        }

        /// <summary>Reads the stored instance again.</summary>
        public void Get()
        {
            var fresh = Repository.Read(root => Repository.FindStored(root, Namespace, ClassName, Stored));
            if (fresh == null) throw new ManagementException("Not found");
            Stored = fresh;
            Load(fresh);
        }

        /// <summary>
        /// Returns an empty parameter bag for any method name; WMI returns the method's declared
        /// in-parameters and throws for an unknown method.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject(null, "__PARAMETERS");

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var result = new ManagementBaseObject(null, "__PARAMETERS");
            // Only this method is emulated, whatever the class is; WMI would run the method the
            // class defines.
            switch (methodName)
            {
                case "WmiGetMonitorRawEEdidV1Block":
                    // WmiMonitorDescriptorMethods: BlockContent is block BlockId of the monitor's EDID (stored as EdidBlocks: [[bytes], ...]).
                    int block = Convert.ToInt32(inParameters["BlockId"]);
                    var blocks = TryGet("EdidBlocks", out var b) ? b as Array : null;
                    if (blocks == null || block >= blocks.Length) throw new ManagementException("Not found");
                    var content = ((Array)blocks.GetValue(block)).Cast<object>().Select(Convert.ToByte).ToArray();
                    result["BlockType"] = (byte)(block == 0 ? 1 : 2);
                    result["BlockContent"] = content;
                    return result;
                default:
                    throw new ManagementException("Method " + methodName + " not found on " + ClassName);
            }
        }

        /// <summary>The positional form: out parameters come back in args.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            switch (methodName)
            {
                case "GetDeviceProperties":
                    // Win32_PnPEntity.GetDeviceProperties(string[] devicePropertyKeys, out Win32_PnPDeviceProperty[] deviceProperties):
                    // each key is read from a stored property of that name.
                    var keys = args[0] as string[] ?? new string[0];
                    args[1] = keys.Select(key =>
                    {
                        var p = new ManagementBaseObject(Namespace, "Win32_PnPDeviceProperty");
                        p["KeyName"] = key;
                        p["Data"] = TryGet(key, out var data) ? data : null;
                        return p;
                    }).ToArray();
                    return 0u;
                case "Enable":
                case "Disable":
                    // Win32_NetworkAdapter.Enable()/Disable(): a disabled device reports error 22 and no connection.
                    bool enable = methodName == "Enable";
                    this["NetEnabled"] = enable;
                    this["ConfigManagerErrorCode"] = enable ? 0u : 22u;
                    this["NetConnectionStatus"] = (ushort)(enable ? 2 : 0);
                    // Always reports success (0) and works on any class; WMI's Enable and Disable
                    // need administrator rights and return an error code otherwise.
                    Put();
                    return 0u;
                default:
                    throw new ManagementException("Method " + methodName + " not found on " + ClassName);
            }
        }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>path: [\\machine\]namespace:Class</summary>
        public ManagementClass(string path) : base(null, null)
        {
            int colon = path.LastIndexOf(':');
            Namespace = Repository.NormalizeNamespace(colon < 0 ? null : path.Substring(0, colon));
            ClassName = colon < 0 ? path : path.Substring(colon + 1);
        }

        public ManagementObjectCollection GetInstances() =>
            new ManagementObjectCollection(Repository.Read(root =>
            {
                Repository.RequireNamespace(root, Namespace);
                return Repository.Instances(root, Namespace, ClassName);
            }));
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
        public int Count => items.Count;
        public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString)) { }
        public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(), query) { }
        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString)) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope ?? new ManagementScope();
            Query = query;
        }

        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            var wql = Wql.Parse(Query.QueryString);
            return new ManagementObjectCollection(Repository.Read(root =>
            {
                Repository.RequireNamespace(root, Scope.Path);
                return wql.Run(root, Scope.Path);
            }));
        }

        public void Dispose() { }
    }
}
