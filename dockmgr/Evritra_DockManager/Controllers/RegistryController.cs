using System.ServiceProcess;
using DockManger.ProxyData;

namespace Evritra_DockManager.Controllers
{
    /// <summary>
    /// Sends the Dock Manager service a command; the service's OnCustomCommand receives its code.
    /// Throws when the service is not installed or not running.
    /// </summary>
    internal static class RegistryController
    {
        public static void NotifyRegistry(DockCmdEnum command)
        {
            using (var serviceController = new ServiceController(DockManager.DockManagerApplication.SERVICE_NAME))
            {
                serviceController.ExecuteCommand((int)command);
            }
        }
    }
}
