/*
 * Finds, downloads, verifies and unpacks dock firmware packages, and reads version and return-code
 * data from them. DownloadFWAsync drives the flow: GetLocalDatabaseFilePath picks the repository
 * index and its local copy, the index is downloaded, GetFWXMLPath or GetCustomizeRepoFWXMLPath
 * picks the newest package XML, and each listed file that is new or whose CRC differs is fetched
 * through DownloadFileAsync before ExtractFWPackage runs the signed installer. Progress and status
 * go to another process as MemoryMappedFileHelper messages. All state is static and shared: the
 * cancel token, the progress fields and the cached OS, readme path and return-code table, so
 * concurrent calls see and change the same values.
 */
using DockManager;
using DockManager.Dock;
using DockManager.FileHandlerRegistry;
using DockManager.Firmware;
using Evritra.CertificateValidation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using Utils;

namespace DockManager.Firmware
{
    /// <summary>
    /// Holds only static members, so it works as a module with no per-instance state.
    /// </summary>
    public class FWDownload
    {
        private static string repo_path;
        private static string local_path;
        /// <summary>
        /// local_exePath Folder
        /// </summary>
        private static string local_exePath;
        private static bool isPrivate;
        /// <summary>
        /// Shared by every download. Cancelling it stops new DownloadFileAsync calls from starting,
        /// aborts running ones through the registration made there, and mutes progress messages.
        /// Nothing here replaces it, so once cancelled it stays cancelled.
        /// </summary>
        public static CancellationTokenSource cancel_token = new CancellationTokenSource();
        private static int isExecuteFWCheck;
        private static string fwxml = string.Empty;
        private static string machine_type;
        private static string CRC;
        private static string firmwareXML = string.Empty;
        /// <summary>
        /// -1 means the OS has not been queried yet; the OperatingSystem getter replaces it with
        /// the result of IsWin10OrWin11, which is 0, 1 or 2.
        /// </summary>
        private static int OS_int = -1;
        private static string OS = string.Empty;
       

        /// <summary>
        /// Win10 or Win11
        /// </summary>
        public static string OperatingSystem
        {
            get
            {
                // The WMI query runs only once. A result of 0 (neither Windows 10 nor 11) is
                // cached too, which leaves OS empty for the rest of the process.
                if (OS_int == -1)
                {
                    OS_int = IsWin10OrWin11();
                    switch (OS_int)
                    {
                        case 1:
                            OS = "Win10";
                            break;
                        case 2:
                            OS = "Win11";
                            break;
                        default:
                            break;
                    }
                }
                // Callers build repository file names and the os filter from this string; an empty
                // value gives names such as 40AY_.xml and matches no System entry with a non-empty
                // os.
                return OS;
            }
        }

        private static string localReadmeFile = "";
        public static string LocalReadmeFile
        {
            get
            {
                // Resolved lazily: the Readme file name from the active dock's package XML is
                // joined to that XML's folder. If the XML does not exist the empty value is kept,
                // so the lookup is tried again on the next read. DownloadFWAsync also sets the
                // value directly when it meets a Readme entry.
                if (string.IsNullOrEmpty(localReadmeFile))
                {
                    // Requires an active dock, since ActiveDockDevice is dereferenced here.
                    string dockFWXml = GetLocalFWXmlPath(DockDetection.ActiveDockDevice.dockDevice.MachineType);
                    if (File.Exists(dockFWXml))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(dockFWXml);
                        // If the XML has no Readme file name, SelectSingleNode returns null and
                        // reading InnerText throws.
                        var readmeElement = doc.SelectSingleNode("/Package/Files/Readme/File/Name");
                        localReadmeFile = Path.Combine(Path.GetDirectoryName(dockFWXml), readmeElement.InnerText);
                    }
                }
                return localReadmeFile;
            }
            set
            {
                localReadmeFile = value;
            }
        }

        private static Dictionary<string, string> dicRCdesc = null;
        public static Dictionary<string, string> DicReturnCodeDesc
        {
            get
            {
                // Built on first read from the readme. An empty dictionary, returned when no
                // readme exists, is cached as well, so a readme that appears later is only used
                // after DownloadFWAsync or the setter replaces the cache.
                if (dicRCdesc == null)
                {
                    dicRCdesc = FWDownload.GetReturnCodeDescription(LocalReadmeFile);
                }
                return dicRCdesc;
            }
            set
            {
                dicRCdesc = value;
            }
        }

        private static DataSet dsDB = new DataSet();

        private static DataSet dsFW = new DataSet();
        private static DataTable dtfw = new DataTable();
        /// <summary>
        /// Set by DownloadFileAsync and DownloadFWAsync and cleared by the completion handlers;
        /// while it is false the progress handlers send and log nothing.
        /// </summary>
        public static bool enableDownloadProgress = false;
        /// <summary>
        /// Name of the installer file of the package being fetched; DownloadFileAsync attaches the
        /// status-sending handlers only to URLs that contain it.
        /// </summary>
        public static string FWDownloadinstallerName = "";
        /// <summary>
        /// Last percentage reported, shared by both progress handlers; reset to 0 when a download
        /// completes and around each installer download.
        /// </summary>
        public static int downloadProgress = 0;
        public static  readonly CancellationTokenSource s_cts = new CancellationTokenSource();

        /// <summary>
        /// Returns a new, empty table with the three string columns Location, FileName and
        /// LocalPath; each call returns a separate instance.
        /// </summary>
        public static DataTable DTFrimwware()
        {
            DataTable FWTable = new DataTable();
            FWTable.Columns.Add("Location", typeof(string));
            FWTable.Columns.Add("FileName", typeof(string));
            FWTable.Columns.Add("LocalPath", typeof(string));
            return FWTable;
        }

