/*
 * Exercises the dock provider on a sample machine: each test adds, edits or clears dock, device
 * and update records, then checks what a WQL query over the published instances returns and what
 * the JSON files at DockInfo.FULL_PATH and History.FULL_PATH hold. xUnit builds a new
 * ProviderTests for every test, so the constructor's reset runs before each one. The "Wmi"
 * collection keeps these tests from running in parallel with SchedulerFlagTests, which drives the
 * same Machine setup. Some tests clear the published instances on purpose, to prove that the
 * provider rebuilds them from its files alone.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management;
using DockManagerProvider;
using Newtonsoft.Json.Linq;
using Xunit;
using History = DockManagerProvider.DockManager;

namespace DockManager.Tests
{
    [Collection("Wmi")]
    public class ProviderTests
    {
        private const string Dock = "US2M0A1B2C";
        private const string Mac = "9C:EB:E8:5A:01:23";

        /// <summary>A freshly installed provider on the sample machine, with no records yet.</summary>
        public ProviderTests()
        {
            // Instances are cleared and both record files deleted before the two loads below, so
            // the loads find no stored records and every test starts from nothing.
            Machine.Use();
            new InstanceInstaller().Install(new Hashtable());
            DockInfo.ClearAllDockInfoInstances();
            DockDeviceUSB.ClearAllUSBInstance();
            DockDeviceDisplayPort.ClearAllDisplayPortInstance();
            File.Delete(DockInfo.FULL_PATH);
            File.Delete(History.FULL_PATH);
            DockInfo.GetDeviceInfos();
            History.GetUpdateHistory();
        }

        private static void AddDock() =>
            DockDevice.AddDockDeviceInstance(new DockDevice("40B0", "SN40B0", "1.0.1", Mac, Dock, "1.0.2"));

        [Fact]
        public void AddDockDeviceInstance_PublishesTheDockAndWritesDockInfo()
        {
            AddDock();

            // The constructor's first argument is the machine type and its third the firmware
            // version, as the asserted MachineType 40B0 and FWVersion 1.0.1 show. One add reaches
            // both the published DockDevice and the DockInfo file.
            var dock = Machine.Query($"SELECT * FROM DockDevice WHERE DockId = '{Dock}'").Cast<ManagementObject>().Single();
            Assert.Equal("1.0.1", dock["FWVersion"]);
            var info = JArray.Parse(File.ReadAllText(DockInfo.FULL_PATH)).Single();
            Assert.Equal(Dock, (string)info["DockId"]);
            Assert.Equal("40B0", (string)info["MachineType"]);
            Assert.Equal(1, Machine.Query("SELECT * FROM DockInfo").Count);
        }

        [Fact]
        public void EditsAndDevices_AreKeptInDockInfoAndGetDeviceInfosReadsThemBack()
        {
            AddDock();
            DockDevice.EditDockDeviceInstance(Dock, lastUpdateOn: "2026-12-01", latestFirmwareFlag: true, fWVersion: "1.0.2");
            DockDeviceUSB.AddUSBInstance("usb-1", new DockDeviceUSB("VID_17EF", "PID_30B4", "Evritra", "HIDClass", "SN40B0", Mac, Dock));
            DockDeviceDisplayPort.AddDisplayPortInstance(new DockDeviceDisplayPort("Monitor", "Maker", @"DISPLAY\MON1234\5&1", "0,255", "SN40B0", Mac, Dock));

            // Clearing DockInfo also removes the DockDevice instance, as the next two asserts
            // check, so whatever GetDeviceInfos brings back can only come from the DockInfo file.
            DockInfo.ClearAllDockInfoInstances();
            Assert.Equal(0, Machine.Query("SELECT * FROM DockInfo").Count);
            Assert.Equal(0, Machine.Query("SELECT * FROM DockDevice").Count);

            DockInfo.GetDeviceInfos();
            var info = Machine.Query($"SELECT * FROM DockInfo WHERE DockId = '{Dock}'").Cast<ManagementObject>().Single();
            // FWVersion is 1.0.2 from the edit, not the 1.0.1 the dock was added with, and
            // LastUpdateOn comes back as the same text that was passed to the edit.
            Assert.Equal("1.0.2", info["FWVersion"]);
            Assert.Equal("2026-12-01", info["LastUpdateOn"]);
            Assert.Equal(true, info["LatestFirmwareFlag"]);
            // Devices come back inside the DockInfo instance as arrays of embedded objects, one
            // element per added USB or display device.
            Assert.Equal("PID_30B4", ((ManagementBaseObject[])info["USBDevices"]).Single()["USB_PID"]);
            Assert.Equal(@"DISPLAY\MON1234\5&1", ((ManagementBaseObject[])info["DisplayDevices"]).Single()["DeviceID"]);

            // The next run reports the same devices again: DockInfo keeps one of each.
            DockDeviceUSB.ClearAllUSBInstance();
            DockDeviceDisplayPort.ClearAllDisplayPortInstance();
            AddDock();
            DockDeviceUSB.AddUSBInstance("usb-1", new DockDeviceUSB("VID_17EF", "PID_30B4", "Evritra", "HIDClass", "SN40B0", Mac, Dock));
            DockDeviceDisplayPort.AddDisplayPortInstance(new DockDeviceDisplayPort("Monitor", "Maker", @"DISPLAY\MON1234\5&1", "0,255", "SN40B0", Mac, Dock));
            var stored = JArray.Parse(File.ReadAllText(DockInfo.FULL_PATH)).Single();
            Assert.Single(stored["USBDevices"]);
            Assert.Single(stored["DisplayDevices"]);
        }

        [Fact]
        public void AddDockManagerInstance_PublishesTheUpdateAndGetUpdateHistoryReadsItBack()
        {
            History.AddDockManagerInstance(new History("2026-12-01 10:00:00Z", "1.0.1", "1.0.2", "Success", Dock, "40B0", "SN40B0", Mac, "0"));
            // The window's query: any of DockId, MACAddress or SerialNumber names the dock.
            var windowQuery = string.Format("SELECT * FROM DockManager WHERE DockId='{0}' OR MACAddress='{0}' OR SerialNumber='{0}'", Mac);
            // The record's MACAddress equals the single value placed in all three clauses, so
            // exactly one entry matches.
            Assert.Equal("1.0.2", Machine.Query(windowQuery).Cast<ManagementBaseObject>().Single().GetPropertyValue("NewVersion"));

            // Another run of the provider: the published entry left with the old one, the file keeps it.
            Machine.Use();
            // After the new Machine.Use the first entry is no longer published, yet the query
            // below must return it. So GetUpdateHistory has to publish it again from
            // History.FULL_PATH before the second add.
            History.GetUpdateHistory();
            History.AddDockManagerInstance(new History("2026-12-02 10:00:00Z", "1.0.2", "1.0.3", "Success", Dock, "40B0", "SN40B0", Mac, "0"));

            // The query's order is not part of the check, hence OrderBy, while the file is
            // expected to list the entries in the order they were added.
            Assert.Equal(new[] { "1.0.2", "1.0.3" }, Machine.Query(windowQuery).Cast<ManagementBaseObject>().Select(u => (string)u["NewVersion"]).OrderBy(v => v));
            Assert.Equal(new[] { "1.0.2", "1.0.3" }, JArray.Parse(File.ReadAllText(History.FULL_PATH)).Select(u => (string)u["NewVersion"]));
        }

        [Theory]
        [InlineData("usb")]
        [InlineData("display")]
        [InlineData("info")]
        public void RecordsOfAnUnknownDock_ThrowDockDoesNotExist(string record)
        {
            // A known dock is present, so the exception can only come from the unknown DockId, not
            // from an empty store.
            AddDock();
            const string other = "NO-SUCH-DOCK";
            // The cast gives the nested conditional a type, since none of its lambda branches has
            // one on its own.
            Action add =
                record == "usb" ? () => DockDeviceUSB.AddUSBInstance("usb-1", new DockDeviceUSB("VID_17EF", "PID_30B4", "Evritra", "HIDClass", "SN", Mac, other)) :
                record == "display" ? () => DockDeviceDisplayPort.AddDisplayPortInstance(new DockDeviceDisplayPort("Monitor", "Maker", "DISPLAY\\X", "", "SN", Mac, other)) :
                (Action)(() => DockInfo.EditDockInfo(other, fWVersion: "1.0.2"));

            Assert.Throws<DockDoesNotExistException>(add);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("   ")]
        public void ADockWithABlankDockId_IsIgnored(string dockId)
        {
            DockDevice.AddDockDeviceInstance(new DockDevice("40B0", "SN40B0", "1.0.1", Mac, dockId, null));

            Assert.Equal(0, Machine.Query("SELECT * FROM DockDevice").Count);
            // A blank DockId leaves nothing published and leaves the DockInfo file as empty text,
            // not even an empty JSON array.
            Assert.Equal("", File.ReadAllText(DockInfo.FULL_PATH));
        }
    }
}
