/*
 * Runs a dock firmware update from a per-machine-type XML package database and records the outcome
 * through WMI. ExecuteFWUpdateTool and FirmwareUpdate locate the database file the same way, read
 * its machine rows, and then read each row's command argument string. ExecuteFWUpdateTool asks
 * FWCheck whether an update applies and confirms that the updater executable exists.
 * FirmwareUpdate checks and runs the updater, and it reports start, result and messages through
 * MemoryMappedFileHelper. GenerateWMIUpdate then builds an UpdateInfo record and sends it through
 * DockManagerUpdate to WMIProvider.
 */
using DockManager.FileHandlerRegistry;
using DockManager.Firmware;
using DockManager.WMI;
using Evritra.CertificateValidation;
using System;
using System.Data;
using System.IO;
using static DockManager.WMI.WMIProvider;

namespace DockManager.Firmware
{
    public class FWUpdate
    {
        /// <summary>
        /// This provider reads the current firmware version in GenerateWMIUpdate and writes the
        /// finished update record in DockManagerUpdate.
        /// </summary>
        private WMIProvider wmip = new WMIProvider();
        private FWDownload fwd = new FWDownload();
        /// <summary>
        /// Returns a new, empty DataTable with one string column, FileName.
        /// </summary>
        public static DataTable UpdateFile()
        {
            DataTable table = new DataTable()
            {
                Columns = { { "FileName", typeof(string) } }
            };
            return table;
        }


