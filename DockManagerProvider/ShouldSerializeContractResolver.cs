/*
 * Json.NET contract resolver for both JSON stores that leaves out any property named Published, so
 * it is neither written nor read back.
 */
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System.Reflection;

namespace DockManagerProvider
{
    internal class ShouldSerializeContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            if (property.PropertyName == "Published")
                property.Ignored = true;

            return property;
        }

        /// <summary>
        /// One shared instance lets Json.NET reuse its cached contracts.
        /// </summary>
        public static ShouldSerializeContractResolver Instance { get; } = new ShouldSerializeContractResolver();
    }
}
