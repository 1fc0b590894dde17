/*
 * Holds the fixed strings and numbers the dock manager shares across its parts: WMI query text and
 * object paths, XML node and attribute names, file and registry locations, status codes, waiting
 * times and log message text. Nothing here runs or keeps state, and every member is a compile-time
 * const except one nested enum and two static fields near the end. Many strings are fragments
 * meant to be joined. Some begin or end with a space, a backslash or a {0} placeholder, and those
 * edges decide whether the joined result is valid. C# copies const values into every assembly that
 * reads them at build time, so callers in other assemblies must be rebuilt after a value changes
 * here.
 */
using System;

namespace DockManager
{
    /// <summary>
    /// Several members hold equal values: VERSION and VERSION_EXE, NAME and Name, FileName and
    /// REGISTRY_FILENAME, and the GUID pairs noted below. A change to one does not carry over to
    /// its twin, so search by value as well as by name before editing.
    /// </summary>
    public static class Constants
    {
        // VARIABLES
        public const string GUI_EXE = "dockmgr";
        public const string SCHD_EXE = "dockmgr.schd";
        public const string SYSTEM = "SYSTEM";

        // CONSTANTS
        public const int QUERYHW_CODE = 201;
        public const int FWUPDATE_CODE = 202;
        public const int FWCHECK_CODE = 203;
        public const int UPDATE_FIRMWARE = 207;
        public const int DOCK_DETECTTION_STATE = 208;

        // DOCK DETECTION CONSTANTS

        public const string DOCK_DEVICE_QUERY = "Win32_PnPEntity";
        public const string DOCK_SOUND_DEVICE = "Win32_SoundDevice";
        /// <summary>
        /// The leading space lets this clause append straight after a class name. For example,
        /// SELECT_QUERY + DOCK_DEVICE_QUERY + QUERY_CONDITION gives "SELECT * FROM Win32_PnPEntity
        /// WHERE DeviceID like '%VID%' AND DeviceID like '%PID%'". The % wildcards match VID and
        /// PID anywhere in the ID and carry no underscore, unlike the VID and PID prefixes further
        /// down.
        /// </summary>
        public const string QUERY_CONDITION = " WHERE DeviceID like '%VID%' AND DeviceID like '%PID%'";
        /// <summary>
        /// The entries are separated by bare commas with no space after them. Splitting on ','
        /// therefore yields the exact names without trimming, and none of the names may contain a
        /// comma.
        /// </summary>
        public const string DOT_NET = "Microsoft .NET Framework 2.0,Microsoft .NET Framework 2.0 Service Pack 1,Microsoft .NET Framework 2.0 Service Pack 2,Microsoft .NET Framework 3.0,Microsoft .NET Framework 3.0 Service Pack 1,Microsoft .NET Framework 3.0 Service Pack 2,Microsoft .NET Framework 3.5,Microsoft .NET Framework 3.5 Service Pack 1,Microsoft .NET Framework 4.0 Client,Microsoft .NET Framework 4.0 Full";
        /// <summary>
        /// These are WMI object path templates: a namespace path, then a colon, then the class
        /// name. The {0} slot takes a machine name, so string.Format with "." yields a path
        /// starting "\\.\root\" on the local machine. The verbatim @ string keeps each backslash
        /// literal.
        /// </summary>
        public const string DOCK_DEVICE = @"\\{0}\root\Evritra\Dock_Device:DockDevice";
        public const string DOCK_MANAGER_INVENTORY_USB = @"\\{0}\root\Evritra\Dock_Manager_Inventory:DockDeviceUSB";
        public const string DOCK_MANAGER_INVENTORY_DISPLAY_PORT = @"\\{0}\root\Evritra\Dock_Manager_Inventory:DockDeviceDisplayPort";
        public const string DOCK_MANAGER_UPDATES = @"\\{0}\root\Evritra\Dock_Manager_Updates:DockManager";

        /// <summary>
        /// This is a regular C# string, so "\\\\" compiles to two backslashes. WQL string escaping
        /// then reads those two as one literal backslash. With {0} set to "VID_0000&amp;PID_0000",
        /// the query matches device IDs that begin "USB\VID_0000&amp;PID_0000", and the trailing %
        /// allows any instance suffix.
        /// </summary>
        public const string PNP_ENTITY = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\{0}%'";
        /// <summary>
        /// The leading backslash makes this a tail to concatenate onto a base folder that has no
        /// trailing separator. Path.Combine treats a second argument starting with a backslash as
        /// rooted and drops the first argument, so that call would not join these paths.
        /// </summary>
        public const string CONFIG_PATH = @"\Lenovo\DockManager\Config\usb-descriptor.xml";

