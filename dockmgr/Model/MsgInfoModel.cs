using System.Windows;
using DockManger.Data;

namespace DockManger.Model
{
    /// <summary>
    /// One message box of a page: its key, icon and brush (looked up by resource key in the theme
    /// dictionary in use, so a theme change shows the new ones after RefreshUI), texts and height.
    /// </summary>
    internal class MsgInfoModel : ModelBase
    {
        private readonly string iconKey;
        private readonly string brushKey;

        public MsgInfoModel(DealMsgUIShowEnum msgKey, string iconKey, string brushKey, MsgInfoBase msgInfo, int height)
        {
            MsgKey = msgKey;
            this.iconKey = iconKey;
            this.brushKey = brushKey;
            MsgInfo = msgInfo;
            Height = height;
        }

        public DealMsgUIShowEnum MsgKey { get; }
        public MsgInfoBase MsgInfo { get; }
        public int Height { get; }
        public object Icon => Application.Current?.TryFindResource(iconKey);
        public object Brush => Application.Current?.TryFindResource(brushKey);
    }
}
