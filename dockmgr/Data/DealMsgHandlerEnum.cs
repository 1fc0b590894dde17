namespace DockManger.Data
{
    /// <summary>
    /// Messenger tokens for jobs the service asks the window to start.
    /// </summary>
    public enum DealMsgHandlerEnum
    {
        /// <summary>
        /// The service offers a firmware update for the attached dock.
        /// </summary>
        DOCK_UPDATEFIRMWARE = 1,
    }

    /// <summary>
    /// Messenger tokens for how the main window is to be shown.
    /// </summary>
    public enum DealMsgShowWindowHandleEnum
    {
        /// <summary>
        /// Restore the window and bring it to the front.
        /// </summary>
        SHOWNORMAL = 1,
    }
}