        public const string NODE_ATTRIBUTE_DEVICENAME = "DeviceName";
        public const string NODE_DEVICENAME_BILLBOARD = "USB Billboard Device";
        /// <summary>
        /// This XPath has no leading slash, so it is evaluated relative to a context node such as a
        /// device element. Each step must match the element names in the descriptor XML exactly,
        /// including case.
        /// </summary>
        public const string NODE_DEVICEDESCRIPTOR = @"ConnectionInfo/ConnectionInfoStruct/DeviceDescriptor";
        /// <summary>
        /// The "ns" prefix in this XPath only resolves if the same prefix, NAMESPACE_PREFIX, is
        /// registered in an XmlNamespaceManager passed to the query. Changing one of the two
        /// without the other makes the select fail.
        /// </summary>
        public const string NODE_USBTREE = @"//ns:UsbTree";
        public const string NODE_ROOTHUB = "RootHub";
        public const string NAMESPACE_PREFIX = "ns";
        public const string NAMESPACE_DESCRIPTION = "";
        public const string USB_VIEW = "usbview.exe";
        public const string NODE_ATTRIBUTE_ISERIALNUMBER = "ISerialNumber";
        public const string NODE_ATTRIBUTE_IPRODUCT = "IProduct";
        /// <summary>
        /// The spelling "BcdDevice" must match the attribute name in the descriptor XML exactly.
        /// XPath attribute lookups are case-sensitive.
        /// </summary>
        public const string NODE_ATTRIBUTE_BCDDEVICE = "BcdDevice";
        /// <summary>
        /// The trailing backslash lets FILEWATCHER_HWFILENAME or FILEWATCHER_FWFILENAME be appended
        /// directly, giving "...\Config\HWINFO.txt". FILEPACKAGE_PATH has no trailing backslash, so
        /// anything joined onto it needs its own separator.
        /// </summary>
        public const string FILEWATCHER_PATH = @"\Lenovo\DockManager\Config\";
        public const string FILELOGS_PATH = @"\Evritra\DockManager\Logs\";
        public const string FILEPACKAGE_PATH = @"\Evritra\DockManager\Packages";
        public const string FILEWATCHER_HWFILENAME = "HWINFO.txt";
        public const string FILEWATCHER_FWFILENAME = "FWINFO.txt";

        public const string LOCAL_PATH = @"\\203.0.113.10\Evritra";
        public const string ADDRESS_WEB_SUB = "download.dockvendor.example";
        /// <summary>
        /// These are bare file names with no folder part. Whatever code uses them must supply the
        /// directory.
        /// </summary>
        public const string DB_FILE = "database.xml";
        public const string VERSION = "version.exe";
        public const string DM_SUPPORTED_DOCKS = "dm-supported-docks.json";
        public const string ROOT_HUB = "ROOT_HUB30";
        public const string DOCK_ATTACHED_HISTORY_LIST = "dm-dockattach-history.json";

        // UWP DOCK DETECTION
        public const string QUERY_SELECT = "Select * From ";
        public const string SELECT_QUERY = "SELECT * FROM ";


        // DISPLAY PORT MACRO SCHD
        public const string SET_DMC_POWER_OFF = "Script\\SetDMCPmOff.ps1";
        public const string DOCKTYPEATTRIB_DOCKID = "dock_identifier";
        public const string DOCKTYPEATTRIB_MACHINETYPE = "machine_type";
        public const string DISPLAYLINK_DESCRIPTION = "DisplayLink USB Device";
        public const string QUERY_WMIMONITORS = "Select * From Win32_PnPEntity Where PnPClass='Monitor'";
        /// <summary>
        /// "\\\\.\\ROOT\\WMI" compiles to \\.\ROOT\WMI, the local machine's root\wmi namespace.
        /// That is where the WmiMonitorConnectionParams class named in QUERY_WMCONNECTIONPARAMS
        /// lives, so the scope and the query belong together.
        /// </summary>
        public const string SCOPE_WMICONNECTIONPARAMS = "\\\\.\\ROOT\\WMI";
        /// <summary>
        /// This path names a namespace only, with no ":Class" tail. That makes it a scope for a
        /// ManagementScope, not an object path like the {0} templates above.
        /// </summary>
        public const string QUERY_DOCKDEVICE = "\\\\.\\ROOT\\EVRITRA\\DOCK_MANAGER";
        public const string QUERY_WMCONNECTIONPARAMS = "SELECT * FROM WmiMonitorConnectionParams";
        /// <summary>
        /// Same template form as the paths near the top: {0} takes the machine name, and the text
        /// after the colon is the WMI class whose methods are called. WmiGetMonitorRawEEdidV1Block,
        /// BlockId and BlockContent further down name that class's method and its parameters.
        /// </summary>
        public const string WMI_MONITORDESCRIPTIONMETHODS = @"\\{0}\root\wmi:WmiMonitorDescriptorMethods";
        public const string DEVICEPROPERTY_PNPDEVICEID = "PNPDeviceID";
        public const string DOCKDEVICE = "DockDevice";
        public const string DeviceID = "DeviceID";


        /// <summary>
        /// The display-port output value is held as the text "10", not an integer. Any comparison
        /// with a VideoOutputTechnology property therefore needs that property converted to string
        /// first.
        /// </summary>
        public const string VIDEOUTTECH_DISPLAYPORTEXTERNAL = "10";
        public const int INSTANCE_INDEX = 1;
        public const int DEVICENODEPROPERTY_CONTAINERID = 37;
        public const int DEVICENODEPROPERTY_CHILD_INSTANCE = 2;
        public const int DEVICENODEPROPERTY_CHILD_MANUFACTURER = 12;

        // GUID
        public const string HID_GUID = "745A17A0-74D3-11D0-B6FE-00A0C90F57DA";
        public const string USB_GUID = "36fc9e60-c465-11cf-8056-444553540000";
        public const string NETWORK_GUID = "4D36E972-E325-11CE-BFC1-08002BE10318";
        public const string AUDIO_GUID = "4d36e96c-e325-11ce-bfc1-08002be10318";
        public const string DISPLAY_GUID = "4d36e968-e325-11ce-bfc1-08002be10318";
        public const string BILLBOARD_GUID = "88bae032-5a81-49f0-bc3d-a4ff138216d6";
        public const string PORTABLE_DEVICE_GUID = "eec5ad98-8080-425f-922a-dabf3de3f69a";

