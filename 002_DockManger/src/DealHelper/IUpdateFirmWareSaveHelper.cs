using DockManger.Model;
using System;
using System.Collections.Generic;

namespace DockManger.DealHelper
{
    interface IUpdateFirmWareSaveHelper
    {
        void SaveUpdateFirmWareInfo(List<UpdateHistoryDetails> updateHistoryDetailsList);

        List<UpdateHistoryDetails> GetUpdateFirmWareInfo(String dockID);
    }
}
