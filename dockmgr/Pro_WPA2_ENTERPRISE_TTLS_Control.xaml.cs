/*
 * Creates its content from XAML and, on mouse down of a handled element, hands keyboard focus to
 * that element if it is focusable.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger
{
    /// <summary>
    /// Pro_WPA2_ENTERPRISE_TTLS_Control.xaml 的交互逻辑
    /// </summary>
    public partial class Pro_WPA2_ENTERPRISE_TTLS_Control : UserControl
    {
        public Pro_WPA2_ENTERPRISE_TTLS_Control()
        {
            // Builds the markup-defined tree; named parts are null until this runs.
            InitializeComponent();
        }
        #region ComboBox Item MouseDown event, Because the mousedown event is blocked inside the combobox,Accelerated input event
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //谨慎对待，建议只使用 FrameworkElement 来访问。
            FrameworkElement fe = sender as FrameworkElement;
            // A non-FrameworkElement sender leaves fe null and this access throws, so only
            // FrameworkElements may raise this event here.
            if (fe.Focusable)
            {
                // The pressed element receives keyboard focus immediately on mouse down.
                fe.Focus();
            }
        }
        #endregion
    }
}
