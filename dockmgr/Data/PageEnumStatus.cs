/*
 * Pages the main view can show; No_Device_Connected is 0 and hence the default.
 */
namespace DockManger.Data
{
    public enum PageEnumStatus
    {
        No_Device_Connected = 0,
        Firmware_Update = 1,
        Provisioning = 2,
        About = 3,
    }
}
