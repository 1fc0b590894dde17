using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

/// <summary>
/// Codes of the firmware download messages the service sends to the window; the same values as
/// the window's MemoryMappedFileHelper.ServiceCommand members that receive them.
/// </summary>
public enum FirmewareInfoType
{
    Msg_DockFirmwareUploadStatus = 103,     // FW_DOWNLOAD_PROGRESS
    Msg_DockEnterWithoutFirmwvareEnd = 110, // NETWORK_FAILED
    Msg_DockMachineIsNotSupported = 111,    // NO_FW_PACKAGE
    Msg_DockFirmwareDownloadDone = 112,     // FW_DOWNLOAD_COMPLETE
}

/// <summary>
/// The channel between the service (SendData) and the window (StartReceivingData): a map over
/// one file under the data folder, so that it crosses processes. The file holds a header
/// (service start count, number of the last message) and a ring of message slots (number,
/// code, length, UTF-16 text). The window reads every new message in order and is told when the
/// service (re)starts.
/// </summary>
public class MemoryMappedFileHelper
{
    /// <summary>Messages of the service's dock detection and firmware jobs.</summary>
    public enum COMMAND_CODE
    {
        CMD_DisplayState = 101,            // DOCK_REFRESHED
        CMD_DeviceNotFound = 102,          // DOCK_NOT_FOUND
        CMD_ConfirmFirmwareUpdate = 104,   // POPUP_FW_UPDATE_DIALOG
        CMD_FirmwareState = 105,           // FW_UPDATE_STATUS
        CMD_DisableFirmwareUpgrade = 111,  // NO_FW_PACKAGE
        CMD_DownloadState = 110,           // NETWORK_FAILED
        CMD_CallingShowVer = 113,          // GET_VERSION_FROM_FW_START
        CMD_FirmwareUpdate = 114,          // FW_UPDATING
    }

    /// <summary>Messages of the firmware update tool run.</summary>
    public enum DataType
    {
        FW_UPDATE_RESULT = 105,   // FW_UPDATE_STATUS
        FW_UPDATE_MESSAGE = 106,  // SHOW_MSG
        FW_UPDATE_START = 114,    // FW_UPDATING
    }

    /// <summary>The messages as the window reads them.</summary>
    public enum ServiceCommand
    {
        DOCK_REFRESHED = 101,
        DOCK_NOT_FOUND = 102,
        FW_DOWNLOAD_PROGRESS = 103,
        POPUP_FW_UPDATE_DIALOG = 104,
        FW_UPDATE_STATUS = 105,
        SHOW_MSG = 106,
        SERVICE_STOP = 107,
        UPDATE_SOFTWARE = 108,
        POPUP_WINDOW = 109,
        NETWORK_FAILED = 110,
        NO_FW_PACKAGE = 111,
        FW_DOWNLOAD_COMPLETE = 112,
        GET_VERSION_FROM_FW_START = 113,
        FW_UPDATING = 114,
        IOT_DOCK_PROVISIONING = 115,
        IOT_DOCK_SLIENT_PROVISIONING = 116,
        CHECK_SOFTWARE_VERSION = 117,
    }

    public class ServiceCommandEventArgs : EventArgs
    {
        public int code { get; set; }
        public string message { get; set; }
    }

    public delegate void ServiceCommandEventHandler(object sender, ServiceCommandEventArgs e);

    private const int SLOTS = 32;
    private const int MAX_CHARS = 8192;
    private const int HEADER_SIZE = 16;               // int session, int unused, long last message number
    private const int SLOT_SIZE = 16 + MAX_CHARS * 2; // long number, int code, int length, text
    private const long CAPACITY = HEADER_SIZE + (long)SLOTS * SLOT_SIZE;
    private const int POLL_MS = 100;

    private static MemoryMappedFileHelper _instance;
    private static readonly object instance_lock = new object();

