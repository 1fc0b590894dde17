/*
 * Drives dock provisioning from the UI side: it starts and cancels runs by posting commands
 * through RegistryController, keeps one static flag telling whether a run is under way, and turns
 * the service's status messages into Messenger messages for the UI and proxy layers.
 * RegisterChannel must run first; it clears the flag and attaches ServiceCommandHandler to
 * MemoryMappedFileHelper's message event. DockProvisioning sets the flag. CancelDockProvisioning
 * clears it and sends a cancel command, while CancelDockProvisioningWithOutCommand only clears it
 * and is what the handler calls when the service reports an ending code. The class also builds the
 * "-Key value" settings string stored in the registry for the service, reads and writes NetConfig
 * files, and copies directory trees.
 */
using DockManger.Data;
using DockManger.Model;
using DockManger.Mvvmlight;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Evritra_DockManager.Controllers;
using System.Windows;
using DockManger.ProxyData;

namespace DockManger.DealHelper
{
    /// <summary>
    /// All state is static, so instances serve only to attach the handler through RegisterChannel.
    /// Every other member can be called without an instance.
    /// </summary>
    class DockProvisioningHelper : IChannelReceiver
    {
        // 使用 volatile 保证线程安全
        private static volatile bool _isProvisioning = false;

        /// <summary>
        /// True from DockProvisioning until one of the clearing calls runs. The field is volatile,
        /// so this read sees the latest write made by the handler's pool threads, without a lock.
        /// </summary>
        public static bool GetProvisioningState()
        {
            return _isProvisioning;
        }
        /// <summary>
        /// Matching is exact and case-sensitive; the names are the service's ProvisioningStatus as it
        /// reports the dock's provisioningStatus. "NONE", "NOTINIT", null and any unknown string all
        /// give NOT_PROVISIONED. "CONNECTED" maps to REGISTERED_SUCCESS, not to PROVISIONED.
        /// </summary>
        public static PROVISIONINGSTATUS GetPageEnumStatus(string message)
        {
            switch (message)
            {
                case "NONE":
                    return PROVISIONINGSTATUS.NOT_PROVISIONED;
                case "NOTINIT":
                    return PROVISIONINGSTATUS.NOT_PROVISIONED;
                case "PROVISIONING":
                    return PROVISIONINGSTATUS.PROVISIONING;
                case "CONNECTED":
                    return PROVISIONINGSTATUS.REGISTERED_SUCCESS;
                case "DISCONNECTED":
                    return PROVISIONINGSTATUS.NETWORK_DISCONNECTED;
                case "PROVISIONED":
                    return PROVISIONINGSTATUS.PROVISIONED;
                default:
                    return PROVISIONINGSTATUS.NOT_PROVISIONED;
            }
        }

        /// <summary>
        /// RegisterChannel
        /// </summary>
        public void RegisterChannel()
        {
            // Code elsewhere that locks GlobalData.RecieveLocker is held off while the flag is
            // reset and the handler attached. Each call adds another delegate with +=, so calling
            // RegisterChannel twice, on any instance, makes each service message handled twice.
            // The handler is static, so which instance subscribes makes no difference.
            lock (GlobalData.RecieveLocker)
            {
                // Starting from false means a value left over from an earlier run cannot make
                // CancelDockProvisioning send a cancel for a run that was never started.
                _isProvisioning = false;
                MemoryMappedFileHelper.Instance.ServiceMessageArrivedEvent += ServiceCommandHandler;

            }
        }
        /// <summary>
        /// 开始进行dock provisioning
        /// </summary>
        public static void DockProvisioning()
        {
            // The flag is set on the caller's thread before the command is queued. A status
            // message or a cancel that arrives right after this call therefore already sees a run
            // in progress.
            _isProvisioning = true;
            // The registry write runs on a pool thread, so the caller returns before the command
            // is posted. An exception thrown there is not seen by the caller.
            Task.Factory.StartNew(() =>
            {
                // The service reads the settings that SetProvisionParameters left in the registry,
                // so those must be written before this call to take effect for this run.
                RegistryController.NotifyRegistry(DockCmdEnum.PROVISION_CODE_UI);
            });
        }

