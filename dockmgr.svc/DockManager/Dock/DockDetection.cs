/*
 * Detects attached docks and keeps one active dock record current for the service and its client.
 * DetectDock rebuilds lstCurrentDocks, first from a native billboard scan (FindDevicesFromDll
 * through EnumerateBillboard) and then from USB network adapters (EnumerateUSBLAN). It picks
 * ActiveDockDevice and hands it to RefreshActiveDock on a worker task, which completes the record,
 * sends it to the client as JSON through MemoryMappedFileHelper, and stores it in WMI and the
 * attach history. Insert and remove notifications enter through DockDetectionWhenInsert and
 * DockDetectionWhenRemove, which use dicVID_PID to drop repeats, and OnDockNotFound resets the
 * shared state. For the 40AF type the file also copies a built-in adapter's MAC onto the dock
 * adapter and records how to undo it in the exe config and a batch file; firmware checks and
 * updates work on the active dock and report results as command codes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DockManagerProvider;
using Microsoft.Win32;
using Newtonsoft.Json;
using DockManager.Firmware;
using DockManager.WMI;

namespace DockManager.Dock
{
    public class DockDetection
    {
        private string dockHardwareID;
        /// <summary>
        /// Filled from the matching attach-history entry by DockAttachedHistoryList and reset to an
        /// empty string by OnDockNotFound.
        /// </summary>
        public static string lastUpdateFrom;
        private string usbPID;
        private string usbVID;
        /// <summary>
        /// Holds the third ';'-separated field of the last firmware update status parsed in
        /// ProceedFirmwareUpdate; OnDockNotFound clears it.
        /// </summary>
        public static string xmlVersion;

        //prevent duplicate operations when multiple notifications arrive at the same time
        private static readonly object detect_lock = new object();
        /// <summary>
        /// Taken by CreatesWMIProvider, so USB and display enumeration started by overlapping
        /// refreshes run one after the other.
        /// </summary>
        private static readonly object enumerator_lock = new object();
        /// <summary>
        /// Taken by both SaveDockDeviceToWMI overloads, so WMI writes and attach-history additions
        /// from the several background tasks do not interleave.
        /// </summary>
        private static readonly object json_lock = new object();
        /// <summary>
        /// Held across the power-management change, the native FindDevices call and the power
        /// restore in FindDevicesFromDll, so only one thread at a time uses the native library and
        /// flips the power flags.
        /// </summary>
        private static readonly object dll_lock = new object();
        /// <summary>
        /// DetectDock reads this before taking detect_lock: a caller that sees true returns at once
        /// instead of waiting for the lock. It is set back to false at the end of detection and
        /// again in DetectDock's catch block.
        /// </summary>
        public static bool isDetecting = false;//FindDevice find device is time consuming
        /// <summary>
        /// A value of 1 marks a VID/PID whose insert has been handled and 0 one whose removal has
        /// been handled, so repeated notifications for the same state are skipped. OnDockNotFound
        /// clears the whole map, and DockDetectionWhenRemove drops an entry when the 40AF adapter
        /// is still present.
        /// </summary>
        public static Dictionary<string, int> dicVID_PID = new Dictionary<string, int>();//create a dictionary to keep open track of the port status
        /// <summary>
        /// Detected docks currently connected.
        /// </summary>
        public static List<DockDeviceInDockDetection> lstCurrentDocks = new List<DockDeviceInDockDetection>();//it must be static
        /// <summary>
        /// Result of Dock_NetConfig_SDKAPI.FindDockDevice for the provisioning-capable types. Any
        /// value other than 0 stops RefreshActiveDock before provisioning. DetectDock sets it back
        /// to null when no dock is found.
        /// </summary>
        internal static int? iFindDevice = null;
        private DockManager.WMI.WMIProvider wmip = new DockManager.WMI.WMIProvider();
        private DockManager.Firmware.FWUpdate fwu = new Firmware.FWUpdate();
        private DockManager.Firmware.FWDownload fwd = new Firmware.FWDownload();
        public static bool isUsbMonitor { get; private set; } = false;
        public static bool setDockAttached = false;
        /// <summary>
        /// Dock Device info being notified.
        /// </summary>
        private static DockDeviceInDockDetection _ActiveDockDevice = null;
        /// <summary>
        /// The dock currently handled.
        /// </summary>
        public static DockDeviceInDockDetection ActiveDockDevice
        {
            // The != here compares references, because only Equals is overridden and not the
            // operator. Any different instance therefore replaces the stored one, even when both
            // carry the same DockId.
            set
            {
                if (_ActiveDockDevice != value)
                {
                    // assign the value
                    _ActiveDockDevice = value;
                }
            }

            get { return _ActiveDockDevice; }
        }

        /// <summary>
        /// Per-dock record kept in lstCurrentDocks and sent to the client as JSON. dockDevice
        /// carries the identity and version data; the other fields are filled by RefreshActiveDock,
        /// firmware update and provisioning.
        /// </summary>
        public class DockDeviceInDockDetection
        {
            /// <summary>
            /// Dock Device info, MachineType, SerialNumber and MACAddress, FWVersion info attached, which read from BIOS.
            /// </summary>
            public DockManager.WMI.WMIProvider.DockDevice dockDevice { get; set; }

            /// <summary>
            /// VID_xxxx&PID_yyyy
            /// </summary>
            public string currentDockVIDPID { get; set; }

            /// <summary>
            /// Dock Device Name. ThinkPad xx Ultra Dock.
            /// </summary>
            public string dockDeviceName { get; set; }

            /// <summary>
            /// Audio VID_xxxx&PID_yyyy from config file accoding to machineType.
            /// </summary>
            public string audioDevice { get; set; }

            /// <summary>
            /// 0:Unknown; 1:Billboard Mcu; 2:CP2201; 3:Calliope
            /// </summary>
            public int query_way { get; set; }

            /// <summary>
            /// To record transfered FW version when firmware updating.
            /// </summary>
            public string transferedFWVersion { get; set; }

            /// <summary>
            /// See class Constants.DockStatus.
            /// </summary>
            public Constants.DockStatus DockState { get; set; }

            /// <summary>
            /// 20W
            /// </summary>
            public string adapterPower { get; set; }

            /// <summary>
            /// 10W
            /// </summary>
            public string deliveryPower { get; set; }

            /// <summary>
            /// [dock_detection.py], when provisioning.
            /// </summary>
            public string provisioningStatus { get; set; }

            /// <summary>
            /// If the docks are identical (i.e. the attached DockId is the same).
            /// </summary>
            public override bool Equals(object obj)
            {
                // Two records are equal only when both DockIds are non-blank and match ignoring
                // case. A record whose DockId is blank is not equal even to itself, and a null
                // dockDevice on either side makes the comparison throw.
                DockDeviceInDockDetection other = obj as DockDeviceInDockDetection;
                return other != null
                    && !string.IsNullOrWhiteSpace(dockDevice.DockId)
                    && !string.IsNullOrWhiteSpace(other.dockDevice.DockId)
                    && string.Compare(dockDevice.DockId, other.dockDevice.DockId, true) == 0;
            }
        }

        /// <summary>
        /// One supported-dock entry from configuration, looked up in
        /// DockManagerApplication.dicSupportedDocks by machine type. dock_identifier may hold
        /// several VID/PID pairs separated by '/'; DockExist and ChangePowerManagement split them
        /// apart.
        /// </summary>
        [Serializable]
        public class DockMachineType
        {
            public string device_name { get; set; }

            public string dock_identifier { get; set; }

            public string audio_identifier { get; set; }

            public string machine_type { get; set; }

            /// <summary>
            /// 0:Unknown; 1:Billboard Mcu; 2:CP2201; 3:Calliope
            /// </summary>
            public int query_way { get; set; }
        }

        [Serializable]
        public class DeviceInfo //object of this class is sent to Client. The members must have public access.
        {
            public string machineType { get; set; }
            public string serialNumber { get; set; }
            public string fwVersion { get; set; }
        }

        /// <summary>
        /// The caller passes an unmanaged buffer and a ';'-separated list of machine types in
        /// filter. The code then reads count as the number of DockDeviceInDLL records written to
        /// the buffer. The Cdecl calling convention must match the native export.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(@"GetBillboardDevices.dll", EntryPoint = "FindDevices", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern bool FindDevices(string filter, IntPtr pDockDevice, ref int count);

        [System.Runtime.InteropServices.DllImport(@"GetBillboardDevices.dll", EntryPoint = "ReleaseDockDevices", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern bool ReleaseDockDevices(IntPtr pDockDevice);

        /// <summary>
        /// The sequential Unicode layout must mirror the native record exactly. Each ByValTStr
        /// string is an inline array of SizeConst UTF-16 characters, so changing a size or the
        /// field order would shift every later field and the record stride FindDevicesFromDll uses
        /// to step through the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DockDeviceInDLL
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public string MachineType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
            public string SerialNumber;

            /// <summary>
            /// FWVersion.ToString("X4").Insert(2, ".").Insert(1, ".")
            /// </summary>
            public int FWVersion;

            /// <summary>
            /// EnumerateBillboard formats idVendor and idProduct as four uppercase hex digits each
            /// to build currentDockVIDPID.
            /// </summary>
            public int idVendor;
            public int idProduct;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
            public string ContainerID;

            /// <summary>
            /// EnumerateBillboard looks up the MAC of the network interface whose Description
            /// equals this name, and uses it as DockId when SerialNumber is blank.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string LANFriendlyName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
            public string DockId;
        }

        /// <summary>
        /// Passed to RefreshAvailableFWVersion, where it only appears in log messages.
        /// </summary>
        private enum RefreshAvailableFWVersionCallFrom
        {
            FirmwareUpdateCheck = 1,
        }

        /// <summary>
        /// WMI event watchers on the dock network adapter's NDIS media events, created when
        /// WatchMediaConnect turns on. Turning it off stops them and detaches the handlers but
        /// keeps the objects.
        /// </summary>
        private static System.Management.ManagementEventWatcher disconnectWatcher = null;
        private static System.Management.ManagementEventWatcher connectWatcher = null;
        private static bool _WatchMediaConnect = false;
        /// <summary>
        /// While a connect or disconnect event is being handled, further events of the same kind
        /// return at once instead of queueing behind it.
        /// </summary>
        private static bool bConnectHandled = false;
        private static bool bDisconnectHandled = false;
        /// <summary>
        /// Setting this to true subscribes to media connect and disconnect events for the 40AF
        /// dock's USB network adapter. Setting it to false stops those subscriptions. Setting the
        /// value it already has does nothing.
        /// </summary>
        public static bool WatchMediaConnect
        {
            get
            {
                return _WatchMediaConnect;
            }

            set
            {
                if (value != _WatchMediaConnect)
                {
                    if (value == true)
                    {
                        {
                            // Create an event query to be notified when the dock network adapter is connected or disconnected.
                            string instanceName = "";
                            // The adapter's USB PNPDeviceID must start with the 40AF entry's
                            // dock_identifier. The C# literal "\\\\" becomes two backslashes,
                            // which WQL reads as one literal backslash in the LIKE pattern.
                            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE PNPDeviceID LIKE 'USB\\\\" + DockManagerApplication.dicSupportedDocks["40AF"].dock_identifier + "%'");
                            ManagementObjectCollection collection = searcher.Get();
                            // Watchers are created only when exactly one adapter matches. With
                            // none or several, nothing is watched, yet the property still reads
                            // true afterwards because the flag is set below regardless.
                            if (collection.Count == 1)
                            {
                                foreach (ManagementObject queryObj in collection)
                                {
                                    instanceName = queryObj["Name"].ToString();

                                    // The NDIS status classes in root\wmi are matched by
                                    // InstanceName, which here is the adapter's Name from
                                    // Win32_NetworkAdapter.
                                    disconnectWatcher = new System.Management.ManagementEventWatcher("root\\wmi", "SELECT * FROM MSNdis_StatusMediaDisconnect WHERE InstanceName = '" + instanceName + "'");
                                    disconnectWatcher.EventArrived += new System.Management.EventArrivedEventHandler(DisconnectWatcher_EventArrived);
                                    disconnectWatcher.Start();

                                    connectWatcher = new System.Management.ManagementEventWatcher("root\\wmi", "SELECT * FROM MSNdis_StatusMediaConnect WHERE InstanceName = '" + instanceName + "'");
                                    connectWatcher.EventArrived += new System.Management.EventArrivedEventHandler(ConnectWatcher_EventArrived);
                                    connectWatcher.Start();
                                }
                            }
                        }
                    }
                    else
                    {
                        // These null checks cover turning the watch off when it never found its
                        // adapter and so never created a watcher.
                        if (disconnectWatcher is not null)
                        {
                            disconnectWatcher.Stop();
                            disconnectWatcher.EventArrived -= new System.Management.EventArrivedEventHandler(DisconnectWatcher_EventArrived);
                        }
                        if (connectWatcher is not null)
                        {
                            connectWatcher.Stop();
                            connectWatcher.EventArrived -= new System.Management.EventArrivedEventHandler(ConnectWatcher_EventArrived);
                        }
                    }

                    _WatchMediaConnect = value;
                }
            }
        }

        /// <summary>
        /// On media connect, reapplies the MAC clone for the active dock. Nothing happens when no
        /// dock is active or when the dock is in the UPDATING_FW or CALLING_SHOWVER state.
        /// </summary>
        private static void ConnectWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (bConnectHandled)
                return;

            bConnectHandled = true;

            if (ActiveDockDevice != null
                && ActiveDockDevice.DockState is not Constants.DockStatus.UPDATING_FW
                && ActiveDockDevice.DockState is not Constants.DockStatus.CALLING_SHOWVER)
            {
                var instanceName = (string)e.NewEvent.GetPropertyValue("InstanceName");
                Logger.InfoLogs(nameof(ConnectWatcher_EventArrived), $"Network connected: {instanceName}");

                string modifiedMac = "";
                // The 2 is only the callFrom tag written to EnableMacAddressClone's log. The
                // cloned MAC returned through modifiedMac is not used here.
                EnableMacAddressClone(ref modifiedMac, 2);
            }

            bConnectHandled = false;
        }

        /// <summary>
        /// On media disconnect of an active 40AF dock, undoes the clone. With Source and Target
        /// recorded in config, it rebuilds both adapters by name and restores them directly.
        /// Otherwise it falls back to running the restore batch file when that file exists.
        /// </summary>
        private static void DisconnectWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (bDisconnectHandled)
                return;

            bDisconnectHandled = true;

            if (ActiveDockDevice != null
                && ActiveDockDevice.DockState is not Constants.DockStatus.UPDATING_FW
                && ActiveDockDevice.DockState is not Constants.DockStatus.CALLING_SHOWVER)
            {
                var instanceName = (string)e.NewEvent.GetPropertyValue("InstanceName");
                Logger.InfoLogs(nameof(DisconnectWatcher_EventArrived), $"Network disconnected: {instanceName}");

                if (ActiveDockDevice != null
                    && string.Compare("40AF", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    //Add this block, because that when uninstall dockmanager, the EnableMacAddressClone regkey has already been deleted.
                    Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                    if (configuration.AppSettings.Settings.AllKeys.Contains("Source") && configuration.AppSettings.Settings.AllKeys.Contains("Target"))
                    {
                        DockManager.Utils.Adapter source = new DockManager.Utils.Adapter(configuration.AppSettings.Settings["Source"].Value.ToString(), "");

                        //查找802.3接口网卡作为Target
                        DockManager.Utils.Adapter target = new DockManager.Utils.Adapter(configuration.AppSettings.Settings["Target"].Value.ToString(), DockManagerApplication.dicSupportedDocks["40AF"].dock_identifier);

                        // This overload clears the target's registry MAC and re-enables the source
                        // adapter. It removes the config records only when that re-enable
                        // succeeds, and then deletes the batch file.
                        DisableMacAddressClone(source, target);
                    }
                    else
                    {
                        // Without Source and Target in config, the batch file written by
                        // RestoreMacAddressCloneBatSave is the only remaining record of what to
                        // undo.
                        string batFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uninstall.bat");
                        if (File.Exists(batFilePath))
                        {
                            bool ret = DisableMacAddressClone();
                            Logger.ProcessLogs("OnStop()", $"DockDetection.DisableMacAddressClone() returned status: {ret}");
                        }
                    }
                }
            }

            bDisconnectHandled = false;
        }

        /// <summary>
        /// Cached setting. It is null until the first read, and each read replaces it from the
        /// policy registry value whenever that value exists.
        /// </summary>
        private static bool? _MacAddressCloneEnabled = null;
        /// <summary>
        /// When the policy registry value is present, it decides the result on every read. Without
        /// it, the cached value is returned. On the very first read, the value comes from the exe
        /// config's EnableMacAddressClone entry, parsed with bool.Parse, so any text other than
        /// True or False throws; a missing entry gives false.
        /// </summary>
        public static bool MacAddressCloneEnabled
        {
            get
            {
                using (RegistryKey DmBaseHklm = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Evritra\\Dock Manager\\User Settings\\General"))
                {
                    object objMacAddressCloneEnabled;
                    if (DmBaseHklm is not null && (objMacAddressCloneEnabled = DmBaseHklm.GetValue("MacAddressCloneEnabled")) is not null)
                    {
                        // The policy value counts only as YES in any letter case. For example,
                        // 'yes' gives true, while 'Y', '1' or 'true' give false.
                        _MacAddressCloneEnabled = string.Compare("YES", objMacAddressCloneEnabled.ToString(), StringComparison.OrdinalIgnoreCase) == 0;
                    }
                    else if (_MacAddressCloneEnabled is null)
                    {
                        Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        if (configuration.AppSettings.Settings.AllKeys.Contains("EnableMacAddressClone"))
                        {
                            _MacAddressCloneEnabled = bool.Parse(configuration.AppSettings.Settings["EnableMacAddressClone"].Value);
                        }
                        else
                        {
                            _MacAddressCloneEnabled = false;
                        }
                    }
                }

                return _MacAddressCloneEnabled.Value;
            }
            // Acts only when the value differs from the cached one. For an active 40AF dock, a
            // change from false to true applies the clone and starts media watching, and a change
            // from true to false stops watching and runs the restore batch. The new value is then
            // written to the exe config and cached.
            set
            {
                if (_MacAddressCloneEnabled != value)
                {
                    Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                    if (string.Compare("40AF", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Both branches test the cached value against a concrete true or false. A
                        // change from null, that is before any read, to true or false therefore
                        // applies or undoes nothing and only saves the setting.
                        if (value == true && _MacAddressCloneEnabled == false)
                        {
                            // EnableMacAddressClone reads MacAddressCloneEnabled: it sees the new value.
                            _MacAddressCloneEnabled = value;
                            string modifiedMac = "";
                            EnableMacAddressClone(ref modifiedMac, 3);

                            if (ActiveDockDevice != null && string.Compare("40AF", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                                WatchMediaConnect = true;
                        }
                        else
                        {
                            if (value == false && _MacAddressCloneEnabled == true)
                            {
                                WatchMediaConnect = false;
                                DisableMacAddressClone();
                            }
                        }
                    }

                    // Read again: the clone above saved its Source/Target/Original, which saving the copy
                    // read before it would drop.
                    configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                    // The EnableMacAddressClone key must already exist in appSettings: the indexer
                    // returns null for a missing key, and setting Value on it throws.
                    configuration.AppSettings.Settings["EnableMacAddressClone"].Value = value.ToString();
                    configuration.Save();

                    _MacAddressCloneEnabled = value;
                }
            }
        }

        /// <summary>
        /// Copies the MAC of the best built-in adapter into the dock USB adapter's registry
        /// NetworkAddress and disables the built-in adapter, so the dock uses the host's address.
        /// It runs only when cloning is on, the active dock is 40AF, exactly one dock adapter
        /// exists, that adapter is connected, and no restore batch is present. The return value is
        /// the result of the last step reached, and modifiedMac receives the address written.
        /// </summary>
        public static bool EnableMacAddressClone(ref string modifiedMac, int callFrom)//in DockDetection() or FirmwareUpdateCheck()
        {
            bool ret = false;

            try
            {
                Logger.InfoLogs(nameof(EnableMacAddressClone) + "()", $"enter with {callFrom}.");

                if (false == MacAddressCloneEnabled)
                    return ret;

                // The || short-circuits, so MachineType is read only when a dock is active.
                if (ActiveDockDevice == null
                    || string.Compare("40AF", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) != 0)
                    return ret;


                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE PNPDeviceID LIKE 'USB\\\\" + DockManagerApplication.dicSupportedDocks["40AF"].dock_identifier + "%'");
                ManagementObjectCollection collection = searcher.Get();
                // With zero or several matching dock adapters, nothing is changed and false is
                // returned.
                if (collection.Count == 1)
                {
                    foreach (ManagementObject queryObj in collection)
                    {
                        DockManager.Utils.Adapter target = new DockManager.Utils.Adapter(queryObj, queryObj["Description"].ToString(), queryObj["Name"].ToString(), int.Parse(queryObj["Index"].ToString()));

                        // NetConnectionStatus is a uint16 WMI property. The unboxing cast must
                        // name exactly that type, ushort, or it throws InvalidCastException, which
                        // the outer catch would log.
                        if ((ushort)target.adapter.Properties["NetConnectionStatus"].Value == 2)//Connected
                        {
                            string batFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uninstall.bat");
                            // RestoreMacAddressCloneBatSave creates this file and both
                            // DisableMacAddressClone overloads delete it. Its presence therefore
                            // means a clone is already in place, and reading the built-in
                            // adapter's current address again would be pointless while that clone
                            // stands.
                            if (File.Exists(batFilePath))//软重启场景下不需要重新获取Source
                            {
                                Logger.InfoLogs(nameof(EnableMacAddressClone) + "()", batFilePath + " exists!");

                                string batContent = File.ReadAllText(batFilePath);
                                Logger.InfoLogs(nameof(EnableMacAddressClone) + "()", "Content is " + batContent + "\r\n");

                                return ret;//为了避免重复修改导致问题
                            }


                            string origMacAddr = string.Empty;
                            ManagementObject psysicalAdapter = null;

                            //Find a 100Mbps/1G/2.5G/5G/10G/20G networking device
                            ManagementObjectSearcher searcher2 = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE PNPDeviceID LIKE 'PCI\\\\%' OR PNPDeviceID LIKE 'BTH\\\\%'");
                            // Only PCI- and Bluetooth-enumerated adapters are candidates. The USB
                            // dock adapter itself is therefore never picked as the source.
                            ManagementObjectCollection collection2 = searcher2.Get();
                            List<ManagementObject> line = new List<ManagementObject>();
                            List<ManagementObject> wireless = new List<ManagementObject>();
                            List<ManagementObject> btnet = new List<ManagementObject>();

                            // Each candidate goes into exactly one group. It is wireless if its
                            // name contains Wi-Fi, 5G, 4G or 3G or its AdapterTypeID is 9,
                            // Bluetooth if its name contains Bluetooth, and wired otherwise.
                            // Because the wireless test runs first, a name containing both
                            // Bluetooth and 5G counts as wireless.
                            foreach (ManagementObject queryObj2 in collection2)
                            {
                                if (queryObj2["Name"].ToString().Contains("Wi-Fi")
                                    || (queryObj2["AdapterTypeID"] != null && (ushort)queryObj2["AdapterTypeID"] == 9)//Wireless LAN Adapter
                                    || queryObj2["Name"].ToString().Contains("5G")
                                    || queryObj2["Name"].ToString().Contains("4G")
                                    || queryObj2["Name"].ToString().Contains("3G"))
                                {
                                    wireless.Add(queryObj2);
                                }
                                else if (queryObj2["Name"].ToString().Contains("Bluetooth"))
                                {
                                    btnet.Add(queryObj2);
                                }
                                else
                                {
                                    line.Add(queryObj2);
                                }
                            }

                            // Wired adapters are preferred, then wireless, then Bluetooth. Within
                            // the chosen group, OrderBy(...).Last() takes the highest Speed. For
                            // example, speeds 100000000 and 1000000000 pick the second. Adapters
                            // with a null Speed sort first, so they are chosen only when nothing
                            // else in the group reports one.
                            if (line.Count > 0)
                            {
                                psysicalAdapter = line.OrderBy(o => o["Speed"]).Last();
                            }
                            else if (wireless.Count > 0)
                            {
                                psysicalAdapter = wireless.OrderBy(o => o["Speed"]).Last();
                            }
                            else if (btnet.Count > 0)
                            {
                                psysicalAdapter = btnet.OrderBy(o => o["Speed"]).Last();
                            }
                            else
                            {
                                Logger.InfoLogs(nameof(EnableMacAddressClone) + "()", "No built-in network interface card found!");
                            }

                            DockManager.Utils.Adapter source = null;
                            if (psysicalAdapter is not null)
                            {
                                origMacAddr = psysicalAdapter["MACAddress"] is not null ? psysicalAdapter["MACAddress"].ToString() : "";

                                source = new DockManager.Utils.Adapter(psysicalAdapter, psysicalAdapter["Description"].ToString(), psysicalAdapter["Name"].ToString(), int.Parse(psysicalAdapter["Index"].ToString()));

                                //disconnected, has null as MACAddress
                                if (psysicalAdapter["MACAddress"] is null || String.IsNullOrEmpty(psysicalAdapter["MACAddress"].ToString()))
                                {
                                    // EnableSelf runs only for a source without an address.
                                    // origMacAddr was already read as empty, so the copy step
                                    // further down logs a failure instead of writing a MAC.
                                    ret = source.EnableSelf();
                                }
                            }
                            else
                            {
                                // No built-in adapter exists at all, so nothing is disabled or
                                // written.
                                return ret;
                            }


                            // If the dock adapter's registry MAC already equals the source's
                            // address, ignoring case, only the built-in adapter is disabled again
                            // and nothing new is written.
                            if (!string.IsNullOrEmpty(target.RegistryMac) && string.Compare(target.RegistryMac, source.Mac, true) == 0)
                            {
                                ret = source.DisableSelf();
                            }
                            else
                            {
                                ret = source.DisableSelf();

                                //windows mac addr "001122334455"
                                modifiedMac = origMacAddr.Replace(":", "").Replace("-", "");
                                // For example, 0A:1B:2C:3D:4E:5F and 0A-1B-2C-3D-4E-5F both become
                                // 0A1B2C3D4E5F. An empty result skips the registry write and logs
                                // a failure.
                                if (!string.IsNullOrEmpty(modifiedMac))
                                {
                                    ret = target.SetRegistryMac(modifiedMac);

                                    if (ret is true)
                                    {
                                        Logger.InfoLogs(nameof(EnableMacAddressClone) + "()", target.adaptername + " mac address replaced to " + modifiedMac + ".");


                                        try
                                        {
                                            // The active dock's WMI record now shows the cloned
                                            // address. A failure here is only logged and does not
                                            // stop the batch and config steps that follow.
                                            ActiveDockDevice.dockDevice.MACAddress = modifiedMac;

                                            DockManager.WMI.WMIProvider.Dock_Device(ActiveDockDevice.dockDevice);
                                        }
                                        catch (Exception exception)
                                        {
                                            Logger.ErrorLogs(nameof(EnableMacAddressClone) + "()", exception.Message);
                                        }

                                        // The config is saved only when the batch was written. If
                                        // saving config fails afterwards, the disconnect handler
                                        // still finds the batch file and can undo the clone
                                        // through it.
                                        ret = RestoreMacAddressCloneBatSave(source, target);

                                        if (ret == true)
                                        {
                                            // The dock's DockId is what gets stored as Original.
                                            // While the registry MAC is set, EnumerateUSBLAN reads
                                            // it back as the dock id.
                                            ret = SaveMacAddressCloneInfo2File(source, target, ActiveDockDevice.dockDevice.DockId);
                                        }
                                    }
                                    else
                                    {
                                        Logger.ErrorLogs(nameof(EnableMacAddressClone) + "()", $"modifiedMac is {modifiedMac}.");
                                    }
                                }
                                else
                                {
                                    Logger.ErrorLogs(nameof(EnableMacAddressClone) + "()", target.adaptername + " mac address replaced to " + modifiedMac + " failed!");
                                }
                            }
                        }
                        else
                        {
                            // The adapter is not connected, so only its raw status value is logged
                            // and false is returned.
                            Logger.InfoLogs(nameof(EnableMacAddressClone) + "()", $"target.adapter.Properties[\"NetConnectionStatus\"].Value is {target.adapter.Properties["NetConnectionStatus"].Value}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends up here, for example a missing dicSupportedDocks key or an
                // Index that int.Parse rejects. The method then returns the value ret held at that
                // point.
                Logger.ErrorLogs(nameof(EnableMacAddressClone) + "()", ex.Message);
            }


            return ret;
        }

        /// <summary>
        /// Writes uninstall.bat next to the executable, overwriting any earlier one. The file holds
        /// commands that delete NetworkAddress under the target's registry key and re-enable the
        /// source device by its instance id. DisableMacAddressClone() runs it later. The method
        /// returns false only if reading the registry or writing the file throws.
        /// </summary>
        private static bool RestoreMacAddressCloneBatSave(DockManager.Utils.Adapter source, DockManager.Utils.Adapter target)
        {
            bool ret = false;

            try
            {
                //在原目录下生成或覆盖一个批处理，用于还原mac sysreg.DeleteValue("NetworkAddress");
                string batFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uninstall.bat");
                object value1 = Registry.GetValue($"{Registry.LocalMachine}\\{target.RegistryKey}", @"DeviceInstanceID", "");

                // Registry.GetValue returns null when the key is missing and the given empty
                // default when only the value is missing. In both cases the pnputil line is left
                // out.
                object value2 = Registry.GetValue($"{Registry.LocalMachine}\\{source.RegistryKey}", @"DeviceInstanceID", "");
                using (StreamWriter sw = new StreamWriter(batFilePath, false))
                {
                    sw.WriteLine("@echo off");
                    // Registry.LocalMachine formats as HKEY_LOCAL_MACHINE, so this line becomes
                    // reg delete HKEY_LOCAL_MACHINE\<target key> /v NetworkAddress /f.
                    sw.WriteLine(string.Format("reg delete {0}\\{1} /v NetworkAddress /f", Registry.LocalMachine, target.RegistryKey));
                    if (value2 is not null && !string.IsNullOrEmpty(value2.ToString()))
                    {
                        sw.WriteLine("pnputil /enable-device \"" + value2.ToString() + "\"");//启用物理网卡
                    }
                }

                ret = true;
            }
            catch (Exception exception)
            {
                Logger.ErrorLogs(nameof(RestoreMacAddressCloneBatSave) + "()", exception.Message);
            }


            return ret;
        }

        /// <summary>
        /// Records the applied clone in the exe's appSettings: the current clone setting, the
        /// source and target adapter names used by the disconnect handler, and Original. Each key
        /// is removed before it is added, so exactly one entry per key remains. Returns false if
        /// opening or saving the config throws.
        /// </summary>
        public static bool SaveMacAddressCloneInfo2File(DockManager.Utils.Adapter sourceAdapter, DockManager.Utils.Adapter targetAdapter, string originalMac)
        {
            bool ret = false;

            try
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                configuration.AppSettings.Settings.Remove("EnableMacAddressClone");
                // The value comes from the MacAddressCloneEnabled getter, so a policy registry
                // value, when present, is what gets written.
                configuration.AppSettings.Settings.Add("EnableMacAddressClone", MacAddressCloneEnabled.ToString());
                configuration.AppSettings.Settings.Remove("Source");
                configuration.AppSettings.Settings.Add("Source", sourceAdapter.adaptername);
                configuration.AppSettings.Settings.Remove("Target");
                configuration.AppSettings.Settings.Add("Target", targetAdapter.adaptername);
                configuration.AppSettings.Settings.Remove("Original");
                configuration.AppSettings.Settings.Add("Original", originalMac);
                configuration.Save();

                ret = true;
            }
            catch (Exception exception)
            {
                Logger.ErrorLogs(nameof(SaveMacAddressCloneInfo2File) + "()", exception.Message);
            }

            return ret;
        }

        /// <summary>
        /// Undoes a clone by running the restore batch hidden and then deleting it. Returns true
        /// only when the batch existed and exited with 0. The dock's WMI MAC is reset to its
        /// DockId, and Source, Target and Original are dropped from config, whether or not the
        /// batch ran.
        /// </summary>
        public static bool DisableMacAddressClone()
        {
            bool ret = false;

            try
            {
                string batFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uninstall.bat");
                if (File.Exists(batFilePath))
                {
                    Process process = new Process();
                    process.StartInfo.FileName = batFilePath;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    // WaitForExit is called without a timeout, so this thread blocks until the
                    // batch finishes.
                    process.WaitForExit();
                    Logger.InfoLogs(nameof(DisableMacAddressClone) + "()", $"Exit uninstall.bat with {process.ExitCode}");

                    // The file is deleted even after a nonzero exit code, so a later call finds no
                    // batch to run.
                    File.Delete(batFilePath);
                    if (process.ExitCode == 0)
                        ret = true;
                }
                else
                {
                    Logger.InfoLogs(nameof(DisableMacAddressClone) + "()", $"{batFilePath} not found!");
                }

                try
                {
                    // When no dock is active, this dereference throws and the catch only logs it,
                    // so the config cleanup below still runs.
                    ActiveDockDevice.dockDevice.MACAddress = ActiveDockDevice.dockDevice.DockId;

                    DockManager.WMI.WMIProvider.Dock_Device(ActiveDockDevice.dockDevice);
                }
                catch (Exception exception)
                {
                    Logger.ErrorLogs(nameof(DisableMacAddressClone) + "()", exception.Message);
                }

                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (configuration.AppSettings.Settings.AllKeys.Contains("Target"))
                {
                    Logger.InfoLogs(nameof(DisableMacAddressClone) + "()", configuration.AppSettings.Settings["Target"].Value + " mac address restored in config.");
                    configuration.AppSettings.Settings.Remove("Target");
                }
                if (configuration.AppSettings.Settings.AllKeys.Contains("Source"))
                {
                    configuration.AppSettings.Settings.Remove("Source");
                }
                if (configuration.AppSettings.Settings.AllKeys.Contains("Original"))
                {
                    configuration.AppSettings.Settings.Remove("Original");
                }
                // EnableMacAddressClone is rewritten with the getter's current value, so the
                // setting itself survives. Only the records of the applied clone are removed.
                if (configuration.AppSettings.Settings.AllKeys.Contains("EnableMacAddressClone"))
                {
                    configuration.AppSettings.Settings.Remove("EnableMacAddressClone");
                    configuration.AppSettings.Settings.Add("EnableMacAddressClone", MacAddressCloneEnabled.ToString());
                }

                configuration.Save();
            }
            catch (Exception exception)
            {
                Logger.ErrorLogs(nameof(DisableMacAddressClone) + "()", exception.Message);
            }

            return ret;
        }

        /// <summary>
        /// Undoes a clone directly from adapter objects: it clears the target's registry MAC if one
        /// is set and re-enables the source. Config records are removed only when the source comes
        /// back. The batch file is deleted unless the first step threw. The result is true only
        /// when both the registry clear and the re-enable succeed.
        /// </summary>
        public static bool DisableMacAddressClone(DockManager.Utils.Adapter source, DockManager.Utils.Adapter target)
        {
            bool ret = false;
            bool bClearReg = false;

            try
            {
                // With no registry MAC on the target, bClearReg stays false. That logs a failure
                // and makes the method return false even when the source adapter comes back.
                if (target is not null && !string.IsNullOrEmpty(target.RegistryMac))
                {
                    bClearReg = target.SetRegistryMac("");
                }

                if (bClearReg == true)
                {
                    Logger.InfoLogs(nameof(DisableMacAddressClone) + "()", target.adaptername + " mac address restored.");
                }
                else
                {
                    Logger.ErrorLogs(nameof(DisableMacAddressClone) + "()", target.adaptername + " mac address restored failed!");
                }

                if (source is not null)
                {
                    ret = source.EnableSelf();
                }
            }
            catch (Exception exception)
            {
                Logger.ErrorLogs(nameof(DisableMacAddressClone) + "()", target.adaptername + " mac address restore failed.\r\n" + exception.Message);

                // This early return leaves the WMI MAC, the config records and the batch file as
                // they were.
                return false;
            }

            try
            {
                ActiveDockDevice.dockDevice.MACAddress = ActiveDockDevice.dockDevice.DockId;

                DockManager.WMI.WMIProvider.Dock_Device(ActiveDockDevice.dockDevice);
            }
            catch (Exception exception)
            {
                Logger.ErrorLogs(nameof(DisableMacAddressClone) + "()", exception.Message);
            }

            if (ret == true)
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (configuration.AppSettings.Settings.AllKeys.Contains("Target"))
                {
                    Logger.InfoLogs(nameof(DisableMacAddressClone) + "()", configuration.AppSettings.Settings["Target"].Value + " mac address restored in config.");
                    configuration.AppSettings.Settings.Remove("Target");
                }
                if (configuration.AppSettings.Settings.AllKeys.Contains("Source"))
                {
                    configuration.AppSettings.Settings.Remove("Source");
                }
                if (configuration.AppSettings.Settings.AllKeys.Contains("Original"))
                {
                    configuration.AppSettings.Settings.Remove("Original");
                }
                if (configuration.AppSettings.Settings.AllKeys.Contains("EnableMacAddressClone"))
                {
                    configuration.AppSettings.Settings.Remove("EnableMacAddressClone");
                    configuration.AppSettings.Settings.Add("EnableMacAddressClone", MacAddressCloneEnabled.ToString());
                }
                configuration.Save();
            }

            //验证完毕后恢复
            string batFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uninstall.bat");
            if (File.Exists(batFilePath))
            {
                File.Delete(batFilePath);
            }

            ret = ret && bClearReg;

            return ret;
        }

        /// <summary>
        /// Calls the native FindDevices under dll_lock and copies each returned record into a
        /// managed list. Power management for the matching dock devices is switched off first
        /// through ChangePowerManagement and switched back on afterwards if anything changed.
        /// Errors are logged and give an empty or partial list. The attributes let these catch
        /// blocks also receive corrupted-state exceptions from the native call on runtimes that
        /// honour them.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static List<DockDeviceInDLL> FindDevicesFromDll(string filter, string vidPid)
        {
            string strLogHead = nameof(FindDevicesFromDll) + "()";
            Logger.InfoLogs(strLogHead, $"{(Thread.CurrentThread.ManagedThreadId).ToString()}: enter");

            List<DockDeviceInDLL> lst = new List<DockDeviceInDLL>();

            int count = 0;

            try
            {
                //share resource FindDevices() DLL function call
                lock (dll_lock)
                {
                    int iPower = 0;
                    bool bNeedRestore = false;

                    try
                    {
                        // bNeedRestore is true when at least one device's Enable flag needed
                        // changing. If this call throws, it stays false and nothing is restored
                        // later.
                        bNeedRestore = ChangePowerManagement(vidPid, false, out iPower);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorLogs(strLogHead, ex.Message);
                    }

                    // The buffer has room for five records. The loop below reads count records
                    // from it, each Marshal.SizeOf<DockDeviceInDLL>() bytes after the previous
                    // one.
                    IntPtr pDockDevice = Marshal.AllocHGlobal(Marshal.SizeOf<DockDeviceInDLL>() * 5);
                    try
                    {
                        if (pDockDevice != IntPtr.Zero)
                        {
                            FindDevices(filter, pDockDevice, ref count);
                        }

                        for (int i = 0; i < count; i++)
                        {
                            // Record i starts at base + i × record size. For example, the third
                            // record (i = 2) starts two record sizes past the base pointer.
                            DockDeviceInDLL dev = (DockDeviceInDLL)Marshal.PtrToStructure(pDockDevice + (Marshal.SizeOf(typeof(DockDeviceInDLL)) * i), typeof(DockDeviceInDLL));
                            lst.Add(dev);
                        }
                    }
                    finally
                    {
                        //release all unmanaged memory
                        Marshal.FreeHGlobal(pDockDevice);

                        // The restore sits in finally, so power management is switched back on
                        // even when the native call or marshalling throws.
                        if (bNeedRestore)
                        {
                            try
                            {
                                ChangePowerManagement(vidPid, true, out iPower);
                            }
                            catch (Exception ex)
                            {
                                Logger.ErrorLogs(strLogHead, ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(strLogHead, ex.Message);
            }

            return lst;
        }

        /// <summary>
        /// Handles a dock insert notification for one VID/PID. A second insert for a pair already
        /// marked 1 returns at once. Otherwise the pair is marked 1 and DetectDock runs, and runs
        /// again while no dock has been found.
        /// </summary>
        public static void DockDetectionWhenInsert(string strVidPid)
        {
            try
            {
                if (dicVID_PID.ContainsKey(strVidPid) && dicVID_PID[strVidPid] == 1)
                {
                    Logger.InfoLogs(nameof(DockDetectionWhenInsert) + "()", $"{(Thread.CurrentThread.ManagedThreadId).ToString()}: exit1");
                    return;
                }

                dicVID_PID[strVidPid] = 1;
                Logger.InfoLogs(nameof(DockDetectionWhenInsert) + "()", $"{strVidPid} is set to 1.");

                Logger.InfoLogs(nameof(DockDetectionWhenInsert) + "()", $"{Thread.CurrentThread.ManagedThreadId.ToString()}: Detecting {strVidPid}...");

                int retryCount = 0;

                // With the loop bound retryCount < 3, at most three attempts run: the first at
                // once and the next two after 5-second waits. That is about 10 seconds of waiting
                // before the method gives up.
                do
                {
                    switch (retryCount)
                    {
                        case 0:
                            break;
                        case 1:
                        case 2:
                            Thread.Sleep(5000);
                            break;
                        case 3:
                            Thread.Sleep(10000);
                            break;
                        default:
                            if (retryCount is >= 4 and <= 8)
                                Thread.Sleep(20000);
                            else if (retryCount >= 9 && retryCount <= 3)
                                Thread.Sleep(30000);
                            break;
                    }

                    // DetectDock returns without enumerating while another detection is running.
                    // An attempt can therefore pass without a fresh scan, and the loop then tests
                    // the list the other detection produced.
                    DockDetection.DetectDock(strVidPid);
                    retryCount++;
                }
                while (DockDetection.lstCurrentDocks.Count == 0 && retryCount < 3);

                Logger.InfoLogs(nameof(DockDetectionWhenInsert) + "()", $"retryCount is {retryCount}");
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(nameof(DockDetectionWhenInsert) + "()", ex.Message);
            }
        }

        /// <summary>
        /// Handles a removal notification and re-runs DetectDock, which clears the active dock when
        /// nothing remains. A repeated removal waits 3 seconds and stops if no dock is active. For
        /// the 40AF identifier, the method first checks whether the dock's USB network adapter is
        /// gone and undoes the clone if cloning is on. If exactly one such adapter remains, it
        /// drops the map entry and skips detection.
        /// </summary>
        public static void DockDetectionWhenRemove(string strVidPid)
        {
            try
            {
                if (dicVID_PID.ContainsKey(strVidPid) && dicVID_PID[strVidPid] == 0) {
                    Thread.Sleep(3000);//workaround for the multi-notification in winpe

                    if (ActiveDockDevice == null)
                    {
                        return;
                    }
                } else
                {
                    dicVID_PID[strVidPid] = 0;
                    Logger.InfoLogs(nameof(DockDetectionWhenRemove) + "()", $"{strVidPid} is set to 0.");
                }

                Logger.InfoLogs(nameof(DockDetectionWhenRemove) + "()", $"Removing {strVidPid}...");

                try
                {
                    // The whole strVidPid must equal the 40AF dock_identifier, ignoring case; a
                    // partial match does not count.
                    if (string.Compare(strVidPid, DockManagerApplication.dicSupportedDocks["40AF"].dock_identifier, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Thread.Sleep(1000);

                        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE PNPDeviceID LIKE 'USB\\\\" + DockManagerApplication.dicSupportedDocks["40AF"].dock_identifier + "%'");
                        ManagementObjectCollection collection = searcher.Get();
                        if (collection.Count <= 0)
                        {
                            Logger.InfoLogs(nameof(DockDetectionWhenRemove) + "()", "Removing Hybrid dock...");

                            if (MacAddressCloneEnabled)
                            {
                                WatchMediaConnect = false;

                                DisableMacAddressClone();
                            }
                        }
                        else if (collection.Count == 1)
                        {
                            // Removing the entry, rather than leaving it at 0, lets the next
                            // insert notification for this pair run detection again.
                            dicVID_PID.Remove(strVidPid);
                            return;
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.ErrorLogs(nameof(DockDetectionWhenRemove) + "()", exception.Message ?? "");
                }

                DockDetection.DetectDock();
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(nameof(DockDetectionWhenRemove) + "()", ex.Message);
            }
        }

        /// <summary>
        /// It gets the device info,serial number and firmware from the dock corressponding to the machine type.
        /// </summary>
        public static void RefreshActiveDock(DockDeviceInDockDetection dock, bool bConnectFirstTime = false)
        {
            // Completes the active dock record and publishes it. It resolves the name and type,
            // applies the MAC clone, fills a missing serial, sends the JSON, looks up available
            // firmware, starts the device watchers, reads the firmware version in the background,
            // rebuilds the WMI instances, retries a missing MAC later, runs provisioning for some
            // types and starts network monitoring. An exception ends the remaining steps and is
            // logged, but tasks already started keep running.
            Task task1 = null;
            try
            {
                if (dock == null)
                    return;

                Logger.InfoLogs(nameof(RefreshActiveDock) + "()", "Dock Type: " + dock.dockDevice.MachineType + ", Dock ID: " + dock.dockDevice.DockId
                                                                    + ", Dock Version: " + dock.dockDevice.FWVersion + ", AvailableFWVersion: " + dock.dockDevice.AvailableFWVersion
                                                                    + ", AvailableFWReleaseDate: " + dock.dockDevice.AvailableFWReleaseDate);

                string dockDeviceName;
                // A MachineType longer than four characters is a full device name ending in the
                // type. For example, with 'Sample Dock - 40XY', iPos points at ' - 40', the name
                // becomes 'Sample Dock' and the type becomes the four characters from iPos + 3,
                // '40XY'. Without ' - 40', iPos is -1, Substring throws, and the outer catch ends
                // the refresh.
                if (dock.dockDevice.MachineType.Length > 4)
                {
                    int iPos = dock.dockDevice.MachineType.IndexOf(" - 40");
                    dockDeviceName = dock.dockDevice.MachineType.Substring(0, iPos);
                    dock.dockDevice.MachineType = dock.dockDevice.MachineType.Substring(iPos + 3, 4);
                }
                else
                {
                    // A bare type takes its display name from the supported-docks entry. An
                    // unknown type throws KeyNotFoundException here or in the lookups below.
                    dockDeviceName = DockManagerApplication.dicSupportedDocks[dock.dockDevice.MachineType].device_name;
                }

                dock.audioDevice = DockManagerApplication.dicSupportedDocks[dock.dockDevice.MachineType].audio_identifier;
                dock.dockDeviceName = dockDeviceName;
                dock.query_way = DockManagerApplication.dicSupportedDocks[dock.dockDevice.MachineType].query_way;

                // The 1 is only the callFrom tag for the log. WatchMediaConnect is turned on even
                // when EnableMacAddressClone changed nothing this time.
                if (MacAddressCloneEnabled && string.Compare("40AF", dock.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    string modifiedMac = "";
                    EnableMacAddressClone(ref modifiedMac, 1);

                    WatchMediaConnect = true;
                }

                // Records built in EnumerateUSBLAN start with an empty SerialNumber, and billboard
                // records may have one as well. This block fills it from the PnP device's last
                // known parent.
                if (string.IsNullOrEmpty(dock.dockDevice.SerialNumber))
                {
                    Logger.InfoLogs(nameof(RefreshActiveDock) + "()", $"{dock.dockDevice.MachineType} dock serial number is empty, try to get it from USB device properties.");

                    string currentDockVIDPID = dock.currentDockVIDPID;
                    try
                    {
                        // currentDockVIDPID is matched anywhere in PNPDeviceID, so several devices
                        // of the dock can come back. The first one that reports a friendly name is
                        // used.
                        foreach (ManagementObject queryObj in new ManagementObjectSearcher(null, "SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID like '%" + currentDockVIDPID + "%'").Get().OfType<ManagementObject>())
                        {
                            // GetDeviceProperties takes the key names in the first argument and
                            // returns one property object per key, in the same order, through the
                            // second. So properties[0] holds the friendly name and properties[1]
                            // the parent.
                            object[] oParameters = new object[] { new string[] { "DEVPKEY_Device_FriendlyName", "DEVPKEY_Device_LastKnownParent" }, null };
                            queryObj.InvokeMethod("GetDeviceProperties", oParameters);//ref to https://learn.microsoft.com/en-us/windows/win32/secprov/getdeviceproperties-win32-pnpentity

                            ManagementBaseObject[] properties = (ManagementBaseObject[])oParameters[1];
                            var name = properties[0].Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "Data")?.Value;
                            if (name != null)
                            {
                                var parent = properties[1].Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "Data")?.Value;

                                Logger.InfoLogs(nameof(RefreshActiveDock) + "()", $"name = {name}, parent={parent}");

                                // The serial is the last backslash-separated part of the parent
                                // id. For example, USB\VID_1111&PID_2222\ABC123 gives ABC123. A
                                // null parent throws, and the catch below logs it.
                                dock.dockDevice.SerialNumber = parent.ToString().Split(new char[] { '\\' }).LastOrDefault();

                                Logger.InfoLogs(nameof(RefreshActiveDock) + "()", $"{dock.dockDevice.MachineType} dock serial number is {dock.dockDevice.SerialNumber}");
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorLogs(nameof(RefreshActiveDock) + "()", $"Failed to get {dock.dockDevice.MachineType} dock serial number. " + ex.Message);
                    }
                }

                // The client receives the record as JSON over the shared-memory channel, with
                // command CMD_DisplayState and the string's length.
                string deviceData = JsonConvert.SerializeObject(dock);
                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, deviceData.Length, deviceData);

                task1 = null;
                // Available firmware is looked up only when the record has none yet. With the
                // online repository path, the lookup runs on task1 in the background. With any
                // other repository, it runs inline, and if it yields nothing the client is told to
                // disable firmware upgrade.
                if (string.IsNullOrWhiteSpace(dock.dockDevice.AvailableFWVersion))
                {
                    try
                    {
                        string repo_path = string.Empty;
                        DockManager.Firmware.FWDownload.GetLocalDatabaseFilePath(dock.dockDevice.MachineType, ref repo_path);
                        if (repo_path.Contains("download.evritra.com")) // Using online repository
                        {
                            task1 = Task.Run(() =>
                            {
                                DockManager.Firmware.FWDownload.GetFWPackageVersion(repo_path, false, dock.dockDevice.MachineType);

                                if (string.IsNullOrWhiteSpace(dock.dockDevice.AvailableFWVersion))
                                {
                                    Logger.ErrorLogs(nameof(RefreshActiveDock) + "()", "New firmware version is not available!");
                                }
                                else if (ActiveDockDevice != null)
                                {
                                    // A missing MAC is filled through GetMacAddress before the
                                    // record is re-sent. That call only succeeds when exactly one
                                    // dock is listed and it has no MAC yet.
                                    if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.MACAddress))
                                        ActiveDockDevice.dockDevice.MACAddress = GetMacAddress();

                                    string deviceData = JsonConvert.SerializeObject(ActiveDockDevice);
                                    MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, deviceData.Length, deviceData);

                                    SaveDockDeviceToWMI(dock.dockDevice, false, true);
                                }
                            });
                        }
                        else // Using private repository
                        {
                            DockManager.Firmware.FWDownload.GetFWPackageVersion(repo_path, false, dock.dockDevice.MachineType);

                            if (string.IsNullOrWhiteSpace(dock.dockDevice.AvailableFWVersion))
                            {
                                Logger.ErrorLogs(nameof(RefreshActiveDock) + "()", "New firmware version in private firmware repository is not available! Please check your dock type and OS type.");
                                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisableFirmwareUpgrade, 0, ""); // Disable firmware upgrade if self-managed repository is not available.
                            }
                            else if (ActiveDockDevice != null)
                            {
                                if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.MACAddress))
                                    ActiveDockDevice.dockDevice.MACAddress = GetMacAddress();

                                deviceData = JsonConvert.SerializeObject(ActiveDockDevice);
                                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, deviceData.Length, deviceData);

                                SaveDockDeviceToWMI(dock.dockDevice, false, true);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorLogs(nameof(RefreshActiveDock) + "()", ex.Message);
                    }
                }

                // The watchers for the dock's other devices start only when both exist;
                // OnDockNotFound stops them again when the dock is gone.
                if (DockManagerApplication.insertOthersWatcher != null && DockManagerApplication.removeOthersWatcher != null)
                {
                    DockManagerApplication.insertOthersWatcher.Start();
                    DockManagerApplication.removeOthersWatcher.Start();
                }

                if (string.IsNullOrEmpty(dock.dockDevice.FWVersion)) // Query firmware version via fw tool
                {
                    // task2 runs the slow /ShowVer query off this thread. It first waits for
                    // task1, so the online version lookup and the tool query never run at the same
                    // time.
                    Task task2 = new Task(new Action(() =>
                    {
                        if (task1 is not null && !task1.IsCompleted)
                            task1.Wait();

                        // The refreshed dock's type is used; for a dock removed in the meantime
                        // the tool query returns an empty version and nothing is recorded.
                        string tmpDockVersion = GetVersionFromFWTool(dock.dockDevice.MachineType).Result;

                        if (ActiveDockDevice != null)
                        {
                            // The tool result is stored and sent even when it is empty or
                            // 'unknown'.
                            ActiveDockDevice.dockDevice.FWVersion = tmpDockVersion;
                            string deviceData = JsonConvert.SerializeObject(ActiveDockDevice);
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, deviceData.Length, deviceData);

                            SaveDockDeviceToWMI(dock.dockDevice, false, true);
                        }
                    }));
                    task2.Start();
                }

                // Provider instances are cleared and rebuilt from the current record.
                // CreatesWMIProvider then re-enumerates USB and display instances under
                // enumerator_lock.
                try {
                    DockManagerProvider.DockDevice.ClearAllDockDeviceInstance();
                    DockManagerProvider.DockDeviceUSB.ClearAllUSBInstance();
                    DockManagerProvider.DockDeviceDisplayPort.ClearAllDisplayPortInstance();
                    SaveDockDeviceToWMI(dock.dockDevice, false, true);
                    CreatesWMIProvider();
                } catch (Exception ex) {
                    Logger.ErrorLogs(nameof(RefreshActiveDock) + "()", ex.Message);
                }

                // From here on, ActiveDockDevice is read instead of dock. If it is null at this
                // point, the dereference throws and the outer catch ends the refresh.
                if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.MACAddress))
                {
                    // task3 tries the MAC lookup again after DockManagerApplication.intervalInsert
                    // seconds, for example 5 gives a 5000 ms sleep. It does nothing if the address
                    // was filled in the meantime.
                    Task task3 = new Task(new Action(() =>
                    {
                        System.Threading.Thread.Sleep(DockManagerApplication.intervalInsert * 1000);

                        if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.MACAddress))
                        {
                            Logger.InfoLogs(nameof(RefreshActiveDock) + "()", "Try to get dock's Mac Address.");

                            ActiveDockDevice.dockDevice.MACAddress = GetMacAddress();

                            string deviceData = JsonConvert.SerializeObject(ActiveDockDevice);
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, deviceData.Length, deviceData);

                            SaveDockDeviceToWMI(ActiveDockDevice.dockDevice, false, true);
                        }
                    }));
                    task3.Start();
                }

                // Provisioning, power readings and the web report apply only to the 40BA, 40BC and
                // 40BE types.
                if (string.Compare("40BA", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0
                            || string.Compare("40BC", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0
                            || string.Compare("40BE", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The PID is the text after 'PID_', parsed as hex. For example,
                    // VID_1A2B&PID_3C4D gives 0x3C4D.
                    string pid = ActiveDockDevice.currentDockVIDPID.Substring(ActiveDockDevice.currentDockVIDPID.IndexOf("PID_") + "PID_".Length);

                    iFindDevice = Dock_NetConfig_SDKAPI.FindDockDevice(short.Parse(pid, System.Globalization.NumberStyles.HexNumber), 6127, null);
                    // A nonzero result is logged as device not found. The rest of the method,
                    // including network monitoring, is then skipped.
                    if (iFindDevice != 0)
                    {
                        Logger.ErrorLogs(nameof(RefreshActiveDock) + "()", "Dock_NetConfig_SDKAPI.FindDockDevice: Device not found!");
                        return;
                    }

                    Provisioning.ProvisioningStatus provisioningStatus = Provisioning.ProvisioningStatus.NOTINIT;
                    int adapterPower = 0;
                    int deliveryPower = 0;
                    // The provisioning status and both power values come back through the ref
                    // arguments and are shown with a W suffix; for example, 65 becomes 65W.
                    Provisioning.GetProvisioningStatusAndPower(1, ref provisioningStatus, ref adapterPower, ref deliveryPower);

                    ActiveDockDevice.provisioningStatus = provisioningStatus.ToString();
                    ActiveDockDevice.adapterPower = adapterPower.ToString() + "W";
                    ActiveDockDevice.deliveryPower = deliveryPower.ToString() + "W";

                    string str = JsonConvert.SerializeObject(ActiveDockDevice);
                    MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, str.Length, str);

                    SaveDockDeviceToWMI(ActiveDockDevice.dockDevice, false, true);

                    // Reports the dock as attached (true). DetectDock makes the matching false
                    // report when no dock is found any more.
                    Dock_NetConfig_SDKAPI.ReportDockDataToWeb(ActiveDockDevice.dockDevice.SerialNumber, DockManagerApplication.AppVersion, ActiveDockDevice.dockDevice.MachineType, true);

                    if (Provisioning.ConfigFileExist)
                    {
                        // A new provisioning run starts only when none is running. Its
                        // CancellationTokenSource is kept on DockManagerApplication so
                        // OnDockNotFound can cancel it when the dock is unplugged.
                        if (DockManagerApplication.taskProvisioning == null || DockManagerApplication.taskProvisioning.IsCompleted)
                        {
                            DockManagerApplication.cancelTokenSource = new CancellationTokenSource();
                            DockManagerApplication.taskProvisioning = Task.Run(new Action(() =>
                            {
                                Provisioning.Provision(ActiveDockDevice, "", true);
                            }), DockManagerApplication.cancelTokenSource.Token);

                            try
                            {
                                // This thread blocks for up to iProvisioningTimeout plus 5000 ms.
                                // A timeout is only logged, and the provisioning task keeps
                                // running.
                                if (!DockManagerApplication.taskProvisioning.Wait(TimeSpan.FromMilliseconds(Provisioning.iProvisioningTimeout + 5000)))
                                    Logger.InfoLogs(nameof(RefreshActiveDock) + "()", "taskProvisioning timeout!");
                                else
                                    Logger.InfoLogs(nameof(RefreshActiveDock) + "()", "taskProvisioning is completed.");
                            }
                            catch (AggregateException ex)
                            {
                                // Faults from the provisioning task arrive wrapped in
                                // AggregateException, so the inner exception's message is what
                                // gets logged.
                                Logger.ErrorLogs(nameof(RefreshActiveDock) + "()", ex.InnerException.Message);
                            }
                        }
                    }
                    else
                    {
                        Logger.InfoLogs(nameof(RefreshActiveDock) + "()", "Dock provisioning config file not found!");
                    }

                    Task.Run(new Action(() =>
                    {
                        System.Threading.Thread.Sleep(30000);//Wait DPU FW switch to [2,1] Expected 18s possibly
                        Provisioning.RefreshProvisioningStatus();
                    }));
                }

                if (DockManagerApplication._networkMonitor is not null)
                {
                    Logger.InfoLogs(nameof(RefreshActiveDock) + "()", "Start network monitor.");
                    DockManagerApplication._networkMonitor?.StartMonitoring();
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(nameof(RefreshActiveDock) + "()", ex.Message);
            }
        }

        /// <summary>
        /// Finds the dock's network adapter among network-class PnP devices whose first hardware id
        /// contains one of the listed ids. It stores that adapter's MAC on the single
        /// lstCurrentDocks entry and returns it. It searches only when exactly one dock is listed
        /// and that dock has no MAC yet. Otherwise, or when no adapter matches, it returns an empty
        /// string.
        /// </summary>
        public static string GetMacAddress()
        {
            string dockID = string.Empty;

            ManagementObjectCollection save;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity where ClassGuid = '{4d36e972-e325-11ce-bfc1-08002be10318}' and (DeviceID like 'USB\\\\VID_0BDA&PID_8153%' or DeviceID like '%PCI\\\\VEN_8086&DEV_5502&SUBSYS_230317AA%')"))
            {
                save = searcher.Get();
            }

            if (lstCurrentDocks.Count == 1 && string.IsNullOrEmpty(lstCurrentDocks[0].dockDevice.MACAddress))
            {
                foreach (System.Management.ManagementBaseObject objDevice in save)
                {
                    string[] arrdevicelist = (string[])objDevice.GetPropertyValue("HardwareID");
                    if (arrdevicelist is not null && arrdevicelist.Length != 0)
                    {
                        if (arrdevicelist[0].Contains("VID_0BDA&PID_8153&REV_3121") || arrdevicelist[0].Contains("VID_0BDA&PID_8153&REV_3123") || arrdevicelist[0].Contains("VEN_8086&DEV_5502&SUBSYS_230317AA")) //VID_0BDA&PID_8153&REV
                        {
                            string mac = GetMACAddress((string)objDevice.GetPropertyValue("Name"));
                            if (string.IsNullOrEmpty(mac))
                                Logger.ErrorLogs(nameof(GetMacAddress) + "()", "Cannot get mac address for Dock's network card!");

                            // The result is stored even when empty, so the next call still sees no
                            // MAC and searches again.
                            lstCurrentDocks[0].dockDevice.MACAddress = mac;
                            dockID = mac;

                            return dockID;
                        }
                    }
                }

                Logger.ErrorLogs(nameof(GetMacAddress) + "()", "Dock's network card not found!");
            }

            return dockID;
        }

        /// <summary>
        /// Reads the dock firmware version by running the firmware tool with /ShowVer.
        /// </summary>
        public static async Task<string> GetVersionFromFWTool(string machineType)
        {
            // Returns an empty string when no dock is active, when the firmware XML yields no tool
            // arguments, or when machineType is not the active dock's type. Returns 'unknown' when
            // the 40AF billboard device never appears.
            string dockVersion = string.Empty;

            if (ActiveDockDevice != null)
            {
                // A failed download is only logged. The XML from an earlier download, if it is
                // present, is still used.
                bool downloaded = await DockManager.Firmware.FWDownload.DownloadFWAsync(machineType);
                if (!downloaded)
                {
                    Logger.ErrorLogs(nameof(GetVersionFromFWTool) + "()", "Failed to download firmware.");
                }

                string fwXmlPath = DockManager.Firmware.FWDownload.GetLocalFWXmlPath(machineType);
                if (!downloaded && File.Exists(fwXmlPath))
                {
                    Logger.InfoLogs(nameof(GetVersionFromFWTool) + "()", "Try to use the FW package downloaded earlier.");
                }

                string arguments = DockManager.Firmware.ReadXML.GetCMDArguements(fwXmlPath);
                if (!string.IsNullOrWhiteSpace(arguments))
                {
                    // The tool path is the text before the first ';', then before the first space.
                    // For example, 'fwtool.exe /x;more' gives fwtool.exe.
                    string toolPath = arguments.Split(new char[] { ';' })[0].Split(new char[] { ' ' })[0];
                    if (ActiveDockDevice != null && string.Compare(machineType, ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Tells the client a version query is starting, before any running copy of
                        // the tool is dealt with.
                        MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_CallingShowVer, 0, string.Empty);

                        try
                        {
                            Process[] runningTools = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(toolPath));
                            if (runningTools.Length != 0)
                            {
                                Logger.ErrorLogs(nameof(GetVersionFromFWTool) + "()", toolPath + ": File is currenlty running.");
                                // Running copies of the tool are killed only while the dock is in
                                // the enum's default state. In any other state they are left
                                // running and the new query starts anyway.
                                if (ActiveDockDevice.DockState == default(Constants.DockStatus))
                                {
                                    for (int i = 0; i < runningTools.Length; i++)
                                    {
                                        runningTools[i].Kill();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorLogs(nameof(GetVersionFromFWTool) + "()", ex.Message);
                        }

                        // For 40AF, the query first waits for the billboard device: up to seven
                        // WMI queries, with a 10-second sleep after each of the first six empty
                        // results. After about a minute without the device, the method returns
                        // 'unknown'.
                        if (string.Compare("40AF", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ManagementObjectCollection collection;
                            int tryCount = 0;
                            do
                            {
                                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_17EF&PID_A354%' OR DeviceID LIKE '%VID_17EF&PID_30F8%'"))
                                {
                                    collection = searcher.Get();
                                }

                                tryCount++;
                                if (collection.Count == 0)
                                {
                                    if (tryCount >= 7)
                                    {
                                        Logger.ErrorLogs(nameof(GetVersionFromFWTool) + "()", "Cannot find billboard device for 40AF dock!");
                                        return "unknown";
                                    }

                                    Thread.Sleep(10000);
                                }
                            }
                            while (collection.Count == 0);
                        }

                        // The tool runs with /ShowVer and a one-minute wait. The version is read
                        // from the 'Dock version' line of its output, or from 'Dock FW version'
                        // when the first is missing.
                        string output = GetProcessInfo.ProccessFirmware(toolPath, "/ShowVer", Constants.WaitingTime1Minute, "GenerateDockDevice()");
                        dockVersion = DockManager.Firmware.FWCheck.ReadFWInfo(output, "Dock version").Trim();
                        if (string.IsNullOrEmpty(dockVersion))
                        {
                            dockVersion = DockManager.Firmware.FWCheck.ReadFWInfo(output, "Dock FW version").Trim();
                        }
                    }
                }
            }

            return dockVersion;
        }

        /// <summary>
        /// It gets the information about the docks that are connected to the machine
        /// </summary>
        public static void DetectDock(string vidPid = "")
        {
            // Rebuilds lstCurrentDocks and updates ActiveDockDevice. A caller that sees
            // isDetecting set returns at once, while callers that pass the check together queue on
            // detect_lock. vidPid only reaches the native scan as the power-management filter.
            try
            {
                Logger.InfoLogs(nameof(DetectDock) + "()", $"{(Thread.CurrentThread.ManagedThreadId).ToString()}: {vidPid}");
                if (!isDetecting)
                {
                    lock (detect_lock)
                    {
                        isDetecting = true;

                        string machineTypes = string.Join(";", DockManagerApplication.dicSupportedDocks.Keys);//40AY;30H5

                        try
                        {
                            // This query only logs what it finds; its results take no part in
                            // detection.
                            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_17EF&PID_310D%' OR DeviceID LIKE '%VID_17EF&PID_111E%'  OR DeviceID LIKE '%VID_17EF&PID_A5D9%' "))
                            {
                                foreach (ManagementObject queryObj in searcher.Get())
                                {
                                    Logger.InfoLogs(nameof(DetectDock) + "()", $"find device: {queryObj["DeviceID"]}, status: {queryObj["Status"]}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorLogs(nameof(DetectDock) + "()", ex.Message);
                        }

                        // The list is replaced, not merged. Billboard results come first, then
                        // EnumerateUSBLAN adds entries or completes existing ones from USB network
                        // adapters.
                        lstCurrentDocks = DockDetection.EnumerateBillboard(machineTypes, vidPid);

                        EnumerateUSBLAN();

                        if (lstCurrentDocks.Count > 0)
                        {
                            Logger.InfoLogs(nameof(DetectDock) + "()", $"DetectDock() found {lstCurrentDocks.Count} dock(s).");
                            for (int i = 0; i < lstCurrentDocks.Count; i++)
                            {
                                var currentDockVIDPID = lstCurrentDocks[i].currentDockVIDPID ?? lstCurrentDocks[i].dockDevice.MachineType;
                                Logger.InfoLogs(nameof(DetectDock) + "()", $"Dock {i + 1}: {currentDockVIDPID}");
                                // An entry that fails both tests is logged but never becomes the
                                // active dock.
                                if (DockManagerApplication.lstSupportedDocksReadBillboard.Contains(lstCurrentDocks[i].currentDockVIDPID) || DockManagerApplication.dicSupportedDocks.Keys.Contains(lstCurrentDocks[i].dockDevice.MachineType))//Compatible with some old docks which have no BB in their billboard
                                {
                                    //Only one if multiple connected
                                    if (ActiveDockDevice == null || string.Compare(ActiveDockDevice.dockDevice.DockId, lstCurrentDocks[i].dockDevice.DockId, StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        //only one active dock at a time
                                        ActiveDockDevice = lstCurrentDocks[i];

                                        // DockAttachedHistoryList also loads update and
                                        // lastUpdateFrom from the history entry for this DockId.
                                        bool isInList = DockDetection.DockAttachedHistoryList();

                                        // The refresh runs on a thread-pool task, and DetectDock
                                        // does not wait for it. The lambda reads ActiveDockDevice
                                        // when the task starts, not when it is queued.
                                        Task.Run(new Action(() => { RefreshActiveDock(ActiveDockDevice, !isInList); }));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Losing the active dock reports it as detached and clears
                            // iFindDevice. OnDockNotFound runs whether or not a dock was active.
                            if(ActiveDockDevice is not null)
                            {
                                Dock_NetConfig_SDKAPI.ReportDockDataToWeb(ActiveDockDevice.dockDevice.SerialNumber, DockManagerApplication.AppVersion, ActiveDockDevice.dockDevice.MachineType, false);
                                iFindDevice = null;
                                ActiveDockDevice = null;
                            }

                            OnDockNotFound();
                        }

                        // If anything inside the lock throws, the catch below resets it.
                        isDetecting = false;
                    }
                }
            }
            catch (Exception ex)
            {
                isDetecting = false;
                Logger.ErrorLogs(nameof(DetectDock) + "()", ex.Message);
            }
        }

        #region MAIN METHOD
        /// <summary>
        /// Adds entries to lstCurrentDocks, or completes existing ones, from the USB network
        /// adapters of configured docks. When exactly one dock is listed without a MAC, it fills
        /// that MAC from the matching adapter and returns; if no adapter matches, it logs and
        /// carries on. Otherwise, each adapter's VID/PID is mapped to a machine type. 40AF ids come
        /// from the adapter's own or recorded original address, and other types use the adapter
        /// MAC. Pairs shared or unknown fall to audio-based 40AV/40AN handling.
        /// </summary>
        private static void EnumerateUSBLAN()
        {
            //Cautions: DON'T change objDevice.GetPropertyValue("") to objDevice["HardwareID"], etc. some com visible interface may be changed.
            //
            //gClassGuid:
            //GUID_DEVCLASS_NET "{4d36e972-e325-11ce-bfc1-08002be10318}"

            string strLogHead = nameof(EnumerateUSBLAN) + "()";

            int tid = Thread.CurrentThread.ManagedThreadId;
            DockManager.Logger.InfoLogs(strLogHead, tid.ToString() + ": enter");

            string adptname = null;

            ManagementObjectCollection collection;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity where ClassGuid = '{4d36e972-e325-11ce-bfc1-08002be10318}' and (DeviceID like 'USB\\\\VID_17EF%' or DeviceID like '%PCI\\\\VEN_8086&DEV_5502&SUBSYS_230317AA%')"))
            {
                collection = searcher.Get();
            }

            if (lstCurrentDocks.Count == 1 && string.IsNullOrEmpty(lstCurrentDocks[0].dockDevice.MACAddress))
            {
                foreach (System.Management.ManagementBaseObject objDevice in collection)//Win10
                {
                    string[] arrdevicelist = (string[])objDevice.GetPropertyValue("HardwareID");
                    if (arrdevicelist is not null && arrdevicelist.Length != 0)
                    {
                        if (arrdevicelist[0].Contains("VID_0BDA&PID_8153&REV_3121") || arrdevicelist[0].Contains("VID_0BDA&PID_8153&REV_3123") || arrdevicelist[0].Contains("VEN_8086&DEV_5502&SUBSYS_230317AA")) //VID_0BDA&PID_8153&REV
                        {
                            string mac = GetMACAddress((string)objDevice.GetPropertyValue("Name"));
                            if (string.IsNullOrEmpty(mac))
                                Logger.ErrorLogs(strLogHead, "Cannot get mac address for Dock's network card!");

                            lstCurrentDocks[0].dockDevice.MACAddress = mac;

                            return;
                        }
                    }
                }

                Logger.ErrorLogs(strLogHead, "Dock's network card not found!");
            }

            foreach (System.Management.ManagementBaseObject objDevice in collection)//Win10
            {
                string deviceName = (string)objDevice.GetPropertyValue("Name");

                try
                {
                    // HardwareID is normally a string array, and its first entry is used. If the
                    // cast throws, the property is read as a single string instead.
                    string[] arrdevicelist = (string[])objDevice.GetPropertyValue("HardwareID");
                    if (arrdevicelist is not null)
                    {
                        adptname = arrdevicelist[0].ToString();
                    }
                }
                catch
                {
                    adptname = (string)objDevice.GetPropertyValue("HardwareID");
                }

                //USB\VID_17EF&PID_41E1&REV_381B&MI_00\7&3159D59C&2&0000
                if (adptname is not null)
                {
                    //USB\VID_17EF&PID_41E1 to VID_17EF&PID_41E1
                    string strVidPid = "";
                    // The named group captures the VID_xxxx&PID_xxxx pair that follows a
                    // backslash. It is uppercased so it compares equal to the configured
                    // identifiers.
                    Regex regex = new Regex(".*\\\\(?<vidPid>VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4}).*", RegexOptions.IgnoreCase);
                    Match match = regex.Match(adptname);
                    if (match.Success)
                    {
                        strVidPid = match.Groups["vidPid"].Value.ToUpper();
                    }

                    bool bFindTarget = false;
                    if (!string.IsNullOrWhiteSpace(strVidPid))
                    {
                        // lstSupportedDocks entries are tested with Contains, so an entry that
                        // holds several pairs still matches any one of them.
                        foreach (string strdevtype in DockManagerApplication.lstSupportedDocks)
                        {
                            if (strdevtype.Contains(strVidPid))
                            {
                                bFindTarget = true;
                                break;
                            }
                        }
                    }

                    if (bFindTarget)
                    {
                        string machinetype = string.Empty;
                        string detectedDockID = string.Empty;
                        string macAddr = GetMACAddress(deviceName);
                        string macAddressClonedStatus = string.Empty;

                        // Exactly one configured dock must list this VID/PID. Zero or several
                        // matches go to the 40AV/40AN branch below.
                        var machineTypeTmp = DockManagerApplication.dicSupportedDocks.Values.Where(dock => dock.dock_identifier.Contains(strVidPid));
                        if (machineTypeTmp.Count() == 1)
                        {
                            machinetype = machineTypeTmp.First().machine_type;//can not just use [Contains], it will return 30HN too if it's 30H

                            if (string.Compare("40AF", machinetype, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                //查找已经伪装好的订制驱动网卡
                                try
                                {
                                    // For 40AF, the dock id must be the adapter's own address, not
                                    // a cloned one. With no NetworkAddress registry value, the
                                    // live address is used. With one, the Original value saved in
                                    // config is used; without that, the registry value is cleared
                                    // and the address is read again.
                                    DockManager.Utils.Adapter target = new DockManager.Utils.Adapter(deviceName, strVidPid);

                                    using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(target.RegistryKey))
                                    {
                                        // If the registry key is missing, registryKey is null and
                                        // this call throws. The catch below logs it, and
                                        // detectedDockID stays empty.
                                        if (registryKey.GetValue("NetworkAddress") is null)
                                        {
                                            try
                                            {
                                                if (target.ManagedAdapter is null)
                                                    target.EnableSelf();
                                            }
                                            catch (Exception exception)
                                            {
                                                Logger.ErrorLogs(strLogHead, exception.Message);
                                            }

                                            // If ManagedAdapter is still null after EnableSelf,
                                            // this throws, the outer catch logs it, and
                                            // detectedDockID stays empty.
                                            detectedDockID = target.ManagedAdapter.GetPhysicalAddress().ToString();
                                        }
                                        else
                                        {
                                            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                                            if (configuration.AppSettings.Settings.AllKeys.Contains("Original") && !string.IsNullOrEmpty(configuration.AppSettings.Settings["Original"].Value.ToString()))
                                            {
                                                detectedDockID = configuration.AppSettings.Settings["Original"].Value.ToString();
                                            }
                                            else
                                            {
                                                //Clear the network interface card Mac address in register in case that we cannot get original mac address.
                                                target.SetRegistryMac("");

                                                detectedDockID = GetMACAddress(deviceName);
                                            }
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    Logger.ErrorLogs(strLogHead, exception.Message);
                                }
                            }
                            else
                            {
                                detectedDockID = macAddr;
                            }

                            // A new entry is added only when no listed dock already has this id,
                            // compared ignoring case. Its FWVersion starts as an empty string,
                            // which makes RefreshActiveDock ask the firmware tool for the version.
                            if (lstCurrentDocks.Where(a => string.Compare(a.dockDevice.DockId, detectedDockID, true) == 0).Count() == 0)
                            {
                                var w = new DockManager.WMI.WMIProvider.DockDevice
                                {
                                    MachineType = machinetype,
                                    DockId = detectedDockID,
                                    FWVersion = macAddressClonedStatus,
                                    MACAddress = macAddr,
                                    SerialNumber = ""
                                };
                                lstCurrentDocks.Add(new DockDeviceInDockDetection { dockDevice = w, currentDockVIDPID = strVidPid });
                            }
                        }
                        else//Auto detect docks who make audio and network interface attached when it's connected
                        {
                            // Counts the 40AV and 40AN entries from the billboard scan. Because
                            // the scan runs from the end, each index ends at the lowest position
                            // holding that type.
                            int cnt40AV = 0;
                            int cnt40AN = 0;
                            int indexOf40AV = 0;
                            int indexOf40AN = 0;
                            for (int i = lstCurrentDocks.Count() - 1; i >= 0; i--)
                            {
                                if (string.Compare("40AV", lstCurrentDocks[i].dockDevice.MachineType, true) == 0)
                                {
                                    cnt40AV++;
                                    indexOf40AV = i;
                                }
                                else if (string.Compare("40AN", lstCurrentDocks[i].dockDevice.MachineType, true) == 0)
                                {
                                    cnt40AN++;
                                    indexOf40AN = i;
                                }
                            }

                            // With exactly one 40AV and no 40AN, or the reverse, that entry gets
                            // this adapter's MAC, and also gets it as DockId when its DockId is
                            // blank.
                            if (cnt40AV == 1 && cnt40AN == 0)
                            {
                                machinetype = "40AV";

                                if (string.IsNullOrWhiteSpace(lstCurrentDocks[indexOf40AV].dockDevice.DockId))
                                    lstCurrentDocks[indexOf40AV].dockDevice.DockId = macAddr;

                                lstCurrentDocks[indexOf40AV].dockDevice.MACAddress = macAddr;

                                //Correcting it
                                if (string.Compare("1.0.00", lstCurrentDocks[indexOf40AV].dockDevice.FWVersion, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // A reported version of 1.0.00 is cleared, so
                                    // RefreshActiveDock reads the version from the firmware tool
                                    // instead.
                                    lstCurrentDocks[indexOf40AV].dockDevice.FWVersion = null;
                                }
                            }
                            else if (cnt40AV == 0 && cnt40AN == 1)
                            {
                                machinetype = "40AN";

                                if (string.IsNullOrWhiteSpace(lstCurrentDocks[indexOf40AN].dockDevice.DockId))
                                    lstCurrentDocks[indexOf40AN].dockDevice.DockId = macAddr;

                                lstCurrentDocks[indexOf40AN].dockDevice.MACAddress = macAddr;
                            }
                            else if (cnt40AV == 0 && cnt40AN == 0)
                            {
                                // Neither type came from the billboard scan, so the type is
                                // inferred from which configured audio device is present. 40AN is
                                // checked first, and there is one retry after a second.
                                Logger.ErrorLogs(strLogHead, $"Is billboard device in low power state?");

                                string audioID = "";
                                string audioID40AV = "";
                                string audioID40AN = "";
                                bool havesoundCheckFor40AV = CheckSoundDevice(DockManagerApplication.dicSupportedDocks["40AV"].audio_identifier, ref audioID40AV);
                                bool havesoundCheckFor40AN = CheckSoundDevice(DockManagerApplication.dicSupportedDocks["40AN"].audio_identifier, ref audioID40AN);

                                if (havesoundCheckFor40AN == true)
                                {
                                    machinetype = "40AN";
                                    audioID = audioID40AN;
                                }
                                else if (havesoundCheckFor40AV == true)
                                {
                                    machinetype = "40AV";
                                    audioID = audioID40AV;
                                }

                                if (havesoundCheckFor40AN == false && havesoundCheckFor40AV == false)
                                {
                                    Logger.InfoLogs(strLogHead, "40AV audio_identifier is " + DockManagerApplication.dicSupportedDocks["40AV"].audio_identifier);
                                    Logger.InfoLogs(strLogHead, "40AN audio_identifier is " + DockManagerApplication.dicSupportedDocks["40AN"].audio_identifier);
                                    Logger.InfoLogs(strLogHead, "40AN or 40AV audio not found! Retry...");

                                    // May be workaround for 40AN start with 17EF&4004 sometimes.
                                    System.Threading.Thread.Sleep(1000);

                                    havesoundCheckFor40AV = CheckSoundDevice(DockManagerApplication.dicSupportedDocks["40AV"].audio_identifier, ref audioID40AV);
                                    havesoundCheckFor40AN = CheckSoundDevice(DockManagerApplication.dicSupportedDocks["40AN"].audio_identifier, ref audioID40AN);

                                    if (havesoundCheckFor40AN == true)
                                    {
                                        machinetype = "40AN";
                                        audioID = audioID40AN;
                                    }
                                    else if (havesoundCheckFor40AV == true)
                                    {
                                        machinetype = "40AV";
                                        audioID = audioID40AV;
                                    }

                                    if (havesoundCheckFor40AN == false && havesoundCheckFor40AV == false)
                                    {
                                        Logger.InfoLogs(strLogHead, "40AN or 40AV audio not found after retry!");
                                        // With no audio match even after the retry, no entry is
                                        // added and the method returns, skipping any remaining
                                        // adapters.
                                        return;
                                    }
                                }

                                detectedDockID = macAddr;

                                var w = new DockManager.WMI.WMIProvider.DockDevice
                                {
                                    MachineType = machinetype,
                                    DockId = macAddr,
                                    FWVersion = macAddressClonedStatus,
                                    MACAddress = macAddr,
                                    SerialNumber = ""
                                };
                                lstCurrentDocks.Add(new DockDeviceInDockDetection { dockDevice = w, audioDevice = audioID, currentDockVIDPID = strVidPid });
                            }
                            else
                            {
                                // This covers both types present, or more than one of either type;
                                // no entry is added in these cases.
                                Logger.ErrorLogs(strLogHead, "Connecting more than one dock is not supported now!");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the native records into DockDeviceInDockDetection entries. DockId is the serial
        /// number, or, when that is blank, the MAC of the adapter named in LANFriendlyName.
        /// FWVersion is the raw value as four hex digits with two dots inserted: for example 0x0105
        /// becomes 0105, then 01.05, then 0.1.05. An exception returns the entries built up to that
        /// point.
        /// </summary>
        private static List<DockDeviceInDockDetection> EnumerateBillboard(string machineTypes, string vidPid)
        {
            Logger.InfoLogs(nameof(EnumerateBillboard) + "()", $"{(Thread.CurrentThread.ManagedThreadId).ToString()}: enter");
            List<DockDeviceInDockDetection> lstRet = new List<DockDeviceInDockDetection>();
            try
            {
                foreach (var queryDock in FindDevicesFromDll(machineTypes, vidPid))
                {
                    string mac = string.Empty;
                    if (!string.IsNullOrWhiteSpace(queryDock.LANFriendlyName))
                    {
                        mac = GetMACAddress(queryDock.LANFriendlyName);
                    }

                    var dockdevice = new DockManager.WMI.WMIProvider.DockDevice
                    {
                        MachineType = queryDock.MachineType,
                        DockId = !string.IsNullOrWhiteSpace(queryDock.SerialNumber) ? queryDock.SerialNumber : mac,
                        FWVersion = queryDock.FWVersion.ToString("X4").Insert(2, ".").Insert(1, "."),
                        MACAddress = mac,
                        SerialNumber = queryDock.SerialNumber
                    };

                    // Both ids are written as four uppercase hex digits. For example, idVendor
                    // 0x1A2B and idProduct 0x3C give VID_1A2B&PID_003C.
                    lstRet.Add(new DockDeviceInDockDetection
                    {
                        dockDevice = dockdevice,
                        currentDockVIDPID = string.Format("VID_{0:X4}&PID_{1:X4}", queryDock.idVendor, queryDock.idProduct)
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(nameof(EnumerateBillboard) + "()", ex.Message);

            }

            return lstRet;
        }
        #endregion

        /// <summary>
        /// It does the firmware update for docks.
        /// </summary>
        public static void FirmwareUpdate()
        {
            // Downloads the active dock's firmware package and, only if that succeeds, runs the
            // update with the dock's type, current version and MAC. .Result blocks this thread
            // until the download finishes.
            if (ActiveDockDevice != null)
            {
                Logger.InfoLogs(nameof(FirmwareUpdate) + "()", "Try to download firmware.");
                if (DockManager.Firmware.FWDownload.DownloadFWAsync(ActiveDockDevice.dockDevice.MachineType).Result != true)
                {
                    Logger.ErrorLogs(nameof(FirmwareUpdate) + "()", "Firmware download failed!");
                    return;
                }

                Logger.InfoLogs(nameof(FirmwareUpdate) + "()", "Firmware download success!");

                ProceedFirmwareUpdate(ActiveDockDevice.dockDevice.MachineType, ActiveDockDevice.dockDevice.FWVersion, ActiveDockDevice.dockDevice.MACAddress);
            }
        }

        public static void OnlyFirmwareCheck()
        {
            // Checks for an update and reports it to the client as CMD_FirmwareState '0', without
            // installing anything. The available version is fetched first if it is missing, and
            // the method stops if it stays empty. When the current version is unknown, it is read
            // from the tool and only the whitelist check follows. When it is known, the whitelist
            // is checked, the package is downloaded, and the tool is run with its last argument
            // true.
            try
            {
                Logger.InfoLogs(nameof(OnlyFirmwareCheck) + "()", $"Current ThreadID: {Thread.CurrentThread.ManagedThreadId}.");
                // In the format string, mm is minutes and fff is milliseconds, so the stamp reads
                // day:minute:millisecond.
                Logger.InfoLogs(nameof(OnlyFirmwareCheck) + "()", "版本检查" + DateTime.Now.ToString("dd:mm:fff"));

                if (ActiveDockDevice is not null)
                {
                    if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.AvailableFWVersion))
                    {
                        DockDetection.RefreshAvailableFWVersion(RefreshAvailableFWVersionCallFrom.FirmwareUpdateCheck);
                    }

                    if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.AvailableFWVersion))
                    {
                        return;
                    }

                    //workaround to refresh version becasue it's complicated to determine whether the firmware update is completed.
                    if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.FWVersion))
                    {
                        string tmpDockVersion = GetVersionFromFWTool(ActiveDockDevice.dockDevice.MachineType).Result;
                        if (ActiveDockDevice != null && !string.IsNullOrWhiteSpace(tmpDockVersion))
                        {
                            ActiveDockDevice.dockDevice.FWVersion = tmpDockVersion;
                            string deviceData = JsonConvert.SerializeObject(ActiveDockDevice);
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, deviceData.Length, deviceData);
                        }

                        // The whitelist check still runs after the version refresh. A rejected
                        // version is reported as state '0' and ends the check.
                        if (!InFWWhitelist(ActiveDockDevice.dockDevice.MachineType, ActiveDockDevice.dockDevice.AvailableFWVersion))
                        {
                            Logger.InfoLogs(nameof(OnlyFirmwareCheck) + "()", "Latest AvailableFWVersion is " + ActiveDockDevice.dockDevice.AvailableFWVersion + ", not in the whitelist!");
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, 1, "0");
                            return;
                        }
                    }
                    else
                    {
                        if (!InFWWhitelist(ActiveDockDevice.dockDevice.MachineType, ActiveDockDevice.dockDevice.AvailableFWVersion))
                        {
                            Logger.InfoLogs(nameof(OnlyFirmwareCheck) + "()", "Latest AvailableFWVersion is " + ActiveDockDevice.dockDevice.AvailableFWVersion + ", not in the whitelist!");
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, 1, "0");
                            return;
                        }

                        Logger.InfoLogs(nameof(OnlyFirmwareCheck) + "()", "触发下载" + DateTime.Now.ToString("dd:mm:fff"));
                        Logger.InfoLogs(nameof(OnlyFirmwareCheck) + "()", "Try to download firmware.");
                        if (DockManager.Firmware.FWDownload.DownloadFWAsync(ActiveDockDevice.dockDevice.MachineType).Result != true)
                        {
                            Logger.ErrorLogs(nameof(OnlyFirmwareCheck) + "()", "Firmware download failed!");
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DownloadState, 0, "");
                            return;
                        }

                        DockManager.Firmware.FWUpdate fwu = new DockManager.Firmware.FWUpdate();
                        string updateStatus = fwu.ExecuteFWUpdateTool(ActiveDockDevice.dockDevice.MachineType, ActiveDockDevice.query_way, ActiveDockDevice.dockDevice.FWVersion, true);
                        Logger.InfoLogs(nameof(OnlyFirmwareCheck) + "()", "Firmware download success!ExecuteFWUpdateTool return" + updateStatus);

                        // '|update' in the tool status means a newer version applies. The client
                        // then gets the same '0' state that a whitelist rejection sends.
                        if (updateStatus.Contains("|update"))
                        {
                            string latestVersion = string.IsNullOrEmpty(ActiveDockDevice.dockDevice?.AvailableFWVersion) ? "--" : ActiveDockDevice.dockDevice.AvailableFWVersion;
                            Logger.InfoLogs(nameof(OnlyFirmwareCheck) + "()", "Need to update firmware.Current version:" + ActiveDockDevice.dockDevice.FWVersion + ",latest version:" + latestVersion);
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, 1, "0");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(nameof(OnlyFirmwareCheck) + "()", "Firmware download exception:" + ex.Message);
            }
        }

        /// <summary>
        /// It does the firmware check for docks.
        /// </summary>
        public static void FirmwareUpdateCheck()
        {
            // Checks for an update for the active dock and installs it when allowed. Versions are
            // refreshed as needed and checked against the whitelist, and rejections are reported
            // as CMD_FirmwareState '1'. After DockExist confirms the dock is still present, the
            // tool runs with its last argument false. On '|update', the update either proceeds
            // directly, when GetBeforeFirmwareUpate is NO, or the client is asked to confirm.
            try
            {
                Logger.InfoLogs(nameof(FirmwareUpdateCheck) + "()", $"Current ThreadID: {Thread.CurrentThread.ManagedThreadId}.");

                if (ActiveDockDevice is not null)
                {
                    if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.AvailableFWVersion))
                    {
                        DockDetection.RefreshAvailableFWVersion(RefreshAvailableFWVersionCallFrom.FirmwareUpdateCheck);
                    }

                    if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.AvailableFWVersion))
                    {
                        return;
                    }

                    //workaround to refresh version becasue it's complicated to determine whether the firmware update is completed.
                    if (string.IsNullOrEmpty(ActiveDockDevice.dockDevice.FWVersion))
                    {
                        string tmpDockVersion = GetVersionFromFWTool(ActiveDockDevice.dockDevice.MachineType).Result;
                        if (ActiveDockDevice != null && !string.IsNullOrWhiteSpace(tmpDockVersion))
                        {
                            ActiveDockDevice.dockDevice.FWVersion = tmpDockVersion;
                            string deviceData = JsonConvert.SerializeObject(ActiveDockDevice);
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, deviceData.Length, deviceData);
                        }

                        if (!InFWWhitelist(ActiveDockDevice.dockDevice.MachineType, ActiveDockDevice.dockDevice.AvailableFWVersion))
                        {
                            Logger.InfoLogs(nameof(FirmwareUpdateCheck) + "()", "Latest AvailableFWVersion is " + ActiveDockDevice.dockDevice.AvailableFWVersion + ", not in the whitelist!");
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, 1, "1");
                            return;
                        }
                    }
                    else
                    {
                        if (!InFWWhitelist(ActiveDockDevice.dockDevice.MachineType, ActiveDockDevice.dockDevice.AvailableFWVersion))
                        {
                            Logger.InfoLogs(nameof(FirmwareUpdateCheck) + "()", "Latest AvailableFWVersion is " + ActiveDockDevice.dockDevice.AvailableFWVersion + ", not in the whitelist!");
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, 1, "1");
                            return;
                        }
                        else
                        {
                            Logger.InfoLogs(nameof(FirmwareUpdateCheck) + "()", "Try to download firmware.");
                            if (DockManager.Firmware.FWDownload.DownloadFWAsync(ActiveDockDevice.dockDevice.MachineType).Result != true)
                            {
                                Logger.ErrorLogs(nameof(FirmwareUpdateCheck) + "()", "Firmware download failed!");
                                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DownloadState, 0, "");
                                return;
                            }
                            else
                            {
                                Logger.InfoLogs(nameof(FirmwareUpdateCheck) + "()", "Firmware download success!");
                            }
                        }
                    }

                    // DockExist clears the active dock and notifies the client when its devices
                    // are gone, so nothing below runs against a removed dock.
                    if (!DockExist())
                    {
                        return;
                    }

                    Logger.InfoLogs(nameof(FirmwareUpdateCheck) + "()", "Check if update is needed:");
                    DockManager.Firmware.FWUpdate fwu = new DockManager.Firmware.FWUpdate();
                    string updateStatus = fwu.ExecuteFWUpdateTool(ActiveDockDevice.dockDevice.MachineType, ActiveDockDevice.query_way, ActiveDockDevice.dockDevice.FWVersion, false);
                    Logger.InfoLogs(nameof(FirmwareUpdateCheck) + "()", "check result is: " + updateStatus);
                    if (updateStatus.Contains("|update"))
                    {
                        // The registry value is compared after lower-casing and trimming, so ' No
                        // ' also matches. Any other value, including an empty one, sends a
                        // confirmation request to the client instead.
                        if (DockManager.FileHandlerRegistry.FileHandlerRegistry.GetBeforeFirmwareUpate().ToLower().Trim() == "NO".ToLower())
                        {
                            if (string.Compare("40AF", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                ManagementObjectCollection collection;
                                int tryCount = 0;
                                //because of time consuming enumerate when there's network card attached, need to keep checking until card attached, up to seven times as GetVersionFromFWTool does
                                do
                                {
                                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_17EF&PID_A354%' OR DeviceID LIKE '%VID_17EF&PID_30F8%'"))
                                    {
                                        collection = searcher.Get();
                                    }

                                    if (collection.Count == 0)
                                    {
                                        if (++tryCount >= 7)
                                        {
                                            Logger.ErrorLogs(nameof(FirmwareUpdateCheck) + "()", "Cannot find billboard device for 40AF dock!");
                                            return;
                                        }

                                        Thread.Sleep(10000);
                                    }
                                }
                                while (collection.Count == 0);
                            }
                            else if (ActiveDockDevice.query_way != 1)
                            {
                                //30HN(40AY) may need more time for PCIe initialization
                                Thread.Sleep(6000);
                            }


                            if (string.Compare("40B0", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare("40B1", ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                //Wait til hid device is ready, 6s later
                                ManagementObjectCollection collection;
                                // The loop queries at most four times, with the counter going from
                                // 3 down to 0, and sleeps 6 seconds after each empty result, about
                                // 24 seconds in all. The update then proceeds whether or not the
                                // device appeared.
                                int tryCountTBT4Ultra = 3;//4 times, about 30 seconds
                                do
                                {
                                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_17EF&PID_30B4%'"))
                                    {
                                        collection = searcher.Get();
                                    }

                                    if (collection.Count == 0)
                                    {
                                        System.Threading.Thread.Sleep(6000);
                                    }

                                    tryCountTBT4Ultra--;
                                }
                                while (collection.Count == 0 && tryCountTBT4Ultra >= 0);
                            }

                            ProceedFirmwareUpdate(ActiveDockDevice.dockDevice.MachineType, ActiveDockDevice.dockDevice.FWVersion, ActiveDockDevice.dockDevice.MACAddress);
                        }
                        else
                        {
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_ConfirmFirmwareUpdate, 0, "");
                        }
                    }
                    else
                    {
                        Logger.InfoLogs(nameof(FirmwareUpdateCheck) + "()", "update not needed!");
                    }
                }
                else
                {
                    Logger.InfoLogs(nameof(FirmwareUpdateCheck) + "()", $"(null == ActiveDockDevice) is {ActiveDockDevice == null}");
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(nameof(FirmwareUpdateCheck) + "()", ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        private static void RefreshAvailableFWVersion(RefreshAvailableFWVersionCallFrom callFrom)
        {
            // Looks up the available firmware for the active dock's type in the configured
            // repository, then reads the result from
            // ActiveDockDevice.dockDevice.AvailableFWVersion. When it is set, the record is
            // re-sent to the client and saved; otherwise an error naming the repository kind and
            // callFrom is logged. A null ActiveDockDevice throws on the first lookup and is
            // logged.
            try
            {
                string repo_path = string.Empty;
                DockManager.Firmware.FWDownload.GetLocalDatabaseFilePath(ActiveDockDevice.dockDevice.MachineType, ref repo_path);
                DockManager.Firmware.FWDownload.GetFWPackageVersion(repo_path, false, ActiveDockDevice.dockDevice.MachineType);

                if (string.IsNullOrWhiteSpace(ActiveDockDevice.dockDevice.AvailableFWVersion))
                {
                    if (repo_path.Contains("download.evritra.com"))
                    {
                        Logger.ErrorLogs(nameof(RefreshAvailableFWVersion) + "()", $"New firmware version is not available! Calling from {callFrom}");
                    }
                    else
                    {
                        Logger.ErrorLogs(nameof(RefreshAvailableFWVersion) + "()", $"New firmware version in private firmware repository is not available! Please check your dock type and OS type. Calling from {callFrom}");
                    }
                }
                else if (ActiveDockDevice != null)
                {
                    string deviceData = JsonConvert.SerializeObject(ActiveDockDevice);
                    MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, deviceData.Length, deviceData);

                    SaveDockDeviceToWMI(ActiveDockDevice.dockDevice, false, true);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(nameof(RefreshAvailableFWVersion) + "()", ex.Message);
            }
        }

        /// <summary>
        /// Check whether the version is allowed by the firmware whitelist policy of the machine type.
        /// </summary>
        private static bool InFWWhitelist(string machineType, string version)
        {
            // Without the policy value, every version is allowed. Each entry has the form
            // type:version,version, and once an entry names this machine type, only its listed
            // versions pass. For example, with '40XY:1.2.3,v1.2.4', version V1.2.4 passes after a
            // leading v or V is dropped from both sides, 1.2.5 fails, and other types pass. An
            // entry '40XY' with no versions rejects every version of that type. The full-width
            // forms of ; : and , also work as separators.
            bool inWhitelist = true;

            using RegistryKey policyKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Evritra\\Dock Manager\\User Settings\\General", false);
            object whitelist = policyKey?.GetValue("FWWhitelist");
            if (whitelist == null)
            {
                return inWhitelist;
            }

            foreach (string entry in whitelist.ToString().Split(new char[] { ';', '；' }))
            {
                if (string.IsNullOrWhiteSpace(entry))
                    continue;

                string[] parts = entry.Split(new char[] { ':', '：' });
                if (parts.Length != 0 && string.Compare(machineType, parts[0].Trim(), true) == 0)
                {
                    inWhitelist = false;

                    if (parts.Length >= 2)
                    {
                        foreach (string allowedVersion in parts[1].Split(new char[] { ',', '，' }))
                        {
                            if (string.Compare(version.TrimStart(new char[] { 'v', 'V' }), allowedVersion.Trim().TrimStart(new char[] { 'v', 'V' }), true) == 0)
                            {
                                inWhitelist = true;
                                return inWhitelist;
                            }
                        }
                    }
                }
            }

            return inWhitelist;
        }


        /// <summary>
        /// Check if dock is stilled attached.
        /// </summary>
        /// <returns></returns>
        private static bool DockExist()
        {
            // Returns whether any PnP device matching the active dock's configured identifiers
            // still exists. When no dock is active, the client is sent CMD_DeviceNotFound. When
            // the devices are gone, ActiveDockDevice is cleared and OnDockNotFound notifies the
            // client and resets shared state.
            bool bDockIsExist = false;

            if (ActiveDockDevice == null)
            {
                Logger.InfoLogs(nameof(DockExist) + "()", "dock not exist!");
                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DeviceNotFound, 0, "");
            }
            else
            {
                string query = "";

                string pnpDeviceVIDPID = DockManagerApplication.dicSupportedDocks[ActiveDockDevice.dockDevice.MachineType].dock_identifier;
                if (pnpDeviceVIDPID.Contains("/"))
                {
                    // With 'VID_1111&PID_2222/VID_3333&PID_4444', the query becomes select * from
                    // Win32_PnPEntity where PNPDeviceID like '%VID_1111&PID_2222%'OR PNPDeviceID
                    // like '%VID_3333&PID_4444%'.
                    StringBuilder sb = new StringBuilder("select * from Win32_PnPEntity where ");
                    bool bFirstCondition = true;
                    foreach (string vidPid in pnpDeviceVIDPID.Split(new char[] { '/' }))
                    {
                        if (bFirstCondition)
                        {
                            sb.Append("PNPDeviceID like '%" + vidPid + "%'");
                            bFirstCondition = false;
                        }
                        else
                        {
                            sb.Append("OR PNPDeviceID like '%" + vidPid + "%'");
                        }
                    }
                    query = sb.ToString();
                }
                else
                {
                    query = "select * from Win32_PnPEntity where PNPDeviceID like '%" + pnpDeviceVIDPID + "%'";
                }

                ManagementObjectCollection save;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    save = searcher.Get();
                }

                if (save.Count == 0)
                {
                    Logger.InfoLogs(nameof(DockExist) + "()", "dock not exist any more!");
                    ActiveDockDevice = null;
                    OnDockNotFound();
                }
                else
                {
                    bDockIsExist = true;
                }
            }

            return bDockIsExist;
        }

        /// <summary>
        /// Scheduling in memory from task scheduler
        /// </summary>
        public static void FirmwareCheckFromTaskScheduler()
        {
            FirmwareUpdateCheck();
        }

        /// <summary>
        /// When the dock goes out of range the client is notified and the dock instances are cleared.
        /// </summary>
        public static void OnDockNotFound()
        {
            // Besides notifying the client, this stops the watchers for other devices, cancels an
            // unfinished provisioning run and clears the WMI provider instances. It also resets
            // the update-tracking fields and dicVID_PID, so the next insert notification for any
            // pair runs detection again.
            try
            {
                // Sends the Dock not found message.
                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DeviceNotFound, 0, "");

                if (DockManagerApplication.insertOthersWatcher != null && DockManagerApplication.removeOthersWatcher != null)
                {
                    DockManagerApplication.insertOthersWatcher.Stop();
                    DockManagerApplication.removeOthersWatcher.Stop();
                }

                try
                {
                    if (DockManagerApplication.taskProvisioning is not null && !DockManagerApplication.taskProvisioning.IsCompleted)
                    {
                        Provisioning.ClearDockNetconfigDataReason = Provisioning.ClearDockNetconfigDataReasonEnum.DEVICE_REMOVED;

                        DockManagerApplication.cancelTokenSource.Cancel();

                        Logger.InfoLogs(nameof(OnDockNotFound) + "()", "Provisioning is canceled because the device is unplugged.");

                        if (Provisioning.timer is not null && Provisioning.timer.Enabled)
                        {
                            Provisioning.timer.Stop();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorLogs(nameof(OnDockNotFound) + "()", "An exception occurred while canceling provisioning.\r\n" + ex.Message);
                }

                Logger.ProcessLogs(nameof(OnDockNotFound) + "()", "Clear All USB and Display Port Instances.");
                DockManagerProvider.DockDevice.ClearAllDockDeviceInstance();
                DockManagerProvider.DockDeviceUSB.ClearAllUSBInstance();
                DockManagerProvider.DockDeviceDisplayPort.ClearAllDisplayPortInstance();

                Logger.ProcessLogs("OnDockDetection()", "Dock not detected.");

                // Initialize the parameters for update tracking
                DockDetection.lastUpdateFrom = string.Empty;
                DockDetection.xmlVersion = string.Empty;

                // Clearing the map forgets every handled insert and removal, not just those of the
                // dock that left.
                dicVID_PID.Clear();
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(nameof(OnDockNotFound) + "()", ex.Message);
            }
        }

        #region DOCKHISTORY

        /// <summary>
        /// Find out that the Dock ID is there in the History list.
        /// </summary>
        /// <returns>
        /// bool - Status for whether the Dock ID is there in the History list.
        /// </returns>
        public static bool DockAttachedHistoryList()
        {
            // Looks up ActiveDockDevice's DockId in the attach history. On a hit, it copies the
            // entry's UpdateFlag to update and LastUpdateOn to lastUpdateFrom and returns true.
            // DockIds are compared with ==, so letter case matters. A missing history file, no
            // active dock or any other exception gives false.
            try
            {
                string historyPath = Logger.GetFilePath() + "\\Evritra\\DockManager\\Config\\dm-dockattach-history.json";
                Logger.ProcessLogs("DockAttachedHistoryList()", historyPath);
                if (!File.Exists(historyPath))
                {
                    return false;
                }
                foreach (CDockIdentifierHelper.CDockIdentifier dock in CDockIdentifierHelper.GetDocks())
                {
                    if (dock.DockIdentifier == ActiveDockDevice.dockDevice.DockId)
                    {
                        update = dock.UpdateFlag;
                        DockDetection.lastUpdateFrom = dock.LastUpdateOn;
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Set from the matching history entry's UpdateFlag by DockAttachedHistoryList.
        /// </summary>
        public static bool update = false;
        /// <summary>
        /// Only an exact empty string is skipped; any other value is passed to Logger.DockHistory.
        /// </summary>
        public static void SaveDockInformation(string deviceInfo)
        {
            if (deviceInfo != string.Empty)
            {
                Logger.DockHistory(deviceInfo);
                Logger.ProcessLogs("SaveDockInformation()", "Saving information of Dock Device has been successfully save.");
            }
        }

        #endregion

        #region SOUND DEVICE CHECK

        /// <summary>
        /// Finds the first sound device whose DeviceID contains both VID_ and PID_ and whose
        /// VID/PID pair occurs in audioID. It then writes that pair to audioDeviceID and returns
        /// true. audioDeviceID is left unchanged when nothing matches.
        /// </summary>
        public static bool CheckSoundDevice(string audioID, ref string audioDeviceID)
        {
            bool soundCheck = false;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SoundDevice");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                foreach (var property in queryObj.Properties)
                {
                    if (property.Name == "DeviceID" && property.Value.ToString().Contains("VID_") && property.Value.ToString().Contains("PID_"))
                    {
                        // The pair is the first two '&' parts after the first backslash. For
                        // example, USB\VID_1111&PID_2222&MI_01\6&0 gives VID_1111&PID_2222.
                        string[] values = property.Value.ToString().Split('\\')[1].Split('&');
                        string deviceId = values[0] + "&" + values[1];
                        if (audioID.Contains(deviceId))
                        {
                            audioDeviceID = deviceId;
                            soundCheck = true;
                            return soundCheck;
                        }

                    }
                }
            }

            return soundCheck;
        }
        #endregion

        /// <summary>
        /// Re-enumerates the USB instances for the active dock's VID/PID and the dock's monitors,
        /// under enumerator_lock. The display enumeration runs even when no dock is active.
        /// </summary>
        public static void CreatesWMIProvider()
        {
            lock (enumerator_lock)
            {
                if (ActiveDockDevice != null)
                {
                    DockManager.WMI.USBEnumerator.EnumerateUsbInstances(ActiveDockDevice.currentDockVIDPID);
                }

                DockManager.WMI.DisplayEnumerator displayEnumerator = new DockManager.WMI.DisplayEnumerator();
                displayEnumerator.EnumerateDockMonitors();
            }
        }

        /// <summary>
        /// Gets the MAC address of the network interface with the given description.
        /// </summary>
        public static string GetMACAddress(string devName)
        {
            // Returns the physical address of the first interface whose Description exactly equals
            // devName, as uppercase hex digits without separators. Returns an empty string when no
            // interface matches or enumeration throws.
            string macAddress = string.Empty;

            try
            {
                System.Net.NetworkInformation.NetworkInterface[] interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in interfaces)
                {
                    if (networkInterface.Description == devName)
                    {
                        macAddress = networkInterface.GetPhysicalAddress().ToString();
                        break;
                    }
                }

                if (macAddress != string.Empty)
                {
                    Logger.ProcessLogs(nameof(GetMACAddress) + "()", "Dock ID or MAC Address found.");
                }
                else
                {
                    Logger.ErrorLogs(nameof(GetMACAddress) + "()", "devName is " + devName + ". Dock ID or MAC Address not found.");
                    macAddress = string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(nameof(GetMACAddress) + "()", "Dock ID or MAC Address not found.\nException: " + ex.ToString());
                macAddress = string.Empty;
            }

            return macAddress;
        }

        /// <summary>
        /// Writes dock to the WMI provider under json_lock. When saveHistoryList is true, it also
        /// adds an attach-history entry. That entry uses ActiveDockDevice's DockId and FWVersion
        /// rather than dock's, the current UTC time in universal sortable form, and toUpdate as its
        /// flag.
        /// </summary>
        public static void SaveDockDeviceToWMI(DockManager.WMI.WMIProvider.DockDevice dock, bool toUpdate, bool saveHistoryList)
        {
            lock (json_lock)
            {
                DockManager.WMI.WMIProvider.Dock_Device(dock);

                if (saveHistoryList)
                {
                    CDockIdentifierHelper.CDockIdentifier dockIdentifier = new CDockIdentifierHelper.CDockIdentifier(ActiveDockDevice.dockDevice.DockId, ActiveDockDevice.dockDevice.FWVersion, DateTime.Now.ToUniversalTime().ToString("u"), toUpdate);
                    CDockIdentifierHelper.AddDock(new CDockIdentifierHelper.CDockIdentifier[] { dockIdentifier });
                }
            }
        }

        /// <summary>
        /// Builds a WMI dock record from text, under json_lock. A ';'-separated list gives type;mac
        /// and optionally id, firmware version and serial, in that order. Any other text is treated
        /// as firmware tool output and combined with ActiveDockDevice's fields. Either way, an
        /// attach-history entry is added when saveHistoryList is true.
        /// </summary>
        public static void SaveDockDeviceToWMI(string deviceInfo, bool toUpdate, bool saveHistoryList)
        {
            lock (json_lock)
            {
                DockManager.WMI.WMIProvider.DockDevice device = new DockManager.WMI.WMIProvider.DockDevice();
                string serialNumber = string.Empty;

                // For example, '40XY;AABBCCDDEEFF;ID1' sets the type, MAC and DockId, leaves
                // FWVersion unset and gives an empty SerialNumber.
                if (deviceInfo.Contains(";"))
                {
                    string[] parts = deviceInfo.Split(new char[] { ';' });
                    device.MachineType = parts[0];
                    device.MACAddress = parts[1];
                    if (parts.Length > 2)
                    {
                        device.DockId = parts[2];
                    }
                    if (parts.Length > 3)
                    {
                        device.FWVersion = parts[3];
                    }
                    if (parts.Length > 4)
                    {
                        serialNumber = parts[4];
                    }
                    device.SerialNumber = serialNumber;
                    DockManager.WMI.WMIProvider.Dock_Device(device);
                }
                else
                {
                    // The SN line is read only when the output has no 'Dock version' line. A blank
                    // serial then falls back to the active dock's serial number.
                    if (DockManager.Firmware.FWCheck.ReadFWInfo(deviceInfo, "Dock version").Trim() == string.Empty)
                    {
                        serialNumber = DockManager.Firmware.FWCheck.ReadFWInfo(deviceInfo, "SN").Trim();
                    }

                    device.MachineType = ActiveDockDevice.dockDevice.MachineType;
                    if (string.IsNullOrWhiteSpace(serialNumber) && !string.IsNullOrWhiteSpace(ActiveDockDevice.dockDevice.SerialNumber))
                    {
                        serialNumber = ActiveDockDevice.dockDevice.SerialNumber;
                    }
                    device.SerialNumber = serialNumber;
                    device.MACAddress = ActiveDockDevice.dockDevice.MACAddress;
                    device.FWVersion = ActiveDockDevice.dockDevice.FWVersion;
                    device.DockId = ActiveDockDevice.dockDevice.DockId;

                    DockManagerProvider.DockDevice.EditDockDeviceInstance(ActiveDockDevice.dockDevice.DockId, null, null, null, ActiveDockDevice.dockDevice.AvailableFWVersion, ActiveDockDevice.dockDevice.FWVersion, serialNumber);
                    DockManager.WMI.WMIProvider.Dock_Device(device);
                }

                if (saveHistoryList)
                {
                    CDockIdentifierHelper.CDockIdentifier dockIdentifier = new CDockIdentifierHelper.CDockIdentifier(ActiveDockDevice.dockDevice.DockId, ActiveDockDevice.dockDevice.FWVersion, DateTime.Now.ToUniversalTime().ToString("u"), toUpdate);
                    CDockIdentifierHelper.AddDock(new CDockIdentifierHelper.CDockIdentifier[] { dockIdentifier });
                }
            }
        }

        #region FIRMWARE UPDATE METHODS

        /// <summary>
        /// It does the firmware update of the dock.
        /// </summary>
        /// <param name="machineType">
        /// machineType - Model Number of the Dock.
        /// </param>
        /// <param name="oldFWVersion">
        /// oldFWVersion - Current version of the firmware in the Dock.
        /// </param>
        /// <param name="macAddress">
        /// macAddress - MAC address of the Dock.
        /// </param>
        private static void ProceedFirmwareUpdate(string machineType, string oldFWVersion, string macAddress)
        {
            // Runs the update through FWUpdate and reports to the client. An empty status sends
            // only the stop signal. Otherwise the client gets 100 %, the stop signal, then state 6
            // or 9 on success or 4 on failure. On Pass, the record is refreshed. When the status
            // has a state, an update record is generated, and a history entry is added in every
            // non-empty case.
            DockManager.Firmware.FWUpdate fwu = new DockManager.Firmware.FWUpdate();
            string status = string.Empty;
            string pkgState = string.Empty;
            string result = string.Empty;

            status = fwu.FirmwareUpdate(machineType, oldFWVersion, macAddress);
            if (status == string.Empty)
            {
                //In case no response is observed from the FW Update process
                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareUpdate, 1, "0"); //Send stop signal to client
                return;
            }
            //Update Done 100% - sent to Client
            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareUpdate, 3, "100");

            if (status.Contains("Pass"))
            {
                // The status has the form state;result;version. For example, 'Pass;OK;1.2.3' gives
                // pkgState Pass, result OK and xmlVersion 1.2.3. Pass is tested before Fail, so a
                // status containing both counts as passed.
                pkgState = status.Split(';')[0].ToString();
                result = status.Split(';')[1].ToString();
                xmlVersion = status.Split(';')[2].ToString();
                // For query way 1 docks whose type cannot update without a disconnect, the new
                // version goes to transferedFWVersion and FWVersion keeps the old value. Otherwise
                // FWVersion takes the new version. RefreshActiveDock runs again in both cases.
                if (ActiveDockDevice.query_way == 1 && !DockManager.FileHandlerRegistry.FileHandlerRegistry.IsUpdateWithoutDisconnect(machineType))
                {
                    ActiveDockDevice.transferedFWVersion = xmlVersion;//Still in the process, assign transfered FW version to ActiveDockDevice.transferedFWVersion.
                    RefreshActiveDock(ActiveDockDevice);
                }
                else
                {
                    ActiveDockDevice.dockDevice.FWVersion = xmlVersion;
                    RefreshActiveDock(ActiveDockDevice);//Complete and update FW version.
                }
            }
            else if (status.Contains("Fail"))
            {
                pkgState = status.Split(';')[0].ToString();
                result = status.Split(';')[1].ToString();
                xmlVersion = status.Split(';')[2].ToString();
            }
            else if (status.Contains("Exception"))
            {
                // An Exception status is treated as a failure but keeps its own result and version
                // fields from the second and third parts.
                pkgState = "Fail";
                result = status.Split(';')[1].ToString();
                xmlVersion = status.Split(';')[2].ToString();
            }

            //Once firmware update process exits clearly
            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareUpdate, 1, "0"); //Send stop signal to client

            if (pkgState == "Pass")
            {
                // State 9 replaces 6 only when the last client command was 223 and the dock is one
                // that needs a disconnect to finish, as in the first Pass branch.
                if (DockManagerApplication.iLastCommandFromClient == 223)
                {
                    if (ActiveDockDevice.query_way == 1 && !DockManager.FileHandlerRegistry.FileHandlerRegistry.IsUpdateWithoutDisconnect(ActiveDockDevice.dockDevice.MachineType))
                    {
                        MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, "9".Length, "9");
                    }
                    else
                    {
                        MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, "6".Length, "6"); //Send success signal to client
                    }
                }
                else
                {
                    MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, "6".Length, "6"); //Send success signal to client
                }
                DockManager.Logger.ProcessLogs("ProceedFirmwareUpdate", "Update Firmware success.");
            }
            else if (pkgState == "Fail")
            {
                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, "4".Length, "4"); //Send failure signal to client
                DockManager.Logger.ErrorLogs("ProceedFirmwareUpdate", "Failed to update Firmware.");
            }

            // A status matching none of Pass, Fail or Exception leaves pkgState empty. That sends
            // no state signal and writes no update record, but the history entry below is still
            // written.
            if (pkgState != string.Empty)
            {
                fwu.GenerateWMIUpdate(oldFWVersion, machineType, result, macAddress, xmlVersion, ActiveDockDevice.dockDevice.DockId, pkgState);
            }

            // Save dock information into Dock history table.
            CDockIdentifierHelper.CDockIdentifier dockIdentifier = new CDockIdentifierHelper.CDockIdentifier(ActiveDockDevice.dockDevice.DockId, ActiveDockDevice.dockDevice.FWVersion, DateTime.Now.ToUniversalTime().ToString("u"), false);
            CDockIdentifierHelper.AddDock(new CDockIdentifierHelper.CDockIdentifier[] { dockIdentifier });
        }

        /// <summary>
        /// Sets the root\wmi MSPower_DeviceEnable flag to enable for dock devices and returns true
        /// if any flag needed changing. The targets are the '/'-split identifiers of configured
        /// docks with query way 1 or type 40B5, leaving out 40BE. filter narrows this to one pair
        /// when that pair is among them. A second pass changes devices found by one fixed friendly
        /// name. iCount counts only the matches of the first query.
        /// </summary>
        public static bool ChangePowerManagement(string filter, bool enable, out int iCount)
        {
            DockManager.Logger.InfoLogs("ChangePowerManagement()", string.Format("filter: {0}, enable: {1}", filter, enable));

            bool bRet = false;
            string query = "";

            var dockIdentifiers = from entry in DockManagerApplication.dicSupportedDocks
                                  where (entry.Value.query_way == 1 || entry.Value.machine_type == "40B5") && entry.Value.machine_type != "40BE"//Hybrid Ultra Dock and TBT4_Ultra dock dont work on CP2201 Chip.
                                  select entry.Value.dock_identifier;

            List<string> DockVidPids = new List<string>();
            // Identifiers are split on '/' and repeats are skipped as the list grows; for example,
            // 'A/B' and 'B/C' give A, B and C.
            foreach (var str in from devices in dockIdentifiers from device in devices.Split(new char[] { '/' }) where !DockVidPids.Contains(device) select device)
            {
                DockVidPids.Add(str);
            }
            // Without a usable filter, and with pairs A and B, the query becomes ... where
            // InstanceName like '%A%' or InstanceName like '%B%'.
            if (!string.IsNullOrWhiteSpace(filter) && DockVidPids.Contains(filter))
            {
                query = "SELECT * FROM MSPower_DeviceEnable where InstanceName like '%" + filter + "%'";
            }
            else
            {
                StringBuilder sb = new StringBuilder("SELECT * FROM MSPower_DeviceEnable where InstanceName like '%");
                bool bFirstCondition = true;
                foreach (string vidPid in DockVidPids)
                {
                    if (bFirstCondition)
                    {
                        sb.Append(vidPid + "%' ");
                        bFirstCondition = false;
                    }
                    else
                    {
                        sb.Append("or InstanceName like '%" + vidPid + "%' ");
                    }
                }
                query = sb.ToString();
            }

            iCount = 0;

            //root\WMI  rather than root\CIMV2
            ManagementObjectSearcher queryObj = new ManagementObjectSearcher("root\\wmi", query);
            foreach (ManagementObject mObj in queryObj.Get())
            {
                iCount += 1;
                // The Enable value is parsed from its string form. A device that differs is
                // written with Put and re-read with Get, so the log line shows the stored value.
                bool bEnable = bool.Parse(mObj["Enable"].ToString());
                DockManager.Logger.InfoLogs("ChangePowerManagement()", String.Format("InstanceName: {0}, Enable: {1}, filter: {2}, enable: {3}", mObj["InstanceName"], mObj["Enable"].ToString(), filter, enable));

                if (bEnable != enable)
                {
                    try
                    {
                        // bRet is set before Put, so a device whose write fails still counts as
                        // changed, and FindDevicesFromDll will try to restore it.
                        bRet = true;

                        mObj["Enable"] = enable;
                        mObj.Put();
                        mObj.Get();

                        DockManager.Logger.InfoLogs("ChangePowerManagement()", String.Format("Changed power management for {0} to {1}. Enable now is: {2}.", mObj["InstanceName"], enable, mObj["Enable"].ToString()));
                    }
                    catch (Exception e)
                    {
                        DockManager.Logger.ErrorLogs("ChangePowerManagement()", String.Format("Failed to change power management for {0}. Exception: {1}", mObj["InstanceName"], e.Message));
                    }
                }
            }

            // Devices matching this friendly name get the same enable or disable as the configured
            // dock devices, whatever filter says.
            string deviceName = "Evritra ThinkPad Thunderbolt 4 Smart Dock Gen 2 7500 - 40BE";
            string deviceQuery = "SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%" + deviceName + "%'";
            using (ManagementObjectSearcher deviceSearcher = new ManagementObjectSearcher("root\\CIMV2", deviceQuery))
            {
                foreach (ManagementObject device in deviceSearcher.Get())
                {
                    string deviceID = device["PNPDeviceID"]?.ToString();
                    if (!string.IsNullOrEmpty(deviceID))
                    {
                        // Backslashes are doubled because backslash escapes characters inside WQL
                        // strings. The trailing % matches any suffix after the device id in
                        // InstanceName.
                        string instanceName = deviceID.Replace("\\", "\\\\");
                        string selectquery = "SELECT * FROM MSPower_DeviceEnable WHERE InstanceName LIKE '" + instanceName + "%'";
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", selectquery))
                        {
                            ManagementObjectCollection collection = searcher.Get();
                            if (collection.Count == 0)
                            {
                                continue;
                            }
                            foreach (ManagementObject obj in collection)
                            {
                                DockManager.Logger.InfoLogs("ChangePowerManagement()", String.Format("InstanceName: {0}, Enable: {1}", obj["InstanceName"], obj["Enable"].ToString()));
                                if (bool.Parse(obj["Enable"].ToString()) != enable)
                                {
                                    bRet = true;
                                    obj["Enable"] = enable;
                                    obj.Put();
                                    obj.Get();

                                    DockManager.Logger.InfoLogs("ChangePowerManagement()", String.Format("Changed power management for {0} to {1}. Enable now is: {2}.", device["Name"], enable, obj["Enable"].ToString()));
                                }

                            }
                        }
                    }
                }
            }

            return bRet;
        }
        #endregion
    }
}
