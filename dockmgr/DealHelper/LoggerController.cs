using System;
using System.IO;

namespace DockManger.DealHelper
{
    /// <summary>
    /// The window's log: one line per entry in dockmgr.log, in the Dock Manager logs folder under
    /// the data folder (where the service keeps its logs).
    /// </summary>
    internal static class LoggerController
    {
        private static readonly object locker = new object();

        public static string LogFile => Path.Combine(GlobalData.GetFilePath(), "Evritra", "DockManager", "Logs", "dockmgr.log");

        public static void Write(string source, string message, logTypeEnum logType)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now, logType, source, message);
            lock (locker)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // A log that cannot be written must not stop the window.
                }
            }
        }
    }
}
