/*
 * Confirms a dock through a WMI query on a VID/PID prefix, then walks a device tree to find the
 * USB devices that sit under the dock's container id, and reports each one to the WMIProvider
 * inventory. EnumerateUsbInstances drives the flow. It first clears the active dock's stored USB
 * entries and confirms the dock with IsDockExist. It then gathers every descendant of the root
 * hubs whose instance contains ROOT_HUB30 and hands them to GetUSBDevices for filtering.
 * GetUSBDevices refills the static DeviceNode.UsbDevices list on each call before it filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using DockManager.Dock;
using static DockManager.WMI.DeviceManagerHelperClass;
using System.IO;
using Newtonsoft.Json;
using System.Reflection;

namespace DockManager.WMI
{
    internal static class USBEnumerator
    {
        public static void EnumerateUsbInstances(string dockIdentifier)
        {
            Logger.ProcessLogs($"EnumerateUsbInstances", "Start USB Enumeration");
            // A null or empty identifier ends the run before anything is cleared.
            if (string.IsNullOrEmpty(dockIdentifier))
            {
                Logger.ProcessLogs($"EnumerateUsbInstances", "dockIdentifier=" + dockIdentifier);
                return;
            }
            DeviceTree deviceTree = new DeviceTree();

            Logger.ProcessLogs($"EnumerateUsbInstances", "Clear all usb objects of dock " + DockDetection.ActiveDockDevice.dockDevice.DockId);
            // The clear uses the active dock's DockId rather than dockIdentifier, and it runs
            // before the dock check, so a dock that is not found leaves the active dock with no
            // USB entries.
            DockManagerProvider.DockInfo.ClearAllUSBInfoOfDock(DockDetection.ActiveDockDevice.dockDevice.DockId);
            if (IsDockExist(dockIdentifier, out string vidPid))
            {
                // The dock node is the first tree node whose instance contains the slice from
                // IsDockExist, for example "VID_1234&PID_5678"; its container id is what
                // GetUSBDevices later matches ancestors against.
                var dock = deviceTree.DeviceNodes.First(device => device.DeviceProperties[DeviceNode.INSTANCE].Contains(vidPid));
                Logger.ProcessLogs($"EnumerateUsbInstances", "Selected device: " + dock.FriendlyName);
                Logger.ProcessLogs($"EnumerateUsbInstances", "Selected device base container id: " + dock.DeviceProperties[DeviceNode.CONTAINERID]);

                var rootHubs = new List<DeviceNode>();
                foreach (DeviceNode device in deviceTree.DeviceNodes)
                {
                    if (device.DeviceProperties[DeviceNode.INSTANCE].Contains("ROOT_HUB30"))
                        rootHubs.Add(device);
                }

                Logger.ProcessLogs($"EnumerateUsbInstances", "Number of root hubs: " + rootHubs.Count().ToString());

                List<DeviceNode> rootHubChildren = new List<DeviceNode>();
                foreach (var rootHub in rootHubs)
                {
                    // Flatten yields every descendant, so devices behind nested hubs are included
                    // along with the hubs themselves.
                    rootHub.Flatten(node => node.Children).ToList().ForEach(child =>
                    {
                        rootHubChildren.Add(child);
                    });
                }

                Logger.ProcessLogs($"EnumerateUsbInstances", "Number of detected children: " + rootHubChildren.Count().ToString());

                if (GetUSBDevices(rootHubChildren, dock.DeviceProperties[DeviceNode.CONTAINERID], out List<DeviceNode> usbDevices))
                {
                    Logger.ProcessLogs($"EnumerateUsbInstances", "Number of same container id with ethernet devices: {0}" + usbDevices.Count().ToString());

                    foreach (DeviceNode usb in usbDevices)
                    {
                        DeviceNode workingDevice = usb;
                        // A node whose instance lacks either marker is replaced by its parent,
                        // whose instance is then read for the VID, PID, class, manufacturer and
                        // key.
                        if (!(usb.DeviceProperties[DeviceNode.INSTANCE].Contains("VID_") && usb.DeviceProperties[DeviceNode.INSTANCE].Contains("PID_")))
                        {
                            workingDevice = usb.ParentDevice;
                        }

                        // The container id compared here comes from usb, not workingDevice, so it
                        // can differ from the node whose fields are reported.
                        var matchingDevices = deviceTree.DeviceNodes
                            .Where(node => node.ClassGuid.ToString().ToUpper() == "eec5ad98-8080-425f-922a-dabf3de3f69a".ToString().ToUpper())
                            .Where(node => node.DeviceProperties[DeviceNode.CONTAINERID].ToString() == usb.DeviceProperties[DeviceNode.CONTAINERID].ToString())
                            .ToList();

                        string mfgName = workingDevice.DeviceProperties[DeviceNode.MANUFACTURER];
                        if (matchingDevices.Count > 0)
                        {
                            // The last matching node with a non-empty manufacturer wins; if none
                            // has one, the working device's own manufacturer stays.
                            matchingDevices.ForEach(node =>
                            {
                                if (node.DeviceProperties[DeviceNode.MANUFACTURER].Length > 0)
                                {
                                    mfgName = node.DeviceProperties[DeviceNode.MANUFACTURER];
                                }
                            });
                        }
                        // Takes the marker plus the four characters after it, so
                        // "USB\VID_1234&PID_5678\SN" gives "VID_1234" here and "PID_5678" below.
                        string vid = workingDevice.DeviceProperties[DeviceNode.INSTANCE].Substring(workingDevice.DeviceProperties[DeviceNode.INSTANCE].IndexOf("VID_"), 8);
                        string pid = workingDevice.DeviceProperties[DeviceNode.INSTANCE].Substring(workingDevice.DeviceProperties[DeviceNode.INSTANCE].IndexOf("PID_"), 8);
                        string devType = workingDevice.DeviceProperties[DeviceNode.CLASS];
                        WMIProvider.USBPort port = new WMIProvider.USBPort
                        {
                            USB_VID = vid,
                            USB_PID = pid,
                            USBDeviceMFGName = mfgName,
                            DeviceType = devType,
                        };
                        // The working device's KEY property is the key under which the port entry
                        // is stored.
                        var usbKey = workingDevice.DeviceProperties[DeviceNode.KEY].ToString();
                        Logger.ProcessLogs($"EnumerateUsbInstances", $"DETECTED USB: " + port.USB_VID + "&" + port.USB_PID);
                        WMIProvider.Dock_Manager_Inventory_USB(usbKey, port);
                    }
                }
            }
        }

        private static List<SupportedDock> LoadAvailableDocksJson()
        {
            var jsonFileName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\dm-supported-docks.json";
            // A missing file is created holding an empty JSON array and an empty list is returned,
            // so a later call reads that file instead. The file is written from an empty
            // SupportedDisplayDock list, and it deserializes as SupportedDock because an empty
            // array reads the same either way.
            if (!File.Exists(jsonFileName))
            {
                var defaultTable = new List<SupportedDisplayDock>();
                var defaultTableString = JsonConvert.SerializeObject(defaultTable);
                File.WriteAllText(jsonFileName, defaultTableString);
                return (new List<DeviceManagerHelperClass.SupportedDock>()).ToList();
            }
            var jsonString = File.ReadAllText(jsonFileName);
            var availableDocks = JsonConvert.DeserializeObject< List<DeviceManagerHelperClass. SupportedDock>>(jsonString);
            return availableDocks;
        }

        static bool GetUSBDevices(List<DeviceNode> devices, string dockBaseContainerID, out List<DeviceNode> usbDevices)
        {
            usbDevices = new List<DeviceNode>();
            // The static list is replaced on every call, so entries from an earlier enumeration do
            // not carry over.
            DeviceManagerHelperClass.DeviceNode.UsbDevices = new List<DeviceNode>();
            foreach (DeviceNode device in devices)
            {
                // Leaf nodes go straight into the shared list, and EnumerateUSBDevices is then
                // called on every node, leaf or not.
                if (!device.Children.Any())
                {
                    DeviceManagerHelperClass.DeviceNode.UsbDevices.Add(device);
                }
                device.EnumerateUSBDevices();
            }
            if (DeviceManagerHelperClass.DeviceNode.UsbDevices.Any())
            {
                foreach (DeviceNode device in DeviceManagerHelperClass.DeviceNode.UsbDevices)
                {
                    // A device is kept only when some ancestor's container id contains the dock's
                    // and its class GUID matches none of the six listed here. Both sides go
                    // through ToUpper, so letter case does not matter.
                    bool isFounded = device.GetParents().Any(parent => parent.DeviceProperties[DeviceNode.CONTAINERID].Contains(dockBaseContainerID));
                    bool foundedFilteredDevice = device.ClassGuid.ToString().ToUpper().Equals("745A17A0-74D3-11D0-B6FE-00A0C90F57DA".ToUpper());
                    bool foundedFilteredDevice1 = device.ClassGuid.ToString().ToUpper().Equals("36fc9e60-c465-11cf-8056-444553540000".ToUpper());
                    bool foundedFilteredDevice2 = device.ClassGuid.ToString().ToUpper().Equals("4D36E972-E325-11CE-BFC1-08002BE10318".ToUpper());
                    bool foundedFilteredDevice3 = device.ClassGuid.ToString().ToUpper().Equals("4d36e96c-e325-11ce-bfc1-08002be10318".ToUpper());
                    bool foundedFilteredDevice4 = device.ClassGuid.ToString().ToUpper().Equals("4d36e968-e325-11ce-bfc1-08002be10318".ToUpper());
                    bool foundedFilteredDevice5 = device.ClassGuid.ToString().ToUpper().Equals("88bae032-5a81-49f0-bc3d-a4ff138216d6".ToUpper());

                    if (isFounded && !(foundedFilteredDevice || foundedFilteredDevice1 || foundedFilteredDevice2 || foundedFilteredDevice3 || foundedFilteredDevice4 || foundedFilteredDevice5))
                    {
                        usbDevices.Add(device);
                    }
                }
                // Returns true whenever the shared list had entries, even if all were filtered out
                // and usbDevices is empty; only an empty shared list gives null and false.
                return true;
            }

            usbDevices = null;
            return false;
        }

        /// <summary>
        /// The first argument is the dock identifier; the out value is the 17-character VID/PID
        /// slice of the matched DeviceID.
        /// </summary>
        private static bool IsDockExist(string vidPid, out string deviceVidPid)
        {
            deviceVidPid = string.Empty;

            // Backslashes and single quotes are escaped so the value stays inside the quoted WQL
            // literal, and the LIKE pattern matches DeviceIDs that start with USB\ followed by the
            // identifier.
            string escapedVidPid = vidPid?.Replace("\\", "\\\\").Replace("'", "\\'");
            string queryString = $@"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\{escapedVidPid}%'";
            Logger.ProcessLogs($"IsDockExist()", "WMI Query " + queryString);
            using ManagementObjectSearcher objectSearch = new ManagementObjectSearcher(queryString);
            using ManagementObjectCollection collection = objectSearch.Get();
            foreach (ManagementObject result in collection)
            {
                using (result)
                    deviceVidPid = result.GetPropertyValue("DeviceID").ToString().Substring(4, 17);
            }
            // The result is true whenever WMI returned at least one entity; with none, the out
            // value stays empty.
            return collection.Count > 0;
        }

    }
}
