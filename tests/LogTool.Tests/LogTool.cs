using System;
using System.Collections;
using System.IO;
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LogTool.Tests
{
    // Reaches the log tool's internal Program and App classes, and clears Program's monitor list,
    // which lives for the whole process as in one run of the tool.
    static class LogTool
    {
        public static readonly Assembly Tool = Assembly.Load("LogToolForDock_NoUI");
        static readonly Type Program = Tool.GetType("LogToolForDock_NoUI.Program");

        public static object Call(string method, params object[] args) =>
            Program.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        public static string TempPath => (string)Tool.GetType("LogToolForDock_NoUI.App").GetProperty("TempPath").GetValue(null);

        public static string OutputPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output");

        public static void ClearMonitors() =>
            ((IList)Program.GetField("lstMonitors", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();

        public static string FreshDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "logtool-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
