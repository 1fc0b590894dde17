/*
 * The control builds its XAML content, and its one mouse-down handler focuses the pressed element
 * when that element is focusable.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger
{
    /// <summary>
    /// Pro_WPA2_ENTERPRISE_PEAP_Control.xaml 的交互逻辑
    /// </summary>
    public partial class Pro_WPA2_ENTERPRISE_PEAP_Control : UserControl
    {
        public Pro_WPA2_ENTERPRISE_PEAP_Control()
        {
            // Named elements from the markup can be used only after this has run.
            InitializeComponent();
        }
        #region ComboBox Item MouseDown event, Because the mousedown event is blocked inside the combobox,Accelerated input event
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //谨慎对待，建议只使用 FrameworkElement 来访问。
            FrameworkElement fe = sender as FrameworkElement;
            // Other sender types give null from the as cast, so Focusable would throw; elements
            // that cannot take focus are skipped.
            if (fe.Focusable)
            {
                // Focus is taken at mouse down rather than after a later event.
                fe.Focus();
            }
        }
        #endregion
    }
}
