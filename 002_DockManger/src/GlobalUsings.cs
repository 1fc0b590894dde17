// The window reads the dock and the network settings as the service's own classes (referenced
// from dockmgr.svc.exe) and shares the service's GlobalData, UtilHelper and channel (linked from
// 003): these make their names visible in every window file.
global using DockManager.Dock;
global using DockDeviceInDockDetection = DockManager.Dock.DockDetection.DockDeviceInDockDetection;
