// Stand-in for the dock's firmware tool (run from an extracted package): /ShowVer answers from the dock device file, /v writes it to a version file, /Update writes the package's firmware version there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class DockFirmwareTool
{
    // Return codes, as the package readme lists them.
    const int Success = 0, DockNotFound = 1, ImageMissing = 2, BadArguments = 3, WriteFailed = 4;

    static int Main(string[] args)
    {
        // The firmware image sits beside the tool: "machine_type=40B0" and "version=1.0.22" lines.
        string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        string imagePath = Path.Combine(dir, "firmware.img");
        if (!File.Exists(imagePath))
        {
            Console.WriteLine("Firmware image not found: " + imagePath);
            return ImageMissing;
        }
        var image = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadAllLines(imagePath))
            if (line.Contains("="))
                image[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        if (!image.ContainsKey("machine_type") || !image.ContainsKey("version"))
        {
            Console.WriteLine("Firmware image is damaged.");
            return ImageMissing;
        }

        string deviceFile = Env("DOCK_DEVICE_FILE", "/usr/share/Evritra/DockStandIn/dock-devices.json");
        string machineFile = Env("WMI_REPOSITORY", "/usr/share/wmi-repository/repository.json");
        var json = new JavaScriptSerializer();
        var devices = File.Exists(deviceFile) ? json.DeserializeObject(File.ReadAllText(deviceFile)) as Dictionary<string, object> : null;
        string machine = File.Exists(machineFile) ? File.ReadAllText(machineFile) : "";

        // The dock this firmware is for: its machine type matches and the machine file holds its billboard
        // device (a device whose DeviceID is the dock's Billboard id).
        Dictionary<string, object> dock = null;
        if (devices != null && devices.ContainsKey("docks"))
            foreach (object o in (IEnumerable)devices["docks"])
            {
                var d = o as Dictionary<string, object>;
                if (d != null && string.Equals(MachineTypeKey(Text(d, "MachineType")), image["machine_type"], StringComparison.OrdinalIgnoreCase)
                    && Text(d, "Billboard") != ""
                    && Regex.IsMatch(machine, "\"DeviceID\"\\s*:\\s*" + Regex.Escape("\"" + Text(d, "Billboard").Replace("\\", "\\\\") + "\""), RegexOptions.IgnoreCase))
                {
                    dock = d;
                    break;
                }
            }
        if (dock == null)
        {
            Console.WriteLine("No " + image["machine_type"] + " dock attached.");
            return DockNotFound;
        }

        string command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (command == "/showver")
        {
            Console.WriteLine("Dock version = " + Text(dock, "FWVersion"));
            Console.WriteLine("SN = " + Text(dock, "SerialNumber"));
            return Success;
        }
        if (command == "/v")
        {
            // The version file the log tool collects from the package folder.
            File.WriteAllText(Path.Combine(dir, image["machine_type"] + "_VERSION.log"),
                "Dock FW version: " + Text(dock, "FWVersion") + Environment.NewLine + "Package version: " + image["version"] + Environment.NewLine);
            return Success;
        }
        if (command == "/update")
        {
            dock["FWVersion"] = image["version"];
            try
            {
                File.WriteAllText(deviceFile, json.Serialize(devices));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot write the dock: " + ex.Message);
                return WriteFailed;
            }
            Console.WriteLine("Dock firmware updated to " + image["version"] + (Array.IndexOf(args, "/r") > 0 ? " (no reconnect)" : "") + ".");
            return Success;
        }
        Console.WriteLine("Usage: /ShowVer | /v | /Update [/r]");
        return BadArguments;
    }

    static string Env(string name, string fallback)
    {
        string v = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(v) ? fallback : v;
    }

    static string Text(Dictionary<string, object> d, string key)
    {
        return d.ContainsKey(key) && d[key] != null ? d[key].ToString() : "";
    }

    // "Name - 40AY" or "40AY" gives "40AY".
    static string MachineTypeKey(string machineType)
    {
        int dash = machineType.IndexOf(" - ");
        string key = machineType.Length > 4 && dash >= 0 ? machineType.Substring(dash + 3) : machineType;
        return key.Length > 4 ? key.Substring(0, 4) : key;
    }
}
