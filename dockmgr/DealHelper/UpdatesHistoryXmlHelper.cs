/*
 * Stores the whole firmware update history as one XML-serialized list in a file and reads it back.
 * Saving replaces the file only when there is at least one record. Reading ignores the dock ID and
 * returns every stored record, or an empty list when the file is absent.
 */
using System.IO;
using DockManger.Model;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DockManger.DealHelper
{
    class UpdatesHistoryXmlHelper : IUpdateFirmWareSaveHelper
    {
        /// <summary>
        /// A relative name, so the file is resolved against the process's current working
        /// directory.
        /// </summary>
        private string filePath = "UpdateFirmWareInfos.xml";

        /// <summary>
        /// 保存更新记录
        /// </summary>
        /// <param name="updateHistoryDetailsList"></param>
        public void SaveUpdateFirmWareInfo(List<UpdateHistoryDetails> updateHistoryDetailsList)
        {
            // A null or empty list leaves any existing file untouched rather than clearing it.
            if (updateHistoryDetailsList != null && updateHistoryDetailsList.Count > 0)
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<UpdateHistoryDetails>));
                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    xmlSerializer.Serialize(writer, updateHistoryDetailsList);
                }
            }
        }

        /// <summary>
        /// 获取更新记录
        /// </summary>
        /// <param name="dockID"></param>
        /// <returns></returns>
        public List<UpdateHistoryDetails> GetUpdateFirmWareInfo(string dockID)
        {
            List<UpdateHistoryDetails> updateHistoryDetailsList = new List<UpdateHistoryDetails>();
            if (File.Exists(filePath))
            {                
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<UpdateHistoryDetails>));
                using (StreamReader reader = new StreamReader(filePath))
                {
                    // Errors from opening the file or deserializing its contents are not caught
                    // here and reach the caller.
                    updateHistoryDetailsList = (List<UpdateHistoryDetails>)xmlSerializer.Deserialize(reader);
                }
            }
            return updateHistoryDetailsList;
        }
    }
}
