/*
 * The update strategy that CheckDock installs. Start clears the cancel flag and enters
 * UPDATE_START. The ongoing step sets UPDATE_ING and calls the base Download_Click on a background
 * task, using the URL AboutPageViewModel last stored. Cancel sets the shared flag that the
 * download checks and returns the status to NONE. End maps UPDATE_SUCESS to the success dialog and
 * any other status to the failure dialog.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using DockManger.Data;
using Evritra.CertificateValidation;

namespace DockManger.ViewModel
{
    /// <summary>
    /// 升级软件，静默升级
    /// </summary>
    internal class UpdateSoftWareWithoutStepByStep : UpdateSoftWareTypeBase
    {
        public override void UpdateSoftwareCancel()
        {
            this.IsCancel = true;
            this.SoftWareUpdateStatus = SOFTWAREUPDATESTATUS.NONE;
            return;
        }

        public  void Download_Click(object sender, string URl, RoutedEventArgs e)
        {
            // Splitting on '/' turns ".../files/setup.exe" into "setup.exe", a relative path
            // resolved against the working directory rather than the temp folder.
            string savePath = URl.Split('/').Last();


            using (WebClient client = new WebClient())
            {
                client.DownloadProgressChanged += (s, args) =>
                {

                };
                client.DownloadFileCompleted += (s, args) =>
                {

                    // The file runs only if the download succeeded and the signature check returns
                    // Trusted; this overload has no cancel check.
                    if (args.Error == null && FileValidator.GetTrustStatus(savePath) == TrustStatus.Trusted)
                    {
                        try
                        {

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
                                    Arguments = arg, // 添加必要的参数
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true
                            };

                            using (Process processNew = new Process())
                            {
                                processNew.StartInfo = startInfoNew;
                                processNew.EnableRaisingEvents = true;

                                if (processNew.Start())
                                {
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
                    // Exceptions from starting the download are swallowed, while errors during the
                    // transfer arrive in args.Error.
                    client.DownloadFileAsync(new Uri(URl), savePath);
                }

                catch (Exception)
                {
                }
            }

        }

        public override DealMsgUIShowEnum UpdateSoftwareEnd()
        {
            return SoftWareUpdateStatus == SOFTWAREUPDATESTATUS.UPDATE_SUCESS ? DealMsgUIShowEnum.Software_Update_Successfully : DealMsgUIShowEnum.Software_Update_Failed;
        }

        /// <summary>
        /// Returns Software_Update_Ongoing at once, so the ongoing dialog appears while the
        /// download runs on a thread-pool task.
        /// </summary>
        public override  DealMsgUIShowEnum UpdateSoftwareing()
        {
            this.SoftWareUpdateStatus = SOFTWAREUPDATESTATUS.UPDATE_ING;

            Task.Factory.StartNew(() =>
            {
                // The static downloadUrl is read when the task runs, so it holds the last value
                // AboutPageViewModel stored.
                Download_Click(AboutPageViewModel.downloadUrl);
            });

            return DealMsgUIShowEnum.Software_Update_Ongoing;
        }

        public override DealMsgUIShowEnum UpdateSoftwareStart()
        {
            // Clears a cancel left from an earlier attempt, so the next download is not stopped at
            // its first progress event.
            this.IsCancel = false;
            this.SoftWareUpdateStatus = SOFTWAREUPDATESTATUS.UPDATE_START;
            return DealMsgUIShowEnum.Software_Update_Normal;
        }




    }
}
