/*
 * Runs the scheduler executable under mono as a separate process, once with a dock attached to the
 * sample machine and once without, and checks both its console output and the attach-history JSON
 * in Machine.ConfigFolder. Before the run the history is overwritten with one entry whose
 * UpdateFlag is false. The finally block restores the earlier content, or deletes the file if
 * there was none.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DockManager.Tests
{
    [Collection("Wmi")]
    public class SchedulerFlagTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateDockIdentifiers_FlagsTheHistoryOnlyWhileASupportedDockIsAttached(bool plugged)
        {
            var history = Path.Combine(Machine.ConfigFolder, "dm-dockattach-history.json");
            var saved = File.Exists(history) ? File.ReadAllText(history) : null;
            const string before = "[{\"DockIdentifier\":\"US2M0A1B2C\",\"FirmwareVersion\":\"1.0.1\",\"LastUpdateOn\":\"\",\"UpdateFlag\":false}]";
            Directory.CreateDirectory(Machine.ConfigFolder);
            File.WriteAllText(history, before);
            try
            {
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dockmgr.schd.exe") + "\"")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                // The child takes its repository file from WMI_REPOSITORY, which
                // Repository.FilePath reads on each operation.
                start.EnvironmentVariables["WMI_REPOSITORY"] = Machine.Use(plugged);
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                // Its input stays open: the run must end without waiting for a key.
                using (var run = Process.Start(start))
                {
                    // Both streams are drained asynchronously before waiting, so a full pipe
                    // cannot stall the child until the 60-second limit.
                    var output = run.StandardOutput.ReadToEndAsync();
                    var errors = run.StandardError.ReadToEndAsync();
                    Assert.True(run.WaitForExit(60000));
                    Assert.Equal(plugged, output.Result.Contains("Detected dock VID_17EF&PID_310D"));
                }

                if (plugged)
                    Assert.True((bool)JArray.Parse(File.ReadAllText(history)).Single()["UpdateFlag"]);
                else
                    Assert.Equal(before, File.ReadAllText(history));
            }
            finally
            {
                if (saved != null) File.WriteAllText(history, saved); else File.Delete(history);
            }
        }
    }
}
