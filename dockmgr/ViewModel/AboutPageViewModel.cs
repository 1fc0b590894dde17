/*
 * Loads the installed version from app settings and downloads a plain-text update file, turning it
 * into an UpdateInfo and a SoftwareVersionModel the About page binds to. LoadBaseData fetches and
 * parses the file and builds the dialog models, keyed by DealMsgUIShowEnum. It then creates an
 * UpdateSoftWareManagment for this view model and asks it whether an update is needed. The update
 * command and the dialog buttons drive that manager, which sends each new DealMsgUIShowEnum back
 * on SOFTWARE_UPDATE_MSG to ChangeDealMsgUIShowStatus; that picks the matching dialog model and
 * asks the view to show it. The static downloadUrl is the state the download step in the update
 * classes reads.
 */
using System;
using System.CodeDom;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DockManger.Data;
using DockManger.DealHelper;
using DockManger.Model;
using DockManger.Mvvmlight;
using DockManger.ProxyData;
using DrawingColor = System.Drawing.Color;
using DrawingBrush = System.Windows.Media.Brush;

namespace DockManger.ViewModel
{
    /// <summary>
    /// DealMsg, ShowMsgInfoModel, DealShowMsgInfoModelList, DockInfoModel and the Deal_ click
    /// handlers are not declared here and come from PageBaseViewModel.
    /// </summary>
    internal class AboutPageViewModel : PageBaseViewModel
    {
        #region 属性
        public string Title { get; set; } = "Software Update";
        /// <summary>
        /// Static so the update strategy can read it without a reference to this view model.
        /// LoadBaseData sets it from the parsed DownloadLink, and ParseVersionInfo then overwrites
        /// it with the second line of the same file.
        /// </summary>
        public static string downloadUrl { get; private set; }
        /// <summary>
        /// Each setter in this group stores the value and then raises a change notification under
        /// the property's own name, so bindings to it refresh.
        /// </summary>
        private string newestVersion;
        public string NewestVersion
        {
            get { return newestVersion; }
            set
            {
                newestVersion = value;
                OnPropertyChanged(nameof(NewestVersion));
            }
        }
        private string currentVersion;
        public string CurrentVersion
        {
            get { return currentVersion; }
            set
            {
                currentVersion = value;
                OnPropertyChanged(nameof(CurrentVersion));
            }
        }
        private string releaseDate;
        public string ReleaseDate
        {
            get { return releaseDate; }
            set
            {
                releaseDate = value;
                OnPropertyChanged(nameof(ReleaseDate));
            }
        }
        private bool updateEnabled;
        public bool UpdateEnabled
        {
            get { return updateEnabled; }
            set
            {
                updateEnabled = value;
                OnPropertyChanged(nameof(UpdateEnabled));
            }
        }


        private Visibility updateVisibility = Visibility.Collapsed;
        //检查更新按钮的建是否可见
        public Visibility UpdateVisibility
        {
            get
            {
                return this.updateVisibility;
            }
            set
            {
                this.updateVisibility = value;
                base.OnPropertyChanged(nameof(UpdateVisibility));
            }
        }

        #endregion

        #region
        /// <summary>
        /// Carries what ParseUpdateInfo pulls out of the update file. Version is filled in
        /// afterwards by LoadFileContent with the installed version, while NewVision holds the
        /// newest version found in the file. NewVision keeps "--" when no four-part version is
        /// matched.
        /// </summary>
        public class UpdateInfo
        {
            public string Version { get; set; }
            public string DownloadLink { get; set; }
            public string ImportantUpdates { get; set; }
            public string NewFunctionsOrEnhancements { get; set; }
            public string ProblemsFixed { get; set; }
            public string ReleaseDate { get; set; } = "--";
            public string NewVision { get; set; } = "--";
        }
        
        /// <summary>
        /// 软件更新状态
        /// </summary>
        internal abstract class updateSoftWareTypeBase
        {
            internal SOFTWAREUPDATESTATUS SoftWareUpdateStatus;
            public volatile bool IsCancel = false;

            //软件更新开始
            abstract public DealMsgUIShowEnum UpdateSoftwareStart();
            //软件更新中
            abstract public DealMsgUIShowEnum UpdateSoftwareing();
            //软件更新结束
            abstract public DealMsgUIShowEnum UpdateSoftwareEnd();

