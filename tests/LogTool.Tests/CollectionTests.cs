/*
 * Exercises the dock log tool both end to end and one method at a time: zipping dumps, monitor
 * details and reports, reading a long DisplayLink monitor listing, reading hub and audio versions,
 * capturing long process output, finishing a download and detecting a dock again. The tool is
 * steered through process-wide state: PATH puts the host executables under stubs first,
 * WMI_REPOSITORY names a JSON file the tool reads as its WMI data, and environment variables, the
 * current directory and static properties set by one test stay set for the next, so each test sets
 * what it relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using DockManager;
using DockManager.Dock;
using DockManager.Firmware;
using Xunit;

namespace LogTool.Tests
{
    public class CollectionTests
    {
        [Fact]
        public void Main_leaves_a_zip_of_the_dumps_monitor_details_and_reports()
        {
            // Climbs four folders up from the test output folder to reach the folder that holds
            // stubs.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            // Prepended rather than appended, so these System32 executables are found before the
            // machine's own.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "LogToolHosts", "System32") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var wmi = Path.Combine(LogTool.FreshDir(), "repository.json");
            File.Copy(Path.Combine(root, "stubs", "Wmi", "sample-machine.json"), wmi);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", wmi);
            // Clears monitors collected by earlier tests, so MonitorInfo.txt reflects only
            // sample-machine.json.
            LogTool.ClearMonitors();

            // The string array is wrapped in an object array so it reaches Main as its single args
            // parameter, with "40B0" as the dock type.
            LogTool.Call("Main", new object[] { new[] { "40B0" } });

            // Exactly one logs_*.zip may exist in the output folder; a second one left behind
            // would fail this.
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

        // The DisplayLink tool's monitor listing (40AF) reaches its dump file while the tool runs,
        // also when it is longer than the pipe holds.
        [Fact]
        public void GetDumpFile_takes_a_long_40AF_monitor_listing()
        {
            var displays = Path.Combine(LogTool.FreshDir(), "displays.txt");
            // Writes 1000 lines such as "E24 Monitor|LEN61F5|V90A0001|2021", the last one with
            // serial V90A1000.
            File.WriteAllLines(displays, Enumerable.Range(1, 1000).Select(i => $"E24 Monitor|LEN61F5|V90A{i:D4}|2021"));
            Environment.SetEnvironmentVariable("DOCK_DISPLAYS_FILE", displays);

            // Runs on a task so that a tool that never finishes fails the two-minute wait instead
            // of hanging the test run.
            var run = Task.Run(() => LogTool.Call("GetDumpFile", "40AF", AppDomain.CurrentDomain.BaseDirectory));

            var done = run.Wait(TimeSpan.FromMinutes(2));
            // Cleared before the assertions, so a failure does not leave the listing in place for
            // later tests.
            Environment.SetEnvironmentVariable("DOCK_DISPLAYS_FILE", null);
            Assert.True(done);
            // Only the last serial is checked: its presence shows the whole listing was read, not
            // just what fit before the tool blocked.
            Assert.Contains("Serial: V90A1000", File.ReadAllText(Path.Combine(LogTool.TempPath, "40AF_dumpFile.txt")));
        }

        // A dock read through its hub (40AV, no local package): the hub's revision from WMI and its audio
        // codec's version from GetUSBAudioFWVersion.exe, which the tool runs from its working folder.
        [Fact]
        public void GetDockFWVersions_reads_the_hub_and_audio_versions_of_a_hub_dock()
        {
            var wmi = Path.Combine(LogTool.FreshDir(), "repository.json");
            // One PnP entity whose HardwareID carries REV_5010; the expected hub version 5010 is
            // read from that REV part.
            File.WriteAllText(wmi, "{ \"root\\\\cimv2\": { \"Win32_PnPEntity\": { \"instances\": [ { \"DeviceID\": \"USB\\\\VID_17EF&PID_1234\\\\5&1A2B\", \"HardwareID\": [ \"USB\\\\VID_17EF&PID_1234&REV_5010\" ] } ] } } }");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", wmi);
            // GetUSBAudioFWVersion.exe is taken from the working folder, so it must be the test
            // output folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // DockType is a static property of the tool's App type, set through reflection before
            // the call.
            LogTool.Tool.GetType("LogToolForDock_NoUI.App").GetProperty("DockType").SetValue(null, "40AV");

            var versions = (Dictionary<string, string>)LogTool.Call("GetDockFWVersions", "40AV", LogTool.FreshDir(), LogTool.FreshDir());

            Assert.Equal("5010", versions["USB hub version"]);
            Assert.Equal("0.2.15", versions["Audio FW version"]);
        }

        // A tool that writes more than a pipe holds before it ends.
        [Fact]
        public void ProccessFirmware_returns_a_long_output_in_full()
        {
            // seq prints 1 to 20000, one per line, more output than a pipe buffer holds before the
            // process ends.
            var run = Task.Run(() => GetProcessInfo.ProccessFirmware("/usr/bin/seq", "20000", 60000, "GenerateDockDevice()"));

            Assert.True(run.Wait(20000));
            // Ending in "\n20000\n" shows the last line arrived and nothing was cut off.
            Assert.EndsWith("\n20000\n", run.Result);
        }

        // The installer's download ends through its completed event, which ends the progress.
        [Fact]
        public async Task DownloadFileAsync_raises_the_completed_event_of_the_installer()
        {
            var dir = LogTool.FreshDir();
            File.WriteAllText(Path.Combine(dir, "fw.exe"), "installer");
            // Set to true first, so the assertion after the download shows the completed event
            // turned it off.
            FWDownload.enableDownloadProgress = true;

            // The source is a file URI built from a local path, and the target's "copy" folder
            // does not exist yet.
            Assert.True(await FWDownload.DownloadFileAsync(new Uri(Path.Combine(dir, "fw.exe")).AbsoluteUri, Path.Combine(dir, "copy", "fw.exe")));
            Assert.False(FWDownload.enableDownloadProgress);
        }

        // A pass that fails on WMI does not keep the next from finding a USB LAN dock (40AF).
        [Fact]
        public void DetectDock_detects_again_after_a_failed_pass()
        {
            var wmi = Path.Combine(LogTool.FreshDir(), "repository.json");
            // Text that is not JSON makes this first detection pass fail on WMI.
            File.WriteAllText(wmi, "not json");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", wmi);
            DockDetection.DetectDock();
            // One LAN entity with PID_A354; the second pass must turn it into the 40AF dock.
            File.WriteAllText(wmi, "{ \"root\\\\cimv2\": { \"Win32_PnPEntity\": { \"instances\": [ { \"Name\": \"LAN\", \"ClassGuid\": \"{4d36e972-e325-11ce-bfc1-08002be10318}\", \"DeviceID\": \"USB\\\\VID_17EF&PID_A354\\\\1\", \"HardwareID\": [ \"USB\\\\VID_17EF&PID_A354&REV_0100\" ] } ] } } }");

            DockDetection.DetectDock();

            // The null-conditional makes "no active dock" fail the assertion with null instead of
            // throwing.
            Assert.Equal("40AF", DockDetection.ActiveDockDevice?.dockDevice.MachineType);
        }
    }
}
