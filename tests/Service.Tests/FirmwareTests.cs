/*
 * Runs the dock firmware path end to end against a package repository served over local HTTP. A
 * class fixture builds the repository once if its folder is missing, starts the server and waits
 * until the 40B0 Win11 catalog can be fetched. Before each test, the constructor gives it fresh
 * machine and device files, clears the cached OS, the network monitor and the static dock
 * detection state, writes the repository settings to the registry and deletes downloaded packages,
 * so every test starts from an undownloaded dock. Tests attach the dock, call a check, download or
 * update entry point, and then read the device file, JSON logs, registry or returned strings.
 * Dispose removes the registry keys and restores the default machine file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using DockManager;
using DockManager.Dock;
using DockManager.Firmware;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The service's firmware check, download, verification and update on the firmware repository stand-in
    /// (stubs/FirmwareRepository, served on 127.0.0.1) with the 40B0 dock of the dock stand-in at 1.0.15, and the rules
    /// the path rests on.
    /// </summary>
    public class FirmwareTests : IDisposable, IClassFixture<FirmwareTests.RepositoryServer>
    {
        /// <summary>The firmware repository stand-in served by python3 -m http.server while the class runs.</summary>
        public class RepositoryServer : IDisposable
        {
            /// <summary>
            /// Started once per test class; Dispose kills it, so no server outlives the class.
            /// </summary>
            private readonly Process server;

            public RepositoryServer()
            {
                Machine.Init();
                // .ci/run makes the packages and their test certificates fresh; a first run without them makes them.
                if (!Directory.Exists(Www))
                    Process.Start("bash", Path.Combine(Machine.Root, "stubs", "FirmwareRepository", "make-repository.sh") + " --trust").WaitForExit();
                // The port is recovered by formatting Online with an empty folder and parsing it
                // as a URI, so FW_REPO_PORT drives both the server and every URL the tests write.
                // Binding only to loopback keeps the server local, and redirecting stderr keeps
                // http.server's request log out of the test output.
                server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {new Uri(string.Format(Online, "")).Port} --bind 127.0.0.1 --directory \"{Www}\"") { UseShellExecute = false, RedirectStandardError = true });
                // Blocks until the good folder's catalog answers, so the first test does not race
                // the server's startup.
                Machine.WaitUntil(() => FWDownload.BrowseNetwork(string.Format(Online, "good") + Type + "_Win11.xml"));
            }

            public void Dispose() => server.Kill();
        }

        /// <summary>
        /// DockId must match the dock entry in the sample device file, because DockVersion and the
        /// JSON log checks look the dock up by this key.
        /// </summary>
        private const string Type = "40B0", DockId = "US2M0A1B2C";
        private static readonly string Www = Path.Combine(Machine.Root, "stubs", "FirmwareRepository", "bin", "www");
        /// <summary>
        /// {0} picks a repository folder under the served root, such as good, badsha, unsigned or
        /// untrusted, in front of the catalog path.
        /// </summary>
        private static readonly string Online = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("FW_REPO_PORT") ?? "8707") + "/{0}/download.evritra.com/catalog/";
        /// <summary>
        /// Downloaded packages land here; the constructor deletes it so that each test downloads
        /// again.
        /// </summary>
        private static readonly string Packages = Path.Combine(Logger.GetFilePath(), "Evritra", "DockManager", "Packages", Type);
        private readonly string machine = Path.Combine(Machine.Dir, "fw-machine.json");
        private readonly string devices = Path.Combine(Machine.Dir, "fw-devices.json");

        public FirmwareTests()
        {
            // Each test works on these two files under Machine.Dir; DockVersion reads the device
            // file and VersionToolAnswers edits the machine file.
            Machine.UseSamples(machine, devices);
            // The OS (Win11 in the sample machine) is read once; a test on a machine file without one may have read it.
            typeof(FWDownload).GetField("OS_int", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
            // Default for every test: the good folder, with AskBeforeFirmwareUpdate set to NO;
            // tests that need another form call Settings again.
            Settings("good", "NO");
            // A network monitor left by an earlier start would run a firmware check of its own.
            DockManagerApplication._networkMonitor?.StopMonitoring();
            DockManagerApplication._networkMonitor = null;
            // ActiveDockDevice and dicVID_PID are static and shared by all tests in the process,
            // so both are cleared to make DetectDock in Attach start from nothing.
            DockDetection.ActiveDockDevice = null;
            DockDetection.dicVID_PID.Clear();
            if (Directory.Exists(Packages))
                Directory.Delete(Packages, true);
        }

        public void Dispose()
        {
            DockDetection.ActiveDockDevice = null;
            DockDetection.dicVID_PID.Clear();
            // Later test classes expect machine.json, so WMI_REPOSITORY is pointed back at it.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Machine.Dir, "machine.json"));
            // Passing false makes a missing key a no-op instead of an exception.
            Registry.LocalMachine.DeleteSubKeyTree(Constants.GeneralUserRegistry, false);
            Registry.LocalMachine.DeleteSubKeyTree(Machine.PolicyKey, false);
        }

        /// <summary>The repository form (a folder of the stand-in, or a location as given) and whether to update without asking.</summary>
        private static void Settings(string repository, string askBeforeUpdate)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Constants.GeneralUserRegistry))
            {
                // Any value containing ":" is used as given, such as a full URL. "custom" becomes
                // the local folder Www/custom. Any other word becomes a folder under Online; for
                // example, "badsha" yields Online with {0} = badsha.
                key.SetValue(Constants.RepositoryLocation, repository.Contains(":") ? repository : repository == "custom" ? Path.Combine(Www, "custom") : string.Format(Online, repository));
                key.SetValue(Constants.AskBeforeFirmwareUpdate, askBeforeUpdate);
                key.SetValue("UpdateWithoutDisconnect", Type);
            }
        }

        /// <summary>
        /// Reads the dock's FWVersion straight from the device file, which is how tests see whether
        /// the update tool changed the dock. First throws if no dock has DockId.
        /// </summary>
        private string DockVersion() => (string)JObject.Parse(File.ReadAllText(devices))["docks"].First(d => (string)d["DockId"] == DockId)["FWVersion"];

        /// <summary>Attaches the sample's 40B0 dock as the service does (DetectDock, RefreshActiveDock in the background).</summary>
        private static void Attach()
        {
            DockDetection.DetectDock();
            Assert.NotNull(DockDetection.ActiveDockDevice);
            // The wait ends only when two DockDeviceDisplayPort instances exist and the available
            // version from the repository has reached 1.0.22. Asserting earlier would race the
            // background refresh.
            Machine.WaitUntil(() => new ManagementObjectSearcher(new ManagementScope(@"\\.\root\Evritra\Dock_Manager"), new ObjectQuery("SELECT * FROM DockDeviceDisplayPort")).Get().Count == 2
                && DockDetection.ActiveDockDevice.dockDevice.AvailableFWVersion == "1.0.22");
        }

        [Fact]
        public void SchedulerCheckUpdatesAnOlderDockAndRecordsIt()
        {
            Attach();
            // Precondition: the dock starts older than the 1.0.22 package.
            Assert.Equal("1.0.15", DockDetection.ActiveDockDevice.dockDevice.FWVersion);

            // Runs synchronously; the assertions below read its results straight away.
            DockDetection.FirmwareCheckFromTaskScheduler();

            Assert.Equal("1.0.22", DockVersion());
            Assert.Equal("1.0.22", DockDetection.ActiveDockDevice.dockDevice.FWVersion);
            // Last takes the newest entry of the update log array, the one this update wrote.
            var update = JArray.Parse(File.ReadAllText(DockManagerProvider.DockManager.FULL_PATH)).Last;
            // Expected values are paired with the property names by position.
            Assert.Equal(new[] { DockId, "1.0.15", "1.0.22", "Pass", "0 (Firmware update successful)" },
                new[] { "DockId", "OldVersion", "NewVersion", "UpdateStatus", "ErrorCode" }.Select(p => (string)update[p]));
            var info = JArray.Parse(File.ReadAllText(DockManagerProvider.DockInfo.FULL_PATH)).Single(d => (string)d["DockId"] == DockId);
            // The dock info file and the update log must carry the same date for this update.
            Assert.Equal((string)update["FWUpdateDate"], (string)info["LastUpdateOn"]);
            var history = JArray.Parse(File.ReadAllText(CDockIdentifierHelper.FULL_PATH)).Single(d => (string)d["DockIdentifier"] == DockId);
            Assert.Equal("1.0.22", (string)history["FirmwareVersion"]);
        }

        [Fact]
        public void WindowCheckTellsTheWindowWithoutUpdating()
        {
            // Receiving starts before Attach, so no message sent during detection or the check is
            // missed.
            var channel = Machine.Receive(new MemoryMappedFileHelper(Machine.ServiceChannelFile));
            Attach();

            DockDetection.OnlyFirmwareCheck();

            // Waits for a firmware-state command whose message is "0"; a version still at 1.0.15
            // afterwards shows that no update ran.
            Machine.WaitUntil(() => channel.Any(m => m.code == (int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState && m.message == "0"));
            Assert.Equal("1.0.15", DockVersion());
        }

        [Fact]
        public void WindowUpdateUpdatesTheDock()
        {
            // AskBeforeFirmwareUpdate YES for this test.
            Settings("good", "YES");
            Attach();

            DockDetection.FirmwareUpdate();

            Assert.Equal("1.0.22", DockVersion());
        }

        /// <summary>Download (DownloadFWAsync) and check (ExecuteFWUpdateTool) for each repository form.</summary>
        [Theory]
        [InlineData("custom", true, "1.0.22|update", true)]
        [InlineData("badsha", true, "", false)]     // the installer's SHA-256 is not the package's: rejected, deleted
        [InlineData("unsigned", false, "", false)]  // package XML without signature: refused before its files
        [InlineData("untrusted", false, "", false)] // package XML and installer signed under an untrusted root: refused before its files
        [InlineData("http://127.0.0.1:9/download.evritra.com/catalog/", false, "", false)] // unreachable
        public void RepositoryFormsAreDownloadedAndVerified(string repository, bool downloaded, string check, bool installerKept)
        {
            Attach();
            Settings(repository, "YES");

            // Result blocks on the asynchronous download and returns whether it succeeded.
            Assert.Equal(downloaded, FWDownload.DownloadFWAsync(Type).Result);
            // A verified, applicable package gives "version|update", for example "1.0.22|update"
            // for the 1.0.15 dock; every rejected form gives "".
            Assert.Equal(check, new FWUpdate().ExecuteFWUpdateTool(Type, 1, "1.0.15", true));
            // Only the custom form keeps the installer. For badsha, the file was downloaded but
            // fails its hash, so it is deleted.
            Assert.Equal(installerKept, File.Exists(Path.Combine(Packages, "40B0_fw_1022", "40B0_fw_1022.exe")));
        }

        /// <summary>The version tool's answers on a downloaded package.</summary>
        [Theory]
        [InlineData("1.0.22", true, "1.0.22|noupdate")]  // current dock
        [InlineData("1.0.15", false, "1.0.22|noupdate")] // the detection command finds no dock: the package does not apply
        [InlineData(null, true, "nofwuinstaller")]       // the package's tool is missing
        public void VersionToolAnswers(string dockVersion, bool attached, string expected)
        {
            Attach();
            // Every row needs a downloaded package before the tool is asked.
            Assert.True(FWDownload.DownloadFWAsync(Type).Result);
            string xml = Path.Combine(Packages, "40B0_fw_1022", "40B0_fw_1022.xml");
            // A null dockVersion deletes the package's tool folder, giving "nofwuinstaller".
            if (dockVersion == null)
                Directory.Delete(Path.Combine(Packages, "40B0_fw_1022", "40B0_fw_1022"), true);
            if (!attached)
                Machine.EditFile(machine, text => text.Replace(@"PID_310D\\1S40B0000US2M0A1B2C", "PID_310D\\\\gone"));

            // A null dockVersion falls back to 1.0.15 so only the missing tool changes the answer.
            Assert.Equal(expected, FWCheck.ExecuteFirmwareVersionTool(ReadXML.GetFirmwareXMLData(xml, Type), Type, xml, 1, dockVersion ?? "1.0.15", true));
        }

        [Fact]
        public void PackageXmlSignedUnderAnUntrustedRootIsRefused()
        {
            // Reads the untrusted package XML straight from the served folder, without downloading
            // it.
            string xml = Path.Combine(Www, "untrusted", "download.evritra.com", "dock", "40B0_fw_1022", "40B0_fw_1022.xml");

            Assert.Equal("", FWCheck.ExecuteFirmwareVersionTool(ReadXML.GetFirmwareXMLData(xml, Type), Type, xml, 1, "1.0.15", true));
        }

        /// <summary>The package XML's certificate counts only when it chains to a trusted root.</summary>
        [Theory]
        [InlineData("good", true)]
        [InlineData("untrusted", false)]
        public void PackageCertificateMustChainToATrustedRoot(string form, bool valid)
        {
            var xml = new System.Xml.XmlDocument();
            xml.Load(Path.Combine(Www, form, "download.evritra.com", "dock", "40B0_fw_1022", "40B0_fw_1022.xml"));

            // Only the first X509Certificate element's text is checked.
            Assert.Equal(valid, DockManager.Certificate.CertificateStruct.CheckFrimwareXMLIsValid(xml.GetElementsByTagName("X509Certificate")[0].InnerText));
        }

        [Fact]
        public void NetworkCheckReportsAReachableRepository()
        {
            // Uses CheckNetwork.BrowseNetwork, while the fixture waits with
            // FWDownload.BrowseNetwork on the same URL.
            Assert.True(CheckNetwork.BrowseNetwork(string.Format(Online, "good") + Type + "_Win11.xml"));
        }

        [Theory]
        [InlineData("1.0.15", "1.0.22", -1)]
        [InlineData("V1.0.22", "1.0.22", 0)]
        [InlineData("1.1.00", "1.0.22", 1)]
        [InlineData("1.0", "1.0.22", -2)]
        public void CompareFWVersion(string dock, string package, int expected)
        {
            // Per the rows: -1 means the dock is older, 0 means equal (a leading V is ignored), 1
            // means the dock is newer, and -2 is given for "1.0", which has fewer parts.
            Assert.Equal(expected, FWCheck.CompareFWVersion(dock, package));
        }

        [Theory]
        [InlineData("firmware", true)]
        [InlineData("tampered", false)]
        [InlineData(null, false)]
        public void CheckSumValueComparesSha256(string content, bool expected)
        {
            string dir = Directory.CreateDirectory(Path.Combine(Machine.Dir, "sum")).FullName;
            // File.Delete ignores a missing file, so the null row leaves no fw.bin at all.
            File.Delete(Path.Combine(dir, "fw.bin"));
            if (content != null)
                File.WriteAllText(Path.Combine(dir, "fw.bin"), content);

            // The package lists the SHA-256 of "firmware" (the case of its hex digits does not matter).
            Assert.Equal(expected, FWCheck.CheckSumValue(Path.Combine(dir, "pkg.xml"), "fw.bin", Sha256("firmware").ToUpper()));
        }

        /// <summary>
        /// Lower-case hex; the test upper-cases it to show the comparison ignores case.
        /// </summary>
        private static string Sha256(string text) =>
            string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));

        [Fact]
        public void CatalogGivesTheNewestDownloadedFirmwarePackage()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Machine.Dir, "catalog")).FullName;
            foreach (var (name, version) in new[] { ("a_fw", "1.0.12"), ("b_fw", "1.0.30"), ("c_fw", "1.0.22") })
            {
                Directory.CreateDirectory(Path.Combine(dir, name));
                // b_fw gets a folder but no XML.
                if (name != "b_fw") // the newest is listed but not downloaded
                    File.WriteAllText(Path.Combine(dir, name, name + ".xml"), $"<Package version=\"{version}\" />");
            }
            File.WriteAllText(Path.Combine(dir, "40B0_Win11.xml"), "<packages>"
                + "<package><location>http://h/a_fw.xml</location><category>Product Firmware</category></package>"
                + "<package><location>http://h/b_fw.xml</location><category>Advanced Firmware</category></package>"
                + "<package><location>http://h/c_fw.xml</location><category>Advanced Firmware</category></package>"
                + "<package><location>http://h/a_fw.xml</location><category>Audio</category></package></packages>");

            // Single expects exactly one row. Audio is dropped by category, b_fw because its XML
            // is absent, and a_fw (1.0.12) loses to c_fw (1.0.22).
            DataRow row = ReadXML.GetMachineXMLDATA(Path.Combine(dir, "40B0_Win11.xml"), Type).Tables[0].Rows.Cast<DataRow>().Single();

            // Columns: location, file name, local path under the catalog folder, category.
            Assert.Equal(new[] { "http://h/c_fw.xml", "c_fw.xml", Path.Combine(dir, "c_fw", "c_fw.xml"), "Advanced Firmware" }, row.ItemArray);
        }

        [Fact]
        public void DatabaseGivesTheNewestFirmwareOfTheTypeAndOs()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Machine.Dir, "database")).FullName;
            string Package(string description, string version, string mtm, string os) =>
                $"<Package description=\"{description}\"><Version>{version}</Version><FileName>p{version}.xml</FileName><LocalPath>\\p{version}\\p{version}.xml</LocalPath>"
                + $"<SystemCompatibility><System mtm=\"{mtm}\" os=\"{os}\" /></SystemCompatibility></Package>";
            File.WriteAllText(Path.Combine(dir, "database.xml"), "<Database>"
                + Package("Dock Firmware for 40B0", "1.0.12", Type, "Windows 11")
                + Package("Dock FW update", "1.0.20", Type, "Windows 11")
                + Package("Dock Firmware", "1.0.40", "40AF", "Windows 11")      // another dock
                + Package("Dock Firmware for 40B0", "1.0.41", Type, "Windows 10") // another OS
                + Package("Dock Audio Driver", "9.0.00", Type, "Windows 11")      // not firmware
                + "</Database>");

            // Only 1.0.20 remains. 1.0.12 is older, 1.0.40 is for 40AF, 1.0.41 is for Windows 10,
            // and the audio driver is not firmware. The description "Dock FW update" still counts
            // as firmware.
            DataRow row = ReadXML.GetDatabaseXMLData(Path.Combine(dir, "database.xml"), Type).Tables[0].Rows.Cast<DataRow>().Single();

            // The local path joins the database folder with LocalPath from the XML.
            Assert.Equal(new[] { "\\p1.0.20\\p1.0.20.xml", "p1.0.20.xml", Path.Combine(dir, "p1.0.20", "p1.0.20.xml"), "Dock FW update" }, row.ItemArray);
        }


        [Theory]
        [InlineData(null, true)]                     // no policy: every version
        [InlineData("40B0:1.0.20,1.0.22", true)]
        [InlineData("40AF:1.0.00;40b0：v1.0.22，1.0.30", true)] // full-width separators, case and a leading v
        [InlineData("40B0:1.0.20", false)]
        [InlineData("40B0", false)]                  // the type without versions: none
        [InlineData("40AF:1.0.00", true)]            // another type only
        public void FirmwareWhitelistPolicy(string policy, bool allowed)
        {
            // Cleared first so the null row really runs with no policy.
            Registry.LocalMachine.DeleteSubKeyTree(Machine.PolicyKey, false);
            if (policy != null)
                Machine.SetRegistry(Machine.PolicyKey, "FWWhitelist", policy);

            // InFWWhitelist is private static, so it is reached by reflection.
            var inWhitelist = typeof(DockDetection).GetMethod("InFWWhitelist", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(allowed, inWhitelist.Invoke(null, new object[] { Type, "1.0.22" }));
        }

        [Fact]
        public void ReadmeReturnCodesOfTheUpdate()
        {
            string readme = Path.Combine(Machine.Dir, "readme.txt");
            File.WriteAllLines(readme, new[] {
                "Dock firmware", "",
                "Return codes of the version check before an update:", "0: version shown", "1: No dock", "",
                "Return codes of the firmware update:", "0: Firmware update successful", "0x1A: Reboot needed", "5: Error: retry later", "Note: see the guide" });

            // Only the section after the firmware update heading is read; the version check codes
            // and the Note line are left out, and "Error: retry later" is cut at its colon.
            Assert.Equal(new Dictionary<string, string> { { "0", "Firmware update successful" }, { "0x1A", "Reboot needed" }, { "5", "Error" } },
                FWDownload.GetReturnCodeDescription(readme));
        }
    }
}
