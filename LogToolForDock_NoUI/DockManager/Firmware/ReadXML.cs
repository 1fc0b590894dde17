/*
 * Reads signed firmware package descriptions in XML and turns them into data for installation.
 * Each reader loads the package file into an XmlDocument and passes the text of the first
 * X509Certificate element to CertificateStruct.CheckFrimwareXMLIsValid. Only after that check does
 * it read nodes under /Package: the Files list for hash checks, ExtractCommand, the Install
 * command line, or the external detection command. GetExtractCommand creates a folder named after
 * the extractor's first token, and GetCMDArguements substitutes that same folder into the install
 * command line. The static NodePoint serves every method as a cursor, so concurrent calls
 * overwrite each other's position.
 */
using Evritra.CertificateValidation;
using System;
using System.Data;
using System.IO;
using System.Xml;
using DockManager.Certificate;

namespace DockManager.Firmware
    
{
    public partial class ReadXML
    {
        /// <summary>
        /// Cursor that each reader reassigns while descending the document; no method relies on its
        /// value from an earlier call.
        /// </summary>
        static XmlNode NodePoint;
        /// <summary>
        /// Builds an empty table with four string columns: Location, FileName, LocalPath and
        /// Category.
        /// </summary>
        public static DataTable DBFile()
        {
 
            return new DataTable
            {
                Columns =
                {
                    { "Location", typeof(string) },
                    { "FileName", typeof(string) },
                    { "LocalPath", typeof(string) },
                    { "Category", typeof(string) }
                }
            };
        }

        /// <summary>
        /// Builds the empty table that GetFirmwareXMLData fills; its column names are the ones
        /// FWCheck.CalculateHashAndCompareCRC reads.
        /// </summary>
        public static DataTable FWFile()
        {

            return new DataTable
            {
                Columns =
                {
                    { "FileType", typeof(string) },
                    { "Name", typeof(string) },
                    { "CRC", typeof(string) }
                }
            };
        }

