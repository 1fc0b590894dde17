namespace DockManger.Model
{
    /// <summary>
    /// One firmware update of a dock, as the update history shows it.
    /// </summary>
    public class UpdateHistoryDetails
    {
        public string OldVersion { get; set; }
        public string UpdatedVersion { get; set; }
        public string Status { get; set; }
        public string DeviceModel { get; set; }
        public string ErrorCode { get; set; }
        public string DateUpdated { get; set; }
        public string SerialNumber { get; set; }
    }
}
