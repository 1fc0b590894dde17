// Stand-in for the telemetry SDK's event logger: instead of sending an event to the telemetry
// service it appends it, with its fields and item data, as one JSON line to a local file.
using System;
using System.IO;
using Evritra.Udc.TelemetrySdk.datasets;
using Newtonsoft.Json;

namespace Evritra.Udc.TelemetrySdk
{
    public class EventDataLogging
    {
        /// <summary>TELEMETRY_EVENTS_FILE, else telemetry-events.log beside the program.</summary>
        public static string EventsFile =>
            Environment.GetEnvironmentVariable("TELEMETRY_EVENTS_FILE")
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telemetry-events.log");

        public static EventDataLogging NewEventDataLogging() => new EventDataLogging();

        public void LogItemEvent(ref ItemEvent itemEvent)
        {
            File.AppendAllText(EventsFile, JsonConvert.SerializeObject(itemEvent) + Environment.NewLine);
        }
    }
}
