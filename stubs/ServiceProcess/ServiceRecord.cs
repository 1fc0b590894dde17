// Stand-in for the Windows service control manager's service database: one folder per service
// under SERVICE_CONTROL_DIR (default <CommonApplicationData>/service-control). The folder is made
// when the service first runs (its installation); "process" names the running process while it
// runs; "commands" is the mailbox controllers in other processes drop control requests into.
using System;
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    internal static class ServiceRecord
    {
        internal const string StopRequest = "stop";

        internal static string Root =>
            Environment.GetEnvironmentVariable("SERVICE_CONTROL_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "service-control");

        internal static string Folder(string serviceName) => Path.Combine(Root, serviceName);
        internal static string ProcessFile(string serviceName) => Path.Combine(Folder(serviceName), "process");
        internal static string Mailbox(string serviceName) => Path.Combine(Folder(serviceName), "commands");

        internal static bool Installed(string serviceName) => Directory.Exists(Folder(serviceName));

        /// <summary>Records this process as the running service: its id and start time.</summary>
        internal static void MarkRunning(string serviceName)
        {
            var me = Process.GetCurrentProcess();
            WriteAtomic(ProcessFile(serviceName), me.Id + " " + me.StartTime.Ticks);
        }

        internal static void MarkStopped(string serviceName) => File.Delete(ProcessFile(serviceName));

        /// <summary>Running only while the recorded process is alive: a record left by a dead
        /// process (or a reused id with another start time) does not count. Mono derives a
        /// process's start time from the boot time, which differs slightly between readers.</summary>
        internal static bool IsRunning(string serviceName)
        {
            string[] record;
            try { record = File.ReadAllText(ProcessFile(serviceName)).Split(' '); }
            catch (IOException) { return false; }
            try
            {
                using (var process = Process.GetProcessById(int.Parse(record[0])))
                    return !process.HasExited && Math.Abs(process.StartTime.Ticks - long.Parse(record[1])) < TimeSpan.TicksPerSecond;
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>Drops one request into the service's mailbox; names sort in sending order.</summary>
        internal static void Send(string serviceName, string request)
        {
            var name = DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N") + ".cmd";
            WriteAtomic(Path.Combine(Mailbox(serviceName), name), request);
        }

        private static void WriteAtomic(string path, string text)
        {
            var temp = path + ".tmp";
            File.WriteAllText(temp, text);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
    }
}
