/*
 * Builds the control from XAML and uses one mouse-down handler to give keyboard focus to the
 * pressed element when it can be focused.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger
{
    /// <summary>
    /// Pro_WPA2_OPEN_Control.xaml 的交互逻辑
    /// </summary>
    public partial class Pro_WPA2_OPEN_Control : UserControl
    {
        public Pro_WPA2_OPEN_Control()
        {
            // Named elements in the markup exist only after this call.
            InitializeComponent();
        }
        #region ComboBox Item MouseDown event, Because the mousedown event is blocked inside the combobox,Accelerated input event
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //谨慎对待，建议只使用 FrameworkElement 来访问。
            FrameworkElement fe = sender as FrameworkElement;
            // fe is null for senders that are not FrameworkElements, which makes this read throw.
            if (fe.Focusable)
            {
                // Focus moves to the element as the button goes down.
                fe.Focus();
            }
        }
        #endregion
    }
}
