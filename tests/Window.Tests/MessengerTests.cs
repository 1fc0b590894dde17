using System.Collections.Generic;
using DockManger.Data;
using DockManger.Mvvmlight;
using Xunit;

namespace Window.Tests
{
    public class MessengerTests
    {
        // The POPUP_WINDOW job: DockUpdateHelper sends the page message under UI_Page_Navigate and
        // the main window's registration turns it into the page to show.
        [Fact]
        public void PopupWindowMessage_ReachesNavigationRegistration()
        {
            var messenger = new Messenger();
            var shown = new List<PageEnumStatus>();
            messenger.Register(new MessageAction<DealMsgUIShowEnum>
            {
                Action = msg => shown.Add(PageNavigateMap.FromNavigateMessage(msg, true)),
                ActionObj = this
            }, DealMsgUIShowEnum.UI_Page_Navigate);

            messenger.Send(DealMsgUIShowEnum.UI_Navigate_To_Page_Network, DealMsgUIShowEnum.UI_Page_Navigate);

            Assert.Equal(PageEnumStatus.Provisioning, Assert.Single(shown));
        }

        // Tokens of different enum types may share a number (all of these are 1): each registration
        // only hears its own token, and only messages of the type it registered for.
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void Delivery_IsByTokenAndMessageType(int sentIndex)
        {
            object[] tokens = { MessengerKeyEnum.SHOW_MSG_INFO, DealMsgHandlerEnum.DOCK_UPDATEFIRMWARE,
                                DealMsgShowWindowHandleEnum.SHOWNORMAL, MsgToken.SHOW_NET_MSG_TOKEN };
            var messenger = new Messenger();
            var heard = new List<int>();
            var heardText = new List<string>();
            for (int i = 0; i < tokens.Length; i++)
            {
                int index = i;
                messenger.Register(new MessageAction<DealMsgUIShowEnum> { Action = msg => heard.Add(index) }, tokens[i]);
                messenger.Register(new MessageAction<string> { Action = msg => heardText.Add(msg) }, tokens[i]);
            }

            messenger.Send(DealMsgUIShowEnum.None, tokens[sentIndex]);

            Assert.Equal(sentIndex, Assert.Single(heard));
            Assert.Empty(heardText);
        }

        // DOCK_NOT_FOUND sends a typed null: it must still reach the dock registration.
        [Fact]
        public void NullMessage_IsDelivered()
        {
            var messenger = new Messenger();
            int calls = 0;
            messenger.Register(new MessageAction<List<string>> { Action = msg => { Assert.Null(msg); calls++; } },
                DealMsgUIShowEnum.UI_DockInfo_WhenChanged);

            messenger.Send<List<string>>(null, DealMsgUIShowEnum.UI_DockInfo_WhenChanged);

            Assert.Equal(1, calls);
        }
    }
}
