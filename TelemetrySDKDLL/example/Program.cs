using System;
using Evritra.Udc.TelemetrySdk;
using TelemetrySDKDLL;

namespace TelemetryExample
{
    /// <summary>
    /// Sends one item through MyTelemetrySDK and says where the SDK wrote it.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            MyTelemetrySDK.SendLogItemEvent(new SItemData
            {
                strSourceComponent = "DockManager",
                strType = args.Length > 0 ? args[0] : "FirmwareCheck",
                strContextData = args.Length > 1 ? args[1] : "{\"result\":\"noupdate\"}",
                strCategory = "Dock"
            });
            Console.WriteLine("Event written to " + EventDataLogging.EventsFile);
        }
    }
}
