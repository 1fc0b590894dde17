/*
 * Data classes here are filled by callers and passed to writers that add the active dock's serial
 * number, MAC address and id from DockDetection.ActiveDockDevice before handing each record to the
 * matching DockManagerProvider type. Dock_Device first queries existing DockDevice instances and
 * then either adds or edits, so it is the only writer that checks for an earlier record.
 * GetWMIFWVersion returns its value, while GetUpdatesHistory stores its results in this instance's
 * properties, so they must be read after that call. DockDetection.ActiveDockDevice has to be set
 * before any inventory or update writer runs.
 */
using System;
using System.Linq;
using System.Management;
using DockManager.Dock;
using DockManagerProvider;
using static DockManager.WMI.USBEnumerator;

namespace DockManager.WMI
{
    /// <summary>
    /// Writes and reads dock, USB, display and update records in the dock manager WMI namespace.
    /// </summary>
    public class WMIProvider
    {
        #region Namespace DockDevice
        [Serializable]
        public class DockDevice
        {
            public string MachineType { get; set; }
            public string SerialNumber { get; set; }
            public string FWVersion { get; set; }
            public string MACAddress { get; set; }
            /// <summary>
            /// DockId is the identity key: Equals compares it, and Dock_Device uses it to choose
            /// between adding and editing.
            /// </summary>
            public string DockId { get; set; }
            public string AvailableFWVersion { get; set; }
            public string AvailableFWReleaseDate { get; set; }

            /// <summary>
            /// Docks are equal only when both ids are non-blank and match ignoring case.
            /// GetHashCode is not overridden, so hashed collections may not treat equal docks as
            /// the same key.
            /// </summary>
            public override bool Equals(object obj)
            {
                // Example: "ABC1" and "abc1" are equal, but two docks with blank ids are not, and
                // neither is a dock with a blank id compared with itself.
                return obj is DockDevice other &&
                       !string.IsNullOrWhiteSpace(this.DockId) &&
                       !string.IsNullOrWhiteSpace(other.DockId) &&
                       string.Compare(this.DockId, other.DockId, true) == 0;
            }
        }
        #endregion

        #region Namespace DockManagerInventory
        /// <summary>
        /// Class for USB Port
        /// </summary>
        [Serializable]
        public class USBPort
        {
            /// <summary>
            /// Holds the "VID_" marker plus four characters, for example "VID_17EF", as sliced by
            /// USBEnumerator, not the bare hex id.
            /// </summary>
            public string USB_VID { get; set; }
            public string USB_PID { get; set; }
            public string USBDeviceMFGName { get; set; }
            /// <summary>
            /// Filled from the device node's class property.
            /// </summary>
            public string DeviceType { get; set; }
        }
        #endregion

        #region Namespace DockManagerInventory
        /// <summary>
        /// Class for Display Port
        /// </summary>
        [Serializable]
        public class DisplayPort
        {
            public string DockType { get; set; }
            public string MonitorModelName { get; set; }
            public string MonitorMFGName { get; set; }
            public string DeviceID { get; set; }
            public string MonitorEDID { get; set; }
        }
        #endregion

