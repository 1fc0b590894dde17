// Test service named dockmgr.svc.exe (or the first argument): prints each call it receives.
using System;
using System.ServiceProcess;

internal class RecordingService : ServiceBase
{
    protected override void OnStart(string[] args) => Console.WriteLine("OnStart");
    protected override void OnStop() => Console.WriteLine("OnStop");
    protected override void OnCustomCommand(int command) => Console.WriteLine($"OnCustomCommand({command})");

    private static void Main(string[] args)
    {
        Run(new RecordingService { ServiceName = args.Length > 0 ? args[0] : "dockmgr.svc.exe" });
    }
}
