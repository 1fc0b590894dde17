// The window reads the dock, the network settings and the service's channel as the service's own
// classes (referenced from dockmgr.svc.exe) and shares the service's GlobalData and UtilHelper
// (linked from dockmgr.svc): these make the service's names visible in every window file.
global using DockManager.Dock;
global using DockDeviceInDockDetection = DockManager.Dock.DockDetection.DockDeviceInDockDetection;