        /// <summary>
        /// Leaves the settings for the next DockProvisioning in the registry value the service takes
        /// on 231 (DockManagerApplication.PROVISION_PARAMETERS under the Application key).
        /// </summary>
        public static void SetProvisionParameters(NetConfig config)
        {
            // CreateSubKey opens the key under HKEY_LOCAL_MACHINE, creating it if absent, which
            // needs write rights to that hive. The using block releases the key handle. Each call
            // replaces the value written by the previous call.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DockManager.Constants.ApplicationRegistry))
            {
                key.SetValue(DockManager.DockManagerApplication.PROVISION_PARAMETERS, GetProvisionParameters(config));
            }
        }

        /// <summary>
        /// The settings in the "-Key value" form the service's Provision parses: the token file, the
        /// network type and the settings that type needs (the same keys Provision reads for it).
        /// Values are quoted so that they may hold spaces.
        /// </summary>
        public static string GetProvisionParameters(NetConfig config)
        {
            // Worked example: a WPA2_PERSONAL config with tokenFile C:\t.tok, ssid Home and
            // password pw gives -ProvisionToken "C:\t.tok" -NetworkType "<type text>" -ssid "Home"
            // -password "pw". A LAN config stops after the NetworkType pair.
            var parameters = new System.Text.StringBuilder();
            // Each pair ends with one space, which the TrimEnd at the end removes from the last
            // pair. A null value is written as an empty quoted string, so the key is always
            // present for its network type.
            Action<string, string> add = (key, value) => parameters.AppendFormat("-{0} \"{1}\" ", key, value ?? "");
            add("ProvisionToken", config.tokenFile);
            // The network type is sent as config.type's own ToString text. The switch below casts
            // the same value to INTERNET_CONNECT_TYPE only to choose which extra keys to add.
            add("NetworkType", config.type.ToString());
            // Any value not named in a case falls to default, including a number outside the
            // enum's range. Such a value is sent with the EAP user identity and password keys.
            switch ((INTERNET_CONNECT_TYPE)config.type)
            {
                // A wired connection needs no SSID or credentials, so only the token and type are
                // sent.
                case INTERNET_CONNECT_TYPE.LAN:
                    break;
                // An open network sends only its SSID, with no password key.
                case INTERNET_CONNECT_TYPE.WPA2_OPEN:
                    add("ssid", config.ssid);
                    break;
                // These three personal modes share the same pair of keys: the SSID and one
                // password.
                case INTERNET_CONNECT_TYPE.WPA2_PERSONAL:
                case INTERNET_CONNECT_TYPE.WPA3_PERSONAL:
                case INTERNET_CONNECT_TYPE.WPA2_3_MIXED_MODE:
                    add("ssid", config.ssid);
                    add("password", config.password);
                    break;
                // The TLS variants send certificate and key settings (root CA, client certificate,
                // client key and its password) instead of a user password.
                case INTERNET_CONNECT_TYPE.WPA2_ENTERPRISE_EAP_TLS:
                case INTERNET_CONNECT_TYPE.WPA3_ENTERPRISE_ONLY_TLS:
                case INTERNET_CONNECT_TYPE.WPA3_ENTERPRISE_192BIT_MODE_TLS:
                    add("ssid", config.ssid);
                    add("RootCA", config.rootCa);
                    add("ClientCA", config.clientCa);
                    add("ClientKey", config.clientCaKey);
                    add("ClientKeyPassword", config.clientCaKeyPassword);
                    break;
                default: // PEAP and TTLS
                    add("ssid", config.ssid);
                    add("EAPUserIdentity", config.userName);
                    add("EAPUserPassword", config.userPassword);
                    break;
            }
            // Only trailing whitespace is trimmed. A space inside a quoted value, such as an SSID
            // "My Net", is kept.
            return parameters.ToString().TrimEnd();
        }

        /// <summary>
        /// 结束dock provisioning
        /// </summary>
        public static void CancelDockProvisioning()
        {
            // The cancel command goes out only while a run is flagged, so a cancel with no run in
            // progress does nothing. The command is posted synchronously on the caller's thread,
            // unlike the start. If NotifyRegistry throws, the flag stays true.
            if (_isProvisioning)
            {
                RegistryController.NotifyRegistry(DockCmdEnum.CANCEL_PROVISIONING_UI);
                // The flag is cleared here rather than on the service's reply. When "3 1" (cancel
                // failed) arrives later, the flag is already false.
                _isProvisioning = false;
            }
        }

