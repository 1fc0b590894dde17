/*
 * Reads firmware update history for one dock from a WMI class in a custom namespace on the local
 * machine. The given ID is escaped and matched against DockId, MACAddress and SerialNumber. Each
 * returned object is copied property by property into an UpdateHistoryDetails, and the list is
 * sorted on its date text in descending order. Failures are logged and swallowed, and saving does
 * nothing, so the WMI store is only read here.
 */
using DockManger.Model;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace DockManger.DealHelper
{
    class UpdatesHistoryWmiHelper : IUpdateFirmWareSaveHelper
    {
        //管理范围
        private const string MANAGEMENTSCOPE = @"\\.\root\Evritra\Dock_Manager";

        //存储WMI COM更新记录库bin查询语
        private const string QUERY = "SELECT * FROM DockManager WHERE DockId='{0}' OR MACAddress='{0}' OR SerialNumber='{0}'";

        /// <summary>
        /// 更新记录通过WMI COM展示
        /// </summary>
        public List<UpdateHistoryDetails> GetUpdateFirmWareInfo(string dockID)
        {
           List<UpdateHistoryDetails> updateHistoryDetailsList = new List<UpdateHistoryDetails>();

            // A null or empty ID skips WMI entirely and yields an empty list.
            if (!string.IsNullOrEmpty(dockID))
            {
                try
                {
                    //设置管理范围
                    ManagementScope managementScope = new ManagementScope(MANAGEMENTSCOPE);
                    //连接范围
                    managementScope.Connect();
                    //Query of the library based on the above management WMI DockManager search class method
                    string escapedDockID = dockID.Replace("\\", "\\\\").Replace("'", "\\'");
                    // The ID was escaped just above for a WQL quoted literal: backslashes are
                    // doubled first, so the backslash added before each quote is not doubled
                    // again, and a'b becomes a\'b. The same value fills all three {0} slots, so a
                    // record matching any one of the three identifiers is returned.
                    ObjectQuery objectQuery = new ObjectQuery(string.Format(QUERY, escapedDockID));
                    
                    using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(managementScope, objectQuery))
                    {
                        using ManagementObjectCollection moRegedCollection = moSearcher.Get();
                        //If the query to the relevant information is not empty, please construct updateHistoryDetails class and prepare information display
                        if (moRegedCollection != null && moRegedCollection.Count != 0)
                        {
                            foreach (ManagementBaseObject managementBaseObject in moRegedCollection)
                            {
                                UpdateHistoryDetails updateHistoryDetails = new UpdateHistoryDetails();
                                // A property without a value (e.g. no error code) is read as null.
                                updateHistoryDetails.OldVersion = managementBaseObject.GetPropertyValue("OldVersion")?.ToString();
                                updateHistoryDetails.UpdatedVersion = managementBaseObject.GetPropertyValue("NewVersion")?.ToString();
                                updateHistoryDetails.Status = managementBaseObject.GetPropertyValue("UpdateStatus")?.ToString();
                                updateHistoryDetails.DeviceModel = managementBaseObject.GetPropertyValue("MachineType")?.ToString();
                                updateHistoryDetails.ErrorCode = managementBaseObject.GetPropertyValue("ErrorCode")?.ToString();
                                updateHistoryDetails.DateUpdated = managementBaseObject.GetPropertyValue("FWUpdateDate")?.ToString();
                                updateHistoryDetails.SerialNumber = managementBaseObject.GetPropertyValue("SerialNumber")?.ToString();

                                updateHistoryDetailsList.Add(updateHistoryDetails);
                            }
                        }
                    }

                    // OrderByDescending compares the date strings as text, not as parsed dates,
                    // and records with a null date end up last.
                    updateHistoryDetailsList = updateHistoryDetailsList.OrderByDescending(x => x.DateUpdated).ToList();
                }
                catch (System.Exception ex)
                {
                    // Any failure from connecting, querying or reading properties lands here; the
                    // list is returned as it stood, which may hold records already added but not
                    // yet sorted.
                    LoggerController.Write(nameof(UpdatesHistoryPageController) + "." + nameof(UpdatesHistoryPageController.CheckIfUpdatesHistoryNotEmpty), ex.Message + "Operation:Error", logTypeEnum.NORMAL_OPERATION);
                }
            }



            return updateHistoryDetailsList;
        }

        public void SaveUpdateFirmWareInfo(List<UpdateHistoryDetails> updateHistoryDetailsList)
        {
            // Nothing is written; with this helper the history shown is only what the WMI class
            // already holds.
            return;
        }
    }
}