        /// <summary>
        /// Execute the FW command execution utility 
        /// </summary>
        /// <param name="machineType">type of machine</param>
        /// <returns></returns>
        public string ExecuteFWUpdateTool(string machineType, int query_way, string FWversion, bool noShow = false)
        {
            // updateInfo starts empty. It is returned unchanged when the database file is missing,
            // when the machine table has no rows, or when an exception occurs before any row is
            // checked, so callers get "" in those cases.
            string updateInfo = string.Empty;

            try
            {
                string database = string.Empty;
                string localPath = string.Empty;
                bool subpkg = false;
                DataSet machineData = new DataSet();
                DataSet firmwareData = new DataSet();


                // The repository location chooses both the file and its reader. If the location
                // contains the download host, the file is "<machineType>_<OperatingSystem>.xml",
                // read with GetMachineXMLDATA. Any other location uses "database.xml", read with
                // GetDatabaseXMLData. Both files sit under Logger.GetFilePath() in
                // Packages\<machineType>.
                if (FileHandlerRegistry.FileHandlerRegistry.GetRepositoryLocation().Contains("download.evritra.com"))
                {
                    database = Logger.GetFilePath() + "\\Evritra" + "\\" + "DockManager" + "\\" + "Packages" + "\\" + machineType + "\\" + machineType + "_" + FWDownload.OperatingSystem + ".xml";
                    subpkg = true;
                }
                else
                {
                    database = Logger.GetFilePath() + "\\Evritra" + "\\" + "DockManager" + "\\" + "Packages" + "\\" + machineType + "\\" + "database.xml";
                    subpkg = false;
                }
                Logger.ProcessLogs("ExecuteFWUpdateTool()", database);


                // Returning here stops a missing file from reaching the XML readers, and the
                // caller gets the empty result.
                if (!File.Exists(database))
                {
                    Logger.ErrorLogs("ExecuteFWUpdateTool()", "Database file not found.");
                    return updateInfo;
                }
                if (subpkg)
                {
                    machineData = ReadXML.GetMachineXMLDATA(database, machineType);
                }

                else
                {
                    machineData = ReadXML.GetDatabaseXMLData(database, machineType);
                }

                string sFwVersion = string.Empty;

                // Tables[0] must exist. Every row is processed in turn, and updateInfo keeps only
                // the result of the last row.
                if (machineData.Tables[0].Rows != null && machineData.Tables[0].Rows.Count > 0)
                {
                    // Code logic verified only to include a single data rows, considering current FU App/utility.                          
                    foreach (DataRow dr in machineData.Tables[0].Rows)
                    {
                        localPath = dr["LocalPath"].ToString();
                        string repoPath = dr["Location"].ToString();


                        // The firmware data comes from the XML at the row's LocalPath. FWCheck
                        // then uses it to decide the result string, which is passed back unchanged
                        // unless the installer check below replaces it.
                        firmwareData = ReadXML.GetFirmwareXMLData(localPath, machineType);

                        updateInfo = FWCheck.ExecuteFirmwareVersionTool(firmwareData, machineType, localPath, query_way, FWversion, noShow);

                        if ((updateInfo.Contains("|update") || updateInfo.Contains("|noupdate")))
                        {
                            string[] ar = ReadXML.GetCMDArguements(localPath).Split(';');
                            string cmd = ar[0];
                            ar = cmd.Split(' ');
                            if (!File.Exists(ar[0]))
                            {
                                updateInfo = "nofwuinstaller";
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is logged, and the method returns whatever updateInfo held at that
                // point. This may be a result already set by an earlier row.
                Logger.ErrorLogs("ExecuteFWUpdateTool()", "Unhandle Exception/Something went wrong.\nException: " + ex.ToString());
                return updateInfo;
            }
            return updateInfo;
        }
        /// <summary>
        /// This field is static, so all FWUpdate instances share it. FirmwareUpdate overwrites it
        /// for each row before passing it to ProccessFirmware as the updater's argument string.
        /// </summary>
        private static string cmdLine = string.Empty;


        /// <summary>
        /// Firmware update procedure to update the dock firmware
        /// </summary>
        /// <param name="machineType">Machine Type</param>
        /// <param name="oldFWVersion">Current FW version</param>
        /// <param name="macAddress">MAC address</param>
        /// <returns>Update status</returns>
        public string FirmwareUpdate(string machineType, string oldFWVersion, string macAddress)
        {
            
            UpdateInfo updInfo = new UpdateInfo();
            string updateStatus = string.Empty;
            bool subpkg = false;
            string database = "";

     

            // exitCode and errorCode come from fields 1 and 2 of the row's command string.
            // returnCode holds the updater's result, which is compared as text with exitCode.
            string exitCode = string.Empty;
            string errorCode = string.Empty;
            string returnCode = string.Empty;
            string paramCode = string.Empty;
            string actionCode = string.Empty;
            string resourcePath = string.Empty;
            string currentErrorCode = string.Empty;
            string repository = FileHandlerRegistry.FileHandlerRegistry.GetRepositoryLocation();
            Logger.ProcessLogs("FirmwareUpdate()", "Updating Firmware.");


            // The database is chosen in the same way as in ExecuteFWUpdateTool. If the file is
            // missing, the method returns an empty status without sending any result to the
            // interface.
            if (repository.Contains("download.evritra.com"))
            {
                database = Logger.GetFilePath() + "\\Evritra" + "\\" + "DockManager" + "\\" + "Packages" + "\\" + machineType + "\\" + machineType + "_" + FWDownload.OperatingSystem + ".xml";
                subpkg = true;
            }
            else
            {
                database = Logger.GetFilePath() + "\\Evritra" + "\\" + "DockManager" + "\\" + "Packages" + "\\" + machineType + "\\" + "database.xml";
                subpkg = false;
            }

            if (!File.Exists(database))
            {
                Logger.ErrorLogs("FirmwareUpdate()", "Database file not found.");
                return updateStatus;
            }

            try
            {
                string localPath = string.Empty;
                string cmdLineTemp = string.Empty;
                string firstPath = string.Empty;
                DataSet machineData = new DataSet();

                if (subpkg)
                {
                    machineData = ReadXML.GetMachineXMLDATA(database, machineType);
                }
                else
                {
                    machineData = ReadXML.GetDatabaseXMLData(database, machineType);
                }


                // Each row runs its own updater. The returned status reflects the last row that
                // completed.
                if (machineData.Tables[0].Rows != null && machineData.Tables[0].Rows.Count > 0)
                {
                    // Code logic verified only to include a single data rows, considering current FU App/utility.
                    System.Data.DataTable dtFile = UpdateFile();
                    foreach (DataRow dr in machineData.Tables[0].Rows)
                    {
                        // The command string is expected as "<path> <args>;<expected exit
                        // code>;<error code>". If it has fewer than three ';' fields, indexing
                        // arrayCMD[1] or arrayCMD[2] throws, and the catch block sends "5".
                        string[] arrayCMD = ReadXML.GetCMDArguements(dr["LocalPath"].ToString()).Split(new char[] { ';' });


                        //find firmware name
                        int firstBlankIndex = arrayCMD[0].IndexOf(' ');
                        // A first command field with no space is the updater path alone, run
                        // without arguments.
                        firstPath = firstBlankIndex < 0 ? arrayCMD[0] : arrayCMD[0].Substring(0, firstBlankIndex);
                        cmdLine = firstBlankIndex < 0 ? "" : arrayCMD[0].Substring(firstBlankIndex + 1);

                        // When the active dock's query_way is 1 and the registry marks this
                        // machine type for update without disconnect, " /r" is added to the
                        // arguments. With no other arguments, cmdLine becomes " /r".
                        if (Dock.DockDetection.ActiveDockDevice.query_way == 1 && FileHandlerRegistry.FileHandlerRegistry.IsUpdateWithoutDisconnect(machineType))
                        {
                            cmdLine += " /r";
                        }


                        exitCode = arrayCMD[1];
                        errorCode = arrayCMD[2];
                        // An empty executable path sends result "5" and returns an empty status.
                        // The updater is not run.
                        if (firstPath != string.Empty)
                        {
                          
                                localPath = firstPath;
                          
                            

                            // The existence check runs before the trust check. A missing updater
                            // sends "5" and returns an empty status.
                            if (!File.Exists(localPath))
                            {
                                Logger.ErrorLogs("FirmwareUpdate()", "Firmware not found.");
                                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.DataType.FW_UPDATE_RESULT, "5".Length, "5");
                                return updateStatus;
                            }

                            // FileValidator gives the trust status of the updater file itself,
                            // before anything is started.
                            TrustStatus status = FileValidator.GetTrustStatus(localPath);

                            // Any trust status other than Trusted stops the
                            // update before the updater is launched, and result "7" is sent to the
                            // interface.
                            if (status != TrustStatus.Trusted)
                            {
                                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.DataType.FW_UPDATE_RESULT, "7".Length, "7");
                                return updateStatus;
                            }

                            // FW_UPDATE_START "1" is sent only after both the existence check and
                            // the trust check pass.
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.DataType.FW_UPDATE_START, "1".Length, "1");

                            // check whether 40AN nuc upgrade is stuck
                            if (string.Compare("40AN", machineType, true) == 0 && string.IsNullOrEmpty(Dock.DockDetection.ActiveDockDevice.dockDevice.FWVersion))
                            {
                                // fw is not available from ShowVer on nuc(stuck), we have to kill it
                                try
                                {
                                    // This runs only for a 40AN dock with an empty reported
                                    // firmware version. Processes whose name matches the updater's
                                    // file name without its extension are killed, and only while
                                    // the dock state is CALLING_SHOWVER. Any error here is logged,
                                    // and the update still goes ahead.
                                    System.Diagnostics.Process[] p = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(localPath));
                                    if (p.Length != 0)
                                    {
                                        Logger.ErrorLogs("FirmwareUpdate()", localPath + ": File is currenlty running.");
                                        if (Dock.DockDetection.ActiveDockDevice.DockState == Constants.DockStatus.CALLING_SHOWVER)
                                        {
                                            for (int ip = 0; ip < p.Length; ip++)
                                            {
                                                p[ip].Kill();
                                            }
                                        }
                                    }
                                }
                                catch (Exception ee)
                                {
                                    Logger.ErrorLogs("FirmwareUpdate()", ee.Message);
                                }
                            }

                            // The updater runs with the wait limit Constants.WaitingTime40Minutes.
                            // Its returned code decides pass or fail below.
                            returnCode = GetProcessInfo.ProccessFirmware(localPath, cmdLine, Constants.WaitingTime40Minutes, "FirmwareUpdate()");

                            // A pass needs the returned code to equal the expected exit code as an
                            // exact string. For example, exitCode "0" and returnCode "0" give
                            // "Pass;0;<errorCode>". Any difference gives
                            // "Fail;<returnCode>;<errorCode>".
                            if (returnCode == exitCode)
                            {
                                updateStatus = "Pass;" + returnCode.ToString() + ";" + errorCode;
                                Logger.ProcessLogs("FirmwareUpdate()", "Return Code: " + returnCode.ToString());

                                // For a 40AN dock only, a pass also sends a reboot notice as an
                                // FW_UPDATE_MESSAGE.
                                if (string.Compare("40AN", machineType, true) == 0)
                                {
                                    string rebootNotice = "OS reboot may needed if your dock can't be recognized after firmware upgrade.";
                                    MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.DataType.FW_UPDATE_MESSAGE, rebootNotice.Length, rebootNotice);
                                }
                            }
                            else
                            {
                                updateStatus = "Fail;" + returnCode.ToString() + ";" + errorCode;
                                Logger.ErrorLogs("FirmwareUpdate()", "Return Code: " + returnCode.ToString());
                            }

                        }
                        else
                        {
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.DataType.FW_UPDATE_RESULT, "5".Length, "5");
                            updateStatus = string.Empty;
                            return updateStatus;
                        }
                    }
                }
            }

