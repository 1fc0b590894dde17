/*
 * Holds the current update strategy and steps it through its states for the About page. CheckDock
 * creates the strategy and compares the installed version with the new one. UpdateSoftwareStart
 * and UpdateSoftwareStatusCheck call the strategy's step methods and send the returned
 * DealMsgUIShowEnum on SOFTWARE_UPDATE_MSG, which AboutPageViewModel turns into a dialog. Those
 * two calls use the strategy without a null check, so CheckDock must come first.
 */
using System;
using System.Linq;
using System.Windows;
using DockManger.Data;
using DockManger.Mvvmlight;

namespace DockManger.ViewModel
{
    /// <summary>
    /// 升级软件控制类
    /// </summary>
    internal class UpdateSoftWareManagment
    {
        private UpdateSoftWareTypeBase updateSoftWareTypeBase;
        private AboutPageViewModel aboutPageViewModel;
        public UpdateSoftWareManagment( AboutPageViewModel aboutPageViewModel)
        {
            this.aboutPageViewModel = aboutPageViewModel;

        }

        public SOFTWARESTATUS CheckDock(AboutPageViewModel.UpdateInfo updateInfo) // 是否可以升级，条件是1.硬件存在，2，软件版本比硬件版本高
        {
            updateSoftWareTypeBase = new UpdateSoftWareWithoutStepByStep();
            if (updateInfo == null || updateInfo.Version == null || updateInfo.NewVision == null)
            {
                return SOFTWARESTATUS.UPDATE_SUCCESS;
            }
            var v1Parts = updateInfo.Version.Split('.');
            var v2Parts = updateInfo.NewVision.Split('.');
            int maxLength = Math.Max(v1Parts.Length, v2Parts.Length);

            for (int i = 0; i < maxLength; i++)
            {
                int v1 = i < v1Parts.Length ? int.Parse(v1Parts[i]) : 0;
                int v2 = i < v2Parts.Length ? int.Parse(v2Parts[i]) : 0;

                if (v1 < v2)
                {
                    return SOFTWARESTATUS.NEED_UPDATE;
                }
                else if (v1 > v2)
                {
                    return SOFTWARESTATUS.UPDATE_SUCCESS;
                }
            }

            return SOFTWARESTATUS.UPDATE_SUCCESS;
        }

        public void UpdateSoftwareStart()
        {
            // After UpdateSoftwareStart, the strategy returns Software_Update_Normal, which opens
            // the Update dialog.
            Messenger.Default.Send(updateSoftWareTypeBase.UpdateSoftwareStart(), MessengerKeyEnum.SOFTWARE_UPDATE_MSG);
        }

        public void UpdateSoftwareStatusCheck()
        {
            // OK in the Update dialog (UPDATE_START) starts the download and shows the ongoing
            // dialog. OK in a later dialog, where the status is past UPDATE_ING by enum order,
            // shows the end dialog. During UPDATE_ING or NONE nothing is sent.
            if (updateSoftWareTypeBase.SoftWareUpdateStatus == SOFTWAREUPDATESTATUS.UPDATE_START)//进入到升级状态
            {
                Messenger.Default.Send(updateSoftWareTypeBase.UpdateSoftwareing(), MessengerKeyEnum.SOFTWARE_UPDATE_MSG);
            }
            else if (updateSoftWareTypeBase.SoftWareUpdateStatus > SOFTWAREUPDATESTATUS.UPDATE_ING)
            {
                Messenger.Default.Send(updateSoftWareTypeBase.UpdateSoftwareEnd(), MessengerKeyEnum.SOFTWARE_UPDATE_MSG);
            }
        }

        public void CancelUpdateSoftware()
        {
            // Cancel may arrive before CheckDock has created a strategy.
            if (updateSoftWareTypeBase != null)
            {
                updateSoftWareTypeBase.UpdateSoftwareCancel();

            }

        }


    }
}
