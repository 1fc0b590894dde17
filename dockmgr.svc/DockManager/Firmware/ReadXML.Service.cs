using System.Data;
using System.IO;
using System.Xml;

namespace DockManager.Firmware
{
    // The part of the log tool's ReadXML that only the service calls (FWUpdate).

    public partial class ReadXML
    {
        /// <summary>
        /// Reads an online catalog (&lt;machinetype&gt;_&lt;OS&gt;.xml in the dock's Packages folder) into a DBFile table: one
        /// row for the newest firmware package (category Product or Advanced Firmware) whose package XML has been
        /// downloaded beside the catalog, in &lt;package name&gt;\&lt;package name&gt;.xml.
        /// </summary>
        public static DataSet GetMachineXMLDATA(string catalogPath, string machineType)
        {
            var dsMachine = new DataSet();
            DataTable dtMachine = DBFile();
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(catalogPath);
            string latestVersion = string.Empty;
            foreach (XmlNode package in xmlDocument.SelectNodes("/packages/package[category='Product Firmware' or category='Advanced Firmware']"))
            {
                string location = package.SelectSingleNode("location").InnerText;
                string fileName = location.Substring(location.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
                string localPath = Path.Combine(Path.GetDirectoryName(catalogPath), Path.GetFileNameWithoutExtension(fileName), fileName);
                string version = GetFWVersion(localPath);
                if (string.IsNullOrEmpty(version) || (latestVersion != string.Empty && FWCheck.CompareFWVersion(latestVersion, version) != -1))
                {
                    continue;
                }
                latestVersion = version;
                dtMachine.Rows.Clear();
                dtMachine.Rows.Add(location, fileName, localPath, package.SelectSingleNode("category").InnerText);
            }
            dsMachine.Tables.Add(dtMachine);
            return dsMachine;
        }

        /// <summary>
        /// Reads a custom repository's database.xml (in the dock's Packages folder) into a DBFile table: one row for
        /// the newest firmware package (description with " Firmware " or " FW ") listed for the machine type and
        /// this OS; LocalPath is where its package XML is downloaded, &lt;package name&gt;\&lt;FileName&gt; beside database.xml.
        /// </summary>
        public static DataSet GetDatabaseXMLData(string databasePath, string machineType)
        {
            var dsDatabase = new DataSet();
            DataTable dtDatabase = DBFile();
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(databasePath);
            string os = FWDownload.OperatingSystem == "Win11" ? "Windows 11" : FWDownload.OperatingSystem == "Win10" ? "Windows 10" : string.Empty;
            string latestVersion = string.Empty;
            foreach (XmlNode system in xmlDocument.SelectNodes("/Database/Package/SystemCompatibility/System[@mtm='" + machineType + "' and @os='" + os + "']"))
            {
                XmlNode package = system.ParentNode.ParentNode;
                string description = package.Attributes["description"].Value;
                string version = package.SelectSingleNode("Version").InnerText;
                if ((!description.ToUpper().Contains(" FIRMWARE ") && !description.ToUpper().Contains(" FW "))
                    || (latestVersion != string.Empty && FWCheck.CompareFWVersion(latestVersion, version) != -1))
                {
                    continue;
                }
                latestVersion = version;
                string fileName = package.SelectSingleNode("FileName").InnerText;
                dtDatabase.Rows.Clear();
                dtDatabase.Rows.Add(package.SelectSingleNode("LocalPath").InnerText, fileName,
                    Path.Combine(Path.GetDirectoryName(databasePath), Path.GetFileNameWithoutExtension(fileName), fileName), description);
            }
            dsDatabase.Tables.Add(dtDatabase);
            return dsDatabase;
        }
    }
}
