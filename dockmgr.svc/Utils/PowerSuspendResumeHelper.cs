/*
 * Subscribes to Windows suspend and resume notifications with a callback and forwards two of those
 * events to Actions that callers supply. WatcherPowerStatusChange adds the actions to static
 * multicast delegates and registers DeviceNotifyCallback through
 * PowerRegisterSuspendResumeNotification. The system then calls that callback with a PBT_ event
 * code; it logs the code and raises PowerEnteringSuspend on suspend or PowerResuming on automatic
 * resume. All state is static, so every caller shares the same delegates.
 */
using DockManager;
using System.Runtime.InteropServices;
using System;
using System.Linq;

namespace Utils
{
    public class PowerSuspendResumeHelper
    {
        /// <summary>
        /// Filled in by the registration call and kept for the life of the process.
        /// </summary>
        private static nint registrationHandle = 0;
        /// <summary>
        /// Kept static so the Callback delegate inside stays referenced; if the delegate were
        /// collected, the native side would call into freed code.
        /// </summary>
        private static DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient = default;
        private static nint pRecipient = IntPtr.Zero;
        public static Action PowerEnteringSuspend;
        public static Action PowerResuming;
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_APMPOWERSTATUSCHANGE = 10;
        private const int PBT_APMRESUMEAUTOMATIC = 18;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const int DEVICE_NOTIFY_CALLBACK = 2;

        [DllImport("Powrprof.dll", SetLastError = true)]
        static extern uint PowerRegisterSuspendResumeNotification(
       uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS receipient, ref nint registrationHandle);

        /// <summary>
        /// Each call adds to the static delegates rather than replacing them, and makes a further
        /// registration.
        /// </summary>
        public static void WatcherPowerStatusChange(Action powerSuspendAction,Action powerResuming) 
        {
            PowerEnteringSuspend += powerSuspendAction;
            PowerResuming += powerResuming;
            recipient.Callback = DeviceNotifyCallback;
            recipient.Context = IntPtr.Zero;

            // This unmanaged copy of the recipient is never read by the registration call below,
            // which marshals the ref struct itself, so it is freed right after that call.
            pRecipient = Marshal.AllocHGlobal(Marshal.SizeOf(recipient));
            Marshal.StructureToPtr(recipient, pRecipient, false);

            // DEVICE_NOTIFY_CALLBACK (2) tells the API that recipient holds a callback rather than
            // a window handle. A non-zero result is a Win32 error code, and it leaves the handlers
            // attached but not registered.
            uint result = PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, ref recipient, ref registrationHandle);
            Marshal.FreeHGlobal(pRecipient);
            pRecipient = IntPtr.Zero;
            if (result != 0)
            {
                Logger.InfoLogs("WatcherPowerStatusChange()", "Error registering for power notifications: " +
                result.ToString());
                return;
            }

            Logger.InfoLogs("WatcherPowerStatusChange()", $"Successfully Registered for power notifications!");
        }

        private static int DeviceNotifyCallback(nint context, int type, nint setting)
        {
            Logger.InfoLogs("DeviceNotifyCallback()","Device notify callback called: " );

            // type carries the PBT_ code. Only PBT_APMRESUMEAUTOMATIC and PBT_APMSUSPEND raise
            // events; the other codes are only logged. PBT_APMRESUMESUSPEND follows an automatic
            // resume when the user acts, so resume handlers run once for each wake, not twice.
            switch (type)
            {
                case PBT_APMPOWERSTATUSCHANGE:
                    Logger.InfoLogs("DeviceNotifyCallback()", "\tPower status has changed.");
                    break;
                case PBT_APMRESUMEAUTOMATIC:
                    {
                        Logger.InfoLogs("DeviceNotifyCallback()", "\tOperation is resuming automatically from a low-power state." +
                            "This message is sent every time the system resumes.");
                        PowerResuming?.Invoke();
                        break;
                    }
                case PBT_APMRESUMESUSPEND:
                    Logger.InfoLogs("DeviceNotifyCallback()","\tOperation is resuming from a low-power state."+
                        "This message is sent after PBT_APMRESUMEAUTOMATIC if the resume is triggered by user input, such as pressing a key.");
                    break;
                case PBT_APMSUSPEND:
                    {
                        Logger.InfoLogs("DeviceNotifyCallback()", "\tSystem is suspending operation.");
                        // Handlers run synchronously inside the callback, so the system gets the
                        // callback's return only after they finish.
                        PowerEnteringSuspend?.Invoke();
                        break;
                    }
                case PBT_POWERSETTINGCHANGE:
                    Logger.InfoLogs("DeviceNotifyCallback()", "\tA power setting change event has been received. ");
                    break;
                default:
                    Logger.InfoLogs("DeviceNotifyCallback()","unknown");
                    break;

            }

            // Returns 0 for every event code, including unknown ones.
            return 0;

        }
        /// <summary>
        /// Field order matches the native structure: the callback first, then the context. The
        /// delegate is marshalled as a function pointer.
        /// </summary>
        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public DeviceNotifyCallbackRoutine Callback;
            public nint Context;
        }

        public delegate int DeviceNotifyCallbackRoutine(nint context, int type, nint setting);
    }
}
