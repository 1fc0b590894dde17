// Stand-in for the telemetry SDK's item event record (only the fields TelemetrySDKDLL sets).
using System;
using System.Collections.Generic;

namespace Evritra.Udc.TelemetrySdk.datasets
{
    public class ItemEvent
    {
        public Guid Source { get; set; }
        public Guid DatasetId { get; set; }
        public string SourceComponent { get; set; }
        public string SchemaVer { get; set; }
        public Guid DeviceContextId { get; set; }
        public Guid DatasetContextId { get; set; }
        public string DatasetName { get; set; }
        public Guid ItemId { get; set; }
        public string ItemName { get; set; }
        public Guid ItemContextId { get; set; }
        public DateTime ItemTime { get; set; }
        public Dictionary<string, object> ItemData { get; set; }
    }
}
