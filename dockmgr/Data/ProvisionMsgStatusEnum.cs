/*
 * Status values for provisioning a dock onto a network: the overall provisioning state, per-step
 * progress markers, the progress stage, and the internal list of connection security types.
 * Several members carry a DescriptionAttribute whose text is a readable label separate from the
 * member name.
 */
using System.ComponentModel;

namespace DockManger.Data
{
    /// <summary>
    /// States pair off as success and failure for each stage, with 3/4 for the network and 5/6 for
    /// server registration, ending at PROVISIONED (7). NONE (0) is the default.
    /// </summary>
    public enum PROVISIONINGSTATUS
    {
        /// <summary>
        /// 未定义
        /// </summary>
        NONE = 0,
        /// <summary>
        /// 等待配网
        /// </summary>
        NOT_PROVISIONED = 1,
        /// <summary>
        /// 开始配置
        /// </summary>
        PROVISIONING = 2,
        /// <summary>
        /// 配置网络成功
        /// </summary>
        NETWORK_CONNECTED = 3,
        /// <summary>
        /// 配置网络失败
        /// </summary>
        NETWORK_DISCONNECTED = 4,
        /// <summary>
        /// 连接服务器成功
        /// </summary>
        REGISTERED_SUCCESS = 5,
        /// <summary>
        /// 连接服务器失败
        /// </summary>
        REGISTERED_FAILED = 6,
        /// <summary>
        /// 配网已经成功
        /// </summary>
        PROVISIONED = 7
    }

    /// <summary>
    /// The numbers do not follow execution order: EXECUTING is 2 and EXECUTED is 1, so comparing
    /// values with &lt; or &gt; does not measure progress.
    /// </summary>
    public enum PROGRESS_STATUS
    {
        /// <summary>
        /// 等待执行
        /// </summary>
        UNEXECUTE = 0,
        /// <summary>
        /// 已经被执行
        /// </summary>
        EXECUTED = 1,
        /// <summary>
        /// 正在执行
        /// </summary>
        EXECUTING = 2
    }

    /// <summary>
    /// NONE is -1, so default(PROVISIONING_PROGRESS_STATUS) is Receiving_Network_Information (0),
    /// not NONE. Stages 0–4 run in order, then the outcomes jump to 9–11, leaving 5–8 undefined.
    /// </summary>
    public enum PROVISIONING_PROGRESS_STATUS
    {
        /// <summary>
        /// 未定义
        /// </summary>
        NONE = -1,
        /// <summary>
        /// Receiving Network Information
        /// </summary>
        Receiving_Network_Information = 0,
        /// <summary>
        /// Network Information Received
        /// </summary>
        Network_Information_Received = 1,
        /// <summary>
        /// Connecting to router
        /// </summary>
        Connecting_to_router = 2,
        /// <summary>
        /// Connecting to Cloud
        /// </summary>
        Connecting_To_Cloud = 3,
        /// <summary>
        /// Connected to cloud
        /// </summary>
        Connected_To_Cloud = 4,
        /// <summary>
        /// Provisioning Failed
        /// </summary>
        Provisioning_Failed = 9,
        /// <summary>
        /// Provisioning success
        /// </summary>
        Provisioning_Success = 10,
        /// <summary>
        /// Provisioning Token Expired
        /// </summary>
        Provisioning_Token_Expired = 11
    }

    /// <summary>
    /// Internal enum in which values 5 and 13 are unused and NONE is -1. An unset field therefore
    /// reads as WPA2_OPEN, whose Description label is "WPA Open".
    /// </summary>
    enum INTERNET_CONNECT_TYPE
    {
        NONE = -1,
        [Description("WPA Open")]
        WPA2_OPEN = 0,
        [Description("WPA2 Personal")]
        WPA2_PERSONAL = 1,
        [Description("WPA2 Enterprise EAP-TLS")]
        WPA2_ENTERPRISE_EAP_TLS = 2,
        [Description("WPA2 Enterprise EAP-PEAP")]
        WPA2_ENTERPRISE_PEAP = 3,
        [Description("WPA2 Enterprise EAP-TTLS")]
        WPA2_ENTERPRISE_TTLS = 4,
        [Description("WPA3 Personal")]
        WPA3_PERSONAL = 6,
        [Description("WPA3 Enterprise EAP-TLS")]
        WPA3_ENTERPRISE_ONLY_TLS = 7,
        [Description("WPA3 Enterprise EAP-PEAP")]
        WPA3_ENTERPRISE_ONLY_PEAP = 8,
        [Description("WPA3 Enterprise EAP-TTLS")]
        WPA3_ENTERPRISE_ONLY_TTLS = 9,
        [Description("WPA3 Enterprise 192bit EAP-TLS")]
        WPA3_ENTERPRISE_192BIT_MODE_TLS = 10,
        [Description("LAN")]
        LAN = 11,
        [Description("WPA3 Enterprise 192bit EAP-PEAP")]
        WPA3_ENTERPRISE_192BIT_MODE_PEAP = 12,
        [Description("WPA2/3 Mixed Mode")]
        WPA2_3_MIXED_MODE = 14
    }

}
