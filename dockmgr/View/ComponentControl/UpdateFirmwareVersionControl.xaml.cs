/*
 * Code-behind for the firmware version control: InitializeComponent loads the XAML-defined element
 * tree, and a mouse-down handler gives keyboard focus to whichever element was clicked, if that
 * element can accept focus.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls;

namespace DockManger.View.ComponentControl
{
    /// <summary>
    /// UpdateFirmwareVersionControl.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateFirmwareVersionControl : UserControl
    {
        public UpdateFirmwareVersionControl()
        {
            InitializeComponent();
        }
        #region =====列表Item鼠标事件点击UserControl===========
        /// <summary>
        /// 鼠标点击 获取焦点事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            // Senders that are not focusable are skipped, so clicking them does not pull focus
            // away from the current element.
            if (fe.Focusable)
            {
                fe.Focus();
            }
        }
        #endregion
    }
}
