using DockManger.Data;

namespace DockManger.Model
{
    /// <summary>
    /// The window's own version against the newest one published, for the About page.
    /// </summary>
    internal class SoftwareVersionModel : ModelBase
    {
        public object Parent { get; set; }
        public string CurrentVersion { get; set; } = "--";
        public string NewestVersion { get; set; } = "--";
        public string ReleaseDate { get; set; } = "--";
        public string DownloadUrl { get; set; }
        public bool UpdateEnabled { get; set; }
        public SOFTWARESTATUS SoftwareStatus { get; set; }

        /// <summary>
        /// Shows the values set since the last refresh.
        /// </summary>
        public void RefreshData()
        {
            OnPropertyChanged(string.Empty);
        }
    }
}
