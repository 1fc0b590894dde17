using System.Windows;
using DockManger.ViewModel;

namespace DockManger
{
    /// <summary>
    /// The main window: the left menu and the frame that shows the pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            MainNavigateController.Instance.SetFrame(frame);
        }
    }
}
