namespace DockManger.DealHelper
{
    /// <summary>
    /// The update history part of the firmware page.
    /// </summary>
    internal static class UpdatesHistoryPageController
    {
        /// <summary>
        /// Whether the attached dock has any firmware update on record.
        /// </summary>
        public static bool CheckIfUpdatesHistoryNotEmpty()
        {
            return DockUpdateHelper.GetUpdateHistoryListModelFromXml().UpdateHistorylist.Count > 0;
        }
    }
}
