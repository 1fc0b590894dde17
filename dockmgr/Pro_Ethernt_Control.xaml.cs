/*
 * Loads its XAML content and moves keyboard focus to a focusable element on mouse down, through
 * the only handler in this code-behind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger
{
    /// <summary>
    /// Interaction logic for Pro_Ethernt_Control.xaml
    /// </summary>
    public partial class Pro_Ethernt_Control : UserControl
    {
        public Pro_Ethernt_Control()
        {
            // Named elements from the markup are available only after this call.
            InitializeComponent();
        }

        #region ComboBox Item MouseDown event, Because the mousedown event is blocked inside the combobox,Accelerated input event
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //谨慎对待，建议只使用 FrameworkElement 来访问。
            FrameworkElement fe = sender as FrameworkElement;
            // The sender must be a FrameworkElement, or fe is null and reading Focusable throws.
            if (fe.Focusable)
            {
                // Focus is set on mouse down, before any click or selection logic of the element
                // runs.
                fe.Focus();
            }
        }
        #endregion
    }
}
