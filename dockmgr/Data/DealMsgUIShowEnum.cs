/*
 * Numeric codes for the status and notice messages the UI shows, plus small internal status enums
 * for firmware and software updates. Each DealMsgUIShowEnum member has an explicit value, grouped
 * by range: firmware update 1–19, update history 20, provisioning 21–32, software update 41–47,
 * left-menu navigation 60–63 and dock message tokens 70–72. Because the values are fixed rather
 * than positional, members can be moved or regrouped without changing their numbers. Any code or
 * data that stores or compares them as integers depends on those numbers staying put.
 */
using System.Linq;

namespace DockManger.Data
{
    /// <summary>
    /// Values skip 10, 13–16, 33–40, 48–59 and 64–69, so casting an integer such as 10 gives an
    /// unnamed value for which Enum.IsDefined returns false. New members should take a free number
    /// rather than renumbering existing ones. None is 0 and is therefore also the default of an
    /// uninitialised field.
    /// </summary>
    public enum DealMsgUIShowEnum
    {
        /// <summary>
        /// 没有定义
        /// </summary>
        None = 0,
        /// <summary>
        /// Firmware Update Available for XX
        /// </summary>
        Firmware_Update_Available = 1,
        /// <summary>
        /// Updating firmware of XX
        /// </summary>
        Updating_Firmware = 2,
        /// <summary>
        /// Transferring firmware to dock
        /// </summary>
        Transferring_Firmware_to_Dock = 3,
        /// <summary>
        /// Firmware updated successfully
        /// </summary>
        Firmware_Updated_Successfully = 4,
        /// <summary>
        /// Firmware updated successfully, please reboot dock
        /// </summary>
        Firmware_Updated_Successfully_Reboot = 5,
        /// <summary>
        /// Firmware transferred successfully, please unplug dock
        /// </summary>
        Firmware_Transferred_Successfully = 6,
        /// <summary>
        /// Please Unplug the Dock
        /// </summary>
        Please_Unplug_the_Dock = 7,
        /// <summary>
        /// x Firmware Update failed. Please retry later or contact support team
        /// </summary>
        Firmware_Update_Failed = 8,
        /// <summary>
        /// 电量过低
        /// </summary>
        Firmware_Update_Failed_Battery_Less = 9,
        /// <summary>
        /// No newer firmware package
        /// </summary>
        Firmware_Update_No_New_Package = 11,
        /// <summary>
        /// No need firmware
        /// </summary>
        Firmware_No_Need_Update = 12,
        /// <summary>
        /// 从云端来的
        /// </summary>
        Firmware_Update_Available_From_Backend = 17,
        /// <summary>
        /// 云端也知道正在更新
        /// </summary>
        Firmware_Update_Ing = 18,
        /// <summary>
        /// 正常更新
        /// </summary>
        Firmware_Update_Normal = 19,

        #region Update firmware history.
        /// <summary>
        /// 查看固件更名记录
        /// </summary>
        Update_History_Details = 20,
        #endregion

        #region Provisioning MSG from DockManager.
        /// <summary>
        /// 配置文件上传失败
        /// </summary>
        Configuration_File_Upload_Failed = 21,
        /// <summary>
        /// 正常配置进行中
        /// </summary>
        Provisioning_in_Progress = 22,
        /// <summary>
        /// 正常配置网络失败
        /// </summary>
        Network_Configuration_Failed = 23,
        /// <summary>
        /// 生成配置文件失败
        /// </summary>
        Configuration_File_Generation_Failed = 24,
        /// <summary>
        /// 生成配置文件成功
        /// </summary>
        Configuration_File_Generated_Successfully = 25,
        /// <summary>
        /// 检测到了配置文件
        /// </summary>
        Configuration_File_Detected = 26,
        /// <summary>
        /// 网络配置成功
        /// </summary>
        Network_Configured_Successfully = 27,
        /// <summary>
        /// 静默配置中
        /// </summary>
        Slient_Provisioning = 28,
        /// <summary>
        /// 流程可重置的阶段
        /// </summary>
        FirmUpdateVisibility = 29,
        /// <summary>
        /// 取消配置失败
        /// </summary>
        Cancel_Provision_Failed = 30,
        /// <summary>
        /// 静默配网失败
        /// </summary>
        Network_Configuration_Failed_Slient = 31,
        /// <summary>
        /// 静默配网失败的提醒
        /// </summary>
        Network_Configuration_Failed_Slient_D = 32,
        #endregion

