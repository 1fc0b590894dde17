/*
 * Process-wide state shared by the service: the dock-present flag, two lock objects, a five-party
 * barrier, the page titles, the common data folder and the dock refresh task.
 */
using System;
using System.Net.Sockets;
using System.Timers;
using System.Threading.Tasks;
using System.Management;
using Newtonsoft.Json.Linq;

namespace DockManager.Dock
{
    internal static partial class GlobalData
    {
        /// <summary>
        /// Marked volatile so a write on one thread is seen by readers on other threads without
        /// taking a lock.
        /// </summary>
        public static volatile bool IsHasDock = false;
        public static readonly object Locker = new object();
        public static readonly object RecieveLocker = new object();
        /// <summary>
        /// Each phase of this barrier completes only after five participants have called
        /// SignalAndWait.
        /// </summary>
        public static System.Threading.Barrier DataBarrier = new System.Threading.Barrier(5);
        public static string[] PageTitles;
        internal static bool DockDetectionStateBool = false;
        internal static string GetFilePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }
        internal static Task RefreshDockInfoTask = null;
        internal static bool IsKeyInput = true;
    }
}
