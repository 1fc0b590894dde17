using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
    /// <summary>The service's firmware messages as the window's DockUpdateHelper turns them into page messages.</summary>
    public class ServiceChannelTests
    {
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        public ServiceChannelTests()
        {
            WpfStandIn.Use();
        }

        private BlockingCollection<DealMsgUIShowEnum> Listen(object token)
        {
            var heard = new BlockingCollection<DealMsgUIShowEnum>();
            Messenger.Default.Register(new MessageAction<DealMsgUIShowEnum> { Action = heard.Add, ActionObj = this }, token);
            return heard;
        }

        // The service's "no newer firmware" (CMD_FirmwareState "1", as DockDetection sends it) goes
        // through the channel file to a second MemoryMappedFileHelper, the window's handler and the
        // firmware page, which shows its box. Both ends open the file as two processes do (a private
        // file, not the machine's channel, so a running service is not heard).
        [Fact]
        public void ServiceFirmwareState_CrossesTheChannelToTheFirmwarePage()
        {
            string file = Path.Combine(Path.GetTempPath(), "dockmgr-" + Guid.NewGuid().ToString("N") + ".channel");
            var service = new MemoryMappedFileHelper(file);
            var window = new MemoryMappedFileHelper(file);
            new FirmwareUpdatePageViewModel();
            var boxes = Listen(MessengerKeyEnum.SHOW_MSG_INFO);
            var started = new ManualResetEventSlim();
            window.ServiceMessageArrivedEvent += (MemoryMappedFileHelper.ServiceCommandEventHandler)Delegate.CreateDelegate(
                typeof(MemoryMappedFileHelper.ServiceCommandEventHandler), typeof(DockUpdateHelper).GetMethod("ServiceCommandHandler", Private));
            window.ServiceStartEvent = (sender, e) => started.Set();

            service.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, 1, "0"); // before the window listens: not delivered
            Task.Factory.StartNew(window.StartReceivingData, TaskCreationOptions.LongRunning);
            Assert.True(started.Wait(5000));
            service.SendData((int)MemoryMappedFileHelper.COMMAND_CODE.CMD_FirmwareState, 1, "1");

            DealMsgUIShowEnum box;
            while (boxes.TryTake(out box, 5000) && box != DealMsgUIShowEnum.Firmware_No_Need_Update)
            {
                // another page's box, from a test running beside this one
            }
            Assert.Equal(DealMsgUIShowEnum.Firmware_No_Need_Update, box);
            File.Delete(file);
        }

        // ProcessFirmwareUpdateStatus: what the firmware page hears for each status of the service,
        // and the state of the update started from the page (none started: failures are not shown).
        [Theory]
        [InlineData("0", true, true, null, FIRMWAREUPDATESTATUS.NONE)]
        [InlineData("1", true, true, DealMsgUIShowEnum.Firmware_No_Need_Update, FIRMWAREUPDATESTATUS.NONE)]
        [InlineData("3", true, false, DealMsgUIShowEnum.Firmware_Update_Failed, FIRMWAREUPDATESTATUS.UPDATE_FAILED)]
        [InlineData("4", true, false, DealMsgUIShowEnum.Firmware_Update_Failed, FIRMWAREUPDATESTATUS.UPDATE_FAILED)]
        [InlineData("5", true, false, DealMsgUIShowEnum.Firmware_Update_Failed, FIRMWAREUPDATESTATUS.UPDATE_FAILED)]
        [InlineData("6", true, false, DealMsgUIShowEnum.Firmware_Updated_Successfully, FIRMWAREUPDATESTATUS.UPDATE_SUCESS)]
        [InlineData("7", true, false, null, FIRMWAREUPDATESTATUS.NONE)]
        [InlineData("8", true, false, DealMsgUIShowEnum.Firmware_Update_Failed_Battery_Less, FIRMWAREUPDATESTATUS.UPDATE_FAILED)]
        [InlineData("100", true, false, DealMsgUIShowEnum.Firmware_Update_Failed_Battery_Less, FIRMWAREUPDATESTATUS.UPDATE_FAILED)]
        [InlineData("4", false, false, null, null)]
        [InlineData("6", false, false, null, null)]
        public void FirmwareUpdateStatus_MapsToThePageMessage(string status, bool updateStarted, bool hidesButton, DealMsgUIShowEnum? shown, object state)
        {
            var update = updateStarted ? new UpdateFirmWareTypeBase() : null;
            typeof(DockUpdateHelper).GetField("_updateFirmWareType", Private).SetValue(null, update);
            var heard = Listen(DealMsgUIShowEnum.UI_Navigate_To_Page_Device_Connected);
            var hidden = Listen(DealMsgUIShowEnum.UI_HIDE_SHOWBUTTON);

            typeof(DockUpdateHelper).GetMethod("ProcessFirmwareUpdateStatus", Private).Invoke(null, new object[] { status });

            Assert.Equal(shown == null ? new DealMsgUIShowEnum[0] : new[] { shown.Value }, heard.ToArray());
            Assert.Equal(hidesButton, hidden.Count == 1);
            Assert.Equal(state, (object)update?.FirmwareUpdateStatus);
        }
    }
}