        public static void ExtractFWPackage(string FWXmlPath, string extractCommand = "")
        {
            try
            {
                // Runs the package's self-extracting installer with the arguments from the XML's
                // ExtractCommand, after checking the installer's signature. The command is split
                // at its first space: the part before it is the installer file name, resolved in
                // the XML's folder, and the rest is the command line. For example "setup.exe /S
                // /D=x" runs setup.exe from the XML folder with "/S /D=x". Every failure is logged
                // and swallowed, so callers get no result.
                if (string.IsNullOrWhiteSpace(extractCommand))
                {
                    extractCommand = ReadXML.GetExtractCommand(FWXmlPath);
                }

                // No command means nothing to extract, so the method returns without logging.
                if (string.IsNullOrWhiteSpace(extractCommand))
                {
                    return;
                }

                // A command with no space gives index -1, and Substring(0, -1) throws; the outer
                // catch logs it.
                int index = extractCommand.IndexOf(' ');
                string installerName = extractCommand.Substring(0, index);
                string packageInstallerPath = Path.Combine(Path.GetDirectoryName(FWXmlPath), installerName);
                string extractCommandLine = extractCommand.Substring(index + 1);

                if (File.Exists(packageInstallerPath))
                {
                    Logger.ProcessLogs("ExtractFWPackage()", extractCommandLine);
                    Logger.ProcessLogs("ExtractFWPackage()", packageInstallerPath);

                    // An installer that is not Trusted is left on disk and not run, with no log
                    // entry.
                    if (FileValidator.GetTrustStatus(packageInstallerPath) != TrustStatus.Trusted)
                    {
                        return;
                    }

                    try
                    {
                        Logger.InfoLogs("ExtractFWPackage()", "GetProcessInfo.ProccessFirmware");
                        GetProcessInfo.ProccessFirmware(packageInstallerPath, extractCommandLine, Constants.WaitingTime2Minutes, "ExtractFWPackage()");
                        // Force-kills any process whose image name is the installer's base name
                        // plus .tmp, for example setup.tmp for setup.exe. taskkill is started and
                        // not waited for, so the kill may finish after this method returns.
                        string ProcessName = Path.GetFileNameWithoutExtension(packageInstallerPath) + ".tmp";
                        Logger.InfoLogs("ExtractFWPackage()", @"taskkill：/F /IM " + ProcessName);
                        Process.Start(@"taskkill", "/F /IM \"" + ProcessName + "\"");
                        Logger.ProcessLogs("ExtractFWPackage()", "File successfully extracted.");
                    }
                    catch (Exception ex)
                    {
                        // A failure to run the installer or taskkill is logged at info level only.
                        Logger.InfoLogs("ExtractFWPackage()", "taskkill Exception:" + ex.Message);
                    }
                }
                else
                    Logger.ErrorLogs("ExtractFWPackage()", "No file to extract.");
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs("ExtractFWPackage()", "Unable to extract firmware. \nException: " + ex.ToString());
            }
        } // ExtractFWPackage

        private static void wc_completed(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // Completion handler for the installer download: it resets the progress state and,
                // on success, sends a final "100" status. On cancel or error nothing is sent here;
                // DownloadFileAsync's catch sends "0" in that case.
                if (DockManager.Dock.DockDetection.ActiveDockDevice == null) return;

                if (!enableDownloadProgress)
                    return;

                // Reset so the next download starts its 10 percent steps from 0.
                enableDownloadProgress = false;
                downloadProgress = 0;
                if (!e.Cancelled && e.Error == null)
                {
                    WebClient wbClient = sender as WebClient;
                    Logger.InfoLogs("wc_completed()", "webClient.BaseAddress = " + wbClient.BaseAddress);
                    // The second argument is the length of the payload string, as in the progress
                    // handler: 3 for "100".
                    MemoryMappedFileHelper.Instance.SendData((int)FirmewareInfoType.Msg_DockFirmwareUploadStatus, 3, "100");
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs("DownloadFileAsync()", "Unable to download file.\nException: " + ex.ToString());
                // The exception is rethrown out of the event handler after logging.
                throw;
            }
        }

        private static void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Forwards installer download progress to the other process in steps of at least 10
            // percent, sending the percentage as text with its length.
            if (DockManager.Dock.DockDetection.ActiveDockDevice == null) return;

            string val = e.ProgressPercentage + "%";

            // we will only refresh UI every 10% progress
            if ((e.ProgressPercentage - downloadProgress) < 10)
                return;

            // downloadProgress holds the last percentage sent. For example, after 10 was sent,
            // reports of 15 and 19 are dropped and 21 is sent and stored; from 0, the first report
            // sent is 10 or higher.
            downloadProgress = e.ProgressPercentage;

            double bytesReceived = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            string received = "Downloaded: " + bytesReceived.ToString() + " /" + totalBytes.ToString();

            string percentComplete = e.ProgressPercentage.ToString();
            string file = Path.GetFileName(e.UserState.ToString());