        /// <summary>
        /// Returns a DataSet holding one FWFile table, with one row per file under /Package/Files.
        /// The DataSet has no tables when the file is missing, the root is empty, the certificate
        /// check fails, or any exception occurs. Callers must allow for that before reading
        /// Tables[0].
        /// </summary>
        public static DataSet GetFirmwareXMLData(string local_path, string machineType)
        {
            var dsFirmware = new DataSet();

            try
            {
                string fileName = string.Empty;
                string crcData = string.Empty;

                if (!File.Exists(local_path))
                {
                    return dsFirmware;
                }

                XmlDocument xmlDocument = new XmlDocument();

                try
                {
                    // Opening requests write access while letting other handles only read. If
                    // loading from the stream throws, a second Load on the same stream is tried.
                    // If opening or that retry throws, the outer catch loads by path, and a
                    // failure there reaches the method-wide catch.
                    using (FileStream stream = File.Open(local_path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    {
                        try
                        {
                            if (stream.Position > 0)
                            {
                                stream.Position = 0;
                            }
                            xmlDocument.Load(stream);


                        }
                        catch
                        {
                            xmlDocument.Load(stream);

                        }

                    }
                }
                catch
                {
                    xmlDocument.Load(local_path);
                }
                if (xmlDocument.DocumentElement == null)
                {
                    return dsFirmware;
                }

                // Expected shape: Package contains Files, which holds one element per file type,
                // each holding File elements with Name and CRC children.
                NodePoint = xmlDocument.SelectSingleNode("/Package");
                NodePoint = NodePoint.SelectSingleNode("Files");

                // Without an X509Certificate element the indexer yields null and the InnerText
                // access throws; the outer catch turns that into an empty result.
                if (!CertificateStruct.CheckFrimwareXMLIsValid(xmlDocument.GetElementsByTagName("X509Certificate")[0].InnerText))
                {
                    return dsFirmware;
                }

                DataTable dtFirmware = FWFile();
                foreach (XmlNode item in NodePoint.ChildNodes)
                {
                    DataRow dr = dtFirmware.NewRow();
                    // The element name becomes the FileType, which is the value
                    // CalculateHashAndCompareCRC matches packageType against.
                    string FileType = item.Name;
                    XmlNode subNode = item.SelectSingleNode("File");
                   

                    if (item != null)
                    {
                        // With more than one child, every child is taken as a file entry whatever
                        // its name, and each gives its own row. Example: a Firmware element
                        // holding two File elements yields two rows with FileType "Firmware". With
                        // a single child, only a child named File is read; under any other name
                        // subNode is null and the read ends in the catch.
                        if (item.ChildNodes.Count > 1)
                        {
                            foreach (XmlNode fileNode in item.ChildNodes)
                            { 
                                dr = dtFirmware.NewRow();
                                fileName = fileNode.SelectSingleNode("Name").InnerText;
                                crcData = fileNode.SelectSingleNode("CRC").InnerText;
                                dr["FileType"] = FileType;
                                dr["Name"] = fileName;
                                dr["CRC"] = crcData;
                                dtFirmware.Rows.Add(dr);
                            }

                            continue;
                        }

                        fileName = subNode.SelectSingleNode("Name").InnerText;
                        crcData = subNode.SelectSingleNode("CRC").InnerText;
                        dr["FileType"] = FileType;
                        dr["Name"] = fileName;
                        dr["CRC"] = crcData;
                        dtFirmware.Rows.Add(dr);
                    }
                }
                dsFirmware.Tables.Add(dtFirmware);
            }
            catch (Exception)
            {
                return dsFirmware;
            }
            return dsFirmware;
        }


        /// <summary>
        /// Builds "command line;return code;version" for the install step. Once the document is
        /// loaded, no exception is caught here, so a missing element or attribute reaches the
        /// caller. Example: C:\pkg\fw.xml with ExtractCommand "tool.exe /x:%PACKAGEPATH%", Install
        /// rc="0", Cmdline "%PACKAGEPATH%\setup.exe /s" and version "1.2.3" returns
        /// "C:\pkg\tool\setup.exe /s;0;1.2.3".
        /// </summary>
        public static string GetCMDArguements(string local_Path)
        {
            string cmdSwitch = string.Empty;
            string workingDir = FWCheck.GetDirectoryName(local_Path);

            if (!File.Exists(local_Path))
            {
                return cmdSwitch;
            }
            XmlDocument xmlDocument = new XmlDocument();

            try
            {
                using (FileStream stream = File.Open(local_Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    try
                    {
                        if (stream.Position > 0)
                        {
                            stream.Position = 0;
                        }
                        xmlDocument.Load(stream);


                    }
                    catch
                    {
                        xmlDocument.Load(stream);

                    }

                }
            }
            catch
            {
                xmlDocument.Load(local_Path);
            }
            if (xmlDocument.DocumentElement == null)
            {
                return cmdSwitch;
            }
            if (!CertificateStruct.CheckFrimwareXMLIsValid(xmlDocument.GetElementsByTagName("X509Certificate")[0].InnerText))
            {
                return cmdSwitch;
            }
            NodePoint = xmlDocument.SelectSingleNode("/Package");
            string fileVersion = NodePoint.Attributes["version"].InnerText;
            // Keeps only the first space-separated token of the extract command, without folder or
            // extension, so exeFilePath names the same folder GetExtractCommand extracts into.
            string exeFileName = Path.GetFileNameWithoutExtension(NodePoint.SelectSingleNode("ExtractCommand").InnerText.Split(' ')[0]);
            NodePoint = NodePoint.SelectSingleNode("Install");
            string returnCodeValue = NodePoint.Attributes["rc"].InnerText;
            string cmdLine = NodePoint.SelectSingleNode("Cmdline").InnerText;
            string exeFilePath = Path.Combine(workingDir, exeFileName);
            cmdLine = cmdLine.Replace("%PACKAGEPATH%", exeFilePath);
            cmdSwitch = cmdLine + ";" + returnCodeValue + ";" + fileVersion;
            return cmdSwitch;
        }


        /// <summary>
        /// Returns the ExtractCommand text. The result is empty when the file is missing, has no
        /// root, or fails the certificate check; errors while loading by path or looking up nodes
        /// reach the caller.
        /// </summary>
        public static string GetExtractCommand(string filePath)
        {
            string extractCommand = string.Empty;

            if (!File.Exists(filePath))
            {
                return "";
            }
            XmlDocument xmlDocument = new XmlDocument();

            try
            {
                using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {              
                    try
                    {
                        if (stream.Position > 0)
                        {
                            stream.Position = 0;
                        }
                        xmlDocument.Load(stream);
                    }
                    catch
                    {
                        xmlDocument.Load(stream);
                    }
                }
            }
            catch
            {
                xmlDocument.Load(filePath);
            }
           
            if (xmlDocument.DocumentElement == null)
            {
                return "";
            }
            if (!CertificateStruct.CheckFrimwareXMLIsValid(xmlDocument.GetElementsByTagName("X509Certificate")[0].InnerText))
            {
                return "";
            }

            extractCommand = xmlDocument.SelectSingleNode("/Package/ExtractCommand").InnerText;
            string FWExePath = extractCommand.Split(' ')[0];
            // The extraction folder is created only when the placeholder is present. It sits next
            // to the package and is named after the first token without its extension. The
            // placeholder becomes that folder plus a trailing backslash. Example: "tool.exe
            // /x:%PACKAGEPATH%" beside C:\pkg\fw.xml gives "tool.exe /x:C:\pkg\tool\".
            if (extractCommand.Contains("%PACKAGEPATH%"))
            {
                string extractPath = System.IO.Path.GetDirectoryName(filePath) + "\\" + System.IO.Path.GetFileNameWithoutExtension(FWExePath);
                if (!Directory.Exists(extractPath))
                {
                    Directory.CreateDirectory(extractPath);
                }

                extractCommand = extractCommand.Replace("%PACKAGEPATH%", extractPath + @"\");
            }

            return extractCommand;
        }

        /// <summary>
        /// Returns "command;return code;arguments" read from Package &gt; Dependencies &gt; And
        /// &gt; _ExternalDetection. %PACKAGEPATH% becomes the package folder without a trailing
        /// backslash. Example: "%PACKAGEPATH%\detect.exe -a 1" with rc="0" beside C:\pkg\fw.xml
        /// gives "C:\pkg\detect.exe;0;-a 1".
        /// </summary>
        public static string GetExternalDetectionCMD(string filePath,string machineType)
        {
            string cmdSwitch = string.Empty;
            string externalDetectionCMD=string.Empty;
            string workingDir = string.Empty;
            workingDir=FWCheck.GetDirectoryName(filePath);
          
            if (!File.Exists(filePath))
            {      
                return cmdSwitch;              
            }
            XmlDocument xmlDocument = new XmlDocument();

            try
            {
                using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {              
                    try
                    {
                        if (stream.Position > 0)
                        {
                            stream.Position = 0;
                        }
                        xmlDocument.Load(stream);
                    }
                    catch
                    {
                        xmlDocument.Load(stream);
                    }
                }
            }
            catch
            {
                xmlDocument.Load(filePath);
            }
          
            if (xmlDocument.DocumentElement == null)
            {
                return cmdSwitch;
            }
            if (!CertificateStruct.CheckFrimwareXMLIsValid(xmlDocument.GetElementsByTagName("X509Certificate")[0].InnerText))
            {
                return cmdSwitch;
            }

            NodePoint = xmlDocument.SelectSingleNode("/Package");
            NodePoint = NodePoint.SelectSingleNode("Dependencies");
            NodePoint = NodePoint.SelectSingleNode("And");
            NodePoint = NodePoint.SelectSingleNode("_ExternalDetection");
            externalDetectionCMD = NodePoint.InnerText;          
            string returnCodeValue = NodePoint.Attributes["rc"].InnerText;         
            // Splitting on single spaces breaks quoted arguments apart; rejoining them with one
            // space each restores the original spacing between the pieces.
            string[] splitCommand = externalDetectionCMD.Split(' ');
            string extCMDArguments = string.Empty;
            int i = 1;
            //assigning only command to externalDectionCMD variable.
            externalDetectionCMD = splitCommand[0].ToString();

            for (; i <= splitCommand.Length - 1; i++)
            {
                extCMDArguments = extCMDArguments + splitCommand[i] + " ";
            }

            if (externalDetectionCMD.Contains("%PACKAGEPATH%"))
            {
                externalDetectionCMD = externalDetectionCMD.Replace("%PACKAGEPATH%", workingDir);
            }

            if (extCMDArguments.Contains("%PACKAGEPATH%"))
            {
                extCMDArguments = extCMDArguments.Replace("%PACKAGEPATH%", workingDir);
            }

            // Drops the space added after the last argument; with no arguments the third field is
            // empty.
            extCMDArguments = extCMDArguments.Trim();
            
            cmdSwitch = externalDetectionCMD + ";" + returnCodeValue + ";" + extCMDArguments;
            
            return cmdSwitch;
        }

        /// <summary>
        /// Reads the version attribute of /Package, in the form CompareFWVersion expects. Unlike
        /// the other readers, it opens the file read-only and performs no certificate check. Any
        /// error, including a missing file or attribute, yields an empty string.
        /// </summary>
        public static string GetFWVersion(string filePath)
        {
            string fileVersion = "";
            try
            {
                XmlDocument xmlDocument = new XmlDocument();

                using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    xmlDocument.Load(stream);
                }

                fileVersion = xmlDocument.SelectSingleNode("/Package").Attributes["version"].InnerText;

            }
            catch (Exception)
            {
                fileVersion = "";
                return fileVersion;
            }
            return fileVersion;
        }
    }
}
