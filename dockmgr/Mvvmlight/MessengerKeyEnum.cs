namespace DockManger.Mvvmlight
{
    /// <summary>
    /// Messenger tokens of the pages and the main window.
    /// </summary>
    public enum MessengerKeyEnum
    {
        /// <summary>
        /// Show the current page's message box for the DealMsgUIShowEnum sent; None hides it.
        /// </summary>
        SHOW_MSG_INFO = 1,
        /// <summary>
        /// The software update's next state for the About page.
        /// </summary>
        SOFTWARE_UPDATE_MSG = 2,
        /// <summary>
        /// Whether a newer software version can be installed.
        /// </summary>
        SET_UPDATE_CHECKBOX_STATUS = 3,
    }
}
