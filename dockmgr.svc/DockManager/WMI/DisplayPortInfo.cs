/*
 * Plain data holders: DockInfo describes a detected dock with its container ID;
 * SupportedDisplayDock is one supported-docks file entry.
 */
namespace DockManager.WMI
{
    public class DockInfo
    {
        public string containerID { get; set; }
        public string dock_identifier { get; set; }
        public string machine_type { get; set; }
    }
    public class SupportedDisplayDock
    {
        public string dock_identifier { get; set; }
        public string machine_type { get; set; }
    }
}