        /// <summary>
        /// 结束dock provisioning
        /// </summary>
        public static void CancelDockProvisioningWithOutCommand()
        {
            // The handler calls this when the service itself has ended or rejected the run, so no
            // cancel command is sent back. Calling it when no run is flagged has no effect.
            if (_isProvisioning)
            {
                _isProvisioning = false;
            }
        }

        /// <summary>
        /// Returns null when the file is absent, when it is empty, or when UtilHelper gives back no
        /// NetConfig. Otherwise the parsed config is wrapped in a new NetworkConfigModel through
        /// SetNetConfig. An exception from File.ReadAllText, such as a denied read, is not caught
        /// here.
        /// </summary>
        public static NetworkConfigModel IsRightDockProvisioning(string configfile)
        {
            NetConfig config = null;
            NetworkConfigModel netConfigModel = null;
            if (File.Exists(configfile))
            {
                string content = File.ReadAllText(configfile);
                if (!string.IsNullOrEmpty(content))
                {
                    config = UtilHelper.DeserializeObject<NetConfig>(content);
                    if (config != null)
                    {
                        netConfigModel = new NetworkConfigModel();
                        netConfigModel.SetNetConfig(config);
                    }
                }
            }
            return netConfigModel;
        }

        /// <summary>
        /// This pairs with IsRightDockProvisioning: the text UtilHelper.SerializeObject writes here
        /// is what UtilHelper.DeserializeObject reads back. The method returns false, with nothing
        /// written, for a null config or an empty serialization.
        /// </summary>
        public static bool GenerateConfigure(NetConfig netconfig, string configfile)
        {
            if (netconfig == null)
                return false;
            string configResult = UtilHelper.SerializeObject(netconfig);
            System.Console.WriteLine(configResult);
            if (string.IsNullOrEmpty(configResult))
            {
                return false;
            }
            // File.WriteAllText creates the file or overwrites it whole. It throws if the folder
            // in the path does not exist, since no folder is created here.
            File.WriteAllText(configfile, configResult);
            return true;
        }

        /// <summary>
        /// The copy is recursive: files at this level go first, then each subfolder through a
        /// recursive call. Example: src\a.txt and src\sub\b.txt become dest\a.txt and
        /// dest\sub\b.txt. An empty source subfolder still yields an empty destination folder,
        /// because each call creates its destDir.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destDir, bool overwrite = true)
        {
            // destDir is created before the source is read. A missing sourceDir therefore leaves
            // an empty destination behind when GetFiles throws.
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            string[] files = Directory.GetFiles(sourceDir);
            foreach (string file in files)
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                // With overwrite false, File.Copy throws IOException on the first file that
                // already exists, and the files copied before it stay in place.
                File.Copy(file, destFile, overwrite);
            }

            // 递归复制子目录
            string[] subDirs = Directory.GetDirectories(sourceDir);
            foreach (string subDir in subDirs)
            {
                // Path.GetFileName on a folder path returns the folder's last segment, so each
                // subfolder keeps its name under destDir.
                string destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
                CopyDirectory(subDir, destSubDir, overwrite);
            }
        }

