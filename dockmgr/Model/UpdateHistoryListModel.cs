using System.Collections.ObjectModel;

namespace DockManger.Model
{
    /// <summary>
    /// The attached dock's firmware update history.
    /// </summary>
    internal class UpdateHistoryListModel
    {
        public ObservableCollection<UpdateHistoryDetails> UpdateHistorylist { get; set; } = new ObservableCollection<UpdateHistoryDetails>();
    }
}
