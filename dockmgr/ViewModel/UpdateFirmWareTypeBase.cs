using DockManger.Data;
using DockManger.ProxyData;

namespace DockManger.ViewModel
{
    /// <summary>
    /// State of one firmware update started from the firmware page.
    /// </summary>
    internal class UpdateFirmWareTypeBase
    {
        internal FIRMWAREUPDATESTATUS FirmwareUpdateStatus;

        /// <summary>
        /// The update ended well: after the service's message that the firmware was transferred
        /// (TBTUPDATESTAUS) the dock must be rebooted; after its success status it is done.
        /// </summary>
        public DealMsgUIShowEnum UpdateFirmwareSuc(DockCmdEnum from)
        {
            FirmwareUpdateStatus = FIRMWAREUPDATESTATUS.UPDATE_SUCESS;
            return from == DockCmdEnum.TBTUPDATESTAUS
                ? DealMsgUIShowEnum.Firmware_Updated_Successfully_Reboot
                : DealMsgUIShowEnum.Firmware_Updated_Successfully;
        }
    }
}
