using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DockManager.Dock;
using DockManager.Utils;
using Utils;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DockManager
{
    /// <summary>
    /// The Dock Manager service (dockmgr.svc.exe): watches for docks arriving and leaving, keeps
    /// the active dock (DockDetection) and runs the commands the window and the scheduler send.
    /// </summary>
    public class DockManagerApplication : ServiceBase
    {
        public const string SERVICE_NAME = "dockmgr.svc.exe";

        private static Dictionary<string, DockDetection.DockMachineType> _dicSupportedDocks = null;
        private static List<string> _lstSupportedDocks = null;
        private static List<string> _lstSupportedDocksReadBillboard = null;

        /// <summary>Supported docks by machine type, from dm-supported-docks.json beside the program; the first entry of a machine type wins.</summary>
        public static Dictionary<string, DockDetection.DockMachineType> dicSupportedDocks
        {
            get
            {
                if (_dicSupportedDocks == null)
                {
                    Dictionary<string, DockDetection.DockMachineType> dic = new Dictionary<string, DockDetection.DockMachineType>();
                    List<DockDetection.DockMachineType> lstSupportedDocks = JsonConvert.DeserializeObject<List<DockDetection.DockMachineType>>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\" + Constants.DM_SUPPORTED_DOCKS));
                    foreach (var dock in lstSupportedDocks)
                    {
                        if (!dic.ContainsKey(dock.machine_type))
                        {
                            dic.Add(dock.machine_type, dock);
                        }
                    }
                    _dicSupportedDocks = dic;
                }
                return _dicSupportedDocks;
            }
        }

        /// <summary>The supported docks' identifiers, upper-cased (an identifier may hold several VID/PIDs joined by '/').</summary>
        public static List<string> lstSupportedDocks
        {
            get
            {
                if (_lstSupportedDocks == null)
                {
                    _lstSupportedDocks = dicSupportedDocks.Values.Select(dock => dock.dock_identifier.ToUpper()).Distinct().ToList();
                }
                return _lstSupportedDocks;
            }
        }

        /// <summary>The VID/PIDs of the supported docks read through their billboard (query_way 1).</summary>
        public static List<string> lstSupportedDocksReadBillboard
        {
            get
            {
                if (_lstSupportedDocksReadBillboard == null)
                {
                    _lstSupportedDocksReadBillboard = dicSupportedDocks.Values.Where(dock => dock.query_way == 1)
                        .SelectMany(dock => dock.dock_identifier.ToUpper().Split('/')).Distinct().ToList();
                }
                return _lstSupportedDocksReadBillboard;
            }
        }

        public static string AppVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>Seconds to wait after a dock arrives before its MAC address is looked up again (appSettings "intervalInsert").</summary>
        public static int intervalInsert = int.TryParse(ConfigurationManager.AppSettings["intervalInsert"], out int seconds) ? seconds : 10;

        /// <summary>The last command a client sent (OnCustomCommand).</summary>
        public static int iLastCommandFromClient = 0;

        public static ManagementEventWatcher insertWatcher = null;
        public static ManagementEventWatcher removeWatcher = null;

        /// <summary>Monitors, HID devices and hubs arriving or leaving while a dock is active (started by RefreshActiveDock, stopped by OnDockNotFound).</summary>
        public static ManagementEventWatcher insertOthersWatcher = null;
        public static ManagementEventWatcher removeOthersWatcher = null;

        public static Task taskProvisioning = null;
        public static CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        public static NetworkMonitor _networkMonitor = null;

        public DockManagerApplication()
        {
            ServiceName = SERVICE_NAME;
            CanStop = true;
        }

        public static void Main()
        {
            ServiceBase.Run(new DockManagerApplication());
        }

        protected override void OnStart(string[] args)
        {
            Logger.InfoLogs(Constants.OnStart, Constants.MessageIdSuccess0x0024 + " Version " + AppVersion);

            try
            {
                DockManagerProvider.DockInfo.GetDeviceInfos();
                DockManagerProvider.DockManager.GetUpdateHistory();
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.OnStart, ex.Message);
            }

            try
            {
                insertWatcher = new ManagementEventWatcher(new WqlEventQuery(Constants.InsertQuery));
                insertWatcher.EventArrived += InsertWatcher_EventArrived;
                insertWatcher.Start();

                removeWatcher = new ManagementEventWatcher(new WqlEventQuery(Constants.RemoveQuery));
                removeWatcher.EventArrived += RemoveWatcher_EventArrived;
                removeWatcher.Start();

                insertOthersWatcher = new ManagementEventWatcher(new WqlEventQuery(Constants.InsertOthersQuery));
                insertOthersWatcher.EventArrived += OthersWatcher_EventArrived;

                removeOthersWatcher = new ManagementEventWatcher(new WqlEventQuery(Constants.RemoveOthersQuery));
                removeOthersWatcher.EventArrived += OthersWatcher_EventArrived;
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.OnStart, ex.Message);
            }

            try
            {
                // The dock's provisioning progress comes back through this callback; the static field keeps
                // the delegate alive while the native library holds it.
                Provisioning.ConfigureNetStatusCallback = Provisioning.ConfigureNetStatusHandler;
                Dock_NetConfig_SDKAPI.RegisterEvent(Provisioning.ConfigureNetStatusCallback);
                Dock_NetConfig_SDKAPI.InitProvisionData(Provisioning.ConfigureNetStatusCallback);
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.OnStart, ex.Message);
            }

            // RefreshActiveDock starts the monitor when a dock is found; a firmware check that found no
            // network runs again when the network is back.
            _networkMonitor = new NetworkMonitor(TimeSpan.FromSeconds(5));
            _networkMonitor.NetworkStatusChanged += NetworkMonitor_NetworkStatusChanged;

            try
            {
                PowerSuspendResumeHelper.WatcherPowerStatusChange(PowerEnteringSuspend, PowerResuming);
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.OnStart, ex.Message);
            }

            Logger.ProcessLogs(Constants.OnStart, Constants.MessageIdSuccess0x0015);
            Task.Run(() => DockDetection.DetectDock());
        }

        protected override void OnStop()
        {
            Logger.InfoLogs(Constants.OnStop, "Stopping.");

            foreach (ManagementEventWatcher watcher in new[] { insertWatcher, removeWatcher, insertOthersWatcher, removeOthersWatcher })
            {
                try
                {
                    watcher?.Stop();
                }
                catch (Exception ex)
                {
                    Logger.ErrorLogs(Constants.OnStop, ex.Message);
                }
            }

            cancelTokenSource.Cancel();
            _networkMonitor?.StopMonitoring();

            // The MAC address clone is undone as the dock's media disconnect undoes it: from the settings
            // file's adapters for the dock that has it (also when uninstalling has removed the policy),
            // otherwise by uninstall.bat when there is one.
            try
            {
                DockDetection.WatchMediaConnect = false;
                if (DockDetection.ActiveDockDevice != null
                    && string.Compare("40AF", DockDetection.ActiveDockDevice.dockDevice.MachineType, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    if (configuration.AppSettings.Settings.AllKeys.Contains("Source") && configuration.AppSettings.Settings.AllKeys.Contains("Target"))
                    {
                        Adapter source = new Adapter(configuration.AppSettings.Settings["Source"].Value, "");
                        Adapter target = new Adapter(configuration.AppSettings.Settings["Target"].Value, dicSupportedDocks["40AF"].dock_identifier);
                        bool ret = DockDetection.DisableMacAddressClone(source, target);
                        Logger.ProcessLogs(Constants.OnStop, $"DockDetection.DisableMacAddressClone(source, target) returned status: {ret}");
                    }
                }
                else if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uninstall.bat")))
                {
                    bool ret = DockDetection.DisableMacAddressClone();
                    Logger.ProcessLogs(Constants.OnStop, $"DockDetection.DisableMacAddressClone() returned status: {ret}");
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.OnStop, ex.Message);
            }

            try
            {
                Dock_NetConfig_SDKAPI.FreeProvisionData();
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.OnStop, ex.Message);
            }

            try
            {
                MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.ServiceCommand.SERVICE_STOP, 0, string.Empty);
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.OnStop, ex.Message);
            }

            Logger.InfoLogs(Constants.OnStop, Constants.MessageIdSuccess0x0028);
        }

        /// <summary>
        /// The commands of the scheduler (203) and of the window (its DockCmdEnum), each run to its end.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            Logger.InfoLogs(Constants.OnCustomCommand, "command: " + command);
            iLastCommandFromClient = command;

            try
            {
                switch (command)
                {
                    case Constants.FWCHECK_CODE: // 203, dockmgr.schd
                        DockDetection.FirmwareCheckFromTaskScheduler();
                        break;
                    case Constants.UPDATE_FIRMWARE: // 207, the window's firmware update
                        DockDetection.FirmwareUpdate();
                        break;
                    case Constants.DOCK_DETECTTION_STATE: // 208, the window asks for the dock
                        if (DockDetection.ActiveDockDevice != null)
                        {
                            string deviceData = JsonConvert.SerializeObject(DockDetection.ActiveDockDevice);
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DisplayState, deviceData.Length, deviceData);
                        }
                        else
                        {
                            MemoryMappedFileHelper.Instance.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_DeviceNotFound, 0, "");
                        }
                        break;
                    case 211: // ENABLE_MAC_ADDRESS_CLONE
                        DockDetection.MacAddressCloneEnabled = true;
                        break;
                    case 212: // DISABLE_MAC_ADDRESS_CLONE
                        DockDetection.MacAddressCloneEnabled = false;
                        break;
                    case 230: // FWCHECK_CODE_UI, the window's firmware check
                        DockDetection.OnlyFirmwareCheck();
                        break;
                    case 231: // PROVISION_CODE_UI
                        cancelTokenSource = new CancellationTokenSource();
                        string strParameters = TakeProvisionParameters();
                        taskProvisioning = Task.Run(() => Provisioning.Provision(DockDetection.ActiveDockDevice, strParameters, false), cancelTokenSource.Token);
                        break;
                    case (int)Provisioning.ClearDockNetconfigDataReasonEnum.CANCEL_UI: // 232, CANCEL_PROVISIONING_UI
                        Provisioning.ClearDockNetconfigDataReason = Provisioning.ClearDockNetconfigDataReasonEnum.CANCEL_UI;
                        cancelTokenSource.Cancel();
                        break;
                    default:
                        Logger.ErrorLogs(Constants.OnCustomCommand, "Unknown command: " + command);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.OnCustomCommand, ex.Message);
            }
        }

        /// <summary>Registry value (under Constants.ApplicationRegistry) where the window leaves its provisioning settings, in the "-Key value" form Provision parses, before it sends 231.</summary>
        public const string PROVISION_PARAMETERS = "ProvisionParameters";

        /// <summary>The window's provisioning settings, taken from the registry so that they (passwords too) do not stay there; "" when none were left.</summary>
        private static string TakeProvisionParameters()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.ApplicationRegistry, true))
            {
                string parameters = key?.GetValue(PROVISION_PARAMETERS) as string;
                key?.DeleteValue(PROVISION_PARAMETERS, false);
                return parameters ?? "";
            }
        }

        /// <summary>The network is back: the firmware check runs (it found no network while the monitor waited).</summary>
        private static void NetworkMonitor_NetworkStatusChanged(object sender, bool isConnected)
        {
            Logger.InfoLogs(nameof(NetworkMonitor_NetworkStatusChanged), "Network connected: " + isConnected);
            if (isConnected)
            {
                DockDetection.FirmwareUpdateCheck();
            }
        }

        /// <summary>The machine is suspending (PowerSuspendResumeHelper).</summary>
        private static void PowerEnteringSuspend()
        {
            Logger.InfoLogs(nameof(PowerEnteringSuspend), "System is suspending; active dock: " + DockDetection.ActiveDockDevice?.dockDevice.DockId);
        }

        /// <summary>The machine resumed: a dock attached or removed while it slept is found or reported gone.</summary>
        private static void PowerResuming()
        {
            Logger.InfoLogs(nameof(PowerResuming), "System resumed; detecting the dock.");
            Task.Run(() => DockDetection.DetectDock());
        }

        /// <summary>"VID_xxxx&amp;PID_yyyy" (upper-case) of a device id, or "" when it has none.</summary>
        internal static string GetVidPid(string deviceID)
        {
            Match match = Regex.Match(deviceID ?? "", "(?<vidPid>VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["vidPid"].Value.ToUpper() : "";
        }

        /// <summary>The VID/PID of a supported dock's device in the event, or "" for any other device.</summary>
        private static string DockVidPid(EventArrivedEventArgs e)
        {
            ManagementBaseObject device = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            string strVidPid = GetVidPid(Convert.ToString(device["DeviceID"]));
            return strVidPid != "" && lstSupportedDocks.Any(identifier => identifier.Contains(strVidPid)) ? strVidPid : "";
        }

        private static void InsertWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            string strVidPid = DockVidPid(e);
            if (strVidPid != "")
            {
                Logger.InfoLogs(nameof(InsertWatcher_EventArrived), strVidPid + " arrived.");
                DockDetection.DockDetectionWhenInsert(strVidPid);
            }
        }

        private static void RemoveWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            string strVidPid = DockVidPid(e);
            if (strVidPid != "")
            {
                Logger.InfoLogs(nameof(RemoveWatcher_EventArrived), strVidPid + " removed.");
                DockDetection.DockDetectionWhenRemove(strVidPid);
            }
        }

        /// <summary>A monitor, HID device or hub came or went at the active dock: its USB and display records are made anew.</summary>
        private static void OthersWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (DockDetection.ActiveDockDevice != null)
            {
                DockDetection.CreatesWMIProvider();
            }
        }
    }
}
