/*
 * Base for update strategies. It holds the update status and a cancel flag shared between the UI
 * thread and the download callbacks, and declares the four state steps. Download_Click saves the
 * installer in the temp folder under the URL's file name and checks its signature with
 * FileValidator. It then runs the installer with silent or UI arguments chosen from a registry
 * setting; a trusted file already present is run without downloading.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using DockManger.Data;
using Evritra.CertificateValidation;
using Microsoft.Win32;

namespace DockManger.ViewModel
{
    internal abstract class UpdateSoftWareTypeBase
    {
        internal SOFTWAREUPDATESTATUS SoftWareUpdateStatus;
        /// <summary>
        /// volatile because the UI thread sets it on cancel while WebClient callbacks read it on
        /// other threads.
        /// </summary>
        public volatile bool IsCancel = false;

        //软件更新开始
        abstract public DealMsgUIShowEnum UpdateSoftwareStart();
        //软件更新中
        abstract public DealMsgUIShowEnum UpdateSoftwareing();
        //软件更新结束
        abstract public DealMsgUIShowEnum UpdateSoftwareEnd();

        //软件更新取消
        abstract public void UpdateSoftwareCancel();

        /// <summary>
        /// Reads the WithoutUI value for reading only from the local machine hive. It returns null
        /// when the key is missing, access is denied, or any other error occurs.
        /// </summary>
        public static string GetDockManagerSetting()
        {
            try
            {
                // 注册表路径
                string subKeyPath = @"SOFTWARE\WOW6432Node\Evritra\Dock Manager\User Settings\Application\";

                // 打开指定的注册表项
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyPath, false))
                {
                    if (key != null)
                    {
                        // 获取注册表项中的值
                        object value = key.GetValue("WithoutUI");

                        // When the value is missing, value is null and ToString throws; the
                        // general catch below returns null.
                        return value.ToString();
                    }
                    else
                    {
                        // 如果注册表项不存在，处理错误逻辑
                        Console.WriteLine("未找到指定的注册表项");
                        return null;
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // 处理权限不足的异常
                Console.WriteLine("权限不足：" + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                // 处理其他可能的异常
                Console.WriteLine("获取注册表值失败：" + ex.Message);
                return null;
            }
        }

        // 下载，并且自动触发运行
        public bool Download_Click(string downloadUrl)
        {
            string fileName = Path.GetFileName(downloadUrl);
            // The name is the URL's last segment, so ".../files/setup.exe" is saved as setup.exe
            // in the temp folder.
            string savePath = Path.Combine(Path.GetTempPath(), fileName);

            // A file left in temp (an earlier partial download, or one put there) is run only when
            // its signature is trusted; otherwise the installer is downloaded again over it.
            if (!File.Exists(savePath) || FileValidator.GetTrustStatus(savePath) != TrustStatus.Trusted)
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, args) =>
                    {
                        // Cancellation is only checked when progress is reported, so a cancel
                        // takes effect at the next progress event.
                        if (IsCancel)
                        {
                            ((WebClient)s).CancelAsync();
                        }
                    };

                    client.DownloadFileCompleted += (s, args) =>
                    {

                        // The installer runs only when the download had no error, was not
                        // cancelled, and the saved file's trust status is Trusted.
                        if (args.Error == null && !IsCancel && FileValidator.GetTrustStatus(savePath) == TrustStatus.Trusted)
                        {
                            try
                            {
                                string dockMgrWithoutUi = GetDockManagerSetting();
                                string arg = "";
                                // Only the exact string "YES" selects the silent arguments; null
                                // or any other value gives "/ui".
                                if (dockMgrWithoutUi == "YES")
                                {
                                    arg = "/verysilent /noicons /noui";
                                }
                                else
                                {
                                    arg = "/ui";
                                }

                                // RedirectStandardOutput requires UseShellExecute to be false;
                                // CreateNoWindow keeps a console window from appearing.
                                ProcessStartInfo startInfoNew = new ProcessStartInfo
                                {
                                    FileName = savePath,
                                    Arguments = arg,
                                    UseShellExecute = false,
                                    RedirectStandardOutput = true,
                                    CreateNoWindow = true
                                };

                                using (Process processNew = new Process())
                                {
                                    processNew.StartInfo = startInfoNew;
                                    processNew.EnableRaisingEvents = true;
                                    processNew.Exited += (sender, e) =>
                                    {

                                    };

                                    if (processNew.Start())
                                    {
                                        // Blocks the completion callback's thread until the
                                        // installer exits.
                                        processNew.WaitForExit();
                                    }
                                }


                            }
                            catch (Exception)
                            {

                            }
                        }
                    };

                    try
                    {
                        client.DownloadFileAsync(new Uri(downloadUrl), savePath);
                        // True means the download was started, not that it finished or that the
                        // installer ran.
                        return true;
                    }

                    catch (Exception)
                    {
                        return false;
                    }
                }

            }
            else
            {

                try
                {
                    // The trusted file is already present, so it runs directly; true is returned
                    // only after it has started and exited.
                    string dockMgrWithoutUi = GetDockManagerSetting();
                    string arg = "";
                    if (dockMgrWithoutUi == "YES")
                    {

                        arg = "/verysilent /noicons /noui";
                    }
                    else
                    {
                        arg = "/ui";
                    }
                    ProcessStartInfo startInfoNew = new ProcessStartInfo
                    {
                        FileName = savePath,
                        Arguments = arg,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    };

                    using (Process processNew = new Process())
                    {
                        processNew.StartInfo = startInfoNew;
                        processNew.EnableRaisingEvents = true;
                        processNew.Exited += (sender, e) =>
                        {

                        };

                        if (processNew.Start())
                        {
                            processNew.WaitForExit();
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }

            }

        }

    }
}
