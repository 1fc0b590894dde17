using System;
using System.IO;
using System.Linq;
using System.Management;
using DockManager;
using DockManager.Dock;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The service's dock detection (DockDetection.DetectDock) on the dock stand-in
    /// (libGetBillboardDevices.so over a copy of stubs/Dock/sample-dock.json) and a copy of the
    /// sample machine file, and the rules it rests on.
    /// </summary>
    public class DockDetectionTests : IDisposable
    {
        private const string DockId = "US2M0A1B2C";
        private readonly string machine = Path.Combine(Machine.Dir, "detection-machine.json");
        private readonly string devices = Path.Combine(Machine.Dir, "detection-dock-devices.json");

        public DockDetectionTests()
        {
            Machine.UseSamples(machine, devices);
            // The firmware lookup on attach goes to this machine, never to the online repository.
            Machine.SetRegistry(Constants.GeneralUserRegistry, Constants.RepositoryLocation, "http://127.0.0.1:9/");
            DockDetection.ActiveDockDevice = null;
            DockDetection.dicVID_PID.Clear();
            // RefreshActiveDock's second MAC lookup runs at once, within the test, not seconds later.
            DockManagerApplication.intervalInsert = 0;
        }

        public void Dispose()
        {
            // The other tests run the service without a dock.
            DockDetection.ActiveDockDevice = null;
            DockDetection.dicVID_PID.Clear();
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Machine.Dir, "machine.json"));
            Registry.LocalMachine.DeleteSubKeyTree(Constants.GeneralUserRegistry, false);
        }

        private static int Published(string cls) =>
            new ManagementObjectSearcher(new ManagementScope(@"\\.\root\Evritra\Dock_Manager"), new ObjectQuery("SELECT * FROM " + cls)).Get().Count;

        /// <summary>DetectDock, then waits for RefreshActiveDock (run in the background) to publish the dock's monitors, its last step.</summary>
        private static void DetectAndRefresh()
        {
            DockManagerProvider.DockDeviceDisplayPort.ClearAllDisplayPortInstance();
            DockDetection.DetectDock();
            Assert.NotNull(DockDetection.ActiveDockDevice);
            Machine.WaitUntil(() => Published("DockDeviceDisplayPort") == 2);
        }

        /// <summary>Edits the machine file: removes the instances matching a device, adds others to Win32_PnPEntity.</summary>
        private void EditMachine(Func<JObject, bool> remove, params JObject[] add)
        {
            Machine.EditFile(machine, text =>
            {
                var json = JObject.Parse(text);
                foreach (var device in json.SelectTokens("$..instances[*]").OfType<JObject>().Where(remove).ToList())
                    device.Remove();
                foreach (var device in add)
                    ((JArray)json["root\\cimv2"]["Win32_PnPEntity"]["instances"]).Add(device);
                return json.ToString();
            });
        }

        private static bool Of40B0Dock(JObject device) =>
            new[] { "VID_17EF", "VID_0BDA", "{6F1D3C2A", "UID4352", "UID4353" }.Any(mark => device.ToString().Contains(mark));

        [Fact]
        public void AttachedDockIsFoundPublishedWithItsDevicesRecordedAndShownToTheWindow()
        {
            var channel = Machine.Receive(new MemoryMappedFileHelper(Machine.ServiceChannelFile));

            DetectAndRefresh();

            var dock = DockDetection.ActiveDockDevice;
            Assert.Equal(DockId, dock.dockDevice.DockId);
            Assert.Equal(DockId, dock.dockDevice.SerialNumber);
            Assert.Equal("VID_17EF&PID_310D", dock.currentDockVIDPID);
            Assert.Equal(1, Published("DockDevice"));
            Assert.Equal(1, Published("DockDeviceUSB"));
            var info = JArray.Parse(File.ReadAllText(DockManagerProvider.DockInfo.FULL_PATH.Replace('\\', '/'))).Single(d => (string)d["DockId"] == DockId);
            Assert.Equal("40B0", (string)info["MachineType"]);
            Assert.Equal("VID_058F", (string)info["USBDevices"].Single()["USB_VID"]);
            Assert.Equal(new[] { "DELL U2720Q", "E24 Monitor" }, info["DisplayDevices"].Select(d => (string)d["MonitorModelName"]).OrderBy(n => n));
            Assert.Contains(CDockIdentifierHelper.GetDocks(), d => d.DockIdentifier == DockId && d.FirmwareVersion == "1.0.15");
            Machine.WaitUntil(() => channel.Any(m => m.code == (int)MemoryMappedFileHelper.ServiceCommand.DOCK_REFRESHED && m.message.Contains(DockId)));
        }

        [Fact]
        public void UnpluggedDockIsReportedGoneAndItsRecordsRevoked()
        {
            DetectAndRefresh();
            var channel = Machine.Receive(new MemoryMappedFileHelper(Machine.ServiceChannelFile));

            EditMachine(Of40B0Dock);
            DockDetection.DockDetectionWhenRemove("VID_17EF&PID_310D");

            Assert.Null(DockDetection.ActiveDockDevice);
            Assert.Empty(DockDetection.lstCurrentDocks);
            Assert.Equal(0, Published("DockDevice") + Published("DockDeviceUSB") + Published("DockDeviceDisplayPort"));
            Machine.WaitUntil(() => channel.Any(m => m.code == (int)MemoryMappedFileHelper.ServiceCommand.DOCK_NOT_FOUND));
        }

        [Fact]
        public void DockMissingFromTheSupportedListIsIgnored()
        {
            // The device file's 40AY dock, attached alone: its billboard is on the machine, dm-supported-docks.json does not list 40AY.
            EditMachine(Of40B0Dock, JObject.FromObject(new
            {
                Name = "USB Billboard Device",
                PNPClass = "USBDevice",
                ClassGuid = "{88bae032-5a81-49f0-bc3d-a4ff138216d6}",
                DeviceID = @"USB\VID_17EF&PID_30A9\1S40AY000US9Z9Y8X7W",
                PNPDeviceID = @"USB\VID_17EF&PID_30A9\1S40AY000US9Z9Y8X7W",
            }));

            DockDetection.DetectDock();

            Assert.Null(DockDetection.ActiveDockDevice);
            Assert.Empty(DockDetection.lstCurrentDocks);
        }

        /// <summary>A detection that fails (a dock network adapter whose HardwareID is one string, which EnumerateUSBLAN's first pass casts to a list) does not stop later ones.</summary>
        [Fact]
        public void FailedDetectionDoesNotStopTheNext()
        {
            EditMachine(_ => false, JObject.FromObject(new
            {
                Name = "Evritra USB-C Dock Ethernet",
                ClassGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}",
                DeviceID = @"USB\VID_17EF&PID_A354\301A40AF5C21",
                HardwareID = @"USB\VID_17EF&PID_A354&REV_3100",
            }));
            DockDetection.DetectDock();
            Assert.Null(DockDetection.ActiveDockDevice);
            EditMachine(device => device.ToString().Contains("PID_A354"));

            DetectAndRefresh();
        }

        /// <summary>
        /// The billboard's answers as the service keeps them: the firmware word printed "X.X.XX"
        /// (four hex digits, leading zeros kept), and a product string "Name - 40XX" split into the
        /// dock's name and machine type (a bare machine type takes its name from dm-supported-docks.json).
        /// </summary>
        [Theory]
        [InlineData("Evritra TB4 Ultra Dock - 40B0", "1.0.15", "Evritra TB4 Ultra Dock")]
        [InlineData("40B0", "0.0.01", "Evritra Thunderbolt 4 Ultra Dock")]
        [InlineData("40B0", "2.A.0F", "Evritra Thunderbolt 4 Ultra Dock")]
        public void BillboardAnswerGivesVersionNameAndMachineType(string productString, string fwVersion, string dockName)
        {
            var json = JObject.Parse(File.ReadAllText(devices));
            json["docks"][0]["MachineType"] = productString;
            json["docks"][0]["FWVersion"] = fwVersion;
            File.WriteAllText(devices, json.ToString());

            DetectAndRefresh();

            var dock = DockDetection.ActiveDockDevice;
            Assert.Equal(fwVersion, dock.dockDevice.FWVersion);
            Assert.Equal("40B0", dock.dockDevice.MachineType);
            Assert.Equal(dockName, dock.dockDeviceName);
        }

        [Theory]
        [InlineData(DockId, "us2m0a1b2c", true)]
        [InlineData(DockId, "US4BA0D0CK", false)]
        [InlineData("", "", false)]
        [InlineData(" ", " ", false)]
        public void DocksAreTheSameWhenTheirDockIdsMatch(string first, string second, bool same)
        {
            DockDetection.DockDeviceInDockDetection Dock(string id) =>
                new DockDetection.DockDeviceInDockDetection { dockDevice = new DockManager.WMI.WMIProvider.DockDevice { DockId = id } };

            Assert.Equal(same, Dock(first).Equals(Dock(second)));
            Assert.Equal(same, Dock(first).dockDevice.Equals(Dock(second).dockDevice));
        }
    }
}
