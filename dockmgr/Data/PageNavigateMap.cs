namespace DockManger.Data
{
    /// <summary>
    /// Which page the frame shows. The firmware page has two faces: No_Device_Connected while no
    /// dock is attached, Firmware_Update while one is.
    /// </summary>
    internal static class PageNavigateMap
    {
        /// <summary>
        /// The page to show for the wanted one, given whether a dock is attached.
        /// </summary>
        public static PageEnumStatus ForDock(PageEnumStatus page, bool dockAttached)
        {
            if (page == PageEnumStatus.No_Device_Connected || page == PageEnumStatus.Firmware_Update)
            {
                return dockAttached ? PageEnumStatus.Firmware_Update : PageEnumStatus.No_Device_Connected;
            }
            return page;
        }

        /// <summary>
        /// The page a UI_Navigate_To_Page_* message (the service's POPUP_WINDOW) asks for; any
        /// other message means the firmware page, as POPUP_WINDOW's own default does.
        /// </summary>
        public static PageEnumStatus FromNavigateMessage(DealMsgUIShowEnum msg, bool dockAttached)
        {
            PageEnumStatus page;
            switch (msg)
            {
                case DealMsgUIShowEnum.UI_Navigate_To_Page_Network:
                    page = PageEnumStatus.Provisioning;
                    break;
                case DealMsgUIShowEnum.UI_Navigate_To_Page_About:
                    page = PageEnumStatus.About;
                    break;
                default:
                    page = PageEnumStatus.Firmware_Update;
                    break;
            }
            return ForDock(page, dockAttached);
        }
    }
}
