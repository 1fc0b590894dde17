// Stand-in for System.Windows.Application (PresentationFramework): the process's application
// object; Shutdown ends the process as closing the last window ends a WPF program.
namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        /// <summary>The application object of this process, null until one is made.</summary>
        public static Application Current { get; private set; }

        /// <summary>The application's resources (the window's "Language" texts).</summary>
        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public void Shutdown()
        {
            Environment.Exit(0);
        }
    }
}
