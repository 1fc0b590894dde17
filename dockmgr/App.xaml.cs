using System.Windows;
using DockManger.DealHelper;

namespace DockManger
{
    /// <summary>
    /// The window's start: the language (the "Language" resource the views bind to), the main
    /// window with its pages, then the service's channel for the dock and provisioning messages.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            LanguageHelper.SetDefaultLanguage();
            LanguageHelper.GetLanguage();

            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            DockUpdateHelper.InitialDockChannel();
            new DockProvisioningHelper().RegisterChannel();
        }
    }
}