        // REPOSITORY RETRIEVAL
        public const string VERY_SILENT = "/VERYSILENT";
        public const string SHOW_VER = "/ShowVer";
        public const string PRODUCT = "Product";
        public const string SERIAL_NUMBER = "SN";
        public const string MAC_ADDRESS = "MAC address";
        public const string DOCK_FW_VERSION = "Dock FW version";
        public const string DOCK_VERSION = "Dock version";
        public const string PACKAGE_VERSION = "Package version";
        public const string PACKAGE = "/Package";
        public const string FILES = "Files";
        public const string FILE = "File";
        public const string NAME = "Name";
        public const string CRC = "CRC";
        public const string INSTALL = "Install";
        public const string EXTRACT_COMMAND = "ExtractCommand";
        public const string RETURN_CODE = "rc";
        public const string DEPENDENCIES = "Dependencies";
        public const string AND = "And";
        public const string EXTERNAL_DETECTION = "_ExternalDetection";
        public const string INNO_SETUP_CMD = "SUPPRESSMSGBOXES";
        public const string FWU = "fwu";
        public const string FileName = "FileName";
        public const string LocalPath = "LocalPath";
        public const string Location = "Location";
        public const string RUNAS = "runas";
        public const string VERSION_EXE = "version.exe";
        /// <summary>
        /// The trailing space lets a number follow directly, giving for example "Return Code: 0".
        /// </summary>
        public const string EXIT_CODE = "Return Code: ";
        public const string HTTP = "https:";
        public const string XML = ".xml";
        public const string EXE = ".exe";
        /// <summary>
        /// This is a suffix appended to a base name, so "tool" + _VERSION gives "tool_version.exe".
        /// Because it starts with an underscore, it must not be joined with another separator.
        /// </summary>
        public const string _VERSION = "_version.exe";
        public const string FileType = "FileType";
        public const string External = "External";
        public const string Installer = "Installer";
        public const string TXT = ".txt";

        //CIFileRead.cs
        public const string Category = "Category";
        public const string Package = "Package";
        public const string cat = "category";
        public const string Advanced_Firmware = "Advanced Firmware";
        public const string Firmware = "Firmware";
        public const string loc = "location";
        public const string System = "System";
        public const string mtm = "mtm";
        public const string os = "os";
        public const string SystemCompatibility_Id = "SystemCompatibility_Id";
        public const string SystemCompatibility = "SystemCompatibility";
        public const string Package_Id = "Package_Id";
        public const string name = "name";
        public const string NA = "N/A";
        public const string PACKAGEPATH = "%PACKAGEPATH%";
        public const string XML_VERSION = "version";



        // CHECK SIGNED CERTIFICATE
        public const string SUBJECT = "CN=Evritra";
        public const string X509CERTIFICATE = "X509Certificate";

        //CHECK EXE AND XML SIGNED CERTIFICATE
        public const string CheckExeIsValid = "CheckExeIsValid()";
        public const string CheckFrimwareXMLIsValid = "CheckFrimwareXMLIsValid()";
        public const string GetCertFirmwareXML = "GetCertFirmwareXML()";
        public const string GetCertNameFromSigned = "GetCertNameFromSigned()";
        public const string Name = "Name";
        public const string HardwareID = "HardwareID";
        public const string OnDockDetection = "OnDockDetection()";
        public const string EXCEPTION = "Exception: ";
        public const string DockAttachedHistoryList = "DockAttachedHistoryList()";
        public const string ID = "ID: ";
        public const string SaveDockInformation = "SaveDockInformation()";
        /// <summary>
        /// These prefixes carry an underscore, so they match device-ID segments such as
        /// "VID_0000&amp;PID_0000". QUERY_CONDITION above matches "VID" and "PID" without it.
        /// </summary>
        public const string VID = "VID_";
        public const string PID = "PID_";
        public const string MACHINE1 = "40AV";
        public const string MACHINE2 = "40AN";
        public const string GetDockHardwareID = "GetDockHardwareID()";
        public const string GetMACAddress = "GetMACAddress()";
        public const string GenerateDockDevice = "GenerateDockDevice()";
        public const string Pass = "Pass";
        public const string Fail = "Fail";
        public const string Exception = "Exception";

        /// <summary>
        /// The members take implicit values from IDLE = 0 up to UPDATING_FW = 4. Inserting a member
        /// before the end shifts the numbers of every member after it, which matters wherever a
        /// DockStatus is stored or compared as an int.
        /// </summary>
        public enum DockStatus
        {
            IDLE,
            DOWNLOADING_FW,
            CALLING_SHOWVER,
            CHECKING_FW_VERSION_TOOL,
            UPDATING_FW
        }
        /// <summary>
        /// These are small-number codes kept apart from the 200-range values at the top, with
        /// Default being 0. The numbers are not contiguous, so they cannot be treated as a range or
        /// as array indexes.
        /// </summary>
        public const int Default = 0;
        public const int firmwareCheck = 2;
        public const int detachEvent = 3;
        public const int attachEvent = 4;
        public const int firmwareUpdateCheck = 5;
        public const int firmwareUpdate = 7;
        /// <summary>
        /// The waiting times are in milliseconds: 60 × 1000 = 60000, 2 × 60 × 1000 = 120000, and 40
        /// × 60 × 1000 = 2400000. Each fits well within int, so it can be passed straight to APIs
        /// that take an int timeout.
        /// </summary>
        public const int WaitingTime1Minute = 60000;
        public const int WaitingTime2Minutes = 120000;
        public const int WaitingTime40Minutes = 2400000;
        /// <summary>
        /// YES and NO are upper-case text values. Compare them case-insensitively if the stored
        /// text might differ in case.
        /// </summary>
        public const string YES = "YES";
        public const string NO = "NO";
        /// <summary>
        /// These status codes are strings, not ints. UpdateFW and GeneratingDockDevice share "0",
        /// and NoUpdateAvailable and DoneGenerateDockDevice share "1". A reader of a stored status
        /// therefore needs context to tell which meaning applies, and the value alone cannot
        /// separate them.
        /// </summary>
        public const string UpdateFW = "0";
        public const string GeneratingDockDevice = "0";
        public const string NoUpdateAvailable = "1";
        public const string DoneGenerateDockDevice = "1";
        public const string FirmwareUpdateStatusDefault = "2";
        public const string FirmwareUpdateHangUpORFailed = "4";
        public const string NoFirmwareUpdateFoundOrException = "5";
        public const string UpdateSuccess = "6";
        public const string EvritraCertnotFound = "7";
        public const string BatteryLessThan25 = "8";
        public const string DownloadOrUpdateComplete = "100";
        public const string EMPTY = "";
        public const string REPO_LOCATION = "https://";

