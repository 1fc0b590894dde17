using System.Management.Instrumentation;

// The WMI namespace the provider's classes are published in; the service and the window read it.
[assembly: Instrumented(@"root\Evritra\Dock_Manager")]
