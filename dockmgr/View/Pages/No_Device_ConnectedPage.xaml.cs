/*
 * Code-behind for the page shown with no device connected: it loads its XAML and moves keyboard
 * focus to a clicked element.
 */
using DockManger.Data;
using DockManger.Mvvmlight;
using DockManger.ViewModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockManger.View.Pages
{
    /// <summary>
    /// No_Device_ConnectedPage.xaml 的交互逻辑
    /// </summary>
    public partial class No_Device_ConnectedPage : Page
    {
        public No_Device_ConnectedPage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Clicking a focusable element focuses it, so keyboard input goes there; elements that
        /// cannot take focus are left alone.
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
