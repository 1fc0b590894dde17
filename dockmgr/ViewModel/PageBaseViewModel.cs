using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DockManger.Data;
using DockManger.Model;
using DockManger.Mvvmlight;

namespace DockManger.ViewModel
{
    /// <summary>
    /// What every page's view model has: its page, the dock's details, its message boxes (the one
    /// shown is ShowMsgInfoModel; the main window shows it on SHOW_MSG_INFO) and their buttons.
    /// LoadBaseData runs when the view model is made.
    /// </summary>
    internal abstract class PageBaseViewModel : ModelBase
    {
        protected PageBaseViewModel()
        {
            LoadBaseData();
        }

        public abstract PageEnumStatus PageStatus { get; }

        /// <summary>
        /// The page's message boxes by message.
        /// </summary>
        protected Dictionary<DealMsgUIShowEnum, MsgInfoModel> DealShowMsgInfoModelList = new Dictionary<DealMsgUIShowEnum, MsgInfoModel>();

        /// <summary>
        /// A message box with its OK button.
        /// </summary>
        protected static MsgInfoModel Box(DealMsgUIShowEnum key, string icon, string brush, string title, string content)
        {
            return new MsgInfoModel(key, icon, brush, new MsgInfoBase { Title = title, Content = content, OK = "OK", OKVisibility = Visibility.Visible }, 200);
        }

        private DealMsgUIShowEnum dealMsg;
        public DealMsgUIShowEnum DealMsg
        {
            get { return dealMsg; }
            set { dealMsg = value; OnPropertyChanged(nameof(DealMsg)); }
        }

        private MsgInfoModel showMsgInfoModel;
        public MsgInfoModel ShowMsgInfoModel
        {
            get { return showMsgInfoModel; }
            set { showMsgInfoModel = value; OnPropertyChanged(nameof(ShowMsgInfoModel)); }
        }

        private DockInfoModel dockInfoModel = new DockInfoModel();
        public DockInfoModel DockInfoModel
        {
            get { return dockInfoModel; }
            set { dockInfoModel = value; OnPropertyChanged(nameof(DockInfoModel)); }
        }

        /// <summary>
        /// The dock the service reported, or null when none is attached.
        /// </summary>
        public virtual void RefreshOldData(DockDeviceInDockDetection message)
        {
            DockInfoModel = message == null ? new DockInfoModel() : DockInfoModel.TransfromToDockInfo(message);
        }

        protected virtual void LoadBaseData()
        {
        }

        /// <summary>
        /// The message box's Cancel button: closes it.
        /// </summary>
        protected virtual void Deal_CancelClick(object parameter)
        {
            Messenger.Default.Send(DealMsgUIShowEnum.None, MessengerKeyEnum.SHOW_MSG_INFO);
        }

        /// <summary>
        /// The message box's OK button: closes it.
        /// </summary>
        protected virtual void Deal_SureClick(object parameter)
        {
            Messenger.Default.Send(DealMsgUIShowEnum.None, MessengerKeyEnum.SHOW_MSG_INFO);
        }

        private ICommand cancelCommand;
        public ICommand CancelCommand => cancelCommand ?? (cancelCommand = new RelayCommand(Deal_CancelClick));

        private ICommand sureCommand;
        public ICommand SureCommand => sureCommand ?? (sureCommand = new RelayCommand(Deal_SureClick));

        public override void RefreshUI()
        {
            ShowMsgInfoModel?.RefreshUI();
            DockInfoModel?.RefreshUI();
            base.RefreshUI();
        }

        /// <summary>
        /// Of pages, the one whose message box is msgKey (the page that sent it on SHOW_MSG_INFO), or null.
        /// </summary>
        public static PageBaseViewModel WithMessage(IEnumerable<PageBaseViewModel> pages, DealMsgUIShowEnum msgKey)
        {
            return pages.FirstOrDefault(page => page.ShowMsgInfoModel?.MsgKey == msgKey);
        }

        /// <summary>
        /// Shows the page's message box for msg, when the page has one.
        /// </summary>
        protected void ShowMessage(DealMsgUIShowEnum msg)
        {
            DealMsg = msg;
            if (DealShowMsgInfoModelList.TryGetValue(msg, out var value))
            {
                ShowMsgInfoModel = value;
                Messenger.Default.Send(value.MsgKey, MessengerKeyEnum.SHOW_MSG_INFO);
            }
        }
    }
}
