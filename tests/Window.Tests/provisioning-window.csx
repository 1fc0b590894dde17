// The window's provisioning job, run through dockmgr.exe's own classes (Mono has no WPF: this stands
// for the page's buttons and prints what the page would show): the start (language, channel, the
// provisioning handler), Generate Config File (STEP=generate, the form's settings in SETTINGS),
// Add Config File, Configure (231) and, with STEP=cancel, Cancel (232). CONFIG is the config file,
// WINDOW_DIR the folder with dockmgr.exe and the WPF stand-in (README, the window's provisioning).
using System.IO; using System.Reflection; using System.Threading; using System.Windows.Input;
static class Run {
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    static Assembly win;
    static Type T(string n) { return win.GetType(n, true); }
    static object Call(object o, string m, params object[] a) { return (o as Type ?? o.GetType()).GetMethod(m, All).Invoke(o is Type ? null : o, a); }
    static object Get(object o, string p) { return o.GetType().GetProperty(p, All).GetValue(o); }
    public static void Go() {
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) => { var n = new AssemblyName(e.Name).Name; return n == "PresentationCore" || n == "PresentationFramework" ? Assembly.LoadFrom(Path.Combine(Environment.GetEnvironmentVariable("WINDOW_DIR"), "Stubs.Wpf.dll")) : null; };
        win = Assembly.LoadFrom(Path.Combine(Environment.GetEnvironmentVariable("WINDOW_DIR"), "dockmgr.exe"));
        var helper = T("DockManger.DealHelper.DockProvisioningHelper");
        string step = Environment.GetEnvironmentVariable("STEP"), file = Environment.GetEnvironmentVariable("CONFIG");

        // App.OnStartup: the language, the pages (here the provisioning page), the channel and the provisioning handler.
        Activator.CreateInstance(Type.GetType("System.Windows.Application, PresentationFramework"));
        Call(T("DockManger.DealHelper.LanguageHelper"), "SetDefaultLanguage");
        Call(T("DockManger.DealHelper.LanguageHelper"), "GetLanguage");
        var page = Activator.CreateInstance(T("DockManger.ViewModel.ProvisioningPageViewModel"), true);
        ((System.ComponentModel.INotifyPropertyChanged)page).PropertyChanged += (s, e) => {
            if (e.PropertyName != "NetworkConfig" && e.PropertyName != "NetworkType" && e.PropertyName != "DockInfoModel") Console.WriteLine("page " + e.PropertyName + ": " + Get(page, e.PropertyName)); };
        // MainWindowViewModel's part: the dock the service reports goes to the page (FreshOldDockData -> RefreshOldData).
        var dockType = Type.GetType("DockManager.Dock.DockDetection+DockDeviceInDockDetection, dockmgr.svc", true);
        var action = Activator.CreateInstance(T("DockManger.Mvvmlight.MessageAction`1").MakeGenericType(dockType));
        var actionProperty = action.GetType().GetProperty("Action");
        actionProperty.SetValue(action, Delegate.CreateDelegate(actionProperty.PropertyType, page, "RefreshOldData"));
        var messenger = T("DockManger.Mvvmlight.Messenger").GetProperty("Default").GetValue(null);
        messenger.GetType().GetMethod("Register").MakeGenericMethod(dockType).Invoke(messenger, new object[] { action, Enum.Parse(T("DockManger.Data.DealMsgUIShowEnum"), "UI_DockInfo_WhenChanged") });
        Call(T("DockManger.DealHelper.DockUpdateHelper"), "InitialDockChannel");
        Call(Activator.CreateInstance(helper, true), "RegisterChannel");

        if (step == "generate") {
            // The form: the type and its settings typed in, then Generate Config File.
            var config = Get(Get(page, "NetworkConfig"), "NetConfig");
            foreach (var kv in Environment.GetEnvironmentVariable("SETTINGS").Split(';')) {
                var p = config.GetType().GetProperty(kv.Split('=')[0]);
                p.SetValue(config, p.PropertyType == typeof(int) ? (object)int.Parse(kv.Split('=')[1]) : kv.Split('=')[1]);
            }
            Call(page, "GenerateConfigFile", file);
            Console.WriteLine(File.ReadAllText(file));
            return;
        }
        // Add Config File, then Configure (with STEP=cancel, Cancel 4 s into it).
        Call(page, "AddConfigFile", file);
        if (Get(page, "UploadFailedVisibility").ToString() == "Visible") return;
        Console.WriteLine("network type " + Get(page, "NetworkType") + "; settings for 231: " + Call(helper, "GetProvisionParameters", Get(Get(page, "NetworkConfig"), "NetConfig")));
        ((ICommand)Get(page, "ConfigureCommand")).Execute(null);
        if (step == "cancel") { Thread.Sleep(4000); Console.WriteLine("Cancel"); ((ICommand)Get(page, "CancelProvisioningCommand")).Execute(null); }
        Thread.Sleep(int.Parse(Environment.GetEnvironmentVariable("WAIT") ?? "15000"));
    }
}
Run.Go();
