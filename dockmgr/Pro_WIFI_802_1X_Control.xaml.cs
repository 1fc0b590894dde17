/*
 * Code-behind that builds the control from XAML and, on mouse down, focuses the pressed element
 * when that element is focusable.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger
{
    /// <summary>
    /// Pro_WIFI_802_1X_Control.xaml 的交互逻辑
    /// </summary>
    public partial class Pro_WIFI_802_1X_Control : UserControl
    {
        public Pro_WIFI_802_1X_Control()
        {
            // Creates the markup-defined tree; nothing named in the XAML can be used before this.
            InitializeComponent();
        }
        #region ComboBox Item MouseDown event, Because the mousedown event is blocked inside the combobox,Accelerated input event
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //谨慎对待，建议只使用 FrameworkElement 来访问。
            FrameworkElement fe = sender as FrameworkElement;
            // A sender of any other type than FrameworkElement makes fe null, so this line would
            // throw.
            if (fe.Focusable)
            {
                // The element takes keyboard focus as soon as the button goes down.
                fe.Focus();
            }
        }
        #endregion
    }
}
