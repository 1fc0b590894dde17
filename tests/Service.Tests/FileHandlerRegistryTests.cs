/*
 * Checks the service's registry settings read through FileHandlerRegistry: defaults when nothing
 * is set, group policy values over user values, matching machine types for updates without
 * disconnect, and when proxy settings count as complete. The constructor deletes both the group
 * and user keys so each test starts from the defaults.
 */
using System.Security;
using DockManager;
using Microsoft.Win32;
using Xunit;
using Settings = DockManager.FileHandlerRegistry.FileHandlerRegistry;

namespace Service.Tests
{
    /// <summary>The service's registry settings: defaults, and policy values over user values.</summary>
    public class FileHandlerRegistryTests
    {
        public FileHandlerRegistryTests()
        {
            Machine.Init();
            Registry.LocalMachine.DeleteSubKeyTree(Constants.GeneralGroupRegistry, false);
            Registry.LocalMachine.DeleteSubKeyTree(Constants.GeneralUserRegistry, false);
        }

        [Fact]
        public void WithoutSettingsTheOnlineRepositoryIsUsedAndTheUserIsAsked()
        {
            // With no keys, the online catalog is the repository and asking before a firmware
            // update is "YES".
            Assert.Equal("https://download.evritra.com/catalog/", Settings.GetRepositoryLocation());
            Assert.Equal("YES", Settings.GetBeforeFirmwareUpate());
            Assert.False(Settings.IsUpdateWithoutDisconnect("40B0"));
            Assert.False(Settings.GetProxySettings(out _, out _));
        }

        /// <summary>
        /// Policy wins when set; a policy value of only a space is ignored and the user value used.
        /// </summary>
        [Theory]
        [InlineData(null, "http://127.0.0.1:8000/custom/", "http://127.0.0.1:8000/custom/")]
        [InlineData("http://127.0.0.1:9000/policy/", "http://127.0.0.1:8000/custom/", "http://127.0.0.1:9000/policy/")]
        [InlineData("http://127.0.0.1:9000/policy/", null, "http://127.0.0.1:9000/policy/")]
        [InlineData(" ", "http://127.0.0.1:8000/custom/", "http://127.0.0.1:8000/custom/")]
        public void PolicyValueWinsOverUserValue(string policy, string user, string expected)
        {
            if (policy != null) Machine.SetRegistry(Constants.GeneralGroupRegistry, Constants.RepositoryLocation, policy);
            if (user != null) Machine.SetRegistry(Constants.GeneralUserRegistry, Constants.RepositoryLocation, user);

            Assert.Equal(expected, Settings.GetRepositoryLocation());
        }

        /// <summary>
        /// Matching ignores case and accepts entries split by ';' with spaces; a comma list without
        /// 40B0 gives false.
        /// </summary>
        [Theory]
        [InlineData("40B0", "40b0", true)]
        [InlineData("40AF; 40B0", "40B0", true)]
        [InlineData("40AF,40B1", "40B0", false)]
        public void UpdateWithoutDisconnectListsMachineTypes(string value, string machineType, bool expected)
        {
            Machine.SetRegistry(Constants.GeneralUserRegistry, Settings.UpdateWithoutDisconnect, value);

            Assert.Equal(expected, Settings.IsUpdateWithoutDisconnect(machineType));
        }

        [Theory]
        [InlineData("127.0.0.1", "3128", null, null, true, "127.0.0.1;3128")]
        [InlineData("127.0.0.1", "3128", "proxyuser", null, false, "127.0.0.1;3128;proxyuser")]
        [InlineData("127.0.0.1", "3128", "proxyuser", "secret", true, "127.0.0.1;3128;proxyuser")]
        [InlineData("127.0.0.1", null, null, null, false, "")]
        public void ProxySettingsNeedServerPortAndAPasswordForAUser(string server, string port, string user, string password, bool expected, string expectedSettings)
        {
            if (server != null) Machine.SetRegistry(Constants.GeneralUserRegistry, Constants.ProxyAddress, server);
            if (port != null) Machine.SetRegistry(Constants.GeneralGroupRegistry, Constants.ProxyPort, port);
            if (user != null) Machine.SetRegistry(Constants.GeneralUserRegistry, Constants.ProxyUser, user);
            if (password != null) Machine.SetRegistry(Constants.GeneralUserRegistry, Constants.ProxyPassword, password);

            Assert.Equal(expected, Settings.GetProxySettings(out string settings, out SecureString secret));
            Assert.Equal(expectedSettings, settings);
            // The secret holds the password only on success; otherwise it is empty, but never
            // null, since its length is read.
            Assert.Equal(expected && password != null ? password.Length : 0, secret.Length);
        }
    }
}
