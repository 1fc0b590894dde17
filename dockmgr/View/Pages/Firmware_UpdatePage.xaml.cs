/*
 * Code-behind for the firmware update page: it loads its XAML and gives keyboard focus to an
 * element when it is clicked.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger.View.Pages
{
    /// <summary>
    /// Firmware_UpdatePage.xaml 的交互逻辑
    /// </summary>
    public partial class Firmware_UpdatePage : Page
    {
        public Firmware_UpdatePage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Focus moves only when the clicked element is focusable.
        /// </summary>
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe.Focusable)
            {
                fe.Focus();
            }
        }
    }
}
