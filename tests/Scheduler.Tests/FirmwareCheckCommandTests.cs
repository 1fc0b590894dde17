/*
 * Checks that the scheduler's firmware check reaches the dock manager service as custom command
 * 203, and how a stopped or unknown service is handled when the check is notified.
 * SERVICE_CONTROL_DIR and TASK_SCHEDULER_DIR point at temporary folders made per test instance,
 * and the constructor and Dispose remove the scheduler registry keys through SchedulePolicyTests
 * so no policy leaks between tests.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>UpdateExecuteFirmwareCheck sends 203 to dockmgr.svc.exe through ServiceController,
    /// here to a service running under the stand-in in another process.</summary>
    public class FirmwareCheckCommandTests : IDisposable
    {
        private readonly string services = Schd.TempDir();
        private readonly string tasks = Schd.TempDir();

        public FirmwareCheckCommandTests()
        {
            Environment.SetEnvironmentVariable("SERVICE_CONTROL_DIR", services);
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_DIR", tasks);
            SchedulePolicyTests.DeleteKeys();
        }

        public void Dispose()
        {
            SchedulePolicyTests.DeleteKeys();
            Directory.Delete(services, true);
            Directory.Delete(tasks, true);
        }

        [Fact]
        public void FirmwareCheckCommandReachesTheRunningService()
        {
            var output = new ConcurrentQueue<string>();
            // SchedulerTestService.exe is looked for beside the dockmgr.schd assembly.
            var start = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(Schd).Assembly.Location), "SchedulerTestService.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The child process gets the same folder, so the service it registers is the one the
            // test's ServiceController sees.
            start.EnvironmentVariables["SERVICE_CONTROL_DIR"] = services;
            using (var service = Process.Start(start))
            {
                // Output lines arrive on another thread, hence the concurrent queue; null Data
                // marks the end of the stream and is skipped.
                service.OutputDataReceived += (s, e) => { if (e.Data != null) output.Enqueue(e.Data); };
                service.BeginOutputReadLine();
                var controller = new ServiceController("dockmgr.svc.exe");
                // Waits both for the service folder and for the Running status before sending
                // anything.
                Schd.WaitUntil(() => Directory.Exists(Path.Combine(services, "dockmgr.svc.exe")) && Refreshed(controller) == ServiceControllerStatus.Running);

                Schd.Call("UpdateExecuteFirmwareCheck");

                // The service echoes each custom command it gets, so this line shows that 203
                // arrived.
                Schd.WaitUntil(() => output.Contains("OnCustomCommand(203)"));
                // Stopping the service lets its process exit within the 20-second wait.
                controller.Stop();
                Assert.True(service.WaitForExit(20000));
            }
        }

        private static ServiceControllerStatus Refreshed(ServiceController controller)
        {
            // ServiceController caches its status, so it is refreshed before every read.
            controller.Refresh();
            return controller.Status;
        }

        /// <summary>A service that is installed but not running gets nothing and the schedule is
        /// still written; an unknown service throws and stops the run before the schedule.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StoppedServiceGetsNothingAndTheScheduleIsStillWritten(bool installed)
        {
            // The service folder is what makes dockmgr.svc.exe count as installed.
            if (installed) Directory.CreateDirectory(Path.Combine(services, "dockmgr.svc.exe"));
            // A valid daily policy under the first key gives the run a schedule to write.
            SchedulePolicyTests.SetPolicy(0, "Frequency=DAILY;RunAt=08:00");

            var ex = Record.Exception(() => Schd.Call("NotifyExecuteFirmwareCheckEvent"));

            Assert.Equal(installed, ex == null);
            if (!installed) Assert.IsType<InvalidOperationException>(ex);
            Assert.Equal(installed, File.Exists(Schd.TaskFile(tasks)));
            // No commands folder shows that nothing was sent to the service in either case.
            Assert.False(Directory.Exists(Path.Combine(services, "dockmgr.svc.exe", "commands")));
        }
    }
}
