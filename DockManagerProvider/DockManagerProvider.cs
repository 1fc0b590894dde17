/*
 * Tracks docks and the USB devices and monitors attached to them, exposing each as a WMI instance
 * through System.Management.Instrumentation and keeping two JSON files. Live objects sit in static
 * dictionaries, keyed by dock id, by a caller-chosen USB key or by display device id. Each add or
 * edit updates a dictionary and publishes the object, and for DockInfo and DockManager it also
 * rewrites the whole file. DockInfo is the stored record of each dock and its device lists;
 * DockDevice, DockDeviceUSB and DockDeviceDisplayPort live only in memory and WMI. GetDeviceInfos
 * and GetUpdateHistory must run first, because every write replaces its file with what memory
 * holds and those calls also set the serializer options.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Management.Instrumentation;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Configuration.Install;
using System.Linq.Expressions;
using System.Security.AccessControl;
using System.Security.Principal;
using Newtonsoft.Json.Serialization;

namespace DockManagerProvider
{
    /// <summary>
    /// Lets installutil register this assembly's WMI classes; the body is empty because
    /// DefaultManagementProjectInstaller supplies the install steps.
    /// </summary>
    [RunInstaller(true)]
    public class InstanceInstaller : DefaultManagementProjectInstaller
    {
    }

    #region CLASS DockDevice

    /// <summary>
    /// Live view of a connected dock, published to WMI and held in ActiveDockInstance by DockId.
    /// Its stored counterpart is the DockInfo record that AddDockDeviceInstance creates alongside
    /// it.
    /// </summary>
    public class DockDevice : Instance
    {
        /// <summary>
        /// Add into the instance described as DockDevice
        /// </summary>
        /// <param name="newInstance"></param>
        [IgnoreMember]
        public static void AddDockDeviceInstance(DockDevice newInstance)
        {
            // DockId is the key shared with DockInfo and checked by the USB and display adds; a
            // null, empty or blank id makes the whole call a no-op.
            string dock_key = newInstance.DockId;

            // A second add for a known id is ignored, so the first instance stays live and no new
            // DockInfo is built.
            if (!String.IsNullOrWhiteSpace(dock_key) && !ActiveDockInstance.ContainsKey(dock_key))
            {
                ActiveDockInstance.Add(dock_key, newInstance);

                // write additional information into DockInfo object
                // The creation time is kept as a UTC string in the "u" pattern, for example
                // 2020-03-05 14:07:09Z.
                var date = DateTime.Now.ToUniversalTime().ToString("u");

                // write to the JSON when inserting new DockDevice instance and create new DockInfo instance
                DockInfo info = new DockInfo(newInstance.DockId, newInstance.MACAddress, newInstance.SerialNumber, date, newInstance.MachineType, newInstance.FWVersion, null, false, newInstance.AvailableFWVersion);

                // The dock is published before its DockInfo is stored. AddDockInfo skips an id it
                // already holds, so a dock reloaded from DockInfo.json keeps its original Date and
                // device lists instead of the fresh timestamp built above.
                Instrumentation.Publish(ActiveDockInstance[dock_key]);
                DockInfo.AddDockInfo(info);
            }
        }

        /// <summary>
        /// Updates a live dock by id. Firmware version and serial number gate the call: unless one
        /// is non-blank nothing happens, so a call carrying only availableFWVersion,
        /// latestFirmwareFlag or lastUpdateOn changes neither the dock nor DockInfo. An unknown id
        /// is ignored silently, whereas DockInfo.EditDockInfo throws for one.
        /// </summary>
        public static void EditDockDeviceInstance(string dock_key, string lastUpdateOn = null, string lastUpdateFrom = null, bool? latestFirmwareFlag = null, string availableFWVersion = null, 
                                                    string fWVersion = null, string serialNumber = null)
        {
            if (String.IsNullOrWhiteSpace(fWVersion) && String.IsNullOrWhiteSpace(serialNumber))
                return;

            if (ActiveDockInstance.ContainsKey(dock_key))
            {
                // On the live object a blank value leaves a field untouched. DockInfo.EditDockInfo
                // below skips only nulls, so an empty string passed here still reaches the stored
                // record.
                if (!string.IsNullOrWhiteSpace(fWVersion))
                {
                    ActiveDockInstance[dock_key].FWVersion = fWVersion;
                }

                if (!string.IsNullOrWhiteSpace(serialNumber))
                {
                    ActiveDockInstance[dock_key].SerialNumber = serialNumber;
                }

                if (!String.IsNullOrWhiteSpace(availableFWVersion))
                {
                    ActiveDockInstance[dock_key].AvailableFWVersion = availableFWVersion;
                }

                // Do instrumentation writes to CIM repository
                Instrumentation.Publish(ActiveDockInstance[dock_key]);
                
                // write to DockInfo the additional parameters
                DockInfo.EditDockInfo(dock_key, lastUpdateOn, lastUpdateFrom, latestFirmwareFlag, availableFWVersion, fWVersion, serialNumber);
            }
        }

        /// <summary>
        /// Object form of the edit. The passed instance only carries new values, is matched by its
        /// DockId and is never stored itself. It can also change MACAddress, though only on the
        /// live dock, since EditDockInfo takes no MAC parameter. MachineType is never changed, and
        /// passing null keeps LatestFirmwareFlag as it was.
        /// </summary>
        public static void EditDockDeviceInstance(DockDevice dockDeviceInstance, string lastUpdateOn = null, string lastUpdateFrom = null)
        {
            if (String.IsNullOrWhiteSpace(dockDeviceInstance.FWVersion) && String.IsNullOrWhiteSpace(dockDeviceInstance.SerialNumber))
                return;

            if (ActiveDockInstance.ContainsKey(dockDeviceInstance.DockId))
            {
                if (!string.IsNullOrWhiteSpace(dockDeviceInstance.FWVersion))
                {
                    ActiveDockInstance[dockDeviceInstance.DockId].FWVersion = dockDeviceInstance.FWVersion;
                }

                if (!string.IsNullOrWhiteSpace(dockDeviceInstance.SerialNumber))
                {
                    ActiveDockInstance[dockDeviceInstance.DockId].SerialNumber = dockDeviceInstance.SerialNumber;
                }

                if (!string.IsNullOrWhiteSpace(dockDeviceInstance.AvailableFWVersion))
                {
                    ActiveDockInstance[dockDeviceInstance.DockId].AvailableFWVersion = dockDeviceInstance.AvailableFWVersion;
                }

                if (!string.IsNullOrWhiteSpace(dockDeviceInstance.MACAddress))
                {
                    ActiveDockInstance[dockDeviceInstance.DockId].MACAddress = dockDeviceInstance.MACAddress;
                }

                // Do instrumentation writes to CIM repository
                Instrumentation.Publish(ActiveDockInstance[dockDeviceInstance.DockId]);

                // write to DockInfo the additional parameters
                DockInfo.EditDockInfo(dockDeviceInstance.DockId, lastUpdateOn, lastUpdateFrom, null, dockDeviceInstance.AvailableFWVersion, dockDeviceInstance.FWVersion, dockDeviceInstance.SerialNumber);
            }
        }

        /// <summary>
        /// Keyed by DockId, and also read by the USB and display adds to decide whether a dock is
        /// attached. IgnoreMember keeps these static members out of the WMI class.
        /// </summary>
        [IgnoreMember]
        internal static Dictionary<string, DockDevice> ActiveDockInstance { get; set; } = new Dictionary<string, DockDevice>();


        /// <summary>
        /// Revokes every live dock from WMI and empties the map; DockInfo records and the JSON file
        /// are left as they are.
        /// </summary>
        [IgnoreMember]
        public static void ClearAllDockDeviceInstance()
        {
            foreach (DockDevice item in ActiveDockInstance.Values)
            {
                Instrumentation.Revoke(item);
            }

            ActiveDockInstance.Clear();
        }

        #endregion CLASS DockDevice

        #region CLASS DockDevice

        public string MachineType { get; set; }

        public string SerialNumber { get; set; }

        public string FWVersion { get; set; }
        
        public string MACAddress { get; set; }

        /// <summary>
        /// Used as the key here and in DockInfo, and copied into each USB and display device to
        /// link it to its dock.
        /// </summary>
        public string DockId { get; set; }

        public string AvailableFWVersion { get; set; }
        

        public DockDevice(string machineType, string serialNumber, string fWVersion, string macAddress, string dockId, string availableFWVersion)
        {
            this.MachineType = machineType;
            this.SerialNumber = serialNumber;
            this.FWVersion = fWVersion;
            this.MACAddress = macAddress;
            this.DockId = dockId;
            this.AvailableFWVersion = availableFWVersion;
        }
        #endregion CLASS DockDevice
    }
    #region CLASS DockManager

    /// <summary>
    /// One firmware update history entry. Entries are only appended to an unkeyed list, so repeated
    /// entries for one dock all persist, and the whole list goes to DockManager.json on every add.
    /// </summary>
    public class DockManager : Instance
    {

        public string FWUpdateDate { get; set; }

        public string OldVersion { get; set; }

        public string NewVersion { get; set; }

        public string UpdateStatus { get; set; }

        public string DockId { get; set; }

        public string MachineType { get; set; }

        public string SerialNumber { get; set; }

        public string MACAddress { get; set; }

        public string ErrorCode { get; set; }

        #endregion CLASS DockManager

        #region Json Serializer

        /// <summary>
        /// Shared by the reads and writes of DockManager.json; its formatting and resolver are set
        /// only in GetUpdateHistory.
        /// </summary>
        [IgnoreMember]
        private static JsonSerializer Serializer { get; } = new JsonSerializer();

        [IgnoreMember]
        public static string FULL_PATH { get; } = Constants.DOCKMANAGER_PATH;

        #endregion Json Serializer

        #region DOCKMANAGER FUNCTIONS AND DEFINITIONS

        /// <summary>
        /// History in file order; GetUpdateHistory replaces the collection instead of merging into
        /// it.
        /// </summary>
        [IgnoreMember]
        private static ICollection<DockManager> ActiveDockManagerInstances { get; set; } = new List<DockManager>();

        /// <summary>
        /// Loads the history file and republishes each entry. A file that deserializes to null,
        /// such as an empty one, gives an empty list. A missing file is created empty, and the
        /// using block only closes the handle. Json.NET builds each entry through the constructor
        /// by matching parameter names to property names.
        /// </summary>
        [IgnoreMember]
        public static void GetUpdateHistory()
        {
            Serializer.Formatting = Formatting.Indented;
            // Drops the Published member from the contract, so it is neither written to nor read
            // from the file.
            Serializer.ContractResolver = ShouldSerializeContractResolver.Instance; 

            if (File.Exists(FULL_PATH))
            {
                using (FileStream fs = File.OpenRead(FULL_PATH))
                using (StreamReader sr = new StreamReader(fs))
                {
                    List<DockManager> arrayObject = Serializer.Deserialize(sr, typeof(List<DockManager>)) as List<DockManager>;
                    if (arrayObject == null)
                    {
                        ActiveDockManagerInstances = new List<DockManager>();
                    }
                    else
                    {
                        ActiveDockManagerInstances = arrayObject;
                        // initialize to kick off WMI mof file compiliation
                        ActiveDockManagerInstances.ToList().ForEach(instance => {
                            Instrumentation.Publish(instance);
                        });
                    }
                }
            }
            else
            {
                using (FileStream fs = File.Create(FULL_PATH))
                {
                    ActiveDockManagerInstances = new List<DockManager>();
                }
            }
        }

        [IgnoreMember]
        public static void AddDockManagerInstance(DockManager newInstance)
        {
            try
            {
                // Registers the assembly's WMI schema whenever WMI does not already report it,
                // before the first Publish of an entry.
                if (!Instrumentation.IsAssemblyRegistered(Assembly.GetExecutingAssembly()))
                {
                    Instrumentation.RegisterAssembly(Assembly.GetExecutingAssembly());
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Append, publish, then rewrite: WriteToJson serializes the whole collection, so after
            // each add the file matches memory.
            ActiveDockManagerInstances.Add(newInstance);

            // Do instrumentation writes to CIM repository
            Instrumentation.Publish(newInstance);

            // write to the JSON when inserting new DockManager instance
            WriteToJson();
        }

        [IgnoreMember]
        private static void WriteToJson()
        {
            // File.CreateText truncates any existing file and the full list is written each time;
            // unlike the DockInfo writer, no lock is taken.
            using (StreamWriter sw = File.CreateText(FULL_PATH))
            {
                Serializer.Serialize(sw, ActiveDockManagerInstances);
            }
        }

        /// <summary>
        /// Parameter names match property names, which lets Json.NET rebuild entries from the file
        /// through this constructor.
        /// </summary>
        public DockManager(string fWUpdateDate, string oldVersion, string newVersion, string updateStatus, string dockId, string machineType, string serialNumber,
                            string macAddress, string errorCode)
        {
            this.FWUpdateDate = fWUpdateDate; 
            this.OldVersion = oldVersion; 
            this.NewVersion = newVersion; 
            this.UpdateStatus = updateStatus;
            this.DockId = dockId; 
            this.MachineType = machineType; 
            this.SerialNumber = serialNumber;
            this.MACAddress = macAddress; 
            this.ErrorCode = errorCode;
        }
        #endregion
    }

    #region CLASS DockDeviceUSB

    /// <summary>
    /// A USB device seen on a dock, held live under a caller-chosen key and appended to the dock's
    /// DockInfo.USBDevices once per VID and PID pair.
    /// </summary>
    public class DockDeviceUSB : Instance
    {
        /// <summary>
        /// To add new instance of DockDeviceUSB into ActiveUSBInstances. 
        /// </summary>
        /// <param name="usb_key"></param>
        /// <param name="newInstance"></param>
        [IgnoreMember]
        public static void AddUSBInstance(string usb_key, DockDeviceUSB newInstance)
        {
            // This DockId must name a dock already in DockDevice.ActiveDockInstance, or
            // DockDoesNotExistException is thrown with the device type and that id.
            string dock_key = newInstance.DockId;

            if (DockDevice.ActiveDockInstance.ContainsKey(dock_key))
            {
                List<DockDeviceUSB> listOfUSB = new List<DockDeviceUSB>();
                // Indexing DockInfo directly requires the dock's record to exist;
                // AddDockDeviceInstance creates one with each new dock, and a missing record would
                // throw KeyNotFoundException.
                if (DockInfo.ActiveDockInfoInstances[dock_key].USBDevices != null)
                {
                    // Only entries whose own DockId matches are kept, so the duplicate test below
                    // looks at this dock's stored devices alone.
                    listOfUSB = DockInfo.ActiveDockInfoInstances[dock_key].USBDevices.Where(usb => usb.DockId == dock_key).ToList();
                }

                // A key that is already present is skipped. After a restart the live map is empty
                // while DockInfo still lists the device, so it is republished but its VID and PID
                // are not appended again.
                if (!ActiveUSBInstances.ContainsKey(usb_key))
                {
                    // Example: two identical devices reported under keys "a" and "b" both go live,
                    // but the second matches the first's VID and PID in DockInfo and is not stored
                    // again.
                    ActiveUSBInstances.Add(usb_key, newInstance);

                    // Do instrumentation writes to CIM repository
                    Instrumentation.Publish(ActiveUSBInstances[usb_key]);

                    // write to DockInfo the additional parameters
                    if (!listOfUSB.Any(usb => usb.USB_VID == newInstance.USB_VID && usb.USB_PID == newInstance.USB_PID))
                        DockInfo.AddUSBInstances(dock_key, newInstance);
                } 
            }
            else
            {
                throw new DockDoesNotExistException(string.Format(Constants.ErrUnableToCreateInstance, typeof(DockDeviceUSB), dock_key));
            }
        }

        /// <summary>
        /// Keyed by the caller's usb_key, which is independent of VID and PID; entries are not
        /// grouped by dock.
        /// </summary>
        [IgnoreMember]
        internal static Dictionary<string, DockDeviceUSB> ActiveUSBInstances { get; set; } = new Dictionary<string, DockDeviceUSB>();

        /// <summary>
        /// Revokes and removes the live USB devices of every dock; DockInfo.ClearAllUSBInfoOfDock
        /// calls it even when clearing a single dock.
        /// </summary>
        [IgnoreMember]
        public static void ClearAllUSBInstance()
        {
            foreach (DockDeviceUSB item in ActiveUSBInstances.Values)
            {

                Instrumentation.Revoke(item);
            }

            ActiveUSBInstances.Clear();
        }


        public string USB_VID { get; set; }

        public string USB_PID { get; set; }

        public string USBDeviceMFGName { get; set; }

        public string DeviceType { get; set; }

        public string SerialNumber { get; set; }

        public string MACAddress { get; set; }

        public string DockId { get; set; }



        public DockDeviceUSB(string uSB_VID, string uSB_PID, string uSBDeviceMFGName, string deviceType, string serialNumber, string macAddress, string dockId)
        {
            this.USB_VID = uSB_VID;
            this.USB_PID = uSB_PID;
            this.USBDeviceMFGName = uSBDeviceMFGName;
            this.DeviceType = deviceType;
            this.SerialNumber = serialNumber;
            this.MACAddress = macAddress;
            this.DockId = dockId;
        }
        #endregion CLASS DockDeviceUSB
    }
    #region CLASS DockDeviceDisplayPort
    /// <summary>
    /// A monitor attached to a dock, held live by DeviceID and stored in that dock's
    /// DockInfo.DisplayDevices.
    /// </summary>
    public class DockDeviceDisplayPort : Instance
    {
        /// <summary>
        /// Add new instance of DockDeviceDisplayPort into ActiveDisplayPortInstances
        /// </summary>
        /// <param name="newInstance"></param>
        [IgnoreMember]
        public static void AddDisplayPortInstance(DockDeviceDisplayPort newInstance)
        {
            string port_key = newInstance.DeviceID;

            string dock_key = newInstance.DockId;

            if (DockDevice.ActiveDockInstance.ContainsKey(dock_key))
            {

                List<DockDeviceDisplayPort> listOfPort = new List<DockDeviceDisplayPort>();
                if (DockInfo.ActiveDockInfoInstances[dock_key].DisplayDevices != null)
                {
                    listOfPort = DockInfo.ActiveDockInfoInstances[dock_key].DisplayDevices.Where(display => display.DockId == dock_key).ToList();
                }

                // Unlike the USB add, the stored-list check below runs whether or not the port was
                // already live, and it matches on DeviceID only. After a restart a stored port is
                // republished but not appended again, while a new port is both published and
                // stored.
                if (!ActiveDisplayPortInstances.ContainsKey(port_key))
                {
                    ActiveDisplayPortInstances.Add(port_key, newInstance);

                    // Do instrumentation writes to CIM repository
                    Instrumentation.Publish(ActiveDisplayPortInstances[port_key]);

                }

                if (!listOfPort.Any(port => port.DeviceID == port_key))
                {
                    // write to DockInfo the additional parameters
                    DockInfo.AddPortInstance(dock_key, newInstance);
                }

            }
            else
            {
                throw new DockDoesNotExistException(string.Format(Constants.ErrUnableToCreateInstance, typeof(DockDeviceDisplayPort), dock_key));
            }
        }

        /// <summary>
        /// Keyed by DeviceID across all docks. If two docks report the same DeviceID, the second
        /// port is stored in its own DockInfo but not published.
        /// </summary>
        [IgnoreMember]
        internal static Dictionary<string, DockDeviceDisplayPort> ActiveDisplayPortInstances { get; set; } = new Dictionary<string, DockDeviceDisplayPort>();

        /// <summary>
        /// Revokes and removes the live ports of every dock.
        /// </summary>
        [IgnoreMember]
        public static void ClearAllDisplayPortInstance()
        {
            foreach (DockDeviceDisplayPort item in ActiveDisplayPortInstances.Values)
            {
                Instrumentation.Revoke(item);
            }

            ActiveDisplayPortInstances.Clear();
        }

        public string MonitorModelName { get; set; }

        public string MonitorMFGName { get; set; }

        public string DeviceID { get; set; }

        public string MonitorEDID { get; set; }

        public string SerialNumber { get; set; }

        public string MACAddress { get; set; }

        public string DockId { get; set; }


        public DockDeviceDisplayPort(string monitorModelName, string monitorMFGName, string deviceID, string monitorEDID, string serialNumber, string macAddress, string dockId)
        {
            this.MonitorModelName = monitorModelName;
            this.MonitorMFGName = monitorMFGName;
            this.DeviceID = deviceID;
            this.MonitorEDID = monitorEDID;
            this.SerialNumber = serialNumber;
            this.MACAddress = macAddress;
            this.DockId = dockId;
        }
    }
    #endregion CLASS DockDeviceDisplayPort

    /// <summary>
    /// Stored record of a dock, one per DockId, published to WMI and saved to DockInfo.json. It
    /// carries the dock's USB and display lists, which the live device adds extend through
    /// AddUSBInstances and AddPortInstance.
    /// </summary>
    public class DockInfo : Instance
    {
        /// <summary>
        /// Appends with no duplicate test of its own and relies on the caller's check. The array is
        /// replaced by a new one with the device at the end, then republished and written out. An
        /// unknown dock id does nothing.
        /// </summary>
        [IgnoreMember]
        internal static void AddUSBInstances(string dock_key, DockDeviceUSB new_usbInstance)
        {
            if (ActiveDockInfoInstances.ContainsKey(dock_key))
            {
                List<DockDeviceUSB> listOfUSBInstances;
                if (ActiveDockInfoInstances[dock_key].USBDevices != null)
                {
                    listOfUSBInstances = ActiveDockInfoInstances[dock_key].USBDevices.ToList();
                }
                else
                {
                    listOfUSBInstances = Enumerable.Empty<DockDeviceUSB>().ToList();
                }

                listOfUSBInstances.Add(new_usbInstance);
                ActiveDockInfoInstances[dock_key].USBDevices = listOfUSBInstances.ToArray();

                Instrumentation.Publish(ActiveDockInfoInstances[dock_key]);

                // write to the JSON when inserting new instance of DockDeviceUSB instance
                WriteToJson();
            }
        }

        /// <summary>
        /// Same steps as AddUSBInstances, applied to the display list.
        /// </summary>
        [IgnoreMember]
        internal static void AddPortInstance(string dock_key, DockDeviceDisplayPort new_portInstance)
        {
            if (ActiveDockInfoInstances.ContainsKey(dock_key))
            {
                List<DockDeviceDisplayPort> listOfPortInstances;
                if (ActiveDockInfoInstances[dock_key].DisplayDevices != null)
                {
                    listOfPortInstances = ActiveDockInfoInstances[dock_key].DisplayDevices.ToList();
                }
                else
                {
                    listOfPortInstances = Enumerable.Empty<DockDeviceDisplayPort>().ToList();
                }

                listOfPortInstances.Add(new_portInstance);
                ActiveDockInfoInstances[dock_key].DisplayDevices = listOfPortInstances.ToArray();

                Instrumentation.Publish(ActiveDockInfoInstances[dock_key]);

                // write to the JSON when inserting new instance of DockDeviceDisplayPort instance
                WriteToJson();
            }
        }

        /// <summary>
        /// Add new Instance of DockInfo into ActiveDockInfoInstances
        /// </summary>
        /// <param name="newInstance"></param>
        [IgnoreMember]
        internal static void AddDockInfo(DockInfo newInstance)
        {
            // A null DockId would make ContainsKey throw ArgumentNullException;
            // AddDockDeviceInstance screens out blank ids before calling.
            string dock_key = newInstance.DockId;

            // An existing record is kept untouched, including its Date, firmware fields and device
            // arrays, and nothing is written.
            if (!ActiveDockInfoInstances.ContainsKey(dock_key))
            {
                ActiveDockInfoInstances.Add(dock_key, newInstance);

                // Do instrumentation writes to CIM repository
                Instrumentation.Publish(ActiveDockInfoInstances[dock_key]);

                // write to the JSON when inserting new DockDevice instance
                WriteToJson();
            }
        }

        /// <summary>
        /// Edit existing key's value pair in ActiveDockInfoInstances dictionary
        /// </summary>
        /// <param name="dock_key"></param>
        /// <param name="lastUpdateOn"></param>
        /// <param name="lastUpdateFrom"></param>
        /// <param name="latestFirmwareFlag"></param>
        /// <param name="availableFWVersion"></param>
        /// <param name="fWVersion"></param>
        /// <param name="serialNumber"></param>
        [IgnoreMember]
        public static void EditDockInfo(string dock_key, string lastUpdateOn = null, string lastUpdateFrom = null, bool? latestFirmwareFlag = null,
                                        string availableFWVersion = null, string fWVersion = null, string serialNumber = null)
        {
            // A null argument leaves its field unchanged; any other value, an empty string
            // included, replaces it. The flag is applied only when supplied, so false can still be
            // set on purpose. The file is written before the publish, and an unknown id throws
            // DockDoesNotExistException.
            if (ActiveDockInfoInstances.ContainsKey(dock_key))
            {
                if (lastUpdateOn != null)
                {
                    ActiveDockInfoInstances[dock_key].LastUpdateOn = lastUpdateOn;
                }

                if (latestFirmwareFlag != null)
                {
                    ActiveDockInfoInstances[dock_key].LatestFirmwareFlag = latestFirmwareFlag.Value;
                }

                if (availableFWVersion != null)
                {
                    ActiveDockInfoInstances[dock_key].AvailableFWVersion = availableFWVersion;
                }

                if (fWVersion != null)
                {
                    ActiveDockInfoInstances[dock_key].FWVersion = fWVersion;
                }

                if (serialNumber != null)
                {
                    ActiveDockInfoInstances[dock_key].SerialNumber = serialNumber;
                }

                // write to the JSON when editting instances of DockInfo instance
                WriteToJson();

                Instrumentation.Publish(ActiveDockInfoInstances[dock_key]);
            }
            else
            {
                throw new DockDoesNotExistException(String.Format(Constants.ErrUnableToEditInfo, dock_key));
            }
        }


        /// <summary>
        /// Edit existing key's Date in ActiveDockInfoInstances dictionary
        /// </summary>
        /// <param name="dock_key"></param>
        /// <param name="new_date"></param>
        public static void UpdateDate(string dock_key, string new_date)
        {
            // Changes only the stored Date. A missing dock is ignored, the file is rewritten even
            // when new_date is null, and no Publish call follows.
            if (ActiveDockInfoInstances != null && ActiveDockInfoInstances.ContainsKey(dock_key))
            {
                //cannot change keys
                if (new_date != null)
                {
                    ActiveDockInfoInstances[dock_key].Date = new_date;
                }

                // write to the JSON after updating new date
                WriteToJson();
            }
        }

        /// <summary>
        /// Serializes writes of DockInfo.json between threads; the dictionary itself is read and
        /// changed outside this lock.
        /// </summary>
        [IgnoreMember]
        private static object DockInfoLock = new object();

        /// <summary>
        /// One DockInfo per DockId. GetDeviceInfos replaces the whole dictionary, so records added
        /// before that call are discarded from memory.
        /// </summary>
        [IgnoreMember]
        internal static Dictionary<string, DockInfo> ActiveDockInfoInstances { get; set; } = new Dictionary<string, DockInfo>();

        /// <summary>
        /// Set to indented output with the Published filter only in GetDeviceInfos.
        /// </summary>
        [IgnoreMember]
        private static JsonSerializer Serializer { get; } = new JsonSerializer();

        [IgnoreMember]
        public static string FULL_PATH { get; } = Constants.DOCKINFO_PATH;

        /// <summary>
        /// Set Dictonary to a new empty Dictionary<string: MACaddress, DockInfo: Instance of DockInfo>
        /// </summary>
        [IgnoreMember]
        public static void ClearAllDockInfoInstances()
        {
            // Revokes every DockInfo and every live DockDevice and empties both maps. The JSON
            // file is not rewritten, so the records return on the next GetDeviceInfos, and live
            // USB and display instances stay published.
            foreach (DockInfo item in ActiveDockInfoInstances.Values)
            {
                Instrumentation.Revoke(item);
            }

            DockDevice.ClearAllDockDeviceInstance();

            ActiveDockInfoInstances.Clear();
        }

        [IgnoreMember]
        public static void ClearAllUSBInfoOfDock(string dock_key)
        {
            if (ActiveDockInfoInstances.ContainsKey(dock_key))
            {
                // Null, not empty, matches a freshly built DockInfo. ClearAllUSBInstance then
                // revokes the live USB devices of every dock, not just this one.
                ActiveDockInfoInstances[dock_key].USBDevices = null;
                DockDeviceUSB.ClearAllUSBInstance();

                Instrumentation.Publish(ActiveDockInfoInstances[dock_key]);

                // write to the JSON when clearing out all USB of the Dock
                WriteToJson();
            }
        }

        [IgnoreMember]
        public static void ClearAllDisplayPortInfoOfDock(string dock_key)
        {
            if (ActiveDockInfoInstances.ContainsKey(dock_key))
            {
                // Same as the USB clear: this dock's list is nulled, and the live ports of all
                // docks are revoked.
                ActiveDockInfoInstances[dock_key].DisplayDevices = null;
                DockDeviceDisplayPort.ClearAllDisplayPortInstance();

                Instrumentation.Publish(ActiveDockInfoInstances[dock_key]);

                // write to the JSON when clearing out all Display Port of the Dock
                WriteToJson();
            }
        }


        [IgnoreMember]
        private static void WriteToJson()
        {
            lock(DockInfoLock)
            {
                using (StreamWriter sw = File.CreateText(FULL_PATH))
                {
                    // Only the values are written, as a JSON array; GetDeviceInfos rebuilds the
                    // keys from each record's DockId.
                    Serializer.Serialize(sw, ActiveDockInfoInstances.Values);
                }
            }
        }

        [IgnoreMember]
        public static void GetDeviceInfos()
        {
            Serializer.Formatting = Formatting.Indented;
            Serializer.ContractResolver = ShouldSerializeContractResolver.Instance;

            if (File.Exists(FULL_PATH))
            {
                using (FileStream fs = File.OpenRead(FULL_PATH))
                using (StreamReader sr = new StreamReader(fs))
                {
                    // Json.NET builds each record through the DockInfo constructor, then fills
                    // USBDevices and DisplayDevices with nested device objects built the same way.
                    List<DockInfo> arrayObject = Serializer.Deserialize(sr, typeof(List<DockInfo>)) as List<DockInfo>;
                    // An empty file deserializes to null and gives an empty map. Otherwise records
                    // are keyed by DockId, and ToDictionary throws if two share an id or one has
                    // none.
                    if (arrayObject == null)
                    {
                        ActiveDockInfoInstances = new Dictionary<string, DockInfo>();
                    }
                    else
                    {
                        // initialize to a new Dictionary<string, DockInfo>() from list of DockInfo instances
                        ActiveDockInfoInstances = arrayObject.ToDictionary(dock => dock.DockId, dock => dock);

                        // initialize to kick off WMI mof file compiliation
                        ActiveDockInfoInstances.Values.ToList().ForEach(instance => {
                            Instrumentation.Publish(instance);
                        });
                    }
                }
            }
            else
            {
                // A missing file is created empty, and the next write fills it.
                using (FileStream fs = File.Create(FULL_PATH))
                {
                    ActiveDockInfoInstances = new Dictionary<string, DockInfo>();
                }
            }
        }

        public string DockId { get; set; }

        public string MACAddress { get; set; }

        public string SerialNumber { get; set; }

        public string Date { get; set; }

        public string MachineType { get; set; }

        public string FWVersion { get; set; }

        public string LastUpdateOn { get; set; }

        public bool LatestFirmwareFlag { get; set; }

        public string AvailableFWVersion { get; set; }
        
        public DockDeviceUSB[] USBDevices { get; set; }

        public DockDeviceDisplayPort[] DisplayDevices { get; set; }

        /// <summary>
        /// Json.NET also builds records through this constructor when loading. The device arrays
        /// start as null and are filled from the file or by the Add methods.
        /// </summary>
        public DockInfo(string DockId, string mACAddress, string serialNumber, string date, string machineType, string fWVersion, 
                        string lastUpdateOn = null, bool latestFirmwareFlag = false, string availableFWVersion = null)
        {
            this.DockId = DockId;
            this.MACAddress = mACAddress;
            this.SerialNumber = serialNumber;
            this.Date = date;
            this.MachineType = machineType;
            this.FWVersion = fWVersion;
            this.LastUpdateOn = lastUpdateOn;
            this.LatestFirmwareFlag = latestFirmwareFlag;
            this.AvailableFWVersion = availableFWVersion;

            USBDevices = null;
            DisplayDevices = null;
        }
    }
}
