/*
 * Finds the first connected dock listed in a supported-docks JSON file beside the executable,
 * matching its identifier against device instance IDs, then reports each monitor attached to that
 * dock. If DisplayLink adapters share the dock's container ID, monitors are taken from their child
 * device nodes; otherwise each PnP monitor whose WMI connection type reads "10" is reported. Every
 * monitor becomes a DisplayPort record with the dock's machine type, model, manufacturer, PnP ID
 * and EDID bytes, passed to Dock_Manager_Inventory_Display. EnumerateDockMonitors sets the
 * dockDevice field that both monitor paths later read, so it must run first.
 */
using DockManager.Helper;
using Dock = DockManager.Dock;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Newtonsoft.Json.Linq;
using System.IO;
using DockManagerProvider;
using static DockManager.WMI.DeviceManagerHelperClass;

namespace DockManager.WMI
{
    /// <summary>
    /// Small LINQ helpers; Flatten walks a tree depth-first in pre-order, e.g. A with children B
    /// and C, where B has child D, yields A, B, D, C.
    /// </summary>
    internal static class LinqExtensionMethods
    {
        // Return a single item
        public static IEnumerable<T> Return<T>(T element)
        {
            yield return element;
        }

        // Returns an enumerable series that begins with the given element
        public static IEnumerable<T> StartWith<T>(this IEnumerable<T> list, T element)
        {
            // Evaluation is lazy, so nothing, including the source list, is enumerated until the
            // result is iterated.
            return Return(element).Concat(list);
        }

        // Returns a flattened node tree
        public static IEnumerable<TEntity> Flatten<TEntity>(this TEntity element, Func<TEntity, IEnumerable<TEntity>> childSelector)
        {
            // A null child collection ends the recursion with just the element; childSelector is
            // called a second time when non-null.
            if (childSelector(element) != null)
            {
                return childSelector(element).SelectMany(child => child.Flatten(childSelector)).StartWith(element);
            }
            else
            {
                return new List<TEntity> { element };
            }
        }
    }

    public class DisplayEnumerator
    {
        List<SupportedDisplayDock> dockTypeInfoList = new List<SupportedDisplayDock>();
        /// <summary>
        /// ReadFile adds entries to this list and returns the same instance, so after
        /// CheckContainerID both fields refer to one list.
        /// </summary>
        List<SupportedDisplayDock> fileInfoList = new List<SupportedDisplayDock>();
        List<DeviceManagerHelperClass.DeviceNode> deviceNodeList = new List<DeviceManagerHelperClass.DeviceNode>();
        /// <summary>
        /// Replaced by CheckContainerID on each enumeration and may become null; the monitor
        /// methods read machine_type and containerID from it.
        /// </summary>
        DockInfo dockDevice = new DockInfo();
        WMIProvider wmip = new WMIProvider();
        string containerID = string.Empty;

        public void EnumerateDockMonitors()
        {
            DeviceManagerHelperClass.DeviceTree deviceTree = new DeviceManagerHelperClass.DeviceTree();

            // Display port info is cleared only when a dock was already active, keyed by that
            // dock's DockId, before detection runs again.
            if (Dock.DockDetection.ActiveDockDevice != null)
            {
                DockManagerProvider.DockInfo.ClearAllDisplayPortInfoOfDock(Dock.DockDetection.ActiveDockDevice.dockDevice.DockId);
            }
            // Check for supported dock
            dockDevice = CheckContainerID(deviceTree);

            // Null means no device instance ID contained any supported dock identifier.
            if (dockDevice != null)
            {
                // Check for Display link devices
                deviceNodeList = CheckDisplayLinkDevices(deviceTree, dockDevice.containerID);
                Logger.ProcessLogs("EnumerateDockMonitors()", $"DeviceNodeList_Count: {deviceNodeList.Count}");

                // The DisplayLink path takes precedence; an empty list falls back to the WMI
                // monitor query.
                if (deviceNodeList.Count != 0)
                {
                    GetMonitorsFromDisplayLink(deviceNodeList);
                }
                else if (deviceNodeList.Count == 0)
                {
                    GetMonitorsFromWMI();
                }
            }
            else
            {
                Logger.ErrorLogs("EnumerateDockMonitors()", "Dock not detected.");
            }
        }