        // registry names
        public const string ExecuteFWVersion = nameof(ExecuteFWVersion);
        public const string ProceedFirmwareUpdate = nameof(ProceedFirmwareUpdate);
        public const string ExecuteFirmwareCheck = nameof(ExecuteFirmwareCheck);
        public const string AskBeforeFirmwareUpdate = nameof(AskBeforeFirmwareUpdate);
        public const string RepositoryLocation = nameof(RepositoryLocation);

        /// <summary>
        /// DebugEnable is a string literal, not nameof. Renaming this constant leaves the registry
        /// value name unchanged.
        /// </summary>
        public const string DebugEnable = "DebugEnable";

        /// <summary>
        /// The constant names here differ from their values: ProxyAddress holds "ProxyServer" and
        /// ProxyPort holds "Port". Search by value when tracing which registry or configuration
        /// entry is meant.
        /// </summary>
        public const string ProxyAddress = "ProxyServer";
        public const string ProxyPort = "Port";
        public const string ProxyUser = "User";
        public const string ProxyPassword = "Password";

        /// <summary>
        /// These labels name getter and setter methods as text for logging-style use, each with a
        /// "()" suffix. Several pair with the nameof registry names above without sharing their
        /// text.
        /// </summary>
        public const string ProceedFirmwareUpdateFunc = @"ProceedFirmwareUpdate()";
        public const string ExecuteFirmwareCheckFunc = @"ExecuteFirmwareCheck()";
        public const string ExecuteFWVersionFunc = @"ExecuteFWVersion()";
        public const string SetFirmwareVersion = @"SetFirmwareVersion()";
        public const string SetProceedFirmwareUpdate = @"SetProceedFirmwareUpdate()";
        public const string SetExecuteFirmwareCheck = @"SetExecuteFirmwareCheck()";
        public const string SetFirmwareDownloadProgress = @"SetFirmwareDownloadProgress()";
        public const string SetFirmwareUpdateProgress = @"SetFirmwareUpdateProgress()";
        public const string AskBeforeFirmwareUpdateFunc = @"AskBeforeFirmwareUpdate()";
        public const string SetDockDeviceAttached = @"SetDockDeviceAttached()";
        public const string SetExecuteDockHardwareInquiry = @"SetExecuteDockHardwareInquiry()";
        public const string GetDockDeviceAttached = @"GetDockDeviceAttached()";
        public const string SetPopupFirmwareUpdateDialog = @"SetPopupFirmwareUpdateDialog()";
        public const string SetFirmwareUpdateStatus = @"SetFirmwareUpdateStatus()";
        public const string SetFirmwareCheckStatus = @"SetFirmwareCheckStatus()";
        public const string ExecuteFirmwareVersionTool = @"ExecuteFirmwareVersionTool()";
        public const string GetRepositoryLocationFunc = @"GetRepositoryLocation()";

        public const string LOCAL_EXCEPTION = "EXCEPTION";




        // FIRMWARE UPDATE PROCESS
        public const string CalculateHashAndCompareCRC = "CalculateHashAndCompareCRC()";
        /// <summary>
        /// Arguments ends with a space so that an image name follows it. For example, Arguments +
        /// VERSION_EXE gives "/F /IM version.exe", which tells taskkill to force-end processes by
        /// image name.
        /// </summary>
        public const string TaskKill = "taskkill";
        public const string Arguments = "/F /IM ";
        public const string Temp = ".tmp";
        /// <summary>
        /// Both values start with "|" so they can be appended to a preceding value as a separated
        /// marker. Joining them adds no other separator.
        /// </summary>
        public const string Update = "|update";
        public const string NoUpdate = "|noupdate";
        public const string NoFWUInstaller = "nofwuinstaller";

        // REPOSITORY RETRIEVAL

        public const string DownloadFWPackage = "DownloadFWPackage()";
        public const string DownloadFWVersion = "DownloadFWVersion()";
        public const string ExtractFWPackage = "ExtractFWPackage()";
        public const string FirmwareXMLDownload = "FirmwareXMLDownload()";
        public const string DockRepository = "DockRepository()";
        public const string DownloadDB = "DownloadDB()";
        public const string CopyFileFromLocalRepository = "CopyFileFromLocalRepository()";
        /// <summary>
        /// The header name and value sit together as one "Name: value" line. This suits an API that
        /// accepts a whole header string rather than a separate name and value.
        /// </summary>
        public const string BrowseAndDownload = "User-Agent: BrowseAndDownload";
        public const string DockRepositoryNetwork = "DockRepositoryNetwork()";
        public const string DownloadFirmware = "DownloadFirmware()";
        public const string Downloaded = "Downloaded: ";
        public const string DownloadFileAsync = "DownloadFileAsync()";
        public const string BrowseNetwork = "BrowseNetwork()";
        public const string ExecuteFWUpdateTool = "ExecuteFWUpdateTool()";
        public const string FirmwareUpdate = "FirmwareUpdate()";
        /// <summary>
        /// The upper-case PASS, FAIL and EXCEPT variants end with ";", which makes them usable as
        /// delimited pieces. Pass, Fail and Exception further up hold the same words without it.
        /// </summary>
        public const string PASS = "Pass;";
        public const string FAIL = "Fail;";
        public const string EXCEPT = "Exception;";
        public const string GetMachineXMLDATA = "GetMachineXMLDATA()";
        public const string GetDatabaseXMLData = "GetDatabaseXMLData()";
        public const string GetFirmwareXMLData = "GetFirmwareXMLData()";
        public const string GetCMDArguements = "GetCMDArguements()";
        public const string GetExtractCommand = "GetExtractCommand()";
        public const string GetExternalDetectionCMD = "GetExternalDetectionCMD()";

