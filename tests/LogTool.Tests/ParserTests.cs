/*
 * Feeds the tool's parsers hand-written inputs and checks what they produce: monitor dumps in both
 * formats merged with WMI display data into MonitorInfo.txt, name and version lines from
 * DOCK_VERSION.log, and package lookup in a dock folder through a per-OS repository XML,
 * database.xml and certificate checks. Dump files, WMI data and dock folders are written fresh per
 * test into LogTool's folders, and the tool's methods are reached through LogTool.Call with their
 * arguments in an object array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LogTool.Tests
{
    public class ParserTests
    {
        /// <summary>
        /// Three DisplayLink blocks; the third has no Serial line, so it must be dropped.
        /// </summary>
        const string DisplayLinkDump =
            "Monitor 1\nName: E24 Monitor\nManufacturer: LEN\nProductCode: 61F5\nSerial: V90A1234\nBuilt: 2021\n" +
            "Monitor 2\nName: DELL U2720Q\nManufacturer: DEL\nProductCode: A12F\nSerial: CN0ABCD1\nBuilt: 2020\n" +
            "Monitor 3\nName: No Serial\nManufacturer: ABC\nProductCode: 0001\nBuilt: 2019\n";
        /// <summary>
        /// Four VMM displays: the Non-PnP display 2 and display 3, a repeat of display 1, must both
        /// be dropped, leaving two monitors.
        /// </summary>
        const string VmmDump =
            "Display 1\n  Product name: E24 Monitor, Product ID: LEN61F5\n  Serial No: V90A1234, Built: 2021\n" +
            "Display 2\n  Product name: Non-PnP, Product ID: SYN 3000\n  Serial No: , Built:\n" +
            "Display 3\n  Product name: E24 Monitor, Product ID: LEN61F5\n  Serial No: V90A1234, Built: 2021\n" +
            "Display 4\n  Product name: DELL U2720Q, Product ID: DELA12F\n  Serial No: CN0ABCD1, Built: 2020\n";

        // The DisplayLink listing (40AF) needs every field of a block; the VMM dump skips the
        // Non-PnP entry and a monitor listed twice; both report the "LEN" code as the brand. The
        // displays' WMI entries, the first without a firmware version, add versions and ports.
        [Theory]
        [InlineData("40AF_dumpFile.txt", DisplayLinkDump)]
        [InlineData("40B0_dumpFile.txt", VmmDump)]
        public void GetMonitorInfo_reads_both_dump_formats(string fileName, string dump)
        {
            // Dump files of other formats or earlier cases are deleted so only this case's dump is
            // read.
            foreach (var old in Directory.GetFiles(LogTool.TempPath, "*_dumpFile*.txt"))
                File.Delete(old);
            File.WriteAllText(Path.Combine(LogTool.TempPath, fileName), dump);
            LogTool.ClearMonitors();
            var wmi = Path.Combine(LogTool.FreshDir(), "repository.json");
            File.WriteAllText(wmi, "{ \"root\\\\Evritra\\\\Evritra_Display_l\": { \"DisplayDevice\": { \"instances\": [ " +
                "{ \"ModelName\": \"DELL U2720Q\", \"MachineType\": \"A12F\", \"SerialNumber\": \"CN0ABCD1\", \"CurrentPortUsing\": \"HDMI\", \"FirmwareVersion\": null }, " +
                "{ \"ModelName\": \"E24 Monitor\", \"MachineType\": \"61F5\", \"SerialNumber\": \"V90A1234\", \"CurrentPortUsing\": \"DP\", \"FirmwareVersion\": \"1.2\" } ] } } }");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", wmi);

            LogTool.Call("GetMonitorInfo");

            var monitors = JArray.Parse(File.ReadAllText(Path.Combine(LogTool.TempPath, "MonitorInfo.txt")))
                .Select(m => $"{m["Brand"]}|{m["Model"]}|{m["ProductCode"]}|{m["SerialNumber"]}|{m["FWVersion"]}|{m["ConnectionType"]}");
            // Order follows the dump: E24 first, brand "Evritra" from its LEN code, firmware 1.2
            // and DP from WMI; then the DELL monitor, whose null firmware version comes out empty.
            Assert.Equal(new[] { "Evritra|E24 Monitor|61F5|V90A1234|1.2|DP", "DEL|DELL U2720Q|A12F|CN0ABCD1||HDMI" }, monitors);
        }

        /// <summary>
        /// Worked cases: the leading "*" is dropped and ':' or '=' both split a line; "Bad:1:2" and
        /// "A=b=c" have too many separators and are skipped; PD after the blank line is never read;
        /// a repeated name keeps its last value, 1.1.
        /// </summary>
        [Theory]
        [InlineData("*USB Hub: 5010\nPD=1.0.2\n", "USB Hub=5010;PD=1.0.2")]
        [InlineData("Dock:1.0\nBad:1:2\nA=b=c\n", "Dock=1.0")]
        [InlineData("Dock:1.0\n\nPD:2.0\n", "Dock=1.0")]
        [InlineData("Dock:1.0\nDock:1.1\n", "Dock=1.1")]
        public void GetDockVersonInfoFromFile_reads_name_version_lines_up_to_a_blank_line(string content, string expected)
        {
            var file = Path.Combine(LogTool.FreshDir(), "DOCK_VERSION.log");
            File.WriteAllText(file, content);

            var versions = (Dictionary<string, string>)LogTool.Call("GetDockVersonInfoFromFile", file);

            Assert.Equal(expected, string.Join(";", versions.Select(v => v.Key + "=" + v.Value)));
        }

        // A dock folder with a per-OS repository XML naming two packages (the newer has its
        // installer beside it) and a database.xml naming a third.
        static string DockFolder(bool repository)
        {
            var dir = Path.Combine(LogTool.FreshDir(), "40B0");
            // Two packages, 40B0_fw_1 at 1.0.1 and 40B0_fw_2 at 1.0.2, each in its own folder with
            // an installer and a package XML.
            foreach (var (name, version) in new[] { ("40B0_fw_1", "1.0.1"), ("40B0_fw_2", "1.0.2") })
            {
                Directory.CreateDirectory(Path.Combine(dir, name));
                File.WriteAllText(Path.Combine(dir, name, name + ".exe"), "installer " + name);
                // The CRC is the lowercase hex SHA-256 of the installer just written, so each
                // package XML matches its installer.
                var crc = string.Concat(System.Security.Cryptography.SHA256.Create()
                    .ComputeHash(File.ReadAllBytes(Path.Combine(dir, name, name + ".exe"))).Select(b => b.ToString("x2")));
                File.WriteAllText(Path.Combine(dir, name, name + ".xml"),
                    $"<Package version=\"{version}\"><Files><Installer><File><Name>{name}.exe</Name><CRC>{crc}</CRC></File></Installer></Files></Package>");
            }
            // The repository file is named for the "Win11" OS argument and lists the newer
            // 40B0_fw_2 first.
            if (repository)
                File.WriteAllText(Path.Combine(dir, "40B0_Win11.xml"), "<packages>" + string.Concat(new[] { "40B0_fw_2", "40B0_fw_1" }.Select(n =>
                    $"<package><category>Product Firmware</category><location>{Path.Combine(dir, n, n + ".xml")}</location></package>")) + "</packages>");
            // Points at 40B0_db/40B0_db.xml, which is not created here; a test that needs it
            // copies a package XML there.
            var localPath = Path.DirectorySeparatorChar + "40B0_db" + Path.DirectorySeparatorChar + "40B0_db.xml";
            File.WriteAllText(Path.Combine(dir, "database.xml"),
                "<Database><Package description=\"Dock Firmware Update\"><Version>1.0.0</Version><FileName>40B0_db.xml</FileName>" +
                $"<LocalPath>{localPath}</LocalPath><SystemCompatibility><System mtm=\"40B0\" os=\"Windows 10\"/>" +
                "<System mtm=\"40B0\" os=\"Windows 11\"/><System mtm=\"40B0\" os=\"\"/></SystemCompatibility></Package></Database>");
            return dir;
        }

        [Theory]
        [InlineData(true, "40B0_fw_2")]
        [InlineData(false, "40B0_db")]
        public void LocalFWExist_takes_the_repository_xml_over_database_xml(bool repository, string package)
        {
            var dir = DockFolder(repository);
            // The array is kept so the values written back into its by-reference slots can be
            // read: args[3] gets the package XML path and args[4] stays a string.
            var args = new object[] { dir, "40B0", "Win11", "", "" };

            LogTool.Call("LocalFWExist", args);

            // With the repository XML the newer 40B0_fw_2 is chosen; without it, database.xml's
            // LocalPath under the dock folder.
            Assert.Equal(Path.Combine(dir, package, package + ".xml"), args[3]);
        }

        // A package's certificate counts only when it chains to a trusted root: the repository's
        // signer, not a self-signed certificate of the same name.
        [Theory]
        [InlineData("trusted.cer", true)]
        [InlineData("untrusted-root.cer", false)]
        public void CheckFrimwareXMLIsValid_takes_only_a_trusted_certificate(string file, bool valid)
        {
            // Both certificates sit in the stubs firmware repository's work folder.
            var cer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "FirmwareRepository", "bin", "work", file);

            // The certificate's file bytes are passed Base64-encoded.
            Assert.Equal(valid, DockManager.Certificate.CertificateStruct.CheckFrimwareXMLIsValid(Convert.ToBase64String(File.ReadAllBytes(cer))));
        }

        [Fact]
        public void LocalFWExist_refuses_an_unsigned_package_xml_whose_installer_matches()
        {
            // The package XMLs carry no signature, although their CRCs match the installers.
            var dir = DockFolder(true);
            var args = new object[] { dir, "40B0", "Win11", "", "" };

            Assert.False((bool)LogTool.Call("LocalFWExist", args));
            // Nothing is written to the fifth slot when the package is refused.
            Assert.Equal("", args[4]);
        }

        // An unsigned package XML counts as no package: its tools are not run and the dock's hub
        // is read instead.
        [Fact]
        public void GetDockFWVersions_reads_the_hub_past_an_unsigned_package()
        {
            var dir = DockFolder(false);
            // Copies an unsigned package XML to the path database.xml names, so a package file
            // exists there.
            Directory.CreateDirectory(Path.Combine(dir, "40B0_db"));
            File.Copy(Path.Combine(dir, "40B0_fw_2", "40B0_fw_2.xml"), Path.Combine(dir, "40B0_db", "40B0_db.xml"));
            var wmi = Path.Combine(LogTool.FreshDir(), "repository.json");
            // The hub entity PID_30B3 with REV_5010 is what the version must be read from.
            File.WriteAllText(wmi, "{ \"root\\\\cimv2\": { \"Win32_PnPEntity\": { \"instances\": [ { \"DeviceID\": \"USB\\\\VID_17EF&PID_30B3\\\\US2M\", \"HardwareID\": [ \"USB\\\\VID_17EF&PID_30B3&REV_5010\" ] } ] } } }");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", wmi);
            LogTool.Tool.GetType("LogToolForDock_NoUI.App").GetProperty("DockType").SetValue(null, "40B0");

            // Passes the dock folder's parent, the folder that contains the 40B0 folder.
            var versions = (Dictionary<string, string>)LogTool.Call("GetDockFWVersions", "40B0", Path.GetDirectoryName(dir), LogTool.FreshDir());

            Assert.Equal("5010", versions["USB hub version"]);
        }
    }
}
