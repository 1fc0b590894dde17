// Stand-in for System.Management.Instrumentation (WMI provider extensions): published objects become instances in the JSON repository file.
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace System.Management.Instrumentation
{
    /// <summary>Names the WMI namespace an assembly's classes are published in (root\default when absent).</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class InstrumentedAttribute : Attribute
    {
        public InstrumentedAttribute() : this(null) { }
        public InstrumentedAttribute(string namespaceName) { NamespaceName = namespaceName; }
        public string NamespaceName { get; }
    }

    /// <summary>Keeps a member out of the published class.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
    public class IgnoreMemberAttribute : Attribute { }

    /// <summary>Base of classes whose objects are published as WMI instances.</summary>
    public abstract class Instance
    {
        [IgnoreMember]
        public bool Published
        {
            get => Instrumentation.IsPublished(this);
            set { if (value) Instrumentation.Publish(this); else Instrumentation.Revoke(this); }
        }
    }

    /// <summary>Registers the assembly's classes in the repository when the assembly is installed (installutil).</summary>
    public class DefaultManagementProjectInstaller : Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            Instrumentation.RegisterAssembly(GetType().Assembly);
        }
    }

    public static class Instrumentation
    {
        private static readonly ConditionalWeakTable<object, string> ids = new ConditionalWeakTable<object, string>();

        internal static bool IsPublished(object instance) => ids.TryGetValue(instance, out _);

        internal static string NamespaceOf(Assembly assembly) =>
            Repository.NormalizeNamespace(assembly.GetCustomAttribute<InstrumentedAttribute>()?.NamespaceName ?? @"root\default");

        /// <summary>
        /// Only public classes deriving from Instance count; the library also publishes classes
        /// marked with InstrumentationClassAttribute, which this stub lacks.
        /// </summary>
        private static IEnumerable<Type> Classes(Assembly assembly) =>
            assembly.GetTypes().Where(t => t.IsPublic && typeof(Instance).IsAssignableFrom(t));

        private static IEnumerable<MemberInfo> Members(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0).Cast<MemberInfo>()
                .Concat(type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                .Where(m => m.GetCustomAttribute<IgnoreMemberAttribute>(true) == null && m.Name != nameof(Instance.Published));

        private static Type TypeOf(MemberInfo m) => m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType;

        private static object ValueOf(MemberInfo m, object o) => m is PropertyInfo p ? p.GetValue(o) : ((FieldInfo)m).GetValue(o);

        private static string CimType(Type t)
        {
            if (t.IsArray) return CimType(t.GetElementType()) + "[]";
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(bool)) return "boolean";
            if (t == typeof(byte)) return "uint8";
            if (t == typeof(sbyte)) return "sint8";
            if (t == typeof(ushort)) return "uint16";
            if (t == typeof(short)) return "sint16";
            if (t == typeof(uint)) return "uint32";
            if (t == typeof(int)) return "sint32";
            if (t == typeof(ulong)) return "uint64";
            if (t == typeof(long)) return "sint64";
            if (t == typeof(float)) return "real32";
            if (t == typeof(double)) return "real64";
            if (t == typeof(string)) return "string";
            // DateTime, TimeSpan, char and any other unlisted type all become object here, where
            // the library maps DateTime to the CIM datetime type.
            return "object";
        }

        /// <summary>True when every published class of the assembly is defined in its namespace.</summary>
        public static bool IsAssemblyRegistered(Assembly assemblyToRegister)
        {
            return Repository.Read(root => Registered(root, assemblyToRegister));
        }

        /// <summary>Defines the assembly's classes (with their property types) in its namespace.</summary>
        public static void RegisterAssembly(Assembly assemblyToRegister)
        {
            Repository.Update(root =>
            {
                Define(root, assemblyToRegister);
                return 0;
            });
        }

        private static bool Registered(JObject root, Assembly assembly)
        {
            var ns = NamespaceOf(assembly);
            return Classes(assembly).All(t => Repository.Class(root, ns, t.Name) != null);
        }

        private static void Define(JObject root, Assembly assembly)
        {
            var ns = NamespaceOf(assembly);
            foreach (var type in Classes(assembly))
            {
                var cls = Repository.Class(root, ns, type.Name, create: true);
                cls["types"] = new JObject(Members(type).Select(m => new JProperty(m.Name, CimType(TypeOf(m)))));
            }
        }

        internal static JObject ToJson(object instance, string id)
        {
            var json = new JObject();
            if (id == null) json["__CLASS"] = instance.GetType().Name;
            foreach (var m in Members(instance.GetType()))
                json[m.Name] = Repository.ToJson(ValueOf(m, instance));
            if (id != null)
            {
                json["__InstanceId"] = id;
                // These are this stub's own markers; WMI instances carry no such system properties
                // (theirs include __PATH and __RELPATH).
                json["__ProcessId"] = Process.GetCurrentProcess().Id;
            }
            return json;
        }

        /// <summary>Makes the object an instance in the repository, or writes its current values over the one published before.</summary>
        public static void Publish(object instanceData)
        {
            var assembly = instanceData.GetType().Assembly;
            var id = ids.GetValue(instanceData, _ => Guid.NewGuid().ToString());
            var json = ToJson(instanceData, id);
            var ns = NamespaceOf(assembly);
            Repository.Update(root =>
            {
                if (!Registered(root, assembly)) Define(root, assembly);
                var list = (JArray)Repository.Class(root, ns, instanceData.GetType().Name, create: true)["instances"];
                var old = list.OfType<JObject>().FirstOrDefault(i => i["__InstanceId"]?.ToString() == id);
                if (old != null) old.Replace(json); else list.Add(json);
                return 0;
            });
        }

        /// <summary>Removes the object's instance from the repository.</summary>
        public static void Revoke(object instanceData)
        {
            if (!ids.TryGetValue(instanceData, out var id)) return;
            ids.Remove(instanceData);
            var ns = NamespaceOf(instanceData.GetType().Assembly);
            Repository.Update(root =>
            {
                var list = Repository.Class(root, ns, instanceData.GetType().Name)?["instances"] as JArray;
                list?.OfType<JObject>().Where(i => i["__InstanceId"]?.ToString() == id).ToList().ForEach(i => i.Remove());
                return 0;
            });
        }
    }
}
