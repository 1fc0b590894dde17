using System.Windows.Input;
using DockManger.Data;
using DockManger.DealHelper;
using DockManger.Mvvmlight;

namespace DockManger.ViewModel
{
    /// <summary>
    /// The dock's network provisioning: Configure and its cancel, and the service's state,
    /// progress and messages.
    /// </summary>
    internal class ProvisioningPageViewModel : PageBaseViewModel
    {
        public ProvisioningPageViewModel()
        {
            Messenger.Default.Register(new MessageAction<string>
            {
                Action = msg => NetMessage = msg,
                ActionObj = this
            }, MsgToken.SHOW_NET_MSG_TOKEN);
            Messenger.Default.Register(new MessageAction<PROVISIONINGSTATUS>
            {
                Action = status => ProvisioningStatus = status,
                ActionObj = this
            }, MsgToken.PROVISIONING_STATUS_TOKEN_TOPROXY);
            Messenger.Default.Register(new MessageAction<PROVISIONING_PROGRESS_STATUS>
            {
                Action = status => ProgressStatus = status,
                ActionObj = this
            }, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
        }

        public override PageEnumStatus PageStatus => PageEnumStatus.Provisioning;

        private string netMessage;
        public string NetMessage
        {
            get { return netMessage; }
            set { netMessage = value; OnPropertyChanged(nameof(NetMessage)); }
        }

        private PROVISIONINGSTATUS provisioningStatus;
        public PROVISIONINGSTATUS ProvisioningStatus
        {
            get { return provisioningStatus; }
            set { provisioningStatus = value; OnPropertyChanged(nameof(ProvisioningStatus)); }
        }

        private PROVISIONING_PROGRESS_STATUS progressStatus = PROVISIONING_PROGRESS_STATUS.NONE;
        public PROVISIONING_PROGRESS_STATUS ProgressStatus
        {
            get { return progressStatus; }
            set { progressStatus = value; OnPropertyChanged(nameof(ProgressStatus)); }
        }

        private ICommand configureCommand;
        public ICommand ConfigureCommand => configureCommand ?? (configureCommand = new RelayCommand(
            parameter => DockProvisioningHelper.DockProvisioning()));

        private ICommand cancelProvisioningCommand;
        public ICommand CancelProvisioningCommand => cancelProvisioningCommand ?? (cancelProvisioningCommand = new RelayCommand(
            parameter => DockProvisioningHelper.CancelDockProvisioning()));
    }
}
