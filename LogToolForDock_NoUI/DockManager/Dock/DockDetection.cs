/*
 * Finds attached docks and keeps track of the active one. DetectDock first asks a native
 * enumerator for devices of every machine type listed in dm-supported-docks.json, switching WMI
 * power settings of some docks around that call. It then walks USB network adapters through WMI,
 * either attaching MAC addresses to docks already found or adding docks the enumerator missed, and
 * uses sound devices to tell 40AV from 40AN. The result replaces the static lstCurrentDocks, and
 * its first entry becomes ActiveDockDevice. Supported-dock definitions are read lazily from the
 * JSON file and cached in static fields.
 */
using LogToolForDock_NoUI;
using log4net;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace DockManager.Dock
{
    public class DockDetection
    {
        private string dockHardwareID;
        private string usbPID;
        private string usbVID;

        // Dll for detect docks
        #region import from docks enumerator DLL
        // DLL function import
        [DllImport("GetBillboardDevices.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FindDevices(string filter, IntPtr pDockDevice, ref int count);
        [DllImport("GetBillboardDevices.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ReleaseDockDevices(IntPtr pDockDevice);

        /// <summary>
        /// Represents a dock as the rest of the program sees it. DockId holds a serial number when
        /// the native enumerator reports one and otherwise a MAC address. Equals treats two devices
        /// as the same dock only when both ids are non-blank and match ignoring case, so two
        /// devices with blank ids are never equal.
        /// </summary>
        [Serializable]
        public class DockDevice
        {
            public string MachineType { get; set; }
            public string SerialNumber { get; set; }
            public string FWVersion { get; set; }
            public string MACAddress { get; set; }
            public string DockId { get; set; }
            public string AvailableFWVersion { get; set; }
            public string AvailableFWReleaseDate { get; set; }
            public override bool Equals(object obj)
            {
                var dev = obj as DockDevice;
                return dev != null && !string.IsNullOrWhiteSpace(DockId) && !string.IsNullOrWhiteSpace(dev.DockId) && string.Compare(DockId, dev.DockId, true) == 0;
            }
        }
        /// <summary>
        /// Wraps a DockDevice with details that DetectDock and RefreshActiveDock take from the
        /// supported-dock table. Equality compares the wrapped DockId in the same case-insensitive
        /// way and reads dockDevice on both sides.
        /// </summary>
        public class DockDeviceInDockDetection
        {
            public DockDevice dockDevice { get; set; }
            public string currentDockVIDPID { get; set; }
            public string dockDeviceName { get; set; }
            public string audioDevice { get; set; }
            public int query_way { get; set; }
            public string transferedFWVersion { get; set; }
            public DockStatus DockState { get; set; }  // dock device dock state
            public override bool Equals(object obj)
            {
                var dev = obj as DockDeviceInDockDetection;
                return dev != null && !string.IsNullOrWhiteSpace(dockDevice.DockId) && !string.IsNullOrWhiteSpace(dev.dockDevice.DockId) && string.Compare(dockDevice.DockId, dev.dockDevice.DockId, true) == 0;
            }
        }
        /// <summary>
        /// Holds one record filled by the native FindDevices call. Its field order and the fixed
        /// ByValTStr sizes set how many bytes each element takes in the unmanaged buffer.
        /// FindDevicesFromDll steps through that buffer by Marshal.SizeOf of this struct, so the
        /// layout must match the native one.
        /// </summary>
        public struct DockDeviceInDLL
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
            public String MachineType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
            public String SerialNumber;
            /// <summary>
            /// Raw firmware number; EnumerateBillboard turns it into dotted text.
            /// </summary>
            public int FWVersion;
            public int idVendor;
            public int idProduct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
            public String ContainerID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public String LANFriendlyName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
            public String DockId;
        }
        /// <summary>
        /// detect_lock serialises DetectDock, and dll_lock serialises native enumeration together
        /// with the power-setting changes around it.
        /// </summary>
        private static readonly object detect_lock = new object();
        private static readonly object enumerator_lock = new object();
        private static readonly object json_lock = new object();
        private static readonly object dll_lock = new object();
        /// <summary>
        /// Set only while DetectDock holds detect_lock, and read without the lock so that
        /// overlapping callers are turned away.
        /// </summary>
        public static bool isDetecting = false;
        public static bool isUsbMonitor { get; private set; } = false;
        public static Dictionary<string, int> dicVID_PID = new Dictionary<string, int>();
        public static bool update = false;
        public static bool setDockAttached = false;
        /// <summary>
        /// Replaced as a whole by each DetectDock run, then amended or extended in place by
        /// EnumerateUSBLAN.
        /// </summary>
        public static List<DockDeviceInDockDetection> lstCurrentDocks = new List<DockDeviceInDockDetection>();
        private static DockDeviceInDockDetection _ActiveDockDevice = null;
        private static Dictionary<string, DockMachineType> _dicSupportedDocks = null;
        private static List<string> _lstSupportedDocks = null;
        public static DockDeviceInDockDetection ActiveDockDevice
        {
            get
            {
                return _ActiveDockDevice;
            }
            set
            {
                if (_ActiveDockDevice != value)
                {
                    _ActiveDockDevice = value;
                }
            }
        }
        // dock device statutes
        public enum DockStatus
        {
            IDLE = 0,
            DOWNLOADING_FW,
            CALLING_SHOWVER,
            CHECKING_FW_VERSION_TOOL,
            UPDATING_FW
        }
        /// <summary>
        /// These attributes let the catch block receive corrupted-state exceptions, such as access
        /// violations inside the native DLL, which .NET Framework otherwise does not deliver to
        /// managed code. The method returns the records the enumerator reports for the
        /// semicolon-joined machine types in filter, or an empty list when enumeration is skipped
        /// or fails.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static List<DockDeviceInDLL> FindDevicesFromDll(string filter, string vidPid)
        {
            List<DockDeviceInDLL> lstDockDevices = new List<DockDeviceInDLL>();
            int iCount = 0;
            try
            {
                lock (dll_lock)
                {
                    int enableCount = 0;
                    // The matching docks' power settings are switched off for the duration of
                    // FindDevices. They are switched back on afterwards only if this call changed
                    // one of them. enableCount is the number of MSPower_DeviceEnable instances
                    // matched.
                    bool change = ChangePowerManagement(vidPid, false, out enableCount);
                    // Enumeration runs only when such instances exist, a specific VID/PID was
                    // requested, or the filter names USB4; otherwise the empty list is returned.
                    if (enableCount > 0 || !string.IsNullOrEmpty(vidPid) || filter.Contains("USB4"))
                    {
                        // The buffer has room for five records, and FindDevices reports the number
                        // it filled in iCount.
                        IntPtr pDockDevices = Marshal.AllocHGlobal(Marshal.SizeOf<DockDeviceInDLL>() * 5);
                        if (pDockDevices != IntPtr.Zero)
                        {
                            FindDevices(filter, pDockDevices, ref iCount);
                        }
                        if (change)
                        {
                            ChangePowerManagement(vidPid, true, out enableCount);
                        }
                        for (int i = 0; i < iCount; i++)
                        {
                            // Each record is copied out at i times the struct size, so the third
                            // one comes from offset 2 × SizeOf. The copies stay valid after the
                            // buffer is freed.
                            DockDeviceInDLL matchedDevice = (DockDeviceInDLL)Marshal.PtrToStructure(pDockDevices + i * Marshal.SizeOf(typeof(DockDeviceInDLL)), typeof(DockDeviceInDLL));
                            lstDockDevices.Add(matchedDevice);
                        }
                        Marshal.FreeHGlobal(pDockDevices);
                    }
                }

            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message);
            }
            return lstDockDevices;
        }

        #endregion

        [Serializable]
        public class DeviceInfo
        {
            public string machineType { get; set; }
            public string serialNumber { get; set; }
            public string fwVersion { get; set; }
        }
        [Serializable]
        public class DockMachineType
        {
            public string device_name { get; set; }
            public string dock_identifier { get; set; }
            public string audio_identifier { get; set; }
            public string hub_identifier { get; set; }
            public string machine_type { get; set; }
            public int query_way { get; set; }
        }

        /// <summary>
        /// Supported docks keyed by machine_type, read from dm-supported-docks.json in the
        /// application folder on first access and then cached. When two entries share a
        /// machine_type, the first one wins. A missing or malformed file makes the getter throw,
        /// and because nothing is cached the next access tries again.
        /// </summary>
        public static Dictionary<string, DockMachineType> dicSupportedDocks 
        {
            get
            {
                if (_dicSupportedDocks == null)
                {
                    Dictionary<string, DockMachineType> dicDocks = new Dictionary<string, DockMachineType>();
                    List<DockMachineType> lstSupportedDocks = JsonConvert.DeserializeObject<List<DockMachineType>>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\dm-supported-docks.json"));
                    foreach (var dock in lstSupportedDocks)
                    {
                        if (!dicDocks.ContainsKey(dock.machine_type))
                        {
                            dicDocks.Add(dock.machine_type, dock);
                        }
                    }
                    _dicSupportedDocks = dicDocks;
                }
                return _dicSupportedDocks;
            }
        }
        /// <summary>
        /// Uppercased dock_identifier values from the same file, with duplicates removed. One entry
        /// can hold several VID/PID pairs separated by '/', which is why EnumerateUSBLAN tests them
        /// with Contains rather than equality.
        /// </summary>
        private static List<string> lstSupportedDocks
        {
            get
            {
                if (_lstSupportedDocks == null)
                {
                    List<string> lstDocks = new List<string>();
                    List<DockMachineType> supportedDocks = JsonConvert.DeserializeObject<List<DockMachineType>>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\dm-supported-docks.json"));

                    foreach (var dock in supportedDocks)
                    {
                        string dockIdentifier = dock.dock_identifier.ToUpper();
                        if (!lstDocks.Contains(dockIdentifier))
                        {
                            lstDocks.Add(dockIdentifier);
                        }
                    }
                    _lstSupportedDocks = lstDocks;
                }
                return _lstSupportedDocks;
            }
        }
        public static string lastUpdateFrom;
        /// <summary>
        /// Copies the audio identifier, device name and query way for the dock's machine type from
        /// dicSupportedDocks. currentDockVIDPID is filled from dock_identifier only while it is
        /// still empty. A machine type missing from the table throws KeyNotFoundException before
        /// any field is set, and the exception is logged.
        /// </summary>
        public static void RefreshActiveDock(DockDeviceInDockDetection dock)
        {
            try
            {
                if (dock == null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(dock.currentDockVIDPID))
                {
                    dock.currentDockVIDPID = dicSupportedDocks[dock.dockDevice.MachineType].dock_identifier;
                }
                dock.audioDevice = dicSupportedDocks[dock.dockDevice.MachineType].audio_identifier;
                dock.dockDeviceName = dicSupportedDocks[dock.dockDevice.MachineType].device_name;
                dock.query_way = dicSupportedDocks[dock.dockDevice.MachineType].query_way;
            }
            catch (Exception e)
            {
                App.log.Error(e.Message);
            }
        }
        /// <summary>
        /// When vidPid is one of the listed power-managed VID/PIDs, it narrows the power-setting
        /// change in FindDevicesFromDll to that device; an empty value covers all of them.
        /// </summary>
        public static void DetectDock(string vidPid = "")
        {
            try
            {
                // A caller that arrives while detection is running returns immediately instead of
                // waiting on the lock. The flag is cleared again if an exception escapes the lock.
                if (!isDetecting)
                {
                    lock (detect_lock)
                    {
                        isDetecting = true;
                        // EnumerateBillboard will only check supportted dock devices, it is from device definitions in dm-supported-docks.json
                        // Thereby, it will not detect any dock device when TBT Dock's power was off.
                        lstCurrentDocks = EnumerateBillboard(string.Join(";", dicSupportedDocks.Keys), vidPid);
                        // EnumerateUSBLAN will detect dock3.0.
                        EnumerateUSBLAN();
                        // The first dock in the list becomes active. ActiveDockDevice is replaced,
                        // and its table details refreshed, only when its DockId differs from that
                        // entry's, ignoring case. When the ids match, the existing object stays
                        // active rather than the new list entry.
                        if (lstCurrentDocks.Count > 0)
                        {
                            // active update dock
                            if (ActiveDockDevice == null || string.Compare(ActiveDockDevice.dockDevice.DockId, lstCurrentDocks[0].dockDevice.DockId, true) != 0)
                            {
                                ActiveDockDevice = lstCurrentDocks[0];
                                RefreshActiveDock(ActiveDockDevice);
                            }
                        }
                        else
                        {
                            if (ActiveDockDevice != null)
                            {
                                ActiveDockDevice = null;
                            }
                        }
                        isDetecting = false;
                    }

                }
            }
            catch (Exception e)
            {
                App.log.Error(e.Message);
                isDetecting = false;
            }
        }
        /// <summary>
        /// Matches USB network adapters found through WMI against the supported docks and updates
        /// lstCurrentDocks in place. It has no catch of its own, so a failure such as a missing
        /// "40AV" or "40AN" table entry reaches DetectDock's handler after lstCurrentDocks has
        /// already been assigned.
        /// </summary>
        static void EnumerateUSBLAN()
        {
            ManagementObjectCollection moc;
            string[] strHardware;
            string strHD = null;
            // The query restricts results to one device class GUID and to device IDs beginning
            // with USB.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity where ClassGuid = '{4d36e972-e325-11ce-bfc1-08002be10318}' and DeviceID like 'USB%'"))
            {
                moc = searcher.Get();
            }
            // special handle for test
            if (lstCurrentDocks.Count == 1 && moc.Count == 1)
            {
                foreach (ManagementBaseObject mb in moc)
                {
                    string instanceName = (string)mb.GetPropertyValue("Name");
                    string MAC = GetMACAddress(instanceName);
                    lstCurrentDocks[0].dockDevice.MACAddress = MAC;
                    return;
                }
            }
            foreach (ManagementBaseObject mb in moc)
            {
                string instanceName = (string)mb.GetPropertyValue("Name");
                try
                {
                    // HardwareID usually arrives as a string array, and its first element is used.
                    // If the cast fails, the value is read as a single string.
                    strHardware = (string[])mb.GetPropertyValue("HardwareID");
                    if (strHardware != null)
                    {
                        strHD = strHardware[0].ToString();
                    }
                }
                catch
                {
                    strHD = (string)(mb.GetPropertyValue("HardwareID"));
                }
                if (strHD != null)
                {

                    string vidPid = "";
                    // Captures the VID/PID pair that follows a backslash. For example,
                    // "USB\VID_1A2B&PID_3C4D&REV_0100" gives "VID_1A2B&PID_3C4D", which is
                    // uppercased below to match lstSupportedDocks.
                    Regex reg = new Regex(".*\\\\(?<vidPid>VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4}).*", RegexOptions.IgnoreCase);
                    Match m = reg.Match(strHD);
                    //error handling for no HID dock.
                    if (m.Success)
                    {
                        vidPid = m.Groups["vidPid"].Value.ToUpper();
                    }
                    bool found = false;
                    if (!string.IsNullOrWhiteSpace(vidPid))
                    {

                        foreach (var v in lstSupportedDocks)       // Because some v is like "xxx/yyy", parse v first
                        {
                            if (v.Contains(vidPid))
                            {
                                found = true;
                                break;
                            }
                        }
                    }

                    if (found)       // For DP not power on case
                    {
                        string machineType = string.Empty;
                        string dockID = string.Empty;
                        string audioDevice = string.Empty;
                        string macAddr = GetMACAddress(instanceName);
                        string fwVersion = string.Empty;
                       
                        // Exactly one table entry whose dock_identifier equals the pair, ignoring
                        // case, settles the machine type directly. Zero exact matches, as when the
                        // pair sits inside a '/'-separated identifier, or several matches go to
                        // the 40AV/40AN handling below.
                        var v = dicSupportedDocks.Values.Where(dock => string.Compare(dock.dock_identifier, vidPid, true) == 0);
                        if (v.Count() == 1)
                        {
                            machineType = v.First().machine_type;
                            dockID = macAddr;
                            // The MAC serves as DockId here, so an adapter whose dock is already
                            // listed under that id is not added a second time.
                            if (lstCurrentDocks.Where(a => string.Compare(a.dockDevice.DockId, dockID, true) == 0).Count() == 0)
                            {
                                DockDevice newDevice = new DockDevice()
                                {
                                    MachineType = machineType,
                                    DockId = macAddr,
                                    FWVersion = fwVersion,
                                    MACAddress = macAddr,
                                    SerialNumber = ""   // only 40AV 40AN dock has SN
                                };
                                lstCurrentDocks.Add(new DockDeviceInDockDetection { dockDevice = newDevice });
                            }
                        }
                        else
                        {
                            // The scan runs from the end, so each index ends on the earliest
                            // matching entry. Only counts of exactly one of a type, or none of
                            // either, lead to a change; any other mix, such as one of each, leaves
                            // the list untouched.
                            int a40AVAmount = 0;
                            int a40ANAmount = 0;
                            int a40AVIdx = 0;
                            int a40ANIdx = 0;
                            for (int i = lstCurrentDocks.Count() - 1; i >= 0; i--)   // For 40AV 40AN, check duplicated FW version, make sure only has one 40AV one 40AN in lstCurrentDocks
                            {
                                if (string.Compare("40AV", lstCurrentDocks[i].dockDevice.MachineType, true) == 0)
                                {
                                    a40AVAmount++;
                                    a40AVIdx = i;
                                }
                                else if (string.Compare("40AN", lstCurrentDocks[i].dockDevice.MachineType, true) == 0)
                                {
                                    a40ANAmount++;
                                    a40ANIdx = i;
                                }
                            }

                            if (a40AVAmount == 1 && a40ANAmount == 0)
                            {
                                machineType = "40AV";
                                if (string.IsNullOrWhiteSpace(lstCurrentDocks[a40AVIdx].dockDevice.DockId))
                                {
                                    lstCurrentDocks[a40AVIdx].dockDevice.DockId = macAddr;
                                }
                                lstCurrentDocks[a40AVIdx].dockDevice.MACAddress = macAddr;
                                // The firmware text "1.0.00", which EnumerateBillboard produces
                                // from the raw value 0x1000, is cleared to null for 40AV.
                                if (string.Compare("1.0.00", lstCurrentDocks[a40AVIdx].dockDevice.FWVersion, true) == 0)
                                {
                                    lstCurrentDocks[a40AVIdx].dockDevice.FWVersion = null;
                                }
                            }
                            else if (a40AVAmount == 0 && a40ANAmount == 1)
                            {
                                machineType = "40AN";
                                if (string.IsNullOrWhiteSpace(lstCurrentDocks[a40ANIdx].dockDevice.DockId))
                                {
                                    lstCurrentDocks[a40ANIdx].dockDevice.DockId = macAddr;
                                }
                                lstCurrentDocks[a40ANIdx].dockDevice.MACAddress = macAddr;
                            }
                            else if (a40AVAmount == 0 && a40ANAmount == 0)
                            {
                                // When neither type is listed yet, the adapter is classified by
                                // sound devices. Each type's audio_identifier is compared with the
                                // VID/PIDs of the sound devices present, and 40AN wins when both
                                // match.
                                string audioDeviceID = "";
                                string audioDeviceID40AV = "";
                                string audioDeviceID40AN = "";
                                bool audioIn40AV = CheckSoundDevice(dicSupportedDocks["40AV"].audio_identifier, ref audioDeviceID40AV);
                                bool audioIn40AN = CheckSoundDevice(dicSupportedDocks["40AN"].audio_identifier, ref audioDeviceID40AN);
                                if (audioIn40AN == true)
                                {
                                    machineType = "40AN";
                                    audioDeviceID = audioDeviceID40AN;
                                }
                                else if (audioIn40AV == true)
                                {
                                    machineType = "40AV";
                                    audioDeviceID = audioDeviceID40AV;
                                }
                                if (audioIn40AN == false && audioIn40AV == false)
                                {
                                    // The audio check is retried once after one second. If neither
                                    // device appears, this adapter is skipped and the next one is
                                    // examined.
                                    Thread.Sleep(1000);
                                    audioIn40AV = CheckSoundDevice(dicSupportedDocks["40AV"].audio_identifier, ref audioDeviceID40AV);
                                    audioIn40AN = CheckSoundDevice(dicSupportedDocks["40AN"].audio_identifier, ref audioDeviceID40AN);
                                    if (audioIn40AN == true)
                                    {
                                        machineType = "40AN";
                                        audioDeviceID = audioDeviceID40AN;
                                    }
                                    else if (audioIn40AV == true)
                                    {
                                        machineType = "40AV";
                                        audioDeviceID = audioDeviceID40AV;
                                    }
                                    if (audioIn40AN == false && audioIn40AV == false)
                                    {
                                        continue;
                                    }
                                }

                                // Docks added this way have an empty FWVersion and a MAC-based
                                // DockId, and they carry the matched audio VID/PID.
                                dockID = macAddr;
                                DockDevice newDevice = new DockDevice()
                                {
                                    MachineType = machineType,
                                    DockId = macAddr,
                                    FWVersion = fwVersion,
                                    MACAddress = macAddr,
                                    SerialNumber = ""   // only 40AV 40AN dock has SN
                                };
                                lstCurrentDocks.Add(new DockDeviceInDockDetection { dockDevice = newDevice, audioDevice = audioDeviceID });
                            }

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Turns the native records into DockDevice objects. DockId is the serial number when one
        /// is reported, and otherwise the MAC of the adapter named by LANFriendlyName, which is
        /// empty when no adapter has that description. Failures are logged, and the docks converted
        /// so far are returned.
        /// </summary>
        static List<DockDeviceInDockDetection> EnumerateBillboard(string machineTypes, string vidPid)
        {
            List<DockDeviceInDockDetection> lstDockDevices = new List<DockDeviceInDockDetection>();
            try
            {
                var lstOutputDevices = FindDevicesFromDll(machineTypes, vidPid);
                foreach (DockDeviceInDLL dev in lstOutputDevices)
                {
                    string hubID = string.Empty;
                    if (!string.IsNullOrWhiteSpace(dev.LANFriendlyName))
                    {
                        hubID = GetMACAddress(dev.LANFriendlyName);
                    }
                    DockDevice newDevice = new DockDevice()
                    {
                        MachineType = dev.MachineType,
                        DockId = !string.IsNullOrWhiteSpace(dev.SerialNumber) ? dev.SerialNumber : hubID,
                        FWVersion = dev.FWVersion.ToString("X4").Insert(2, ".").Insert(1, "."),
                        MACAddress = hubID,
                        SerialNumber = dev.SerialNumber
                    };
                    lstDockDevices.Add(new DockDeviceInDockDetection { dockDevice = newDevice });

                }
            }
            catch(Exception e)
            {
                App.log.Error(e.Message);
            }
            return lstDockDevices;
        }
        /// <summary>
        /// Returns true at the first sound device whose VID/PID is contained in audioID, storing
        /// that pair in audioDeviceID. Otherwise it returns false and leaves audioDeviceID as
        /// passed. The pair comes from the second backslash-separated part of DeviceID:
        /// "USB\VID_1A2B&amp;PID_3C4D&amp;MI_01\x" gives "VID_1A2B&amp;PID_3C4D".
        /// </summary>
        public static bool CheckSoundDevice(string audioID, ref string audioDeviceID)
        {
            bool find = false;
            ManagementObjectSearcher mosSound = new ManagementObjectSearcher("SELECT * FROM Win32_SoundDevice");
            foreach (ManagementObject obSound in mosSound.Get())
            {
                foreach (PropertyData strSound in obSound.Properties)
                {
                    if (strSound.Name == "DeviceID" && strSound.Value.ToString().Contains("VID_") && strSound.Value.ToString().Contains("PID_"))
                    {
                        string[] parts = strSound.Value.ToString().Split('\\')[1].Split('&');
                        String id = parts[0] + "&" + parts[1];
                        if (audioID.Contains(id))
                        {
                            audioDeviceID = id;
                            find = true;
                            return find;
                        }
                    }
                }
            }
            return find;
        }
        /// <summary>
        /// Callers pass a WMI adapter Name or the native LANFriendlyName, which must equal a
        /// network interface's Description exactly. The physical address comes back as uppercase
        /// hex digits without separators, such as "0011AABBCCDD". No match or an error gives an
        /// empty string.
        /// </summary>
        public static string GetMACAddress(string devName)
        {
            string strMACAddress = string.Empty;
            try
            {
                NetworkInterface[] infs = NetworkInterface.GetAllNetworkInterfaces();
                string strIPAddress = string.Empty;
                foreach (NetworkInterface netInterface in infs)
                {
                    if (netInterface.Description == devName)
                    {
                        IPInterfaceProperties adapterProperties = netInterface.GetIPProperties();
                        strMACAddress = netInterface.GetPhysicalAddress().ToString();
                        break;
                    }
                }
                if (!(strMACAddress != string.Empty))
                {
                    strMACAddress = string.Empty;
                }
            }
            catch (Exception e)
            {
                App.log.Error(e.Message);
                strMACAddress = string.Empty;
            }
            return strMACAddress;
        }
        /// <summary>
        /// Sets the Enable property of matching root\wmi MSPower_DeviceEnable instances to the
        /// requested value and returns whether any instance had to change. iCount is the number of
        /// instances matched. The candidates are the VID/PIDs of docks with query_way 1 or machine
        /// type 40B5, split on '/' and deduplicated.
        /// </summary>
        public static bool ChangePowerManagement(string filter, bool enable, out int iCount)
        {
            bool changed = false;
            string strQuery = "";
            var lst40BNVidPids = dicSupportedDocks.Values.Where(dockMachineType => dockMachineType.query_way == 1 || dockMachineType.machine_type == "40B5").Select(dockMachineType => dockMachineType.dock_identifier);
            List<string> lstVidPid = new List<string>();
            foreach (string vidpid in lst40BNVidPids)
            {
                foreach (string v in vidpid.Split('/'))
                {
                    if (!lstVidPid.Contains(v))
                    {
                        lstVidPid.Add(v);
                    }
                }
            }
            // A filter equal to one of those VID/PIDs restricts the query to it. Any other filter,
            // including an empty one, builds one LIKE clause per candidate joined by or, so
            // identifiers "A/B" and "C" give clauses for A, B and C.
            if (!string.IsNullOrWhiteSpace(filter) && lstVidPid.Contains(filter))
            {
                strQuery = "SELECT * FROM MSPower_DeviceEnable where InstanceName like '%" + filter + "%'";
            }
            else
            {
                StringBuilder sbQueryBuilder = new StringBuilder("SELECT * FROM MSPower_DeviceEnable where InstanceName like '%");
                bool first = true;
                foreach (var v in lstVidPid)
                {
                    if (first)
                    {
                        sbQueryBuilder.Append(v + "%' ");
                        first = false;
                    }
                    else
                    {
                        sbQueryBuilder.Append("or InstanceName like '%" + v + "%' ");
                    }
                }
                strQuery = sbQueryBuilder.ToString();
            }
            iCount = 0;
            ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\wmi", strQuery);
            foreach (ManagementObject item in mos.Get())
            {
                iCount++;
                // Enable is parsed from its text form, and only instances not already at the
                // requested value are changed and written back with Put.
                if (bool.Parse(item["Enable"].ToString()) != enable)
                {
                    changed = true;
                    item["Enable"] = enable;
                    item.Put();
                }
            }
            return changed;
        }
        public static string xmlVersion;
    }
}
