/*
 * Loads this control from XAML and gives keyboard focus to a pressed element, provided it is
 * focusable, through a single mouse-down handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger
{
    /// <summary>
    /// Pro_WPA2_ENTERPRISE_EAP_TLS_Control.xaml 的交互逻辑
    /// </summary>
    public partial class Pro_WPA2_ENTERPRISE_EAP_TLS_Control : UserControl
    {
        public Pro_WPA2_ENTERPRISE_EAP_TLS_Control()
        {
            // Builds the element tree declared in the markup; named elements exist only
            // afterwards.
            InitializeComponent();
        }
        #region ComboBox Item MouseDown event, Because the mousedown event is blocked inside the combobox,Accelerated input event
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //谨慎对待，建议只使用 FrameworkElement 来访问。
            FrameworkElement fe = sender as FrameworkElement;
            // Requires a FrameworkElement sender; with any other type fe is null and reading
            // Focusable throws.
            if (fe.Focusable)
            {
                // The element becomes the keyboard focus target as the mouse button goes down.
                fe.Focus();
            }
        }
        #endregion
    }
}
