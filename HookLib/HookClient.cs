/*
 * Connects the current process to a local hook service over a named pipe and keeps the access
 * lists that IsAllowed uses to decide which applications the hook controllers may act on. Connect
 * loads the client's allow lists and sends a connect request carrying the process id, client id
 * and list paths. If the service accepts, Connect loads the service's default allow and deny
 * lists, starts a file watcher and starts a task that waits for either Disconnect or the end of
 * the service process. Each request is a one-shot exchange in NotifyHookService: a fixed-layout
 * request struct is written with BinaryWriter and a reply struct is read back. Connect,
 * Disconnect, UpdateAllowList and the service-ended task all take the lock on the instance, and
 * the watcher and the two events are kept only while IsConnected is true.
 */
using Microsoft.Win32.SafeHandles;
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UtilityLib;

namespace HookLib
{
    /// <summary>
    /// Holds one client session with the hook service: connection state, the four access lists
    /// consulted by IsAllowed, and the handles used to learn that the service has ended. Instances
    /// lock on themselves, so outside code that locks the same object shares that lock.
    /// </summary>
    class HookClient
    {
#region Const
        /// <summary>
        /// Pipe name that NotifyHookService opens on the local machine (server ".") for every
        /// request.
        /// </summary>
        public const string HOOKSERVICE_PIPENAME = "BRIVERIAHookServiceClientPipe";

        /// <summary>
        /// Written into every request header and required in every reply header; Read and Write of
        /// both header structs throw when it differs.
        /// </summary>
        public const UInt32 SIGNATURE = 0xE13248FC;

        /// <summary>
        /// The only service value the request header accepts; HOOK_REQUEST_HEADER.Read and Write
        /// throw for any other.
        /// </summary>
        public const UInt16 HOOK_REQUEST_SERVICE_CLIENT = 0x0000;

        /// <summary>
        /// Command codes that Connect, Disconnect and UpdateAllowList place in
        /// HOOK_REQUEST_HEADER.Command.
        /// </summary>
        public const UInt16 HOOK_REQUEST_COMMAND_CONNECT = 0x0001;
        public const UInt16 HOOK_REQUEST_COMMAND_DISCONNECT = 0x0002;
        public const UInt16 HOOK_REQUEST_COMMAND_UPDATE_ALLOWLIST = 0x0003;

        /// <summary>
        /// Error codes as they appear in HOOK_REPLY_HEADER.ErrorCode, which is ResultAndErrorCode
        /// shifted right by one; the low bit is the separate Result flag.
        /// </summary>
        public const UInt32 HOOK_REPLY_ERRORCODE_NOERROR = 0;
        public const UInt32 HOOK_REPLY_ERRORCODE_ABORTING = 1;
        public const UInt32 HOOK_REPLY_ERRORCODE_NOTSUPPORTED_VERSION = 2;
        public const UInt32 HOOK_REPLY_ERRORCODE_NOTSUPPORTED_COMMAND = 3;
        public const UInt32 HOOK_REPLY_ERRORCODE_NOTSUPPORTED_CLIENT = 0x1000;
        public const UInt32 HOOK_REPLY_ERRORCODE_CONNECT_FAILED = 0x1001;
        public const UInt32 HOOK_REPLY_ERRORCODE_CONNECTED_CLIENT = 0x1002;
        public const UInt32 HOOK_REPLY_ERRORCODE_NOTCONNECTED_CLIENT = 0x1003;
        public const UInt32 HOOK_REPLY_ERRORCODE_UPDATEALLOWLIST_FAILED = 0x1004;

        public const UInt32 HOOK_REPLY_ERRORCODE_INVALID_SESSIONID = 0x1004;
#endregion

#region Private member variables
        /// <summary>
        /// Controller map supplied by the owner; UpdateAllowList runs its Check with IsAllowed as
        /// the predicate.
        /// </summary>
        private readonly HookControllerMap _hookControllers;

        /// <summary>
        /// Lists loaded from AllowListPath and UserDefinedAllowListPath, both on Connect and on
        /// each UpdateAllowList.
        /// </summary>
        private HookAccessAllowList _hookAccessAllowList;
        private HookAccessAllowList _hookUserDefinedAccessAllowList;
        /// <summary>
        /// Default lists whose paths come from the service's connect reply; in IsAllowed the deny
        /// list overrides every allow list.
        /// </summary>
        private HookAccessAllowList _defaultAccessAllowList;
        private HookAccessAllowList _defaultAccessDenyList;