        // Iterate through dock-identifier and compare with node instance id, returning the node's containerid.
        private DockInfo CheckContainerID(DeviceManagerHelperClass.DeviceTree deviceTree)
        {
            // The file is read on every enumeration; a missing or malformed file throws here, and
            // nothing in this call chain catches it.
            string configFilePath = AppDomain.CurrentDomain.BaseDirectory;
            configFilePath += "\\dm-supported-docks.json";
            dockTypeInfoList = ReadFile(configFilePath, null);

            // Supported docks are the outer loop, so file order sets priority: the first listed
            // identifier found as a substring of any instance ID wins.
            foreach (SupportedDisplayDock supportedDockInfo in dockTypeInfoList)
            {
                foreach (DeviceManagerHelperClass.DeviceNode deviceNode in deviceTree.DeviceNodes)
                {
                    if (deviceNode.DeviceProperties[DeviceNode.INSTANCE].Contains(supportedDockInfo.dock_identifier))
                    {
                        return (new DockInfo
                        {
                            containerID = deviceNode.DeviceProperties[DeviceNode.CONTAINERID].ToString(),
                            dock_identifier = supportedDockInfo.dock_identifier,
                            machine_type = supportedDockInfo.machine_type
                        });
                    }
                }
            }
            return null;
        }

        // Get Display Link devices
        private List<DeviceManagerHelperClass.DeviceNode> CheckDisplayLinkDevices(DeviceManagerHelperClass.DeviceTree deviceTree, string containerID)
        {
            List<DeviceManagerHelperClass.DeviceNode> _deviceNodeList = new List<DeviceManagerHelperClass.DeviceNode>();
            // The Where keeps only exact container ID matches, so the Contains test below always
            // holds for them and the exact, case-sensitive description test does the filtering.
            foreach (DeviceManagerHelperClass.DeviceNode deviceNode in deviceTree.DeviceNodes.Where(d => d.DeviceProperties[DeviceNode.CONTAINERID].ToString() == containerID))
            {
                if (deviceNode.DeviceProperties[DeviceNode.CONTAINERID].ToString().Contains(containerID) && deviceNode.Description == "DisplayLink USB Device")
                {
                    _deviceNodeList.Add(deviceNode);
                }
            }
            return _deviceNodeList;
        }

        // Get the dock's display info using DisplayLink
        private void GetMonitorsFromDisplayLink(List<DeviceManagerHelperClass.DeviceNode> deviceNodeList)
        {
            try
            {
                int monitorCount = 0;
                foreach (DeviceManagerHelperClass.DeviceNode deviceNode in deviceNodeList)
                {
                    // Each child node of a DisplayLink adapter is treated as one monitor.
                    if (deviceNode.Children.Count > 0)
                    {
                        for (int i = 0; i < deviceNode.Children.Count; i++)
                        {
                            // The second backslash-separated segment is the lookup key, e.g.
                            // "A\B\C" gives "B"; an ID without a backslash throws and the outer
                            // catch skips all remaining monitors.
                            string[] InstanceID = (deviceNode.Children[i].DeviceProperties[DeviceNode.INSTANCE]).Split('\\');
                            // Empty string when no monitor-class PnP entity contains the key;
                            // GetEDIDProperties returns null in the same case.
                            string PNPDeviceID = GetInstance(InstanceID[1]);
                            string EDIDProperties = GetEDIDProperties(InstanceID[1]);

                            WMIProvider.DisplayPort displayPort = new WMIProvider.DisplayPort();
                            displayPort.DockType = dockDevice.machine_type;
                            displayPort.MonitorModelName = deviceNode.Children[i].Description;
                            displayPort.MonitorMFGName = deviceNode.Children[i].DeviceProperties[DeviceNode.MANUFACTURER];
                            displayPort.DeviceID = PNPDeviceID;
                            displayPort.MonitorEDID = EDIDProperties;
                            wmip.Dock_Manager_Inventory_Display(displayPort);
                            monitorCount++;
                        }
                    }
                }
                if (monitorCount == 0)
                {
                    Logger.ProcessLogs("GetMonitorsFromDisplayLink()", "No Monitor detected at dock with ContainerID: " + dockDevice.containerID);
                }
            }
            catch (Exception ex)
            {
                // Monitors already sent to the inventory before the exception stay recorded.
                Logger.ErrorLogs("GetMonitorsFromDisplayLink()", $"Something Went wrong...DisplayLink\nException: {ex.ToString()}");
            }
        }

        // Get instances from WMI
        private string GetInstance(string instanceID)
        {
            // Runs a full monitor query per call and returns the first PNPDeviceID containing the
            // key; the using declarations dispose the searcher and collection on return.
            ObjectQuery objQuery = new ObjectQuery("Select * From Win32_PnPEntity Where PnPClass='Monitor'");
            using ManagementObjectSearcher objMOS = new ManagementObjectSearcher(objQuery);
            using ManagementObjectCollection objMOC = objMOS.Get();
            foreach (ManagementObject objMO in objMOC)
            {
                if (objMO.GetPropertyValue("PNPDeviceID").ToString().Contains(instanceID))
                {
                    return objMO.GetPropertyValue("PNPDeviceID").ToString();
                }
            }
            return String.Empty;
        }

