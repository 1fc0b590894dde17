using System;
using System.Data;

namespace DockManager.Firmware
{
    // The parts of the log tool's ReadXML and FWCheck that only the service calls (FWUpdate).
    // Their package reading and version check belong to the firmware job and are not written yet.

    public partial class ReadXML
    {
        /// <summary>The packages of machineType in an online catalog (&lt;machinetype&gt;_&lt;os&gt;.xml), as DBFile rows.</summary>
        public static DataSet GetMachineXMLDATA(string catalogPath, string machineType)
        {
            throw new NotImplementedException(nameof(GetMachineXMLDATA));
        }

        /// <summary>The packages of machineType in a custom repository's database.xml, as DBFile rows.</summary>
        public static DataSet GetDatabaseXMLData(string databasePath, string machineType)
        {
            throw new NotImplementedException(nameof(GetDatabaseXMLData));
        }
    }

    public partial class FWCheck
    {
        /// <summary>Runs the package's version tool and answers "...|update", "...|noupdate" or "nofwuinstaller".</summary>
        public static string ExecuteFirmwareVersionTool(DataSet firmwareData, string machineType, string localPath, int query_way, string FWversion, bool noShow)
        {
            throw new NotImplementedException(nameof(ExecuteFirmwareVersionTool));
        }
    }
}