        /// <summary>
        /// Disconnect signals this event to end the waiting task without raising ServiceTerminated.
        /// </summary>
        private AutoResetEvent _disconnectEvent;
        /// <summary>
        /// On Windows this event's wait handle is replaced by the service process handle from the
        /// reply, so the event is signalled when that process ends, and closing the event also
        /// closes that handle.
        /// </summary>
        private ManualResetEvent _terminatedEvent;

        /// <summary>
        /// Created by StartWatch on a successful connect and disposed by StopWatch.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Holds 0 when no change handler is running and 1 while one is; WatcherChanged uses it to
        /// let only one handler through at a time.
        /// </summary>
        private int _eventCount = 0;

        /// <summary>
        /// Id of the current process, read once in the constructor and sent in every request.
        /// </summary>
        private readonly UInt32 _processId;
#endregion

#region Public event
        /// <summary>
        /// Raised from the background task when the service process ends while the client is
        /// connected, after the client has released its watcher and events and outside the lock.
        /// </summary>
        public event EventHandler ServiceTerminated;
#endregion

#region Public properties
        /// <summary>
        /// Set only inside the instance lock: Connect sets it from the reply's Result flag, and
        /// Disconnect or the service-ended task set it back to false.
        /// </summary>
        public bool IsConnected { get; private set; }
        public Guid Id { get; private set; }
        /// <summary>
        /// Paths of the client's own allow lists; Connect sends each one to the service only when
        /// its list has loaded.
        /// </summary>
        public string AllowListPath { get; private set; }
        public string UserDefinedAllowListPath { get; private set; }
#endregion

#region Constructors and destructor
        /// <summary>
        /// Only stores values and creates empty lists; nothing is loaded and no pipe is opened
        /// until Connect.
        /// </summary>
        public HookClient(Guid id, string allowListPath, string userDefinedAllowListPath, HookControllerMap hookControllers)
        {
            _hookControllers = hookControllers;

            // The Process object is disposed right after its id is read.
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
            {
                _processId = (UInt32)process.Id;
            }

            Id = id;
            AllowListPath = allowListPath;
            UserDefinedAllowListPath = userDefinedAllowListPath;

            _hookAccessAllowList = new HookAccessAllowList();
            _hookUserDefinedAccessAllowList = new HookAccessAllowList();

            _defaultAccessAllowList = new HookAccessAllowList();
            _defaultAccessDenyList = new HookAccessAllowList();
        }

