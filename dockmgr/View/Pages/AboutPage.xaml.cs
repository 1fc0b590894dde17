/*
 * Code-behind for the About page; it only loads the page's XAML and holds no logic of its own.
 */
using DockManger.Data;
using DockManger.Mvvmlight;
using DockManger.ViewModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace DockManger.View.Pages
{
    /// <summary>
    /// AboutPage.xaml 的交互逻辑
    /// </summary>
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
        }
    }
}
