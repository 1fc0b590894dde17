/*
 * An update strategy with the same state steps as UpdateSoftWareWithoutStepByStep. Start clears
 * the cancel flag and enters UPDATE_START, the ongoing step enters UPDATE_ING, and cancel sets the
 * flag and returns to NONE. End maps UPDATE_SUCESS to the success dialog and anything else to the
 * failure dialog.
 */
using System;
using System.Threading.Tasks;
using DockManger.Data;

namespace DockManger.ViewModel
{
    internal class UpdateSoftWareTransfersBefore : UpdateSoftWareTypeBase
    {
        public override void UpdateSoftwareCancel()
        {
            this.IsCancel = true;
            this.SoftWareUpdateStatus = SOFTWAREUPDATESTATUS.NONE;
            return;
        }

        public override DealMsgUIShowEnum UpdateSoftwareEnd()
        {
            return SoftWareUpdateStatus == SOFTWAREUPDATESTATUS.UPDATE_SUCESS ? DealMsgUIShowEnum.Software_Update_Successfully : DealMsgUIShowEnum.Software_Update_Failed;
        }

        public override DealMsgUIShowEnum UpdateSoftwareing()
        {
            this.SoftWareUpdateStatus = SOFTWAREUPDATESTATUS.UPDATE_ING;
            Task.Factory.StartNew(() =>
            {
            });
            return DealMsgUIShowEnum.Software_Update_Ongoing;
        }

        public override DealMsgUIShowEnum UpdateSoftwareStart()
        {
            // Clears a cancel left over from an earlier attempt before the new one starts.
            this.IsCancel = false;
            this.SoftWareUpdateStatus = SOFTWAREUPDATESTATUS.UPDATE_START;
            return DealMsgUIShowEnum.Software_Update_Normal;
        }

        
    }   
}
