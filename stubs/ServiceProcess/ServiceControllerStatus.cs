// Stand-in for System.ServiceProcess.ServiceControllerStatus (the two states the stand-in reports, values as on Windows).
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }
}
