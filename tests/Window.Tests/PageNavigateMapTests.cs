/*
 * Checks that PageNavigateMap picks the window page from a navigate message and from whether a
 * dock is attached. Both mappings send the firmware page to its no-device face when no dock is
 * present.
 */
using DockManger.Data;
using Xunit;

namespace Window.Tests
{
    public class PageNavigateMapTests
    {
        // The service's POPUP_WINDOW pages; the firmware page shows its no-device face without a dock.
        [Theory]
        [InlineData(DealMsgUIShowEnum.UI_Navigate_To_Page_FW, true, PageEnumStatus.Firmware_Update)]
        [InlineData(DealMsgUIShowEnum.UI_Navigate_To_Page_FW, false, PageEnumStatus.No_Device_Connected)]
        [InlineData(DealMsgUIShowEnum.UI_Navigate_To_Page_Network, false, PageEnumStatus.Provisioning)]
        [InlineData(DealMsgUIShowEnum.UI_Navigate_To_Page_About, true, PageEnumStatus.About)]
        [InlineData(DealMsgUIShowEnum.None, true, PageEnumStatus.Firmware_Update)]
        public void FromNavigateMessage(DealMsgUIShowEnum msg, bool dockAttached, PageEnumStatus expected)
        {
            // In the InlineData rows, None with a dock attached falls back to Firmware_Update.
            Assert.Equal(expected, PageNavigateMap.FromNavigateMessage(msg, dockAttached));
        }

        // A dock arriving or leaving switches only between the firmware page's two faces.
        [Theory]
        [InlineData(PageEnumStatus.No_Device_Connected, true, PageEnumStatus.Firmware_Update)]
        [InlineData(PageEnumStatus.Firmware_Update, false, PageEnumStatus.No_Device_Connected)]
        [InlineData(PageEnumStatus.Provisioning, false, PageEnumStatus.Provisioning)]
        [InlineData(PageEnumStatus.About, true, PageEnumStatus.About)]
        public void ForDock(PageEnumStatus page, bool dockAttached, PageEnumStatus expected)
        {
            // In the InlineData rows, Provisioning and About stay unchanged whether a dock is
            // attached or not.
            Assert.Equal(expected, PageNavigateMap.ForDock(page, dockAttached));
        }
    }
}
