/*
 * Checks how UpdateSchedulePolicy turns the scheduler registry policy into the task definition it
 * registers: the first existing key of three wins, each frequency builds its triggers, and invalid
 * or incomplete policies throw without writing a task file. Each test instance gets its own
 * TASK_SCHEDULER_DIR, and the keys are removed before and after every test, including empty parent
 * keys left behind.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>UpdateSchedulePolicy: the registry policy read from the first existing scheduler key,
    /// turned into the task definition registered with the Task Scheduler (stand-in).</summary>
    public class SchedulePolicyTests : IDisposable
    {
        /// <summary>
        /// Order is precedence, and SetPolicy picks a key by its index here.
        /// </summary>
        private static readonly string[] Keys =
        {
            @"SOFTWARE\Policies\Evritra\Dock Manager\User Settings\Scheduler",
            @"SOFTWARE\WOW6432Node\Policies\Evritra\Dock Manager\User Settings\Scheduler",
            @"SOFTWARE\WOW6432Node\Evritra\Dock Manager\User Settings\Scheduler",
        };

        private readonly string tasks = Schd.TempDir();

        public SchedulePolicyTests()
        {
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_DIR", tasks);
            DeleteKeys();
        }

        public void Dispose()
        {
            DeleteKeys();
            Directory.Delete(tasks, true);
        }

        /// <summary>values: "Name=value;Name=value"; each key made here is removed, with the empty
        /// parents it left, by DeleteKeys.</summary>
        internal static void SetPolicy(int key, string values)
        {
            // CreateSubKey opens the key if it exists, so values add to what is there; an empty
            // values string still creates the key.
            using (var k = Registry.LocalMachine.CreateSubKey(Keys[key]))
                foreach (var pair in values.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    k.SetValue(pair.Split('=')[0], pair.Substring(pair.IndexOf('=') + 1));
        }

        internal static void DeleteKeys()
        {
            foreach (var key in Keys)
            {
                // Passing false makes a missing key no error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
                // Walks up while the path has more than one backslash: for the first key it checks
                // User Settings, Dock Manager and SOFTWARE\Policies\Evritra, and stops before
                // SOFTWARE\Policies. Only parents without subkeys or values are deleted.
                for (var parent = Parent(key); parent.Count(c => c == '\\') > 1; parent = Parent(parent))
                    using (var k = Registry.LocalMachine.OpenSubKey(parent))
                        if (k != null && k.SubKeyCount == 0 && k.ValueCount == 0) Registry.LocalMachine.DeleteSubKey(parent, false);
            }
        }

        private static string Parent(string key) => key.Substring(0, key.LastIndexOf('\\'));

        [Fact]
        public void DailyPolicyRegistersTheTaskDefinition()
        {
            SetPolicy(0, "Frequency=DAILY;RunAt=14:30");

            Schd.Call("UpdateSchedulePolicy");

            Assert.Equal(new[] { "ScheduleByDay:1" }, Schd.Triggers(tasks));
            // StartBoundary is today's date with the RunAt time, 14:30 here.
            Assert.Equal(DateTime.Today.AddHours(14.5).ToString("yyyy-MM-ddTHH:mm:ss"), Schd.Value(tasks, "StartBoundary"));
            Assert.Equal("Starts Dock Manager - Task Scheduler Service", Schd.Value(tasks, "Description"));
            Assert.Equal("NT AUTHORITY\\SYSTEM", Schd.Value(tasks, "UserId"));
            Assert.Equal("ServiceAccount", Schd.Value(tasks, "LogonType"));
            Assert.Equal("HighestAvailable", Schd.Value(tasks, "RunLevel"));
            Assert.EndsWith("dockmgr.schd.exe", Schd.Value(tasks, "Command"));
            Assert.Equal("runas", Schd.Value(tasks, "Arguments"));
        }

        /// <summary>
        /// Spaces and lower case are accepted; one trigger is built per day or per day-and-week
        /// pair. The last case shows that with no RunOn, RunDays builds a by-month trigger even
        /// when RunMonthlyOn is set.
        /// </summary>
        [Theory]
        [InlineData("Frequency= weekly ;RunOn=Monday, friday;RunAt=08:00", "ScheduleByWeek:1 Monday|ScheduleByWeek:1 Friday")]
        [InlineData("Frequency=MONTHLY;RunDays=1, 15;RunMonth=March,June;RunAt=08:00", "ScheduleByMonth:1 15 March|ScheduleByMonth:1 15 June")]
        [InlineData("Frequency=MONTHLY;RunOn=Monday,Friday;RunMonthlyOn=First,Last;RunMonth=January;RunAt=08:00",
            "ScheduleByMonthDayOfWeek:1 Monday January|ScheduleByMonthDayOfWeek:Last Monday January|ScheduleByMonthDayOfWeek:1 Friday January|ScheduleByMonthDayOfWeek:Last Friday January")]
        [InlineData("Frequency=MONTHLY;RunMonthlyOn=First;RunDays=5;RunMonth=May;RunAt=08:00", "ScheduleByMonth:5 May")]
        public void EachFrequencyBuildsItsTriggers(string policy, string triggers)
        {
            SetPolicy(2, policy);

            Schd.Call("UpdateSchedulePolicy");

            Assert.Equal(triggers.Split('|'), Schd.Triggers(tasks));
        }

        [Theory]
        [InlineData(0, "ScheduleByDay:1")]
        [InlineData(1, "ScheduleByWeek:1 Monday")]
        [InlineData(2, "ScheduleByWeek:1 Sunday")]
        public void FirstExistingKeyWinsAndReplacesTheTask(int topmost, string trigger)
        {
            // A first run registers the Sunday task from the lowest key, which the second run must
            // replace.
            SetPolicy(2, "Frequency=WEEKLY;RunOn=Sunday;RunAt=08:00");
            Schd.Call("UpdateSchedulePolicy");
            if (topmost <= 1) SetPolicy(1, "Frequency=WEEKLY;RunOn=Monday;RunAt=08:00");
            if (topmost == 0) SetPolicy(0, "Frequency=DAILY;RunAt=08:00");

            Schd.Call("UpdateSchedulePolicy");

            // A single trigger shows the task was replaced, not added to.
            Assert.Equal(new[] { trigger }, Schd.Triggers(tasks));
        }

        [Fact]
        public void ExistingKeyWithoutValuesStillWinsAndFails()
        {
            // The top key exists but has no values; it still wins over the complete third key.
            SetPolicy(0, "");
            SetPolicy(2, "Frequency=DAILY;RunAt=08:00");

            Assert.Throws<NullReferenceException>(() => Schd.Call("UpdateSchedulePolicy"));
            Assert.False(File.Exists(Schd.TaskFile(tasks)));
        }

        [Theory]
        [InlineData(null, typeof(Exception), "Serviced was stopped because the registry root does not exist! Please reinstall the application and try again.")]
        [InlineData("Frequency=HOURLY;RunAt=08:00", typeof(Exception), "Invalid Frequency Value!")]
        [InlineData("Frequency=WEEKLY;RunOn=Monday,Funday;RunAt=08:00", typeof(Exception), "Invalid Day Of The Week Value!")]
        [InlineData("Frequency=MONTHLY;RunDays=1;RunMonth=March,Smarch;RunAt=08:00", typeof(Exception), "Invalid Day Of The Month Value!")]
        [InlineData("Frequency=MONTHLY;RunOn=Monday;RunMonthlyOn=Fifth;RunMonth=March;RunAt=08:00", typeof(Exception),
            "Invalid Run Monthly On Value! Valid Include \"First, Second, Third, Fourth, Last and All..\"")]
        [InlineData("Frequency=MONTHLY;RunMonth=March;RunAt=08:00", typeof(FormatException), null)]
        [InlineData("Frequency=MONTHLY;RunDays=1;RunAt=08:00", typeof(NullReferenceException), null)]
        [InlineData("Frequency=DAILY", typeof(NullReferenceException), null)]
        [InlineData("RunAt=08:00", typeof(NullReferenceException), null)]
        public void InvalidPolicyThrowsAndRegistersNothing(string policy, Type error, string message)
        {
            if (policy != null) SetPolicy(1, policy);

            var ex = Assert.Throws(error, () => Schd.Call("UpdateSchedulePolicy"));

            if (message != null) Assert.Equal(message, ex.Message);
            Assert.False(File.Exists(Schd.TaskFile(tasks)));
        }
    }
}
