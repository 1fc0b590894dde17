/*
 * Tests the MAC address clone for a 40AF dock against a per-test copy of a sample WMI machine
 * file, the exe configuration's appSettings and the adapter driver key under HKLM. The constructor
 * copies the sample, points WMI_REPOSITORY at the copy, sets a repository location, clears the
 * policy key, the driver key and the batch file, and turns the clone setting off and the static
 * detection state empty. Tests edit the copy to change adapters or add WMI event instances, then
 * read back NetworkAddress, adapter states and settings. Dispose restores the default machine file
 * and removes the keys and batch file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using DockManager;
using DockManager.Dock;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The MAC address clone of the 40AF dock on a copy of stubs/Wmi/sample-machine-40af.json (its USB
    /// network adapter, the built-in wired and Wi-Fi adapters) and the adapters' driver keys.
    /// </summary>
    public class MacCloneTests : IDisposable
    {
        /// <summary>
        /// Driver key of the dock's network adapter; the clone writes NetworkAddress here and the
        /// undo clears it.
        /// </summary>
        private const string DockKey = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\0014";
        private readonly string machine = Path.Combine(Machine.Dir, "machine-40af.json");
        /// <summary>
        /// Written by the clone and deleted by the undo, next to the test binaries.
        /// </summary>
        private static string Bat => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uninstall.bat");

        public MacCloneTests()
        {
            Machine.Init();
            // The edit ignores the old text, so each test starts from the unmodified sample.
            Machine.EditFile(machine, _ => File.ReadAllText(Path.Combine(Machine.Root, "stubs", "Wmi", "sample-machine-40af.json")));
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", machine);
            Machine.SetRegistry(Constants.GeneralUserRegistry, Constants.RepositoryLocation, "http://127.0.0.1:9/");
            Registry.LocalMachine.DeleteSubKeyTree(Machine.PolicyKey, false);
            // With the key gone, NetworkAddress reads as "" until a clone writes it.
            Registry.LocalMachine.DeleteSubKeyTree(DockKey, false);
            File.Delete(Bat);
            Setting("False");
            DockDetection.ActiveDockDevice = null;
            DockDetection.dicVID_PID.Clear();
        }

        public void Dispose()
        {
            // Static detection flags persist across tests, so they are reset here.
            DockDetection.WatchMediaConnect = false;
            DockDetection.ActiveDockDevice = null;
            DockDetection.dicVID_PID.Clear();
            DockManagerApplication._networkMonitor?.StopMonitoring();
            File.Delete(Bat);
            Registry.LocalMachine.DeleteSubKeyTree(Machine.PolicyKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(Constants.GeneralUserRegistry, false);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Machine.Dir, "machine.json"));
        }

        /// <summary>The settings file's EnableMacAddressClone (without Source/Target/Original); the cached value is forgotten.</summary>
        private static void Setting(string value)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (string key in new[] { "EnableMacAddressClone", "Source", "Target", "Original" })
                configuration.AppSettings.Settings.Remove(key);
            configuration.AppSettings.Settings.Add("EnableMacAddressClone", value);
            configuration.Save();
            // Clearing the cached value makes the next read of MacAddressCloneEnabled consult the
            // file and policy again.
            typeof(DockDetection).GetField("_MacAddressCloneEnabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// Returns null when the key is absent, as Source is after the undo.
        /// </summary>
        private static string Settings(string key) => ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;

        private static void Policy(string value)
        {
            Machine.SetRegistry(Machine.PolicyKey, "MacAddressCloneEnabled", value);
        }

        /// <summary>
        /// Convert.ToString turns a missing key or value into "".
        /// </summary>
        private static string NetworkAddress() => Convert.ToString(Registry.LocalMachine.OpenSubKey(DockKey)?.GetValue("NetworkAddress"));

        /// <summary>
        /// Single throws unless exactly one adapter has the name.
        /// </summary>
        private static bool NetEnabled(string name) =>
            new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE Name = '" + name + "'").Get().Cast<ManagementBaseObject>().Select(a => (bool)a["NetEnabled"]).Single();

        /// <summary>
        /// Appends an active instance to a root\wmi class, creating the class entry if it is
        /// missing; used to add a media disconnect event for an adapter.
        /// </summary>
        private void Add(string cls, string instanceName)
        {
            Machine.EditFile(machine, text =>
            {
                JObject root = JObject.Parse(text);
                JObject ns = (JObject)root["root\\wmi"];
                if (ns[cls] == null) ns[cls] = new JObject { ["instances"] = new JArray() };
                ((JArray)ns[cls]["instances"]).Add(new JObject { ["InstanceName"] = instanceName, ["Active"] = true });
                return root.ToString();
            });
        }

        [Fact]
        public void CommandClonesTheBuiltInMacAndTheDockMediaDisconnectUndoesIt()
        {
            // DeviceInstanceID ties the driver key to the dock's USB device.
            Machine.SetRegistry(DockKey, "DeviceInstanceID", @"USB\VID_17EF&PID_A354\301A40AF5C21");
            // LogSince reads only lines written after this offset.
            long log = Machine.LogLength();
            // Waits out a detection still running from an earlier test.
            Machine.WaitUntil(() => !DockDetection.isDetecting);
            DockDetection.DetectDock();
            Assert.Equal("607D09AF5C21", DockDetection.ActiveDockDevice.dockDevice.DockId);
            // RefreshActiveDock has read the clone setting (off by the settings file).
            Machine.WaitUntil(() => Machine.LogSince(log).Contains("RefreshActiveDock(): 40AF dock serial number is empty"));
            // Nothing is cloned while the setting is off.
            Assert.Equal("", NetworkAddress());

            new TestService().Command(211);

            // After the command, the dock key holds the built-in wired adapter's MAC, that adapter
            // is disabled, Source and Original are saved, and the batch file removes
            // NetworkAddress.
            Assert.Equal("5405DBA01122", NetworkAddress());
            Assert.False(NetEnabled("Intel(R) Ethernet Connection I219-LM"));
            Assert.Equal("Intel(R) Ethernet Connection I219-LM", Settings("Source"));
            Assert.Equal("607D09AF5C21", Settings("Original"));
            Assert.Contains(@"\0014 /v NetworkAddress /f", File.ReadAllText(Bat));

            Add("MSNdis_StatusMediaDisconnect", "Evritra USB-C Dock Ethernet");

            // The undo is complete only when the key is cleared and the batch file is gone.
            Machine.WaitUntil(() => NetworkAddress() == "" && !File.Exists(Bat));
            Assert.True(NetEnabled("Intel(R) Ethernet Connection I219-LM"));
            Assert.Null(Settings("Source"));
            // The setting reads True after the undo, although the constructor wrote False.
            Assert.Equal("True", Settings("EnableMacAddressClone"));
        }

        [Theory]
        [InlineData("YES", "False", true)]
        [InlineData("yes", "False", true)]
        [InlineData("NO", "True", false)]
        [InlineData(null, "True", true)]
        [InlineData(null, "False", false)]
        public void PolicyWinsOverTheSettingsFile(string policy, string setting, bool enabled)
        {
            // Rows: YES in any case enables the clone over False, NO disables it over True, and
            // without a policy the file decides.
            Setting(setting);
            if (policy != null) Policy(policy);

            Assert.Equal(enabled, DockDetection.MacAddressCloneEnabled);
        }

        /// <summary>The built-in adapter whose MAC the dock takes: wired before wireless before Bluetooth, the fastest of its kind.</summary>
        [Theory]
        [InlineData(null, "5405DBA01122")]
        [InlineData("wifi-only", "A4C3F05E7710")]
        [InlineData("faster-wired", "0011223344AA")]
        [InlineData("bluetooth-only", "F4B3010203BB")]
        public void CloneTakesTheMacOfTheChosenBuiltInAdapter(string variant, string mac)
        {
            Machine.EditFile(machine, text =>
            {
                JObject root = JObject.Parse(text);
                JArray adapters = (JArray)root["root\\cimv2"]["Win32_NetworkAdapter"]["instances"];
                // Index 1 holds the wired adapter in the sample. After Remove, index 1 holds
                // whatever followed it, which bluetooth-only then replaces with a Bluetooth
                // adapter.
                JObject wired = (JObject)adapters[1];
                if (variant == "faster-wired")
                    adapters.Add(new JObject(wired.Properties()) { ["Name"] = "Realtek PCIe GbE Family Controller", ["Index"] = 5, ["MACAddress"] = "00:11:22:33:44:AA", ["Speed"] = 2500000000, ["PNPDeviceID"] = @"PCI\VEN_10EC&DEV_8125\01" });
                if (variant == "wifi-only" || variant == "bluetooth-only")
                    wired.Remove();
                if (variant == "bluetooth-only")
                    adapters[1].Replace(new JObject(wired.Properties()) { ["Name"] = "Bluetooth Device (Personal Area Network)", ["Index"] = 6, ["MACAddress"] = "F4:B3:01:02:03:BB", ["PNPDeviceID"] = @"BTH\MS_BTHPAN\7&1" });
                return root.ToString();
            });
            // The YES policy enables the clone regardless of the settings file.
            Policy("YES");
            // Sets the active dock directly, skipping detection.
            DockDetection.ActiveDockDevice = new DockDetection.DockDeviceInDockDetection { dockDevice = new DockManager.WMI.WMIProvider.DockDevice { MachineType = "40AF", DockId = "607D09AF5C21" } };

            string modifiedMac = "";
            // modifiedMac receives the MAC written to the key, without colons, for example
            // 0011223344AA for the faster wired adapter.
            DockDetection.EnableMacAddressClone(ref modifiedMac, 1);

            Assert.Equal(mac, modifiedMac);
            Assert.Equal(mac, NetworkAddress());
        }
    }
}