        #region Update software history.
        /// <summary>
        /// Software update available
        /// </summary>
        Software_Update_Available = 41,
        /// <summary>
        /// Check to completed
        /// </summary>
        Software_Update_Check_Finish = 42,
        /// <summary>
        /// Check failed
        /// </summary>
        Software_Update_Check_Fail = 43,
        /// <summary>
        /// Update failed
        /// </summary>
        Software_Update_Failed = 44,
        /// <summary>
        /// Update ongoing
        /// </summary>
        Software_Update_Ongoing = 45,
        /// <summary>
        /// Update successfully
        /// </summary>
        Software_Update_Successfully = 46,
        /// <summary>
        /// Update with normal
        /// </summary>
        Software_Update_Normal = 47,
        #endregion

        #region 让左侧菜单跳转到指定页.
        /// <summary>
        /// 让左侧菜单跳转到FW的界面.
        /// </summary>
        UI_Navigate_To_Page_FW = 60,

        /// <summary>
        /// 让左侧菜单跳转到Network的界面.
        /// </summary>
        UI_Navigate_To_Page_Network = 61,

        /// <summary>
        /// 让左侧菜单跳转到About的界面.
        /// </summary>
        UI_Navigate_To_Page_About = 62,

        /// <summary>
        /// Token: the page named by the UI_Navigate_To_Page_* message sent with it is shown.
        /// </summary>
        UI_Page_Navigate = 63,
        #endregion

        #region Tokens of the dock's messages.
        /// <summary>
        /// Token: the dock's details changed (null when no dock is attached).
        /// </summary>
        UI_DockInfo_WhenChanged = 70,

        /// <summary>
        /// Token: a firmware update message for the page of the connected dock.
        /// </summary>
        UI_Navigate_To_Page_Device_Connected = 71,

        /// <summary>
        /// Token: hide the firmware update button.
        /// </summary>
        UI_HIDE_SHOWBUTTON = 72,
        #endregion
    }

    /// <summary>
    /// Internal to the assembly because it has no access modifier. Its values run 0–4 in the order
    /// start, in progress, success, failure, and the member is spelled UPDATE_SUCESS, so code must
    /// use it as written.
    /// </summary>
    enum FIRMWAREUPDATESTATUS
    {
        NONE = 0,
        UPDATE_START = 1,
        UPDATE_ING = 2,
        UPDATE_SUCESS = 3,
        UPDATE_FAILED = 4
    }

    /// <summary>
    /// Shares member names with FIRMWAREUPDATESTATUS but not numbers: here success is 2 and failure
    /// 3, whereas there they are 3 and 4. Casting one enum's integer into the other therefore maps,
    /// for example, UPDATE_SUCESS (3) onto UPDATE_FAILED (3).
    /// </summary>
    enum FIRMWARESTATUS
    {
        NONE = 0,
        NEED_UPDATE = 1,
        UPDATE_SUCCESS = 2,
        UPDATE_FAILED = 3
    }

    /// <summary>
    /// Uses the same 0–4 numbering as FIRMWAREUPDATESTATUS, so an integer cast between these two
    /// keeps its meaning.
    /// </summary>
    enum SOFTWAREUPDATESTATUS
    {
        NONE = 0,
        UPDATE_START = 1,
        UPDATE_ING = 2,
        UPDATE_SUCESS = 3,
        UPDATE_FAILED = 4
    }

    /// <summary>
    /// Uses the same numbering as FIRMWARESTATUS: NEED_UPDATE is 1, and NONE (0) is the default of
    /// an unset field.
    /// </summary>
    enum SOFTWARESTATUS
    {
        NONE = 0,
        NEED_UPDATE = 1,
        UPDATE_SUCCESS = 2,
        UPDATE_FAILED = 3
    }
}
