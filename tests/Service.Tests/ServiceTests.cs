/*
 * Drives the dock manager service through its lifecycle and custom commands, checking results in
 * log text and in messages read from the memory-mapped service channel. One test runs Main on a
 * background thread and controls it through the Windows service controller, as the service control
 * manager would. The others call Command on TestService directly. Each test starts after
 * Machine.Init, because xUnit builds a new instance per test. Log offsets taken at the start keep
 * each test reading only its own lines.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using DockManager;
using Xunit;

namespace Service.Tests
{
    /// <summary>The service as ServiceBase.Run joins it: start, commands, stop.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// Runs before every test, since xUnit creates a fresh class instance for each one.
        /// </summary>
        public ServiceTests()
        {
            Machine.Init();
        }

        [Fact]
        public void StartsWithoutDockAnswersTheSchedulerAndStops()
        {
            var channel = Machine.Receive(new MemoryMappedFileHelper(Machine.ServiceChannelFile));
            // The log length is taken before the service starts, so LogSince sees only lines this
            // run writes.
            long log = Machine.LogLength();
            // A background thread cannot keep the test process alive if Main never returns.
            var service = new Thread(DockManagerApplication.Main) { IsBackground = true };
            service.Start();

            var controller = new ServiceController(DockManagerApplication.SERVICE_NAME);
            // The polled condition waits for both the service directory and the Running status.
            Machine.WaitUntil(() => Directory.Exists(Path.Combine(Machine.Dir, "services", DockManagerApplication.SERVICE_NAME))
                && Refreshed(controller) == ServiceControllerStatus.Running);
            Machine.WaitUntil(() => channel.Any(m => m.code == (int)MemoryMappedFileHelper.ServiceCommand.DOCK_NOT_FOUND));
            Assert.Contains("OnStart(): Dock Manager service started.", Machine.LogSince(log));
            Assert.Contains("Dock not detected.", Machine.LogSince(log));

            // With no dock attached, custom command 203 makes FirmwareUpdateCheck find
            // ActiveDockDevice null.
            controller.ExecuteCommand(203);
            Machine.WaitUntil(() => Machine.LogSince(log).Contains("FirmwareUpdateCheck(): (null == ActiveDockDevice) is True"));
            Assert.Contains("OnCustomCommand(): command: 203", Machine.LogSince(log));

            controller.Stop();
            // Main must return within 30 seconds of Stop.
            Assert.True(service.Join(30000));
            Assert.Contains("OnStop(): Service stopped successfully.", Machine.LogSince(log));
            Machine.WaitUntil(() => channel.Any(m => m.code == (int)MemoryMappedFileHelper.ServiceCommand.SERVICE_STOP));
        }

        private static ServiceControllerStatus Refreshed(ServiceController controller)
        {
            // ServiceController caches Status, so each poll refreshes it first.
            controller.Refresh();
            return controller.Status;
        }

        [Fact]
        public void DockStateRequestIsAnsweredOnTheChannel()
        {
            var channel = Machine.Receive(new MemoryMappedFileHelper(Machine.ServiceChannelFile));
            Thread.Sleep(300);

            new TestService().Command(208);

            Machine.WaitUntil(() => channel.Any(m => m.code == (int)MemoryMappedFileHelper.ServiceCommand.DOCK_NOT_FOUND));
            // The handled code is kept in the static iLastCommandFromClient.
            Assert.Equal(208, DockManagerApplication.iLastCommandFromClient);
        }

        [Fact]
        public void CancelFromTheWindowCancelsProvisioning()
        {
            // A new source means any cancellation seen afterwards came from command 232.
            DockManagerApplication.cancelTokenSource = new CancellationTokenSource();

            new TestService().Command(232);

            Assert.True(DockManagerApplication.cancelTokenSource.IsCancellationRequested);
        }

        [Fact]
        public void UnknownCommandIsLogged()
        {
            long log = Machine.LogLength();

            // Code 199 matches no handled command, so it is logged as unknown.
            new TestService().Command(199);

            Assert.Contains("Unknown command: 199", Machine.LogSince(log));
        }
    }
}