        // ENUMERATE USB INSTANCES
        public const string GUID1 = "{4D36E965-E325-11CE-BFC1-08002BE10318}";
        public const string CDROMs = "CDROMs";
        public const string GUID2 = "{4d36e967-e325-11ce-bfc1-08002be10318}";
        public const string Disk_Drives = "Disk Drives";
        public const string GUID3 = "{4d36e968-e325-11ce-bfc1-08002be10318}";
        public const string Display_Adapters = "Display Adapters";
        public const string GUID4 = "{4D36E969-E325-11CE-BFC1-08002BE10318}";
        public const string Floppy_Controllers = "Floppy Controllers";
        public const string GUID5 = "{4D36E980-E325-11CE-BFC1-08002BE10318}";
        public const string Floppy_Disks = "Floppy Disks";
        public const string GUID6 = "{4D36E96A-E325-11CE-BFC1-08002BE10318}";
        public const string Hard_Drive_Controllers = "Hard Drive Controllers";
        public const string GUID7 = "{6BDD1FC1-810F-11D0-BEC7-08002BE2092F}";
        public const string IEEE_1394_host_controllers = "IEEE 1394 host controllers";
        public const string GUID8 = "{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}";
        public const string Cameras_and_Scanners = "Cameras and Scanners";
        public const string GUID9 = "{4d36e96b-e325-11ce-bfc1-08002be10318}";
        public const string Keyboards = "Keyboards";
        public const string GUID10 = "{4D36E96D-E325-11CE-BFC1-08002BE10318}";
        public const string Modems = "Modems";
        public const string GUID11 = "{4d36e96f-e325-11ce-bfc1-08002be10318}";
        public const string Mice_and_pointing_devices = "Mice and pointing devices";
        public const string GUID12 = "{4D36E972-E325-11CE-BFC1-08002BE10318}";
        public const string Network_Adapters = "Network Adapters";
        public const string GUID13 = "{4D36E978-E325-11CE-BFC1-08002BE10318}";
        public const string Ports = "Ports";
        public const string GUID14 = "{4D36E97B-E325-11CE-BFC1-08002BE10318}";
        public const string SCSI_and_RAID_controllers = "SCSI and RAID controllers";
        public const string GUID15 = "{4D36E97D-E325-11CE-BFC1-08002BE10318}";
        public const string System_buses_bridges_etc = "System buses, bridges, etc";
        public const string GUID16 = "{745A17A0-74D3-11D0-B6FE-00A0C90F57DA}";
        public const string HIDClass = "HIDClass";
        public const string GUID17 = "{36fc9e60-c465-11cf-8056-444553540000}";
        public const string USB_Controllers = "USB Controllers";

        // ENUMERATE DOCK MONITORS
        public const string EnumerateDockMonitors = "EnumerateDockMonitors()";
        public const string GetMonitorsFromDisplayLink = "GetMonitorsFromDisplayLink()";
        public const string GetMonitorsFromWMI = "GetMonitorsFromWMI()";
        public const string Description = "Description";
        public const string Manufacturer = "Manufacturer";
        public const string Active = "Active";
        public const string InstanceName = "InstanceName";
        public const string WmiGetMonitorRawEEdidV1Block = "WmiGetMonitorRawEEdidV1Block";
        public const string BlockId = "BlockId";
        public const string BlockContent = "BlockContent";
        public const string VideoOutputTechnology = "VideoOutputTechnology";


