/*
 * Defines the contract for storing and reading firmware update history, plus a wrapper that
 * forwards to whichever implementation it is constructed with. When reading, the wrapper supplies
 * the current dock's ID from GlobalData. It does nothing on save, or returns an empty list on
 * read, when the implementation or the dock data is missing.
 */
using DockManger.Data;
using DockManger.Model;
using System.Collections.Generic; 

namespace DockManger.DealHelper
{
    /// <summary>
    /// 保存更新interface
    /// </summary>
    interface IUpdateFirmWareSaveHelper
    {
        /// <summary>
        /// 保存更新信息
        /// </summary>
        /// <param name="updateHistoryDetailsList"></param>
        void SaveUpdateFirmWareInfo(List<UpdateHistoryDetails> updateHistoryDetailsList);

        /// <summary>
        /// 获取更新信息
        /// </summary>
        /// <param name="dockID"></param>
        /// <returns></returns>
        List<UpdateHistoryDetails> GetUpdateFirmWareInfo(string dockID);
    }

    /// <summary>
    /// 保存更新介绍入口
    /// </summary>
    class UpdateFirmWareSaveHelper
    { 
        private IUpdateFirmWareSaveHelper updateFirmWareSaveHelper;

        public UpdateFirmWareSaveHelper(IUpdateFirmWareSaveHelper updateFirmWareSaveHelper)
        {
            this.updateFirmWareSaveHelper = updateFirmWareSaveHelper;
        }

        public void SaveUpdateFirmWareInfo(List<UpdateHistoryDetails> updateHistoryDetailsList)
        {
            updateFirmWareSaveHelper?.SaveUpdateFirmWareInfo(updateHistoryDetailsList);
        }

        public List<UpdateHistoryDetails> GetUpdateFirmWareInfo()
        {
            // All three checks must pass before DockId is read; otherwise an empty list comes back
            // instead of a null reference error.
            if (updateFirmWareSaveHelper != null
                && GlobalData.DockRawInfo != null
                && GlobalData.DockRawInfo.dockDevice != null)
            {
                return updateFirmWareSaveHelper.GetUpdateFirmWareInfo(GlobalData.DockRawInfo.dockDevice.DockId);
            }
            return new List<UpdateHistoryDetails>();
        }
    }
}