        /// <summary>
        /// Only drops the list references; it closes no event, watcher or service handle.
        /// </summary>
        ~HookClient()
        {
            _hookAccessAllowList = null;
            _hookUserDefinedAccessAllowList = null;

            _defaultAccessAllowList = null;
            _defaultAccessDenyList = null;
        }
#endregion

#region Event handlers
        /// <summary>
        /// Change handler for the watched allow-list file. The compare-exchange lets one call in at
        /// a time: while that call sleeps one second and reloads, further Changed events see 1 and
        /// return. A burst of writes, such as three events raised within that second, therefore
        /// leads to a single UpdateAllowList.
        /// </summary>
        private void WatcherChanged(object sender, FileSystemEventArgs e)
        {

            if (Interlocked.CompareExchange(ref _eventCount, 1, 0) == 0)
            {
                Thread.Sleep(1000);

                UpdateAllowList();

                Interlocked.Decrement(ref _eventCount);
            }
        }
#endregion

#region Public methods
        /// <summary>
        /// Loads the client's allow lists, asks the service to connect and returns whether it
        /// accepted. A false return covers an unreachable service, an unreadable reply and a reply
        /// whose Result flag is clear.
        /// </summary>
        public bool Connect()
        {
            lock (this)
            {
                bool newlyLoaded;
                // The second call overwrites newlyLoaded, so the check below sees only the result
                // for the user-defined list.
                _hookAccessAllowList.Load(AllowListPath, out newlyLoaded);
                _hookUserDefinedAccessAllowList.Load(UserDefinedAllowListPath, out newlyLoaded);

                // When the user-defined list is loaded but Load reports that it was not newly
                // loaded, the file is handed to HookAccessAllowList.ToUnicode.
                if (_hookUserDefinedAccessAllowList.IsLoaded && (false == newlyLoaded))
                {
                    HookAccessAllowList.ToUnicode(UserDefinedAllowListPath);
                }

                HOOK_REQUEST request = new HOOK_REQUEST();
                HOOK_REPLY reply = new HOOK_REPLY();

                // Size is 16, the marshalled size of HOOK_REQUEST_HEADER (two UInt32 and four
                // UInt16 fields), which the header's own Write checks.
                request.Header.Size = (UInt32)Marshal.SizeOf(typeof(HOOK_REQUEST_HEADER));
                request.Header.Signature = SIGNATURE;
                request.Header.Service = HOOK_REQUEST_SERVICE_CLIENT;
                request.Header.Command = HOOK_REQUEST_COMMAND_CONNECT;
                // ContentVersion must be set to 1 before the request's property setters below run,
                // because each of them throws for any other version.
                request.Header.ContentVersion = 1;
                // ContentSize is 1064: 4 + 4 + 16 id bytes + two 520-byte path buffers.
                // HOOK_REQUEST.Write writes the content only when this matches.
                request.Header.ContentSize = (UInt16)Marshal.SizeOf(typeof(HOOK_REQUEST_CLIENT_INFO_V1));

                request.FixedSize = request.Header.ContentSize;
                request.ProcessId = _processId;
                request.ClientId = Id;
                // A list that failed to load is sent as null, which leaves its path buffer as all
                // zero bytes.
                request.AllowListPath = _hookAccessAllowList.IsLoaded ? AllowListPath : null;
                request.UserDefinedAllowListPath = _hookUserDefinedAccessAllowList.IsLoaded ? UserDefinedAllowListPath : null;

                // True only means a reply was read; acceptance is the reply's Result flag, checked
                // below. Both structs are passed by ref so the reply read inside ends up in this
                // local.
                if (NotifyHookService(ref request, ref reply))
                {
                    // Both events are created before the result is checked, so the service handle
                    // from the reply can be attached first; a refused connect closes them again in
                    // the else branch.
                    _disconnectEvent = new AutoResetEvent(false);
                    _terminatedEvent = new ManualResetEvent(false);
                    // On Windows the event's handle is replaced by the process handle the service
                    // returned, which the SafeWaitHandle owns, so waiting on the event waits for
                    // the service process to end.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        _terminatedEvent.SafeWaitHandle = new SafeWaitHandle(reply.ServiceProcessHandle, true);
                    else if (reply.Header.Result)
                    {
                        // Off Windows the handle made in the service's process cannot be waited on:
                        // the event is set when the service process found by its id ends.
                        var service = Process.GetProcessById((int)reply.ProcessId);
                        service.Exited += (sender, e) => _terminatedEvent?.Set();
                        service.EnableRaisingEvents = true;
                    }

                    IsConnected = reply.Header.Result;

                    if (IsConnected)
                    {
                        // Watching starts before the service's default lists are loaded; a change
                        // event that arrives now waits on the instance lock held here.
                        StartWatch();

                        // The default list paths come from the reply content; if that content was
                        // not read, its byte arrays are null and the path properties return null.
                        _defaultAccessAllowList.Load(reply.ClientInfoV1.AllowListPath, out newlyLoaded);
                        _defaultAccessDenyList.Load(reply.ClientInfoV1.DenyListPath, out newlyLoaded);

                        // Background task that lasts for the rest of the connection. It blocks
                        // until Disconnect signals index 0 or the end of the service process
                        // signals index 1, and only the second case does the cleanup and raises
                        // ServiceTerminated.
                        Task.Run(() =>
                        {
                            var waitHandles = new List<WaitHandle>();

                            waitHandles.Add(_disconnectEvent);
                            waitHandles.Add(_terminatedEvent);

                            if (WaitHandle.WaitAny(waitHandles.ToArray()) == 1)
                            {
                                lock (this)
                                {
                                    // Disconnect may have run while this task waited for the lock,
                                    // and has then released everything.
                                    if (!IsConnected)
                                        return;

                                    StopWatch();

                                    _disconnectEvent.Close();
                                    _disconnectEvent = null;

                                    _terminatedEvent.Close();
                                    _terminatedEvent = null;

                                    IsConnected = false;
                                }

                                // Raised after the lock is released and after IsConnected is
                                // false, so a handler sees the client as disconnected.
                                ServiceTerminated?.Invoke(this, EventArgs.Empty);
                            }
                        }
                        );
                    }
                    else
                    {
                        // A refused connect releases the events, and the service handle with them.
                        _disconnectEvent.Close();
                        _disconnectEvent = null;

                        _terminatedEvent.Close();
                        _terminatedEvent = null;
                    }
                }
            }

            return IsConnected;
        }

