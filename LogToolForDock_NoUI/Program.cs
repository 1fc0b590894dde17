/*
 * Collects diagnostic data about a dock and its attached displays into App.TempPath, then packs
 * that folder into a timestamped zip. Main takes an optional dock type from the first argument and
 * clears the temp and output folders. It logs video controller and network driver details from
 * WMI, runs the dock dump tools and parses their text into monitor records. It then gathers dock
 * firmware versions, the System event log and an msinfo32 report, and finally copies the dock
 * manager logs and zips everything. The steps share App.TempPath, App.DockType and the static
 * lstMonitors list, so the call order in Main matters: dump files must exist before GetMonitorInfo
 * reads them, and CompressLogs must run last.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Xml;

using DockManager.Dock;
using DockManager.Firmware;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using Net = System.Net;

namespace LogToolForDock_NoUI
{
    /// <summary>
    /// All members are static, and state is kept in static fields and in App, so a run is one pass
    /// through Main.
    /// </summary>
    internal class Program
    {
        static ObservableCollection<MonitorInfo> monitors = new ObservableCollection<MonitorInfo>();
        /// <summary>
        /// Monitor records built by GetMonitorInfo from the dump files, then updated with firmware
        /// and connection data from WMI and serialized to MonitorInfo.txt. Because the list is
        /// static and nothing here clears it, a second call to GetMonitorInfo adds to the records
        /// already present.
        /// </summary>
        static List<MonitorInfo> lstMonitors = new List<MonitorInfo>();
        /// <summary>
        /// Static initializers run before Main, so this timestamp is taken when the run starts, not
        /// when compression happens. The name has the form logs_yyyy-MM-dd_HH-mm-ss.zip inside
        /// App.OutputPath, and CompressLogs writes the archive to this path.
        /// </summary>
        public static string zipPath = Path.Combine(App.OutputPath, $"logs_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")}.zip");
        static void Main(string[] args)
        {
            try
            {
                // The trimmed first argument selects which dump tools and which firmware package
                // folder are used. With no arguments, App.DockType keeps whatever value App gives
                // it.
                if (args.Length != 0)
                {
                    App.DockType = args[0].Trim();
                }

                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                App.log.Info($"Current version is {version}");

                // Clearing the temp folder first keeps files from an earlier run out of
                // GetMonitorInfo's dump-file scan and out of the new zip.
                if (Directory.Exists(App.TempPath))
                {
                    // An earlier run marked the event log copy and the msinfo32 report read-only.
                    foreach (var file in Directory.GetFiles(App.TempPath, "*", SearchOption.AllDirectories))
                    {
                        // Directory.Delete with recursive set to true fails on read-only files, so
                        // each file's attributes are reset to Normal first.
                        File.SetAttributes(file, FileAttributes.Normal);
                    }
                    Directory.Delete(App.TempPath, true);
                }

                // Any zip from an earlier run goes with this folder, so the output folder holds
                // only this run's archive.
                if (Directory.Exists(App.OutputPath))
                {
                    Directory.Delete(App.OutputPath, true);
                }

                //display info
                try
                {
                    // Each WMI query has its own try block, so a failed query is logged and the
                    // rest of the collection still runs.
                    var myVideoController = new ManagementObjectSearcher("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController");
                    var myVideoControllerCollect = myVideoController.Get();
                    App.log.Info("Name\tDriverVersion\tDriverDate");
                    foreach (var mvc in myVideoControllerCollect)
                    {
                        // The per-row try keeps one bad controller entry from stopping the others.
                        // The null-conditional ToString leaves an empty column in the
                        // tab-separated row when a property is null.
                        try
                        {
                            App.log.Info($"{mvc.GetPropertyValue("Name")?.ToString()}\t{mvc.GetPropertyValue("DriverVersion")?.ToString()}\t{mvc.GetPropertyValue("DriverDate")?.ToString()}");
                        }
                        catch (Exception exx)
                        {
                            App.log.Error(exx.Message);
                        }
                    }

                }
                catch (Exception ex)
                {
                    App.log.Error(ex.Message);
                }



                try
                {
                    //win32_PnPSignedDriver may not be the source where "Display Driver" data in System Information was mirrowed from
                    var driverVersionSearch = new ManagementObjectSearcher("SELECT DeviceName,DriverVersion,Manufacturer FROM Win32_PnPSignedDriver WHERE DeviceClass = 'NET'");
                    // Get runs the query. Only devices of class NET are returned, and each one is
                    // logged as a tab-separated row under the header below.
                    var driverVersionInfo = driverVersionSearch.Get();
                    App.log.Info("DeviceName\tDriverVersion\tManufacturer");
                    foreach (var dvi in driverVersionInfo)
                    {
                        try
                        {
                            App.log.Info($"{dvi.GetPropertyValue("DeviceName")?.ToString()}\t{dvi.GetPropertyValue("DriverVersion")?.ToString()}\t{dvi.GetPropertyValue("Manufacturer")?.ToString()}");
                        }
                        catch (Exception exx)
                        {
                            App.log.Error(exx.Message);
                        }

                    }

                }
                catch (Exception ex)
                {
                    App.log.Error(ex.Message);
                }

                // GetDumpFile writes files named like <type>_dumpFile.txt into the temp folder,
                // and GetMonitorInfo reads exactly those files next, so these two calls cannot be
                // swapped.
                GetDumpFile(App.DockType, App.ExePath);
                GetMonitorInfo();

                // CollectDeviceInfo adds firmware version files and the System event log copy, and
                // CollectDeviceInfoDoWork adds the msinfo32 report. Both must finish before
                // CompressLogs zips the folder.
                CollectDeviceInfo();
                CollectDeviceInfoDoWork();
                CompressLogs();
            }
            catch (Exception ex)
            {
                // An exception that escapes a step is written to the console, not to App.log, and
                // the steps after it are skipped.
                Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Runs the dump tools chosen by dockType and writes their output into App.TempPath. "USB4"
        /// runs the HID tool three times, "40AF" runs the support tool twice, and any other type
        /// runs the DP tool, with a second dump for "40B0" and "40B1". Any exception is logged with
        /// its stack trace and makes the method return false.
        /// </summary>
        public static bool GetDumpFile(string dockType, string exePath)
        {
            var ret = true;
            try
            {
                // string.Compare with ignoreCase set to true returns 0 for a case-insensitive
                // match, so "usb4" also selects this branch.
                if (string.Compare("USB4", dockType, true) == 0)
                {
                    var vmmHidTool = Path.Combine(exePath, "Tools", "VmmTool", "VmmHIDTool.exe");
                    // The file name starts with the dock type and contains _dumpFile, which is the
                    // pattern GetMonitorInfo searches for.
                    var outputPath = Path.Combine(App.TempPath, $"{dockType}_dumpFile.txt");

                    var relogArgs = $"-d\"{outputPath}\" -s2";
                    ret = App.CallCommandLineTool(vmmHidTool, relogArgs, "", "");

                    // The IO timing text and the aux .bin file do not match *_dumpFile*.txt, so
                    // they are not parsed and only end up in the zip.
                    var ioTimingPath = Path.Combine(App.TempPath, $"{dockType}_IOtiming.txt");
                    var iotimingArgs = $"-i\"{ioTimingPath}\" -s2";
                    ret = App.CallCommandLineTool(vmmHidTool, iotimingArgs, "", "");

                    var embeddedezPath = Path.Combine(App.TempPath, $"{dockType}_embeddedezAux.bin");
                    var embeddedezArgs = $"-m0\"{embeddedezPath}\" -s2";
                    ret = App.CallCommandLineTool(vmmHidTool, embeddedezArgs, "", "");
                }
                else if (string.Compare("40AF", dockType, true) == 0)
                {
                    var dlToolExe = Path.Combine(exePath, "Tools", "DisplayLink", "DisplayLinkSupportTool.exe");
                    var driveFolder = $"{App.TempPath}";
                    // The output folder is quoted so that a temp path containing spaces reaches
                    // the tool as one argument.
                    var relogArgs = $"-g -z false -o \"{driveFolder}\" ";

                    ret = App.CallCommandLineTool(dlToolExe, relogArgs, "", "");

                    // The path given here becomes 40AF_dumpFile.txt. GetMonitorInfo recognizes
                    // that exact name and parses it with its Name/Manufacturer pattern instead of
                    // the Product name pattern.
                    var edidInfoPath = Path.Combine(App.TempPath, $"{dockType}_dumpFile.txt");
                    var edidInfoArgs = "-m";
                    ret = App.CallCommandLineTool(dlToolExe, edidInfoArgs, "", edidInfoPath);
                }
                else
                {
                    // For every other dock type the 64-bit DP tool writes <type>_dumpFile.txt.
                    // GetMonitorInfo parses it with the Product name / Product ID / Serial No
                    // pattern.
                    var vmmTool = Path.Combine(exePath, "Tools", "VmmTool", "VmmDPTool64.exe");
                    var vmmDPToolPath = Path.Combine(exePath, "Tools", "VmmTool", "VmmDPTool64_Cascade_TX0.exe");
                    var dumpInfoPath = Path.Combine(App.TempPath, $"{dockType}_dumpFile.txt");
                    var dumpInfoPath2 = Path.Combine(App.TempPath, $"{dockType}_dumpFile2.txt");

                    var relogArgs = $"/sxml -d\"{dumpInfoPath}\" -s";

                    ret = App.CallCommandLineTool(vmmTool, relogArgs, "", "");

                    // The second dump goes to _dumpFile2.txt, which the wildcard in GetMonitorInfo
                    // also picks up. The duplicate check there stops a monitor block that appears
                    // in both files from being counted twice.
                    if (string.Compare("40B0", dockType, true) == 0 || string.Compare("40B1", dockType, true) == 0)
                    {
                        ret = App.CallCommandLineTool(vmmTool, $"/sxml -d\"{dumpInfoPath2}\" -n100 -s", "", "");
                    }
                }
            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message + "\r\n" + ex.StackTrace);
                ret = false;
            }

            return ret;
        }
        /// <summary>
        /// Builds monitor records from recent dump files in the temp folder and fills in firmware
        /// version and connection type from a vendor WMI namespace. It writes the whole list as
        /// JSON to MonitorInfo.txt and also saves a dxdiag text report alongside.
        /// </summary>
        public static void GetMonitorInfo()
        {
            // The wildcard matches names such as USB4_dumpFile.txt and 40B0_dumpFile2.txt in the
            // top level of the folder only.
            string[] filesPath = Directory.GetFiles(App.TempPath, "*_dumpFile*.txt", SearchOption.TopDirectoryOnly);
            int iMonitor = 0;
            // Holds the full match text of every block already turned into a record. It is shared
            // across all files, so the same block found in two dumps yields one record.
            List<string> lstOrdered = new List<string>();
            if (filesPath.Length > 0)
            {
                foreach (var file in filesPath)
                {
                    var fileCreateTime = File.GetCreationTime(file);
                    // Only files created within the last five minutes are parsed. A file created 7
                    // minutes ago gives TotalMinutes of about 7, which is greater than 5, so it is
                    // passed over.
                    if ((DateTime.Now - fileCreateTime).TotalMinutes > 5)
                    {
                        ;
                    }
                    else
                    {
                        string strContent = File.ReadAllText(file);
                        var fileName = Path.GetFileName(file);
                        // The 40AF dump is recognized by its exact file name, ignoring case. Each
                        // match gives group 1 the model, group 2 the manufacturer, group 3 the
                        // product code and group 4 the serial.
                        if (string.Compare("40AF_dumpFile.txt", fileName, true) == 0)
                        {
                            // The dot does not match \n, so each (.*) takes the rest of its line,
                            // and the \s that follows steps over the line break. Values can
                            // therefore carry a trailing \r or spaces, which the Trim calls below
                            // remove.
                            var matches = Regex.Matches(strContent, @"Name:\s*(.*)\s*Manufacturer:\s*(.*)\sProductCode:\s*(.*)\s*Serial:\s*(.*)\s*Built:.*");
                            for (int j = 0; j < matches.Count; j++)
                            {
                                string productName = "", productCode = "", brand = "", serialNum = "";

                                // A block already seen, in this file or an earlier one, is skipped
                                // by comparing the whole match text, not the serial number alone.
                                if (lstOrdered.Contains(matches[j].Groups[0].Value))
                                {
                                    continue;
                                }
                                iMonitor++;
                                lstOrdered.Add(matches[j].Groups[0].Value);
                                productName = matches[j].Groups[1].Value;
                                brand = matches[j].Groups[2].Value;
                                // The manufacturer code "LEN", in any case, is stored as a fixed
                                // brand name; every other code is kept as read.
                                brand = string.Compare("LEN", brand, true) == 0 ? "Evritra" : brand;
                                productCode = matches[j].Groups[3].Value;
                                serialNum = matches[j].Groups[4].Value;
                                lstMonitors.Add(new MonitorInfo()
                                {
                                    Brand = brand.Trim(),
                                    Model = productName.Trim(),
                                    ProductCode = productCode.Trim(),
                                    SerialNumber = serialNum.Trim()
                                });
                            }

                        }
                        else if (Regex.IsMatch(strContent, @"\s*Product name:\s*([^:,]*),\s*Product ID:\s*([^:,]*)\s*\n\s*Serial No:\s*([^:,]*),"))
                        {
                            // Every other dump is parsed only if it contains the two-line Product
                            // name / Product ID / Serial No block. Captures stop at a colon or
                            // comma. For "Product name: U27, Product ID: ABC1234 \n Serial No:
                            // S1," group 1 is "U27", group 2 is "ABC1234 " and group 3 is "S1".
                            var matches = Regex.Matches(strContent, @"\s*Product name:\s*([^:,]*),\s*Product ID:\s*([^:,]*)\s*\n\s*Serial No:\s*([^:,]*),");
                            for (int j = 0; j < matches.Count; j++)
                            {
                                string productName = "", productCode = "", brand = "", serialNum = "";

                                if (lstOrdered.Contains(matches[j].Groups[0].Value))
                                {
                                    continue;
                                }

                                try
                                {
                                    // An entry whose product name is "Non-PnP" and whose product
                                    // ID is "SYN 3000" is dropped before it is counted or
                                    // recorded.
                                    if (string.Compare("Non-PnP", matches[j].Groups[1].Value.Trim(), true) == 0 && string.Compare("SYN 3000", matches[j].Groups[2].Value.Trim(), true) == 0)
                                    {
                                        continue;
                                    }
                                    iMonitor++;
                                    lstOrdered.Add(matches[j].Groups[0].Value);
                                    productName = matches[j].Groups[1].Value;
                                    // The product ID is split after its leading spaces are
                                    // trimmed: the first three characters become the brand and the
                                    // trimmed rest becomes the product code, so "ABC1234" gives
                                    // brand "ABC" and code "1234". An ID shorter than three
                                    // characters makes Substring throw, and the catch logs it
                                    // before the next match.
                                    productCode = matches[j].Groups[2].Value.TrimStart().Substring(3).Trim();
                                    brand = matches[j].Groups[2].Value.TrimStart().Substring(0, 3);
                                    brand = string.Compare("LEN", brand, true) == 0 ? "Evritra" : brand;
                                    serialNum = matches[j].Groups[3].Value;
                                    lstMonitors.Add(new MonitorInfo()
                                    {
                                        Brand = brand.Trim(),
                                        Model = productName.Trim(),
                                        ProductCode = productCode,
                                        SerialNumber = serialNum.Trim()
                                    });
                                }
                                catch (Exception exx)
                                {
                                    App.log.Error(exx.Message);                                  
                                }

                            }
                        }
                    }
                }
            }

            //Get Display FW Version for Evritra Monitors
            #region retrieve FW version from dxdiag and WMI
            var save_path = Path.Combine(App.TempPath, "DxDiag.txt");
            // dxdiag writes its text report to DxDiag.txt in the temp folder. The path is quoted
            // because it may contain spaces, and the report is zipped with the rest of the folder.
            App.CallCommandLineTool("dxdiag.exe", "/t \"" + save_path + "\"", "", "");


            try
            {
                // If the vendor namespace or the DisplayDevice class is missing, the query throws
                // and the catch logs it. The records are then written without firmware or
                // connection values from WMI.
                ManagementScope Scope = new ManagementScope(@"root\Evritra\Evritra_Display_l");

                // 创建查询语句
                ObjectQuery ObjQuery = new ObjectQuery("select * from DisplayDevice");

                // 初始化查询器
                ManagementObjectSearcher ObjSearcher = new ManagementObjectSearcher(Scope, ObjQuery);

                // 获取查询结果集
                ManagementObjectCollection CollObj = ObjSearcher.Get();

                foreach (ManagementObject QueryObj in CollObj)
                {
                    //获取数据
                    string modelName = QueryObj.GetPropertyValue("ModelName")?.ToString();
                    string machineType = QueryObj.GetPropertyValue("MachineType")?.ToString();
                    string serialNumber = QueryObj.GetPropertyValue("SerialNumber")?.ToString();
                    string connectionType = QueryObj.GetPropertyValue("CurrentPortUsing")?.ToString();
                    string fwVersion = QueryObj.GetPropertyValue("FirmwareVersion")?.ToString();
                    // A WMI row updates records only when it has a connection type or a firmware
                    // version. It is applied to each record whose product code equals MachineType
                    // and whose serial equals SerialNumber, both ignoring case, and only non-blank
                    // values overwrite what is there.
                    if (!string.IsNullOrWhiteSpace(connectionType) || !string.IsNullOrWhiteSpace(fwVersion))
                    {
                        for (var i = 0; i < lstMonitors.Count; i++)
                        {
                            if (string.Compare(lstMonitors[i].ProductCode, machineType, true) == 0 && string.Compare(lstMonitors[i].SerialNumber, serialNumber, true) == 0)
                            {
                                if (!string.IsNullOrWhiteSpace(fwVersion))
                                {
                                    lstMonitors[i].FWVersion = fwVersion;
                                }

                                if (!string.IsNullOrWhiteSpace(connectionType))
                                {
                                    lstMonitors[i].ConnectionType = connectionType;
                                }
                            }
                        }
                    }                   
                }
            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message ?? "");
            }
            #endregion

            // Json.NET serializes the list with default settings. The StreamWriter overwrites an
            // existing MonitorInfo.txt instead of appending to it.
            using (StreamWriter streamWriter = new StreamWriter(Path.Combine(App.TempPath, "MonitorInfo.txt")))
            {
                var contents = JsonConvert.SerializeObject(lstMonitors);
                streamWriter.Write(contents);
            }
        }
        /// <summary>
        /// Copies dock manager logs, config files, extracted firmware logs and this tool's own log
        /// into the temp folder, then zips the whole temp folder to zipPath. Each copy group has
        /// its own try block, so a failed copy still lets the zip be written.
        /// </summary>
        public static void CompressLogs()
        {
            try
            {
                #region Copy EvritraDock logs

                try
                {
                    var dockLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\DockManager\Logs");
                    if (Directory.Exists(dockLogPath))
                    {
                        var files = Directory.GetFiles(dockLogPath);
                        if (files.Length > 0)
                        {
                            foreach (var file in files)
                            {
                                // Files are flattened into the temp folder by file name with
                                // overwrite set to true. A same-named file copied later, including
                                // one written by an earlier step, replaces the earlier one.
                                File.Copy(file, Path.Combine(App.TempPath, Path.GetFileName(file)), true);
                            }
                        }
                    }

                    var dockConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\DockManager\Config");
                    if (Directory.Exists(dockConfigPath))
                    {
                        var files = Directory.GetFiles(dockConfigPath);
                        if (files.Length > 0)
                        {
                            foreach (var file in files)
                            {
                                File.Copy(file, Path.Combine(App.TempPath, Path.GetFileName(file)), true);
                            }
                        }
                    }

                    // Firmware folders are searched only when a dock type is known. Each version
                    // subfolder under Packages\<type> is searched recursively for .log and .txt
                    // files.
                    if (!string.IsNullOrWhiteSpace(App.DockType))
                    {
                        var dockFWPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\DockManager\Packages", App.DockType);
                        if (Directory.Exists(dockFWPath))
                        {
                            var versionFWPaths = Directory.GetDirectories(dockFWPath);
                            foreach (var versionPath in versionFWPaths)
                            {
                                var dockExtractedLogFiles = Directory.GetFiles(versionPath, "*.log", SearchOption.AllDirectories);
                                var dockLogFiles = Directory.GetFiles(versionPath, "*.txt", SearchOption.AllDirectories);
                                // Union removes paths that appear in both lists. Copies are made
                                // by file name alone, so same-named files from different version
                                // folders overwrite each other, and the last one copied remains.
                                foreach (var file in dockExtractedLogFiles.Union(dockLogFiles))
                                {
                                    File.Copy(file, Path.Combine(App.TempPath, Path.GetFileName(file)), true);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.log.Error(ex.Message);
                }

                try
                {
                    // The tool's own log sits next to the executable. The copy holds the entries
                    // written up to this point, so the compression message logged below is not in
                    // it.
                    var dockManagerLog = Path.Combine($"{App.ExePath}", "LogToolForDock_NoUI.log");
                    var dockManagerLogCopy = Path.Combine($"{App.TempPath}", "LogToolForDock_NoUI.log");
                    if (File.Exists(dockManagerLog))
                        File.Copy(dockManagerLog, dockManagerLogCopy, true);
                }
                catch (Exception ex)
                {
                    App.log.Error(ex.Message);
                }
                #endregion

                // Main deleted the output folder; the zip of the temp folder is written there.
                Directory.CreateDirectory(App.OutputPath);
                // The zip goes to the output folder, outside the temp folder, so the archive never
                // includes itself. CreateFromDirectory throws if zipPath already exists, which
                // Main's deletion of the output folder prevents in a normal run.
                System.IO.Compression.ZipFile.CreateFromDirectory(App.TempPath, zipPath);
                App.log.Info($"Logs are compressed into {zipPath}");
            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message);
            }

        }

        /// <summary>
        /// Copies the files of sourceDir into destinationDir, creating the destination, and repeats
        /// for each subfolder when recursive is true.
        /// </summary>
        static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException(
                    "Source directory not found: " + dir.FullName);

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                // CopyTo without an overwrite flag throws IOException when the target file exists,
                // so copying into a folder that already holds same-named files stops at the first
                // clash.
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    // Each subfolder gets a destination with the same name, and recursive stays
                    // true, so the whole tree below sourceDir is copied.
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        /// <summary>
        /// Gathers dock firmware versions through GetDockFWVersions, which leaves its version files
        /// in the temp folder, and copies the System event log. The two steps have separate try
        /// blocks, so a firmware failure still lets the event log be copied.
        /// </summary>
        public static void CollectDeviceInfo()
        {
            try
            {
                // GetDockFWVersions appends the dock type to this Packages folder to find that
                // dock's firmware package.
                var dockFWPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\DockManager\Packages");
                if (!string.IsNullOrWhiteSpace(App.DockType))
                {
                    GetDockFWVersions(App.DockType, dockFWPath, App.TempPath);
                }
                else
                {
                    App.log.Info("No dock type given: dock firmware versions are not collected.");
                }
            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message + "\r\n" + ex.StackTrace);
            }

            try
            {
                //copy dock event logs
                var evtxSourcePath = $"C:\\Windows\\System32\\winevt\\Logs\\System.evtx";
                // The copy ends in .dat instead of .evtx: from System.evtx the name becomes
                // Systemevtx.dat.
                var datfilename = Path.GetFileNameWithoutExtension(evtxSourcePath) + "evtx.dat";
                var evtxDestPath = Path.Combine(App.TempPath, datfilename);
                File.Copy(evtxSourcePath, evtxDestPath, true);
                File.SetAttributes(evtxDestPath, FileAttributes.ReadOnly);

            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message + "\r\n" + ex.StackTrace);
            }

        }
        /// <summary>
        /// Produces the msinfo32 report as systemInfo.txt in the temp folder.
        /// </summary>
        public static void CollectDeviceInfoDoWork()
        {
            //calll msinfo32 report
            Callmsinfo32(Path.Combine(App.TempPath, "systemInfo.txt"));
        }
        public static bool GetInstalledDriverInfo(string exePath)
        {
            var ret = true;
            try
            {
                // Environment.Is64BitOperatingSystem chooses between the x64 and 32-bit builds of
                // the driver list tool. The tool writes an HTML report named
                // installedDriversList.html to the temp folder.
                var driverToolsPath = Environment.Is64BitOperatingSystem ? Path.Combine(exePath, "Tools", "installeddriverslist-x64", "InstalledDriversList.exe") :
                    Path.Combine(exePath, "Tools", "installeddriverslist", "InstalledDriversList.exe");

                var outputPath = Path.Combine(App.TempPath, "installedDriversList.html");
                //call tool
                ret = App.CallCommandLineTool(driverToolsPath, $"/shtml \"{outputPath}\"", "", "");
            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message + "\r\n" + ex.StackTrace);
                ret = false;
            }
            return ret;
        }
        /// <summary>
        /// Creates the report's folder if needed, runs msinfo32 /report, then marks the report
        /// read-only. If the report file does not exist afterwards, SetAttributes throws, and the
        /// method returns false even when the tool call reported success.
        /// </summary>
        public static bool Callmsinfo32(string outputPath)
        {
            bool ret = true;
            try
            {
                string dirName = Path.GetDirectoryName(outputPath);
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }
                ret = App.CallCommandLineTool("msinfo32.exe", $"/report \"{outputPath}\"", "", "");
                File.SetAttributes(outputPath, FileAttributes.ReadOnly);
            }
            catch (Exception ex)
            {
                ret = false;
                App.log.Error(ex.Message + "\r\n" + ex.StackTrace);
            }

            return ret;
        }

        /// <summary>
        /// Returns the inner text of the first node matching xpath, or an empty string when none
        /// matches. Nothing here catches an exception from an invalid XPath expression.
        /// </summary>
        public static string GetValueFromSystemInfo(XmlDocument xdoc, string xpath)
        {
            XmlNode node = xdoc.SelectSingleNode(xpath);
            if (node != null)
            {
                return node.InnerText;
            }
            return "";
        }
        /// <summary>
        /// Sets the inner text of the first matching node and saves the document to fileName. The
        /// save also runs when no node matched, so the file is rewritten unchanged. Returns false
        /// only after an exception has been logged.
        /// </summary>
        private static bool SetValueForSystemInfo(XmlDocument xdoc, string xpath, string newValue, string fileName)
        {
            try
            {

                XmlNode node = xdoc.SelectSingleNode(xpath);
                if (node != null)
                {
                    node.InnerText = newValue;
                }
                xdoc.Save(fileName);
                return true;
            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Returns the inner text of every matching node, in document order, or an empty list when
        /// nothing matches.
        /// </summary>
        public static List<string> GetValuesFromSystemInfo(XmlDocument xdoc, string xpath)
        {
            List<string> results = new List<string>();

            XmlNodeList nodes = xdoc.SelectNodes(xpath);

            foreach (XmlNode node in nodes)
            {

                results.Add(node.InnerText);
            }

            return results;
        }

        //Extract the local fw package for specified dock, or read the dock hub and audio versions, and retrieve dock versions information
        public static Dictionary<string, string> GetDockFWVersions(string dockType, string dockFWPath, string tempPath)
        {
            // Two paths lead to the result. With a trusted, checksum-verified local package, the
            // package is extracted if needed, its version tool is run and the newest version log
            // is parsed. Otherwise the USB hub revision is read from WMI and the audio firmware
            // version from a helper tool. Both paths write files into tempPath.
            Dictionary<string, string> dicDockFWVersions = new Dictionary<string, string>();
            // A null dockType becomes an empty string, so fwToolDir is the Packages folder itself.
            var fwToolDir = Path.Combine(dockFWPath, dockType ?? "");
            string fwXMLPath = string.Empty;
            string installerFile = string.Empty;
            //检查本地是否存在repository.xml
            #region 判断本地是否存在FW
            bool localFWStatus = LocalFWExist(fwToolDir, dockType, FWDownload.OperatingSystem, ref fwXMLPath, ref installerFile);
            #endregion

            // LocalFWExist set fwXMLPath and installerFile through its ref parameters, and it
            // returned true only after validation and the checksum check passed.
            if (localFWStatus)
            {
                var xdoc = App.LoadXMLFile(fwXMLPath);

                string extractTargetPath = Path.GetDirectoryName(fwXMLPath);
                string extractTargetChildPath = "";
                if (!string.IsNullOrWhiteSpace(installerFile))
                {
                    // The extraction folder is named after the installer file up to its first dot,
                    // so "pkg.v2.exe" gives a folder named "pkg". A name without a dot makes
                    // IndexOf return -1, and Substring then throws.
                    extractTargetChildPath = Path.Combine(extractTargetPath, installerFile.Substring(0, installerFile.IndexOf('.')));
                }
                else
                {
                    var fwXMLName = Path.GetFileNameWithoutExtension(fwXMLPath);
                    // Without an installer name, the XML file name up to its first underscore is
                    // used instead, so "DOCK_Win10.xml" gives "DOCK".
                    extractTargetChildPath = Path.Combine(extractTargetPath, fwXMLName.Substring(0, fwXMLName.IndexOf('_')));
                }

                // Extraction runs when the folder is missing, or when it exists but holds no .exe
                // at its top level.
                if (!Directory.Exists(extractTargetChildPath))
                {
                    ExtractFWPackage(xdoc, extractTargetPath, extractTargetChildPath);
                }
                else
                {
                    var executableFiles = Directory.GetFiles(extractTargetChildPath, "*.exe", SearchOption.TopDirectoryOnly);

                    if (executableFiles.Length == 0)
                    {
                        ExtractFWPackage(xdoc, extractTargetPath, extractTargetChildPath);
                    }
                }
                // GetDockInfoFile runs the package's version tool and returns the newest
                // *_VERSION.log. The copy made in tempPath is the one that is parsed and zipped.
                string dockInfoFile = GetDockInfoFile(xdoc, extractTargetChildPath, tempPath);

                var dockInfoFileCopy = Path.Combine(tempPath, Path.GetFileName(dockInfoFile));
                File.Copy(dockInfoFile, dockInfoFileCopy);
                dicDockFWVersions = GetDockVersonInfoFromFile(dockInfoFileCopy);

            }
            else
            {
                // This path is used when no trusted local package with a matching checksum was
                // found.
                var tempLogFile = Path.Combine(tempPath, "usb_hub_firmware.log");

                ManagementObjectCollection dockHubs;
                string[] hubHardwareinfo;
                string dockHardwareId = null;
                // The hub identifier comes from DockDetection.dicSupportedDocks, keyed by
                // App.DockType rather than by the dockType parameter. The LIKE '%...%' condition
                // matches any DeviceID containing that identifier.
                using (var dockHubInfo = new ManagementObjectSearcher("SELECT HardwareID FROM Win32_PnPEntity WHERE DeviceID LIKE '%" +
                    DockDetection.dicSupportedDocks[App.DockType].hub_identifier + "%'"))
                {
                    dockHubs = dockHubInfo.Get();
                }

                foreach (var dockOsDevice in dockHubs)
                {
                    try
                    {
                        // HardwareID is read as a string array and its first entry is used. If the
                        // cast throws, the value is read again as a single string.
                        hubHardwareinfo = (string[])dockOsDevice.GetPropertyValue("HardwareID");
                        if (hubHardwareinfo != null)
                            dockHardwareId = hubHardwareinfo[0].ToString();
                    }
                    catch (Exception)
                    {
                        dockHardwareId = (string)dockOsDevice.GetPropertyValue("HardwareID");
                    }
                    if (dockHardwareId != null)
                    {
                        // The revision is everything after "&REV_", so
                        // USB\VID_1234&PID_5678&REV_0110 gives "0110". An ID without "&REV_" gives
                        // an empty version.
                        string dockHWVersion = dockHardwareId.Contains("&REV_") ? dockHardwareId.Substring(dockHardwareId.IndexOf("&REV_") + "&REV_".Length) : ("");
                        // When several hubs match, each one overwrites this key and the log file,
                        // so the last hub's revision is what remains.
                        dicDockFWVersions["USB hub version"] = dockHWVersion;
                        File.WriteAllText(tempLogFile, "USB hub version : " + dockHWVersion);
                    }
                }
                // The helper is looked up by a relative name, so it is found in the current
                // working directory, not in App.ExePath.
                if (File.Exists("GetUSBAudioFWVersion.exe"))
                {
                    var audioLogFile = Path.Combine(tempPath, "usb_audio_firmware.log");
                    if (!string.IsNullOrEmpty(DockDetection.dicSupportedDocks[App.DockType].audio_identifier))
                    {
                        // audio_identifier may list several codecs separated by '/'. From each
                        // part, vid is the four characters after a leading "VID_" and pid is
                        // everything after "PID_", so "VID_1234&PID_ABCD" gives vid "1234" and pid
                        // "ABCD".
                        string[] strAudioInfo = DockDetection.dicSupportedDocks[App.DockType].audio_identifier.Split('/');
                        string vid = "";
                        string pid = "";
                        foreach (string strCodecInfo in strAudioInfo)
                        {
                            vid = strCodecInfo.Substring("VID_".Length, 4);
                            pid = strCodecInfo.Substring(strCodecInfo.IndexOf("PID_") + "PID_".Length);
                            // The helper receives vid, pid and the log path as space-separated
                            // arguments, and the log file is read back right after the call
                            // returns.
                            App.CallCommandLineTool("GetUSBAudioFWVersion.exe", vid + " " + pid + " " + audioLogFile, "", "");
                            string strAudioFWVer = File.ReadAllText(audioLogFile);

                            // Each codec overwrites the same key, so only the last codec's version
                            // remains. Without "FW_VERSION = " the version is empty.
                            dicDockFWVersions["Audio FW version"] = !strAudioFWVer.Contains("FW_VERSION = ") ? "" : strAudioFWVer.Substring(strAudioFWVer.IndexOf("FW_VERSION = ") + "FW_VERSION = ".Length);
                        }
                    }
                }
                else
                {
                    App.log.Error("Cannot find the file GetUSBAudioFWVersion.exe!");
                }
            }

            return dicDockFWVersions;
        }

        //Return the dock info file path
        public static string GetDockInfoFile(XmlDocument xdoc, string extractTargetPath, string logPath)
        {
            // Takes the executable from the package's Cmdline node and runs it with /v from
            // extractTargetPath. Returns the newest *_VERSION.log in that folder, or an empty
            // string when there is no Cmdline node or the tool call fails.
            string _fwVerFile = "";
            XmlNode node = xdoc.SelectSingleNode("//Cmdline");
            if (node != null)
            {
                string psCmd = node.InnerText;
                // The tool name is the Cmdline text before the first space and after the last
                // backslash, so "bin\Update.exe /s" gives "Update.exe". Cmdline text without a
                // space makes IndexOf return -1, and Substring then throws.
                string exeFile = psCmd.Substring(0, psCmd.IndexOf(' '));
                string exeName = exeFile.Substring(exeFile.LastIndexOf('\\') + 1);
                var ret = App.CallCommandLineTool(Path.Combine(extractTargetPath, exeName), "/v", "", "");

                if (ret)
                {
                    DirectoryInfo dOrigin = new DirectoryInfo(extractTargetPath);
                    // Only the top level of the folder is searched. If no version log exists,
                    // reading fileList[0] throws IndexOutOfRangeException.
                    var fileList = dOrigin.GetFiles("*_VERSION.log");
                    var latestFile = fileList[0];
                    if (fileList.Length > 1)
                    {
                        for (int idx = 1; idx < fileList.Length; idx++)
                        {
                            // The comparison is strictly greater-than, so when creation times tie,
                            // the file listed first is kept.
                            if (fileList[idx].CreationTime > latestFile.CreationTime)
                            {
                                latestFile = fileList[idx];
                            }
                        }
                    }
                    _fwVerFile = latestFile.FullName;
                }
            }

            return _fwVerFile;
        }

        //Get the dock fw version info from file
        public static Dictionary<string, string> GetDockVersonInfoFromFile(string filePath)
        {
            // Parses name:value and name=value lines into a dictionary, and a later duplicate name
            // overwrites an earlier one. Reading stops at the first blank line as well as at the
            // end of the file, because ReadLine returns an empty string for a blank line and null
            // at the end.
            Dictionary<string, string> dicDockInfo = new Dictionary<string, string>();
            //Read the file : Dock FW version
            using (StreamReader reader = new StreamReader(filePath))
            {
                string content = "";

                while (!string.IsNullOrEmpty(content = reader.ReadLine()))
                {
                    // A line containing a colon uses only the colon pattern and never falls
                    // through to the '=' pattern, even if the colon pattern fails.
                    if (content.Contains(':'))
                    {
                        // Leading characters other than letters, digits, space, dot and hyphen are
                        // skipped, then the name and the value must consist only of those
                        // characters, with nothing after the value. "* Hub FW : 1.02" gives "Hub
                        // FW" and "1.02" after Trim, while "EC:1.0 (beta)" fails because of the
                        // parentheses.
                        Match match = Regex.Match(content, @"^[^a-zA-Z 0-9\.-]*([a-zA-Z 0-9\.-]+):([a-zA-Z 0-9\.-]+)$");
                        if (match.Success)
                        {
                            string FWName = match.Groups[1].Value.Trim();
                            string FWVersion = match.Groups[2].Value.Trim();
                            dicDockInfo[FWName] = FWVersion;
                        }
                    }
                    else if (content.Contains('='))
                    {
                        Match match = Regex.Match(content, @"^[^a-zA-Z 0-9\.-]*([a-zA-Z 0-9\.-]+)=([a-zA-Z 0-9\.-]+)$");
                        if (match.Success)
                        {
                            string name = match.Groups[1].Value.Trim();
                            string FWVersion = match.Groups[2].Value.Trim();
                            dicDockInfo[name] = FWVersion;
                        }
                    }
                }
            }
            return dicDockInfo;
        }

        /// <summary>
        /// Looks in fwToolDir for &lt;dockType&gt;_&lt;OperatingSystem&gt;.xml, falling back to
        /// database.xml, and asks FWDownload for the package XML path. Returns true only when that
        /// XML exists, validates as Trusted and names an installer whose checksum matches its CRC
        /// value. fwXMLPath is reset to empty whenever the folder exists, and installerFile is set
        /// only after validation succeeds.
        /// </summary>
        public static bool LocalFWExist(string fwToolDir, string dockType, string OperatingSystem, ref string fwXMLPath, ref string installerFile)
        {
            bool status = false;
            if (Directory.Exists(fwToolDir))
            {
                // For example, dockType "40B0" with OperatingSystem "Win10" looks for
                // 40B0_Win10.xml.
                var repositoryPath = Path.Combine(fwToolDir, dockType + "_" + OperatingSystem + ".xml");
                var localDatabase = Path.Combine(fwToolDir, "database.xml");
                fwXMLPath = string.Empty;
                if (File.Exists(repositoryPath))
                {
                    int fileCount = 0;
                    fwXMLPath = FWDownload.GetFWXMLPath(repositoryPath, true, ref fileCount, dockType, fwToolDir);
                }
                else if (File.Exists(localDatabase))
                {
                    fwXMLPath = FWDownload.GetCustomizeRepoFWXMLPath(localDatabase, true, dockType, "");
                }
                if (File.Exists(fwXMLPath))
                {
                    Evritra.CertificateValidation.TrustStatus TrustStatus = new Evritra.CertificateValidation.XMLFileValidator().GetTrustStatus(fwXMLPath);
                    // Any status other than Trusted is logged and rejects the XML before it is
                    // loaded.
                    if (TrustStatus != Evritra.CertificateValidation.TrustStatus.Trusted)
                    {
                        App.log.Error("LocalFWExist(): fwXMLPath: " + TrustStatus.ToString());
                        return false;
                    }

                    var xdoc = new XmlDocument();
                    xdoc.Load(fwXMLPath);

                    var nodeFileName = xdoc.SelectSingleNode("/Package/Files/Installer/File/Name");
                    var nodeCRC = xdoc.SelectSingleNode("/Package/Files/Installer/File/CRC");
                    // A missing Name or CRC node gives an empty string, which is passed to the
                    // checksum check as it is.
                    installerFile = nodeFileName != null ? nodeFileName.InnerText : "";
                    var crcValue = nodeCRC != null ? nodeCRC.InnerText : "";
                    // Only a package whose installer matches the CRC in the XML counts as present.
                    if (FWCheck.CheckSumValue(fwXMLPath, installerFile, crcValue))
                    {
                        status = true;
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Builds the extraction command from the ExtractCommand node and runs it. Returns false
        /// when the node is missing; otherwise it returns the result of the tool call.
        /// </summary>
        public static bool ExtractFWPackage(XmlDocument xdoc, string xmlPath, string targetFullPath)
        {
            bool ret = false;
            XmlNode node = xdoc.SelectSingleNode("//ExtractCommand");
            if (node != null)
            {
                // %PACKAGEPATH% becomes the quoted target folder. "unpack.exe -o %PACKAGEPATH%"
                // with target C:\P\pkg gives the tool unpack.exe, resolved inside xmlPath, and the
                // arguments ' -o "C:\P\pkg"', which keep their leading space.
                var cmdLine = node.InnerText.Replace("%PACKAGEPATH%", "\"" + targetFullPath + "\"");
                var indSpace = cmdLine.IndexOf(' ');
                var exeName = cmdLine.Substring(0, indSpace);
                var argsLine = cmdLine.Substring(indSpace);
                ret = App.CallCommandLineTool(Path.Combine(xmlPath, exeName), argsLine, "", "");
            }

            return ret;
        }
    }
}
