using DockManger.ProxyData;
using System.Net.Http;
using System.Runtime.Serialization.Json;

namespace DockManger.ProxyData
{
    /// <summary>
    /// Members without an initializer count up from 0, so UPDATEFW through ONFWCHECKPROCESS take 0
    /// to 9.
    /// </summary>
    public enum DockCmdEnum
    {
        UPDATEFW,
        ASKBEFOREFWUPDATE,
        ENABLENOTIF,
        DOCKDEVICEATTACH,
        QUERYHW,
        FWCHECKSTATUS,
        FWUPDATEPROGRESS,
        FWUPDATESTATUS,
        FWDOWNLOADPROGRESS,
        ONFWCHECKPROCESS,
        /// <summary>
        /// The explicit values make the order of members differ from numeric order: this one is 230
        /// while the next is 207.
        /// </summary>
        FWCHECK_CODE_UI = 230,
        UPDATEFIRMWARECOMMAND = 207,
        DOCK_DETECTTION_STATE = 208,
        CHECK_SOFTWARE = 209,
        UPDATE_SOFTWARE = 210,
        ENABLE_MAC_ADDRESS_CLONE = 211,
        DISABLE_MAC_ADDRESS_CLONE = 212,
        PROXYSERVER = 213,
        PORT = 214,
        PROVISION_CODE_UI = 231,
        CANCEL_PROVISIONING_UI = 232,
        SLITENT_PROVISIONING_RETRY = 233,
        POOLING_START = 235,
        POOLING_STOP = 236,
        /// <summary>
        /// Not sent to the service: tell UpdateFirmWareTypeBase.UpdateFirmwareSuc which report
        /// ended the update (the service's message after a transfer, or its update status).
        /// </summary>
        TBTUPDATESTAUS,
        FIRMWAREUPDATESATUS
    }

    /// <summary>
    /// Unnumbered, so IDLE is 0 and the default value of a DockStatus field.
    /// </summary>
    public enum DockStatus
    {
        IDLE,
        DOWNLOADING_FW,
        CALLING_SHOWVER,
        CHECKING_FW_VERSION_TOOL,
        UPDATING_FW
    }
}