        // If Display Link devices not present, get the dock's display info using WMI.
        private void GetMonitorsFromWMI()
        {
            try
            {
                ObjectQuery objOQ = new ObjectQuery("Select * From Win32_PnPEntity Where PnPClass='Monitor'");
                ManagementObjectSearcher objMOS = new ManagementObjectSearcher(objOQ);
                ManagementObjectCollection objMOC = objMOS.Get();
                int monitorCount = 0;
                foreach (ManagementObject objMO in objMOC)
                {
                    // A null PNPDeviceID would throw on Split, ending the loop through the catch
                    // below.
                    string PNPDeviceID = (string)objMO.GetPropertyValue("PNPDeviceID");
                    string[] InstanceID = PNPDeviceID.Split('\\');
                    // Only monitors whose connection type string equals "10" are reported; each
                    // candidate costs another full WmiMonitorConnectionParams query.
                    if (GetMonitorWMIConnectionParams(InstanceID[1]) == "10")
                    {
                        WMIProvider.DisplayPort displayPort = new WMIProvider.DisplayPort();
                        string EDIDProperties = GetEDIDProperties(InstanceID[1]);
                        displayPort.DockType = dockDevice.machine_type;
                        displayPort.MonitorModelName = (string)objMO.GetPropertyValue("Description");
                        displayPort.MonitorMFGName = (string)objMO.GetPropertyValue("Manufacturer");
                        displayPort.DeviceID = PNPDeviceID;
                        displayPort.MonitorEDID = EDIDProperties;
                        wmip.Dock_Manager_Inventory_Display(displayPort);
                        monitorCount++;
                    }
                }
                if (monitorCount == 0)
                {
                    Logger.ProcessLogs("GetMonitorsFromWMI()", "No Monitor detected at dock with ContainerID: " + dockDevice.containerID);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs("GetMonitorsFromWMI()", $"Something Went wrong...WMI\nException: {ex.ToString()}");
            }
        }

        // Get EDID Properties
        private string GetEDIDProperties(string instance)
        {
            // Enumerates monitor descriptor instances in the local machine's root\wmi namespace.
            ManagementClass objMC = new ManagementClass($"\\\\{Environment.MachineName}\\root\\wmi:WmiMonitorDescriptorMethods");
            foreach (ManagementObject objMO in objMC.GetInstances())
            {
                bool isactive = Convert.ToBoolean(objMO.GetPropertyValue("Active"));
                string instanceName = Convert.ToString(objMO.GetPropertyValue("InstanceName"));

                // Substring match on InstanceName; the first matching instance whose EDID read
                // succeeds supplies the result.
                if (instanceName.Contains(instance))
                {
                    int blockid = 0;
                    // Each pass either returns or breaks, so only block 0 is requested; a failed
                    // read moves on to the next matching instance.
                    while (blockid < 256)
                    {
                        ManagementBaseObject inParams = objMO.GetMethodParameters("WmiGetMonitorRawEEdidV1Block");
                        inParams["BlockId"] = blockid;
                        try
                        {
                            byte[] data = (byte[])objMO.InvokeMethod("WmiGetMonitorRawEEdidV1Block", inParams, null)["BlockContent"];
                            // Bytes are written as comma-separated decimals, e.g. {0, 255, 16}
                            // becomes "0,255,16".
                            return string.Join(",", data.Select(b => b.ToString()));
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }
            // Null when no instance matched or every matching read failed.
            return null;
        }

        // Get Connection Params
        private string GetMonitorWMIConnectionParams(string instance)
        {
            // The loop does not stop at a match, so the last matching instance's value is
            // returned, or an empty string if none matched.
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\WMI");
            ObjectQuery query = new ObjectQuery("SELECT * FROM WmiMonitorConnectionParams");
            ManagementObjectSearcher objMOS = new ManagementObjectSearcher(scope, query);
            ManagementObjectCollection objMOC = objMOS.Get();
            string VideoOutputTechnology = string.Empty;
            foreach (ManagementObject objMO in objMOC)
            {
                if (objMO["InstanceName"].ToString().Contains(instance))
                {
                    VideoOutputTechnology = objMO["VideoOutputTechnology"].ToString();
                }
            }
            return VideoOutputTechnology;
        }

        // Reading Dock identifier and Model json file
        public List<SupportedDisplayDock> ReadFile(string filePath, Enum @enum)
        {
            // The whole file must be a JSON array; an element missing dock_identifier or
            // machine_type makes ToString throw on the null token.
            JArray arrayData = JArray.Parse(File.ReadAllText(filePath));
            for (int i = 0; i < arrayData.Count; i++)
            {
                SupportedDisplayDock dockInfo = new SupportedDisplayDock();
                dockInfo.dock_identifier = arrayData[i]["dock_identifier"].ToString();
                dockInfo.machine_type = arrayData[i]["machine_type"].ToString();
                fileInfoList.Add(dockInfo);
            }
            return fileInfoList;
        }
    }
}
