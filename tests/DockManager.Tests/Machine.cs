using System;
using System.IO;
using System.Linq;
using System.Management;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DockManager.Tests
{
    /// <summary>Tests that point the WMI stand-in at a machine file (one process-wide variable) run one at a time.</summary>
    [CollectionDefinition("Wmi", DisableParallelization = true)]
    public class WmiCollection { }

    internal static class Machine
    {
        public static string ConfigFolder { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "DockManager", "Config");

        private static string last;

        /// <summary>Copies the sample machine (one 40B0 dock attached) to a fresh repository file; unplugged, without the dock's devices.</summary>
        public static string Use(bool dockPlugged = true)
        {
            var json = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-machine.json")));
            if (!dockPlugged)
            {
                foreach (var device in json.SelectTokens("$..instances[*]").OfType<JObject>()
                             .Where(d => d.Properties().Any(p => p.Value.ToString().Contains("VID_17EF") || p.Value.ToString().Contains("VID_0BDA"))).ToList())
                    device.Remove();
            }
            if (last != null) File.Delete(last);
            var file = last = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, json.ToString());
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", file);
            return file;
        }

        public static ManagementObjectCollection Query(string wql) =>
            new ManagementObjectSearcher(new ManagementScope(@"\\.\root\Evritra\Dock_Manager"), new ObjectQuery(wql)).Get();
    }
}
