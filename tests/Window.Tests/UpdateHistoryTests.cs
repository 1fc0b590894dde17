using System;
using System.IO;
using System.Linq;
using System.Management.Instrumentation;
using DockManager.Dock;
using DockManger.DealHelper;
using Xunit;
using History = DockManagerProvider.DockManager;

namespace Window.Tests
{
    public class UpdateHistoryTests
    {
        // The firmware page's history: the records the provider publishes in WMI (its DockManager
        // class) for the dock the service reported (DOCK_REFRESHED), newest first, found by the
        // dock's id, MAC address or serial number; another dock's record is not shown, one without
        // an error code is.
        [Fact]
        public void History_IsReadFromTheProviderRecordsOfTheReportedDock()
        {
            WpfStandIn.Use();
            string repository = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N") + ".json");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            Instrumentation.Publish(new History("2026-12-01 10:00:00", "1.0.10", "1.0.12", "Success", "US2M0A1B2C", "40B0", "SN40B0", "9C:EB:E8:5A:01:23", "0"));
            Instrumentation.Publish(new History("2026-12-02 10:00:00", "1.0.12", "1.0.22", "Failed", "", "40B0", "SN40B0", "", "5"));
            Instrumentation.Publish(new History("2026-12-03 10:00:00", "1.0.1", "1.0.2", "Success", "OTHERDOCK", "40AF", "SNOTHER", "00:11:22:33:44:55", "0"));
            Instrumentation.Publish(new History("2026-11-30 10:00:00", "1.0.8", "1.0.10", "Success", "US2M0A1B2C", "40B0", "SN40B0", "", null));

            GlobalData.GetDockInfoData("{\"dockDevice\":{\"MachineType\":\"40B0\",\"SerialNumber\":\"SN40B0\",\"DockId\":\"SN40B0\"}}");
            var history = DockUpdateHelper.GetUpdateHistoryListModelFromXml().UpdateHistorylist;

            Assert.Equal(new[] { "1.0.22", "1.0.12", "1.0.10" }, history.Select(h => h.UpdatedVersion));
            var first = history[0];
            Assert.Equal(new[] { "1.0.12", "Failed", "40B0", "5", "2026-12-02 10:00:00", "SN40B0" },
                new[] { first.OldVersion, first.Status, first.DeviceModel, first.ErrorCode, first.DateUpdated, first.SerialNumber });
            Assert.True(UpdatesHistoryPageController.CheckIfUpdatesHistoryNotEmpty());
            File.Delete(repository);
        }
    }
}