            catch (Exception e)
            {
               
                    // Any exception in the try block, including one from parsing the command
                    // fields, sends result "5" before it is logged.
                    MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.DataType.FW_UPDATE_RESULT, "5".Length, "5");
                Logger.ErrorLogs("FirmwareUpdate()", "Failed to update Firmware.\nException: " + e.ToString());
                // returnCode is still empty if the exception happened before the updater ran,
                // giving "Exception;;errorCode".
                updateStatus = "Exception;" + returnCode + ";" + errorCode;
                return updateStatus;
            }

            return updateStatus;

        }


        /// <summary>
        /// Wmi update
        /// </summary> 
        public void GenerateWMIUpdate(string oldFWVersion, string mType, string exitCode, string macAddress, string FWVersion, string SNValue, string updateStat)
        {
            // Builds one update record from the arguments and the current time and stamps the
            // dock's info with that time. It then writes the record through WMI. Any exception is
            // logged only, and the caller is not told.
            try
            {
                UpdateInfo updInfo = new UpdateInfo();
                string resourcePath = string.Empty;
                // When no old version is given, the version is read from WMI for this machine
                // type.
                if (oldFWVersion == string.Empty)
                {
                    oldFWVersion = wmip.GetWMIFWVersion(mType);
                }

                string fw_UpdateDate;

                // The time is converted to UTC before formatting with "u", the sortable pattern
                // with a trailing Z. Without this step the local time would be labelled as UTC.
                DateTime updateTime = DateTime.Now;
                updateTime = updateTime.ToUniversalTime();
                fw_UpdateDate = updateTime.ToString("u");

                updInfo.fw_update_date = fw_UpdateDate;
                updInfo.old_version = oldFWVersion;
                updInfo.new_version = FWVersion;
                updInfo.update_status = updateStat;
                // The error text starts with the untrimmed code. The trimmed code is first looked
                // up in DicReturnCodeDesc. If it is not found, "0" gets a success note, and any
                // other code gets "(unknown error)". For example, "0" with no dictionary entry
                // becomes "0 (Firmware update successful)".
                updInfo.error_code = exitCode.ToString();



                // Generate error code description based on return code from process execution
                if (FWDownload.DicReturnCodeDesc.ContainsKey(exitCode.ToString().Trim()))
                {
                    updInfo.error_code = updInfo.error_code + " (" + FWDownload.DicReturnCodeDesc[exitCode.ToString().Trim()] + ")";
                }
                else if (string.Compare("0", exitCode.ToString().Trim(), true) == 0)
                {
                    updInfo.error_code += " (Firmware update successful)";
                }
                else
                {
                    updInfo.error_code += " (unknown error)";
                }

                updInfo.dock_id = SNValue;
                updInfo.hardwareID = mType;


                // The dock info is updated with the same timestamp before the WMI write. If
                // EditDockInfo throws, the WMI write is skipped.
                DockManagerProvider.DockInfo.EditDockInfo(updInfo.dock_id, fw_UpdateDate);

                DockManagerUpdate(updInfo);
            }

            catch (Exception e)
            {
                Logger.ErrorLogs("GenerateWMIUpdate()", e.Message);
            }
        }


        /// <summary>
        /// Copies each UpdateInfo field one to one into a WMIProvider DockUpdates object and hands
        /// it to Dock_Manager_Updates.
        /// </summary>
        private void DockManagerUpdate(UpdateInfo updateInfo)
        {
            DockManager.WMI.WMIProvider.DockUpdates dockUpdates = new DockUpdates();

            dockUpdates.FWUpdate = updateInfo.fw_update_date;
            dockUpdates.OldVersion = updateInfo.old_version;
            dockUpdates.NewVersion = updateInfo.new_version;
            dockUpdates.UpdatesStatus = updateInfo.update_status;
            dockUpdates.DockID = updateInfo.dock_id;
            dockUpdates.MachineType = updateInfo.hardwareID;
            dockUpdates.ErrorCode = updateInfo.error_code;

            wmip.Dock_Manager_Updates(dockUpdates);

        }

        /// <summary>
        /// Update information for WMI after update is done
        /// </summary>
        [Serializable]
        public class UpdateInfo
        {
            /// <summary>
            /// The timestamp is stored as formatted text, not as a DateTime.
            /// </summary>
            public string fw_update_date { get; set; }
            public string old_version { get; set; }
            public string new_version { get; set; }
            public string update_status { get; set; }
            public string dock_id { get; set; }
            public string hardwareID { get; set; }
            public string error_code { get; set; }
        }

        public class DeviceInfo
        {
            /// <summary>
            /// Holds a firmware version and a serial number as plain strings.
            /// </summary>
            public string fw_version { get; set; }
            public string sn_value { get; set; }
        }


        /// <summary>
        /// The methods' machineType parameters hide this instance field, so they neither read nor
        /// set it.
        /// </summary>
        string machineType = string.Empty;
        /// <summary>
        /// This public field is separate from the local updateInfo in ExecuteFWUpdateTool, which
        /// hides it, so that method never changes it.
        /// </summary>
        public string updateInfo = string.Empty;
    }
}
