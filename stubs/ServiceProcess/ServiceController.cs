// Stand-in for System.ServiceProcess.ServiceController: reads a service's state from the
// service-control folder and sends it Stop and custom commands through its mailbox.
using System.ComponentModel;

namespace System.ServiceProcess
{
    public class ServiceController : Component
    {
        private ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>As on Windows, the state is read once and kept until Refresh. A service that
        /// was never installed (never run here) throws InvalidOperationException.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    EnsureInstalled();
                    status = ServiceRecord.IsRunning(ServiceName) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                }
                return status.Value;
            }
        }

        public void Refresh() => status = null;

        public void ExecuteCommand(int command) => Control(command.ToString());

        public void Stop() => Control(ServiceRecord.StopRequest);

        private void EnsureInstalled()
        {
            if (!ServiceRecord.Installed(ServiceName))
                throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
        }

        private void Control(string request)
        {
            EnsureInstalled();
            if (!ServiceRecord.IsRunning(ServiceName))
                throw new InvalidOperationException($"Cannot control {ServiceName} service on computer '.'.");
            ServiceRecord.Send(ServiceName, request);
            status = null;
        }
    }
}
