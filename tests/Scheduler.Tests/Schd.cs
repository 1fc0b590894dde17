/*
 * Helpers for the scheduler tests: calling static methods of dockmgr.schd's Program by reflection,
 * reading the task XML it registers, polling and making temporary folders. The assembly attribute
 * turns off parallel tests because they share environment variables, registry keys and the task
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scheduler.Tests
{
    /// <summary>Calls dockmgr.schd's Program methods and reads the task file it registers.</summary>
    internal static class Schd
    {
        /// <summary>
        /// The Program type is loaded once and reused by every call.
        /// </summary>
        private static readonly Type Program = Assembly.Load("dockmgr.schd").GetType("DockManager___Task_Scheduler.Program");
        /// <summary>
        /// Task Scheduler task XML namespace; the element lookups below must use it.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public static void Call(string method)
        {
            // Unwraps TargetInvocationException and rethrows the inner exception with its stack,
            // so tests can assert on Program's own exception types.
            try { Program.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        public static string TaskFile(string dir) => Path.Combine(dir, "Evritra", "DockManager", "DockManager - Task Scheduler");

        /// <summary>Each trigger as "ScheduleKind:values", e.g. "ScheduleByWeek:1 Monday".</summary>
        public static string[] Triggers(string dir) =>
            XDocument.Load(TaskFile(dir)).Descendants(Ns + "CalendarTrigger").Select(t =>
            {
                // Each CalendarTrigger must hold exactly one Schedule* element, or Single throws.
                var schedule = t.Elements().Single(e => e.Name.LocalName.StartsWith("Schedule"));
                return schedule.Name.LocalName + ":" + string.Join(" ",
                    schedule.Descendants().Where(d => !d.HasElements).Select(d => d.IsEmpty ? d.Name.LocalName : d.Value));
            }).ToArray();

        public static string Value(string dir, string element) =>
            XDocument.Load(TaskFile(dir)).Descendants(Ns + element).First().Value;

        public static void WaitUntil(Func<bool> condition)
        {
            // Polls at most 200 times 100 ms, about 20 seconds, then checks once more so a timeout
            // fails the test.
            for (var i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "scheduler-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
