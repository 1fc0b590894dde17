using System;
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
    }
}
