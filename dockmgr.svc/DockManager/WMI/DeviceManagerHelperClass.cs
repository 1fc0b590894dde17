/*
 * Builds the machine's device tree from WMI and walks it. The DeviceTree constructor queries every
 * Win32_PnPEntity and wraps each one in a DeviceNode. A second pass links each node to its parent
 * by matching the parent instance id, ignoring case, against the instance paths of all nodes.
 * EnumerateUSBDevices then gathers the leaves below a node into the static, shared UsbDevices
 * list, and GetParents walks from a node up to its root. SupportedDock carries one dock entry of a
 * JSON list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using DockManager.Helper;

namespace DockManager.WMI
{
    /// <summary>
    /// The machine's device tree as Device Manager shows it, read from WMI: every Win32_PnPEntity
    /// is a node, linked to its parent by DEVPKEY_Device_Parent.
    /// </summary>
    public class DeviceManagerHelperClass
    {
        public class DeviceTree
        {
            public List<DeviceNode> DeviceNodes { get; } = new List<DeviceNode>();

            public DeviceTree()
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        DeviceNodes.Add(new DeviceNode(device));
                    }
                }

                // Linking can start only after every node exists, which is why it is a separate
                // pass. A parent that the query did not return leaves its child as a root.
                Dictionary<string, DeviceNode> byInstance = new Dictionary<string, DeviceNode>(StringComparer.OrdinalIgnoreCase);
                foreach (DeviceNode node in DeviceNodes)
                {
                    // Indexer assignment rather than Add, so a duplicate instance path keeps the
                    // last node instead of throwing.
                    byInstance[node.DeviceProperties[DeviceNode.INSTANCE]] = node;
                }
                foreach (DeviceNode node in DeviceNodes)
                {
                    // A node with no DEVPKEY_Device_Parent value keeps ParentDevice null and
                    // belongs to no Children list.
                    if (node.ParentInstance != null && byInstance.TryGetValue(node.ParentInstance, out DeviceNode parent))
                    {
                        node.ParentDevice = parent;
                        parent.Children.Add(node);
                    }
                }
            }
        }

        public class DeviceNode
        {
            /// <summary>Slots of DeviceProperties: the device instance path, the device class name, the manufacturer, the device's own key, the base container id.</summary>
            public const int INSTANCE = 2, CLASS = 8, MANUFACTURER = 12, KEY = 15, CONTAINERID = 37;

            /// <summary>Leaf devices collected by EnumerateUSBDevices.</summary>
            public static List<DeviceNode> UsbDevices = new List<DeviceNode>();

            /// <summary>
            /// CONTAINERID + 1 gives 38 slots, all starting as empty strings. Only slots 2, 8, 12,
            /// 15 and 37 are filled; every other slot reads as "".
            /// </summary>
            public string[] DeviceProperties { get; } = Enumerable.Repeat(string.Empty, CONTAINERID + 1).ToArray();
            public string Description { get; }
            public string FriendlyName { get; }
            public Guid ClassGuid { get; }
            public DeviceNode ParentDevice { get; internal set; }
            public List<DeviceNode> Children { get; } = new List<DeviceNode>();
            internal string ParentInstance { get; }

            internal DeviceNode(ManagementObject device)
            {
                string instance = Convert.ToString(device["DeviceID"]);
                DeviceProperties[INSTANCE] = instance;
                DeviceProperties[CLASS] = Convert.ToString(device["PNPClass"]);
                DeviceProperties[MANUFACTURER] = Convert.ToString(device["Manufacturer"]);
                // The KEY slot holds the same instance path as INSTANCE.
                DeviceProperties[KEY] = instance;
                Description = Convert.ToString(device["Description"]);
                // A missing or unparseable ClassGuid leaves ClassGuid as Guid.Empty.
                Guid.TryParse(Convert.ToString(device["ClassGuid"]), out Guid classGuid);
                ClassGuid = classGuid;

                // The results are used by position: index 0 is the friendly name, 1 the parent
                // instance and 2 the container id.
                object[] values = Helper.DeviceProperties.Read(device, "DEVPKEY_Device_FriendlyName", "DEVPKEY_Device_Parent", "DEVPKEY_Device_ContainerId");
                // Falls back to the WMI Name when there is no friendly name.
                FriendlyName = Convert.ToString(values[0] ?? device["Name"]);
                // The as cast leaves ParentInstance null when the value is missing or is not a
                // string.
                ParentInstance = values[1] as string;
                DeviceProperties[CONTAINERID] = Convert.ToString(values[2]);
            }

            /// <summary>Adds the leaf devices below this node to UsbDevices.</summary>
            public void EnumerateUSBDevices()
            {
                // A depth-first walk: a child that has children is descended into, so only leaves
                // reach the list.
                foreach (DeviceNode child in Children)
                {
                    if (!child.Children.Any())
                    {
                        // DeviceNode does not override Equals, so Contains compares references. A
                        // second call on the same tree adds nothing, but nodes from a newly built
                        // tree are new objects and are added again, because the static list is
                        // never cleared here.
                        if (!UsbDevices.Contains(child))
                        {
                            UsbDevices.Add(child);
                        }
                    }
                    else
                    {
                        child.EnumerateUSBDevices();
                    }
                }
            }

            /// <summary>The parent, its parent, and so on up to the root.</summary>
            public IEnumerable<DeviceNode> GetParents()
            {
                // Lazy: each enumeration walks afresh and stops at the first node that has no
                // ParentDevice.
                for (DeviceNode parent = ParentDevice; parent != null; parent = parent.ParentDevice)
                {
                    yield return parent;
                }
            }
        }

        /// <summary>One entry of dm-supported-docks.json.</summary>
        public class SupportedDock
        {
            public string dock_identifier { get; set; }
            public string machine_type { get; set; }
            public string device_name { get; set; }
        }
    }
}
