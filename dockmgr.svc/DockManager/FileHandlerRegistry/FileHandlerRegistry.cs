using System;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace DockManager.FileHandlerRegistry
{
    /// <summary>
    /// The service's settings in the registry (HKEY_LOCAL_MACHINE): a value set by policy
    /// (Constants.GeneralGroupRegistry) wins over the same value in the user settings
    /// (Constants.GeneralUserRegistry).
    /// </summary>
    public static class FileHandlerRegistry
    {
        /// <summary>The online firmware repository, used when no RepositoryLocation is set.</summary>
        public const string DefaultRepositoryLocation = "https://download.evritra.com/catalog/";

        /// <summary>Registry value listing the machine types (separated by ';' or ',') whose firmware updates without a disconnect.</summary>
        public const string UpdateWithoutDisconnect = "UpdateWithoutDisconnect";

        private static string GetValue(string name)
        {
            foreach (string keyPath in new[] { Constants.GeneralGroupRegistry, Constants.GeneralUserRegistry })
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, false))
                {
                    object value = key?.GetValue(name);
                    if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        return value.ToString().Trim();
                    }
                }
            }
            return null;
        }

        public static string GetRepositoryLocation()
        {
            string location = null;
            try
            {
                location = GetValue(Constants.RepositoryLocation);
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.GetRepositoryLocationFunc, Constants.MessageIdError0x0073 + " " + ex.Message);
            }
            return location ?? DefaultRepositoryLocation;
        }

        /// <summary>"YES" (ask the user before a firmware update, the default) or "NO".</summary>
        public static string GetBeforeFirmwareUpate()
        {
            string answer = null;
            try
            {
                answer = GetValue(Constants.AskBeforeFirmwareUpdate);
            }
            catch (Exception ex)
            {
                Logger.ErrorLogs(Constants.AskBeforeFirmwareUpdateFunc, Constants.MessageIdError0x0026 + " " + ex.Message);
            }
            return answer ?? Constants.YES;
        }

        public static bool IsUpdateWithoutDisconnect(string machineType)
        {
            string machineTypes = GetValue(UpdateWithoutDisconnect);
            return machineTypes != null
                && machineTypes.Split(new char[] { ';', ',' }).Any(type => string.Compare(type.Trim(), machineType, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Builds "server;port[;user]" from the proxy values, as FWDownload.GetProxySettingsFromIni
        /// does from its ini file: true when server and port are set and, if a user is set, its
        /// password too (returned in secureString).
        /// </summary>
        public static bool GetProxySettings(out string settings, out SecureString secureString)
        {
            bool bproxySettingsExist = false;
            secureString = new SecureString();
            settings = string.Empty;

            string proxy = GetValue(Constants.ProxyAddress);
            string port = GetValue(Constants.ProxyPort);
            if (proxy != null && port != null)
            {
                settings = proxy + ";" + port;
                string user = GetValue(Constants.ProxyUser);
                if (user != null)
                {
                    settings += ";" + user;
                    string password = GetValue(Constants.ProxyPassword);
                    if (password != null)
                    {
                        foreach (char c in password)
                        {
                            secureString.AppendChar(c);
                        }
                        bproxySettingsExist = true;
                    }
                }
                else
                {
                    bproxySettingsExist = true;
                }
            }
            return bproxySettingsExist;
        }
    }
}
