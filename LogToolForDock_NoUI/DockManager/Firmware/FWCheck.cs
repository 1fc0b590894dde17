/*
 * Checks firmware files on disk against their package description and compares version strings.
 * CalculateHashAndCompareCRC walks the DataSet built by ReadXML.GetFirmwareXMLData and hands each
 * file of the requested type to CheckSumValue. CheckSumValue hashes that file with SHA-256 and
 * compares the result with the CRC text listed for it. ReadFWInfo pulls a key=value entry out of
 * multi-line text.
 */
using DockManager.Certificate;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;


namespace DockManager.Firmware
{
    public partial class FWCheck
    {
        /// <summary>
        /// Returns -1 when FWVersion is lower, 1 when it is higher, 0 when equal, and -2 when the
        /// two strings have different numbers of parts. Example: "v1.2.10" against "1.3.0" becomes
        /// [1,2,10] and [1,3,0], and the second part gives 2 &lt; 3, so the result is -1. "1.2"
        /// against "1.2.0" gives -2 without comparing any part. A non-numeric part makes int.Parse
        /// throw.
        /// </summary>
        public static int CompareFWVersion(string FWVersion, string newVersion)
        {
            FWVersion = FWVersion.TrimStart(new char[] { 'v', 'V' });
            newVersion = newVersion.TrimStart(new char[] { 'v', 'V' });

            string[] vValues = FWVersion.Split('.');
            string[] newvValues = newVersion.Split('.');
            if (vValues.Length == newvValues.Length)
            {
                for (int i = 0; i < vValues.Length; i++)
                {
                    int cFWVersion = int.Parse(vValues[i]);
                    int cNewVersion = int.Parse(newvValues[i]);
                    if (cFWVersion < cNewVersion)
                    {
                        return -1; //requires update
                    }
                    else if (cFWVersion > cNewVersion)
                    {
                        return 1;
                    }
                }
                return 0; // doesn't require update
            }
            return -2; //version format isn't correct
        }

        /// <summary>
        /// Returns true only when at least one row has the given FileType and every such file
        /// passes CheckSumValue; the first mismatch returns false at once. No matching rows gives
        /// false, and a DataSet without tables gives false through the catch.
        /// </summary>
        public static bool CalculateHashAndCompareCRC(DataSet dsFirmware, string machineType, string local_Path, string packageType)
        {
            bool isSuccess = false;
            string strFileName = string.Empty;
            string strCRCValue = string.Empty;
            string strCalculatedHashValue = string.Empty;

            try
            {
                foreach (DataRow row in dsFirmware.Tables[0].Rows)
                {
                    if (row["FileType"].ToString() == packageType)
                    {                       
                        strFileName = row["Name"].ToString();
                        strCRCValue = row["CRC"].ToString();
                        if (!CheckSumValue(local_Path, strFileName, strCRCValue))
                        {
                            return false;
                        }
                        isSuccess = true;
                    }
                }
            }
            catch (Exception)
            {
                isSuccess = false;

            }
            return isSuccess;
        }
       

        /// <summary>
        /// Each line has its runs of spaces collapsed into single spaces and is matched
        /// case-insensitively against strInfo. The result is the text after the first '=' of the
        /// first matching line, including its leading space. Example: "Version   =  1.0.5" becomes
        /// "Version = 1.0.5" and yields " 1.0.5". A matching line must contain '='.
        /// </summary>
        public static string ReadFWInfo(string fwInfo, String strInfo)
        {
            string strResult = string.Empty;
            string s = string.Empty;

            string[] str;
            StringReader sr = new StringReader(fwInfo);
            String line;

            while ((line = sr.ReadLine()) != null)
            {
                str = line.Split(' ');
                foreach (string item in str)
                {
                    if (item != string.Empty)
                    {
                        s = s + item + " ";
                    }
                }
                s = s.Trim();

                if (s != null)
                {                   
                    if (s.ToLower().Contains(strInfo.ToLower()))
                    {                       
                        strResult = s.Split('=')[1].ToString();                       
                        return strResult;
                    }
                    // Cleared so the next line is rebuilt from nothing instead of being appended
                    // to this one.
                    s = string.Empty;

                }
                else
                {
                    return strResult;
                }
            }
            return strResult;
        }
        public static string GetDirectoryName(string path)
        {          
            return System.IO.Path.GetDirectoryName(path);
        }

        /// <summary>
        /// The file is looked up in the folder of local_Path. Returns false if the file is missing,
        /// or if any running process has the file's name without its extension.
        /// </summary>
        public static bool CheckSumValue(string local_Path, string fileName, string fileCRC)
        {
            bool result = false;
            string fileFullPath = GetDirectoryName(local_Path) + "\\" + fileName;
            if (!File.Exists(fileFullPath))
                return false;
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fileName)).Length > 0)
                return false;
            using SHA256 sha256 = SHA256.Create();
            string fileHashValue = "";
            using (FileStream stream = File.OpenRead(fileFullPath))
            {
                // Builds a lowercase hex string; the comparison below ignores case, so upper-case
                // CRC text also matches.
                foreach (byte b in sha256.ComputeHash(stream))
                {
                    fileHashValue += b.ToString("x2");                     
                }
            }
            if (fileHashValue.ToUpper() == fileCRC.ToUpper())
            {
                result = true;
            }
            else
            {
                result = false;
            }
          return result;

        }
    }
}