        /// <summary>
        /// Gets the Dock_Device class and add all the necessary details
        /// </summary>
        /// <param name="dock_device"> Dock Device class details </param>
        public static void Dock_Device(DockDevice dock_device)
        {
            try
            {
                // Becomes true only when a stored DockDevice instance has the same DockId text as
                // the argument.
                bool nameSpaceExist = false;

                var options = new ConnectionOptions
                {
                    Impersonation = ImpersonationLevel.Impersonate
                };

                // Path to the local machine's dock manager namespace; Impersonate makes the
                // connection run under the caller's identity.
                var scope = new ManagementScope("\\\\.\\ROOT\\EVRITRA\\DOCK_MANAGER", options);
                // Connecting fails if the namespace is missing; the exception is logged and the
                // method returns without rethrowing.
                scope.Connect();

                var select = new ObjectQuery("SELECT * FROM DockDevice");
                using var search = new ManagementObjectSearcher(scope, select);
                using var instances = search.Get();

                foreach (ManagementObject instance in instances)
                {
                    // Filters on the object's text form containing the class name, so the DockId
                    // lookup below runs only for DockDevice objects.
                    if (instance.ToString().Contains("DockDevice"))
                    {
                        // This comparison is exact and case-sensitive, unlike Equals, so ids that
                        // differ only in case produce a new record.
                        if (instance["DockId"].ToString() == (dock_device.DockId).ToString())
                        {
                            nameSpaceExist = true;
                            // Stops at the first match, so the else branch cannot reset a match
                            // once it is found.
                            break;
                        }
                    }
                    else
                    {
                        // Clears the flag only for non-matching objects seen before any match;
                        // since a match breaks out of the loop, this never undoes it.
                        nameSpaceExist = false;
                    }
                }
                // AvailableFWReleaseDate is not passed on to the stored record.
                var dockDevice = new DockManagerProvider.DockDevice(dock_device.MachineType, dock_device.SerialNumber, dock_device.FWVersion, dock_device.MACAddress, dock_device.DockId, dock_device.AvailableFWVersion);
                // Not found means a new instance; found means an edit of the existing one.
                if (!nameSpaceExist)
                {
                    DockManagerProvider.DockDevice.AddDockDeviceInstance(dockDevice);
                    Logger.ProcessLogs($"Dock_Device()", $"Namespace Dock Device and Class Name DockDevice has been successfully created.");
                }
                else
                {
                    // DockDetection.lastUpdateFrom is read at the moment of the edit, and null is
                    // passed as the second argument.
                    DockManagerProvider.DockDevice.EditDockDeviceInstance(dockDevice, null, DockDetection.lastUpdateFrom);
                    Logger.ProcessLogs($"Dock_Device()", $"Namespace Dock Device and Class Name DockDevice has already existed.");
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text, stack trace included, and the caller gets no sign
                // of the failure.
                Logger.ErrorLogs($"Dock_Device()", $"Unable to create Dock_Device Namespace and DockDevice Innstance.\nException: {ex.ToString()}");
                return;
            }
        }

        /// <summary>
        /// Returns the FWVersion of the last matching instance, or an empty string when nothing
        /// matches or any error occurs.
        /// </summary>
        public string GetWMIFWVersion(string machineType)
        {
            // Stays empty unless some instance matches the machine type.
            string fwVersion = string.Empty;
            try
            {
                var options = new ConnectionOptions
                {
                    Impersonation = ImpersonationLevel.Impersonate
                };

                var scope = new ManagementScope("\\\\.\\ROOT\\EVRITRA\\DOCK_MANAGER", options);
                scope.Connect();

                var select = new ObjectQuery("SELECT * FROM DockDevice");
                using var search = new ManagementObjectSearcher(scope, select);
                using var instances = search.Get();

                foreach (ManagementObject instance in instances)
                {
                    // The machine type must match exactly, with case. A null property throws here
                    // and the empty catch swallows it, so an error after an earlier match returns
                    // the value already found, not an empty string.
                    if ((instance.ToString().Contains("MachineType")) && (instance["MachineType"].ToString() == machineType))
                    {
                        
                            fwVersion = instance["FWVersion"].ToString();
                    }
                }
            }
            catch { }

            return fwVersion;
        }
        /// <summary>
        /// Errors are logged and swallowed so one failed USB record does not stop the enumeration
        /// loop.
        /// </summary>
        public static void Dock_Manager_Inventory_USB(string usb_key, USBPort usb_port)
        {
            try
            {
                var usbVID = usb_port.USB_VID;
                var usbPID = usb_port.USB_PID;
                var mfgName = usb_port.USBDeviceMFGName;
                var devType = usb_port.DeviceType;
                
                // Needs DockDetection.ActiveDockDevice to be set; otherwise the null access is
                // caught as a failure.
                string macAdd = DockDetection.ActiveDockDevice.dockDevice.MACAddress;
                // Serial, MAC and dock id come from the active dock, not from the USBPort, so
                // every USB record is tied to whichever dock is active at call time.
                var usbDevice = new DockDeviceUSB(usbVID, usbPID, mfgName, devType, DockDetection.ActiveDockDevice.dockDevice.SerialNumber, macAdd, DockDetection.ActiveDockDevice.dockDevice.DockId);
                // The key is passed apart from the record, so the caller alone decides which slot
                // each device takes.
                DockDeviceUSB.AddUSBInstance(usb_key, usbDevice);
                Logger.ProcessLogs($"Dock_Manager_Inventory_USB()", $"Namespace Dock Manager Inventory and Class Name DockDeviceUSB has been successfully created.");
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs($"Dock_Manager_Inventory_USB()", $"Unable to create Dock_Manager_Inventory Namespace and DockDeviceUSB Instance.\nException: {ex.ToString()}");
                return;
            }
        }


        /// <summary>
        /// Builds one display record for the active dock. Unlike the USB writer it takes no key,
        /// and it is an instance method, so a WMIProvider object is needed.
        /// </summary>
        public void Dock_Manager_Inventory_Display(DisplayPort display_port)
        {
            try
            {
                var displayModel = display_port.MonitorModelName;
                var displayMFG = display_port.MonitorMFGName;
                var driverID = display_port.DeviceID;
                var displayEDID = display_port.MonitorEDID;
                string macAdd = DockDetection.ActiveDockDevice.dockDevice.MACAddress;
                // Reads ActiveDockDevice three times; if it is null, the first access throws, the
                // exception is logged and then rethrown.
                var dockDisplayPort = new DockDeviceDisplayPort(displayModel, displayMFG, driverID, displayEDID, DockDetection.ActiveDockDevice.dockDevice.SerialNumber, macAdd, DockDetection.ActiveDockDevice.dockDevice.DockId);
                DockDeviceDisplayPort.AddDisplayPortInstance(dockDisplayPort);
                Logger.ProcessLogs($"Dock_Manager_Inventory_Display()", $"Namespace Dock Manager Inventory and Class Name DockDeviceDisplayPort has been successfully created.");
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs($"Dock_Manager_Inventory_Display()", $"Unable to create Dock_Manager_inventory Namespace and DockDeviceDisplayPort Instance.\nException: {ex.ToString()}");
                // Unlike the USB writer, display and update failures are rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// Carries one firmware update result; DockID and MachineType travel with it rather than
        /// coming from the active dock.
        /// </summary>
        [Serializable]
        public class DockUpdates
        {
            public string FWUpdate { get; set; }
            public string OldVersion { get; set; }
            public string NewVersion { get; set; }
            public string UpdatesStatus { get; set; }
            public string DockID { get; set; }
            public string MachineType { get; set; }
            public string ErrorCode { get; set; }
        }

        public void Dock_Manager_Updates(DockUpdates dock_updates)
        {
            try
            {
                var fwUpdate = dock_updates.FWUpdate;
                var oldVersion = dock_updates.OldVersion;
                var newVersion = dock_updates.NewVersion;
                var updatesStatus = dock_updates.UpdatesStatus;
                var dockID = dock_updates.DockID;
                var machineType = dock_updates.MachineType;
                string macAdd = DockDetection.ActiveDockDevice.dockDevice.MACAddress;
                // Dock id and machine type come from the argument, but serial number and MAC
                // always come from the active dock, so a record for another dock id still carries
                // the active dock's serial and MAC.
                var dockUpdates = new DockManagerProvider.DockManager(fwUpdate, oldVersion, newVersion, updatesStatus, dockID, machineType, DockDetection.ActiveDockDevice.dockDevice.SerialNumber, macAdd, dock_updates.ErrorCode);
                DockManagerProvider.DockManager.AddDockManagerInstance(dockUpdates);
                Logger.ProcessLogs($"Dock_Manager_Updates()", $"Namespace Dock Manager Updates and Class Name DockManaager has been successfully created.");
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs($"Dock_Manager_Updates()", $"Unable to create Dock_Manager_Updates Namespace and DockManager Instance.\nException: {ex.ToString()}");
                throw;
            }
        }

        /// <summary>
        /// Filled only by GetUpdatesHistory and null until it runs; each call replaces them with
        /// the last instance read.
        /// </summary>
        public string DockId { set; get; }
        public string FWUpdateDate { set; get; }
        public string NewVersion { set; get; }
        public string OldVersion { set; get; }
        public string UpdateStatus { set; get; } 
        /// <summary>
        /// Reads a different namespace path from the other methods and keeps only the last
        /// instance's values in the properties.
        /// </summary>
        public void GetUpdatesHistory()
        {
            try
            {
                // Built from the machine name and a class path, so it points at the named
                // machine's own repository under root\Evritra\Dock_Device.
                var database = $@"\\{System.Environment.MachineName}\root\Evritra\Dock_Device:DockDevice";
                using (var dockDevice = new ManagementClass(database))
                {
                    // With no instances, the properties keep their earlier values and the success
                    // message is still logged.
                    foreach (ManagementObject obj in dockDevice.GetInstances())
                    {
                        // A missing or null property throws at ToString; the properties already
                        // set on that pass keep their new values, and the exception is logged and
                        // rethrown.
                        DockId = obj.GetPropertyValue("DockId").ToString();
                        FWUpdateDate = obj.GetPropertyValue("FWUpdateDate").ToString();
                        NewVersion = obj.GetPropertyValue("NewVersion").ToString();
                        OldVersion = obj.GetPropertyValue("OldVersion").ToString();
                        UpdateStatus = obj.GetPropertyValue("UpdateStatus").ToString();
                    }
                    Logger.ProcessLogs($"GetUpdatesHistory()", $"Successfully queryd the Updates History.");
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs($"GetUpdatesHistory()", $"Unable to Updates History.\nException: {ex.ToString()}");
                throw;
            }
        }
    }
}
