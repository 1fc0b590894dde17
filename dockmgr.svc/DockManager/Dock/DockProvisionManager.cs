/*
 * Declares the shapes shared with a native provisioning library: a command status enum, a signed
 * error-code enum, a cdecl progress callback and three sequential-layout structs. Their field
 * order and widths must match the native side, since the marshaller copies them by position.
 */
using System.Runtime.InteropServices;

namespace DockManager.Dock
{
    /// <summary>
    /// Raw command states from 0 to 5. The failure-like entries mirror INTERFACE_ERR as negatives:
    /// COMMAND_BUSY 1 pairs with INTERFACE_COMMAND_BUSY -1, and COMMAND_TIMEOUT 4 pairs with -4.
    /// </summary>
    enum HEADER_CMD_STATUS
    {
        NEW_COMMAND = 0,
        COMMAND_BUSY = 1,
        COMMAND_SUCCESSFUL = 2,
        COMMAND_FAILURE = 3,
        COMMAND_TIMEOUT = 4,
        COMMAND_NOT_SUPPORT = 5
    }

    /// <summary>
    /// Success is 0 and every error is negative, grouped by range: the -20s cover config and token
    /// files, the -30s Wi-Fi, -41 to -72 registration and provisioning, -10 a device that is off,
    /// and -100 unknown. Each value is set explicitly, so declaration order, such as -23 before
    /// -22, has no effect.
    /// </summary>
    public enum INTERFACE_ERR
    {
        INTERFACE_CONFIG_INPUT_INCOMPLETE = -20,
        INTERFACE_CONFIG_INFO_ERR = -21,
        INTERFACE_TOKEN_INFO_ERR = -23,
        INTERFACE_TOKEN_FILE_UNFINDED = -22,
        INTERFACE_CONFIG_FILE_UNFINDED = -24,
        INTERFACE_UN_CONNECT_INTERNET = -31,
        INTERFACE_NOT_FIND_WIFI_SSID = -32,
        INTERFACE_WIFI_CONNECT_FAIL_CODE = -33,
        INTERFACE_REGISTER_TIMEOUT = -41,
        INTERFACE_TOKEN_EXPIRATION = -42,
        INTERFACE_ILLEGAL_ORGANIZATION_ID = -43,
        INTERFACE_INTERNET_CONNECTING_TIMEOUT = -44,
        INTERFACE_CONNECTING_TO_UDS_TIMEOUT = -45,
        INTERFACE_DEVICE_REGISTERING_TIMEOUT = -46,
        INTERFACE_INTERNET_NOT_FIND_WIFI_SSID = -47,
        INTERFACE_INTERNET_WIFI_CONNECT_FAIL = -48,
        INTERFACE_CONNECTING_TO_UDS_FAIL_ACCESS_INTERNET = -49,
        INTERFACE_CONNECTING_TO_UDS_FAIL_CONNECT_CLOUD_SERVER = -50,
        INTERFACE_DEVICE_REGISTERING_CONFLICT = -51,
        INTERFACE_MQTT_ERR = -52,
        INTERFACE_ROOT_CA_PATH_ERR = -53,
        INTERFACE_ROOT_CA_VALUE_ERR = -54,
        INTERFACE_CLIENT_CA_PATH_ERR = -55,
        INTERFACE_CLIENT_CA_VALUE_ERR = -56,
        INTERFACE_CLIENT_KEY_PATH_ERR = -57,
        INTERFACE_CLIENT_KEY_VALUE_ERR = -58,
        INTERFACE_EAP_USER_IDENTITY_VALUE_NULL = -59,
        INTERFACE_DOCK_PROVISION_ING = -60,
        INTERFACE_DOCK_PROVISION_ENCRYPTION_TYPE_ERR = -61,
        INTERFACE_DOCK_PROVISION_GCM_ENCRYPTION_ERR = -62,
        INTERFACE_DOCK_PROVISION_CALCULATE_SHARED_KEY_ERR = -63,
        INTERFACE_DOCK_PROVISION_ECB_ENCRYPTION_ERR = -64,
        INTERFACE_EAP_USER_PASSWORD_VALUE_NULL = -65,
        INTERFACE_WIFI_SSID_VALUE_NULL = -66,
        INTERFACE_WIFI_PASSWORD_VALUE_NULL = -67,
        INTERFACE_WIFI_TYPE_NOT_SUPPORTED = -68,
        INTERFACE_DEVICE_PROVISION_TOKEN_EXPIRED = -69,
        INTERFACE_DEVICE_ABORT_PROVISION = -70,
        INTERFACE_DEVICE_WAIT_NOTIFY_TIMEOUT = -71,
        INTERFACE_DEVICE_WAIT_NOTIFY_ERROR = -72,
        _INTERFACE_UNKNOWN_ERR = -100,
        INTERFACE_API_DEVICE_OFF = (-10),
        INTERFACE_COMMAND_BUSY = (-1),
        INTERFACE_COMMAND_FAILURE = (-3),
        INTERFACE_COMMAND_TIMEOUT = (-4),
        INTERFACE_COMMAND_NOT_SUPPORT = (-5),
        INTERFACE_API_CONFIGURE_SUC = 0
    }

    
    /// <summary>
    /// Cdecl must match the native caller's convention, or the stack is left unbalanced after each
    /// call. Any instance handed to native code must stay referenced while native code may still
    /// call it, or the garbage collector can reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void funcConfigureNetStatus(ref Dock_Register_Provision_State status);

    /// <summary>
    /// A progress event of the dock's provisioning, as the native library passes it to the callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Dock_Register_Provision_State
    {
        /// <summary>
        /// Four single-byte fields with no padding between them make a 4-byte record.
        /// </summary>
        public byte State_Code;
        public byte State_Param1;
        public byte State_Param2;
        public byte State_Param3;
    }

    /// <summary>
    /// The dock's provisioning state as GetProvisionState fills it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProvisionStatus
    {
        /// <summary>
        /// Four 32-bit ints in a fixed order, 16 bytes in all.
        /// </summary>
        public int Provision_Status;
        public int Internet_Status;
        public int Cloud_Register_State;
        public int errCode;
    }

    /// <summary>
    /// The network settings handed to the native library by value; the strings go as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NetworkConfigStruct
    {
        /// <summary>
        /// A 32-bit type code comes first. Each string after it is marshalled as a pointer to a
        /// UTF-16 string, and a null field is passed as a null pointer.
        /// </summary>
        public int _type;
        public string _ssid;
        public string _password;
        public string _dbUserName;
        public string _dbPassword;
        public string _rootCa;
        public string _clientCa;
        public string _clientCaKey;
        public string _clientCaKeyPassword;
    }
}