            //软件更新取消
            abstract public void UpdateSoftwareCancel();
        }

        #endregion
        #region Message

        // 初始化信息展示
        private void ChangeDealMsgUIShowStatus<T>(T msg)
        {
            // The cast goes through object because T is generic. The messenger registration uses
            // DealMsgUIShowEnum, so T is that enum here, and any other T would make the cast
            // throw.
            DealMsg = (DealMsgUIShowEnum)(object)msg;

            // Every state sent on SOFTWARE_UPDATE_MSG needs an entry added in LoadBaseData; a
            // missing key throws instead of showing a dialog.
            if (DealShowMsgInfoModelList.TryGetValue(DealMsg, out var value) == false)
            {
                throw new System.NotImplementedException();
            }
            else
            {
                // The bound dialog model is set before its MsgKey is sent on SHOW_MSG_INFO, so it
                // is already in place when that message is handled.
                ShowMsgInfoModel = value;
                Messenger.Default.Send(value.MsgKey, MessengerKeyEnum.SHOW_MSG_INFO);
            }
        }
        #endregion



        #region Method
        /// <summary>
        /// The first instance is written by LoadFileContent and ParseVersionInfo. LoadBaseData
        /// later replaces it, through the SoftwareVersionModel setter, with the model from
        /// DockUpdateHelper, so writes made after that go to the new object.
        /// </summary>
        private SoftwareVersionModel softwareVersionModel = new SoftwareVersionModel();


		public AboutPageViewModel()
		{
			// UpdateSoftWareManagment sends each state returned by the update strategy on this
			// key; ActionObj ties the registration to this instance.
			Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum>
			{
				Action = ChangeDealMsgUIShowStatus,
				ActionObj = this
			}, MessengerKeyEnum.SOFTWARE_UPDATE_MSG);
		}

        /// <summary>
        /// MainNavigateController.FreshOldDockData calls this on every page; a null message resets
        /// to an empty DockInfoModel instead of converting it.
        /// </summary>
        public override void RefreshOldData(DockDeviceInDockDetection message)
        {
            if (message == null)
            {
                DockInfoModel = new DockInfoModel();
                return;
            }

            DockInfoModel = DockInfoModel.TransfromToDockInfo(message);
        }

        // 加载View数据
        override protected void LoadBaseData()
        {
            // 加载软件版本信息
            softwareVersionModel.CurrentVersion = String.IsNullOrEmpty(ConfigurationManager.AppSettings["Version"]) ? "--" : ConfigurationManager.AppSettings["Version"];
            // Raised right away so the view shows the configured version, or "--" when the setting
            // is missing or empty, before the blocking download below.
            OnPropertyChanged(nameof(SoftwareVersionModel));


            //加载软件更新信息
            UpdateInfo updateInfo = new UpdateInfo();
            

            // LoadFileContent catches its own errors and returns null. On a network failure
            // updateInfo becomes null and reading DownloadLink throws, which lands in this catch.
            // updateInfo stays null for the dialog text and for CheckDock.
            try
            {
				updateInfo = LoadFileContent();
                downloadUrl = updateInfo.DownloadLink;

            }
            catch (Exception ex)
            {
                LoggerController.Write("获取版本更新失败", "", logTypeEnum.NORMAL_OPERATION);
            }

            // 加载消息弹出框模型
            if (DealShowMsgInfoModelList.Count == 0)
            {
                // The dialog models are built only once, because the dictionary keeps its entries
                // across loads. The Update dialog text therefore reflects the update file as read
                // on the first load.
                MsgInfoBase msgInfoBase;
                // A null updateInfo shows the network message. NewVision defaults to "--", so a
                // file with no four-part version still passes this check and shows "--" as the new
                // version.
                msgInfoBase = new MsgInfoBase()
                {
                    Title = "Update Software",
                    Content = updateInfo != null && !string.IsNullOrEmpty(updateInfo.NewVision) ? 
            $@"A new software version is available: {updateInfo.NewVision}

[Important updates]

{updateInfo.ImportantUpdates}

[New functions or enhancements]

{updateInfo.NewFunctionsOrEnhancements}

[Problems fixed]

{updateInfo.ProblemsFixed} 

Would you like to update now?" : "Failed to get update information. Please check your network connection.",
                    Cancel = "Cancel",
                    OK = "Yes",
                    CancelVisibility = Visibility.Visible,
                    OKVisibility = Visibility.Visible
                };

                DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Software_Update_Normal, new MsgInfoModel(DealMsgUIShowEnum.Software_Update_Normal, "MsgInfoIcon", "MsgInfoBrush", msgInfoBase,350));

                msgInfoBase = new MsgInfoBase()
                {
                    Title = "Download Software",
                    Content = "The process will take several minutes.",
                    Cancel = "Cancel",
                    CancelVisibility = Visibility.Visible,
                    OKVisibility = Visibility.Collapsed
                };
                DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Software_Update_Ongoing, new MsgInfoModel(DealMsgUIShowEnum.Software_Update_Ongoing, "MsgInfoIcon", "MsgInfoBrush", msgInfoBase, 310));