            if (enableDownloadProgress)
            {
                // Progress is sent only while reporting is on and the shared token is not
                // cancelled; the length argument is the digit count, e.g. 2 for "45".
                if (!cancel_token.Token.IsCancellationRequested)
                    MemoryMappedFileHelper.Instance.SendData((int)FirmewareInfoType.Msg_DockFirmwareUploadStatus, percentComplete.Length, percentComplete);
            }
        }

        private static void wc_completed_noSendMessage(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // Same state reset as wc_completed, used for downloads other than the installer;
                // it only logs and sends nothing to the other process.
                if (DockManager.Dock.DockDetection.ActiveDockDevice == null) return;

                if (!enableDownloadProgress)
                    return;

                enableDownloadProgress = false;
                downloadProgress = 0;
                if (!e.Cancelled && e.Error == null)
                {
                    WebClient wbClient = sender as WebClient;
                    Logger.InfoLogs("wc_completed_noSendMessage()", "webClient.BaseAddress = " + wbClient.BaseAddress);
                    Logger.InfoLogs("wc_completed_noSendMessage()", "Download completed.");
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs("DownloadFileAsync()", "Unable to download file.\nException: " + ex.ToString());
                throw;
            }
        }

        private static void wc_DownloadProgressChanged_noSendMessage(object sender, DownloadProgressChangedEventArgs e)
        {
            // Same 10 percent throttle as wc_DownloadProgressChanged, sharing the downloadProgress
            // field, but it only writes the level to the log.
            if (DockManager.Dock.DockDetection.ActiveDockDevice == null) return;

            string val = e.ProgressPercentage + "%";

            // we will only refresh UI every 10% progress
            if ((e.ProgressPercentage - downloadProgress) < 10)
                return;

            downloadProgress = e.ProgressPercentage;

            double bytesReceived = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            string received = "Downloaded: " + bytesReceived.ToString() + " /" + totalBytes.ToString();

            string percentComplete = e.ProgressPercentage.ToString();

            if (enableDownloadProgress)
            {
                if (!cancel_token.Token.IsCancellationRequested)
                    Logger.InfoLogs("wc_DownloadProgressChanged__noSendMessage()", String.Format("Download Progress {0}.", downloadProgress));
            }
        }

        /// <summary>
        /// DownloadFileAsync
        /// </summary>
        public static async Task<bool> DownloadFileAsync(string repo_loc, string localPath)
        {
            // Downloads one URL to a local file, creating the target folder first, and returns
            // true only if the transfer finished without an exception. If the token is already
            // cancelled nothing is tried and false is returned. On any failure, including
            // cancellation during the transfer, a "0" status is sent and false is returned.
            bool ret = false;
            // Set here so the check below normally passes and handlers are attached; the
            // completion handlers turn it off again.
            enableDownloadProgress = true;

            try
            {
                if (!cancel_token.Token.IsCancellationRequested)
                {
                    using (WebClient webClient = new WebClient())
                    {
                        if (enableDownloadProgress)
                        {
                            Logger.InfoLogs("DownloadFileAsync()", "Downloading file from " + repo_loc + " to " + localPath
                                + ",and fwInsterFileName:" + FWDownloadinstallerName);

                            // A case-sensitive substring test on the URL picks the handlers: the
                            // installer gets status messages, every other file only log lines.
                            // With an empty installer name every file uses the log-only handlers.
                            if (!String.IsNullOrWhiteSpace(FWDownloadinstallerName) && repo_loc.IndexOf(FWDownloadinstallerName) >= 0)
                            {
                                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_completed);
                                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                            }
                            else
                            {
                                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_completed_noSendMessage);
                                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged_noSendMessage);
                            }
                        }

                        // set user header because some FW may not be downloaded from browser without user agent
                        webClient.Headers.Add("User-Agent: BrowseAndDownload");

                        // The registration on the shared static token is released with this
                        // WebClient. Cancelling that token aborts every download in progress.
                        using CancellationTokenRegistration cancelRegistration = cancel_token.Token.Register(webClient.CancelAsync);

                        // ServicePointManager settings are process-wide, so from here on every
                        // request in the process uses only TLS 1.2.
                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        string destFolder = Path.GetDirectoryName(localPath);
                        if (!Directory.Exists(destFolder))
                        {
                            Directory.CreateDirectory(destFolder);
                        }

                        // The await throws on HTTP errors and when CancelAsync cancels the
                        // transfer, which sends control to the catch below.
                        await webClient.DownloadFileTaskAsync(new Uri(repo_loc), localPath);
                    }
                    // Reached only after the await, so true means the file was written completely.
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                // The status is reset to "0" on any failure, even for files that are not the
                // installer.
                string percentComplete = "0";
                MemoryMappedFileHelper.Instance.SendData((int)FirmewareInfoType.Msg_DockFirmwareUploadStatus, percentComplete.Length, percentComplete);
                Logger.ErrorLogs("DownloadFileAsync()", "Unable to download firmware package.\nException: " + ex.ToString());
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Browse internet
        /// </summary>
        public static bool BrowseNetwork(string repoLoc)
        {
            // Checks that a URL can be opened, first with the configured proxy if there is one
            // and, if that fails, once more with the system proxy. Only the response stream is
            // opened; nothing is read. If the second attempt also fails it logs, sends the
            // Msg_DockEnterWithoutFirmwvareEnd message and returns false.
            bool result = false;

            try
            {
                Logger.ProcessLogs("BrowseNetwork()", repoLoc);
                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers.Add("User-Agent: BrowseAndDownload");

                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    string proxySettings;
                    SecureString secureString;
                    // The settings string is split on ';': two parts give host and port, three add
                    // a user name whose password is the SecureString, and any other count leaves
                    // the default proxy as it was. A non-numeric port makes int.Parse throw, which
                    // the outer catch turns into false.
                    bool bProxySettingsConfigured = FileHandlerRegistry.FileHandlerRegistry.GetProxySettings(out proxySettings, out secureString);
                    if (bProxySettingsConfigured)
                    {
                        Logger.InfoLogs("BrowseNetwork()", "proxy settings configured: " + bProxySettingsConfigured.ToString());
                        string[] proxyDetails = proxySettings.Trim().Split(';');
                        if (proxyDetails.Length == 2)
                        {
                            // WebRequest.DefaultWebProxy is process-wide, so this proxy stays in
                            // force for later requests as well.
                            WebRequest.DefaultWebProxy = new WebProxy(proxyDetails[0], int.Parse(proxyDetails[1]));
                        }
                        else if (proxyDetails.Length == 3)
                        {
                            WebRequest.DefaultWebProxy = new WebProxy(proxyDetails[0], int.Parse(proxyDetails[1]));
                            WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(proxyDetails[2], secureString);
                        }
                    }

                    try
                    {
                        using (Stream stream = webClient.OpenRead(repoLoc))
                        {
                            result = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorLogs("BrowseNetwork()", "Exception: " + ex.ToString());
                        // The fallback also replaces the process-wide proxy, so later downloads
                        // use the system proxy too.
                        WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                        using (Stream stream = webClient.OpenRead(repoLoc))
                        {
                            result = true;                           
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                Logger.ErrorLogs("BrowseNetwork()", repoLoc);
                Logger.ErrorLogs("BrowseNetwork()", "Exception: " + ex.ToString());

                MemoryMappedFileHelper.Instance.SendData((int)FirmewareInfoType.Msg_DockEnterWithoutFirmwvareEnd, 0, "");
            }

            return result;
        }

        // Update path of local database
        public static async Task<bool> DownloadFWAsync(string machineType)
        {
            // Full download pass for one machine type: fetch the repository index, choose the
            // newest package XML, fetch it, check its certificate, fetch each listed file that is
            // new or whose CRC no longer matches, verify each downloaded .exe and extract the
            // installer. Returns true on success, and also when the installer was unchanged and an
            // extracted .exe already exists; false on any failed step, with exceptions logged.
            bool result = false;
            if (DockManager.Dock.DockDetection.ActiveDockDevice == null) return false;

            try
            {
                // This local hides the static repo_path and is filled through ref, while
                // local_path here is the static field.
                string repo_path = string.Empty;
                local_path = GetLocalDatabaseFilePath(machineType, ref repo_path);
                // The reachability probe runs only for the default download host; other
                // repositories go straight to the download. With no repository configured both
                // paths are empty and the download fails, so false is returned.
                if (repo_path.Contains("download.evritra.com") && !BrowseNetwork(repo_path))
                {
                    Logger.ErrorLogs("DownloadFWAsync()", "Network not found. Please check your internet connection.");
                    return false;
                }
                result = await DownloadFileAsync(repo_path, local_path);
                // A failed index download ends the pass; DownloadFileAsync has already sent a "0"
                // status.
                if (!result)
                {
                    return result;
                }
                     
                string serverFWURL = string.Empty;
                string localFWURL = string.Empty;
                if (repo_path.Contains("download.evritra.com"))
                {
                    int packagesCount = 0;
                    // On the default host the index is a package list; an empty list stops here,
                    // after GetFWXMLPath has sent the not-supported message.
                    serverFWURL = FWDownload.GetFWXMLPath(local_path, false, ref packagesCount);
                    if (packagesCount == 0)
                    {
                        Logger.ErrorLogs("DownloadFWAsync()", "No firmware packages are available!");

                        return false;
                    }

                    // The second call parses the index again and reloads each listed package XML,
                    // then maps the chosen package to its place under the machine's Packages
                    // folder.
                    localFWURL = FWDownload.GetFWXMLPath(local_path, true, ref packagesCount, machineType);
                }
                else
                {
                    string latestFWVersion = string.Empty;
                    string latestFWReleaseDate = string.Empty;
                    // For other repositories the index is a Database XML filtered by machine type
                    // and OS; no match sends the end message and stops.
                    serverFWURL = FWDownload.GetCustomizeRepoFWXMLPath(repo_path, false, machineType, ref latestFWVersion, ref latestFWReleaseDate);
                    if (string.IsNullOrEmpty(serverFWURL))
                    {
                        Logger.ErrorLogs("DownloadFWAsync()", "FW package not found! Please check dock type and OS type.");
                        MemoryMappedFileHelper.Instance.SendData((int)FirmewareInfoType.Msg_DockEnterWithoutFirmwvareEnd, 0, "");
                        return false;
                    }
                    localFWURL = FWDownload.GetCustomizeRepoFWXMLPath(local_path, true, machineType, ref latestFWVersion, ref latestFWReleaseDate);
                }

                // The package XML goes to its own subfolder under the machine type, which
                // DownloadFileAsync creates.
                result = await DownloadFileAsync(serverFWURL, localFWURL);
                if (!result)
                {
                    return result;
                }

                XmlDocument fwXMLDoc = new XmlDocument();
                fwXMLDoc.Load(localFWURL);

                XmlNodeList certificateElem = fwXMLDoc.GetElementsByTagName("X509Certificate");
                // The first X509Certificate element must exist and pass the check; an XML without
                // one makes the method return false before any listed file is fetched.
                if (certificateElem.Count > 0 && DockManager.Certificate.CertificateStruct.CheckFrimwareXMLIsValid(certificateElem[0].InnerText))
                {
                    string serverXmlDirectory = serverFWURL.Substring(0, serverFWURL.LastIndexOfAny(new char[] { '/', '\\' }));
                    string localXmlDirectory = Path.GetDirectoryName(localFWURL);

                    string extractCommand = ReadXML.GetExtractCommand(localFWURL);
                    // The installer name is the text before the first space of the extract
                    // command; a command without a space throws here and ends in the catch with
                    // false.
                    string installerName = extractCommand.Substring(0, extractCommand.IndexOf(' '));

                    // //Files//File selects File elements at any depth under any Files element, so
                    // the installer, the readme and any other group are all handled by this loop.
                    XmlNodeList fileNodeList = fwXMLDoc.SelectNodes("//Files//File");
                    bool bInstallerDownloaded = false;
                    foreach (XmlNode node in fileNodeList)
                    {
                        string fileName = node.SelectSingleNode("Name").InnerText;
                        string serverFile = Path.Combine(serverXmlDirectory, fileName);
                        string localFile = Path.Combine(localXmlDirectory, fileName);
                        // Names come from the XML, so a name such as ..\x.exe that resolves
                        // outside the package folder is rejected before anything is written, and
                        // one bad entry fails the whole pass.
                        if (!IsPathInsideFolder(localXmlDirectory, localFile))
                        {
                            Logger.ErrorLogs("DownloadFWAsync()", fileName + ": file name is outside of the package folder.");
                            return false;
                        }

                        // A file listed under the Readme element is the package's readme.
                        if (string.Compare("Readme", node.ParentNode.Name, true) == 0)
                        {
                            // Keeps the readme path in step with this package, for the return-code
                            // table rebuilt at the end.
                            LocalReadmeFile = localFile;
                        }

                        // Only download if new or crc32 has been changed
                        if (File.Exists(localFile))
                        {
                            // A file entry with no CRC element makes SelectSingleNode return null
                            // and throws, ending the pass in the catch.
                            string crc32 = node.SelectSingleNode("CRC").InnerText;
                            if (FWCheck.CheckSumValue(localFWURL, fileName, crc32))
                                continue;
                        }
                        // For the installer only, reporting is switched on and its name recorded
                        // so DownloadFileAsync attaches the status-sending handlers; both flags
                        // are reset after the await.
                        if (string.Compare(fileName, installerName, true) == 0)
                        {
                            enableDownloadProgress = true;
                            FWDownloadinstallerName = installerName;
                            downloadProgress = 0;
                        }
                        result = await DownloadFileAsync(serverFile, localFile);
                        if (string.Compare(fileName, installerName, true) == 0)
                        {
                            enableDownloadProgress = false;
                            downloadProgress = 0;
                            // Marks that a new installer was fetched, which forces extraction
                            // below and allows the download-done message.
                            bInstallerDownloaded = true;
                        }
                        // A failed download stops the pass only for .exe files; other files that
                        // fail are left as they are and the loop goes on.
                        if (!result && string.Compare(".exe", Path.GetExtension(localFile), true) == 0)
                        {
                            return result;
                        }
                        // Each freshly downloaded .exe must be Trusted; one that is not is deleted
                        // and the whole pass fails.
                        if (string.Compare(".exe", Path.GetExtension(localFile), true) == 0)
                        {
                            TrustStatus trustStatus = FileValidator.GetTrustStatus(localFile);
                            if (trustStatus != TrustStatus.Trusted)
                            {
                                File.Delete(localFile);
                                Logger.ErrorLogs("DownloadFWAsync()", localFile + ": " + trustStatus + " delete it.");
                                return false;
                            }
                        }
                    }

                    // The extract folder is looked for under the XML folder at the installer name
                    // up to its first dot, e.g. "dock_fw.exe" gives "dock_fw"; a name with no dot
                    // makes Substring throw.
                    string localInstallerDir = Path.Combine(localXmlDirectory, installerName.Substring(0, installerName.IndexOf('.')).Trim());
                    // When the installer was unchanged and that folder already holds an .exe,
                    // extraction is skipped and true is returned; this return also skips the
                    // readme table refresh below.
                    if (!bInstallerDownloaded && Directory.Exists(localInstallerDir) && (Directory.GetFiles(localInstallerDir, "*.exe", SearchOption.TopDirectoryOnly).Count() > 0))
                        return true;

                    // Reached when the installer is new or no extracted .exe exists yet;
                    // extraction errors are logged inside and do not change the result.
                    FWDownload.ExtractFWPackage(localFWURL, extractCommand);

                    // The download-done message goes out only for a new installer and only if the
                    // attached dock's machine type still equals this pass's type, compared
                    // case-insensitively.
                    if (bInstallerDownloaded && DockManager.Dock.DockDetection.ActiveDockDevice != null
                        && string.Compare(machineType, DockManager.Dock.DockDetection.ActiveDockDevice.dockDevice.MachineType, true) == 0)
                    {
                        MemoryMappedFileHelper.Instance.SendData((int)FirmewareInfoType.Msg_DockFirmwareDownloadDone, 0, "");
                    }
                        

                    // Rebuilds the cached return-code table from the readme found in this pass or
                    // resolved earlier.
                    dicRCdesc = FWDownload.GetReturnCodeDescription(LocalReadmeFile);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs("DownloadFWAsync()", ex.Message);

                return false;
            }

            return true;
        }

        private static bool IsPathInsideFolder(string folder, string path)
        {
            // Both paths are made absolute, which resolves .. segments, and the folder gets one
            // trailing separator so that C:\pkg\ab\x does not count as inside C:\pkg\a. For
            // example folder C:\pkg\a with path C:\pkg\a\..\b.bin resolves to C:\pkg\b.bin and
            // returns false. The comparison ignores case.
            string baseFull = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetLocalDatabaseFilePath(string machineType, ref string repo_path)
        {
            // Reads the repository location and returns where its index is kept locally, while
            // rewriting ref repo_path to the index's full remote address. On the default host the
            // index is per machine type and OS, e.g. type 40AY on Win11 appends 40AY_Win11.xml to
            // both; any other location serves database.xml. An empty location returns "" and
            // leaves repo_path empty.
            repo_path = FileHandlerRegistry.FileHandlerRegistry.GetRepositoryLocation();

            if (!string.IsNullOrEmpty(repo_path))
            {
                // A slash is added unless the location already ends in '/' or '\', so file paths
                // and URLs both join correctly.
                if (!repo_path.EndsWith("\\") && !repo_path.EndsWith("/"))
                {
                    repo_path += "/";
                }

                string database_path = string.Empty;
                // CommonApplicationData is the machine-wide data folder, so these package copies
                // are shared by all users.
                string combineFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToString() + "\\Evritra\\DockManager\\Packages\\" + machineType + "\\";
                if (repo_path.Contains("download.evritra.com"))
                {
                    repo_path = repo_path + machineType + "_" + OperatingSystem + ".xml";
                    database_path = combineFolderPath + machineType + "_" + OperatingSystem + ".xml";
                }
                else
                {
                    repo_path += "database.xml";
                    database_path = combineFolderPath + "database.xml";
                }

                return database_path;
            }
            return "";
        }

        /// <summary>
        /// IsWin10OrWin11
        /// </summary>
        public static int IsWin10OrWin11()
        {
            // Returns 1 for Windows 10, 2 for Windows 11 and 0 otherwise, based on the Caption of
            // the first Win32_OperatingSystem instance. If the query returns no instance the
            // caption stays empty, so 0 is returned and logged.
            int vs = 0;
            string vsstr = string.Empty;
            ManagementObjectSearcher wmi = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            foreach (ManagementObject value in wmi.Get())
            {
                vsstr = value["Caption"].ToString();
                break;
            }

            if (vsstr.Contains("Windows 10"))
            {
                vs = 1;
            }
            else if (vsstr.Contains("Windows 11"))
            {
                vs = 2;
            }
            else
            {
                Logger.ErrorLogs("IsWin10OrWin11()", "Current OS is " + vsstr + "!\r\n");
            }
            return vs;
        }

        /// <summary>
        /// GetLocalFWXmlPath
        /// </summary>
        public static string GetLocalFWXmlPath(string machineType)
        {
            // Finds the package XML to use from local copies. It first applies the same selection
            // as the download to the local index; if that gives no path, a missing file or an
            // empty file, it scans the machine's Packages folder for valid, trusted package XMLs
            // and picks the highest version, breaking ties by the later release date. Returns ""
            // if nothing qualifies.
            string fwXML = string.Empty;
            string repo_path = "";
            string local_path = GetLocalDatabaseFilePath(machineType, ref repo_path);

            if (!string.IsNullOrEmpty(local_path))
            {
                if (repo_path.Contains("download.evritra.com"))
                {
                    int packagesCount = 0;
                    // isLocal only changes the returned path; the package XMLs named in the index
                    // are still loaded from their listed locations.
                    fwXML = FWDownload.GetFWXMLPath(local_path, true, ref packagesCount, machineType);
                }
                else
                {
                    string latestFWVersion = "";
                    string latestFWReleaseDate = "";
                    fwXML = FWDownload.GetCustomizeRepoFWXMLPath(local_path, true, machineType, ref latestFWVersion, ref latestFWReleaseDate);
                }
            }

            if (string.IsNullOrEmpty(fwXML) || (!File.Exists(fwXML)) || new FileInfo(fwXML).Length == 0)
            {
                // need to parse the directory
                if (Directory.Exists(Path.GetDirectoryName(local_path)))
                {
                    // Only direct subfolders are scanned, and only XML files at their top level,
                    // e.g. Packages\40AY\pkg\pkg.xml.
                    var subDirs = Directory.GetDirectories(Path.GetDirectoryName(local_path));
                    string latestVersion = "";
                    string latestReleaseDate = "";
                    string latestFWXML = "";

                    foreach (var subDir in subDirs)
                    {
                        var xmls = Directory.GetFiles(subDir, "*.xml", SearchOption.TopDirectoryOnly);
                        foreach (var xml in xmls)
                        {
                            string xmlVersion = "";
                            string xmlReleaseDate = "";
                            // Files that fail any structure check or the signature check are
                            // skipped; xmlVersion and xmlReleaseDate are set only for files that
                            // pass.
                            if (ValidateFWXML(xml, ref xmlVersion, ref xmlReleaseDate))
                            {
                                if (latestVersion == "")
                                {
                                    latestVersion = xmlVersion;
                                    latestReleaseDate = xmlReleaseDate;
                                    latestFWXML = xml;
                                }
                                else
                                {
                                    // Only a result of -1 replaces the current pick; 0 compares
                                    // release dates and any other value keeps it.
                                    int compareRes = FWCheck.CompareFWVersion(latestVersion, xmlVersion);
                                    if (compareRes == -1)
                                    {
                                        latestVersion = xmlVersion;
                                        latestReleaseDate = xmlReleaseDate;
                                        latestFWXML = xml;
                                    }
                                    else if (compareRes == 0)
                                    {
                                        DateTime latestTime = DateTime.MinValue;
                                        DateTime nowTime = DateTime.MinValue;
                                        try
                                        {
                                            // Dates are parsed with zh-CN rules first and, if
                                            // either fails, with the current UI culture; a second
                                            // failure is not caught and leaves this method. The
                                            // candidate wins only if its date is strictly later.
                                            latestTime = DateTime.Parse(latestReleaseDate, new CultureInfo("zh-CN"));
                                            nowTime = DateTime.Parse(xmlReleaseDate, new CultureInfo("zh-CN"));
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.ErrorLogs("GetLocalFWXmlPath()", ex.Message + String.Format("\r\nCurrentUICulture is {0}.", CultureInfo.CurrentUICulture));
                                            latestTime = DateTime.Parse(latestReleaseDate, CultureInfo.CurrentUICulture);
                                            nowTime = DateTime.Parse(xmlReleaseDate, CultureInfo.CurrentUICulture);
                                        }
                                        if (DateTime.Compare(latestTime, nowTime) < 0)
                                        {
                                            latestVersion = xmlVersion;
                                            latestReleaseDate = xmlReleaseDate;
                                            latestFWXML = xml;
                                        }
                                    }
                                    else
                                    {
                                        Logger.InfoLogs("GetLocalFWXmlPath()", "latestVersion is " + latestVersion + ", version is " + xmlVersion);
                                    }
                                }
                            }
                        }
                    }
                    // Stays "" if no subfolder held a valid XML.
                    fwXML = latestFWXML;
                }
            }

            return fwXML;
        }

        private static bool ValidateFWXML(string fwXMLPath, ref string version, ref string releaseDate)
        {
            // Accepts a package XML only if it has ExtractCommand, Install/Cmdline, a
            // Dependencies/And/_ExternalDetection element and an installer file name, a following
            // sibling Signature element of Files in the XML-DSig namespace, and a Trusted result
            // from XMLFileValidator. It then outputs the version attribute and the ReleaseDate
            // text. Any exception, such as a parse error, gives false.
            bool result = false;

            try
            {
                XPathDocument document = new XPathDocument(fwXMLPath);
                XPathNavigator navigator = document.CreateNavigator();

                #region Check items in FW xml.
                // A string literal predicate such as ['version'] is always true in XPath, so each
                // check only needs the element path to exist.
                result = navigator.SelectSingleNode("/Package['version']/ExtractCommand") != null;
                if (result)
                {
                    result = navigator.SelectSingleNode("/Package['version']/Install['rc']/Cmdline") != null;
                    if (result)
                    {
                        result = navigator.SelectSingleNode("/Package['version']/Dependencies/And/_ExternalDetection['rc']") != null;
                        if (result)
                        {
                            result = navigator.SelectSingleNode("/Package['version']/Files/Installer/File/Name") != null;
                            if (result)
                            {
                                // MoveToNext looks for a later sibling of Files with that local
                                // name and namespace, not only the one right after it.
                                result = navigator.SelectSingleNode("/Package['version']/Files").MoveToNext("Signature", "http://www.w3.org/2000/09/xmldsig#");
                                if (result)
                                {
                                    TrustStatus trustStatus = new XMLFileValidator().GetTrustStatus(fwXMLPath);
                                    if (trustStatus != TrustStatus.Trusted)
                                    {
                                        Logger.ErrorLogs("ValidateFWXML()", fwXMLPath + ": " + trustStatus);
                                        result = false;
                                        return result;
                                    }

                                    version = navigator.SelectSingleNode("/Package['version']").GetAttribute("version", "");
                                    releaseDate = navigator.SelectSingleNode("/Package['version']/ReleaseDate").InnerXml;
                                }
                            }
                            else
                            {
                                return result;
                            }
                        }
                        else
                        {
                            return result;
                        }
                    }
                    else
                    {
                        return result;
                    }
                }
                else
                {
                    return result;
                }
                #endregion
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs("ValidateFWXML()", ex.Message);
                return false;
            }

            return result;
        }

        /// <summary>
        /// GetFWXMLPath
        /// </summary>
        public static string GetFWXMLPath(string repo_path, bool isLocal, ref int packagesCount, string machineType = "")
        {
            // Loads a package-list index from a path or URL, keeps packages whose category is
            // Product Firmware or Advanced Firmware, and returns the location of the one with the
            // highest version. Each candidate's own package XML is loaded to read its version, so
            // those locations must be reachable. With no match it sends the not-supported message
            // and returns "" with packagesCount 0.
            string result = "";

            if (repo_path.Contains("download.evritra.com"))
            {
                // XmlDocument.Load fetches http URLs itself, so TLS 1.2 is set process-wide before
                // loading from the default host.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(repo_path);

            XmlNodeList packages = xmlDocument.SelectNodes("/packages/package[category='Product Firmware' or category='Advanced Firmware']");
            packagesCount = packages.Count;
            if (packagesCount == 0)
            {
                Logger.ErrorLogs("GetFWXMLPath()", "No firmware packages are available!");
                MemoryMappedFileHelper.Instance.SendData((int)FirmewareInfoType.Msg_DockMachineIsNotSupported, 0, "");

                return result;
            }

            // get the latest firmware package
            XmlNode latestfwPkg = null;
            string latestVersion = "";
            // The first package seeds latestVersion; later ones replace it only when
            // CompareFWVersion returns -1, so ties keep the earlier package.
            for (int i = 0; i < packages.Count; i++)
            {
                // result holds the last location read during the loop and is replaced below by the
                // chosen one.
                result = packages[i].SelectSingleNode("./location").InnerText;

                XmlDocument fwXMLDocument = new XmlDocument();
                fwXMLDocument.Load(result);
                string fwVersion = fwXMLDocument.SelectSingleNode("Package").Attributes["version"].Value;

                if (string.IsNullOrEmpty(latestVersion))
                {
                    latestVersion = fwVersion;
                    latestfwPkg = packages[i];
                }
                else if (FWCheck.CompareFWVersion(latestVersion, fwVersion) == -1)
                {
                    latestVersion = fwVersion;
                    latestfwPkg = packages[i];
                }
            }
            result = latestfwPkg.SelectSingleNode("./location").InnerText;

            if (isLocal)
            {
                // A location ending in dock_fw_1.2.xml for type 40AY becomes
                // ...\Packages\40AY\dock_fw_1.2\dock_fw_1.2.xml, the same layout DownloadFWAsync
                // writes to.
                result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToString() + "\\Evritra\\DockManager\\Packages\\" + machineType + "\\",
                        Path.GetFileNameWithoutExtension(result), Path.GetFileName(result));
            }

            return result;
        }

        public static string GetCustomizeRepoFWXMLPath(string repo_path, bool isLocal, string machineType, ref string latestVersion, ref string latestReleaseDate)
        {
            // Selects the newest firmware package in a repository's Database XML for one machine
            // type and the current OS. Candidates are System entries matching both mtm and os,
            // whose grandparent Package description names firmware. Highest Version wins and ties
            // go to the later ReleaseDate. Returns "" if nothing qualifies; once any System
            // matched, the ref outputs are reset to empty first.
            string result = string.Empty;
            XmlDocument repoXmlDocument = new XmlDocument();
            repoXmlDocument.Load(repo_path);

            string os = string.Empty;
            // If the OS is neither 10 nor 11, os stays empty and the query matches only entries
            // whose os attribute is empty.
            switch (OperatingSystem)
            {
                case "Win10":
                    os = "Windows 10";
                    break;
                case "Win11":
                    os = "Windows 11";
                    break;
            }

            XmlNodeList forSystemFWs = repoXmlDocument.SelectNodes("/Database/Package/SystemCompatibility/System[@mtm='" + machineType + "' and @os='" + os + "']");
            if (forSystemFWs.Count <= 0)
                return result;

            XmlNode latestfwPkg = null;
            latestVersion = string.Empty;
            latestReleaseDate = string.Empty;
            for (int i = 0; i < forSystemFWs.Count; i++)
            {
                string description = forSystemFWs[i].ParentNode.ParentNode.Attributes["description"].Value.ToString().ToUpper();
                // The description is upper-cased and must contain FIRMWARE or FW with a space on
                // each side; e.g. "Dock Firmware Update" matches, but "Firmware Update" does not,
                // as the word has no space before it.
                if (!description.Contains(" FIRMWARE ") && !description.Contains(" FW "))
                {
                    continue;
                }

                string fwVersion = forSystemFWs[i].ParentNode.ParentNode.SelectSingleNode("./Version").InnerText;
                string releaseDate = forSystemFWs[i].ParentNode.ParentNode.SelectSingleNode("./ReleaseDate").InnerText;
                if (latestfwPkg == null)
                {
                    latestfwPkg = forSystemFWs[i];
                    latestVersion = fwVersion;
                    latestReleaseDate = releaseDate;
                    continue;
                }

                int compareRes = FWCheck.CompareFWVersion(latestVersion, fwVersion);
                if (compareRes == -1)
                {
                    latestfwPkg = forSystemFWs[i];
                    latestVersion = fwVersion;
                    latestReleaseDate = releaseDate;
                }
                else if (compareRes == 0)
                {
                    DateTime latestTime = DateTime.MinValue;
                    DateTime nowTime = DateTime.MinValue;
                    try
                    {
                        // Dates are tried with the current UI culture, then en-GB, then en-US,
                        // then zh-CN, reparsing both each time; only the zh-CN failure escapes. A
                        // day/month string valid in several cultures is read by the first that
                        // accepts it.
                        latestTime = DateTime.Parse(latestReleaseDate, CultureInfo.CurrentUICulture);
                        nowTime = DateTime.Parse(releaseDate, CultureInfo.CurrentUICulture);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorLogs("GetCustomizeRepoFWXMLPath()", ex.Message + String.Format("\r\nCurrentUICulture is {0} failed. Try with en-GB.", CultureInfo.CurrentUICulture));
                        try
                        {
                            latestTime = DateTime.Parse(latestReleaseDate, new CultureInfo("en-GB"));
                            nowTime = DateTime.Parse(releaseDate, new CultureInfo("en-GB"));
                        }
                        catch (Exception ex2)
                        {
                            Logger.ErrorLogs("GetCustomizeRepoFWXMLPath()", ex2.Message + "\r\nTry with en-US.");
                            try
                            {
                                latestTime = DateTime.Parse(latestReleaseDate, new CultureInfo("en-US"));
                                nowTime = DateTime.Parse(releaseDate, new CultureInfo("en-US"));
                            }
                            catch (Exception ex3)
                            {
                                Logger.ErrorLogs("GetCustomizeRepoFWXMLPath()", ex3.Message + "\r\nTry with zh-CN.");
                                latestTime = DateTime.Parse(latestReleaseDate, new CultureInfo("zh-CN"));
                                nowTime = DateTime.Parse(releaseDate, new CultureInfo("zh-CN"));
                            }
                        }
                    }

                    if (DateTime.Compare(latestTime, nowTime) < 0)
                    {
                        latestfwPkg = forSystemFWs[i];
                        latestVersion = fwVersion;
                        latestReleaseDate = releaseDate;
                    }
                }
                else
                {
                    Logger.InfoLogs("GetCustomizeRepoFWXMLPath()", "latestVersion is " + latestVersion + ", version2 is " + fwVersion);
                }
            }

            // Also covers the case where matches existed but none had a firmware description.
            if (latestfwPkg == null || string.IsNullOrWhiteSpace(latestVersion))
                return result;

            if (isLocal)
            {
                string combineFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToString() + "\\Evritra\\DockManager\\Packages\\" + machineType + "\\";
                string fileName = latestfwPkg.ParentNode.ParentNode.SelectSingleNode("./FileName").InnerText;
                result = Path.Combine(combineFolderPath, Path.GetFileNameWithoutExtension(fileName), fileName);
            }
            else
            {
                // GetDirectoryName drops the index file name and adds no separator, so LocalPath
                // must begin with one; e.g. C:\repo and \fw\a.xml give C:\repo\fw\a.xml.
                result = Path.GetDirectoryName(repo_path) + latestfwPkg.ParentNode.ParentNode.SelectSingleNode("./LocalPath").InnerText;
            }

            return result;
        }

        /// <summary>
        /// GetFWPackageVersion
        /// </summary>
        public static string GetFWPackageVersion(string repo_path, bool isLocal, string machineType)
        {
            // Returns the version of the newest package, local or remote; remote lookups also
            // record its version and release date on the active dock. Another repository type
            // returns the version straight from the Database XML and writes the dock fields
            // whatever isLocal is. Returns "" when nothing is found or on error.
            string fwxml_path = string.Empty;
            // Get filepath for fwxml file
            if (repo_path.Contains("download.evritra.com"))
            {
                int packagesCount = 0;
                if (isLocal)
                {
                    fwxml_path = GetFWXMLPath(repo_path, isLocal, ref packagesCount, machineType);
                }
                else
                {
                    // Up to three probes, sleeping 20 seconds after each failure, so an offline
                    // machine waits 60 seconds before giving up; each failed probe also sends
                    // BrowseNetwork's end message.
                    int rctryCnt = 3;
                    int twentySeconds = 20000;
                    do
                    {
                        // Check if network is available
                        if (BrowseNetwork(repo_path))
                            break;
                        --rctryCnt;
                        Thread.Sleep(twentySeconds);
                    } while (rctryCnt > 0);

                    if (rctryCnt <= 0)
                    {
                        // Network not available, do nothing and return, retry will run
                        Logger.ErrorLogs("GetFWPackageVersion()", "Network not found. Please check your internet connection.");

                        return "";
                    }

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // Without machineType the returned path is the remote location of the newest
                    // package, which is loaded below.
                    fwxml_path = GetFWXMLPath(repo_path, isLocal, ref packagesCount);
                }
            }
            else
            {
                string latestFWVersion = string.Empty;
                string latestFWReleaseDate = string.Empty;
                fwxml_path = GetCustomizeRepoFWXMLPath(repo_path, isLocal, machineType, ref latestFWVersion, ref latestFWReleaseDate);
                // Requires an active dock; the values are written even for a local lookup and even
                // when empty.
                DockManager.Dock.DockDetection.ActiveDockDevice.dockDevice.AvailableFWVersion = latestFWVersion;
                DockManager.Dock.DockDetection.ActiveDockDevice.dockDevice.AvailableFWReleaseDate = latestFWReleaseDate;

                return latestFWVersion;
            }

            if (string.IsNullOrEmpty(fwxml_path))
            {
                Logger.ErrorLogs("GetFWPackageVersion()", "FW xml not found!");
                return "";
            }

            if (!repo_path.Contains("download.evritra.com") && !File.Exists(fwxml_path))
            {
                Logger.ErrorLogs("GetFWPackageVersion()", "FW xml does not exist!");
                return "";
            }

            try
            {
                // Retrieve firmware version
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(fwxml_path);
                XmlNode packageRoot = xDoc.SelectSingleNode("Package");
                string platformVersion = packageRoot.Attributes["version"].Value;

                // Only remote lookups update the dock, so reading the local version never
                // overwrites the available version.
                if (!isLocal && DockManager.Dock.DockDetection.ActiveDockDevice != null)
                {
                    DockManager.Dock.DockDetection.ActiveDockDevice.dockDevice.AvailableFWVersion = platformVersion;
                    XmlNode releaseDateNode = packageRoot.SelectSingleNode("ReleaseDate");
                    DockManager.Dock.DockDetection.ActiveDockDevice.dockDevice.AvailableFWReleaseDate = releaseDateNode.InnerText;
                }

                return platformVersion;
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs("GetFWPackageVersion()", ex.Message);
            }

            return "";
        }

        public static bool GetProxySettingsFromIni(out string settings, out SecureString secureString)
        {
            // Reads DMProxy.ini from the first of three places that has it: the program folder,
            // the machine-wide config folder, then the per-user config folder. It builds
            // "server;port" or "server;port;user", the format BrowseNetwork splits, and puts the
            // password in the SecureString. Returns true for server and port without a user, or
            // for all four values; a user without a password returns false although settings still
            // holds three parts.
            bool bproxySettingsExist = false;
            StringBuilder sb = new StringBuilder();
            secureString = new SecureString();

            string iniFile = "DMProxy.ini";
            string iniPath = "";
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iniFile)))
            {
                iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iniFile);
            }
            else if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToString()
                , "Evritra\\DockManager\\Config\\", iniFile)))
            {
                iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToString()
                    , "Evritra\\DockManager\\Config\\", iniFile);
            }
            else if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                , "Evritra\\DockManager\\Config\\", iniFile)))
            {
                iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                    , "Evritra\\DockManager\\Config\\", iniFile);
            }
            if (!string.IsNullOrEmpty(iniPath))
            {
                string proxy = IniFileHelper.ReadIniData("Proxy Setting", "ProxyServer", "", iniPath);
                if (!string.IsNullOrWhiteSpace(proxy))
                {
                    sb.Append(proxy);
                    string port = IniFileHelper.ReadIniData("Proxy Setting", "Port", "", iniPath);
                    if (!string.IsNullOrWhiteSpace(port))
                    {
                        sb.Append(";" + port);
                        string userid = IniFileHelper.ReadIniData("Proxy Setting", "User", "", iniPath);
                        if (!string.IsNullOrWhiteSpace(userid))
                        {
                            sb.Append(";" + userid);
                            string password = IniFileHelper.ReadIniData("Proxy Setting", "Password", "", iniPath);
                            if (!string.IsNullOrWhiteSpace(password))
                            {
                                for (int x = 0; x < password.Length; x++)
                                {
                                    char c = password[x];
                                    secureString.AppendChar(c);
                                }
                                bproxySettingsExist = true;
                            }
                        }
                        else
                            bproxySettingsExist = true;
                    }
                }
            }

            settings = sb.ToString();
            return bproxySettingsExist;
        }

        public static Dictionary<string, string> GetReturnCodeDescription(string readmePath)
        {
            // Extracts a return-code table from a readme. Non-blank lines are grouped into blocks
            // split by blank lines; a block becomes the table when a line in it names a return
            // code and that line or the block's first line mentions update or install. Later lines
            // of that block of the form code: text give entries.
            Dictionary<string, string> dicRCDesc = new Dictionary<string, string>();
            List<string> readmeLines = new List<string>();
            bool bRcTableFlag = false;
            int indexReturnCodeLine = 0;

            // A missing readme, including the empty path LocalReadmeFile returns when no package
            // XML exists, gives an empty table.
            if (!File.Exists(readmePath))
                return dicRCDesc;

            using (StreamReader sr = new StreamReader(readmePath))
            {
                string line = "";
                bool bLineStart = false;
                // IsMatch finds these anywhere in the line, so both act as substring tests; only
                // the first letter of each word may be either case, so "RETURN CODE" does not
                // match.
                Regex regRc = new Regex(".*?[Rr]eturn [Cc]ode.*?");
                Regex regUpdate = new Regex(".*?([Uu]pdate|[Ii]nstall).*?");
                while ((line = sr.ReadLine()) != null)
                {
                    if (!String.IsNullOrWhiteSpace(line))
                    {
                        if (!bLineStart)
                            bLineStart = true;
                        readmeLines.Add(line);

                        try
                        {
                            if (regRc.IsMatch(line))
                            {
                                // For example a block headed "Install notes" followed by "Return
                                // code list" qualifies; indexReturnCodeLine then points at that
                                // second line.
                                if (regUpdate.IsMatch(readmeLines[0]) || regUpdate.IsMatch(line))
                                {
                                    bRcTableFlag = true;
                                    indexReturnCodeLine = readmeLines.Count - 1;
                                    continue;
                                }
                            }
                        }
                        catch (RegexMatchTimeoutException mte)
                        {
                            Logger.ErrorLogs("GetReturnCodeDescription()", mte.Message);
                            continue;
                        }
                    }
                    else
                    {
                        if (bRcTableFlag)
                        {
                            bool bReadmeParsed = true;
                            foreach (string t in readmeLines)
                            {
                                // A candidate block in which any line contains both "version" and
                                // "check" in lower case is dropped, and the search goes on with
                                // the next block.
                                if (t.Contains("version") && t.Contains("check"))
                                {
                                    bReadmeParsed = false;
                                    bRcTableFlag = false;
                                    if (readmeLines.Count > 0)
                                    {
                                        readmeLines.Clear();
                                        bLineStart = false;
                                        break;
                                    }
                                }
                            }
                            // The first block that passes ends the read, so later tables are
                            // ignored.
                            if (bReadmeParsed)
                            {
                                bLineStart = false;
                                break;
                            }
                            else
                                continue;
                        }
                        else
                        {
                            if (readmeLines.Count > 0)
                            {
                                readmeLines.Clear();
                                bLineStart = false;
                            }
                        }
                    }
                }//end while
            }

            // Also reached when the file ends right after the table with no blank line, since the
            // flag is still set.
            if (bRcTableFlag)
            {
                Regex regHex = new Regex("^0x[0-9a-fA-F]+?$");
                for (int i = indexReturnCodeLine + 1; i < readmeLines.Count; i++)
                {
                    if (readmeLines[i].Contains(":"))
                    {
                        string[] values = readmeLines[i].Split(':');
                        int intRes = 0;
                        // Decimal or 0x-prefixed keys are kept as written, so "0x10" and "16" are
                        // separate entries. Only the text between the first and second colon
                        // becomes the description, e.g. "3: Failed: retry" gives "Failed". A key
                        // seen twice makes Add throw, and nothing here catches it.
                        if (int.TryParse(values[0].Trim(), out intRes) || regHex.IsMatch(values[0].Trim()))
                            dicRCDesc.Add(values[0].Trim(), values[1].Trim());
                    }
                }
            }

            return dicRCDesc;
        }
    }
}
