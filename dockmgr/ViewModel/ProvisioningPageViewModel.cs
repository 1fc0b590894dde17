/*
 * View model of the dock's network provisioning page. The constructor subscribes to the service's
 * messages: network text, provisioning state, progress, a failed attempt that restores the last
 * reported state, a failed automatic provisioning, a close request passed on to the main window's
 * box, and a cancel result. The forms edit NetworkConfig.NetConfig, and NetworkType reads and
 * writes its type as an int. The file commands open dialogs to load, fill in or save that config.
 * Configure hands the config to DockProvisioningHelper and starts provisioning. reportedStatus
 * keeps the service's state from each dock refresh, so the page can return to it after an attempt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DockManger.Data;
using DockManger.DealHelper;
using DockManger.Model;
using DockManger.Mvvmlight;

namespace DockManger.ViewModel
{
    /// <summary>
    /// The dock's network provisioning: the network type and its settings (typed in, or read from a
    /// config file), Generate Config File, Configure and its cancel, and the service's state,
    /// progress and messages.
    /// </summary>
    internal class ProvisioningPageViewModel : PageBaseViewModel
    {
        public ProvisioningPageViewModel()
        {
            // The text is shown as it arrives; Configure clears it before each attempt.
            Messenger.Default.Register(new MessageAction<string>
            {
                Action = msg => NetMessage = msg,
                ActionObj = this
            }, MsgToken.SHOW_NET_MSG_TOKEN);
            // The service's state and progress are applied directly, even while RefreshOldData is
            // holding back the reported state.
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
            // An attempt ended without success: back to the state the service last reported.
            Messenger.Default.Register(new MessageAction<string>
            {
                Action = msg => RestoreHistoryProvisionState(),
                ActionObj = this
            }, MsgToken.PROVISIONING_STATUS_TOKEN);
            // The service's automatic provisioning failed.
            Messenger.Default.Register(new MessageAction<string>
            {
                Action = msg => { NetMessage = msg; ShowMessage(DealMsgUIShowEnum.Network_Configuration_Failed_Slient); },
                ActionObj = this
            }, MsgToken.SLIENT_PROVISIONING_TOKEN);
            // The dock needs no provisioning: the page's box closes.
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = msg => Messenger.Default.Send(msg, MessengerKeyEnum.SHOW_MSG_INFO),
                ActionObj = this
            }, MsgToken.CLOSE_NET_WINDOW_TOKEN);
            // ShowMessage receives the value sent with the cancel token, so the sender chooses
            // which box appears.
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = ShowMessage,
                ActionObj = this
            }, MsgToken.CANCEL_PROVISIONING_TOKEN);
        }

        public override PageEnumStatus PageStatus => PageEnumStatus.Provisioning;

        protected override void LoadBaseData()
        {
            // Four boxes are registered. Configuration_File_Upload_Failed is not one of them,
            // because it is shown through UploadFailedVisibility instead.
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Configuration_File_Generated_Successfully, Box(DealMsgUIShowEnum.Configuration_File_Generated_Successfully,
                "MsgOKIcon", "MsgOKBrush", "Configuration File Generated Successfully", "The config file has been saved."));
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Configuration_File_Generation_Failed, Box(DealMsgUIShowEnum.Configuration_File_Generation_Failed,
                "MsgErrIcon", "MsgErrBrush", "Configuration File Generation Failed", "The config file could not be saved."));
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Cancel_Provision_Failed, Box(DealMsgUIShowEnum.Cancel_Provision_Failed,
                "MsgErrIcon", "MsgErrBrush", "Cancel Provisioning Failed", "The dock could not cancel its provisioning."));
            DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Network_Configuration_Failed_Slient, Box(DealMsgUIShowEnum.Network_Configuration_Failed_Slient,
                "MsgErrIcon", "MsgErrBrush", "Network Configuration Failed", "The dock's automatic provisioning failed."));
        }

        /// <summary>
        /// The network types the dock takes, by their descriptions.
        /// </summary>
        public List<KeyValuePair<INTERNET_CONNECT_TYPE, string>> NetworkTypes { get; } = Enum.GetValues(typeof(INTERNET_CONNECT_TYPE)).Cast<INTERNET_CONNECT_TYPE>()
            .Where(type => type != INTERNET_CONNECT_TYPE.NONE)
            .Select(type => new KeyValuePair<INTERNET_CONNECT_TYPE, string>(type, ((DescriptionAttribute)typeof(INTERNET_CONNECT_TYPE).GetField(type.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false)[0]).Description))
            .ToList();

        /// <summary>
        /// Starts with an empty NetConfig, so NetworkType and the forms never read a null NetConfig
        /// before a file is loaded.
        /// </summary>
        private NetworkConfigModel networkConfig = NewNetworkConfig();
        /// <summary>
        /// The settings the forms edit (NetworkConfig.NetConfig).
        /// </summary>
        public NetworkConfigModel NetworkConfig
        {
            get { return networkConfig; }
            // NetworkType reads through the new model, so it is raised along with NetworkConfig.
            set { networkConfig = value; OnPropertyChanged(nameof(NetworkConfig)); OnPropertyChanged(nameof(NetworkType)); }
        }

        private static NetworkConfigModel NewNetworkConfig()
        {
            var model = new NetworkConfigModel();
            model.SetNetConfig(new NetConfig());
            return model;
        }

        public INTERNET_CONNECT_TYPE NetworkType
        {
            // The int is cast in both directions. A value set here goes into the current
            // NetConfig, so replacing NetworkConfig later discards it.
            get { return (INTERNET_CONNECT_TYPE)NetworkConfig.NetConfig.type; }
            set { NetworkConfig.NetConfig.type = (int)value; OnPropertyChanged(nameof(NetworkType)); }
        }

        /// <summary>
        /// Null until the first network message arrives, and reset to null by Configure.
        /// </summary>
        private string netMessage;
        public string NetMessage
        {
            get { return netMessage; }
            set { netMessage = value; OnPropertyChanged(nameof(NetMessage)); }
        }

        /// <summary>
        /// Holds the enum's default value until the first message or dock refresh.
        /// </summary>
        private PROVISIONINGSTATUS provisioningStatus;
        public PROVISIONINGSTATUS ProvisioningStatus
        {
            get { return provisioningStatus; }
            set { provisioningStatus = value; OnPropertyChanged(nameof(ProvisioningStatus)); }
        }

        /// <summary>
        /// Starts at NONE, the same value RestoreHistoryProvisionState resets to.
        /// </summary>
        private PROVISIONING_PROGRESS_STATUS progressStatus = PROVISIONING_PROGRESS_STATUS.NONE;
        public PROVISIONING_PROGRESS_STATUS ProgressStatus
        {
            get { return progressStatus; }
            set { progressStatus = value; OnPropertyChanged(nameof(ProgressStatus)); }
        }

        private Visibility uploadFailedVisibility = Visibility.Collapsed;
        /// <summary>
        /// MSG_Configuration_File_Upload_Failed_Control: the config file added was refused.
        /// </summary>
        public Visibility UploadFailedVisibility
        {
            get { return uploadFailedVisibility; }
            set { uploadFailedVisibility = value; OnPropertyChanged(nameof(UploadFailedVisibility)); }
        }

        /// <summary>
        /// The provisioningStatus last reported with the dock; null when no dock is attached.
        /// </summary>
        private string reportedStatus;

        /// <summary>
        /// The dock's provisioning state as the service reports it with the dock; while this
        /// window's attempt runs (GetProvisioningState) the page keeps the attempt's state.
        /// </summary>
        public override void RefreshOldData(DockDeviceInDockDetection message)
        {
            base.RefreshOldData(message);
            // Stored even while an attempt is running, so RestoreHistoryProvisionState can go back
            // to the latest report once the attempt ends.
            reportedStatus = message?.provisioningStatus;
            // Skipped while an attempt is running, so the stored state does not overwrite the
            // attempt's live state.
            if (!DockProvisioningHelper.GetProvisioningState())
            {
                ProvisioningStatus = DockProvisioningHelper.GetPageEnumStatus(reportedStatus);
            }
        }

        private void RestoreHistoryProvisionState()
        {
            // Clears progress and re-derives the state from reportedStatus. For example, after a
            // failed attempt the page again shows what the service last reported with the dock.
            ProgressStatus = PROVISIONING_PROGRESS_STATUS.NONE;
            ProvisioningStatus = DockProvisioningHelper.GetPageEnumStatus(reportedStatus);
        }

        /// <summary>
        /// Add Config File: the settings read from the file, or the refusal when it holds none.
        /// </summary>
        public void AddConfigFile(string configfile)
        {
            // A null result means the file was refused, and the current NetworkConfig is left as
            // it is.
            NetworkConfigModel model = DockProvisioningHelper.IsRightDockProvisioning(configfile);
            if (model == null)
            {
                // The refusal is recorded in DealMsg and shown through UploadFailedVisibility
                // rather than through ShowMessage.
                DealMsg = DealMsgUIShowEnum.Configuration_File_Upload_Failed;
                UploadFailedVisibility = Visibility.Visible;
                return;
            }
            // A later valid file hides an earlier refusal notice.
            UploadFailedVisibility = Visibility.Collapsed;
            // Replacing the whole model raises both NetworkConfig and NetworkType, so every form
            // reloads.
            NetworkConfig = model;
        }

        /// <summary>
        /// Generate Config File: the settings of the forms written to the file.
        /// </summary>
        public void GenerateConfigFile(string configfile)
        {
            // The result of GenerateConfigure chooses between the success box and the failure box.
            ShowMessage(DockProvisioningHelper.GenerateConfigure(NetworkConfig.NetConfig, configfile)
                ? DealMsgUIShowEnum.Configuration_File_Generated_Successfully
                : DealMsgUIShowEnum.Configuration_File_Generation_Failed);
        }

        /// <summary>
        /// Configure: the settings go to the registry for the service, then 231.
        /// </summary>
        public void Configure()
        {
            // Clears the previous attempt's text so only messages from this run are shown.
            NetMessage = null;
            // The settings are written first, so they are already in place when DockProvisioning
            // starts.
            DockProvisioningHelper.SetProvisionParameters(NetworkConfig.NetConfig);
            DockProvisioningHelper.DockProvisioning();
        }

        /// <summary>
        /// A file picked in the open dialog, or null.
        /// </summary>
        private static string OpenFile(string filter)
        {
            // The filter is a set of label|pattern pairs, for example JSON files or all files.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
            // ShowDialog returns bool?, and only true counts, so Cancel or closing the dialog
            // gives null.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private const string ConfigFilter = "Config file (*.json)|*.json|All files (*.*)|*.*";

        private ICommand addConfigFileCommand;
        /// <summary>
        /// If the dialog is cancelled, nothing is loaded and the current settings stay.
        /// </summary>
        public ICommand AddConfigFileCommand => addConfigFileCommand ?? (addConfigFileCommand = new RelayCommand(parameter =>
        {
            string file = OpenFile(ConfigFilter);
            if (file != null)
            {
                AddConfigFile(file);
            }
        }));

        private ICommand generateConfigFileCommand;
        public ICommand GenerateConfigFileCommand => generateConfigFileCommand ?? (generateConfigFileCommand = new RelayCommand(parameter =>
        {
            // Suggests config.json as the file name; cancelling writes nothing.
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = ConfigFilter, FileName = "config.json" };
            if (dialog.ShowDialog() == true)
            {
                GenerateConfigFile(dialog.FileName);
            }
        }));

        /// <summary>
        /// A form's file button: its parameter names the setting (tokenFile, rootCa, clientCa,
        /// clientCaKey) that takes the file picked.
        /// </summary>
        private ICommand selectFileCommand;
        public ICommand SelectFileCommand => selectFileCommand ?? (selectFileCommand = new RelayCommand(parameter =>
        {
            string file = OpenFile("All files (*.*)|*.*");
            if (file != null)
            {
                // By default GetProperty matches only public properties and is case-sensitive, so
                // the parameter must match the property name exactly. For example, "rootCa" stores
                // the picked path in NetConfig.rootCa.
                typeof(NetConfig).GetProperty((string)parameter).SetValue(NetworkConfig.NetConfig, file);
                // The property is set through reflection, which bypasses the model's
                // notifications, so RefreshUI makes the forms show the new path.
                NetworkConfig.RefreshUI();
            }
        }));

        private ICommand closeUploadFailedCommand;
        public ICommand CloseUploadFailedCommand => closeUploadFailedCommand ?? (closeUploadFailedCommand = new RelayCommand(
            parameter => UploadFailedVisibility = Visibility.Collapsed));

        private ICommand configureCommand;
        /// <summary>
        /// Created on first use and reused. The parameter is ignored, and the forms' current
        /// settings are used.
        /// </summary>
        public ICommand ConfigureCommand => configureCommand ?? (configureCommand = new RelayCommand(parameter => Configure()));

        private ICommand cancelProvisioningCommand;
        /// <summary>
        /// Nothing on the page changes here; state and progress move only when the service's
        /// messages arrive.
        /// </summary>
        public ICommand CancelProvisioningCommand => cancelProvisioningCommand ?? (cancelProvisioningCommand = new RelayCommand(
            parameter => DockProvisioningHelper.CancelDockProvisioning()));
    }
}