    public static MemoryMappedFileHelper Instance
    {
        get
        {
            lock (instance_lock)
            {
                if (_instance == null)
                {
                    _instance = new MemoryMappedFileHelper(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Evritra", "DockManager", "dockmgr.channel"));
                }
                return _instance;
            }
        }
    }

    private readonly string filePath;
    private readonly object send_lock = new object();
    private MemoryMappedFile map;
    private MemoryMappedViewAccessor view;
    private bool sending;

    public MemoryMappedFileHelper(string filePath)
    {
        this.filePath = filePath;
    }

    /// <summary>Raised on the receiving thread for each message of the service.</summary>
    public event ServiceCommandEventHandler ServiceMessageArrivedEvent;

    /// <summary>Called when the receiver first finds the service's channel and whenever the service starts again.</summary>
    public ServiceCommandEventHandler ServiceStartEvent;

    private MemoryMappedViewAccessor Open()
    {
        if (view == null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            FileStream stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length < CAPACITY)
            {
                stream.SetLength(CAPACITY);
            }
            map = MemoryMappedFile.CreateFromFile(stream, null, CAPACITY, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, false);
            view = map.CreateViewAccessor(0, CAPACITY);
        }
        return view;
    }

    /// <summary>Sends one message: the first length characters of data under code.</summary>
    public void SendData(int code, int length, string data)
    {
        lock (send_lock)
        {
            MemoryMappedViewAccessor v = Open();
            if (!sending)
            {
                // The first message of this process marks a new start of the service.
                v.Write(0, v.ReadInt32(0) + 1);
                sending = true;
            }

            string text = data.Substring(0, Math.Min(Math.Min(length, data.Length), MAX_CHARS));
            long number = v.ReadInt64(8) + 1;
            long slot = HEADER_SIZE + (number % SLOTS) * SLOT_SIZE;
            v.Write(slot + 8, code);
            v.Write(slot + 12, text.Length);
            v.WriteArray(slot + 16, text.ToCharArray(), 0, text.Length);
            v.Write(slot, number);
            Thread.MemoryBarrier();
            v.Write(8, number);
            v.Flush();
        }
    }

    /// <summary>
    /// Receives the service's messages until the process ends: raises ServiceMessageArrivedEvent
    /// for each message sent after it began (the channel file is made if the service has not
    /// made it yet), and ServiceStartEvent, on a pool thread that does not hold up the messages,
    /// when a service start is seen.
    /// </summary>
    public void StartReceivingData()
    {
        MemoryMappedViewAccessor v;
        lock (send_lock)
        {
            v = Open();
        }

        int? session = null;
        long lastRead = v.ReadInt64(8);
        while (true)
        {
            int currentSession = v.ReadInt32(0);
            if (currentSession != 0 && session != currentSession)
            {
                session = currentSession;
                ThreadPool.QueueUserWorkItem(state => ServiceStartEvent?.Invoke(this, new ServiceCommandEventArgs { code = 0, message = string.Empty }));
            }

            long last = v.ReadInt64(8);
            if (last < lastRead)
            {
                lastRead = last; // the file was made anew
            }
            if (last - lastRead > SLOTS)
            {
                lastRead = last - SLOTS; // older messages were overwritten
            }

            for (long number = lastRead + 1; number <= last; number++)
            {
                long slot = HEADER_SIZE + (number % SLOTS) * SLOT_SIZE;
                int code = v.ReadInt32(slot + 8);
                int length = Math.Min(Math.Max(v.ReadInt32(slot + 12), 0), MAX_CHARS);
                char[] text = new char[length];
                v.ReadArray(slot + 16, text, 0, length);
                lastRead = number;
                if (v.ReadInt64(slot) == number)
                {
                    ServiceMessageArrivedEvent?.Invoke(this, new ServiceCommandEventArgs { code = code, message = new string(text) });
                }
            }

            Thread.Sleep(POLL_MS);
        }
    }
}
