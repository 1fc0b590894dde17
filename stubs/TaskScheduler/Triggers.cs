// Stand-in for the Task Scheduler's calendar triggers dockmgr.schd builds; each writes itself as the
// <CalendarTrigger> element of the Task Scheduler's task XML.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public abstract class Trigger : ICloneable
    {
        public DateTime StartBoundary { get; set; } = DateTime.Now;

        public object Clone() => MemberwiseClone();

        internal XElement ToXml() =>
            new XElement(TaskService.Ns + "CalendarTrigger",
                new XElement(TaskService.Ns + "StartBoundary", StartBoundary.ToString("yyyy-MM-ddTHH:mm:ss")),
                new XElement(TaskService.Ns + "Enabled", "true"),
                Schedule());

        internal abstract XElement Schedule();

        /// <summary>One empty element per flag set, e.g. &lt;Monday/&gt;&lt;Friday/&gt;.</summary>
        internal static XElement Flags<T>(string name, T value) where T : Enum =>
            new XElement(TaskService.Ns + name,
                Enum.GetValues(typeof(T)).Cast<T>()
                    .Where(f => IsSingleBit(Convert.ToInt32(f)) && value.HasFlag(f))
                    .Select(f => new XElement(TaskService.Ns + f.ToString())));

        private static bool IsSingleBit(int v) => v != 0 && (v & (v - 1)) == 0;
    }

    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval = 1) { DaysInterval = daysInterval; }
        public short DaysInterval { get; set; }

        internal override XElement Schedule() =>
            new XElement(TaskService.Ns + "ScheduleByDay", new XElement(TaskService.Ns + "DaysInterval", DaysInterval));
    }

    public class WeeklyTrigger : Trigger
    {
        /// <summary>
        /// Unlike the library's constructor, neither argument has a default (Sunday and an interval
        /// of 1 there).
        /// </summary>
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek, short weeksInterval) { DaysOfWeek = daysOfWeek; WeeksInterval = weeksInterval; }
        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }

        internal override XElement Schedule() =>
            new XElement(TaskService.Ns + "ScheduleByWeek",
                new XElement(TaskService.Ns + "WeeksInterval", WeeksInterval), Flags("DaysOfWeek", DaysOfWeek));
    }

    public class MonthlyTrigger : Trigger
    {
        /// <summary>
        /// Unlike the library's constructor, neither argument has a default (day 1 and all months
        /// there).
        /// </summary>
        public MonthlyTrigger(int dayOfMonth, MonthsOfTheYear monthsOfYear) { DaysOfMonth = new[] { dayOfMonth }; MonthsOfYear = monthsOfYear; }
        public int[] DaysOfMonth { get; set; }
        public MonthsOfTheYear MonthsOfYear { get; set; }

        internal override XElement Schedule() =>
            new XElement(TaskService.Ns + "ScheduleByMonth",
                new XElement(TaskService.Ns + "DaysOfMonth", DaysOfMonth.Select(d => new XElement(TaskService.Ns + "Day", d))),
                Flags("Months", MonthsOfYear));
    }

    public class MonthlyDOWTrigger : Trigger
    {
        public MonthlyDOWTrigger(DaysOfTheWeek daysOfWeek, MonthsOfTheYear monthsOfYear, WhichWeek weeksOfMonth)
        {
            DaysOfWeek = daysOfWeek; MonthsOfYear = monthsOfYear; WeeksOfMonth = weeksOfMonth;
        }
        public DaysOfTheWeek DaysOfWeek { get; set; }
        public MonthsOfTheYear MonthsOfYear { get; set; }
        public WhichWeek WeeksOfMonth { get; set; }

        private static readonly string[] WeekNames = { "1", "2", "3", "4", "Last" };

        internal override XElement Schedule() =>
            new XElement(TaskService.Ns + "ScheduleByMonthDayOfWeek",
                new XElement(TaskService.Ns + "Weeks",
                    Enumerable.Range(0, 5).Where(i => ((int)WeeksOfMonth & (1 << i)) != 0)
                        .Select(i => new XElement(TaskService.Ns + "Week", WeekNames[i]))),
                Flags("DaysOfWeek", DaysOfWeek), Flags("Months", MonthsOfYear));
    }
}
