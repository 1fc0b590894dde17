/*
 * Fetches a firmware catalog XML for a machine type and OS, follows it to a firmware package XML,
 * downloads the package's files into a local folder, and runs the package's extract command.
 * DownloadFWAsync drives the whole flow. BrowseNetwork probes the catalog URL, DownloadFileAsync
 * fetches each file, GetFWXMLPath maps the package XML to its server and local paths, and
 * ExtractFWPackage runs the extractor. All state is static and shared by every caller:
 * cancel_token gates downloads, and enableDownloadProgress with downloadProgress lets the
 * WebClient handlers report how far the installer download has got. The second GetFWXMLPath
 * overload and GetCustomizeRepoFWXMLPath each pick the highest firmware version, one from a
 * catalog and one from a custom repository database.
 */
using DockManager.Certificate;
using LogToolForDock_NoUI;
using Evritra.CertificateValidation;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace DockManager.Firmware
{
    public class FWDownload
    {

        /// <summary>
        /// Holds the local path of the catalog most recently fetched by DownloadFWAsync.
        /// </summary>
        private static string local_path;

        /// <summary>
        /// Once cancelled, every later DownloadFileAsync call returns false without downloading. A
        /// transfer already in progress is aborted through the CancelAsync callback registered on
        /// its client. Being a single static source, it stays cancelled for all callers until it is
        /// replaced.
        /// </summary>
        public static CancellationTokenSource cancel_token = new CancellationTokenSource();

        /// <summary>
        /// DownloadFWAsync turns this on only around the installer's download. DownloadFileAsync
        /// reads it when it creates a client, to decide whether to attach the progress handlers.
        /// </summary>
        public static bool enableDownloadProgress = false;

        private static int _downloadProgress = 0;
        /// <summary>
        /// Percentage of the current installer download. wc_DownloadProgressChanged raises it in
        /// steps of at least 10, and it is reset to 0 before and after each installer download.
        /// </summary>
        public static int downloadProgress
        {
            get
            {
                return _downloadProgress;
            }
            set { _downloadProgress = value; }
        }
        private static int OS_int = -1;
        private static string OS = string.Empty;
        /// <summary>
        /// OS_int starts at -1, so the WMI query runs only on the first read and is cached
        /// afterwards. The result is "Win10", "Win11", or an empty string for any other OS.
        /// </summary>
        public static string OperatingSystem
        {
            get
            {
                if (OS_int == -1)
                {
                    OS_int = IsWin10OrWin11();
                    if (OS_int == 1) { OS = "Win10"; }
                    else if (OS_int == 2) { OS = "Win11"; }
                }
                return OS;
            }
        }
        /// <summary>
        /// 1. Win10, 2. Win11, 0. other OS
        /// </summary>
        /// <returns></returns>
        public static int IsWin10OrWin11()
        {
            int iOS = 0;//0:other OS, 1:win10, 2:win11
            string strHostOS = string.Empty;
            // Only the Caption of the first Win32_OperatingSystem result is read.
            var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            foreach (ManagementObject os in searcher.Get())
            {
                strHostOS = os["Caption"].ToString();
                break;
            }

            // Matching is by substring, so a caption such as "Microsoft Windows 11 Pro" yields 2.
            // With no result, strHostOS stays empty, so 0 is returned and the error is logged.
            if (strHostOS.Contains("Windows 10"))
            {
                iOS = 1;
            }
            else if (strHostOS.Contains("Windows 11"))
            {
                iOS = 2;
            }
            else
            {
                App.log.Error("IsWin10OrWin11(): Current OS is " + strHostOS + "!\r\n");
            }
            return iOS;
        }
        /// <summary>
        /// Returns (code, local package XML path, installer file name). Codes: 0 success, 1 catalog
        /// URL unreachable, 2 catalog or package XML download failed, 3 package XML lacks a valid
        /// X509Certificate, 4 an .exe failed to download, 5 a downloaded .exe is not Trusted and
        /// was deleted, 6 any exception. Codes 1 and 2 from the catalog step return empty paths.
        /// </summary>
        public static async Task<Tuple<int, string, string>> DownloadFWAsync(string machineType, string os, string targetDir)
        {
            int iResult = 0;
            string localFWURL = string.Empty;
            string installerName = string.Empty;
            try
            {
                string sourcePath = "https://download.evritra.com/catalog/" + machineType + "_" + os + ".xml";
                // Takes the last URL segment as the file name. For example, machineType "ABC" and
                // os "Win11" give "ABC_Win11.xml", stored as targetDir\ABC\ABC_Win11.xml.
                string sourceFileName = sourcePath.Substring(sourcePath.LastIndexOf('/') + 1);
                string localPackageDir = Path.Combine(targetDir, machineType);
                local_path = Path.Combine(localPackageDir, sourceFileName);


                if (!BrowseNetwork(sourcePath))
                {
                    iResult = 1;
                    return new Tuple<int, string, string>(iResult, string.Empty, string.Empty);
                    //Server not found
                }

                if (!await DownloadFileAsync(sourcePath, local_path))
                {
                    iResult = 2;
                    return new Tuple<int, string, string>(iResult, string.Empty, string.Empty);
                    //Download Failed.Please check network connection
                }

                string serverFWURL = string.Empty;
                // Both calls read the same catalog entry. The server form is the raw location, and
                // the local form becomes packageDir\<name without extension>\<name>.
                serverFWURL = GetFWXMLPath(local_path, false);
                localFWURL = GetFWXMLPath(local_path, true, machineType, localPackageDir);
                if (!await DownloadFileAsync(serverFWURL, localFWURL))
                {
                    iResult = 2;
                    return new Tuple<int, string, string>(iResult, localFWURL, installerName);
                    //Download Failed.Please check network connection
                }
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(localFWURL);
                XmlNodeList elemList;
                XmlNodeList certList = xmlDocument.GetElementsByTagName("X509Certificate");
                // Only the first X509Certificate element is checked, and a failure rejects the
                // package before any of its listed files is fetched.
                if (certList.Count <= 0 || !CertificateStruct.CheckFrimwareXMLIsValid(certList[0].InnerText))
                {
                    iResult = 3;
                    return new Tuple<int, string, string>(iResult, localFWURL, installerName);
                }
                var serverXmlDirectory = serverFWURL.Substring(0, serverFWURL.LastIndexOfAny(new char[] { '/', '\\' }));
                var localXmlDirectory = Path.GetDirectoryName(localFWURL);
                string extractCommand = ReadXML.GetExtractCommand(localFWURL);
                // The installer is the first space-separated token of the extract command, so
                // "setup.exe /s" gives "setup.exe". A command with no space makes Substring throw,
                // and the catch turns that into code 6.
                installerName = extractCommand.Substring(0, extractCommand.IndexOf(' '));
                elemList = xmlDocument.SelectNodes("//Files//File");
                bool bInstallerDownloaded = false;
                foreach (XmlNode item in elemList)
                {
                    string fileName = item.SelectSingleNode("Name").InnerText;
                    var serverFile = Path.Combine(serverXmlDirectory, fileName);
                    var localFile = Path.Combine(localXmlDirectory, fileName);
                    // A file that already exists locally and matches its CRC is skipped, so a
                    // rerun fetches only missing or changed files.
                    if (File.Exists(localFile))
                    {
                        string fileCRC = item.SelectSingleNode("CRC").InnerText;
                        if (FWCheck.CheckSumValue(localFWURL, fileName, fileCRC))
                        {
                            continue;
                        }
                    }

                    // Progress reporting is enabled only for the installer (compared
                    // case-insensitively). It is switched off afterwards whatever the outcome, and
                    // bInstallerDownloaded records that the installer was fetched in this run.
                    if (string.Compare(fileName, installerName, true) == 0)
                    {
                        enableDownloadProgress = true;
                        FWDownload.downloadProgress = 0;
                    }
                    bool bSucceed = await DownloadFileAsync(serverFile, localFile);
                    if (string.Compare(fileName, installerName, true) == 0)
                    {
                        enableDownloadProgress = false;
                        downloadProgress = 0;
                        bInstallerDownloaded = true;
                    }
                    // A failed download of a non-.exe file does not stop the loop; only .exe
                    // failures return code 4.
                    if (!bSucceed && string.Compare(".exe", Path.GetExtension(localFile), true) == 0)
                    {
                        iResult = 4;
                        return new Tuple<int, string, string>(iResult, localFWURL, installerName);
                    }
                    // Each .exe that was not skipped by the CRC check must report Trusted. An
                    // untrusted one is deleted, so that the next run downloads it again.
                    if (string.Compare(".exe", Path.GetExtension(localFile), true) == 0 && Evritra.CertificateValidation.FileValidator.GetTrustStatus(localFile) != Evritra.CertificateValidation.TrustStatus.Trusted)
                    {
                        File.Delete(localFile);
                        iResult = 5;
                        return new Tuple<int, string, string>(iResult, localFWURL, installerName);
                    }
                }
                // The extract folder is named after the installer up to its first dot, so
                // "setup.exe" maps to localXmlDirectory\setup. If the installer was already up to
                // date and that folder holds a top-level .exe, extraction is skipped and 0 is
                // returned.
                var extractTargetDirectory = Path.Combine(localXmlDirectory, installerName.Substring(0, installerName.IndexOf('.')).Trim());
                if (!bInstallerDownloaded && Directory.Exists(extractTargetDirectory) && Directory.GetFiles(extractTargetDirectory, "*.exe", SearchOption.TopDirectoryOnly).Count() > 0)
                {
                    return new Tuple<int, string, string>(iResult, localFWURL, installerName);
                }

                // ExtractFWPackage swallows its own errors, so the result stays 0 even if
                // extraction did not run.
                ExtractFWPackage(localFWURL, extractCommand);
            }
            catch (Exception ex)
            {
                iResult = 6;
                App.log.Error(string.Format("DownloadFWAsync(): iResult = {0} ", iResult) + ex.Message + "\r\n" + ex.StackTrace);
                return new Tuple<int, string, string>(iResult, localFWURL, installerName);
            }

            return new Tuple<int, string, string>(iResult, localFWURL, installerName);
        }

        //To Check URL is correct or not
        public static Boolean BrowseNetwork(string repoLoc)
        {
            // Returns true if the URL can be opened for reading; the stream is closed at once,
            // unread. After a first failure it installs the system proxy as the default and
            // retries once, and a second failure gives false.
            Boolean isNetworkAvail = false;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent: BrowseAndDownload");
                    // These ServicePointManager settings are process-wide and restrict all later
                    // requests to TLS 1.2.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;                   
                    Stream s;                  
                    try
                    {
                        s = wc.OpenRead(repoLoc);
                        using (s)
                        {
                            isNetworkAvail = true;
                        }
                    }
                    catch (Exception)
                    {
                        WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                        s = wc.OpenRead(repoLoc);
                        using (s)
                        {
                            isNetworkAvail = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                isNetworkAvail = false;
             }
            return isNetworkAvail;
        }

        /// <summary>
        /// Returns true only if no cancellation was requested before starting and the transfer
        /// completed. Any exception, including a mid-transfer cancel or a malformed URI, gives
        /// false. The target folder is created when it is missing.
        /// </summary>
        public static async Task<bool> DownloadFileAsync(string repo_loc, string localPath)
        {
            bool bDownload = false;

            try
            {

                if (!cancel_token.Token.IsCancellationRequested)
                {

                    using (WebClient wClient = new WebClient())
                    {
                        // The flag is read once here, so turning it on after the client exists has
                        // no effect on that download.
                        if (enableDownloadProgress)
                        {
                            wClient.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_completed);
                            wClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                        }
                        wClient.Headers.Add("User-Agent: BrowseAndDownload");
                        // Disposing the registration with the using scope stops the token from
                        // calling CancelAsync on this client once it is gone.
                        using var registration = cancel_token.Token.Register(() => wClient.CancelAsync());

                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        string localDirectory = Path.GetDirectoryName(localPath);
                        if (!Directory.Exists(localDirectory))
                        {
                            Directory.CreateDirectory(localDirectory);
                        }
                        await wClient.DownloadFileTaskAsync(new Uri(repo_loc), localPath);     //download the actual file here via url
                    }
                    bDownload = true;
                }

            }
            catch (Exception)
            {
                bDownload = false;
            }
            return bDownload;
        }

        /// <summary>
        /// Takes the location of the first package whose category is Product Firmware or Advanced
        /// Firmware; if there is none, SelectSingleNode returns null and this throws. When isLocal
        /// is set, the path is remapped. With packageDir "D:\p" and location ".../pkg1.xml" it
        /// becomes "D:\p\pkg1\pkg1.xml"; with no packageDir, a fixed folder under
        /// CommonApplicationData plus machineType is used as the base.
        /// </summary>
        public static string GetFWXMLPath(string repo_path, bool isLocal, string machineType = "", string packageDir = "")
        {
                        
            //add tls1.2 enable for accessing web service
            if (!isLocal)
            {
                // TLS 1.2 is forced only when the XML is loaded from the server.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(repo_path);   
            string fileLocation = xmlDocument.SelectSingleNode("/packages/package[category='Product Firmware' or category='Advanced Firmware']").SelectSingleNode("./location").InnerText;



            if (isLocal)
            {
                fileLocation = Path.Combine(
                    string.IsNullOrEmpty(packageDir) ? System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToString() + @"\Evritra\DockManager\Packages\" + machineType + @"\" : packageDir,
                    Path.GetFileNameWithoutExtension(fileLocation), Path.GetFileName(fileLocation)); 
            }
            return fileLocation;
        }

        /// <summary>
        /// packagesCount receives the number of firmware entries; zero logs an error and returns an
        /// empty string. Every entry's location is loaded, and the entry whose Package version
        /// attribute wins is kept. A later entry replaces the current pick when
        /// CompareFWVersion(current, candidate) returns -1. With isLocal and a root folder, the
        /// path is remapped as in the other overload; otherwise the server location is returned.
        /// </summary>
        public static string GetFWXMLPath(string repo_path, bool isLocal, ref int packagesCount, string machineType = "", string localFWRootDir = "")
        {
            string fileLocation = "";

            // TLS 1.2 is forced only when the path names the download host.
            if (repo_path.Contains("download.evritra.com"))
            {
                //Add tls1.2 enable for accessing web service
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(repo_path);
            XmlNodeList obNodePoint = xmlDocument.SelectNodes("/packages/package[category='Product Firmware' or category='Advanced Firmware']");

            packagesCount = obNodePoint.Count;
            if (packagesCount == 0)
            {
                App.log.Error("GetFWXMLPath(): No firmware packages are available!");
                return fileLocation;
            }

            XmlNode targetNode = null;
            string fwVersion = "";
            for (int i = 0; i < obNodePoint.Count; i++)
            {
                fileLocation = obNodePoint[i].SelectSingleNode("./location").InnerText;



                XmlDocument infoFile = new XmlDocument();
                // Each candidate's location is loaded as its own XML document, so every listed
                // package must be reachable, or the call throws.
                infoFile.Load(fileLocation);

                string versionInfo = infoFile.SelectSingleNode("Package").Attributes["version"].Value;

                if (string.IsNullOrEmpty(fwVersion))
                {
                    fwVersion = versionInfo;
                        targetNode = obNodePoint[i];
                }
                else if (FWCheck.CompareFWVersion(fwVersion, versionInfo) == -1)
                {
                    fwVersion = versionInfo;
                    targetNode = obNodePoint[i];
                }
            }
            fileLocation = targetNode.SelectSingleNode("./location").InnerText;
                if (isLocal && !string.IsNullOrWhiteSpace(localFWRootDir))
                {
                    fileLocation = Path.Combine(localFWRootDir, Path.GetFileNameWithoutExtension(fileLocation), Path.GetFileName(fileLocation));
                }
            return fileLocation;
        }



        /// <summary>
        /// Matches System entries on machineType and on the OS name taken from OperatingSystem. For
        /// any other OS, strOS stays empty and only entries with os='' could match. Among the
        /// matches it keeps firmware packages and picks the highest Version the same way as
        /// GetFWXMLPath. It returns an empty string when nothing qualifies.
        /// </summary>
        public static string GetCustomizeRepoFWXMLPath(string repo_path, bool isLocal, string machineType, string localFWRootDir = "")
        {
            string fileLocation = string.Empty;
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(repo_path);
            string strOS = string.Empty;
            switch (OperatingSystem)
            {
                case "Win10": { strOS = "Windows 10"; break; }
                case "Win11":{ strOS = "Windows 11"; break; }
            }
            XmlNodeList obNodePoint = xmlDocument.SelectNodes("/Database/Package/SystemCompatibility/System[@mtm='" + machineType + "' and @os='" + strOS + "']");
            if (obNodePoint.Count <= 0)
            {
                return fileLocation;
            }
            XmlNode targetNode = null;
            string fwVersion = string.Empty;
            for (int i = 0; i < obNodePoint.Count; i++)
            {
                // The System node's grandparent is the Package element carrying description,
                // Version, FileName and LocalPath. The description is uppercased, and the spaces
                // around the keywords mean a description that starts or ends with FIRMWARE does
                // not match.
                var desc = obNodePoint[i].ParentNode.ParentNode.Attributes["description"].Value.ToString().ToUpper();
                // !!! Important!!! The below code filtering is only for EN language.
                if (desc.Contains(" FIRMWARE ") || desc.Contains(" FW "))
                {
                    if (targetNode == null)
                    {
                        targetNode = obNodePoint[i];
                        fwVersion = obNodePoint[i].ParentNode.ParentNode.SelectSingleNode("./Version").InnerText;
                    }
                    else
                    {
                        var newVersion = obNodePoint[i].ParentNode.ParentNode.SelectSingleNode("./Version").InnerText;
                        if (FWCheck.CompareFWVersion(fwVersion, newVersion) == -1)
                        {
                            targetNode = obNodePoint[i];
                            fwVersion = newVersion;
                        }
                    }
                }

            }
            if (targetNode == null || string.IsNullOrWhiteSpace(fwVersion))
            {
                return fileLocation;
            }
            if (isLocal && !string.IsNullOrWhiteSpace(localFWRootDir))
            {
                // The local form mirrors GetFWXMLPath: with root "D:\r" and FileName "fw.xml" it
                // gives "D:\r\fw\fw.xml".
                var fileName = targetNode.ParentNode.ParentNode.SelectSingleNode("./FileName").InnerText;
                fileLocation = Path.Combine(localFWRootDir, Path.GetFileNameWithoutExtension(fileName), fileName);
            }
            else
            {
                // LocalPath is appended by plain concatenation, so it must begin with a separator.
                // For example, "C:\repo" + "\pkgs\fw.xml" gives "C:\repo\pkgs\fw.xml".
                fileLocation = Path.GetDirectoryName(repo_path) + targetNode.ParentNode.ParentNode.SelectSingleNode("./LocalPath").InnerText;
            }
            return fileLocation;
        }

        /// <summary>
        /// Splits the extract command at its first space into an executable, resolved against the
        /// XML's folder, and its arguments. It runs the executable through ProccessFirmware with a
        /// two-minute wait, but only if the file exists and reports Trusted. Afterwards it
        /// force-kills any process named after the executable with ".tmp", e.g. "setup.tmp". All
        /// exceptions are swallowed, so the caller cannot tell whether extraction happened.
        /// </summary>
        public static void ExtractFWPackage(string FWXmlPath, string extractCommand="")
        {
            try
            {
                if (String.IsNullOrWhiteSpace(extractCommand))
                {
                    extractCommand = ReadXML.GetExtractCommand(FWXmlPath);
                }
               
                if (string.IsNullOrWhiteSpace(extractCommand))
                {
                    return;
                }
                // With no space, IndexOf returns -1, Substring throws, and the empty catch ends
                // the call.
                var iCmdLineIndex = extractCommand.IndexOf(' ');
                string FWExePath = extractCommand.Substring(0, iCmdLineIndex);
                var FWExeDir = Path.Combine(Path.GetDirectoryName(FWXmlPath), FWExePath);
                
                 string arguments =extractCommand.Substring(iCmdLineIndex + 1);
                if (File.Exists(FWExeDir))
                {
                    string sFileName = System.IO.Path.GetFileNameWithoutExtension(FWExeDir) + ".tmp";

                    if (Evritra.CertificateValidation.FileValidator.GetTrustStatus(FWExeDir) != Evritra.CertificateValidation.TrustStatus.Trusted)
                    {
                        return;
                    }
                    DockManager.GetProcessInfo.ProccessFirmware(FWExeDir, arguments, Constants.WaitingTime2Minutes, "ExtractFWPackage()");
                    Process.Start("taskkill", "/F /IM \"" + sFileName.Replace("\"", "") + "\"")?.Dispose();
                }
               
            }
            catch (Exception) { }
        }

       
        /// <summary>
        /// Clears the flag and the progress value when a monitored download completes.
        /// DownloadFWAsync also resets both after its await, so whichever runs first leaves them
        /// cleared.
        /// </summary>
        private static void wc_completed(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (!enableDownloadProgress)
                {
                    return;
                }
                enableDownloadProgress = false;
                FWDownload.downloadProgress = 0;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Throttles updates to steps of 10 or more. Starting from 0, 5% is ignored and 12%
            // stores 12; the value then stays at 12 until 22% arrives.
            if (e.ProgressPercentage - downloadProgress >= 10)
            {
                downloadProgress = e.ProgressPercentage;
            }
        }        
       
    }
}
