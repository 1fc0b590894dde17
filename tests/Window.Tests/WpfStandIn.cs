using System;
using System.IO;
using System.Reflection;

namespace Window.Tests
{
    /// <summary>
    /// Mono has no WPF: the WPF types the window's view models and channel handler hold are taken
    /// from the stand-in Stubs.Wpf.dll beside the tests. Call Use() before a test touches them.
    /// </summary>
    internal static class WpfStandIn
    {
        static WpfStandIn()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string name = new AssemblyName(e.Name).Name;
                return name == "PresentationCore" || name == "PresentationFramework"
                    ? Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(WpfStandIn).Assembly.Location), "Stubs.Wpf.dll"))
                    : null;
            };
        }

        public static void Use()
        {
        }
    }
}