        //IS DOCK ATTACHED
        public const string EnumerateUsbInstances = "EnumerateUsbInstances";
        public const string IsDockExist = "IsDockExist()";
        public const string WMI_Query = "WMI Query ";
        public const string OnStart = "OnStart()";
        public const string OnStop = "OnStop()";
        public const string OnShutdown = "OnShutdown()";
        public const string OnPause = "OnPause()";
        public const string OnContinue = "OnContinue()";
        public const string OnCustomCommand = "OnCustomCommand()";
        /// <summary>
        /// WITHIN 2 makes WMI poll for creation events every 2 seconds. Because AND binds tighter
        /// than OR, the filter reads (PnPEntity with the NETWORK_GUID class) OR (PnPEntity with the
        /// BILLBOARD_GUID class). RemoveQuery on the next line applies the same filter to deletion
        /// events.
        /// </summary>
        public const string InsertQuery = "SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.ClassGuid = '{4d36e972-e325-11ce-bfc1-08002be10318}' OR TargetInstance ISA 'Win32_PnPEntity'AND TargetInstance.ClassGuid = '{88bae032-5a81-49f0-bc3d-a4ff138216d6}'";
        public const string RemoveQuery = "SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.ClassGuid = '{4d36e972-e325-11ce-bfc1-08002be10318}' OR TargetInstance ISA 'Win32_PnPEntity'AND TargetInstance.ClassGuid = '{88bae032-5a81-49f0-bc3d-a4ff138216d6}'";
        /// <summary>
        /// This filter has three arms: two PnPEntity class GUIDs, plus any Win32_USBHub instance
        /// with no class filter at all. The spacing around "'Win32_PnPEntity'AND" and "}'OR"
        /// depends on the quotes acting as token boundaries in WQL.
        /// </summary>
        public const string InsertOthersQuery = "SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.ClassGuid = '{4d36e96e-e325-11ce-bfc1-08002be10318}' OR TargetInstance ISA 'Win32_PnPEntity'AND TargetInstance.ClassGuid = '{745a17a0-74d3-11d0-b6fe-00a0c90f57da}'OR TargetInstance ISA 'Win32_USBHub'";
        public const string RemoveOthersQuery = "SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.ClassGuid = '{4d36e96e-e325-11ce-bfc1-08002be10318}' OR TargetInstance ISA 'Win32_PnPEntity'AND TargetInstance.ClassGuid = '{745a17a0-74d3-11d0-b6fe-00a0c90f57da}'OR TargetInstance ISA 'Win32_USBHub'";
        /// <summary>
        /// These two are static fields rather than const. They are read at run time instead of
        /// being copied into callers, and code in the same assembly can reassign them. UserNameText
        /// names the single property that the query selects, so the two must change together.
        /// </summary>
        internal static string WMI_CURRENTUSER_QUERY = "SELECT UserName FROM Win32_ComputerSystem";
        internal static string UserNameText = "UserName";

        //DOCK HW INVENTORY
        public const string MachineType = nameof(MachineType);
        public const string MACAddress = nameof(MACAddress);
        public const string Dock_Device = "Dock_Device()";
        public const string FWVersion = nameof(FWVersion);

        //DOCK UPDATE INVENTORY
        public const string Dock_Manager_Inventory_USB = "Dock_Manager_Inventory_USB()";
        public const string Dock_Manager_Inventory_Display = "Dock_Manager_Inventory_Display()";

        //DOCK UPDATE DATA
        public const string Dock_Manager_Updates = "Dock_Manager_Updates()";
        /// <summary>
        /// As above, nameof ties each value to its identifier. DockId, FWUpdateDate, NewVersion,
        /// OldVersion and UpdateStatus each equal their own names.
        /// </summary>
        public const string DockId = nameof(DockId);
        public const string FWUpdateDate = nameof(FWUpdateDate);
        public const string NewVersion = nameof(NewVersion);
        public const string OldVersion = nameof(OldVersion);
        public const string UpdateStatus = nameof(UpdateStatus);
        public const string GetUpdatesHistory = @"GetUpdatesHistory()";

        //ZIP PACKAGE
        public const string ZIP_DIR = @"C:\Program Files (x86)\7-Zip\7z.exe";

