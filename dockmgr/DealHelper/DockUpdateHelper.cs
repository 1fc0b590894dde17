/*
 * Bridges the dock service and the WPF UI. InitialDockChannel hooks two handlers onto
 * MemoryMappedFileHelper and starts its receive loop, and each incoming ServiceCommand becomes
 * Mvvmlight messages, background tasks or an application shutdown. Requests to the service go out
 * through RegistryController.NotifyRegistry. DockUpdateFirmware stores the caller's
 * UpdateFirmWareTypeBase in a static field, and later FW_UPDATE_STATUS and SHOW_MSG messages
 * report through it, so that call must come first for those messages to have any effect. Update
 * history is read through a WMI-backed helper and written through an XML-backed one.
 */
using DockManger.Data;
using DockManger.Model;
using DockManger.ProxyData;
using DockManger.ViewModel;
using Evritra_DockManager.Controllers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DockManger.DealHelper
{
    /// <summary>
    /// Everything the app calls here is static; RegisterChannel, the only instance member, has an
    /// empty body.
    /// </summary>
    class DockUpdateHelper: IChannelReceiver
    {
        /// <summary>
        /// UpdateFirmWareTypeBase
        /// </summary>
        private static UpdateFirmWareTypeBase _updateFirmWareType;
        /// <summary>
        /// Call once at startup: a second call subscribes ServiceCommandHandler again, so every
        /// command would be handled twice, while the start handler would simply be replaced.
        /// </summary>
        public static void InitialDockChannel()
        {
            // Both handlers are attached before receiving starts, so they are already in place
            // when the first message is read.
            MemoryMappedFileHelper.Instance.ServiceMessageArrivedEvent +=
               new MemoryMappedFileHelper.ServiceCommandEventHandler(ServiceCommandHandler);
            // This uses = rather than +=, so it replaces any start handler set earlier.
            MemoryMappedFileHelper.Instance.ServiceStartEvent = new MemoryMappedFileHelper.ServiceCommandEventHandler(ServiceStartHandler);

            // Receiving runs on a separate task, so this method returns without waiting for it.
            Task.Factory.StartNew(
                   () =>
                   {
                       MemoryMappedFileHelper.Instance.StartReceivingData();
                   }
                   );
        }
        /// <summary>
        /// GetUpdateHistotyListModelFromXml
        /// </summary>
        /// <returns>UpdateHistoryListModel</returns>
        public static UpdateHistoryListModel GetUpdateHistoryListModelFromXml()
        {
            // History is read through the WMI helper, even though DockUpdateFirmwareInfosSaveToXml
            // writes through UpdatesHistoryXmlHelper.
            UpdateFirmWareSaveHelper updateSaveHelper = new UpdateFirmWareSaveHelper(new UpdatesHistoryWmiHelper());
            List<UpdateHistoryDetails> list = updateSaveHelper.GetUpdateFirmWareInfo();
            // The list is copied into a new ObservableCollection so the UI can bind to it.
            return new UpdateHistoryListModel
            {
                UpdateHistorylist = new ObservableCollection<UpdateHistoryDetails>(list)
            };
        }
        /// <summary>
        /// DockUpdateFirmwareInfosSaveToXml
        /// </summary>
        /// <param name="updateHistoryListModel"></param>
        public static void DockUpdateFirmwareInfosSaveToXml(UpdateHistoryListModel updateHistoryListModel)
        {
            UpdateFirmWareSaveHelper updateFirmWare = new UpdateFirmWareSaveHelper(new UpdatesHistoryXmlHelper());
            // ToList hands the saver a snapshot, so later changes to UpdateHistorylist do not
            // affect what is saved.
            updateFirmWare.SaveUpdateFirmWareInfo(updateHistoryListModel.UpdateHistorylist.ToList());
        }
        /// <summary>
        /// Update DockFirmware
        /// </summary>
        /// <param name="updateFirmWareType"></param>
        public static void DockUpdateFirmware(UpdateFirmWareTypeBase updateFirmWareType)
        {
            // The object is kept in the static field so that FW_UPDATE_STATUS and SHOW_MSG
            // messages arriving later can update it and build the result page. A newer call
            // overwrites it.
            _updateFirmWareType = updateFirmWareType;
            // The update itself is requested from the service through the registry; its outcome is
            // handled when FW_UPDATE_STATUS arrives.
            RegistryController.NotifyRegistry(DockCmdEnum.UPDATEFIRMWARECOMMAND);
        }
        /// <summary>
        /// Get SoftwareVersionModel
        /// </summary>
        public static SoftwareVersionModel GetSoftwareVersionModel()
        {
            return new SoftwareVersionModel();
        }

        private static void ServiceStartHandler(object sender, MemoryMappedFileHelper.ServiceCommandEventArgs e)
        {
            // When no dock info has been received yet, the handler waits five seconds and then
            // asks, through the registry, for a dock detection pass; when info already exists it
            // does nothing. The wait blocks whichever thread raised the event.
            try
            {
                if (GlobalData.DockRawInfo == null)
                {
                    Thread.Sleep(5000);
                    RegistryController.NotifyRegistry(DockCmdEnum.DOCK_DETECTTION_STATE);
                }
            }
            catch (Exception error)
            {
                // Exceptions are logged and swallowed, so they never reach the event source.
                LoggerController.Write("ServiceStartHandler()", error.ToString(), logTypeEnum.NORMAL_OPERATION);
            }
        }

        private static bool WindowState = true;
        private static void ServiceCommandHandler(object sender, MemoryMappedFileHelper.ServiceCommandEventArgs e)
        {

            // e.message carries the command's payload, and its meaning depends on the code: dock
            // data, an installer path, a page index or a status number.
            MemoryMappedFileHelper.ServiceCommand code = (MemoryMappedFileHelper.ServiceCommand)e.code;
            switch (code)
            {
                case MemoryMappedFileHelper.ServiceCommand.DOCK_REFRESHED:
                    //記錄UI端執行刷新dockinfo時間
                    string uirefreshTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);

                    //跟新GlobalData.DockRawInfo
                    var msg = e.message;

                    // Refreshes are serialized. With no task or a finished one, a new task starts;
                    // otherwise the work is chained with ContinueWith. Example: messages B and C
                    // arriving while A still runs give A, then B, then C, each sent to the UI only
                    // after the previous one ends.
                    if (GlobalData.RefreshDockInfoTask == null || GlobalData.RefreshDockInfoTask.IsCompleted)
                    {
                        GlobalData.RefreshDockInfoTask = Task.Run(() =>
                        {
                            GlobalData.DockDetectionStateBool = true;
                            // GetDockInfoData may return null. CheckPower is then skipped, but the
                            // null is still sent, the same message DOCK_NOT_FOUND sends.
                            DockDeviceInDockDetection dockDeviceInDockDetection = GlobalData.GetDockInfoData(msg);
                            dockDeviceInDockDetection?.CheckPower();
                            // The send happens under GlobalData.Locker, so it does not interleave
                            // with other code holding the same lock.
                            lock (GlobalData.Locker)
                            {
                                Mvvmlight.Messenger.Default.Send(dockDeviceInDockDetection, DealMsgUIShowEnum.UI_DockInfo_WhenChanged);
                            }
                        });
                    }
                    else if (GlobalData.RefreshDockInfoTask != null && !GlobalData.RefreshDockInfoTask.IsCompleted)
                    {
                        LoggerController.Write("ServiceCommandHandler()", string.Format(@"{0}: Thread ID is {1}, refreshDockInfoTask not Completed", uirefreshTime, Thread.CurrentThread.ManagedThreadId),
                            logTypeEnum.NORMAL_OPERATION);

                        // With default options the continuation runs even if the previous refresh
                        // faulted, so one failure does not stop later ones. The stored task
                        // becomes the new end of the chain.
                        GlobalData.RefreshDockInfoTask = GlobalData.RefreshDockInfoTask.ContinueWith((task) =>
                        {
                            GlobalData.DockDetectionStateBool = true;
                            DockDeviceInDockDetection dockDeviceInDockDetection = GlobalData.GetDockInfoData(msg);
                            dockDeviceInDockDetection?.CheckPower();
                            lock (GlobalData.Locker)
                            {
                                Mvvmlight.Messenger.Default.Send(dockDeviceInDockDetection, DealMsgUIShowEnum.UI_DockInfo_WhenChanged);
                            }
                        });
                    }

                    break;
                case MemoryMappedFileHelper.ServiceCommand.DOCK_NOT_FOUND:
                    // Asks for the window through the SHOWNORMAL token, then clears the dock info
                    // shown in the UI with a null message.
                    Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.None, DealMsgShowWindowHandleEnum.SHOWNORMAL);
                    Mvvmlight.Messenger.Default.Send<DockDeviceInDockDetection>(null, DealMsgUIShowEnum.UI_DockInfo_WhenChanged);
                    break;
                case MemoryMappedFileHelper.ServiceCommand.FW_DOWNLOAD_PROGRESS:
                    Task.Run(() =>
                    {
                        if (int.Parse(e.message) <= 100 && int.Parse(e.message) > 0)
                        {
                            int downloadProgress = int.Parse(e.message);
                        }
                    });
                    break;
                case MemoryMappedFileHelper.ServiceCommand.POPUP_FW_UPDATE_DIALOG:
                    if (GlobalData.DockRawInfo != null && GlobalData.DockRawInfo.dockDevice != null)
                    {
                        var tc = GlobalData.DockRawInfo.dockDevice.AvailableFWVersion;
                    }
                    // The firmware update request is sent whether or not dock info exists.
                    Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.None, DealMsgHandlerEnum.DOCK_UPDATEFIRMWARE);
                    break;
                case MemoryMappedFileHelper.ServiceCommand.FW_UPDATE_STATUS:
                    ProcessFirmwareUpdateStatus(e.message);
                    break;
                case MemoryMappedFileHelper.ServiceCommand.SHOW_MSG:
                    // Nothing happens when DockUpdateFirmware has not been called, since there is
                    // no update object to build the result from.
                    if (_updateFirmWareType != null)
                    {
                        Mvvmlight.Messenger.Default.Send(_updateFirmWareType.UpdateFirmwareSuc(DockCmdEnum.TBTUPDATESTAUS), DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
                    }
                    break;
                case MemoryMappedFileHelper.ServiceCommand.SERVICE_STOP:
                    // Dock info is cleared first; BeginInvoke then queues Shutdown on the UI
                    // thread without blocking this handler.
                    Mvvmlight.Messenger.Default.Send<DockDeviceInDockDetection>(null, DealMsgUIShowEnum.UI_DockInfo_WhenChanged);
                    Application.Current.Dispatcher.BeginInvoke(new Action(Application.Current.Shutdown));
                    break;
                case MemoryMappedFileHelper.ServiceCommand.UPDATE_SOFTWARE:
                    // e.message is the installer path. All the work runs on a background task, so
                    // the handler returns at once, and any exception is logged.
                    Task.Run(() =>
                    {
                        try
                        {
                            var trust = Evritra.CertificateValidation.FileValidator.GetTrustStatus(e.message);
                            // Any status other than Trusted is logged with the path, and the
                            // installer is not started.
                            if (trust != Evritra.CertificateValidation.TrustStatus.Trusted)
                            {
                                LoggerController.Write("ServiceCommandHandler()", e.message + ": " + trust, logTypeEnum.NORMAL_OPERATION);
                                return;
                            }
                            string ifUpdateQuietly = UpdateSoftWareTypeBase.GetDockManagerSetting();
                            string argument = "";
                            // The comparison is exact and case-sensitive: only "YES" gives the
                            // silent arguments, and anything else, including null, gives "/ui".
                            if (ifUpdateQuietly == "YES")
                            {
                                argument = "/verysilent" + " " + "/noicons /noui";
                            }
                            else
                            {
                                argument = "/ui";
                            }
                            // UseShellExecute must be false for RedirectStandardOutput to be
                            // allowed.
                            ProcessStartInfo startInfo = new ProcessStartInfo()
                            {
                                FileName = e.message,
                                Arguments = argument,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                            };
                            using (Process installProcess = new Process())
                            {
                                installProcess.StartInfo = startInfo;
                                installProcess.EnableRaisingEvents = true;
                                // WaitForExit holds this background task until the installer
                                // exits; the using block then releases the process.
                                if (installProcess.Start())
                                {
                                    installProcess.WaitForExit();
                                }
                            }
                        }
                        catch (Exception error)
                        {
                            LoggerController.Write("ServiceCommandHandler()", error.ToString(), logTypeEnum.NORMAL_OPERATION);
                        }
                    });
                    break;
                case MemoryMappedFileHelper.ServiceCommand.POPUP_WINDOW:
                    Task.Run(() =>
                    {
                        // FW is the starting value, so any message other than "1" or "2" opens the
                        // firmware page; for example, "7" gives UI_Navigate_To_Page_FW.
                        DealMsgUIShowEnum info = DealMsgUIShowEnum.UI_Navigate_To_Page_FW;
                        switch (e.message)
                        {
                            case "0":
                                info = DealMsgUIShowEnum.UI_Navigate_To_Page_FW;
                                break;
                            case "1":
                                info = DealMsgUIShowEnum.UI_Navigate_To_Page_Network;
                                break;
                            case "2":
                                info = DealMsgUIShowEnum.UI_Navigate_To_Page_About;
                                break;
                        }
                        Mvvmlight.Messenger.Default.Send(info, DealMsgUIShowEnum.UI_Page_Navigate);
                    });
                    break;
                // These commands are accepted with no action in this handler.
                case MemoryMappedFileHelper.ServiceCommand.NETWORK_FAILED:
                    break;
                case MemoryMappedFileHelper.ServiceCommand.NO_FW_PACKAGE:
                    break;
                case MemoryMappedFileHelper.ServiceCommand.FW_DOWNLOAD_COMPLETE:
                    break;
                case MemoryMappedFileHelper.ServiceCommand.GET_VERSION_FROM_FW_START:
                    break;
                case MemoryMappedFileHelper.ServiceCommand.FW_UPDATING:
                    break;
                case MemoryMappedFileHelper.ServiceCommand.CHECK_SOFTWARE_VERSION:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 处理固件更新状态
        /// </summary>
        /// <param name="message"></param>
        private static void ProcessFirmwareUpdateStatus(string message)
        {
            // Maps status strings to UI messages. "0" hides the button, and "1" also navigates
            // with Firmware_No_Need_Update. "3", "4" and "5" mark the update failed and show
            // Firmware_Update_Failed, while "8" and "100" do the same with
            // Firmware_Update_Failed_Battery_Less. "6" shows UpdateFirmwareSuc's result, and "7"
            // or unknown codes do nothing. Every case except "0" and "1" needs a stored update
            // object.
            switch (message)
            {
                case "0"://更新固件
                    Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.None, DealMsgUIShowEnum.UI_HIDE_SHOWBUTTON);
                    break;
                case "1"://已经最新
                    Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.None, DealMsgUIShowEnum.UI_HIDE_SHOWBUTTON);
                    Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.Firmware_No_Need_Update, DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
                    break;
                case "3":
                    if (_updateFirmWareType != null)
                    {
                        // The stored object is marked UPDATE_FAILED before the failure page is
                        // requested.
                        _updateFirmWareType.FirmwareUpdateStatus = FIRMWAREUPDATESTATUS.UPDATE_FAILED;
                        Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.Firmware_Update_Failed, DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
                    }
                    break;
                case "4":
                    if (_updateFirmWareType != null)
                    {
                        _updateFirmWareType.FirmwareUpdateStatus = FIRMWAREUPDATESTATUS.UPDATE_FAILED;
                        Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.Firmware_Update_Failed, DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
                    }
                    break;
                case "5":
                    if (_updateFirmWareType != null)
                    {
                        _updateFirmWareType.FirmwareUpdateStatus = FIRMWAREUPDATESTATUS.UPDATE_FAILED;
                        Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.Firmware_Update_Failed, DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
                    }
                    break;
                case "6"://升级成功
                    if (_updateFirmWareType != null)
                    {
                        // On success the page argument comes from UpdateFirmwareSuc with
                        // FIRMWAREUPDATESATUS, whereas SHOW_MSG passes TBTUPDATESTAUS.
                        Mvvmlight.Messenger.Default.Send(_updateFirmWareType.UpdateFirmwareSuc(DockCmdEnum.FIRMWAREUPDATESATUS), DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
                    }
                    break;
                case "7":
                    break;
                case "8":
                    if (_updateFirmWareType != null)
                    {
                        _updateFirmWareType.FirmwareUpdateStatus = FIRMWAREUPDATESTATUS.UPDATE_FAILED;
                        Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.Firmware_Update_Failed_Battery_Less, DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
                    }
                    break;
                case "100":
                    if (_updateFirmWareType != null)
                    {
                        _updateFirmWareType.FirmwareUpdateStatus = FIRMWAREUPDATESTATUS.UPDATE_FAILED;
                        Mvvmlight.Messenger.Default.Send(DealMsgUIShowEnum.Firmware_Update_Failed_Battery_Less, DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The body is empty; the channel is set up by the static InitialDockChannel.
        /// </summary>
        public void RegisterChannel()
        {
        }
    }
}
