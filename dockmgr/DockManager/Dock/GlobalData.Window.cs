using Newtonsoft.Json;

namespace DockManager.Dock
{
    /// <summary>
    /// The window's part of the service's GlobalData (dockmgr.svc DockManager/Dock/GlobalData.cs,
    /// linked): the dock the service last reported.
    /// </summary>
    internal static partial class GlobalData
    {
        internal static DockDetection.DockDeviceInDockDetection DockRawInfo;

        /// <summary>
        /// Reads the dock from the service's DOCK_REFRESHED message (the dock as JSON) and keeps it
        /// as DockRawInfo.
        /// </summary>
        internal static DockDetection.DockDeviceInDockDetection GetDockInfoData(string message)
        {
            DockRawInfo = JsonConvert.DeserializeObject<DockDetection.DockDeviceInDockDetection>(message);
            return DockRawInfo;
        }
    }
}
