// The controls and the About page name these namespaces in their usings; nothing they use lives
// there, so each holds only this marker for the using to resolve.
namespace StatusAPI
{
    internal static class NamespaceMarker { }
}

namespace DockManger.Mvvm
{
    internal static class NamespaceMarker { }
}

namespace DockManger.Mvvm.ViewModel
{
    internal static class NamespaceMarker { }
}

namespace DockManger.Mvvm.Message
{
    internal static class NamespaceMarker { }
}

namespace DockManger.Utility
{
    internal static class NamespaceMarker { }
}

namespace DockManger.Utilitys
{
    internal static class NamespaceMarker { }
}

namespace DockManger.ProxyDll
{
    internal static class NamespaceMarker { }
}
