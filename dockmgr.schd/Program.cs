/*
 * Runs once per launch: it flags the dock history when a supported dock is attached, signals the
 * firmware service, and re-registers its own scheduled task from registry settings. Main first
 * calls UpdateDockIdentifiers, which reads the supported-docks JSON beside the executable and
 * queries WMI for each identifier. It then calls NotifyExecuteFirmwareCheckEvent, which sends a
 * custom command to the running service and rebuilds the task. The schedule comes from the first
 * of three registry keys that exists, and its Frequency picks one of four UpdateScheduledTask
 * overloads. Each overload registers at the same task path.
 */
using DockManager___Task_Scheduler.DockIdentifier;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace DockManager___Task_Scheduler
{
    internal static class Program
    {
        /// <summary>
        /// File name of the supported-docks list, read from the entry assembly's folder and created
        /// there when absent.
        /// </summary>
        public const string DM_SUPPORTED_DOCKS = "dm-supported-docks.json";
        private const string SERVICE_NAME = "dockmgr.svc.exe"; //filename
        /// <summary>
        /// Custom control code passed to ServiceController.ExecuteCommand; Windows accepts custom
        /// codes only in the 128 to 255 range.
        /// </summary>
        private const int FWCHECK_CODE = 203;
        /// <summary>
        /// Executable name that each overload joins to the entry assembly folder to form the task
        /// action's path.
        /// </summary>
        private const string FILE_NAME = "dockmgr.schd.exe";
        /// <summary>
        /// Task principal is the local SYSTEM account, paired with the Highest run level in every
        /// overload.
        /// </summary>
        private const string AUTHOR = "NT AUTHORITY\\SYSTEM";
        /// <summary>
        /// Lowest-precedence source of schedule settings; UpdateSchedulePolicy falls back to it
        /// only when neither policy key exists.
        /// </summary>
        private const string RegistryUserSettingsScheduler = @"SOFTWARE\WOW6432Node\Evritra\Dock Manager\User Settings\Scheduler";
        /// <summary>
        /// Checked first by UpdateSchedulePolicy; when present it overrides both other keys.
        /// </summary>
        private const string RegistryEffectivePolicyScheduler = @"SOFTWARE\Policies\Evritra\Dock Manager\User Settings\Scheduler";
        /// <summary>
        /// Second in precedence: the policy key under the WOW6432Node branch.
        /// </summary>
        private const string RegistryGroupPolicyScheduler = @"SOFTWARE\WOW6432Node\Policies\Evritra\Dock Manager\User Settings\Scheduler";
        /// <summary>
        /// Task folder and name used by every registration, so each run targets the same task.
        /// </summary>
        public const string TASKPATH = "Evritra\\DockManager\\DockManager - Task Scheduler";
        /// <summary>
        /// Registry value names read by ProcessTask. Frequency selects Daily, Weekly or Monthly,
        /// RunAt holds the start time, and RunOn holds comma-separated weekday names.
        /// </summary>
        private const string FREQUENCY = "Frequency";
        private const string RUNAT = "RunAt";
        private const string RUNON = "RunOn";
        
        private const string REGISTRATION_INFO = "Starts Dock Manager - Task Scheduler Service";
        /// <summary>
        /// Monthly settings: RunDays lists day numbers, RunMonth lists month names, and
        /// RunMonthlyOn lists week positions such as First or Last.
        /// </summary>
        private const string RUNDAYS = "RunDays";
        private const string RUNMONTH = "RunMonth";
        private const string RUNMONTHLYON = "RunMonthlyOn";

        private const string ErrRegistryRootDoesNotExist = @"Serviced was stopped because the registry root does not exist! Please reinstall the application and try again.";
        private const string ErrInvalidDayOfTheWeek = "Invalid Day Of The Week Value!";
        private const string ErrInvalidRunMonthlyOnValue = "Invalid Run Monthly On Value! Valid Include \"First, Second, Third, Fourth, Last and All..\"";
        private const string ErrInvalidDayOfTheMonth = "Invalid Day Of The Month Value!";
        private const string ErrInvalidFrequencyValue = "Invalid Frequency Value!";
        private static string SCHEDULER_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            + @"\Evritra\Dock Manager\dockmgr.schd.exe runas";

        /// <summary>
        /// One entry of the supported-docks JSON. It has no parameterless constructor, so
        /// Newtonsoft binds through the constructor and matches JSON keys such as dock_identifier
        /// to its parameter names.
        /// </summary>
        public class SupportedDock
        {
            private readonly string _dock_identifier;
            private readonly string _machine_type;
            private readonly string _device_name;

            public SupportedDock(string dock_identifier, string machine_type, string device_name)
            {
                _dock_identifier = dock_identifier;
                _machine_type = machine_type;
                _device_name = device_name;
            }

            public string DockIdentifier
            {
                get => _dock_identifier;
            }
            public string MachineType
            {
                get => _machine_type;
            }
            public string DeviceName
            {
                get => _device_name;
            }
        }

        /// <summary>
        /// Used only to write an empty list when the supported-docks file is missing; its property
        /// names mirror SupportedDock's constructor parameters.
        /// </summary>
        public class SupportedDisplayDock
        {
            public string dock_identifier { get; set; }
            public string machine_type { get; set; }
        }

        /// <summary>
        /// Delay in milliseconds that Main waits after its work, before the process exits.
        /// </summary>
        private const int MillisecondsTimeout = 5000;

        [STAThread]
        static void Main()
        {
            // Dock detection runs first, so the history file already carries the updated flags
            // when the service command is sent.
            UpdateDockIdentifiers();
            NotifyExecuteFirmwareCheckEvent();
            Thread.Sleep(MillisecondsTimeout);
        }

        /// <summary>
        /// For every supported dock whose identifier appears inside a PnP DeviceId, sets UpdateFlag
        /// true on all docks in the history, not only the matched one. When several supported docks
        /// match, that same update repeats.
        /// </summary>
        private static void UpdateDockIdentifiers()
        {
            var listOfDocks = LoadAvailableDocksJson();
            Console.WriteLine("Starting Update Dock Identifier..");
            foreach (var item in listOfDocks)
            {
                Console.WriteLine("Searching for Dock {0}", item.DockIdentifier);
                // Escapes the identifier for the WQL string literal: backslashes are doubled and
                // quotes get a backslash, so USB\VID_1 becomes USB\\VID_1. A null identifier
                // becomes empty, and the pattern '%%' then matches any device.
                var escapedIdentifier = (item.DockIdentifier ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                using (var searcher = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_PnPEntity WHERE DeviceId LIKE '%{0}%'", escapedIdentifier)))
                {
                    // Get runs the query; one or more matching devices counts as the dock being
                    // attached.
                    if (searcher.Get().Count >= 1)
                    {
                        Console.WriteLine("Detected dock {0}", item.DockIdentifier);
                        DockIdentifier.CDockIdentifierHelper.EditAllDock(true);
                    }
                }
            }
        }

        /// <summary>
        /// When the file is missing, writes an empty JSON array ([]) there and returns an empty
        /// list; otherwise deserializes the whole file.
        /// </summary>
        private static List<SupportedDock> LoadAvailableDocksJson()
        {
            var filepath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + DM_SUPPORTED_DOCKS;
            if (!File.Exists(filepath))
            {
                var json = JsonConvert.SerializeObject(new List<SupportedDisplayDock>());
                File.WriteAllText(filepath, json);
                return Enumerable.Empty<SupportedDock>().ToList();
            }
            return JsonConvert.DeserializeObject<List<SupportedDock>>(File.ReadAllText(filepath));
        }

        /// <summary>
        /// Sends the firmware-check command first and then rebuilds the schedule; an exception in
        /// the first step skips the second.
        /// </summary>
        public static void NotifyExecuteFirmwareCheckEvent()
        {
            UpdateExecuteFirmwareCheck();
            UpdateSchedulePolicy();
        }

        /// <summary>
        /// Sends the command only when the service reports Running, so a stopped service is
        /// skipped. A service that does not exist raises an exception, which is rethrown unchanged.
        /// </summary>
        public static void UpdateExecuteFirmwareCheck()
        {
            try
            {
                using var svcController = new ServiceController(SERVICE_NAME);
                // Refresh discards the cached status, so the Running check reflects the current
                // state.
                svcController.Refresh();
                if (svcController.Status == ServiceControllerStatus.Running)
                {
                    svcController.ExecuteCommand(FWCHECK_CODE);
                }
            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Passes only the first existing key to ProcessTask, in the order policy, WOW6432Node
        /// policy, user settings. Values are not merged across keys, and when none of the three
        /// exists it throws.
        /// </summary>
        public static void UpdateSchedulePolicy()
        {
            using var effectivePolicy = Registry.LocalMachine.OpenSubKey(RegistryEffectivePolicyScheduler);
            using var groupPolicy = Registry.LocalMachine.OpenSubKey(RegistryGroupPolicyScheduler);
            using var preferences = Registry.LocalMachine.OpenSubKey(RegistryUserSettingsScheduler);
            if (effectivePolicy != null)
            {
                ProcessTask(effectivePolicy);
            }
            else if (groupPolicy != null)
            {
                ProcessTask(groupPolicy);
            }
            else if (preferences != null)
            {
                ProcessTask(preferences);
            }
            else
            {
                throw new Exception(ErrRegistryRootDoesNotExist);
            }
        }

        private static void ProcessTask(RegistryKey key)
        {
            string time;
            string[] dayOfWeek;
            object objRunDays;
            string[] runDays;
            string[] months;
            string runMonthlyOn;
            string runOn;

            // Frequency is trimmed and upper-cased, so ' weekly ' selects WEEKLY. A missing
            // Frequency or RunAt value makes ToString throw a NullReferenceException.
            switch (key.GetValue(FREQUENCY).ToString().Trim().ToUpper())
            {
                case "DAILY":
                    time = key.GetValue(RUNAT).ToString();
                    UpdateScheduledTask(time);
                    break;
                case "WEEKLY":
                    // RunOn is split on commas without trimming; the overload trims each name, so
                    // 'Monday, Friday' is accepted.
                    dayOfWeek = key.GetValue(RUNON).ToString().Split(',');
                    time = key.GetValue(RUNAT).ToString();
                    UpdateScheduledTask(time, dayOfWeek);
                    break;
                case "MONTHLY":
                    objRunDays = key.GetValue(RUNDAYS);
                    // A missing RunDays becomes one empty entry. That only matters if the
                    // day-number branch runs, where int.Parse then throws FormatException.
                    runDays = (objRunDays != null ? objRunDays.ToString() : "").Split(',');
                    months = key.GetValue(RUNMONTH).ToString().Split(',');
                    runMonthlyOn = "";
                    if (key.GetValue(RUNMONTHLYON) != null)
                    {
                        runMonthlyOn = key.GetValue(RUNMONTHLYON).ToString();
                    }

                    time = key.GetValue(RUNAT).ToString();
                    runOn = "";
                    if (key.GetValue(RUNON) != null)
                    {
                        runOn = key.GetValue(RUNON).ToString();
                    }
                    // Weekday-in-week scheduling needs both RunMonthlyOn and RunOn to be
                    // non-empty. Otherwise the RunDays numbers are used, e.g. '1,15' parsed to [1,
                    // 15].
                    if (runMonthlyOn != "" && runOn != "")
                    {
                        UpdateScheduledTask(time, runOn.Split(','), runMonthlyOn.Split(','), months);
                    }
                    else
                    {
                        time = key.GetValue(RUNAT).ToString();
                        // int.Parse tolerates surrounding spaces, so '1, 15' parses; any
                        // non-number throws FormatException.
                        int[] daysOfTheMonth = Array.ConvertAll(runDays, int.Parse);
                        UpdateScheduledTask(time, daysOfTheMonth, months);
                    }
                    
                    break;
                default:
                    throw new Exception(ErrInvalidFrequencyValue);
            }
        }

        /// <summary>
        /// Builds one MonthlyDOWTrigger per combination of month, weekday and week position. For
        /// months 'January,June', weekday 'Monday' and positions 'First,Last' it adds 2 x 1 x 2 = 4
        /// triggers, each naming a single month, day and week.
        /// </summary>
        private static void UpdateScheduledTask(string time, string[] dayOfWeek, string[] runMonthlyOn, string[] months)
        {
            using (var ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = REGISTRATION_INFO;
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Principal.UserId = AUTHOR;
                foreach (var month in months)
                {
                    // The Sunday, all-months and first-week arguments are each overwritten below
                    // before the trigger is cloned and added.
                    var trigger = new MonthlyDOWTrigger(DaysOfTheWeek.Sunday, MonthsOfTheYear.AllMonths, WhichWeek.FirstWeek);
                    var dayMonth = month.Trim().ToUpper();
                    switch (dayMonth)
                    {
                        case "JANUARY": trigger.MonthsOfYear = MonthsOfTheYear.January; break;
                        case "FEBRUARY": trigger.MonthsOfYear = MonthsOfTheYear.February; break;
                        case "MARCH": trigger.MonthsOfYear = MonthsOfTheYear.March; break;
                        case "APRIL": trigger.MonthsOfYear = MonthsOfTheYear.April; break;
                        case "MAY": trigger.MonthsOfYear = MonthsOfTheYear.May; break;
                        case "JUNE": trigger.MonthsOfYear = MonthsOfTheYear.June; break;
                        case "JULY": trigger.MonthsOfYear = MonthsOfTheYear.July; break;
                        case "AUGUST": trigger.MonthsOfYear = MonthsOfTheYear.August; break;
                        case "SEPTEMBER": trigger.MonthsOfYear = MonthsOfTheYear.September; break;
                        case "OCTOBER": trigger.MonthsOfYear = MonthsOfTheYear.October; break;
                        case "NOVEMBER": trigger.MonthsOfYear = MonthsOfTheYear.November; break;
                        case "DECEMBER": trigger.MonthsOfYear = MonthsOfTheYear.December; break;
                        // An unrecognized month name throws with the day-of-the-month message.
                        default: throw new Exception(ErrInvalidDayOfTheMonth);
                    }

                    foreach (var day in dayOfWeek)
                    {                        
                        var dayOfTheWeek = day.Trim().ToUpper();
                        switch (dayOfTheWeek)
                        {
                            case "SUNDAY": trigger.DaysOfWeek = DaysOfTheWeek.Sunday; break;
                            case "MONDAY": trigger.DaysOfWeek = DaysOfTheWeek.Monday; break;
                            case "TUESDAY": trigger.DaysOfWeek = DaysOfTheWeek.Tuesday; break;
                            case "WEDNESDAY": trigger.DaysOfWeek = DaysOfTheWeek.Wednesday; break;
                            case "THURSDAY": trigger.DaysOfWeek = DaysOfTheWeek.Thursday; break;
                            case "FRIDAY": trigger.DaysOfWeek = DaysOfTheWeek.Friday; break;
                            case "SATURDAY": trigger.DaysOfWeek = DaysOfTheWeek.Saturday; break;
                            default: throw new Exception(ErrInvalidDayOfTheWeek);
                        }

                        foreach (var monthlyOn in runMonthlyOn)
                        {
                            // Each week position gets its own clone, so setting WeeksOfMonth does
                            // not alter triggers already added.
                            var triggerMonthly = (MonthlyDOWTrigger)trigger.Clone();
                            var Monthlyday = monthlyOn.Trim().ToUpper();
                            switch (Monthlyday)
                            {
                                case "FIRST": triggerMonthly.WeeksOfMonth = WhichWeek.FirstWeek; break;
                                case "SECOND": triggerMonthly.WeeksOfMonth = WhichWeek.SecondWeek; break;
                                case "THIRD": triggerMonthly.WeeksOfMonth = WhichWeek.ThirdWeek; break;
                                case "FOURTH": triggerMonthly.WeeksOfMonth = WhichWeek.FourthWeek; break;
                                case "LAST": triggerMonthly.WeeksOfMonth = WhichWeek.LastWeek; break;
                                // Only First, Second, Third, Fourth and Last are accepted; any
                                // other text throws.
                                default: throw new Exception(ErrInvalidRunMonthlyOnValue);
                            }

                            // DateTime.Parse turns a time-only string such as '08:30' into today's
                            // date at 08:30, and the trigger fires at that time of day.
                            triggerMonthly.StartBoundary = DateTime.Parse(time);
                            td.Triggers.Add(triggerMonthly);
                        }
                    }
                }

                // The action runs the executable in the entry assembly's folder with the argument
                // runas.
                var path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
                                + "\\" + FILE_NAME;
                td.Actions.Add(new ExecAction(path, "runas"));
                // RegisterTaskDefinition creates or updates the task at TASKPATH, so this
                // definition's triggers replace the previous schedule.
                ts.RootFolder.RegisterTaskDefinition(TASKPATH, td);
            }
        }
        /// <summary>
        /// Adds one MonthlyTrigger per month name, all sharing the same day numbers. Months
        /// 'March,September' with days [1, 15] give two triggers, each firing on the 1st and 15th
        /// of its month.
        /// </summary>
        private static void UpdateScheduledTask(string time, int[] days, string[] months)
        {
            using (var ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = REGISTRATION_INFO;
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Principal.UserId = AUTHOR;
                foreach (var month in months)
                {
                    // The day 1 and all-months arguments are overwritten by the month switch and
                    // DaysOfMonth below.
                    MonthlyTrigger trigger = new MonthlyTrigger(1, MonthsOfTheYear.AllMonths);
                    var dayMonth = month.Trim().ToUpper();
                    switch (dayMonth)
                    {
                        case "JANUARY": trigger.MonthsOfYear = MonthsOfTheYear.January; break;
                        case "FEBRUARY": trigger.MonthsOfYear = MonthsOfTheYear.February; break;
                        case "MARCH": trigger.MonthsOfYear = MonthsOfTheYear.March; break;
                        case "APRIL": trigger.MonthsOfYear = MonthsOfTheYear.April; break;
                        case "MAY": trigger.MonthsOfYear = MonthsOfTheYear.May; break;
                        case "JUNE": trigger.MonthsOfYear = MonthsOfTheYear.June; break;
                        case "JULY": trigger.MonthsOfYear = MonthsOfTheYear.July; break;
                        case "AUGUST": trigger.MonthsOfYear = MonthsOfTheYear.August; break;
                        case "SEPTEMBER": trigger.MonthsOfYear = MonthsOfTheYear.September; break;
                        case "OCTOBER": trigger.MonthsOfYear = MonthsOfTheYear.October; break;
                        case "NOVEMBER": trigger.MonthsOfYear = MonthsOfTheYear.November; break;
                        case "DECEMBER": trigger.MonthsOfYear = MonthsOfTheYear.December; break;
                        default: throw new Exception(ErrInvalidDayOfTheMonth);
                    }
                    trigger.DaysOfMonth = days;
                    trigger.StartBoundary = DateTime.Parse(time);
                    td.Triggers.Add(trigger);
                }

                var path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
                                + "\\" + FILE_NAME;
                td.Actions.Add(new ExecAction(path, "runas"));
                ts.RootFolder.RegisterTaskDefinition(TASKPATH, td);
            }
        }

        /// <summary>
        /// Adds one WeeklyTrigger per weekday name with a one-week interval; 'Monday,Friday' gives
        /// two triggers.
        /// </summary>
        private static void UpdateScheduledTask(string time, string[] dayOfWeek)
        {
            using (var ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = REGISTRATION_INFO;
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Principal.UserId = AUTHOR;
                foreach (var day in dayOfWeek)
                {
                    // The Sunday argument is overwritten by the day switch below.
                    WeeklyTrigger trigger = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1);
                    var dayOfTheWeek = day.Trim().ToUpper();
                    switch (dayOfTheWeek)
                    {
                        case "SUNDAY": trigger.DaysOfWeek = DaysOfTheWeek.Sunday; break;
                        case "MONDAY": trigger.DaysOfWeek = DaysOfTheWeek.Monday; break;
                        case "TUESDAY": trigger.DaysOfWeek = DaysOfTheWeek.Tuesday; break;
                        case "WEDNESDAY": trigger.DaysOfWeek = DaysOfTheWeek.Wednesday; break;
                        case "THURSDAY": trigger.DaysOfWeek = DaysOfTheWeek.Thursday; break;
                        case "FRIDAY": trigger.DaysOfWeek = DaysOfTheWeek.Friday; break;
                        case "SATURDAY": trigger.DaysOfWeek = DaysOfTheWeek.Saturday; break;
                        default: throw new Exception(ErrInvalidDayOfTheWeek);
                    }
                    trigger.StartBoundary = DateTime.Parse(time);
                    td.Triggers.Add(trigger);
                }
                var path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
                                + "\\" + FILE_NAME;
                td.Actions.Add(new ExecAction(path, "runas"));
                ts.RootFolder.RegisterTaskDefinition(TASKPATH, td);
            }
        }

        /// <summary>
        /// Registers a single DailyTrigger that repeats every day at the RunAt time. It is the only
        /// overload that sets LogonType to ServiceAccount.
        /// </summary>
        private static void UpdateScheduledTask(string time)
        {
            using (var ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = REGISTRATION_INFO;
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Principal.LogonType = TaskLogonType.ServiceAccount;
                td.Principal.UserId = AUTHOR;
                DailyTrigger dailyTrigger = new DailyTrigger(1) { DaysInterval = 1 };
                dailyTrigger.StartBoundary = DateTime.Parse(time);
                td.Triggers.Add(dailyTrigger);
                var path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
                                + "\\" + FILE_NAME;
                td.Actions.Add(new ExecAction(path, "runas"));
                ts.RootFolder.RegisterTaskDefinition(TASKPATH, td);
            }
        }
    }
}
