using System;
using System.IO;

namespace DockManager
{
    /// <summary>
    /// The service's log files under the data folder (Constants.FILELOGS_PATH): one line per entry,
    /// "time [level] tag: message", in dockmgr.svc.log; the dock history in DockHistory.log.
    /// </summary>
    public static class Logger
    {
        private static readonly object log_lock = new object();

        /// <summary>The data folder the service's paths are built on (CommonApplicationData).</summary>
        public static string GetFilePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        public static void InfoLogs(string tag, string message)
        {
            Write("dockmgr.svc.log", "INFO", tag, message);
        }

        public static void ErrorLogs(string tag, string message)
        {
            Write("dockmgr.svc.log", "ERROR", tag, message);
        }

        public static void ProcessLogs(string tag, string message)
        {
            Write("dockmgr.svc.log", "PROCESS", tag, message);
        }

        public static void DockHistory(string deviceInfo)
        {
            Write("DockHistory.log", "HISTORY", Constants.SaveDockInformation, deviceInfo);
        }

        private static void Write(string fileName, string level, string tag, string message)
        {
            lock (log_lock)
            {
                try
                {
                    string folder = GetFilePath() + Constants.FILELOGS_PATH;
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, fileName), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {tag}: {message}{Environment.NewLine}");
                }
                catch (Exception)
                {
                    // A log line that cannot be written is dropped; logging never stops the service.
                }
            }
        }
    }
}