        /// <summary>
        /// Receives every message the service writes through MemoryMappedFileHelper. Only the two
        /// provisioning command codes are acted on. The message and code are read on the raising
        /// thread, then all the work, including the sleeps, runs on a pool task so the raiser is
        /// not held up. Each event gets its own task, so two events close together may be handled
        /// in parallel and their UI messages may interleave.
        /// </summary>
        private static void ServiceCommandHandler(object sender, MemoryMappedFileHelper.ServiceCommandEventArgs e)
        {
            var msg = e.message;
            // An integer code with no matching ServiceCommand still casts without error and falls
            // to the outer default, which ignores it.
            var command = (MemoryMappedFileHelper.ServiceCommand)e.code;
            Task.Run(() =>
            {
                switch (command)
                {
                    case MemoryMappedFileHelper.ServiceCommand.IOT_DOCK_PROVISIONING:
                        // A "5 1 " message carries a variable detail after the prefix, so it
                        // cannot match an exact case. It is tested first, and the whole message
                        // text is appended to the localized failure label as the error code.
                        if (e.message.StartsWith("5 1 "))
                        {
                            Console.WriteLine("provisioning failed!");
                            // The 200 ms pause, repeated in most cases below, delays this handler
                            // task before the UI message is queued.
                            Thread.Sleep(200);
                            // The error text is sent from a further pool task. The flag clear and
                            // the restore message just below run on this task without waiting, so
                            // they usually happen before the error text is sent.
                            Task.Run(new Action(() =>
                            {
                                string errMsg = string.Format("{0} error code:{1}", LanguageHelper.GetLanguage().Lb_Provisioning_Failed, e.message);
                                Messenger.Default.Send(errMsg, MsgToken.SHOW_NET_MSG_TOKEN);
                            }));
                            CancelDockProvisioningWithOutCommand();
                            // The UI is told to go back to its earlier provisioning state, and
                            // return skips the exact-match switch below.
                            Messenger.Default.Send("RestoreHistoryProvisionState", MsgToken.PROVISIONING_STATUS_TOKEN);
                            return;
                        }

                        // The same handling as "5 1 ", except that the error text goes to the
                        // silent-provisioning token instead of the general message token.
                        if (e.message.StartsWith("5 3 "))
                        {
                            Console.WriteLine("slient provisioning failed!");
                            Thread.Sleep(200);
                            Task.Run(new Action(() =>
                            {
                                string errMsg = string.Format("{0} error code:{1}", LanguageHelper.GetLanguage().Lb_Provisioning_Failed, e.message);
                                Messenger.Default.Send(errMsg, MsgToken.SLIENT_PROVISIONING_TOKEN);
                            }));
                            CancelDockProvisioningWithOutCommand();
                            Messenger.Default.Send("RestoreHistoryProvisionState", MsgToken.PROVISIONING_STATUS_TOKEN);
                            return;
                        }

                        // An exact, case-sensitive text match. A message of any other form, such
                        // as one with a trailing space or "0x1" instead of "0x01", matches no case
                        // and is dropped with the flag unchanged. Decimal pairs like "5 0" and
                        // four-byte hex strings share this one switch.
                        switch (msg)
                        {
                            // A missing device ends the run: the UI shows the text and the flag is
                            // cleared without sending a cancel command.
                            case "0 0"://device not found
                                Console.WriteLine("Dock device not found!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("Dock device not found!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            // This code and the next few informational ones are only written to
                            // the console; nothing is sent and the flag is untouched.
                            case "0 1"://device found
                                Console.WriteLine("Find dock device.");
                                break;
                            // Within one task, the network window is asked to close first and the
                            // text is shown second. The flag is not cleared here.
                            case "1 0"://provision not need
                                Console.WriteLine("No need to provisioning!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(DealMsgUIShowEnum.None, MsgToken.CLOSE_NET_WINDOW_TOKEN);
                                    Messenger.Default.Send("No need to provisioning!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                break;
                            case "1 1"://provision need
                                Console.WriteLine("Need to provisioning!");
                                break;
                            case "1 4":
                                Console.WriteLine("Get provisioning status failed!");
                                break;
                            // Unlike most cases, the PROVISIONING status is sent directly on the
                            // handler task after the pause, with no nested task. It therefore
                            // reaches the proxy before this event's handling ends.
                            case "2 0":
                                Console.WriteLine("Start to provisioning...");
                                Thread.Sleep(200);
                                //provisioning
                                Messenger.Default.Send(PROVISIONINGSTATUS.PROVISIONING, MsgToken.PROVISIONING_STATUS_TOKEN_TOPROXY);
                                //更新状态
                                break;
                            case "2 1":
                                Console.WriteLine("Provisioning...");
                                break;
                            case "3 0"://cancel provisioning success
                                Console.WriteLine("Cancel Provisioning Success");

                                LoggerController.Write("", "Cancel Provisioning Success", logTypeEnum.NORMAL_OPERATION);
                                // Here the restore message goes out before the flag is cleared,
                                // the reverse of the "5 1 " path. A listener that reads
                                // GetProvisioningState when the restore message arrives may still
                                // see true.
                                Messenger.Default.Send("RestoreHistoryProvisionState", MsgToken.PROVISIONING_STATUS_TOKEN);
                                // The service has confirmed the cancel: the flag is cleared and
                                // no further cancel command is sent.
                                CancelDockProvisioningWithOutCommand();

                                break;
                            // Only the UI is told that the cancel failed. The flag was already
                            // cleared by CancelDockProvisioning when the cancel was sent.
                            case "3 1"://cancel provisioning fail
                                Console.WriteLine("Cancel Provisioning Fail");
                                LoggerController.Write("", "Cancel Provisioning Fail", logTypeEnum.NORMAL_OPERATION);
                                Messenger.Default.Send(DealMsgUIShowEnum.Cancel_Provision_Failed, MsgToken.CANCEL_PROVISIONING_TOKEN);
                                break;
                            // The hex codes from here on report steps of a run. Progress steps go
                            // to the proxy as PROVISIONING_PROGRESS_STATUS values, and error codes
                            // show localized text and end the run.
                            case "0x11 0x00 0x00 0x00":
                                Console.WriteLine("Receiving network information...");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Receiving_Network_Information, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            // One task sends two steps 500 ms apart, so the UI passes through
                            // Network_Information_Received to Connecting_to_router without waiting
                            // for a further code.
                            case "0x12 0x00 0x00 0x00":
                                Console.WriteLine("Network information received.");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Network_Information_Received, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                    Thread.Sleep(500);
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            // This code and the three success codes below all send
                            // Connecting_to_router, so the progress display stays on that step
                            // until registration starts.
                            case "0x01 0x00 0x00 0x00":
                                Console.WriteLine("internet connecting...");
                                Console.WriteLine("Connecting to router");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            // A Wi-Fi failure ends the run. The localized text is shown and the
                            // flag is cleared without a cancel command.
                            case "0x01 0x01 0x01 0x00":
                                Console.WriteLine("Wi-Fi SSID Not finding ");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Internet_Connecting_Error_01, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "0x01 0x01 0x02 0x00":
                                Console.WriteLine("Wi-Fi connect fail code");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Internet_Connecting_Error_02, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "0x01 0x02 0x00 0x00":
                                Console.WriteLine("internet connecting success!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            case "0x02 0x00 0x00 0x00":
                                Console.WriteLine("connecting to UDS...");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            // This code and the next log the same console line but show different
                            // localized texts: the first shows the internet-access label, the
                            // second the cloud-server label.
                            case "0x02 0x01 0x01 0x00":
                                Console.WriteLine("connecting to UDS timeout!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Fail_Access_Internet, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "0x02 0x01 0x02 0x00":
                                Console.WriteLine("connecting to UDS timeout!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Fail_Connect_Cloud_Server, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "0x02 0x02 0x00 0x00":
                                Console.WriteLine("connecting to UDS success!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            case "0x03 0x00 0x00 0x00":
                                Console.WriteLine("device registering...");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_To_Cloud, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            // A rejected registration ends the run with the localized
                            // registration-failure text.
                            case "0x03 0x01 0x01 0x99":
                                Console.WriteLine("Cloud rejects device register request, due to it already register on another Org.");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Device_Registering_Failed, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            // This step is sent directly, with no pause or nested task, and the
                            // flag stays set; the run is expected to end with "5 0".
                            case "0x03 0x02 0x00 0x00":
                                Console.WriteLine("Connected to cloud,device registering success!");

                                Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connected_To_Cloud, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);

                                break;
                            // An expired token is reported as a progress status rather than as
                            // text, and it ends the run.
                            case "0x03 0x01 0x01 0x90":
                                Console.WriteLine("provision token expired");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Provisioning_Token_Expired, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            // Success is reported as the final progress step and then, 500 ms
                            // later on the same nested task, as the PROVISIONED status. The flag
                            // is cleared on the handler task, usually before either message is
                            // sent.
                            case "5 0":
                                Console.WriteLine("provisioning succeed!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Provisioning_Success, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                    Thread.Sleep(500);
                                    Messenger.Default.Send(PROVISIONINGSTATUS.PROVISIONED, MsgToken.PROVISIONING_STATUS_TOKEN_TOPROXY);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            // A timeout shows the localized timeout text and ends the run.
                            case "5 2"://provisioning timeout
                                Console.WriteLine("provisioning timeout...");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Provisioning_Timeout, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            // The text shown here is a fixed English string, not a localized
                            // label.
                            case "5 4":
                                Console.WriteLine("exception occurred when provisioning!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("exception occurred when provisioning!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }))
                                ;
                                CancelDockProvisioningWithOutCommand();
                                break;
                            // The three "6 x" codes report that the run could not start. Each
                            // shows a fixed English text and clears the flag.
                            case "6 1":
                                Console.WriteLine("Not enable auto provisioning, parameters are needed!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("Not enable auto provisioning, parameters are needed!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "6 2":
                                Console.WriteLine("auto provisioning, default provision token not found!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("auto provisioning, default provision token not found!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "6 3":
                                Console.WriteLine("auto provisioning, default network config file not found!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("auto provisioning, default network config file not found!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                        }
                        // Ends the outer case, so the silent branch below is not reached for this
                        // command.
                        break;
                    // Silent flow. Here the Wi-Fi, internet-access, cloud-server,
                    // registration-rejected and success codes leave the provisioning flag
                    // unchanged. Only the cases that call CancelDockProvisioningWithOutCommand
                    // clear it.
                    case MemoryMappedFileHelper.ServiceCommand.IOT_DOCK_SLIENT_PROVISIONING:
                        // The same "5 1 " prefix test as the other flow, with the whole message
                        // appended as the error code.
                        if (e.message.StartsWith("5 1 "))
                        {
                            Console.WriteLine("provisioning failed!");
                            Thread.Sleep(200);
                            Task.Run(new Action(() =>
                            {
                                string errMsg = string.Format("{0} error code:{1}", LanguageHelper.GetLanguage().Lb_Provisioning_Failed, e.message);
                                Messenger.Default.Send(errMsg, MsgToken.SHOW_NET_MSG_TOKEN);
                            }));
                            // As in the 115 flow, the flag is cleared before the restore message
                            // is sent. The error text is still on its own task and may arrive after both.
                            CancelDockProvisioningWithOutCommand();
                            Messenger.Default.Send("RestoreHistoryProvisionState", MsgToken.PROVISIONING_STATUS_TOKEN);
                            return;
                        }

                        // The silent variant's error text again goes to the silent-provisioning
                        // token.
                        if (e.message.StartsWith("5 3 "))
                        {
                            Console.WriteLine("slient provisioning failed!");
                            Thread.Sleep(200);
                            Task.Run(new Action(() =>
                            {
                                string errMsg = string.Format("{0} error code:{1}", LanguageHelper.GetLanguage().Lb_Provisioning_Failed, e.message);
                                Messenger.Default.Send(errMsg, MsgToken.SLIENT_PROVISIONING_TOKEN);
                            }));

                            CancelDockProvisioningWithOutCommand();
                            Messenger.Default.Send("RestoreHistoryProvisionState", MsgToken.PROVISIONING_STATUS_TOKEN);
                            return;
                        }

                        // This switch mirrors the one above. In this flow "2 0" only logs, and the
                        // PROVISIONING status is sent from the "0x12 0x00 0x00 0x00" case instead.
                        switch (msg)
                        {
                            case "0 0"://device not found
                                Console.WriteLine("Dock device not found!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("Dock device not found!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "0 1"://device found
                                Console.WriteLine("Find dock device.");
                                break;
                            case "1 0"://provision not need
                                Console.WriteLine("No need to provisioning!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(DealMsgUIShowEnum.None, MsgToken.CLOSE_NET_WINDOW_TOKEN);
                                    Messenger.Default.Send("No need to provisioning!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                break;
                            case "1 1"://provision need
                                Console.WriteLine("Need to provisioning!");
                                break;
                            case "1 4":
                                Console.WriteLine("Get provisioning status failed!");
                                break;
                            // Unlike the other flow, no PROVISIONING status is sent on this code.
                            case "2 0":
                                Console.WriteLine("Start to provisioning...");
                                break;
                            case "2 1"://provisioning
                                Console.WriteLine("Provisioning...");
                                break;
                            case "3 0"://cancel provisioning success
                                Console.WriteLine("Cancel Provisioning Success");

                                LoggerController.Write("", "Cancel Provisioning Success", logTypeEnum.NORMAL_OPERATION);
                                Messenger.Default.Send("RestoreHistoryProvisionState", MsgToken.PROVISIONING_STATUS_TOKEN);
                                CancelDockProvisioningWithOutCommand();

                                break;
                            case "3 1"://cancel provisioning fail
                                Console.WriteLine("Cancel Provisioning Fail");
                                LoggerController.Write("", "Cancel Provisioning Fail", logTypeEnum.NORMAL_OPERATION);
                                Messenger.Default.Send(DealMsgUIShowEnum.Cancel_Provision_Failed, MsgToken.CANCEL_PROVISIONING_TOKEN);
                                break;
                            case "0x11 0x00 0x00 0x00":
                                Console.WriteLine("Receiving network information...");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Receiving_Network_Information, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            // One task sends three messages at about 500 ms spacing: information
                            // received, then connecting to the router, then the PROVISIONING
                            // status. In this flow the status change comes from here.
                            case "0x12 0x00 0x00 0x00":
                                Console.WriteLine("Network information received.");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Network_Information_Received, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                    Thread.Sleep(500);
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                    //开始进行provisioning
                                    Thread.Sleep(500);
                                    Messenger.Default.Send(PROVISIONINGSTATUS.PROVISIONING, MsgToken.PROVISIONING_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            case "0x01 0x00 0x00 0x00":
                                Console.WriteLine("internet connecting...");
                                Console.WriteLine("Connecting to router");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            // The localized Wi-Fi error is shown, but the run is not ended here.
                            case "0x01 0x01 0x01 0x00":
                                Console.WriteLine("Wi-Fi SSID Not finding ");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Internet_Connecting_Error_01, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                break;
                            case "0x01 0x01 0x02 0x00":
                                Console.WriteLine("Wi-Fi connect fail code");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Internet_Connecting_Error_02, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                break;
                            case "0x01 0x02 0x00 0x00":
                                Console.WriteLine("internet connecting success!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            case "0x02 0x00 0x00 0x00":
                                Console.WriteLine("connecting to UDS...");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            // Both timeout codes only show their texts, the same pairing as in the
                            // other flow: internet access first, cloud server second.
                            case "0x02 0x01 0x01 0x00":
                                Console.WriteLine("connecting to UDS timeout!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Fail_Access_Internet, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                break;
                            case "0x02 0x01 0x02 0x00":
                                Console.WriteLine("connecting to UDS timeout!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Fail_Connect_Cloud_Server, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                break;
                            case "0x02 0x02 0x00 0x00":
                                Console.WriteLine("connecting to UDS success!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_to_router, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            case "0x03 0x00 0x00 0x00":
                                Console.WriteLine("device registering...");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connecting_To_Cloud, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            case "0x03 0x01 0x01 0x99":
                                Console.WriteLine("Cloud rejects device register request, due to it already register on another Org.");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Device_Registering_Failed, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                break;
                            case "0x03 0x02 0x00 0x00":
                                Console.WriteLine("Connected to cloud,device registering success!");

                                Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Connected_To_Cloud, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);

                                break;
                            // Unlike the other error codes in this flow, an expired token does
                            // clear the flag.
                            case "0x03 0x01 0x01 0x90":
                                Console.WriteLine("provision token expired");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Provisioning_Token_Expired, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            // The same two messages 500 ms apart as in the other flow, with no
                            // call here to clear the flag.
                            case "5 0":
                                Console.WriteLine("provisioning succeed!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(PROVISIONING_PROGRESS_STATUS.Provisioning_Success, MsgToken.UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY);
                                    Thread.Sleep(500);
                                    Messenger.Default.Send(PROVISIONINGSTATUS.PROVISIONED, MsgToken.PROVISIONING_STATUS_TOKEN_TOPROXY);
                                }));
                                break;
                            case "5 2"://provisioning timeout
                                Console.WriteLine("provisioning timeout...");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send(LanguageHelper.GetLanguage().Lb_Provisioning_Timeout, MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            // Like the "6 x" codes below, this ends the silent run with a fixed
                            // English text and clears the flag.
                            case "5 4":
                                Console.WriteLine("exception occurred when provisioning!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("exception occurred when provisioning!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }))
                                ;
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "6 1":
                                Console.WriteLine("Not enable auto provisioning, parameters are needed!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("Not enable auto provisioning, parameters are needed!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "6 2":
                                Console.WriteLine("auto provisioning, default provision token not found!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("auto provisioning, default provision token not found!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                            case "6 3":
                                Console.WriteLine("auto provisioning, default network config file not found!");
                                Thread.Sleep(200);
                                Task.Run(new Action(() =>
                                {
                                    Messenger.Default.Send("auto provisioning, default network config file not found!", MsgToken.SHOW_NET_MSG_TOKEN);
                                }));
                                CancelDockProvisioningWithOutCommand();
                                break;
                        }
                        break;
                    // Any other command code is ignored, and the task ends without sending
                    // anything.
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// The constructor does nothing. The handler is attached only when RegisterChannel is
        /// called.
        /// </summary>
        public DockProvisioningHelper()
        {
        }
    }
}
