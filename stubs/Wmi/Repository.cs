// Stand-in for the WMI repository (CIM store) of this machine: one JSON file, namespace -> class -> { types, instances }.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// File layout: { "root\\cimv2": { "Win32_PnPEntity": { "types": { "Prop": "uint16" }, "instances": [ { ... } ] } } }.
    /// Names compare without case. Instances published by a provider carry __ProcessId and __InstanceId
    /// and count only while that process runs, as provider instances do.
    /// </summary>
    internal static class Repository
    {
        public const string DefaultNamespace = @"root\cimv2";

        public static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
                return string.IsNullOrWhiteSpace(path)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "wmi-repository", "repository.json")
                    : path;
            }
        }

        /// <summary>"\\.\ROOT\WMI", "root/wmi", null -> "root\wmi" / "root\cimv2".</summary>
        public static string NormalizeNamespace(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return DefaultNamespace;
            path = path.Replace('/', '\\');
            // A leading \\server part is cut off together with the server name, so a path that
            // names any machine reads this machine's file; WMI instead connects to the named
            // server.
            if (path.StartsWith(@"\\"))
            {
                int next = path.IndexOf('\\', 2);
                path = next < 0 ? "" : path.Substring(next + 1);
            }
            return path.Trim('\\');
        }

        // The file is named once per operation: WMI_REPOSITORY may change meanwhile.
        public static T Read<T>(Func<JObject, T> read)
        {
            var path = FilePath;
            return Locked(path, () => read(Load(path)));
        }

        public static T Update<T>(Func<JObject, T> change)
        {
            var path = FilePath;
            return Locked(path, () =>
            {
                var root = Load(path);
                var result = change(root);
                // Locked has made the folder for the lock file beside this one.
                File.WriteAllText(path, root.ToString(Formatting.Indented));
                return result;
            });
        }

        private static JObject Load(string path)
        {
            if (!File.Exists(path)) return new JObject();
            var text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            JObject root;
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                root = JObject.Load(reader);
            // Instances of providers that are no longer running are gone.
            foreach (var cls in root.Properties().Select(p => p.Value).OfType<JObject>().SelectMany(ns => ns.Properties()).Select(p => p.Value).OfType<JObject>())
            {
                if (cls["instances"] is JArray list)
                    foreach (var dead in list.OfType<JObject>().Where(i => !ProviderAlive(i)).ToList())
                        dead.Remove();
            }
            return root;
        }

        private static bool ProviderAlive(JObject instance)
        {
            var pid = instance["__ProcessId"];
            if (pid == null || pid.Type != JTokenType.Integer) return true;
            if ((int)pid == Process.GetCurrentProcess().Id) return true;
            try { return !Process.GetProcessById((int)pid).HasExited; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>Cross-process lock: a lock file created exclusively beside the repository.</summary>
        private static T Locked<T>(string path, Func<T> action)
        {
            var lockPath = path + ".lock";
            var dir = Path.GetDirectoryName(Path.GetFullPath(lockPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var started = DateTime.UtcNow;
            FileStream held = null;
            while (held == null)
            {
                try
                {
                    held = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow - started > TimeSpan.FromSeconds(10))
                    {
                        // A holder that died leaves its lock file behind.
                        try { File.Delete(lockPath); } catch (IOException) { }
                        started = DateTime.UtcNow;
                    }
                    Thread.Sleep(10);
                }
            }
            try
            {
                return action();
            }
            finally
            {
                held.Dispose();
                File.Delete(lockPath);
            }
        }

        public static JProperty Find(JObject parent, string name) =>
            parent.Properties().FirstOrDefault(p => string.Equals(NormalizeNamespace(p.Name), NormalizeNamespace(name), StringComparison.OrdinalIgnoreCase));

        /// <summary>Fails like WMI's "Invalid namespace" when the repository does not hold the namespace.</summary>
        public static void RequireNamespace(JObject root, string ns)
        {
            if (!Exists(root, ns)) throw new ManagementException("Invalid namespace " + ns);
        }

        /// <summary>root\cimv2 and root\wmi exist on every machine; other namespaces once something created them.</summary>
        public static bool Exists(JObject root, string ns) =>
            Namespace(root, ns) != null || new[] { DefaultNamespace, @"root\wmi" }.Contains(NormalizeNamespace(ns), StringComparer.OrdinalIgnoreCase);

        public static JObject Namespace(JObject root, string ns) => Find(root, NormalizeNamespace(ns))?.Value as JObject;

        public static JObject Class(JObject root, string ns, string cls, bool create = false)
        {
            ns = NormalizeNamespace(ns);
            var nsObj = Namespace(root, ns);
            if (nsObj == null)
            {
                if (!create) return null;
                root[ns] = nsObj = new JObject();
            }
            var clsObj = Find(nsObj, cls)?.Value as JObject;
            if (clsObj == null && create)
            {
                nsObj[cls] = clsObj = new JObject();
            }
            if (clsObj != null && create && !(clsObj["instances"] is JArray))
            {
                clsObj["instances"] = new JArray();
            }
            return clsObj;
        }

        /// <summary>All instances of one class (or of every class when cls is null) in a namespace.</summary>
        public static List<ManagementBaseObject> Instances(JObject root, string ns, string cls)
        {
            ns = NormalizeNamespace(ns);
            var result = new List<ManagementBaseObject>();
            var nsObj = Namespace(root, ns);
            if (nsObj == null) return result;
            foreach (var prop in nsObj.Properties())
            {
                // Only instances stored under this exact class name are listed. A WMI query on a
                // class also returns instances of its subclasses, but this stub keeps no class
                // hierarchy, so it never does.
                if (cls != null && !string.Equals(prop.Name, cls, StringComparison.OrdinalIgnoreCase)) continue;
                var clsObj = prop.Value as JObject;
                var types = clsObj?["types"] as JObject;
                if (clsObj?["instances"] is JArray list)
                    foreach (var inst in list.OfType<JObject>())
                        result.Add(ManagementBaseObject.FromJson(ns, prop.Name, inst, types));
            }
            return result;
        }

        /// <summary>Same content (system properties included) means the same stored instance.</summary>
        public static string Canonical(JToken token) => token.ToString(Formatting.None);

        public static JObject FindStored(JObject root, string ns, string cls, JObject original)
        {
            var list = Class(root, ns, cls)?["instances"] as JArray;
            if (list == null || original == null) return null;
            var id = original["__InstanceId"]?.ToString();
            if (id != null) return list.OfType<JObject>().FirstOrDefault(i => i["__InstanceId"]?.ToString() == id);
            var key = Canonical(original);
            return list.OfType<JObject>().FirstOrDefault(i => Canonical(i) == key);
        }

        public static object ToValue(JToken token, string type)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token is JObject obj) return ManagementBaseObject.FromJson(null, obj["__CLASS"]?.ToString(), obj, null);
            if (token is JArray arr)
            {
                var elementType = type != null && type.EndsWith("[]") ? type.Substring(0, type.Length - 2) : null;
                var items = arr.Select(t => ToValue(t, elementType)).ToList();
                Type clr = elementType != null ? ClrType(elementType) : null;
                if (clr == null)
                {
                    var kinds = items.Where(i => i != null).Select(i => i is ManagementBaseObject ? typeof(ManagementBaseObject) : i.GetType()).Distinct().ToList();
                    clr = kinds.Count == 1 ? kinds[0] : typeof(object);
                }
                var typed = Array.CreateInstance(clr, items.Count);
                for (int i = 0; i < items.Count; i++) typed.SetValue(items[i], i);
                return typed;
            }
            var value = ((JValue)token).Value;
            var target = ClrType(type);
            if (target != null && value != null) return Convert.ChangeType(value, target, Globalization.CultureInfo.InvariantCulture);
            if (value is long l && l >= int.MinValue && l <= int.MaxValue) return (int)l;
            if (value is DateTime d) return token.ToString();
            return value;
        }

        public static Type ClrType(string type)
        {
            switch (type?.ToLowerInvariant())
            {
                case "uint8": return typeof(byte);
                case "sint8": return typeof(sbyte);
                case "uint16": return typeof(ushort);
                case "sint16": return typeof(short);
                case "uint32": return typeof(uint);
                case "sint32": return typeof(int);
                case "uint64": return typeof(ulong);
                case "sint64": return typeof(long);
                case "real32": return typeof(float);
                case "real64": return typeof(double);
                case "boolean": return typeof(bool);
                case "string": case "datetime": return typeof(string);
                default: return null;
            }
        }

        public static JToken ToJson(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case ManagementBaseObject mbo: return mbo.ToJson();
                case string s: return new JValue(s);
                case Array array: return new JArray(array.Cast<object>().Select(ToJson));
                case Instrumentation.Instance inst: return Instrumentation.Instrumentation.ToJson(inst, null);
                default: return JToken.FromObject(value);
            }
        }
    }
}
