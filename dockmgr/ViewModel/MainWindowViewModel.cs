/*
 * View model of the main window that routes messages to navigation and to the shared message box.
 * It subscribes to four messages. A box request picks which page's box to show, a navigate message
 * moves the frame and raises the window, a dock change refreshes every page and re-maps the
 * current page, and a show request brings the window to the front. The dockAttached flag, set only
 * on dock changes, decides through PageNavigateMap where each menu or navigate request lands.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DockManger.Data;
using DockManger.Model;
using DockManger.Mvvmlight;

namespace DockManger.ViewModel
{
    /// <summary>
    /// The main window: the left menu, the message box of the page that asked for it, and the messages that
    /// move the frame or bring the window to the front.
    /// </summary>
    internal class MainWindowViewModel : ModelBase
    {
        /// <summary>
        /// False until the first UI_DockInfo_WhenChanged message arrives.
        /// </summary>
        private bool dockAttached;

        public MainWindowViewModel()
        {
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = ShowMsgInfo,
                ActionObj = this
            }, MessengerKeyEnum.SHOW_MSG_INFO);
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = NavigateToPage,
                ActionObj = this
            }, DealMsgUIShowEnum.UI_Page_Navigate);
            Messenger.Default.Register(new MessageAction<DockDeviceInDockDetection>
            {
                Action = DockInfoChanged,
                ActionObj = this
            }, DealMsgUIShowEnum.UI_DockInfo_WhenChanged);
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = msg => ShowWindow(),
                ActionObj = this
            }, DealMsgShowWindowHandleEnum.SHOWNORMAL);
        }

        private PageBaseViewModel msgPageViewModel;
        /// <summary>
        /// The page whose message box is shown.
        /// </summary>
        public PageBaseViewModel MsgPageViewModel
        {
            get { return msgPageViewModel; }
            set { msgPageViewModel = value; OnPropertyChanged(nameof(MsgPageViewModel)); }
        }

        private Visibility msgVisibility = Visibility.Collapsed;
        public Visibility MsgVisibility
        {
            get { return msgVisibility; }
            set { msgVisibility = value; OnPropertyChanged(nameof(MsgVisibility)); }
        }

        private ICommand menuCommand;
        /// <summary>
        /// A left menu entry: its parameter is the PageEnumStatus it names.
        /// </summary>
        public ICommand MenuCommand => menuCommand ?? (menuCommand = new RelayCommand(
            parameter => MainNavigateController.Instance.NavigateTo(PageNavigateMap.ForDock((PageEnumStatus)parameter, dockAttached))));

        private ICommand exitCommand;
        public ICommand ExitCommand => exitCommand ?? (exitCommand = new RelayCommand(parameter => Application.Current.Shutdown()));

        private void ShowMsgInfo(DealMsgUIShowEnum msgKey)
        {
            // Prefers a page that holds a box for msgKey; if no page does, the current page is
            // used.
            MsgPageViewModel = PageBaseViewModel.WithMessage(MainNavigateController.Instance.PageViewModels, msgKey)
                ?? MainNavigateController.Instance.GetCurrentPageViewModel();
            // None hides the box; any other key shows it.
            MsgVisibility = msgKey == DealMsgUIShowEnum.None ? Visibility.Collapsed : Visibility.Visible;
        }

        private void NavigateToPage(DealMsgUIShowEnum msg)
        {
            // The window is raised after navigating, so the requested page is what comes to the
            // front.
            MainNavigateController.Instance.NavigateTo(PageNavigateMap.FromNavigateMessage(msg, dockAttached));
            ShowWindow();
        }

        private void DockInfoChanged(DockDeviceInDockDetection dock)
        {
            // A null dock means none is attached. The flag changes before the remap, so the remap
            // uses the new state.
            dockAttached = dock != null;
            // Pages get the new data before navigation, so the page navigated to already shows it.
            MainNavigateController.Instance.FreshOldDockData(dock);
            var current = MainNavigateController.Instance.GetCurrentPageViewModel().PageStatus;
            MainNavigateController.Instance.NavigateTo(PageNavigateMap.ForDock(current, dockAttached));
        }

        private void ShowWindow()
        {
            // Queued on the UI dispatcher, because window calls must run on the UI thread. The
            // call returns before the window is shown.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var window = Application.Current.MainWindow;
                window.Show();
                // Show alone leaves a minimized window minimized, so its state is restored before
                // Activate.
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }
                window.Activate();
            }));
        }
    }
}
