// Stand-in for System.Windows.ResourceDictionary (PresentationFramework): resources by key, as Application.Resources holds them.
using System.Collections.Generic;

namespace System.Windows
{
    public class ResourceDictionary
    {
        private readonly Dictionary<object, object> resources = new Dictionary<object, object>();

        public object this[object key]
        {
            get { return resources.TryGetValue(key, out object value) ? value : null; }
            set { resources[key] = value; }
        }
    }
}