        /// <summary>
        /// Does nothing unless connected. It stops watching, tells the service the client is
        /// leaving, then wakes the waiting task and releases both events; the service's reply, or
        /// the lack of one, does not change this local cleanup.
        /// </summary>
        public void Disconnect()
        {
            lock (this)
            {
                if (IsConnected)
                {
                    StopWatch();

                    HOOK_REQUEST request = new HOOK_REQUEST();
                    HOOK_REPLY reply = new HOOK_REPLY();

                    request.Header.Size = (UInt32)Marshal.SizeOf(typeof(HOOK_REQUEST_HEADER));
                    request.Header.Signature = SIGNATURE;
                    request.Header.Service = HOOK_REQUEST_SERVICE_CLIENT;
                    request.Header.Command = HOOK_REQUEST_COMMAND_DISCONNECT;
                    request.Header.ContentVersion = 1;
                    request.Header.ContentSize = (UInt16)Marshal.SizeOf(typeof(HOOK_REQUEST_CLIENT_INFO_V1));

                    request.FixedSize = request.Header.ContentSize;
                    request.ProcessId = _processId;
                    request.ClientId = Id;
                    request.AllowListPath = AllowListPath;
                    request.UserDefinedAllowListPath = _hookUserDefinedAccessAllowList.IsLoaded ? UserDefinedAllowListPath : null;

                    NotifyHookService(ref request, ref reply);

                    // Signalling index 0 makes the waiting task return without cleanup; the
                    // one-millisecond sleep yields before the handle is closed.
                    _disconnectEvent.Set();
                    Thread.Sleep(1);

                    _disconnectEvent.Close();
                    _disconnectEvent = null;

                    _terminatedEvent.Close();
                    _terminatedEvent = null;

                    IsConnected = false;
                }
            }
        }

        /// <summary>
        /// Reloads the client's allow lists, passes IsAllowed to the controller map's Check, then
        /// tells the service to update. It does nothing while disconnected and waits on the
        /// instance lock for any Connect or Disconnect in progress.
        /// </summary>
        public void UpdateAllowList()
        {
            lock (this)
            {
                if (IsConnected)
                {
                    bool newlyLoaded;

                    _hookAccessAllowList.Load(AllowListPath, out newlyLoaded);
                    _hookUserDefinedAccessAllowList.Load(UserDefinedAllowListPath, out newlyLoaded);

                    if (_hookUserDefinedAccessAllowList.IsLoaded && (false == newlyLoaded))
                    {
                        HookAccessAllowList.ToUnicode(UserDefinedAllowListPath);
                    }

                    // Runs after the reload so Check sees the new list contents, and before the
                    // service is notified.
                    _hookControllers.Check(
                        (appInfo) => IsAllowed(appInfo)
                        );

                    HOOK_REQUEST request = new HOOK_REQUEST();
                    HOOK_REPLY reply = new HOOK_REPLY();

                    request.Header.Size = (UInt32)Marshal.SizeOf(typeof(HOOK_REQUEST_HEADER));
                    request.Header.Signature = SIGNATURE;
                    request.Header.Service = HOOK_REQUEST_SERVICE_CLIENT;
                    request.Header.Command = HOOK_REQUEST_COMMAND_UPDATE_ALLOWLIST;
                    request.Header.ContentVersion = 1;
                    request.Header.ContentSize = (UInt16)Marshal.SizeOf(typeof(HOOK_REQUEST_CLIENT_INFO_V1));

                    request.FixedSize = request.Header.ContentSize;
                    request.ProcessId = _processId;
                    request.ClientId = Id;
                    request.AllowListPath = AllowListPath;
                    request.UserDefinedAllowListPath = _hookUserDefinedAccessAllowList.IsLoaded ? UserDefinedAllowListPath : null;

                    // The reply is not examined, so a failed update leaves the client connected.
                    NotifyHookService(ref request, ref reply);
                }
            }
        }