                msgInfoBase = new MsgInfoBase()
                {
                    Title = "Firmware Updated Successfully",
                    Content = @"The firmware update has been completed.

You may need to restart the PC so that the dock can function properly.", OK = "OK",
                    CancelVisibility = Visibility.Collapsed,
                    OKVisibility = Visibility.Visible
                };
                // Stored under Software_Update_Successfully, the state that UpdateSoftwareEnd
                // returns when the status is UPDATE_SUCESS.
                DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Software_Update_Successfully, new MsgInfoModel(DealMsgUIShowEnum.Software_Update_Normal, "MsgOKIcon", "MsgOKBrush", msgInfoBase, 288));

                msgInfoBase = new MsgInfoBase()
                {
                    Title = "Firmware Updated Failed",
                    Content = @"The update has failed. You may click the ""Retry"" button and try
again.", Cancel = "Cancel",
                    OK = "Retry",
                    CancelVisibility = Visibility.Visible,
                    OKVisibility = Visibility.Visible
                };
                // Reached from UpdateSoftwareEnd for any end status other than UPDATE_SUCESS; here
                // the OK button is labelled Retry.
                DealShowMsgInfoModelList.Add(DealMsgUIShowEnum.Software_Update_Failed, new MsgInfoModel(DealMsgUIShowEnum.Software_Update_Normal, "MsgErrIcon", "MsgErrBrush", msgInfoBase, 288));

            }

            DockInfoModel = new DockInfoModel();

            // The model from DockUpdateHelper is given this view model as Parent. It is assigned
            // to SoftwareVersionModel only after its status is set, so bindings see the complete
            // model.
            var swModel = DockUpdateHelper.GetSoftwareVersionModel();
            swModel.Parent = this;
            // Unlike the other places that read this setting, there is no "--" fallback here, so a
            // missing setting leaves null.
            swModel.CurrentVersion = ConfigurationManager.AppSettings["Version"];
            OnPropertyChanged("softwareVersion");
            // Recreated on every load, replacing any manager from an earlier load or one made by
            // Software_UpdatesClick.
            updateSoftWareManagment = new UpdateSoftWareManagment(this);

            

            // CheckDock also creates the update strategy inside the manager. It must run before
            // the update command or the Sure and Cancel handlers use the manager. A null
            // updateInfo yields UPDATE_SUCCESS, so no update is offered.
            swModel.SoftwareStatus = updateSoftWareManagment.CheckDock(updateInfo);

            SoftwareVersionModel = swModel;

            // FetchLatestVersionInfoFromFileAsync returns null when its download fails, so ?.
            // skips the continuation. A fault raised while parsing is only logged.
            this.FetchLatestVersionInfoFromFileAsync()?.ContinueWith((task) =>
            {
                if (task.IsFaulted)
                {
                    LoggerController.Write("FetchLatestVersionInfoFromFileAsync()", task.Exception.ToString(), logTypeEnum.NORMAL_OPERATION);
                }
            });
          
        }

        protected override void Deal_CancelClick(object parameter)
        {
            // Sending None closes the dialog. The strategy is then marked cancelled, so an active
            // download stops at its next progress event.
            Messenger.Default.Send(DealMsgUIShowEnum.None, MessengerKeyEnum.SHOW_MSG_INFO);
            updateSoftWareManagment.CancelUpdateSoftware();

        }

        // 确认的时候处理动作
        protected override void Deal_SureClick(object parameter)
        {
            // The manager acts on the current status: from UPDATE_START this starts the download,
            // and past UPDATE_ING it shows the end dialog.
            updateSoftWareManagment.UpdateSoftwareStatusCheck();
        }
        #endregion
        /// <summary>
        /// The download and ParseUpdateInfo run synchronously on the caller's thread. Only
        /// ParseVersionInfo runs as a continuation of a task that is already complete.
        /// </summary>
        private Task FetchLatestVersionInfoFromFileAsync()
        {
            TaskCompletionSource<string> taskCompletionSource = new TaskCompletionSource<string>();
            try
            {
                // Sets TLS 1.2 for the whole process through ServicePointManager before the
                // request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (WebClient webClient = new WebClient())
                {
                    string updateFileContent = webClient.DownloadString(UpdateUrl);
                    ParseUpdateInfo(updateFileContent);
                    taskCompletionSource.SetResult(updateFileContent);
                }
            }
            catch (Exception e)
            {
                // Returns null rather than a faulted task; LoadBaseData handles this with ?.
                return null;
            }
            // The source already holds the file text, so an exception thrown inside
            // ParseVersionInfo is what faults the returned task.
            return taskCompletionSource.Task.ContinueWith((task) =>
            {
                if (task.IsFaulted)
                {
                    throw task.Exception;
                }
                ParseVersionInfo(task.Result);
            });

        }
        /// <summary>
        /// Reads the file by lines, after RemoveEmptyEntries drops blank lines so CRLF endings
        /// leave no empty entries. Line one is the newest version, line two the download URL and
        /// line three the release date. With fewer than three lines, the update is disabled.
        /// </summary>
        private void ParseVersionInfo(string content)
        {
            string[] lines = content.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries); // 分割文本按行

            if (lines.Length >= 3)
            {
                // 获取最新信息
                softwareVersionModel.NewestVersion = String.IsNullOrEmpty(lines[0]) ? "--" : lines[0];
                softwareVersionModel.DownloadUrl = lines[1];
                downloadUrl = lines[1];
                softwareVersionModel.ReleaseDate = lines[2] == "--" ? "--" : lines[2];
                // 获取当前版本号
                string version = System.Configuration.ConfigurationManager.AppSettings["Version"];
                softwareVersionModel.CurrentVersion = String.IsNullOrEmpty(version) ? "--" : version;

                OnPropertyChanged(nameof(SoftwareVersionModel));
                // 判断软件版本是否有新版
                if (IsVersionNewer(softwareVersionModel.CurrentVersion, softwareVersionModel.NewestVersion) == true)
                {
                    softwareVersionModel.UpdateEnabled = true;
                    softwareVersionModel.RefreshData();
                    // The same bool goes out on SET_UPDATE_CHECKBOX_STATUS, so the checkbox
                    // matches UpdateEnabled.
                    Messenger.Default.Send(true, MessengerKeyEnum.SET_UPDATE_CHECKBOX_STATUS);
                }
                else
                {
                    softwareVersionModel.UpdateEnabled = false;
                    softwareVersionModel.RefreshData();
                    Messenger.Default.Send(false, MessengerKeyEnum.SET_UPDATE_CHECKBOX_STATUS);
                }
            }
            else
            {
                softwareVersionModel.UpdateEnabled = false;
                softwareVersionModel.RefreshData();
                Messenger.Default.Send(false, MessengerKeyEnum.SET_UPDATE_CHECKBOX_STATUS);
            }
            OnPropertyChanged(nameof(SoftwareVersionModel));

        }

        /// <summary>
        /// The pattern is lazy and Singleline, so the capture spans newlines and stops at the first
        /// end marker. Both markers are inserted as regex text, so callers escape brackets, and "$"
        /// as the end captures to the end of the text. If either marker is missing, the result is
        /// an empty string.
        /// </summary>
        private static string ExtractSection(string text, string startPattern, string endPattern)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(
                $"{startPattern}(.*?){endPattern}",
                System.Text.RegularExpressions.RegexOptions.Singleline);

            System.Text.RegularExpressions.Match match = regex.Match(text);
            return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
        }

        public bool IsVersionNewer(string version1, string version2)
        {
            var v1Parts = version1.Split('.');
            var v2Parts = version2.Split('.');
            int maxLength = Math.Max(v1Parts.Length, v2Parts.Length);

            for (int i = 0; i < maxLength; i++)
            {
                int v1 = i < v1Parts.Length ? int.Parse(v1Parts[i]) : 0;
                int v2 = i < v2Parts.Length ? int.Parse(v2Parts[i]) : 0;

                if (v1 < v2)
                {
                    return true;
                }
                else if (v1 > v2)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Downloads the update file synchronously, parses it, and records the installed version
        /// and download link on softwareVersionModel. Any exception, including a network failure,
        /// returns null.
        /// </summary>
        private UpdateInfo LoadFileContent()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (WebClient webClient = new WebClient())
                {
                    string updateFileContent = webClient.DownloadString(UpdateUrl);
					UpdateInfo updateInfo = ParseUpdateInfo(updateFileContent);
					// Version is the installed version, not one from the file; CheckDock compares
					// it with NewVision.
					updateInfo.Version = System.Configuration.ConfigurationManager.AppSettings["Version"];
					softwareVersionModel.DownloadUrl = updateInfo.DownloadLink;
					softwareVersionModel.CurrentVersion = String.IsNullOrEmpty(updateInfo.Version) ? "--" : updateInfo.Version;
					OnPropertyChanged("SoftwareVersionModel");
					return updateInfo;

				}
            }
            catch (Exception)
            {
                // 处理异常（比如网络请求失败）
                return null;
            }

        }


        public static UpdateInfo ParseUpdateInfo(string text)
        {
            UpdateInfo updateInfo = new UpdateInfo();

            // 提取新版本号
            System.Text.RegularExpressions.Match versionMatch =
                System.Text.RegularExpressions.Regex.Match(text, @"(\d+\.\d+\.\d+\.\d+)");

            if (versionMatch.Success)
            {
                updateInfo.NewVision = versionMatch.Groups[1].Value;
            }

            // 提取下载链接
            System.Text.RegularExpressions.Match linkMatch =
                System.Text.RegularExpressions.Regex.Match(text, @"(https?://[^\s]+)");

            if (linkMatch.Success)
            {
                updateInfo.DownloadLink = linkMatch.Groups[1].Value;
            }

            // 提取重要更新
            string importantUpdates =
                ExtractSection(text, @"\[Important updates\]", @"\[New functions or enhancements\]");
            updateInfo.ImportantUpdates = importantUpdates;

            // 提取新功能或增强
            string newFunctions =
                ExtractSection(text, @"\[New functions or enhancements\]", @"\[Problems fixed\]");
            updateInfo.NewFunctionsOrEnhancements = newFunctions;

            // 提取修复的问题
            string problemsFixed =
                ExtractSection(text, @"\[Problems fixed\]", "$");
            updateInfo.ProblemsFixed = problemsFixed;

            return updateInfo;
        }


        #region 软件升级

        /// <summary>
        /// Creates a manager if LoadBaseData has not, then moves the strategy into its start state.
        /// The returned Software_Update_Normal opens the Update dialog via the messenger.
        /// </summary>
        private void Software_UpdatesClick(object parameter)
        {
            if (updateSoftWareManagment == null)
            {
                updateSoftWareManagment = new UpdateSoftWareManagment(this);
            }
            updateSoftWareManagment.UpdateSoftwareStart();
        }


        #endregion

		#region 属性
        // 暂时没用的静态常量
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient();

        // 页面的类型
        public override PageEnumStatus PageStatus => PageEnumStatus.About;

        //updateFile的链接地址
        private const string UpdateUrl = "https://download.example/consumer/options/dockmanager.txt";
        //升级管理
        private UpdateSoftWareManagment updateSoftWareManagment;

        private ICommand updateCommand;
        public ICommand UpdateCommand
        {
            get
            {
                if (updateCommand == null)
                {
                    // Created on first access and reused afterwards.
                    updateCommand = new RelayCommand(Software_UpdatesClick);
                }
                return updateCommand;
            }
        }
        #endregion

		#region Model
		//软件版本模型
		public SoftwareVersionModel SoftwareVersionModel
        {
            get { return softwareVersionModel; }
            set
            {
                softwareVersionModel = value;
                OnPropertyChanged(nameof(SoftwareVersionModel));
            }
        }
        #endregion
		/// <summary>
		/// SoftwareVersionModel is non-null here as long as it keeps the instance set by the field
		/// or by LoadBaseData.
		/// </summary>
		public override void RefreshUI()
		{
			base.RefreshUI();
            SoftwareVersionModel.RefreshUI();
		}
    }
}
