/*
 * Checks that MyTelemetrySDK.SendLogItemEvent appends exactly one JSON line to
 * EventDataLogging.EventsFile, with the source component and dataset name at the top level and the
 * item's type, category and context data nested under ItemData.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Udc.TelemetrySdk;
using Newtonsoft.Json.Linq;
using TelemetrySDKDLL;
using Xunit;

namespace DockManager.Tests
{
    public class TelemetryTests
    {
        [Fact]
        public void SendLogItemEvent_WritesTheItemFieldsToTheEventFile()
        {
            // Counts the lines already in the file so the test still holds when earlier runs left
            // events behind; a missing file counts as zero lines.
            var before = File.Exists(EventDataLogging.EventsFile) ? File.ReadAllLines(EventDataLogging.EventsFile).Length : 0;

            MyTelemetrySDK.SendLogItemEvent(new SItemData
            {
                strSourceComponent = "DockManagerTest",
                strType = "FirmwareUpdate",
                strContextData = "ctx-42",
                strCategory = "Dock"
            });

            var lines = File.ReadAllLines(EventDataLogging.EventsFile);
            Assert.Equal(before + 1, lines.Length);
            var logged = JObject.Parse(lines.Last());
            Assert.Equal("DockManagerTest", (string)logged["SourceComponent"]);
            // The item sets no dataset, so "GenericAppUsage" must be filled in by the SDK for
            // every log item event.
            Assert.Equal("GenericAppUsage", (string)logged["DatasetName"]);
            Assert.Equal("FirmwareUpdate", (string)logged["ItemData"]["Type"]);
            Assert.Equal("Dock", (string)logged["ItemData"]["Category"]);
            Assert.Equal("ctx-42", (string)logged["ItemData"]["ContextData"]);
        }
    }
}
