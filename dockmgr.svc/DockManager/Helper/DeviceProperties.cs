using System;
using System.Linq;
using System.Management;

namespace DockManager.Helper
{
    /// <summary>
    /// Reads device properties (DEVPKEY_...) of a Win32_PnPEntity through its GetDeviceProperties method.
    /// </summary>
    internal static class DeviceProperties
    {
        /// <summary>The value of each key in the order given; null for a key the device does not have.</summary>
        internal static object[] Read(ManagementObject device, params string[] keys)
        {
            object[] oParameters = new object[] { keys, null };
            device.InvokeMethod("GetDeviceProperties", oParameters);

            ManagementBaseObject[] properties = (ManagementBaseObject[])oParameters[1] ?? new ManagementBaseObject[0];
            return keys.Select(key => properties
                    .FirstOrDefault(p => string.Compare(Convert.ToString(p["KeyName"]), key, StringComparison.OrdinalIgnoreCase) == 0)?["Data"])
                .ToArray();
        }
    }
}
