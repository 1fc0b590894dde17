using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using DockManager;
using Microsoft.Win32;

namespace Service.Tests
{
    /// <summary>
    /// What the service runs on in these tests: a machine without a dock (an empty WMI
    /// repository), its own service-control folder and registry, all in a temporary folder.
    /// </summary>
    internal static class Machine
    {
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "service-tests-" + Guid.NewGuid().ToString("N"));

        static Machine()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Dir, "machine.json"));
            Environment.SetEnvironmentVariable("SERVICE_CONTROL_DIR", Path.Combine(Dir, "services"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Dir, true); } catch (IOException) { } };
        }

        internal static void Init() { }

        /// <summary>The repository's root folder (the stand-ins' sample files are under stubs/).</summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>Copies the sample machine file and the dock's device file, and points the service at the copies.</summary>
        internal static void UseSamples(string machine, string devices)
        {
            Init();
            EditFile(machine, _ => File.ReadAllText(Path.Combine(Root, "stubs", "Wmi", "sample-machine.json")));
            File.Copy(Path.Combine(Root, "stubs", "Dock", "sample-dock.json"), devices, true);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", machine);
            Environment.SetEnvironmentVariable("DOCK_DEVICE_FILE", devices);
        }

        /// <summary>
        /// Changes a machine file under the WMI stand-in's lock file (its path + ".lock"), so that a service thread still at
        /// work from an earlier test neither overwrites the change nor reads it half written.
        /// </summary>
        internal static void EditFile(string path, Func<string, string> change)
        {
            FileStream held = null;
            while (held == null)
            {
                try { held = new FileStream(path + ".lock", FileMode.CreateNew, FileAccess.Write, FileShare.None); }
                catch (IOException) { Thread.Sleep(10); }
            }
            try { File.WriteAllText(path, change(File.Exists(path) ? File.ReadAllText(path) : "")); }
            finally { held.Dispose(); File.Delete(path + ".lock"); }
        }

        /// <summary>The policy key of the MAC address clone and the firmware whitelist (as DockDetection reads it).</summary>
        internal const string PolicyKey = @"SOFTWARE\Policies\Evritra\Dock Manager\User Settings\General";

        internal static void SetRegistry(string keyPath, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>The service's log file; tests read what was written after a given length.</summary>
        internal static string LogFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "DockManager", "Logs", "dockmgr.svc.log");

        internal static long LogLength() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        internal static string LogSince(long offset)
        {
            if (!File.Exists(LogFile)) return "";
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        internal static void WaitUntil(Func<bool> condition, int timeoutMs = 30000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in time");
                Thread.Sleep(100);
            }
        }

        /// <summary>Receives the messages of a channel file on a background thread.</summary>
        internal static ConcurrentQueue<MemoryMappedFileHelper.ServiceCommandEventArgs> Receive(MemoryMappedFileHelper channel, ConcurrentQueue<string> starts = null)
        {
            var received = new ConcurrentQueue<MemoryMappedFileHelper.ServiceCommandEventArgs>();
            channel.ServiceMessageArrivedEvent += (s, e) => received.Enqueue(e);
            channel.ServiceStartEvent = (s, e) => starts?.Enqueue("start");
            new Thread(channel.StartReceivingData) { IsBackground = true }.Start();
            return received;
        }

        /// <summary>The channel file the service writes (MemoryMappedFileHelper.Instance).</summary>
        internal static string ServiceChannelFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "DockManager", "dockmgr.channel");
    }

    /// <summary>Gives the tests the service's start, stop and command entry points.</summary>
    internal class TestService : DockManagerApplication
    {
        public void Start() => OnStart(null);
        public void Stop() => OnStop();
        public void Command(int command) => OnCustomCommand(command);
    }
}