        /// <summary>
        /// Deny wins: an application that matches the service's default deny list is refused even
        /// if it also matches an allow list. Otherwise it is allowed when any of the three allow
        /// lists matches, checked in the order default, client, user-defined. Reads the lists
        /// without taking the instance lock.
        /// </summary>
        public bool IsAllowed(HookAccessItem.HOOK_APP_INFO_V1 appInfo)
        {
            if (_defaultAccessDenyList.IsMatch(appInfo))
            {
                return false;
            }

            return _defaultAccessAllowList.IsMatch(appInfo) ||
                _hookAccessAllowList.IsMatch(appInfo) ||
                _hookUserDefinedAccessAllowList.IsMatch(appInfo);
        }
#endregion

#region Private methods
        /// <summary>
        /// Performs one request and reply on a new pipe connection and returns true only when the
        /// request was written and a whole reply was read. Any exception, such as a connect timeout
        /// after 5000 ms, a failed header check or a closed pipe, is logged as a warning and gives
        /// false, with the reply partly filled or not filled at all.
        /// </summary>
        private bool NotifyHookService(ref HOOK_REQUEST request, ref HOOK_REPLY reply)
        {
            bool answered = false;

            try
            {
                using (var pipeClient = new NamedPipeClientStream(".", HOOKSERVICE_PIPENAME, PipeDirection.InOut))
                {
                    pipeClient.Connect(5000);

                    if (pipeClient.IsConnected)
                    {
                        BinaryWriter w = new BinaryWriter(pipeClient);
                        BinaryReader r = new BinaryReader(pipeClient);

                        request.Write(w);
                        // On Windows the write waits until the service has read the request; on
                        // other platforms the stream is only flushed.
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT) pipeClient.WaitForPipeDrain(); else pipeClient.Flush();

                        // Blocks until the service writes its reply; HOOK_REPLY.Read throws on a
                        // bad signature or size.
                        reply.Read(r);
                        answered = true;
                    }
                }
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
            }

            return answered;
        }

        /// <summary>
        /// Watches one fixed file name in the directory the executing assembly was loaded from, not
        /// AllowListPath. CodeBase is a file URI, so its path is unescaped (%20 becomes a space)
        /// before the directory is taken.
        /// </summary>
        private void StartWatch()
        {
            _watcher = new FileSystemWatcher(
                Path.GetDirectoryName(
                    Uri.UnescapeDataString(
                        new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path
                        )
                    ),
                "GamePlusAllowList.xml");

            // Only Changed is handled, so creating, deleting or renaming the file triggers no
            // reload.
            _watcher.Changed += WatcherChanged;
            _watcher.EnableRaisingEvents = true;

        }

        /// <summary>
        /// Called only while connected, when StartWatch has set _watcher. Disabling events and
        /// unsubscribing first stop further handler calls before the watcher is disposed.
        /// </summary>
        private void StopWatch()
        {
            _watcher.EnableRaisingEvents = false;

            _watcher.Changed -= WatcherChanged;
            _watcher.Dispose();
            _watcher = null;
        }
#endregion

#region InternalStructs
        /// <summary>
        /// Request header as sent on the pipe: 16 bytes in field order. Read and Write accept it
        /// only with the fixed signature, a Size of 16 and the client service value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct HOOK_REQUEST_HEADER : IBinarySerialize
        {
            public UInt32 Signature;
            public UInt32 Size;
            public UInt16 Service;
            public UInt16 Command;
            public UInt16 ContentVersion;
            public UInt16 ContentSize;

            public void Read(BinaryReader r)
            {
                Signature = r.ReadUInt32();
                Size = r.ReadUInt32();
                Service = r.ReadUInt16();
                Command = r.ReadUInt16();
                ContentVersion = r.ReadUInt16();
                ContentSize = r.ReadUInt16();

                if ((SIGNATURE != Signature) ||
                    ((UInt32)Marshal.SizeOf(this) != Size) ||
                    (HOOK_REQUEST_SERVICE_CLIENT != Service))
                {
                    throw new Exception("Invalid header");
                }
            }

            public void Write(BinaryWriter w)
            {
                w.Write(Signature);
                w.Write(Size);
                w.Write(Service);
                w.Write(Command);
                w.Write(ContentVersion);
                w.Write(ContentSize);

                // This check runs after the fields are written, so a rejected header has already
                // reached the writer when the exception is thrown.
                if ((SIGNATURE != Signature) ||
                    ((UInt32)Marshal.SizeOf(this) != Size) ||
                    (HOOK_REQUEST_SERVICE_CLIENT != Service))
                {
                    throw new Exception("Invalid header");
                }
            }
        }