        //Message ID Success Code
        public const string MessageIdSuccess0x0001 = "Dock detected.";
        public const string MessageIdSuccess0x0002 = "Reading Database File.";
        public const string MessageIdSuccess0x0003 = "Accessing Repository.";
        public const string MessageIdSuccess0x0004 = "New version found.";
        public const string MessageIdSuccess0x0005 = "Downloading Firmware.";
        public const string MessageIdSuccess0x0006 = "Checking update Firmware.";
        public const string MessageIdSuccess0x0007 = "Updating Firmware.";
        public const string MessageIdSuccess0x0008 = "Update Firmware success.";
        public const string MessageIdSuccess0x0009 = "Getting device information.";
        public const string MessageIdSuccess0x0010 = "Getting update history.";
        public const string MessageIdSuccess0x0011 = "Update history found.";
        public const string MessageIdSuccess0x0012 = "Creating new namespace provider.";
        public const string MessageIdSuccess0x0013 = "Namespace has been successfully created.";
        public const string MessageIdSuccess0x0014 = "Application Registry has been successfully created.";
        public const string MessageIdSuccess0x0015 = "Start Scanning for Dock Device.";
        public const string MessageIdSuccess0x0016 = "Able to check ProceedFirmwareUpdate Registry.";
        public const string MessageIdSuccess0x0017 = "Able to check ExecuteFirmwareCheck Registry.";
        public const string MessageIdSuccess0x0018 = "Able to check ExecuteDockHWInquiry Registry.";
        public const string MessageIdSuccess0x0019 = "Able to check ExecuteFWVersion Registry.";
        /// <summary>
        /// The trailing space lets the new value follow directly. For example, this text + YES
        /// gives "DockDeviceInformation has been successfully set to YES".
        /// </summary>
        public const string MessageIdSuccess0x0020 = "DockDeviceInformation has been successfully set to ";
        public const string MessageIdSuccess0x0021 = "FirmwareVersion has been successfully set to ";
        public const string MessageIdSuccess0x0022 = "ProceedFirmwareUpdate has been successfully set to ";
        public const string MessageIdSuccess0x0023 = "ExecuteFirmwareCheck has been successfully set to ";
        public const string MessageIdSuccess0x0024 = "Dock Manager service started.";
        public const string MessageIdSuccess0x0025 = "Saving information of Dock Device has been successfully save.";
        public const string MessageIdSuccess0x0026 = "Firmware Download completed.";
        public const string MessageIdSuccess0x0028 = "Service stopped successfully.";
        public const string MessageIdSuccess0x0029 = "Service shutdown successfully.";
        public const string MessageIdSuccess0x0030 = "Service is in paused status.";
        public const string MessageIdSuccess0x0031 = "Service resumed successfully.";
        public const string MessageIdSuccess0x0032 = "Able to check AskBeforeFirmwareUpdate Registry.";
        public const string MessageIdSuccess0x0034 = "Namespace Dock Device and Class Name DockDevice has been successfully created.";
        public const string MessageIdSuccess0x0035 = "Namespace Dock Manager Inventory and Class Name DockDeviceUSB has been successfully created.";
        public const string MessageIdSuccess0x0036 = "Namespace Dock Manager Updates and Class Name DockManaager has been successfully created.";
        public const string MessageIdSuccess0x0037 = "Dock Device was removed.";
        public const string MessageIdSuccess0x0038 = "Successfully queryd the Updates History.";
        public const string MessageIdSuccess0x0039 = "Namespace Dock Manager Inventory and Class Name DockDeviceDisplayPort has been successfully created.";
        public const string MessageIdSuccess0x0040 = "File successfully extracted.";
        public const string MessageIdSuccess0x0042 = "Dock ID or MAC Address found.";
        public const string MessageIdSuccess0x0043 = "DeviceNodeList_Count: ";
        public const string MessageIdSuccess0x0044 = "Checking firmware update.";
        public const string MessageIdSuccess0x0045 = "Downloading firmware version.";
        public const string MessageIdSuccess0x0046 = "Database has been successfully downloaded.";
        public const string MessageIdSuccess0x0048 = "Namespace Dock Device and Class Name DockDevice has already existed.";
        public const string MessageIdSuccess0x0049 = "Dock Device successfully generated.";
        public const string MessageIdSuccess0x0050 = "Firmware Package has been successfully downloaded.";
        public const string MessageIdSuccess0x0051 = "Updating Firmware.";
        public const string MessageIdSuccess0x0052 = "Firmware needs to update.";
        public const string MessageIdSuccess0x0053 = "Able to generate data from Machine XML.";
        public const string MessageIdSuccess0x0054 = "Reading Firmware XML File.";
        public const string MessageIdSuccess0x0055 = "Able to generate data from firmware XML.";
        public const string MessageIdSuccess0x0056 = "Able to generate data from Database XML.";
        public const string MessageIdSuccess0x0057 = "File CRC matched with the existing version.";
        public const string MessageIdSuccess0x0058 = "Firmware has been successfully downloaded.";
        public const string MessageIdSuccess0x0059 = "Extracting Firmware Package.";
        public const string MessageIdSuccess0x0063 = "Digital Signature Information: Subject Evritra found.";
        public const string MessageIdSuccess0x0064 = "Clear All USB and Display Port Instances.";
        public const string MessageIdSuccess0x0065 = "Clear All Instances.";
        public const string MessageIdSuccess0x0066 = "Update Dock information if already exists in the dock info json file.";
        public const string MessageIdSuccess0x0067 = "Start USB Enumeration";
        public const string MessageIdSuccess0x0068 = "Selected device: "; // Add info value
        public const string MessageIdSuccess0x0069 = "Selected device base container id: "; // Add info value
        public const string MessageIdSuccess0x0070 = "Clear all usb objects of dock "; // add value
        public const string MessageIdSuccess0x0071 = "Number of root hubs: "; // add value
        public const string MessageIdSuccess0x0072 = "Number of detected children: "; // add value
        /// <summary>
        /// Unlike the appended messages around it, this one holds a {0} placeholder and needs
        /// string.Format. Formatting it with 3 gives "...ethernet devices: 3", while plain
        /// concatenation would leave the "{0}" in the text.
        /// </summary>
        public const string MessageIdSuccess0x0073 = "Number of same container id with ethernet devices: {0}"; // add value
        public const string MessageIdSuccess0x0074 = "DETECTED USB: "; // add value
        public const string MessageIdSuccess0x0076 = "Application is running under system account.";
        public const string MessageIdSuccess0x0077 = "Application is running under current user.";

