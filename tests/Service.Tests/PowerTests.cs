using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using DockManager;
using DockManager.Dock;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    /// <summary>The started service (OnStart) on a machine without a dock: the network monitor and suspend/resume joins.</summary>
    public class StartedService : DockManagerApplication, IDisposable
    {
        internal static readonly string PowerEvents = Path.Combine(Machine.Dir, "power-events");

        public StartedService()
        {
            Machine.Init();
            Environment.SetEnvironmentVariable("POWER_EVENT_FILE", PowerEvents);
            OnStart(null);
        }

        public void Dispose() => OnStop();
    }

    /// <summary>
    /// Network monitor, suspend/resume (the Powrprof stand-in reads POWER_EVENT_FILE) and the dock's
    /// power management around FindDevices.
    /// </summary>
    public class PowerTests : IClassFixture<StartedService>
    {
        [Fact]
        public void NetworkBackRunsTheFirmwareCheck()
        {
            // The monitor pings the name the code fixes; here it is this machine.
            string hosts = File.ReadAllText("/etc/hosts");
            long log = Machine.LogLength();
            try
            {
                File.AppendAllText("/etc/hosts", "127.0.0.1 evritra.com\n");
                DockManagerApplication._networkMonitor.StartMonitoring();

                Machine.WaitUntil(() => Machine.LogSince(log).Contains("FirmwareUpdateCheck(): Current ThreadID"));
                Assert.Contains("NetworkMonitor_NetworkStatusChanged: Network connected: True", Machine.LogSince(log));
            }
            finally
            {
                File.WriteAllText("/etc/hosts", hosts);
                DockManagerApplication._networkMonitor.StopMonitoring();
            }
        }

        [Fact]
        public void SuspendAndResumeReachTheService()
        {
            long log = Machine.LogLength();

            File.AppendAllText(StartedService.PowerEvents, "suspend\nresume\n");

            Machine.WaitUntil(() => Machine.LogSince(log).Contains("PowerResuming: System resumed; detecting the dock."));
            string text = Machine.LogSince(log);
            Assert.True(text.IndexOf("PowerEnteringSuspend: System is suspending") < text.IndexOf("PowerResuming"));
            Machine.WaitUntil(() => Machine.LogSince(log).Substring(text.IndexOf("PowerResuming")).Contains("DetectDock()"));
        }

        /// <summary>
        /// DetectDock's lock: held while a test points the service at the power machine, so that a detection
        /// the started service runs in the background (start, resume) does not toggle the same devices meanwhile.
        /// </summary>
        private static readonly object Detection = typeof(DockDetection).GetField("detect_lock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Runs the test on a machine with power settings for the 40B0 billboard, a 40BA billboard and the 40AF's network adapter.</summary>
        private static void OnPowerMachine(Action test)
        {
            lock (Detection)
            {
                string machine = Path.Combine(Machine.Dir, "power-machine.json");
                Machine.EditFile(machine, _ =>
                {
                    JObject root = JObject.Parse(File.ReadAllText(Path.Combine(Machine.Root, "stubs", "Wmi", "sample-machine.json")));
                    JArray power = (JArray)root["root\\wmi"]["MSPower_DeviceEnable"]["instances"];
                    power.Add(new JObject { ["InstanceName"] = @"USB\VID_17EF&PID_3110\1S40BA000US4BA0D0CK_0", ["Active"] = true, ["Enable"] = true });
                    power.Add(new JObject { ["InstanceName"] = @"USB\VID_17EF&PID_A354\301A40AF5C21_0", ["Active"] = true, ["Enable"] = true });
                    return root.ToString();
                });
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", machine);
                try
                {
                    test();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Machine.Dir, "machine.json"));
                }
            }
        }

        private static bool[] Enabled() =>
            new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM MSPower_DeviceEnable").Get().Cast<ManagementBaseObject>().Select(o => (bool)o["Enable"]).ToArray();

        [Fact]
        public void FindDevicesTurnsTheDocksPowerManagementOffAndBackOn()
        {
            OnPowerMachine(() =>
            {
                long log = Machine.LogLength();

                DockDetection.FindDevicesFromDll("", "");

                string text = Machine.LogSince(log);
                int off = text.IndexOf(@"Changed power management for USB\VID_17EF&PID_310D\1S40B0000US2M0A1B2C_0 to False");
                Assert.True(off >= 0);
                Assert.True(text.IndexOf(@"Changed power management for USB\VID_17EF&PID_310D\1S40B0000US2M0A1B2C_0 to True") > off);
                Assert.All(Enabled(), Assert.True);
            });
        }

        /// <summary>A filter naming one listed dock narrows the toggle to it; anything else toggles every listed dock (not the 40AF).</summary>
        [Theory]
        [InlineData("VID_17EF&PID_310D", 1)]
        [InlineData("", 2)]
        [InlineData("VID_17EF&PID_A354", 2)]
        public void PowerToggleCountsTheDocksDevices(string filter, int count)
        {
            OnPowerMachine(() =>
            {
                Assert.True(DockDetection.ChangePowerManagement(filter, false, out int changed));
                Assert.Equal(count, changed);
                Assert.Equal(count, Enabled().Count(e => !e));

                Assert.False(DockDetection.ChangePowerManagement(filter, false, out int again));
                Assert.Equal(count, again);

                Assert.True(DockDetection.ChangePowerManagement(filter, true, out _));
                Assert.All(Enabled(), Assert.True);
            });
        }
    }
}
