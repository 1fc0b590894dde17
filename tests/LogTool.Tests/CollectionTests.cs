using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace LogTool.Tests
{
    public class CollectionTests
    {
        [Fact]
        public void Main_leaves_a_zip_of_the_dumps_monitor_details_and_reports()
        {
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "LogToolHosts", "System32") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var wmi = Path.Combine(LogTool.FreshDir(), "repository.json");
            File.Copy(Path.Combine(root, "stubs", "Wmi", "sample-machine.json"), wmi);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", wmi);
            LogTool.ClearMonitors();

            LogTool.Call("Main", new object[] { new[] { "40B0" } });

            var zip = Assert.Single(Directory.GetFiles(LogTool.OutputPath, "logs_*.zip"));
            using (var archive = ZipFile.OpenRead(zip))
            {
                var names = archive.Entries.Select(e => e.FullName).ToList();
                foreach (var name in new[] { "40B0_dumpFile.txt", "40B0_dumpFile2.txt", "MonitorInfo.txt", "DxDiag.txt", "systemInfo.txt", "usb_hub_firmware.log" })
                    Assert.Contains(name, names);
                using (var reader = new StreamReader(archive.GetEntry("MonitorInfo.txt").Open()))
                    Assert.Contains("\"SerialNumber\":\"V90A1234\"", reader.ReadToEnd());
            }
        }

        // A dock read through its hub (40AV, no local package): the hub's revision from WMI and its audio
        // codec's version from GetUSBAudioFWVersion.exe, which the tool runs from its working folder.
        [Fact]
        public void GetDockFWVersions_reads_the_hub_and_audio_versions_of_a_hub_dock()
        {
            var wmi = Path.Combine(LogTool.FreshDir(), "repository.json");
            File.WriteAllText(wmi, "{ \"root\\\\cimv2\": { \"Win32_PnPEntity\": { \"instances\": [ { \"DeviceID\": \"USB\\\\VID_17EF&PID_1234\\\\5&1A2B\", \"HardwareID\": [ \"USB\\\\VID_17EF&PID_1234&REV_5010\" ] } ] } } }");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", wmi);
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            LogTool.Tool.GetType("LogToolForDock_NoUI.App").GetProperty("DockType").SetValue(null, "40AV");

            var versions = (Dictionary<string, string>)LogTool.Call("GetDockFWVersions", "40AV", LogTool.FreshDir(), LogTool.FreshDir());

            Assert.Equal("5010", versions["USB hub version"]);
            Assert.Equal("0.2.15", versions["Audio FW version"]);
        }
    }
}
