/*
 * Drives ProvisioningPageViewModel and DockProvisioningHelper through four paths: writing a
 * network config file and reading it back, turning a NetConfig into the "-Key value" argument
 * string for the service, mapping service messages sent over a channel file into page state, and
 * mapping the dock's reported provisioning status. Each test builds new page objects. The
 * constructor sets the default UI language first because some expected results are message texts.
 * Private members of DockProvisioningHelper are reached by reflection, and its static flag is
 * reset after use because every test shares it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DockManger.Data;
using DockManger.DealHelper;
using DockManger.Mvvmlight;
using DockManger.ViewModel;
using Xunit;

namespace Window.Tests
{
    /// <summary>The provisioning page: its config file, the settings it hands the service, and the service's provisioning messages.</summary>
    public class ProvisioningTests
    {
        public ProvisioningTests()
        {
            WpfStandIn.Use();
            // Both calls run in this order: the first chooses the language, and the second applies
            // it as the thread's UI language.
            LanguageHelper.SetDefaultLanguage();
            LanguageHelper.ReSetUserDefaultUILanguage();
        }

        /// <summary>
        /// Returns a unique temp .json path; null content leaves no file, so a missing file can be
        /// tested, while "" creates an empty one.
        /// </summary>
        private static string TempFile(string content)
        {
            string file = Path.Combine(Path.GetTempPath(), "dockmgr-" + Guid.NewGuid().ToString("N") + ".json");
            if (content != null)
            {
                File.WriteAllText(file, content);
            }
            return file;
        }

        // Generate Config File writes the forms' settings; Add Config File on another page reads them
        // back, and Configure would hand the service the same "-Key value" settings.
        [Fact]
        public void GeneratedConfigFile_IsReadBackForConfigure()
        {
            var page = new ProvisioningPageViewModel();
            // The expected string shows this type handed on as "2", with the token, SSID and three
            // certificate paths; no key password is set, so it appears as an empty quoted value.
            page.NetworkType = INTERNET_CONNECT_TYPE.WPA2_ENTERPRISE_EAP_TLS;
            var config = page.NetworkConfig.NetConfig;
            config.ssid = "Corp 8021X";
            config.tokenFile = "/tmp/token.json";
            config.rootCa = "/tmp/root.pem";
            config.clientCa = "/tmp/client.pem";
            config.clientCaKey = "/tmp/client.key";
            // Only the path is made here; GenerateConfigFile creates the file.
            string file = TempFile(null);

            page.GenerateConfigFile(file);
            // A second page reads the file, so nothing can carry over from the first page's
            // objects.
            var other = new ProvisioningPageViewModel();
            other.AddConfigFile(file);
            File.Delete(file);

            Assert.Equal(DealMsgUIShowEnum.Configuration_File_Generated_Successfully, page.DealMsg);
            Assert.Equal(INTERNET_CONNECT_TYPE.WPA2_ENTERPRISE_EAP_TLS, other.NetworkType);
            // Key order is fixed: the token and type come first, then that type's own keys, and
            // values are quoted even when empty.
            Assert.Equal("-ProvisionToken \"/tmp/token.json\" -NetworkType \"2\" -ssid \"Corp 8021X\" -RootCA \"/tmp/root.pem\" -ClientCA \"/tmp/client.pem\" -ClientKey \"/tmp/client.key\" -ClientKeyPassword \"\"",
                DockProvisioningHelper.GetProvisionParameters(other.NetworkConfig.NetConfig));
        }

        // A config file that is missing, empty or not a network configuration is refused with the
        // upload-failed box, and the settings on the page stay.
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("{\"type\":\"LAN\"}")]
        [InlineData("ssid=Office")]
        public void WrongConfigFile_IsRefused(string content)
        {
            var page = new ProvisioningPageViewModel();
            var before = page.NetworkConfig;
            string file = TempFile(content);

            page.AddConfigFile(file);
            File.Delete(file);

            Assert.Equal(System.Windows.Visibility.Visible, page.UploadFailedVisibility);
            Assert.Equal(DealMsgUIShowEnum.Configuration_File_Upload_Failed, page.DealMsg);
            // Assert.Same checks that the NetworkConfig object itself is kept, so a refused file
            // must not replace it even with equal values.
            Assert.Same(before, page.NetworkConfig);
        }

        // The keys each network type hands the service are the ones its Provision reads for that type.
        [Theory]
        [InlineData(0, "-ssid \"Guest\"")]                                             // WPA2_OPEN
        [InlineData(6, "-ssid \"Guest\" -password \"pw\"")]                            // WPA3_PERSONAL
        [InlineData(9, "-ssid \"Guest\" -EAPUserIdentity \"me\" -EAPUserPassword \"upw\"")] // WPA3_ENTERPRISE_ONLY_TTLS
        [InlineData(11, "")]                                                             // LAN
        public void ProvisionParameters_HoldTheTypesKeys(int type, string settings)
        {
            // One config carries every field, and only the keys the type uses may appear; for
            // example, type 6 gives -ProvisionToken "t.json" -NetworkType "6" -ssid "Guest"
            // -password "pw".
            var config = new NetConfig { type = type, tokenFile = "t.json", ssid = "Guest", password = "pw", userName = "me", userPassword = "upw" };

            // For type 11 the settings part is empty, and TrimEnd drops the trailing space left
            // after the type value.
            Assert.Equal(("-ProvisionToken \"t.json\" -NetworkType \"" + type + "\" " + settings).TrimEnd(), DockProvisioningHelper.GetProvisionParameters(config));
        }

        // The service's provisioning messages (115 from the window's 231, 116 automatic) through the
        // channel file and DockProvisioningHelper's handler to the page's progress, state, message
        // and box. A private channel file, so that a running service is not heard.
        [Theory]
        [InlineData(115, "0x11 0x00 0x00 0x00", "Progress", PROVISIONING_PROGRESS_STATUS.Receiving_Network_Information)]
        [InlineData(116, "0x12 0x00 0x00 0x00", "Status", PROVISIONINGSTATUS.PROVISIONING)]
        [InlineData(116, "0x03 0x00 0x00 0x00", "Progress", PROVISIONING_PROGRESS_STATUS.Connecting_To_Cloud)]
        [InlineData(115, "0x03 0x01 0x01 0x90", "Progress", PROVISIONING_PROGRESS_STATUS.Provisioning_Token_Expired)]
        [InlineData(115, "5 0", "Status", PROVISIONINGSTATUS.PROVISIONED)]
        [InlineData(115, "0x01 0x01 0x02 0x00", "Message", "\"Internet Connecting-Fail by Wi-Fi password or CA fail.\"")]
        [InlineData(115, "5 1 -48", "Message", "\"provisioning failed!\" error code:5 1 -48")]
        [InlineData(115, "6 1", "Message", "Not enable auto provisioning, parameters are needed!")]
        [InlineData(116, "5 3 1", "Box", DealMsgUIShowEnum.Network_Configuration_Failed_Slient)]
        [InlineData(115, "3 1", "Box", DealMsgUIShowEnum.Cancel_Provision_Failed)]
        [InlineData(115, "3 0", "Status", PROVISIONINGSTATUS.PROVISIONED)]
        public void ServiceMessage_ReachesThePage(int code, string message, string shown, object expected)
        {
            var page = new ProvisioningPageViewModel();
            // The page first takes a dock reported PROVISIONED, and its state is then set to NONE,
            // so a Status result of PROVISIONED can only come from the message.
            page.RefreshOldData(new DockDeviceInDockDetection { provisioningStatus = "PROVISIONED" });
            page.ProvisioningStatus = PROVISIONINGSTATUS.NONE;
            // A GUID-named channel file lets both ends open the same file without sharing another
            // process's channel.
            string file = Path.Combine(Path.GetTempPath(), "dockmgr-" + Guid.NewGuid().ToString("N") + ".channel");
            var service = new MemoryMappedFileHelper(file);
            var window = new MemoryMappedFileHelper(file);
            var started = new ManualResetEventSlim();
            // The handler is private and static; CreateDelegate binds it to the event's delegate
            // type, which needs a matching signature.
            window.ServiceMessageArrivedEvent += (MemoryMappedFileHelper.ServiceCommandEventHandler)Delegate.CreateDelegate(typeof(MemoryMappedFileHelper.ServiceCommandEventHandler),
                typeof(DockProvisioningHelper).GetMethod("ServiceCommandHandler", BindingFlags.NonPublic | BindingFlags.Static));
            window.ServiceStartEvent = (sender, e) => started.Set();
            // This message goes out before the receiver runs; the real one is sent only after the
            // start event shows the receiver is ready.
            service.SendData(code, 0, "");
            Task.Factory.StartNew(window.StartReceivingData, TaskCreationOptions.LongRunning);
            Assert.True(started.Wait(5000));

            // The length is the text's character count, for example 7 for "5 1 -48".
            service.SendData(code, message.Length, message);

            // Reads the page property the row names: ProgressStatus, ProvisioningStatus or
            // NetMessage, and DealMsg for "Box".
            Func<object> seen = () => shown == "Progress" ? page.ProgressStatus : shown == "Status" ? page.ProvisioningStatus
                : shown == "Message" ? page.NetMessage : (object)page.DealMsg;
            // Polls up to 50 × 100 ms = 5 s, because delivery happens on the receiver's task.
            for (int i = 0; i < 50 && !expected.Equals(seen()); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(expected, seen());
            if (shown == "Box")
            {
                // The main window shows this page's box, though the firmware page holds one of its own.
                var firmware = new FirmwareUpdatePageViewModel();
                // A firmware failure sent to the firmware page means both pages hold a box, and
                // WithMessage must still pick this page for the expected message.
                Messenger.Default.Send(DealMsgUIShowEnum.Firmware_Update_Failed, DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
                Assert.Same(page, PageBaseViewModel.WithMessage(new PageBaseViewModel[] { firmware, page }, (DealMsgUIShowEnum)expected));
            }
            File.Delete(file);
        }

        // A failure the service reports for the window's 231 ends the window's attempt, so Cancel sends no 232.
        [Theory]
        [InlineData("5 1 -48")]
        [InlineData("5 3 1")]
        public void ServiceFailure_EndsTheWindowsAttempt(string message)
        {
            // The flag is static and shared by every test, so it is set true to stand for the
            // window's own attempt and reset before the assert can throw.
            var flag = typeof(DockProvisioningHelper).GetField("_isProvisioning", BindingFlags.NonPublic | BindingFlags.Static);
            flag.SetValue(null, true);

            // Called directly with code 115, the reply to the window's 231, and a null sender.
            typeof(DockProvisioningHelper).GetMethod("ServiceCommandHandler", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, new MemoryMappedFileHelper.ServiceCommandEventArgs { code = 115, message = message } });
            // Polls for up to 5 s, since the state may be cleared after the handler returns.
            for (int i = 0; i < 50 && DockProvisioningHelper.GetProvisioningState(); i++)
            {
                Thread.Sleep(100);
            }
            bool active = DockProvisioningHelper.GetProvisioningState();
            flag.SetValue(null, false);
            Assert.False(active);
        }

        // The dock's provisioningStatus as the service names it (its ProvisioningStatus) to the page's state.
        [Theory]
        [InlineData("NONE", PROVISIONINGSTATUS.NOT_PROVISIONED)]
        [InlineData("NOTINIT", PROVISIONINGSTATUS.NOT_PROVISIONED)]
        [InlineData("PROVISIONING", PROVISIONINGSTATUS.PROVISIONING)]
        [InlineData("CONNECTED", PROVISIONINGSTATUS.REGISTERED_SUCCESS)]
        [InlineData("DISCONNECTED", PROVISIONINGSTATUS.NETWORK_DISCONNECTED)]
        [InlineData("PROVISIONED", PROVISIONINGSTATUS.PROVISIONED)]
        public void DockProvisioningStatus_IsThePagesState(string reported, PROVISIONINGSTATUS expected)
        {
            var page = new ProvisioningPageViewModel();

            // NONE and NOTINIT both map to NOT_PROVISIONED, and CONNECTED maps to
            // REGISTERED_SUCCESS rather than to a state of the same name.
            page.RefreshOldData(new DockDeviceInDockDetection { provisioningStatus = reported });

            Assert.Equal(expected, page.ProvisioningStatus);
        }
    }
}
