/*
 * Loads the control's XAML content and, when a mouse button goes down on an element routed to its
 * handler, gives that element keyboard focus if it can take it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger
{
    /// <summary>
    /// MSG_Configuration_File_Upload_Failed_Control.xaml 的交互逻辑
    /// </summary>
    public partial class MSG_Configuration_File_Upload_Failed_Control : UserControl
    {
        public MSG_Configuration_File_Upload_Failed_Control()
        {
            // Builds the element tree from the markup, so named parts exist only after this call.
            InitializeComponent();
        }

        #region ComboBox Item MouseDown event, Because the mousedown event is blocked inside the combobox,Accelerated input event
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //谨慎对待，建议只使用 FrameworkElement 来访问。
            FrameworkElement fe = sender as FrameworkElement;
            // The sender must be a FrameworkElement, since as gives null for other types and this
            // check would then throw.
            if (fe.Focusable)
            {
                fe.Focus();
            }
        }
        #endregion
    }
}
