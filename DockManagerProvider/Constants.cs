using System;
using System.Linq;

namespace DockManagerProvider
{
    class Constants
    {
        public const string ErrUnableToCreateInstance = "Unable to add instance of type {0}. MAC Address ({1}) of current instance does not correspond with any attached docks!";
        public const string ErrUnableToEditInfo = "Unable to edit Device Info instance. MAC Address ({0}) does not correspond with any existing docks!";
        public const string ErrEditMACAddOrSerialNum = "Unable to edit the MAC Address or the Serial Number of the dock instance!";
        public const string ErrUnableToClearInfo = "Unable to clear {0} object because the MAC Address ({1}) does not correspond with any existing docks!";

        /// <summary>
        /// Both JSON files sit under the machine-wide application-data folder, so every user and
        /// service on the machine reads and writes the same records. The Config folder is created
        /// on first use.
        /// </summary>
        public static string DOCKINFO_PATH { get; } = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "\\Evritra\\DockManager\\Config\\DockInfo.json");
        public static string DOCKMANAGER_PATH { get; } = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "\\Evritra\\DockManager\\Config\\DockManager.json");

        static Constants()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DOCKINFO_PATH));
        }

    }
}
