// Stand-in for System.ServiceProcess.ServiceBase: Run starts the service in this console, records
// it as running and serves the Stop and custom commands that ServiceController sends from other
// processes (its mailbox folder), until it has stopped. Ctrl+C in the console stops it too.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : Component
    {
        private readonly object stateLock = new object();
        private volatile bool running;

        public string ServiceName { get; set; }
        public bool CanStop { get; set; } = true;

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }
        protected virtual void OnCustomCommand(int command) { }

        /// <summary>Starts the service and blocks until it has stopped.</summary>
        public static void Run(ServiceBase service)
        {
            ConsoleCancelEventHandler onCancel = (sender, e) =>
            {
                e.Cancel = true;
                ThreadPool.QueueUserWorkItem(_ => service.Stop());
            };
            Console.CancelKeyPress += onCancel;
            try
            {
                service.Start();
                while (service.running)
                {
                    service.ServeMailbox();
                    Thread.Sleep(100);
                }
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
            }
        }

        /// <summary>Stops the service from inside: OnStop, then it no longer counts as running.</summary>
        public void Stop()
        {
            lock (stateLock)
            {
                if (!running) return;
                OnStop();
                running = false;
                ServiceRecord.MarkStopped(ServiceName);
            }
        }

        private void Start()
        {
            if (ServiceRecord.IsRunning(ServiceName))
                throw new InvalidOperationException($"An instance of the service {ServiceName} is already running.");
            var mailbox = ServiceRecord.Mailbox(ServiceName);
            Directory.CreateDirectory(mailbox);
            foreach (var stale in Directory.GetFiles(mailbox)) File.Delete(stale);
            OnStart(new string[0]);
            lock (stateLock)
            {
                running = true;
                ServiceRecord.MarkRunning(ServiceName);
            }
        }

        /// <summary>Takes the requests in sending order. Stop is handled here (when CanStop);
        /// custom commands run on the thread pool, as Windows hands them over without waiting.</summary>
        private void ServeMailbox()
        {
            foreach (var file in Directory.GetFiles(ServiceRecord.Mailbox(ServiceName), "*.cmd").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (!running) return;
                var request = File.ReadAllText(file).Trim();
                File.Delete(file);
                if (request == ServiceRecord.StopRequest)
                {
                    if (CanStop) Stop();
                }
                else
                {
                    var command = int.Parse(request);
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { OnCustomCommand(command); }
                        catch (Exception ex) { Console.Error.WriteLine($"{ServiceName}: OnCustomCommand({command}) failed: {ex}"); }
                    });
                }
            }
        }
    }
}