        //Message ID Error Code
        public const string MessageIdError0x0001 = "Unhandle Exception/Something went wrong.";
        public const string MessageIdError0x0002 = "Dock not detected.";
        public const string MessageIdError0x0003 = "Error upon reading the XML file.";
        public const string MessageIdError0x0004 = "Failed to download firmware.";
        public const string MessageIdError0x0005 = "Failed to update Firmware.";
        public const string MessageIdError0x0006 = "Unable to get device information.";
        public const string MessageIdError0x0007 = "No update history found.";
        public const string MessageIdError0x0008 = "Reporting Issues";
        public const string MessageIdError0x0009 = "Created namespace is already exists.";
        public const string MessageIdError0x0010 = "Local repository not found.";
        public const string MessageIdError0x0011 = "File repository not found.";
        public const string MessageIdError0x0012 = "Failed to create Application Registry.";
        public const string MessageIdError0x0013 = "Unable to check ProceedFirmwareUpdate Registry.";
        public const string MessageIdError0x0014 = "Unable to check ExecuteFirmwareCheck Registry.";
        public const string MessageIdError0x0015 = "Unable to check ExecuteDockHWInquiry Registry.";
        public const string MessageIdError0x0016 = "Unable to check ExecuteFWVersion Registry.";
        public const string MessageIdError0x0017 = "Unable to set DockDeviceInformation Registry.";
        public const string MessageIdError0x0018 = "Unable to set FirmwareVersion Registry.";
        public const string MessageIdError0x0019 = "Unable to set ProceedFirmwareUpdate Registry.";
        public const string MessageIdError0x0020 = "Unable to set ExecuteFirmwareCheck Registry.";
        public const string MessageIdError0x0021 = "Given MaxFileSize value in the registry is not an integer or is unparsable.";
        public const string MessageIdError0x0022 = "Value does not exist in the registry!";
        public const string MessageIdError0x0023 = "Firmware not found.";
        public const string MessageIdError0x0024 = "Dock Device not found.";
        public const string MessageIdError0x0025 = "Database file not found.";
        public const string MessageIdError0x0026 = "Unable to check AskBeforeFirmwareUpdate Registry.";
        public const string MessageIdError0x0027 = "Unable to set AskBeforeFirmwareUpdate Registry.";
        public const string MessageIdError0x0028 = "Unable to Updates History.";
        public const string MessageIdError0x0029 = "Dock Hardware ID not found.";
        public const string MessageIdError0x0030 = "Dock Device Name not found.";
        public const string MessageIdError0x0031 = "No file to extract.";
        public const string MessageIdError0x0032 = "Unable to extract firmware.";
        public const string MessageIdError0x0034 = "Dock ID or MAC Address not found.";
        public const string MessageIdError0x0035 = "Unable to create Dock_Device Namespace and DockDevice Innstance.";
        public const string MessageIdError0x0036 = "Unable to create Dock_Manager_Inventory Namespace and DockDeviceUSB Instance.";
        public const string MessageIdError0x0037 = "Unable to create Dock_Manager_inventory Namespace and DockDeviceDisplayPort Instance.";
        public const string MessageIdError0x0038 = "Unable to create Dock_Manager_Updates Namespace and DockManager Instance.";
        public const string MessageIdError0x0039 = "No Monitor detected at dock with ContainerID: ";
        public const string MessageIdError0x0040 = "Something Went wrong...DisplayLink";
        public const string MessageIdError0x0041 = "Something Went wrong...WMI";
        public const string MessageIdError0x0042 = "Update failed due to unexpected.(Hang-up)";
        public const string MessageIdError0x0043 = "Update cannot start due to battery level is under 25%";
        public const string MessageIdError0x0044 = "Unable to download database file.";
        public const string MessageIdError0x0046 = "Unable to generate dock deivce.";
        public const string MessageIdError0x0047 = "No firmware update available.";
        public const string MessageIdError0x0048 = "File CRC did not matched with the existing version.";
        public const string MessageIdError0x0049 = "Firmware version not found.";
        public const string MessageIdError0x0050 = "Network not found. Please check your internet connection.";
        public const string MessageIdError0x0054 = "Repository location not found.";
        public const string MessageIdError0x0055 = "File directory not found.";
        public const string MessageIdError0x0056 = "XML Format is incorrect.";
        public const string MessageIdError0x0057 = "Unable to generate firmware info.";
        public const string MessageIdError0x0058 = "Unable to generate external detection command.";
        public const string MessageIdError0x0060 = "Unable to process firmware version tool.";
        public const string MessageIdError0x0061 = "File is currenlty running.";
        public const string MessageIdError0x0062 = "InnoSetup command arguments found. Cannot process InnoSetup.";
        public const string MessageIdError0x0063 = "Arguments not found.";
        public const string MessageIdError0x0064 = "Unable to extract firmware package.";
        public const string MessageIdError0x0065 = "Digital Signature Information: Subject Evritra not found.";
        public const string MessageIdError0x0067 = "Unable to download firmware package.";
        public const string MEssageIdError0x0068 = "Unable to download file.";
        public const string MessageIdError0x0069 = "Category not found in xml.";
        public const string MessageIdError0x0070 = "No application is running under system account.";
        public const string MessageIdError0x0071 = "No application is running under current user.";
        public const string MessageIdError0x0072 = "No dockmgr.schd running";
        public const string MessageIdError0x0073 = "Unable to check RepositoryLocation Registry.";

        /// <summary>
        /// These key paths carry no hive and spell out WOW6432Node, so a 64-bit process reaches the
        /// keys of the 32-bit registry view. Prefixed with UserRoot and a backslash, they form a
        /// full key name of the kind Registry.GetValue accepts.
        /// </summary>
        public const string ApplicationRegistry = @"Software\WOW6432Node\Evritra\Dock Manager\User Settings\Application";
        public const string SchedulerRegistry = @"Software\WOW6432Node\Evritra\Dock Manager\User Settings\Scheduler";
        public const string GeneralUserRegistry = @"Software\WOW6432Node\Evritra\Dock Manager\User Settings\General";
        /// <summary>
        /// This path repeats GeneralUserRegistry with Policies inserted, giving a policy location
        /// for the same General settings. LogRegistry below is ApplicationRegistry with "\Log"
        /// added, so the two paths must change together.
        /// </summary>
        public const string GeneralGroupRegistry = @"Software\WOW6432Node\Policies\Evritra\Dock Manager\User Settings\General";
        public const string LogRegistry = @"Software\WOW6432Node\Evritra\Dock Manager\User Settings\Application\Log";
        /// <summary>
        /// Despite the name UserRoot, the value names the local-machine hive. For example, UserRoot
        /// + "\\" + ApplicationRegistry gives a full key path beginning
        /// "HKEY_LOCAL_MACHINE\Software\WOW6432Node\".
        /// </summary>
        public const string UserRoot = "HKEY_LOCAL_MACHINE";

        /// <summary>
        /// These are registry value names, not key paths. REGISTRY_FILENAME holds the same
        /// "FileName" text as the FileName constant above.
        /// </summary>
        public const string REGISTRY_FILENAME = "FileName";
        public const string REGISTRY_LEVEL = "Level";
        public const string REGISTRY_LOGMAXFILESIZE = "LogfileMaxSize";
        public const string REGISTRY_LOGFILEAGETOCLEANUP = "LogfileAgeToCleanup";


    }



}