        /// <summary>
        /// Reply header, also 16 bytes, whose third field packs a result flag in bit 0 and an error
        /// code in bits 1 to 31.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct HOOK_REPLY_HEADER : IBinarySerialize
        {
            public UInt32 Signature;
            public UInt32 Size;
            public UInt32 ResultAndErrorCode;
            public UInt16 ContentVersion;
            public UInt16 ContentSize;

            public bool Result
            {
                get
                {
                    return (0 != (ResultAndErrorCode & 0x00000001));
                }

                set
                {
                    if (value)
                    {
                        ResultAndErrorCode |= 0x00000001;
                    }
                    else
                    {
                        ResultAndErrorCode &= 0xFFFFFFFE;
                    }
                }
            }

            /// <summary>
            /// ErrorCode sits above the Result bit: with Result true and ErrorCode 3 the field
            /// holds (3 &lt;&lt; 1) | 1 = 7, and reading 7 gives back Result true and ErrorCode 3.
            /// The shift drops the top bit of a value, which unchecked allows.
            /// </summary>
            public UInt32 ErrorCode
            {
                get
                {
                    return (ResultAndErrorCode >> 1);
                }

                set
                {
                    ResultAndErrorCode = (ResultAndErrorCode & 0x00000001) | unchecked((0xFFFFFFFE & (value << 1)));
                }
            }

            public void Read(BinaryReader r)
            {
                Signature = r.ReadUInt32();
                Size = r.ReadUInt32();
                ResultAndErrorCode = r.ReadUInt32();
                ContentVersion = r.ReadUInt16();
                ContentSize = r.ReadUInt16();

                // The reply header's checks cover only a size of 16 and the signature, with no
                // service value.
                if (((UInt32)Marshal.SizeOf(this) != Size) ||
                    (SIGNATURE != Signature))
                {
                    throw new Exception("Invalid signature or size");
                }
            }

            public void Write(BinaryWriter w)
            {
                w.Write(Signature);
                w.Write(Size);
                w.Write(ResultAndErrorCode);
                w.Write(ContentVersion);
                w.Write(ContentSize);

                if (((UInt32)Marshal.SizeOf(this) != Size) ||
                    (SIGNATURE != Signature))
                {
                    throw new Exception("Invalid signature or size");
                }
            }
        }

