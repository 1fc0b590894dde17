namespace DockManger.Mvvmlight
{
    /// <summary>
    /// Messenger tokens of the provisioning job.
    /// </summary>
    public enum MsgToken
    {
        SHOW_NET_MSG_TOKEN = 1,
        PROVISIONING_STATUS_TOKEN = 2,
        SLIENT_PROVISIONING_TOKEN = 3,
        CLOSE_NET_WINDOW_TOKEN = 4,
        PROVISIONING_STATUS_TOKEN_TOPROXY = 5,
        CANCEL_PROVISIONING_TOKEN = 6,
        UPDATE_PROGRESS_STATUS_TOKEN_TOPROXY = 7,
    }
}
