/*
 * Holds one message box's texts; both buttons start collapsed, so a button shows only once its
 * visibility is set to Visible.
 */
using System.Windows;

namespace DockManger.Model
{
    /// <summary>
    /// Texts and buttons of one message box.
    /// </summary>
    internal class MsgInfoBase
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string Cancel { get; set; }
        public string OK { get; set; }
        public Visibility CancelVisibility { get; set; } = Visibility.Collapsed;
        public Visibility OKVisibility { get; set; } = Visibility.Collapsed;
    }
}
