using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace DockManager.Utils
{
    /// <summary>
    /// A network adapter (Win32_NetworkAdapter) with its driver key in the registry, where the
    /// NetworkAddress value overrides its MAC address.
    /// </summary>
    public class Adapter
    {
        /// <summary>The network adapters' class key; each adapter's key is its Index in four digits.</summary>
        private const string NetworkClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}";

        public ManagementObject adapter { get; private set; }
        public string adaptername { get; }
        public string description { get; }
        public int index { get; }

        public Adapter(ManagementObject adapter, string description, string name, int index)
        {
            this.adapter = adapter;
            this.description = description;
            this.adaptername = name;
            this.index = index;
        }

        /// <summary>
        /// Finds the adapter by its name; with vidPid (one or several VID/PIDs separated by '/'),
        /// only an adapter whose PNPDeviceID holds one of them.
        /// </summary>
        public Adapter(string name, string vidPid)
        {
            adaptername = name;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter"))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string pnpDeviceID = Convert.ToString(queryObj["PNPDeviceID"]);
                    if (string.Compare(Convert.ToString(queryObj["Name"]), name, StringComparison.OrdinalIgnoreCase) == 0
                        && (string.IsNullOrEmpty(vidPid) || vidPid.Split('/').Any(id => pnpDeviceID.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0)))
                    {
                        adapter = queryObj;
                        description = Convert.ToString(queryObj["Description"]);
                        index = Convert.ToInt32(queryObj["Index"]);
                        break;
                    }
                }
            }
        }

        /// <summary>The adapter's MAC address as Windows writes it in NetworkAddress: "001122334455".</summary>
        public string Mac
        {
            get { return Convert.ToString(adapter?["MACAddress"]).Replace(":", "").Replace("-", ""); }
        }

        public string RegistryKey
        {
            get { return NetworkClassKey + "\\" + index.ToString("D4"); }
        }

        /// <summary>The NetworkAddress override, or "" when there is none.</summary>
        public string RegistryMac
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKey))
                {
                    return Convert.ToString(key?.GetValue("NetworkAddress"));
                }
            }
        }

        /// <summary>The running interface of this adapter (the machine's adapters are the WMI ones); null while it is disabled or absent.</summary>
        public NetworkInterface ManagedAdapter
        {
            get { return adapter != null && Convert.ToBoolean(adapter["NetEnabled"]) ? new RunningInterface(adapter) : null; }
        }

        /// <summary>An enabled Win32_NetworkAdapter as its running interface: description, name and MAC address.</summary>
        private class RunningInterface : NetworkInterface
        {
            private readonly ManagementObject adapter;

            internal RunningInterface(ManagementObject adapter)
            {
                this.adapter = adapter;
            }

            public override string Description => Convert.ToString(adapter["Description"]);
            public override string Name => Convert.ToString(adapter["NetConnectionID"]);
            public override OperationalStatus OperationalStatus => Convert.ToUInt16(adapter["NetConnectionStatus"]) == 2 ? OperationalStatus.Up : OperationalStatus.Down;
            public override PhysicalAddress GetPhysicalAddress() => PhysicalAddress.Parse(Convert.ToString(adapter["MACAddress"]).Replace(":", "").Replace("-", ""));
        }

        /// <summary>Sets (or, with "", removes) the NetworkAddress override and restarts the adapter so that it takes effect.</summary>
        public bool SetRegistryMac(string mac)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKey))
            {
                if (string.IsNullOrEmpty(mac))
                {
                    key.DeleteValue("NetworkAddress", false);
                }
                else
                {
                    key.SetValue("NetworkAddress", mac, RegistryValueKind.String);
                }
            }

            return DisableSelf() && EnableSelf();
        }

        public bool EnableSelf()
        {
            return Invoke("Enable");
        }

        public bool DisableSelf()
        {
            return Invoke("Disable");
        }

        private bool Invoke(string method)
        {
            if (adapter == null)
            {
                return false;
            }
            bool ret = Convert.ToUInt32(adapter.InvokeMethod(method, new object[0])) == 0;
            Logger.InfoLogs("Adapter." + method + "()", adaptername + " returned " + ret);
            return ret;
        }
    }
}
