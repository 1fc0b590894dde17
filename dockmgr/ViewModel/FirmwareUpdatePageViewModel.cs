/*
 * View model of the firmware update page. The constructor subscribes to three messages. The
 * device-connected navigation shows the box for the value it carries, the hide-button message
 * collapses Update, and the dock firmware-update message shows the update-available prompt.
 * LoadBaseData registers the page's six boxes, keyed by message. On each dock refresh Update
 * becomes visible again and the history reloads. The Update command, or Yes in the prompt, starts
 * the update through DockUpdateHelper.
 */
using System.Windows;
using System.Windows.Input;
using DockManger.Data;
using DockManger.DealHelper;
using DockManger.Model;
using DockManger.Mvvmlight;

namespace DockManger.ViewModel
{
    /// <summary>
    /// The attached dock: its details, its firmware versions with the Update button, and its
    /// update history.
    /// </summary>
    internal class FirmwareUpdatePageViewModel : PageBaseViewModel
    {
        public FirmwareUpdatePageViewModel()
        {
            // ShowMessage receives the DealMsgUIShowEnum value sent with this key and shows that
            // box.
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = ShowMessage,
                ActionObj = this
            }, DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = msg => UpdateVisibility = Visibility.Collapsed,
                ActionObj = this
            }, DealMsgUIShowEnum.UI_HIDE_SHOWBUTTON);
            // Keyed by a DealMsgHandlerEnum value rather than a DealMsgUIShowEnum one. The payload
            // is ignored, and the update-available box is always shown.
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = msg => ShowMessage(DealMsgUIShowEnum.Firmware_Update_Available),
                ActionObj = this
            }, DealMsgHandlerEnum.DOCK_UPDATEFIRMWARE);
        }

        public override PageEnumStatus PageStatus => PageEnumStatus.Firmware_Update;

        protected override void LoadBaseData()
        {
            // Only this box is given Yes and a visible Cancel; the other boxes keep whatever Box
            // sets up.
            var available = Box(DealMsgUIShowEnum.Firmware_Update_Available, "MsgInfoIcon", "MsgInfoBrush", "Firmware Update Available",
                "A new firmware version is available for the dock. Would you like to update now?");
            available.MsgInfo.OK = "Yes";
            available.MsgInfo.Cancel = "Cancel";
            available.MsgInfo.CancelVisibility = Visibility.Visible;
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Firmware_Update_Available, available);
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Firmware_No_Need_Update, Box(DealMsgUIShowEnum.Firmware_No_Need_Update,
                "MsgInfoIcon", "MsgInfoBrush", "No Firmware Update Needed", "The dock's firmware is up to date."));
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Firmware_Update_Failed, Box(DealMsgUIShowEnum.Firmware_Update_Failed,
                "MsgErrIcon", "MsgErrBrush", "Firmware Update Failed", "The firmware update has failed. Please retry later or contact the support team."));
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Firmware_Update_Failed_Battery_Less, Box(DealMsgUIShowEnum.Firmware_Update_Failed_Battery_Less,
                "MsgErrIcon", "MsgErrBrush", "Firmware Update Failed", "The battery level is too low to update the firmware. Please charge and retry."));
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Firmware_Updated_Successfully, Box(DealMsgUIShowEnum.Firmware_Updated_Successfully,
                "MsgOKIcon", "MsgOKBrush", "Firmware Updated Successfully", "The firmware update has been completed."));
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Firmware_Updated_Successfully_Reboot, Box(DealMsgUIShowEnum.Firmware_Updated_Successfully_Reboot,
                "MsgOKIcon", "MsgOKBrush", "Firmware Updated Successfully", "The firmware update has been completed. Please reboot the dock."));
        }

        /// <summary>
        /// OK of Firmware_Update_Available starts the update as the Update button does; any other OK closes the box.
        /// </summary>
        protected override void Deal_SureClick(object parameter)
        {
            // DealMsg is read after the base handler has run, so the update starts only when the
            // box being confirmed is the update prompt.
            base.Deal_SureClick(parameter);
            if (DealMsg == DealMsgUIShowEnum.Firmware_Update_Available)
            {
                // Runs the same command as the Update button, so the prompt and the button start
                // the same update.
                UpdateCommand.Execute(parameter);
            }
        }

        private UpdateHistoryListModel updateHistoryListModel = new UpdateHistoryListModel();
        public UpdateHistoryListModel UpdateHistoryListModel
        {
            get { return updateHistoryListModel; }
            set { updateHistoryListModel = value; OnPropertyChanged(nameof(UpdateHistoryListModel)); }
        }

        private Visibility updateVisibility = Visibility.Visible;
        public Visibility UpdateVisibility
        {
            get { return updateVisibility; }
            set { updateVisibility = value; OnPropertyChanged(nameof(UpdateVisibility)); }
        }

        public override void RefreshOldData(DockDeviceInDockDetection message)
        {
            base.RefreshOldData(message);
            // Undoes any earlier UI_HIDE_SHOWBUTTON on every refresh.
            UpdateVisibility = Visibility.Visible;
            // A null message, meaning no dock, gives an empty history instead of reading the XML.
            UpdateHistoryListModel = message == null ? new UpdateHistoryListModel() : DockUpdateHelper.GetUpdateHistoryListModelFromXml();
        }

        private ICommand updateCommand;
        /// <summary>
        /// Created on first read and reused. The parameter is ignored, and each run passes a new
        /// UpdateFirmWareTypeBase.
        /// </summary>
        public ICommand UpdateCommand => updateCommand ?? (updateCommand = new RelayCommand(
            parameter => DockUpdateHelper.DockUpdateFirmware(new UpdateFirmWareTypeBase())));
    }
}
