/*
 * Drives network provisioning of a dock through a native SDK library, and reports each step to
 * other processes as short status strings sent through MemoryMappedFileHelper. Provision takes
 * either dash-prefixed parameters or, in automatic mode, a saved config file. It fills a
 * NetworkConfigStruct, makes one SDK provisioning call, then maps the integer result to a status
 * string and refreshes the dock's displayed state. While that call runs, the SDK's status callback
 * ConfigureNetStatusHandler forwards each state. On one particular state code it starts a shared
 * timer whose expiry clears the dock's network config data. Static fields carry the mode, the
 * outgoing command code, the timer and the clear reason between these methods, so they always hold
 * the values set by whichever run set them last.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using Newtonsoft.Json;
using System.IO;
using DockManger.DealHelper;
using System.Runtime.InteropServices;
using Microsoft.Win32.TaskScheduler;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace DockManager.Dock
{
    /// <summary>
    /// All members are static, so every caller shares one timer, one command code and one clear
    /// reason; Provision sets them at its start, and the callback and the timer handler read them
    /// later.
    /// </summary>
    internal class Provisioning
    {
        /// <summary>
        /// Holds a delegate of the type that RegisterEvent and InitProvisionData accept.
        /// </summary>
        static internal funcConfigureNetStatus ConfigureNetStatusCallback;

        /// <summary>
        /// Null until the first Provision call sets it to that run's bAutoProvisioning value.
        /// </summary>
        static internal bool? AutoProvisioning = null;
        /// <summary>
        /// Command code that tags every status string sent during a run, including those sent from
        /// the callback; Provision picks the silent or the interactive provisioning command from
        /// its mode before anything else is sent.
        /// </summary>
        static internal int ProvisioningCommand = 0;
        /// <summary>
        /// Timeout in milliseconds: 5 * 60 * 1000 gives 300000.
        /// </summary>
        static internal int iProvisioningTimeout = 5 * 60 * 1000;//5 minutes
        /// <summary>
        /// Created once with that interval when the class is first used; it is started only from
        /// ConfigureNetStatusHandler, and Provision sets AutoReset to false so each start fires
        /// Timer_Elapsed at most once.
        /// </summary>
        static internal System.Timers.Timer timer = new System.Timers.Timer(iProvisioningTimeout);

        /// <summary>
        /// State written into the active dock device as its enum name; the mapping in
        /// RefreshProvisioningStatus and GetProvisioningStatusAndPower yields only NOTINIT, NONE or
        /// PROVISIONED.
        /// </summary>
        internal enum ProvisioningStatus
        {
            NOTINIT = -1,
            NONE = 0,
            PROVISIONING = 1,
            CONNECTED = 2,
            DISCONNECTED = 3,
            PROVISIONED = 4
        }

        /// <summary>
        /// Reset to NONE at the start of each Provision call and set to PROVISIONING_TIMEOUT by
        /// Timer_Elapsed; when the SDK returns -70, Provision sends its cancel status only if this
        /// holds CANCEL_UI or CANCEL_CLI.
        /// </summary>
        static internal ClearDockNetconfigDataReasonEnum ClearDockNetconfigDataReason = ClearDockNetconfigDataReasonEnum.NONE;
        // Only record the reason for the cancel operation in the following two cases
        internal enum ClearDockNetconfigDataReasonEnum
        {
            NONE = 0,
            PROVISIONING_TIMEOUT = 1,
            DEVICE_REMOVED = 2,
            CANCEL_CLI = 12 + 210,
            CANCEL_UI = 22 + 210,
        }
        /// <summary>
        /// Cleared just before each SDK provisioning call and set only when a -70 result comes with
        /// a UI or CLI cancel reason, so after a user cancel it stays true until the next run
        /// reaches its SDK call.
        /// </summary>
        public static bool _isCanceledProvision = false;
        /// <summary>
        /// Read anew on every access; Provision passes its value to the SDK just before
        /// provisioning starts.
        /// </summary>
        public static bool EnableEncription
        {
            get
            {
                // RefreshSection makes the next AppSettings read go to the config file on disk, so
                // a changed setting takes effect without restarting the process.
                ConfigurationManager.RefreshSection("appSettings");
                bool bEncription;
                // A missing key means encryption is off.
                if (ConfigurationManager.AppSettings.AllKeys.Contains("EnableEncription"))
                {
                    try
                    {
                        // bool.Parse accepts only true or false, ignoring case and surrounding
                        // white space; anything else, including a null value, throws and lands in
                        // the catch below, which also yields false.
                        bEncription = bool.Parse(ConfigurationManager.AppSettings["EnableEncription"]);
                    }
                    catch (Exception)
                    {
                        Logger.ErrorLogs("OnStart()", "The EnableEncription setting is incorrect!");
                        bEncription = false;
                    }
                }
                else
                {
                    return false;
                }
                return bEncription;
            }
        }

        /// <summary>
        /// Builds the path of the saved network config used by automatic provisioning, under the
        /// folder returned by Logger.GetFilePath().
        /// </summary>
        internal static string ConfigFilePath
        {
            get
            {
                var AppPath = Logger.GetFilePath() + "\\Evritra\\Provisioning\\";
                if (!Directory.Exists(AppPath))
                {
                    // Creating the folder is a side effect of every read of this property,
                    // ConfigFileExist included, so the folder exists even when the file does not.
                    Directory.CreateDirectory(AppPath);
                }
                return Path.Combine(AppPath, "configFile.cfg");
            }
        }
        /// <summary>
        /// True only when the file itself exists, not just its folder.
        /// </summary>
        public static bool ConfigFileExist
        {
            get
            {
                return File.Exists(ConfigFilePath);
            }
        }
        /// <summary>
        /// Native status callback: each state report is logged and forwarded as text under the
        /// current ProvisioningCommand, then used either to clear data after a cancel or to arm the
        /// timeout.
        /// </summary>
        internal static void ConfigureNetStatusHandler(ref Dock_Register_Provision_State status)
        {
            // Each of the four fields is written as at least two lowercase hex digits, e.g.
            // State_Code 0x12 with three zero params gives 0x12 0x00 0x00 0x00, which is 19
            // characters long.
            string code = string.Format("0x{0:x2} 0x{1:x2} 0x{2:x2} 0x{3:x2}",
                 status.State_Code,
                 status.State_Param1,
                 status.State_Param2,
                 status.State_Param3);
            Logger.InfoLogs("ConfigureNetStatusHandler()", code);

            // The status is sent before the cancel check, so a listener still sees a report that
            // arrives after a cancel was requested.
            MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, code.Length, code);

            // Once the application-wide cancel has been requested, each further callback clears
            // the dock's network config data and returns here, so the timer is not armed.
            if (DockManagerApplication.cancelTokenSource.IsCancellationRequested)
            {
                Logger.InfoLogs("ConfigureNetStatusHandler()", string.Format("DockManagerApplication.cancelTokenSource.IsCancellationRequested is {0}.", DockManagerApplication.cancelTokenSource.IsCancellationRequested));
                Dock_NetConfig_SDKAPI.ClearDockNetconfigData();
                Logger.InfoLogs("ConfigureNetStatusHandler()", "Provisioning canceled!");
                return;
            }

            // Only this exact state code, compared ignoring case, starts or restarts the timeout;
            // every other code is only forwarded.
            if (string.Compare("0x12 0x00 0x00 0x00", code, true) == 0)
            {
                // A stopped timer is started; a running one is stopped and started again below,
                // which begins a fresh 300000 ms countdown.
                if (timer != null && timer.Enabled == false)
                {
                    timer.Start();
                }
                else
                {
                    Logger.ErrorLogs("ConfigureNetStatusHandler()", timer == null ? "timer is null!" : string.Format("timer.Enabled = {0}", timer.Enabled));
                    // timer.Enabled throws if timer is null. The null check above does not guard
                    // this line.
                    if (timer.Enabled)
                    {
                        timer.Stop();
                        timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Runs one provisioning attempt on the calling thread, blocking it with sleeps of up to 22
        /// seconds plus the SDK call itself; outcomes are reported as status strings under
        /// ProvisioningCommand, and the outer catch turns any escaping exception into its message
        /// followed by 5 4.
        /// </summary>
        internal static void Provision(DockDetection.DockDeviceInDockDetection dock, string strParameters = "", bool bAutoProvisioning = false)
        {
            try
            {
                // Recorded first so that ProvisioningCommand is right for every status sent later,
                // including early failures.
                AutoProvisioning = bAutoProvisioning;
                ProvisioningCommand = (bAutoProvisioning ? (int)MemoryMappedFileHelper.ServiceCommand.IOT_DOCK_SLIENT_PROVISIONING : (int)MemoryMappedFileHelper.ServiceCommand.IOT_DOCK_PROVISIONING);

                // A timer still running from a prior run is stopped so it cannot clear config data
                // during this one.
                if (timer != null && timer.Enabled)
                {
                    timer.Stop();
                }

                // Masks the value after -password, -EAPUserPassword or -ClientKeyPassword for the
                // log only, e.g. -ssid Home -password "a b" becomes -ssid Home -password ***; the
                // unmasked string is what gets parsed.
                string strLogParameters = string.IsNullOrEmpty(strParameters) ? strParameters : Regex.Replace(strParameters, @"(-(?:password|EAPUserPassword|ClientKeyPassword)\s+)(""[^""]*""|\S+)", "$1***", RegexOptions.IgnoreCase);
                Logger.InfoLogs("Provision()", string.Format("strParameters = {0}, bAutoProvisioning = {1}", strLogParameters, bAutoProvisioning));

                // Cleared here so a reason left by an earlier run cannot make this run's -70
                // result look like a user cancel.
                ClearDockNetconfigDataReason = ClearDockNetconfigDataReasonEnum.NONE;

                // The cancel token is checked again after each step that can take time, so a
                // cancel ends the run before the next status is sent.
                if (DockManagerApplication.cancelTokenSource.IsCancellationRequested)
                {
                    Logger.InfoLogs("Provision()", string.Format("DockManagerApplication.cancelTokenSource.IsCancellationRequested is {0} at the beginning.", DockManagerApplication.cancelTokenSource.IsCancellationRequested));
                    return;
                }

                Dictionary<string, string> provisioningParameters = new Dictionary<string, string>();

                if (!string.IsNullOrWhiteSpace(strParameters))
                {
                    // Each match is a dash, a word key, white space and a value that is either a
                    // double-quoted string, spaces allowed, or one run of non-space text; e.g.
                    // -ProvisionToken "t 1" -NetworkType 1 -ssid Home yields three keys, and text
                    // not in this form is skipped.
                    MatchCollection matchCollection = Regex.Matches(strParameters, @"-(\w+)\s+(""[^""]*""|\S+)");

                    foreach (Match item in matchCollection)
                    {
                        string key = item.Groups[1].Value;
                        // Group 2 always has a value when the pattern matches; a repeated key
                        // keeps its last occurrence because the dictionary indexer below
                        // overwrites.
                        string value = item.Groups[2].Value?.Trim();

                        // Quoted values are stored without their surrounding quotes, e.g. "My Net"
                        // becomes My Net; keys are case-sensitive, so -ssid and -SSID become
                        // different entries.
                        if (value.StartsWith("\"") && value.EndsWith("\""))
                        {
                            Logger.InfoLogs("Provision()", "Remove \" from parameter " + key + ".");
                            provisioningParameters[key] = value.Trim(new char[] { '"' });
                        }
                        else
                        {
                            provisioningParameters[key] = value;
                        }
                    }

                    // Explicit parameters always need a ProvisionToken. The ProvisionToken lookup below
                    // depends on this check having passed whenever strParameters is not blank.
                    if (!provisioningParameters.Keys.Contains("ProvisionToken"))
                    {
                        Logger.ErrorLogs("Provision()", "ProvisionToken not found!");
                        return;
                    }
                }
                else
                {
                    // Without parameters, only automatic mode with an existing config file may go
                    // on; otherwise 6 1 or 6 3 is sent and the run ends.
                    if (bAutoProvisioning)
                    {
                        Logger.InfoLogs("Provision()", "Auto provisioning started...");
                    }

                    if (!bAutoProvisioning)
                    {
                        Logger.ErrorLogs("Provision()", "Not enable auto provisioning, parameters are needed!");
                        MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "6 1");
                        return;
                    }
                    if (!File.Exists(ConfigFilePath))
                    {
                        Logger.ErrorLogs("Provision()", "Default network config file not found!");
                        MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "6 3");
                        return;
                    }
                }

                if (DockManagerApplication.cancelTokenSource.IsCancellationRequested)
                {
                    Logger.InfoLogs("Provision()", string.Format("DockManagerApplication.cancelTokenSource.IsCancellationRequested is {0} after checking the parameters.", DockManagerApplication.cancelTokenSource.IsCancellationRequested));
                    return;
                }

                try
                {
                    if (DockManagerApplication.cancelTokenSource.IsCancellationRequested)
                    {
                        Logger.InfoLogs("Provision()", string.Format("DockManagerApplication.cancelTokenSource.IsCancellationRequested is {0}", DockManagerApplication.cancelTokenSource.IsCancellationRequested));
                        return;
                    }

                    // If device detection has not produced a result yet, this waits two seconds
                    // once and does not check again.
                    if (!DockDetection.iFindDevice.HasValue)
                    {
                        System.Threading.Thread.Sleep(2000);    //to wait for "FindDevice"
                    }

                    // A failure in this block, including one thrown from the native call, is
                    // reported with its message and 1 4 but does not end the run; the code goes on
                    // to provision.
                    ProvisionStatus provisionStatus = new ProvisionStatus();
                    Dock_NetConfig_SDKAPI.GetProvisionState(ref provisionStatus);
                    Logger.InfoLogs("Provision()", string.Format("Provision_Status = {0}, Internet_Status = {1}, Cloud_Register_State = {2}, errCode = {3}", provisionStatus.Provision_Status, provisionStatus.Internet_Status, provisionStatus.Cloud_Register_State, provisionStatus.errCode));
                    // In automatic mode an already provisioned dock ends the run with 1 0; a
                    // manual run always goes on and sends 1 1.
                    if (bAutoProvisioning && provisionStatus.Provision_Status == 1)
                    {
                        MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "1 0");
                        Logger.ErrorLogs("Provision()", "Provisioning not needed!");
                        return;
                    }
                    else
                    {
                        MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "1 1");
                    }
                    // Pushes the state just read to the display and WMI before provisioning
                    // begins.
                    RefreshProvisioningStatus(provisionStatus);
                }
                catch (Exception ex)
                {
                    // The exception text is sent first, then 1 4, both under ProvisioningCommand.
                    Logger.ErrorLogs("Provision()", ex.Message);
                    var strMsg = ex.Message;
                    MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, strMsg.Length, strMsg);

                    MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "1 4");
                }

                if (DockManagerApplication.cancelTokenSource.IsCancellationRequested)
                {
                    Logger.InfoLogs("Provision()", string.Format("DockManagerApplication.cancelTokenSource.IsCancellationRequested is {0} after obtaining the provisioning status.", DockManagerApplication.cancelTokenSource.IsCancellationRequested));
                    return;
                }

                // Waits 20 seconds in automatic mode and 3 seconds in manual mode before sending
                // the provisioning command.
                if (bAutoProvisioning)
                {
                    Logger.InfoLogs("Provision()", string.Format("bAutoProvisioning = {0}, Delay for 20 seconds and then send the provisioning command.", bAutoProvisioning));
                    System.Threading.Thread.Sleep(20000);
                }
                else
                {
                    Logger.InfoLogs("Provision()", string.Format("bAutoProvisioning = {0}, Delay for 3 seconds and then send the provisioning command.", bAutoProvisioning));
                    System.Threading.Thread.Sleep(3000);
                }

                if (DockManagerApplication.cancelTokenSource.IsCancellationRequested)
                {
                    Logger.InfoLogs("Provision()", string.Format("DockManagerApplication.cancelTokenSource.IsCancellationRequested is {0} after a delay of 20 seconds.", DockManagerApplication.cancelTokenSource.IsCancellationRequested));
                    return;
                }
                Logger.InfoLogs("Provision()", "Start to provisioning...");
                // 2 0 is the last status sent before the SDK provisioning call.
                MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "2 0");
                // The encryption flag is re-read from appSettings here, so a change made up to
                // this point applies to this run.
                Dock_NetConfig_SDKAPI.SetProvisionIsEncryption(EnableEncription);
                // Stays -1 when no SDK call is made, e.g. a manual run whose parameters lack
                // NetworkType, and then falls to the generic failure branch, which sends 5 1 -1.
                int result = -1;

                // Start a timer.
                // If provisioning is not returned after the timer expires, send provisioning timeout message
                // and clear the provisioning information
                try
                {
                    // The handler is added on every run and removed in the finally block and on
                    // the early return below. Every exit from this try has to remove it, or
                    // a later timeout would run Timer_Elapsed more than once.
                    timer.Elapsed += Timer_Elapsed;
                    // With AutoReset false the timer raises Elapsed at most once per start.
                    timer.AutoReset = false;

                    // Both values are used only by the manual branch; an automatic run may still
                    // receive parameters, but its branch ignores them and reads the config file.
                    string strProvisisonToken = string.IsNullOrWhiteSpace(strParameters) ? "" : provisioningParameters["ProvisionToken"].Trim(new char[] { '"' });
                    // NetworkInfoFile is optional; without it, an empty string goes to the SDK as
                    // the config file argument.
                    string strNetworkInfoFile = string.IsNullOrWhiteSpace(strParameters) || !provisioningParameters.Keys.Contains("NetworkInfoFile") ? "" : provisioningParameters["NetworkInfoFile"];
                    NetworkConfigStruct networkConfigStruct = new NetworkConfigStruct();

                    //Provision using automatic provisioning. Obtain the provisioned file from a config file.
                    if (bAutoProvisioning)
                    {
                        // Automatic mode takes precedence: even when parameters were given, the
                        // network settings and token come only from the saved config file.
                        if (ConfigFileExist)
                        {
                            NetConfig config = new NetConfig();
                            string tokens = "";
                            // The result is only logged; the fields below are copied from config
                            // either way.
                            bool bGetConfigOk = DockManger.DealHelper.UtilHelper.ConfigSoureSaveHelper.GetConfigContent(ConfigFilePath, ref config, ref tokens);
                            Logger.InfoLogs("Provision()", string.Format("GetConfigContent(） result is {0}.", bGetConfigOk));

                            // Copies each network field from the file's data; userName and
                            // userPassword fill the _dbUserName and _dbPassword slots.
                            networkConfigStruct._type = config.type;
                            networkConfigStruct._ssid = config.ssid;
                            networkConfigStruct._password = config.password;
                            networkConfigStruct._dbUserName = config.userName;
                            networkConfigStruct._dbPassword = config.userPassword;
                            networkConfigStruct._rootCa = config.rootCa;
                            networkConfigStruct._clientCa = config.clientCa;
                            networkConfigStruct._clientCaKey = config.clientCaKey;
                            networkConfigStruct._clientCaKeyPassword = config.clientCaKeyPassword;
                            Logger.InfoLogs("Provision()", "strToken length is " + (tokens == null ? 0 : tokens.Length) + ".");
                            Logger.InfoLogs("Provision()", string.Format("config.type is {0}, config.ssid is {1}, config.password is {2}, config.userName is {3}, ", config.type, config.ssid, "***", config.userName )
                                            + "config.userPassword is ***, config.rootCa is " + config.rootCa + ", config.clientCa is " + config.clientCa + ", config.clientCaKey is " + config.clientCaKey + ", config.clientCaKeyPassword is ***.");
                            // Reset just before the SDK call, so a cancel flag from an earlier run
                            // does not carry into this one.
                            _isCanceledProvision = false;
                            // Passes the token text with its length and bSave false; the returned
                            // code is interpreted by the branches after the finally block.
                            result = Dock_NetConfig_SDKAPI.ProvisionFromString_Struct(tokens, tokens.Length, networkConfigStruct, false, ""); //auto provision
                        }
                        else
                        {
                            Logger.ErrorLogs("Provision()", ConfigFilePath + " not found!");
                            // Reached when the config file is missing at this point, e.g. in an
                            // automatic run that was given parameters and so skipped the earlier
                            // file check.
                            var strTemp = "5 3 1";
                            MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, strTemp.Length, strTemp);
                            Logger.ErrorLogs("Provision()", strTemp + "\r\nauto provisioning failed!");  //provisioning parameter error.

                            // Refreshes so the display still reflects the dock's actual state
                            // after this failure.
                            RefreshProvisioningStatus();

                            if (timer != null && timer.Enabled)
                            {
                                timer.Stop();
                            }
                            timer.Elapsed -= Timer_Elapsed;
                            return;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(strParameters) && provisioningParameters.Keys.Contains("NetworkType"))
                    {
                        // int.Parse throws on non-numeric text, and each required key below throws
                        // KeyNotFoundException when absent; both reach the catch that sends the
                        // message and 5 4. Type numbers without a case, such as 5 or 11, set only
                        // the type and leave the other fields at their defaults.
                        networkConfigStruct._type = int.Parse(provisioningParameters["NetworkType"]);
                        // Cases 2, 7 and 10 take certificate paths with an optional
                        // ClientKeyPassword; cases 3, 4, 8, 9 and 12 take an EAP identity and
                        // password; cases 1, 6 and 14 take a password; case 0 takes only the ssid.
                        switch (networkConfigStruct._type)
                        {
                            case 0:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                break;
                            case 1:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._password = provisioningParameters["password"];
                                break;
                            case 2:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._rootCa = provisioningParameters["RootCA"];
                                networkConfigStruct._clientCa = provisioningParameters["ClientCA"];
                                networkConfigStruct._clientCaKey = provisioningParameters["ClientKey"];
                                networkConfigStruct._clientCaKeyPassword = provisioningParameters.ContainsKey("ClientKeyPassword") ? provisioningParameters["ClientKeyPassword"] : "";
                                break;
                            case 3:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._dbUserName = provisioningParameters["EAPUserIdentity"];
                                networkConfigStruct._dbPassword = provisioningParameters["EAPUserPassword"];
                                break;
                            case 4:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._dbUserName = provisioningParameters["EAPUserIdentity"];
                                networkConfigStruct._dbPassword = provisioningParameters["EAPUserPassword"];
                                break;
                            case 6:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._password = provisioningParameters["password"];
                                break;
                            case 7:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._rootCa = provisioningParameters["RootCA"];
                                networkConfigStruct._clientCa = provisioningParameters["ClientCA"];
                                networkConfigStruct._clientCaKey = provisioningParameters["ClientKey"];
                                networkConfigStruct._clientCaKeyPassword = provisioningParameters.ContainsKey("ClientKeyPassword") ? provisioningParameters["ClientKeyPassword"] : "";
                                break;
                            case 8:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._dbUserName = provisioningParameters["EAPUserIdentity"];
                                networkConfigStruct._dbPassword = provisioningParameters["EAPUserPassword"];
                                break;
                            case 9:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._dbUserName = provisioningParameters["EAPUserIdentity"];
                                networkConfigStruct._dbPassword = provisioningParameters["EAPUserPassword"];
                                break;
                            case 10:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._rootCa = provisioningParameters["RootCA"];
                                networkConfigStruct._clientCa = provisioningParameters["ClientCA"];
                                networkConfigStruct._clientCaKey = provisioningParameters["ClientKey"];
                                networkConfigStruct._clientCaKeyPassword = provisioningParameters.ContainsKey("ClientKeyPassword") ? provisioningParameters["ClientKeyPassword"] : "";
                                break;
                            case 12:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._dbUserName = provisioningParameters["EAPUserIdentity"];
                                networkConfigStruct._dbPassword = provisioningParameters["EAPUserPassword"];
                                break;
                            case 14:
                                networkConfigStruct._ssid = provisioningParameters["ssid"];
                                networkConfigStruct._password = provisioningParameters["password"];
                                break;
                        }
                        _isCanceledProvision = false;
                        // bAutoProvisioning is always false in this branch, so the SDK's bSave
                        // argument is false here too.
                        result = Dock_NetConfig_SDKAPI.ProvisionFromFile_Struct(strProvisisonToken, networkConfigStruct, bAutoProvisioning, strNetworkInfoFile);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from parsing or from the SDK call sends its message, then 5 4,
                    // and ends the run; the finally block below still runs.
                    Logger.ErrorLogs("Provision()", ex.Message);

                    var strMsg = ex.Message;
                    MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, strMsg.Length, strMsg);
                    MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "5 4");
                    return;
                }
                finally
                {
                    // Runs on every exit from the try, including the early return and the catch,
                    // so a timer armed by the callback is stopped once the SDK call is over.
                    if (timer != null && timer.Enabled)
                    {
                        timer.Stop();
                    }
                    timer.Elapsed -= Timer_Elapsed;
                }

                // 0 is success: 5 0 is sent and the dock's serial number, the app version and the
                // machine type are reported with online set to true.
                if (result == 0)
                {
                    MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "5 0");
                    Logger.InfoLogs("Provision()", "provisioning succeed!");  //pvisioning successfully

                    // Report Dock Data To Web
                    Dock_NetConfig_SDKAPI.ReportDockDataToWeb(DockDetection.ActiveDockDevice.dockDevice.SerialNumber, DockManagerApplication.AppVersion, DockDetection.ActiveDockDevice.dockDevice.MachineType, true);
                    // Refreshes after the report so the display picks up the state reached by this
                    // run.
                    RefreshProvisioningStatus();
                }
                else if (result == -70)
                {
                    Logger.InfoLogs("Provision()", "provisioning canceled!");
                    // A -70 without a UI or CLI cancel reason, such as after a timeout, is only
                    // logged and sends no status.
                    if ((ClearDockNetconfigDataReason == ClearDockNetconfigDataReasonEnum.CANCEL_UI || ClearDockNetconfigDataReason == ClearDockNetconfigDataReasonEnum.CANCEL_CLI))
                    {
                        _isCanceledProvision = true;
                        // 3 0 reports the cancel, then a 100 ms pause comes before the state is
                        // refreshed.
                        MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "3 0");
                        System.Threading.Thread.Sleep(100);
                        // At most two refresh attempts: the first runs at once; the count drops
                        // from 2 to 1, so a false result loops once more after a one-second sleep,
                        // and the count reaching 0 ends the loop.
                        int iRetryCount = 2;
                        do
                        {
                            if (iRetryCount < 2)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            bool bRefresh = RefreshProvisioningStatus();
                            --iRetryCount;
                            if (bRefresh)
                                break;
                        } while (iRetryCount > 0);
                    }
                }
                else if (result == -71)
                {
                    // On -71 the state is read again and counts as success only when errCode is 0
                    // and the provision, internet and cloud-register states are all 1; otherwise 5
                    // 2 is sent.
                    ProvisionStatus provisionStatus = new ProvisionStatus();
                    Dock_NetConfig_SDKAPI.GetProvisionState(ref provisionStatus);
                    Logger.InfoLogs("Timer_Elapsed()", string.Format("Provision_Status = {0}, Internet_Status = {1}, Cloud_Register_State = {2}, errCode = {3}", provisionStatus.Provision_Status, provisionStatus.Internet_Status, provisionStatus.Cloud_Register_State, provisionStatus.errCode));

                    if (provisionStatus.errCode == 0 && provisionStatus.Provision_Status == 1 && provisionStatus.Internet_Status == 1 && provisionStatus.Cloud_Register_State == 1)
                    {
                        MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "5 0");
                        Logger.InfoLogs("Timer_Elapsed()", "provisioning succeed!");  //pvisioning successfully

                        // Report Dock Data To Web
                        Dock_NetConfig_SDKAPI.ReportDockDataToWeb(DockDetection.ActiveDockDevice.dockDevice.SerialNumber, DockManagerApplication.AppVersion, DockDetection.ActiveDockDevice.dockDevice.MachineType, true);
                    }
                    else
                    {
                        MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "5 2");

                        Logger.InfoLogs("Provision()", "provisioning timeout!");
                    }
                    // Refreshes with the snapshot just read instead of querying the SDK again.
                    RefreshProvisioningStatus(provisionStatus);
                }
                else
                {
                    // Any other code is appended, e.g. result -3 gives 5 1 -3, and the length sent
                    // is that string's length, here 6.
                    var strTemp = string.Format("5 1 {0}", result);
                    MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, strTemp.Length, strTemp);
                    Logger.ErrorLogs("Provision()", strTemp + "\r\nprovisioning failed!");
                    RefreshProvisioningStatus();
                }
            }
            catch (Exception ex)
            {
                // Catches anything the inner blocks let through, such as a failure after the SDK
                // call returned.
                Logger.ErrorLogs("Provision()", ex.Message);
                var strMsg = ex.Message;
                MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, strMsg.Length, strMsg);
                MemoryMappedFileHelper.Instance.SendData(ProvisioningCommand, 3, "5 4");
            }
        }

        /// <summary>
        /// Queries the SDK for the current state, logs it, and returns whether the overload below
        /// managed to publish it.
        /// </summary>
        internal static bool RefreshProvisioningStatus()
        {
            ProvisionStatus provisionStatus = new ProvisionStatus();
            Dock_NetConfig_SDKAPI.GetProvisionState(ref provisionStatus);
            Logger.InfoLogs("RefreshProvisioningStatus()", string.Format("Provision_Status = {0}, Internet_Status = {1}, Cloud_Register_State = {2}, errCode = {3}", provisionStatus.Provision_Status, provisionStatus.Internet_Status, provisionStatus.Cloud_Register_State, provisionStatus.errCode));
            return RefreshProvisioningStatus(provisionStatus);
        }

        /// <summary>
        /// Maps the SDK state to ProvisioningStatus, stores it as an enum name on the active dock
        /// device, sends the device as JSON to the display and saves it to WMI; returns true only
        /// when all of that completes without an exception.
        /// </summary>
        private static bool RefreshProvisioningStatus(ProvisionStatus iStatus)
        {
            bool bRefreshResult = false;
            // A nonzero errCode publishes nothing and returns false, which lets the cancel path in
            // Provision try once more.
            if (iStatus.errCode == 0)
            {
                // Provision_Status 1 with a cloud-register state other than 1 leaves NOTINIT; 0 or
                // any value other than 1 gives NONE.
                ProvisioningStatus provisioningStatus = ProvisioningStatus.NOTINIT;
                if (iStatus.Provision_Status == 0)
                {
                    provisioningStatus = ProvisioningStatus.NONE;
                }
                else if (iStatus.Provision_Status == 1)
                {
                    if (iStatus.Cloud_Register_State == 1)
                    {
                        provisioningStatus = ProvisioningStatus.PROVISIONED;
                    }
                }
                else
                {
                    provisioningStatus = ProvisioningStatus.NONE;
                }

                // Stored as text, e.g. PROVISIONED, which is what gets serialized and saved below.
                DockDetection.ActiveDockDevice.provisioningStatus = provisioningStatus.ToString();
                try
                {
                    // The length passed is the JSON string's character count.
                    string value = JsonConvert.SerializeObject(DockDetection.ActiveDockDevice);
                    MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, value.Length, value);
                    DockDetection.SaveDockDeviceToWMI(DockDetection.ActiveDockDevice.dockDevice, false, true);
                    bRefreshResult = true;
                }
                catch (Exception ex)
                {
                    Logger.ErrorLogs("RefreshProvisioningStatus()", ex.Message);
                }
            }
            return bRefreshResult;
        }

        /// <summary>
        /// Runs once the timer has gone 300000 ms without a restart; the reason is set before the
        /// clear, so if the SDK then returns -70, Provision sees PROVISIONING_TIMEOUT instead of a
        /// cancel reason and sends no cancel status.
        /// </summary>
        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (timer != null && timer.Enabled)
            {
                timer.Stop();
            }

            ClearDockNetconfigDataReason = ClearDockNetconfigDataReasonEnum.PROVISIONING_TIMEOUT;
            Dock_NetConfig_SDKAPI.ClearDockNetconfigData();
            Logger.InfoLogs("Timer_Elapsed", "Provisioning timeout!");
        }
        /// <summary>
        /// Fills provisioningStatus for any type, and for type 2 the two power values as well; on
        /// an SDK error or an exception, and for the status when the dock is provisioned but not
        /// cloud-registered, the ref arguments keep the values the caller passed in.
        /// </summary>
        internal static void GetProvisioningStatusAndPower(int type, ref ProvisioningStatus provisioningStatus, ref int powerAdapter, ref int deliveryPower)
        {
            try
            {
                ProvisionStatus provisionStatus = new ProvisionStatus();
                Dock_NetConfig_SDKAPI.GetProvisionState(ref provisionStatus);
                Logger.InfoLogs("GetProvisioningStatusAndPower()", string.Format("Provision_Status = {0}, Internet_Status = {1}, Cloud_Register_State = {2}, errCode = {3}", provisionStatus.Provision_Status, provisionStatus.Internet_Status, provisionStatus.Cloud_Register_State, provisionStatus.errCode));

                if (provisionStatus.errCode != 0)
                {
                    Logger.ErrorLogs("GetProvisioningStatusAndPower()", string.Format("GetProvisionState() failed with error code: {0}!", provisionStatus.errCode));
                    return;
                }
                if (provisionStatus.Provision_Status == 0)
                {
                    //NONE
                    provisioningStatus = ProvisioningStatus.NONE;
                }
                else if (provisionStatus.Provision_Status == 1)
                {
                    if (provisionStatus.Cloud_Register_State == 1)
                    {
                        //PROVISIONED
                        provisioningStatus = ProvisioningStatus.PROVISIONED;
                    }
                }
                else
                {
                    provisioningStatus = ProvisioningStatus.NONE;
                }

                // Type 1, and any type other than 2, returns with only the status set.
                if (type == 1)
                {
                    return;
                }
                else if (type == 2)
                {
                    ushort nPowerAdapter = 0;
                    ushort nDeliveryPower = 0;
                    // Power values are copied only when the native call returns true; each ushort
                    // widens to int unchanged, e.g. 65535 stays 65535.
                    if (Dock_NetConfig_SDKAPI.GetPowerInData(ref nPowerAdapter, ref nDeliveryPower))
                    {
                        powerAdapter = nPowerAdapter;
                        deliveryPower = nDeliveryPower;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs("GetProvisioningStatusAndPower()", ex.Message);
            }
        }
    }

    /// <summary>
    /// P/Invoke declarations for the dock SDK library, all using the cdecl convention; string
    /// arguments are UTF-16 except where Ansi or LPStr is given.
    /// </summary>
    class Dock_NetConfig_SDKAPI
    {
        const string DOCK_API_DLL = "Dock_NetConfig_SDK.dll";

        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void RegisterEvent(funcConfigureNetStatus callback);

        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void InitProvisionData(funcConfigureNetStatus callback);

        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void FreeProvisionData();

        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void GetProvisionState(ref ProvisionStatus provisionStatus);

        /// <summary>
        /// The serial number is passed as an ANSI string.
        /// </summary>
        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int FindDockDevice(Int16 pid, Int16 vid, string sn);

        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ProvisionFromFile_Struct(string tokenfile, NetworkConfigStruct config, [MarshalAs(UnmanagedType.Bool)] bool bSave, string configfile);

        /// <summary>
        /// The token is marshaled as an ANSI string while configfile stays UTF-16; Provision passes
        /// tokens.Length, the count of UTF-16 characters, as length.
        /// </summary>
        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ProvisionFromString_Struct(
            [MarshalAs(UnmanagedType.LPStr)] string token,
            [MarshalAs(UnmanagedType.I4)] int length,
            NetworkConfigStruct config, [MarshalAs(UnmanagedType.Bool)] bool bSave, string configfile);

        /// <summary>
        /// A bool return without MarshalAs is marshaled as a 4-byte Win32 BOOL; the same holds for
        /// AbortProvision.
        /// </summary>
        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool GetPowerInData(ref UInt16 nPowerAdapter, ref UInt16 nDeliveryPower);

        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool AbortProvision();

        /// <summary>
        /// Takes ANSI strings; Provision calls it after a successful run with online set to true.
        /// </summary>
        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void ReportDockDataToWeb(string pDockSN, string pAppVersion, string pDeviceModel, [MarshalAs(UnmanagedType.Bool)] bool bIsOnline);

        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void ClearDockNetconfigData();

        [DllImport(DOCK_API_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProvisionIsEncryption([MarshalAs(UnmanagedType.Bool)] bool bEncryption);
    }

    #region  Data Contract


    /// <summary>
    /// Data contract for a saved network config; the DataMember Order values fix the serialized
    /// member order, from packSize at 0 to tokenContent at 15.
    /// </summary>
    [DataContract]
    public class NetConfig
    {
        int _packSize;
        int _environment;
        int _silentMode;

        [DataMember(Order = 0)]
        public int packSize
        {
            get { return this._packSize; }
            set { this._packSize = value; }
        }
        [DataMember(Order = 1)]
        public string cmd
        {
            get { return this._cmd; }
            set { this._cmd = value; }
        }

        /// <summary>
        /// orgSecretKey reads and writes the _orgId field.
        /// </summary>
        [DataMember(Order = 2)]
        public string orgSecretKey
        {
            get { return this._orgId; }
            set { this._orgId = value; }
        }

        [DataMember(Order = 3)]
        public int type
        {
            get { return this._type; }
            set { this._type = value; }
        }

        [DataMember(Order = 4)]
        public string ssid
        {
            get { return this._ssid; }
            set { this._ssid   = value; }
        }
       
        [DataMember(Order = 5)]
        public string password
        {
            get { return this._password; }
            set { this._password = value; }
        }
       
        [DataMember(Order = 6)]
        public string rootCa
        {
            get { return this._rootCa; }
            set { this._rootCa = value; }
        }
        
        [DataMember(Order = 7)]
        public string clientCa
        {
            get { return this._clientCa; }
            set { this._clientCa = value; }
        }

        [DataMember(Order = 8)]
        public string clientCaKey
        {
            get { return this._clientCaKey; }
            set { this._clientCaKey = value; }
        }
        [DataMember(Order = 9)]
        public string clientCaKeyPassword
        {
            get { return this._clientCaKeyPassword; }
            set { this._clientCaKeyPassword = value; }
        }

        [DataMember(Order = 10)]
        public int environment
        {
            get { return this._environment; }
            set { this._environment = value; }
        }
        [DataMember(Order = 11)]
        public int SilentMode
        {
            get { return this._silentMode; }
            set { this._silentMode = value; }
        }
        /// <summary>
        /// userName and userPassword are the values Provision copies into the EAP identity and
        /// password slots.
        /// </summary>
        [DataMember(Order = 12)]
        public string userName
        {
            get { return this._userName; }
            set { this._userName = value; }
        }

        [DataMember(Order = 13)]
        public string userPassword
        {
            get { return this._userPassword; }
            set { this._userPassword = value; }
        }
        [DataMember(Order = 14)]
        public string tokenFile { get; set; }

        [DataMember(Order = 15)]
        public string tokenContent { get; set; }

        /// <summary>
        /// Checks that each non-empty file name among rootCa, clientCa, the client key and
        /// tokenFile exists under div; it returns false at the first missing file, and true when
        /// every name is empty or found. clientCaKeyPassword and tokenContent are not checked.
        /// </summary>
        public bool CheckFileData(string div)
        {
            // E.g. div C:\cfg with rootCa ca.pem checks C:\cfg\ca.pem; a rooted name is checked as
            // it stands, since Path.Combine then ignores div.
            if (!string.IsNullOrEmpty(rootCa) && !File.Exists(Path.Combine(div, rootCa)))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(clientCa) && !File.Exists(Path.Combine(div, clientCa)))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(_clientCaKey) && !File.Exists(Path.Combine(div, _clientCaKey)))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(tokenFile) && !File.Exists(Path.Combine(div, tokenFile)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Defaults for a new instance: cmd is NetConfig, type is 1 and every string field here is
        /// empty, so CheckFileData skips these file checks until names are set.
        /// </summary>
        string _cmd = "NetConfig";
        string _orgId = "";
        int _type = 1;
        string _ssid = "";
        string _password = "";
        string _rootCa = "";
        string _clientCa = "";
        string _clientCaKey = "";
        string _clientCaKeyPassword = "";
        string _userName = "";
        string _userPassword = "";
    }
    #endregion
}
