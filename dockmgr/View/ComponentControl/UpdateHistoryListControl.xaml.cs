/*
 * Code-behind for the update history list control: the constructor loads its XAML, and a
 * mouse-down on an element moves keyboard focus to that element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls;

namespace DockManger.View.ComponentControl
{
    /// <summary>
    /// UpdateHistoryListControl.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateHistoryListControl : UserControl
    {
        public UpdateHistoryListControl()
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
            // Focus is requested only when Focusable is true; otherwise the click changes nothing
            // about focus.
            if (fe.Focusable)
            {
                fe.Focus();
            }
        }
        #endregion
    }
}
