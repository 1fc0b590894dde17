/*
 * Identifiers for kinds of messages, grouped by number. Values 1–14 cover popup, firmware,
 * software and provisioning status traffic, and values 1004–1009 cover navigation and window
 * requests. Some members carry a Description of "Tran", which code can read through
 * DescriptionAttribute to pick them out from the rest.
 */
using System.ComponentModel;

namespace DockManger.Data
{
    /// <summary>
    /// Values are explicit, so VIEWMODEL_UPDATESODTWARE_MESSAGE keeps the value 4 even though it is
    /// declared after 10. The gap between 14 and 1004 leaves room to add members to either block
    /// without a clash.
    /// </summary>
    public enum MessagePackageEnum
    {
        /// <summary>
        /// 弹出消息
        /// </summary>
        UIMESSAGE = 1,
        /// <summary>
        /// 更新固件的状态栏的消息
        /// </summary>
        VIEWMODEL_UPDATEFIRMWARE_MESSAGE = 2,
        /// <summary>
        /// 保存更新固件的消息
        /// </summary>
        UPDATE_FIRMWARE_MESSAGE_SAVE = 3,
        /// <summary>
        /// 更新Provision的状态栏的消息
        /// </summary>
        VIEWMODEL_PROVISION_MESSAGE = 5,
        /// <summary>
        /// Provision的状态
        /// </summary>
        [Description("Tran")]
        PROVISION_STATUS_MESSAGE = 6,
        /// <summary>
        /// Provision进度栏的状态
        /// </summary>
        [Description("Tran")]
        PROVISION_INPUT_CHANGE_MESSAGE = 7,
        /// <summary>
        /// 给前端发送请求去获取前端的进度状态
        /// </summary>
        [Description("Tran")]
        GET_PROVISION_STATUS_MESSAGE = 8,
        /// <summary>
        /// 发送Provision报错信息
        /// </summary>
        [Description("Tran")]
        GET_PROVISION_ERROR_MESSAGE = 9,
        /// <summary>
        /// 发送Provision报错信息
        /// </summary>
        [Description("Tran")]
        GET_PROVISION_ERROR_MESSAGE_FROM_SLIENT = 10,
        /// <summary>
        /// 更新软件的状态栏的消息
        /// </summary>
        VIEWMODEL_UPDATESODTWARE_MESSAGE = 4,
        /// <summary>
        /// 给前端检测dock上的资料是否改动
        /// </summary>
        [Description("Tran")]
        CHECK_DOCK_DATA_MESSAGE = 11,
        /// <summary>
        /// 左侧图标的
        /// </summary>
        MODIFY_UPDATE_ICON = 12,
        /// <summary>
        /// 从后端获取Provision的状态
        /// </summary>
        GET_PROVISION_STATUS_MESSAGE_FROM_BACKEND = 13,
        /// <summary>
        /// 取消后设置Provision的状态
        /// </summary>
        SET_PROVISION_STATUS_MESSAGE_AFTER_CANCEL = 14,

        /// <summary>
        /// 跳转到指定页.
        /// </summary>
        NAVIGATE_TO_PAGE = 1004,

        /// <summary>
        /// 一键快搜.
        /// </summary>
        POPUPWINDOW = 1005,

        /// <summary>
        /// 去MainWindow检查是否是已经打开了.
        /// </summary>
        CHECKMAINWINDOW = 1006,

        /// <summary>
        /// Declared without a summary; like the rest of this block, its number is fixed at 1007,
        /// outside the 1–14 range.
        /// </summary>
        GETWINDOWSTATE = 1007,
        /// <summary>
        /// 从后端运行FW更新
        /// </summary>
        UPDATEFWFROMBACKEND = 1008,
        /// <summary>
        /// UpdateVisibilityFromBackend
        /// </summary>
        UpdateVisibilityFromBackend = 1009
    }
}
