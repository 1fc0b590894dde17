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
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = msg => ShowMessage(DealMsgUIShowEnum.Firmware_Update_Available),
                ActionObj = this
            }, DealMsgHandlerEnum.DOCK_UPDATEFIRMWARE);
        }

        public override PageEnumStatus PageStatus => PageEnumStatus.Firmware_Update;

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
            UpdateHistoryListModel = message == null ? new UpdateHistoryListModel() : DockUpdateHelper.GetUpdateHistoryListModelFromXml();
        }

        private ICommand updateCommand;
        public ICommand UpdateCommand => updateCommand ?? (updateCommand = new RelayCommand(
            parameter => DockUpdateHelper.DockUpdateFirmware(new UpdateFirmWareTypeBase())));
    }
}
