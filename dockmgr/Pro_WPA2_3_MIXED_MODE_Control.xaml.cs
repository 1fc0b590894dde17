/*
 * Builds its content from XAML and keeps one mouse-down handler that gives keyboard focus to the
 * pressed element whenever that element allows focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger
{
    /// <summary>
    /// Pro_WPA2_3_MIXED_MODE_Control.xaml 的交互逻辑
    /// </summary>
    public partial class Pro_WPA2_3_MIXED_MODE_Control : UserControl
    {
        public Pro_WPA2_3_MIXED_MODE_Control()
        {
            // Named parts declared in the markup are created only by this call.
            InitializeComponent();
        }
        #region ComboBox Item MouseDown event, Because the mousedown event is blocked inside the combobox,Accelerated input event
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //谨慎对待，建议只使用 FrameworkElement 来访问。
            FrameworkElement fe = sender as FrameworkElement;
            // Non-focusable elements are left alone; a sender that is not a FrameworkElement
            // leaves fe null and throws here.
            if (fe.Focusable)
            {
                // Keyboard focus moves to the element at mouse-down time.
                fe.Focus();
            }
        }
        #endregion
    }
}