        /// <summary>
        /// Request content version 1, marshalled to 1064 bytes: two UInt32 fields, a 16-byte client
        /// id and two 520-byte UTF-16 path buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct HOOK_REQUEST_CLIENT_INFO_V1 : IBinarySerialize
        {
            public const int CLIENTID_SIZE = 16;
            /// <summary>
            /// 520 bytes hold 260 UTF-16 characters.
            /// </summary>
            public const int MAX_PATH = 520;

            public UInt32 FixedSize;
            public UInt32 ProcessId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CLIENTID_SIZE)]
            public byte[] ClientIdBytes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PATH)]
            public byte[] AllowListPathBytes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PATH)]
            public byte[] UserDefinedAllowListPathBytes;

            /// <summary>
            /// Guid.ToByteArray yields 16 bytes, matching CLIENTID_SIZE, so Write can send the
            /// array as it is.
            /// </summary>
            public Guid ClientId
            {
                get
                {
                    return new Guid(ClientIdBytes);
                }

                set
                {
                    ClientIdBytes = value.ToByteArray();
                }
            }

            /// <summary>
            /// The getter decodes the whole 520-byte buffer, so padding zeros come back as NUL
            /// characters; null or empty input leaves the buffer all zeros.
            /// </summary>
            public string AllowListPath
            {
                get
                {
                    return Encoding.Unicode.GetString(AllowListPathBytes);
                }

                set
                {
                    AllowListPathBytes = new byte[MAX_PATH];

                    byte[] b = string.IsNullOrEmpty(value) ? null : Encoding.Unicode.GetBytes(value);

                    if (null != b)
                    {
                        // Longer paths are cut to 520 bytes: a 300-character path encodes to 600
                        // bytes and keeps only its first 260 characters.
                        Buffer.BlockCopy(b, 0, AllowListPathBytes, 0, (AllowListPathBytes.Length < b.Length) ? AllowListPathBytes.Length : b.Length);
                    }
                }
            }

            public string UserDefinedAllowListPath
            {
                get
                {
                    return Encoding.Unicode.GetString(UserDefinedAllowListPathBytes);
                }

                set
                {
                    UserDefinedAllowListPathBytes = new byte[MAX_PATH];

                    byte[] b = string.IsNullOrEmpty(value) ? null : Encoding.Unicode.GetBytes(value);

                    if (null != b)
                    {
                        Buffer.BlockCopy(b, 0, UserDefinedAllowListPathBytes, 0, (UserDefinedAllowListPathBytes.Length < b.Length) ? UserDefinedAllowListPathBytes.Length : b.Length);
                    }
                }
            }

            public void Read(BinaryReader r)
            {
                FixedSize = r.ReadUInt32();
                ProcessId = r.ReadUInt32();
                ClientIdBytes = r.ReadBytes(CLIENTID_SIZE);
                AllowListPathBytes = r.ReadBytes(MAX_PATH);
                UserDefinedAllowListPathBytes = r.ReadBytes(MAX_PATH);
            }

            /// <summary>
            /// Missing path buffers are replaced with zero-filled ones before writing, so the
            /// written content has the full 1064 bytes.
            /// </summary>
            public void Write(BinaryWriter w)
            {
                w.Write(FixedSize);
                w.Write(ProcessId);
                w.Write(ClientIdBytes, 0, CLIENTID_SIZE);

                if (null == AllowListPathBytes)
                {
                    AllowListPathBytes = new byte[MAX_PATH];
                }
                w.Write(AllowListPathBytes, 0, MAX_PATH);

                if (null == UserDefinedAllowListPathBytes)
                {
                    UserDefinedAllowListPathBytes = new byte[MAX_PATH];
                }
                w.Write(UserDefinedAllowListPathBytes, 0, MAX_PATH);
            }
        }

        /// <summary>
        /// Reply content version 1, marshalled to 1056 bytes: two UInt32 fields, a 64-bit handle
        /// value and two 520-byte path buffers for the service's default allow and deny lists.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct HOOK_REPLY_CLIENT_INFO_V1 : IBinarySerialize
        {
            public const int MAX_PATH = 520;

            public UInt32 FixedSize;
            public UInt32 ProcessId;
            /// <summary>
            /// Carries the handle in 64 bits so the wire layout is the same whatever the process
            /// bitness; ServiceProcessHandle converts it to IntPtr.
            /// </summary>
            public Int64 ServiceProcessHandleCombind;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PATH)]
            public byte[] AllowListPathBytes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PATH)]
            public byte[] DenyListPathBytes;

            public string AllowListPath
            {
                get
                {
                    // Trailing NUL padding is trimmed here, so a 520-byte buffer holding "a.xml"
                    // decodes to those five characters.
                    return (null != AllowListPathBytes) ? Encoding.Unicode.GetString(AllowListPathBytes).TrimEnd('\0') : null;
                }

                set
                {
                    AllowListPathBytes = new byte[MAX_PATH];

                    byte[] b = string.IsNullOrEmpty(value) ? null : Encoding.Unicode.GetBytes(value);

                    if (null != b)
                    {
                        Buffer.BlockCopy(b, 0, AllowListPathBytes, 0, (AllowListPathBytes.Length < b.Length) ? AllowListPathBytes.Length : b.Length);
                    }
                }
            }

            public string DenyListPath
            {
                get
                {
                    return (null != AllowListPathBytes) ? Encoding.Unicode.GetString(DenyListPathBytes).TrimEnd('\0') : null;
                }

                set
                {
                    DenyListPathBytes = new byte[MAX_PATH];

                    byte[] b = string.IsNullOrEmpty(value) ? null : Encoding.Unicode.GetBytes(value);

                    if (null != b)
                    {
                        Buffer.BlockCopy(b, 0, DenyListPathBytes, 0, (DenyListPathBytes.Length < b.Length) ? DenyListPathBytes.Length : b.Length);
                    }
                }
            }

            public IntPtr ServiceProcessHandle
            {
                get
                {
                    return new IntPtr(ServiceProcessHandleCombind);
                }

                set
                {
                    ServiceProcessHandleCombind = value.ToInt64();
                }
            }

            /// <summary>
            /// Reads exactly the bytes Write produces, in the same order.
            /// </summary>
            public void Read(BinaryReader r)
            {
                FixedSize = r.ReadUInt32();
                ProcessId = r.ReadUInt32();
                ServiceProcessHandleCombind = r.ReadInt64();
                AllowListPathBytes = r.ReadBytes(MAX_PATH);
                DenyListPathBytes = r.ReadBytes(MAX_PATH);
            }

            public void Write(BinaryWriter w)
            {
                w.Write(FixedSize);
                w.Write(ProcessId);
                w.Write(ServiceProcessHandleCombind);

                if (null == AllowListPathBytes)
                {
                    AllowListPathBytes = new byte[MAX_PATH];
                }
                w.Write(AllowListPathBytes, 0, MAX_PATH);

                if (null == DenyListPathBytes)
                {
                    DenyListPathBytes = new byte[MAX_PATH];
                }
                w.Write(DenyListPathBytes, 0, MAX_PATH);
            }
        }

        /// <summary>
        /// Full request: a header followed by version-1 content. Its properties forward to
        /// ClientInfoV1 and throw unless Header.ContentVersion is 1, so the header must be filled
        /// in first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct HOOK_REQUEST : IBinarySerialize
        {
            public HOOK_REQUEST_HEADER Header;
            public HOOK_REQUEST_CLIENT_INFO_V1 ClientInfoV1;

            public UInt32 FixedSize
            {
                get
                {
                    if (1 == Header.ContentVersion)
                    {
                        return ClientInfoV1.FixedSize;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }

                set
                {
                    if (1 == Header.ContentVersion)
                    {
                        ClientInfoV1.FixedSize = value;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }
            }

            public UInt32 ProcessId
            {
                get
                {
                    if (1 == Header.ContentVersion)
                    {
                        return ClientInfoV1.ProcessId;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }

                set
                {
                    if (1 == Header.ContentVersion)
                    {
                        ClientInfoV1.ProcessId = value;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }
            }

            public Guid ClientId
            {
                get
                {
                    if (1 == Header.ContentVersion)
                    {
                        return ClientInfoV1.ClientId;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }

                set
                {
                    if (1 == Header.ContentVersion)
                    {
                        ClientInfoV1.ClientId = value;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }
            }

            public string AllowListPath
            {
                get
                {
                    if (1 == Header.ContentVersion)
                    {
                        return ClientInfoV1.AllowListPath;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }

                set
                {
                    if (1 == Header.ContentVersion)
                    {
                        ClientInfoV1.AllowListPath = value;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }
            }

            public string UserDefinedAllowListPath
            {
                get
                {
                    if (1 == Header.ContentVersion)
                    {
                        return ClientInfoV1.UserDefinedAllowListPath;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }

                set
                {
                    if (1 == Header.ContentVersion)
                    {
                        ClientInfoV1.UserDefinedAllowListPath = value;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }
            }

            public void Read(BinaryReader r)
            {
                Header.Read(r);

                // A content size of 0 means a message with only a header.
                if (0 == Header.ContentSize)
                {
                    return;
                }

                // Content is accepted only for version 1 with a ContentSize of 1064; anything else
                // throws.
                if ((1 == Header.ContentVersion) &&
                    (Marshal.SizeOf(ClientInfoV1) == Header.ContentSize))
                {
                    ClientInfoV1.Read(r);
                }
                else
                {
                    throw new Exception("Unknown version or invalid content size");
                }
            }

            /// <summary>
            /// Writes the header, then the content only when the version and size match; otherwise
            /// nothing follows the header.
            /// </summary>
            public void Write(BinaryWriter w)
            {
                Header.Write(w);
                if (0 == Header.ContentSize)
                {
                    return;
                }

                if ((1 == Header.ContentVersion) &&
                    (Marshal.SizeOf(ClientInfoV1) == Header.ContentSize))
                {
                    ClientInfoV1.Write(w);
                }
            }
        }

        /// <summary>
        /// Full reply: a header and optional version-1 content.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct HOOK_REPLY : IBinarySerialize
        {
            public HOOK_REPLY_HEADER Header;
            public HOOK_REPLY_CLIENT_INFO_V1 ClientInfoV1;

            public UInt32 FixedSize
            {
                get
                {
                    if (1 == Header.ContentVersion)
                    {
                        return ClientInfoV1.FixedSize;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }

                set
                {
                    if (1 == Header.ContentVersion)
                    {
                        ClientInfoV1.FixedSize = value;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }
            }

            public UInt32 ProcessId
            {
                get
                {
                    if (1 == Header.ContentVersion)
                    {
                        return ClientInfoV1.ProcessId;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }

                set
                {
                    if (1 == Header.ContentVersion)
                    {
                        ClientInfoV1.ProcessId = value;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }
            }

            public IntPtr ServiceProcessHandle
            {
                get
                {
                    if (1 == Header.ContentVersion)
                    {
                        return ClientInfoV1.ServiceProcessHandle;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }

                set
                {
                    if (1 == Header.ContentVersion)
                    {
                        ClientInfoV1.ServiceProcessHandle = value;
                    }
                    else
                    {
                        throw new Exception("Not supported version");
                    }
                }
            }

            public void Read(BinaryReader r)
            {
                Header.Read(r);

                if (0 == Header.ContentSize)
                {
                    return;
                }

                // Content with another version or a size other than 1056 is left unread, so
                // ClientInfoV1 stays at its default: null path arrays and a zero handle.
                if ((1 == Header.ContentVersion) &&
                    (Marshal.SizeOf(ClientInfoV1) == Header.ContentSize))
                {
                    ClientInfoV1.Read(r);
                }
            }

            public void Write(BinaryWriter w)
            {
                Header.Write(w);

                if (0 == Header.ContentSize)
                {
                    return;
                }

                if ((1 == Header.ContentVersion) &&
                    (Marshal.SizeOf(ClientInfoV1) == Header.ContentSize))
                {
                    ClientInfoV1.Write(w);
                }
            }
        }
#endregion
    }
}
