using Evritra.CertificateValidation;
using System;
using System.Data;
using System.IO;

namespace DockManager.Firmware
{
    // The part of the log tool's FWCheck that only the service calls (FWUpdate).

    public partial class FWCheck
    {
        /// <summary>
        /// Checks a downloaded package against the attached dock. The package XML must be signed by a trusted
        /// publisher and its installer must match the SHA-256 in its CRC (an installer that does not is deleted);
        /// the package's detection command (_ExternalDetection, the firmware tool) must be trusted and end with the
        /// return code the package lists. The dock's version (read with the tool's /ShowVer when the dock is not read
        /// through its billboard, or when it is unknown) is then compared with the package version.
        /// Returns "&lt;package version&gt;|update" or "&lt;package version&gt;|noupdate", "nofwuinstaller" when the tool is
        /// missing, and an empty string when no check was done.
        /// </summary>
        public static string ExecuteFirmwareVersionTool(DataSet firmwareData, string machineType, string localPath, int query_way, string FWversion, bool noShow)
        {
            string result = string.Empty;
            try
            {
                TrustStatus xmlStatus = new XMLFileValidator().GetTrustStatus(localPath);
                if (xmlStatus != TrustStatus.Trusted)
                {
                    Logger.ErrorLogs(Constants.ExecuteFirmwareVersionTool, localPath + ": " + xmlStatus);
                    return result;
                }

                if (!CalculateHashAndCompareCRC(firmwareData, machineType, localPath, Constants.Installer))
                {
                    foreach (DataRow row in firmwareData.Tables[0].Select(Constants.FileType + " = '" + Constants.Installer + "'"))
                    {
                        string fileName = row[Constants.NAME].ToString();
                        string filePath = GetDirectoryName(localPath) + "\\" + fileName;
                        if (File.Exists(filePath) && !CheckSumValue(localPath, fileName, row[Constants.CRC].ToString()))
                        {
                            File.Delete(filePath);
                        }
                    }
                    Logger.ErrorLogs(Constants.ExecuteFirmwareVersionTool, localPath + ": the installer does not match the SHA-256 in the package; deleted.");
                    return result;
                }

                // "command;rc;arguments"
                string[] detection = ReadXML.GetExternalDetectionCMD(localPath, machineType).Split(';');
                if (detection.Length < 3 || !File.Exists(detection[0]))
                {
                    Logger.ErrorLogs(Constants.ExecuteFirmwareVersionTool, "Firmware tool not found.");
                    return Constants.NoFWUInstaller;
                }
                TrustStatus toolStatus = FileValidator.GetTrustStatus(detection[0]);
                if (toolStatus != TrustStatus.Trusted)
                {
                    Logger.ErrorLogs(Constants.ExecuteFirmwareVersionTool, detection[0] + ": " + toolStatus);
                    return result;
                }

                string packageVersion = ReadXML.GetFWVersion(localPath);
                string detectionCode = GetProcessInfo.ProccessFirmware(detection[0], detection[2], Constants.WaitingTime1Minute, Constants.ExecuteFirmwareVersionTool);
                if (detectionCode != detection[1])
                {
                    Logger.ErrorLogs(Constants.ExecuteFirmwareVersionTool, "Detection returned " + detectionCode + " instead of " + detection[1] + ": the package does not apply to the attached dock.");
                    return packageVersion + Constants.NoUpdate;
                }

                if (query_way != 1 || string.IsNullOrEmpty(FWversion))
                {
                    if (!noShow)
                    {
                        MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_CallingShowVer, 0, string.Empty);
                    }
                    string output = GetProcessInfo.ProccessFirmware(detection[0], Constants.SHOW_VER, Constants.WaitingTime1Minute, Constants.GenerateDockDevice);
                    string toolVersion = ReadFWInfo(output, Constants.DOCK_VERSION).Trim();
                    if (string.IsNullOrEmpty(toolVersion))
                    {
                        toolVersion = ReadFWInfo(output, Constants.DOCK_FW_VERSION).Trim();
                    }
                    if (!string.IsNullOrEmpty(toolVersion))
                    {
                        FWversion = toolVersion;
                    }
                }

                result = packageVersion + (CompareFWVersion(FWversion, packageVersion) == -1 ? Constants.Update : Constants.NoUpdate);
                Logger.ProcessLogs(Constants.ExecuteFirmwareVersionTool, "Dock version: " + FWversion + ", package version: " + packageVersion + ", " + result);
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.ExecuteFirmwareVersionTool, ex.ToString());
                result = string.Empty;
            }
            return result;
        }
    }
}
