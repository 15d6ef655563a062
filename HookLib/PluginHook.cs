/*
 * Runs the host side of a named-pipe protocol between this process, hooked game processes and a
 * config center. ListenPipe accepts one fixed-layout request per connection. HandleConnection
 * decodes it with the GAMEPLUS_* structs, routes it to HookControllerMap, HookClient or
 * HookConfigCenter, writes one reply, then re-arms the pipe. Configuration changes and
 * video-viewer count changes go out the other way, as GAMEPLUS_UPDATE_V1 packets, through
 * ChangeConfig, UpdateViewerCount and the Update overloads. lock(this) serializes Apply,
 * HandleConnection and Dispose. _viewerLock guards the shared viewer state, and wherever both
 * locks are held, lock(this) is taken first.
 */
namespace HookLib
{ 
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Microsoft.SqlServer.Server;
    using TorneNia;

    using UtilityLib;

    /// <summary>
    /// Plugin Library entry class for GAMEPLUS
    /// </summary>
    public sealed class PluginHook : IDisposable
    {
        #region members
        /// <summary>
        /// ListenPipe appends "_" and the session id to this name, so session 1 listens on this
        /// name plus "_1" and each session gets its own pipe.
        /// </summary>
        public const string GAMEPLUS_HOOKCLIENT_PIPE_NAME = @"Local\ELVAVEL_GamePlus_HookClient_Pipe";

        /// <summary>
        /// Passed unchanged to HookControllerMap; the session suffix is added only to the client
        /// and config-center pipe names in this class.
        /// </summary>
        public const string GAMEPLUS_HOOKCONTROLLER_PIPE_NAME = @"Local\ELVAVEL_GamePlus_HookController_Pipe";

        /// <summary>
        /// Event name handed to HookControllerMap; the handle the map returns from Add is sent back
        /// to the hooked process in the INITIALIZE reply.
        /// </summary>
        public const string GAMEPLUS_HOOKCONTROLLER_ALLOWLISTUPDATEEVENT_NAME = @"ELVAVEL_GamePlus_HookController_AllowListUpdateEvent";

        /// <summary>
        /// Apply appends "_" and the session id to this name before creating HookConfigCenter, the
        /// same scheme ListenPipe uses.
        /// </summary>
        public const string GAMEPLUS_HOOKCONFIGCENTER_PIPE_NAME = @"Local\ELVAVEL_GamePlus_HookConfigCenter_Pipe";

        /// <summary>
        /// Config-center commands use 0 to 3 and hook-controller commands use 0x1000 to 0x1003, so
        /// the two groups never collide. GAMEPLUS_REQUEST_V1.Read picks the payload layout from
        /// these values.
        /// </summary>
        public const UInt32 GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_INITIALIZE = 0;
        public const UInt32 GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_UNINITIALIZE = 1;
        public const UInt32 GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_HOTKEYEVENT = 2;
        public const UInt32 GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_MOVEEVENT = 3;

        /// <summary>
        /// Commands that a hooked process sends on the client pipe, handled in HandleConnection.
        /// </summary>
        public const UInt32 GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_INITIALIZE = 0x1000;
        public const UInt32 GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_UNINITIALIZE = 0x1001;
        public const UInt32 GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_CHECK = 0x1002;
        public const UInt32 GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_OVERLAY_UPDATE = 0x1003;

        /// <summary>
        /// Selects which body GAMEPLUS_REPLY_V1 reads or writes after the header.
        /// </summary>
        public const UInt32 GAMEPLUS_REPLY_CONTENT_TYPE_INGAME_CONFIG = 1;
        public const UInt32 GAMEPLUS_REPLY_CONTENT_TYPE_INCENTER_CONFIG = 2;
        public const UInt32 GAMEPLUS_REPLY_CONTENT_TYPE_INGAME_CONFIG_EVENT = 3;

        /// <summary>
        /// Stored in the upper 31 bits of GAMEPLUS_REPLY_HEADER.ResultAndErrorCode, above the
        /// result bit.
        /// </summary>
        public const UInt32 GAMEPLUS_REPLY_ERRORCODE_NOERROR = 0;
        public const UInt32 GAMEPLUS_REPLY_ERRORCODE_CLIENT_DISCONNECTED = 1;
        public const UInt32 GAMEPLUS_REPLY_ERRORCODE_NOTSUPPORTED_CONTROLLER = 0x1000;
        public const UInt32 GAMEPLUS_REPLY_ERRORCODE_CONTROLLER_CREATE_FAILED = 0x1001;
        public const UInt32 GAMEPLUS_REPLY_ERRORCODE_NOT_EXIST_CONTROLLER = 0x1002;
        public const UInt32 GAMEPLUS_REPLY_ERRORCODE_NOT_ALLOWED_CONTROLLER = 0x1003;

        /// <summary>
        /// Selects which GAMEPLUS_UPDATE_V1 field the Content property maps to, and the body size
        /// that Read and Write expect.
        /// </summary>
        public const UInt32 GAMEPLUS_UPDATE_CONTENT_TYPE_INGAME_CONFIG = 1;
        public const UInt32 GAMEPLUS_UPDATE_CONTENT_TYPE_INCENTER_CONFIG = 2;
        public const UInt32 GAMEPLUS_UPDATE_CONTENT_TYPE_HOTKEY_EVENT = 3;
        public const UInt32 GAMEPLUS_UPDATE_CONTENT_TYPE_MOVE_EVENT = 4;
        public const UInt32 GAMEPLUS_UPDATE_CONTENT_TYPE_VIDEO_VIEWER = 5;

        /// <summary>
        /// The values are 65536 and 131072, one bit each. HandleConnection compares
        /// OverlayInfoV1.OverlayId with the video id only, and the HookRemoved handler counts
        /// overlays with the video id.
        /// </summary>
        public const Int32 GAMEPLUS_OVERLAY_ID_VIDEO = 1 << 16;
        public const Int32 GAMEPLUS_OVERLAY_ID_CONSOLE = 1 << 17;

        /// <summary>
        /// Every header's ClientId must equal this value, or that header's Read and Write throw
        /// "Invalid id or size".
        /// </summary>
        public readonly static Guid GAMEPLUS_ID = new Guid("{F8A028D2-7641-40AF-8B35-ADEF1D8D8236}");
        /// <summary>
        /// Takes the directory of the entry assembly's CodeBase URI and undoes percent escapes, so
        /// a folder named "My Games" is not left as "My%20Games". Both allow-list paths are handed
        /// to HookClient in the constructor.
        /// </summary>
        public readonly static string ALLOWLISTPATH = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString((new UriBuilder(Assembly.GetEntryAssembly().CodeBase)).Path)), @"GamePlusAllowList.xml");
        public readonly static string USERDEFINED_ALLOWLISTPATH = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString((new UriBuilder(Assembly.GetEntryAssembly().CodeBase)).Path)), @"UserDefinedAllowList.xml");

        /// <summary>
        /// Becomes true only when Apply has opened the pipe, started the config center and
        /// connected HookClient. Dispose sets it back to false.
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Sequential layout with Pack 4: 16 id bytes plus four UInt32 fields gives 32 bytes. Size
        /// must carry that marshalled size, which callers fill with Marshal.SizeOf of the header
        /// type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct GAMEPLUS_REQUEST_HEADER : IBinarySerialize
        {
            public const int CLIENTID_SIZE = 16;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CLIENTID_SIZE)]
            public byte[] ClientIdBytes;

            /// <summary>
            /// Marshalled size of this header, 32 bytes; Read and Write reject any other value.
            /// </summary>
            public UInt32 Size;
            /// <summary>
            /// HandleConnection uses this as the key for hook-controller and config-center
            /// registrations.
            /// </summary>
            public UInt32 ThreadId;
            public UInt32 Command;
            /// <summary>
            /// Payload byte count after the header; GAMEPLUS_REQUEST_V1.Read requires it to match
            /// exactly the size expected for the command.
            /// </summary>
            public UInt32 ContentSize;

            /// <summary>
            /// ClientIdBytes must hold 16 bytes; the Guid constructor throws on any other length,
            /// including a short read at end of stream.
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
            /// Reads the fields in declaration order, little-endian as BinaryReader reads them. It
            /// then throws if Size is not 32 or the id differs from GAMEPLUS_ID, so a stray writer
            /// on the pipe is rejected before any payload is read.
            /// </summary>
            public void Read(BinaryReader r)
            {
                ClientIdBytes = r.ReadBytes(GAMEPLUS_REQUEST_HEADER.CLIENTID_SIZE);
                Size = r.ReadUInt32();
                ThreadId = r.ReadUInt32();
                Command = r.ReadUInt32();
                ContentSize = r.ReadUInt32();

                if (Size != Marshal.SizeOf(this)
                    || GAMEPLUS_ID != ClientId)
                {
                    throw new Exception("Invalid id or size");
                }
            }

            /// <summary>
            /// Writes all fields first and checks afterwards. ClientIdBytes must already hold at
            /// least 16 bytes, which setting ClientId provides.
            /// </summary>
            public void Write(BinaryWriter w)
            {
                w.Write(ClientIdBytes, 0, CLIENTID_SIZE);
                w.Write(Size);
                w.Write(ThreadId);
                w.Write(Command);
                w.Write(ContentSize);

                if (Size != Marshal.SizeOf(this)
                    || GAMEPLUS_ID != ClientId)
                {
                    throw new Exception("Invalid id or size");
                }
            }
        }

        /// <summary>
        /// Same 32-byte shape as the request header, with ResultAndErrorCode in place of ThreadId
        /// and Command.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct GAMEPLUS_REPLY_HEADER : IBinarySerialize
        {
            public const int CLIENTID_SIZE = 16;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CLIENTID_SIZE)]
            public byte[] ClientIdBytes;

            public UInt32 Size;
            public UInt32 ResultAndErrorCode;
            public UInt32 ContentType;
            public UInt32 ContentSize;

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
            /// Bit 0 of ResultAndErrorCode. The setter touches only that bit, so the error code is
            /// kept.
            /// </summary>
            public bool Result
            {
                get
                {
                    return ((ResultAndErrorCode & 1) != 0) ? true : false;
                }

                set
                {
                    if (value == true)
                    {
                        ResultAndErrorCode |= 1;
                    }
                    else
                    {
                        ResultAndErrorCode &= ~((UInt32)1);
                    }
                }
            }

            /// <summary>
            /// Bits 1 to 31. Setting ErrorCode to 0x1003 with Result true gives ResultAndErrorCode
            /// 0x2007, and the getter returns 0x2007 &gt;&gt; 1 = 0x1003.
            /// </summary>
            public UInt32 ErrorCode
            {
                get
                {
                    return ResultAndErrorCode >> 1;
                }

                set
                {
                    // Keeps the current result bit, so Result and ErrorCode can be set in either
                    // order. The top bit of value is shifted out, so codes must fit in 31 bits.
                    ResultAndErrorCode = (ResultAndErrorCode & 1) | ((value << 1) & ~((UInt32)1));
                }
            }

            public void Read(BinaryReader r)
            {
                ClientIdBytes = r.ReadBytes(GAMEPLUS_REPLY_HEADER.CLIENTID_SIZE);
                Size = r.ReadUInt32();
                ResultAndErrorCode = r.ReadUInt32();
                ContentType = r.ReadUInt32();
                ContentSize = r.ReadUInt32();

                if (Size != Marshal.SizeOf(this)
                    || GAMEPLUS_ID != ClientId)
                {
                    throw new Exception("Invalid id or size");
                }
            }

            public void Write(BinaryWriter w)
            {
                w.Write(ClientIdBytes, 0, CLIENTID_SIZE);
                w.Write(Size);
                w.Write(ResultAndErrorCode);
                w.Write(ContentType);
                w.Write(ContentSize);

                if (Size != Marshal.SizeOf(this)
                    || GAMEPLUS_ID != ClientId)
                {
                    throw new Exception("Invalid id or size");
                }
            }
        }

        /// <summary>
        /// Header for packets pushed to controllers and the config center. Reserved is never set in
        /// this class, so it is always written as 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct GAMEPLUS_UPDATE_HEADER : IBinarySerialize
        {
            public const int CLIENTID_SIZE = 16;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CLIENTID_SIZE)]
            public byte[] ClientIdBytes;

            public UInt32 Size;
            public UInt32 Reserved;
            public UInt32 ContentType;
            public UInt32 ContentSize;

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

            public void Read(BinaryReader r)
            {
                ClientIdBytes = r.ReadBytes(GAMEPLUS_UPDATE_HEADER.CLIENTID_SIZE);
                Size = r.ReadUInt32();
                Reserved = r.ReadUInt32();
                ContentType = r.ReadUInt32();
                ContentSize = r.ReadUInt32();

                if (Size != Marshal.SizeOf(this)
                    || GAMEPLUS_ID != ClientId)
                {
                    throw new Exception("Invalid id or size");
                }
            }

            public void Write(BinaryWriter w)
            {
                w.Write(ClientIdBytes, 0, CLIENTID_SIZE);
                w.Write(Size);
                w.Write(Reserved);
                w.Write(ContentType);
                w.Write(ContentSize);

                if (Size != Marshal.SizeOf(this)
                    || GAMEPLUS_ID != ClientId)
                {
                    throw new Exception("Invalid id or size");
                }
            }
        }

        /// <summary>
        /// One struct holds every possible request payload. Read fills only the field that matches
        /// Header.Command; the others stay null or default.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct GAMEPLUS_REQUEST_V1 : IBinarySerialize
        {
            public GAMEPLUS_REQUEST_HEADER Header;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = HOTKEY_EVENT_SIZE)]
            public byte[] HotkeyEvent;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MOVE_EVENT_SIZE)]
            public byte[] MoveEvent;

            public HookAccessItem.HOOK_APP_INFO_V1 AppInfoV1;
            public HookController.HOOK_OVERLAY_INFO_V1 OverlayInfoV1;

            /// <summary>
            /// Hotkey events are 16 bytes and move events 24 bytes. TargetId reads bytes 4 to 7 of
            /// either one.
            /// </summary>
            public const int HOTKEY_EVENT_SIZE = 16;
            public const int MOVE_EVENT_SIZE = 24;

            /// <summary>
            /// Works only for hotkey and move requests whose payload was read at full size. Any
            /// other command throws, so HandleConnection reads it only inside those two branches.
            /// </summary>
            public UInt32 TargetId
            {
                get
                {
                    if (Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_HOTKEYEVENT)
                    {
                        if (HotkeyEvent != null && HotkeyEvent.Length >= PluginHook.GAMEPLUS_REQUEST_V1.HOTKEY_EVENT_SIZE)
                        {
                            return BitConverter.ToUInt32(HotkeyEvent, 4);
                        }
                    }
                    else if (Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_MOVEEVENT)
                    {
                        if (MoveEvent != null && MoveEvent.Length >= PluginHook.GAMEPLUS_REQUEST_V1.MOVE_EVENT_SIZE)
                        {
                            return BitConverter.ToUInt32(MoveEvent, 4);
                        }
                    }
                    
                    throw new Exception("Invalid property");
                }
            }

            /// <summary>
            /// The header is read and validated first, because its Command and ContentSize decide
            /// how many bytes follow. Commands without a payload, such as both UNINITIALIZE
            /// commands and config-center INITIALIZE, read nothing after the header.
            /// </summary>
            public void Read(BinaryReader r)
            {
                Header.Read(r);

                if (Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_HOTKEYEVENT)
                {
                    if (Header.ContentSize == HOTKEY_EVENT_SIZE)
                    {
                        HotkeyEvent = r.ReadBytes(GAMEPLUS_REQUEST_V1.HOTKEY_EVENT_SIZE);
                    }
                    else
                    {
                        throw new Exception("Invalid content size");
                    }
                }
                else if(Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_MOVEEVENT)
                {
                    if (Header.ContentSize == MOVE_EVENT_SIZE)
                    {
                        MoveEvent = r.ReadBytes(GAMEPLUS_REQUEST_V1.MOVE_EVENT_SIZE);
                    }
                    else
                    {
                        throw new Exception("Invalid content size");
                    }
                }
                else if (Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_INITIALIZE
                    || Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_CHECK)
                {
                    // The size of the app-info struct is compared with ContentSize, so a peer
                    // built with a different layout fails here instead of being half-read.
                    if (Header.ContentSize == Marshal.SizeOf(AppInfoV1))
                    {
                        AppInfoV1.Read(r);
                    }
                    else
                    {
                        throw new Exception("Invalid content size");
                    }
                }
                else if (Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_OVERLAY_UPDATE)
                {
                    if (Header.ContentSize == Marshal.SizeOf(OverlayInfoV1))
                    {
                        OverlayInfoV1.Read(r);
                    }
                    else
                    {
                        throw new Exception("Invalid content size");
                    }
                }
            }

            /// <summary>
            /// Mirrors Read branch by branch. ContentSize must match the payload or it throws, and
            /// the payload arrays must be non-null.
            /// </summary>
            public void Write(BinaryWriter w)
            {
                Header.Write(w);

                if (Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_HOTKEYEVENT)
                {
                    if (Header.ContentSize == HOTKEY_EVENT_SIZE)
                    {
                        w.Write(HotkeyEvent, 0, GAMEPLUS_REQUEST_V1.HOTKEY_EVENT_SIZE);
                    }
                    else
                    {
                        throw new Exception("Invalid content size");
                    }
                }
                else if (Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_MOVEEVENT)
                {
                    if (Header.ContentSize == MOVE_EVENT_SIZE)
                    {
                        w.Write(MoveEvent, 0, GAMEPLUS_REQUEST_V1.MOVE_EVENT_SIZE);
                    }
                    else
                    {
                        throw new Exception("Invalid content size");
                    }
                }
                else if (Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_INITIALIZE
                    || Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_CHECK)
                {
                    if (Header.ContentSize == Marshal.SizeOf(AppInfoV1))
                    {
                        AppInfoV1.Write(w);
                    }
                    else
                    {
                        throw new Exception("Invalid content size");
                    }
                }
                else if (Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_OVERLAY_UPDATE)
                {
                    if (Header.ContentSize == Marshal.SizeOf(OverlayInfoV1))
                    {
                        OverlayInfoV1.Write(w);
                    }
                    else
                    {
                        throw new Exception("Invalid content size");
                    }
                }
            }
        }

        /// <summary>
        /// Reply to one client-pipe request. Only the field selected by Header.ContentType is read
        /// or written.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct GAMEPLUS_REPLY_V1 : IBinarySerialize
        {
            public GAMEPLUS_REPLY_HEADER Header;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = INGAME_CONFIG_SIZE)]
            public byte[] InGameConfig;

            /// <summary>
            /// Variable-length config-center payload; its length travels in Header.ContentSize.
            /// </summary>
            public byte[] InCenterConfig;

            /// <summary>
            /// Handle stored as 64 bits so the wire field is 8 bytes whatever the bitness of the
            /// process.
            /// </summary>
            public Int64 AllowListUpdateEventHandleCombind;

            /// <summary>
            /// An in-game config is 120 bytes; the config-plus-event body is those 120 bytes plus
            /// the 8-byte handle, 128 in total.
            /// </summary>
            public const int INGAME_CONFIG_SIZE = 120;
            public const int INGAME_CONFIG_EVENT_SIZE = 128;

            /// <summary>
            /// On a 32-bit process, new IntPtr(Int64) throws OverflowException for a value outside
            /// Int32, and the getter then returns IntPtr.Zero.
            /// </summary>
            public IntPtr AllowListUpdateEventHandle
            {
                get
                {
                    try
                    {
                        return new IntPtr(AllowListUpdateEventHandleCombind);
                    }
                    catch
                    {
                        return IntPtr.Zero;
                    }
                }

                set
                {
                    AllowListUpdateEventHandleCombind = value.ToInt64();
                }
            }

            /// <summary>
            /// A zero ContentSize means a header-only reply. For fixed-size types the body is read
            /// only when ContentSize matches exactly; otherwise the fields stay null.
            /// </summary>
            public void Read(BinaryReader r)
            {
                Header.Read(r);

                if (Header.ContentSize == 0)
                {
                    return;
                }

                if (Header.ContentType == GAMEPLUS_REPLY_CONTENT_TYPE_INGAME_CONFIG)
                {
                    if (Header.ContentSize == INGAME_CONFIG_SIZE)
                    {
                        InGameConfig = r.ReadBytes(INGAME_CONFIG_SIZE);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_REPLY_CONTENT_TYPE_INCENTER_CONFIG)
                {
                    if (Header.ContentSize > 0)
                    {
                        InCenterConfig = r.ReadBytes((int)Header.ContentSize);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_REPLY_CONTENT_TYPE_INGAME_CONFIG_EVENT)
                {
                    // 128 = 120 config bytes followed by the 8-byte handle, read in that order.
                    if (Header.ContentSize == INGAME_CONFIG_EVENT_SIZE)
                    {
                        InGameConfig = r.ReadBytes(INGAME_CONFIG_SIZE);
                        AllowListUpdateEventHandleCombind = r.ReadInt64();
                    }
                }
            }

            /// <summary>
            /// Writes the body only when ContentSize matches the data; a header-only reply such as
            /// UNINITIALIZE returns after the header.
            /// </summary>
            public void Write(BinaryWriter w)
            {
                Header.Write(w);

                if (Header.ContentSize == 0)
                {
                    return;
                }

                if (Header.ContentType == GAMEPLUS_REPLY_CONTENT_TYPE_INGAME_CONFIG)
                {
                    if (Header.ContentSize == INGAME_CONFIG_SIZE)
                    {
                        w.Write(InGameConfig, 0, INGAME_CONFIG_SIZE);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_REPLY_CONTENT_TYPE_INCENTER_CONFIG)
                {
                    // InCenterConfig must be non-null and its length must equal ContentSize, or no
                    // body is written.
                    if (InCenterConfig != null && Header.ContentSize == InCenterConfig.Length)
                    {
                        w.Write(InCenterConfig);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_REPLY_CONTENT_TYPE_INGAME_CONFIG_EVENT)
                {
                    if (Header.ContentSize == INGAME_CONFIG_EVENT_SIZE)
                    {
                        w.Write(InGameConfig, 0, INGAME_CONFIG_SIZE);
                        w.Write(AllowListUpdateEventHandleCombind);
                    }
                }
            }
        }

        /// <summary>
        /// Outbound update packet. Every builder in this class sets Header.ContentType before
        /// Content, because the Content setter routes by type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct GAMEPLUS_UPDATE_V1 : IBinarySerialize
        {
            public GAMEPLUS_UPDATE_HEADER Header;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = INGAME_CONFIG_SIZE)]
            public byte[] InGameConfig;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = HOTKEY_EVENT_SIZE)]
            public byte[] HotkeyEvent;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MOVE_EVENT_SIZE)]
            public byte[] MoveEvent;

            /// <summary>
            /// Config-center payloads have variable length; video-viewer payloads are 8 bytes, as
            /// built by GAMEPLUS_VIDEO_VIEWER.ToArray.
            /// </summary>
            public byte[] InCenterConfig;
            public byte[] VideoViewer;

            public const int INGAME_CONFIG_SIZE = 120;
            public const int HOTKEY_EVENT_SIZE = 16;
            public const int MOVE_EVENT_SIZE = 24;
            public const int VIDEO_VIEWER_SIZE = 8;

            /// <summary>
            /// Maps the header's content type to one payload field. An unknown type throws on both
            /// get and set.
            /// </summary>
            public byte[] Content
            {
                get
                {
                    if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_INGAME_CONFIG)
                    {
                        return InGameConfig;
                    }
                    else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_INCENTER_CONFIG)
                    {
                        return InCenterConfig;
                    }
                    else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_HOTKEY_EVENT)
                    {
                        return HotkeyEvent;
                    }
                    else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_MOVE_EVENT)
                    {
                        return MoveEvent;
                    }
                    else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_VIDEO_VIEWER)
                    {
                        return VideoViewer;
                    }
                    throw new Exception("Invalid content type");
                }

                set
                {
                    if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_INGAME_CONFIG)
                    {
                        InGameConfig = value;
                    }
                    else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_INCENTER_CONFIG)
                    {
                        InCenterConfig = value;
                    }
                    else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_HOTKEY_EVENT)
                    {
                        HotkeyEvent = value;
                    }
                    else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_MOVE_EVENT)
                    {
                        MoveEvent = value;
                    }
                    else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_VIDEO_VIEWER)
                    {
                        VideoViewer = value;
                    }
                    else
                    {
                        throw new Exception("Invalid content type");
                    }
                }
            }

            /// <summary>
            /// Same rules as the reply Read. The in-center branch reads exactly ContentSize bytes;
            /// every other type needs an exact size match.
            /// </summary>
            public void Read(BinaryReader r)
            {
                Header.Read(r);

                if (Header.ContentSize == 0)
                {
                    return;
                }

                if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_INGAME_CONFIG)
                {
                    if (Header.ContentSize == INGAME_CONFIG_SIZE)
                    {
                        InGameConfig = r.ReadBytes(INGAME_CONFIG_SIZE);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_INCENTER_CONFIG)
                {
                    InCenterConfig = r.ReadBytes((int)Header.ContentSize);
                }
                else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_HOTKEY_EVENT)
                {
                    if (Header.ContentSize == HOTKEY_EVENT_SIZE)
                    {
                        HotkeyEvent = r.ReadBytes(GAMEPLUS_UPDATE_V1.HOTKEY_EVENT_SIZE);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_MOVE_EVENT)
                {
                    if (Header.ContentSize == MOVE_EVENT_SIZE)
                    {
                        MoveEvent = r.ReadBytes(GAMEPLUS_UPDATE_V1.MOVE_EVENT_SIZE);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_VIDEO_VIEWER)
                {
                    if (Header.ContentSize == VIDEO_VIEWER_SIZE)
                    {
                        VideoViewer = r.ReadBytes(GAMEPLUS_UPDATE_V1.VIDEO_VIEWER_SIZE);
                    }
                }
            }

            /// <summary>
            /// For in-center content, InCenterConfig must hold at least ContentSize bytes or
            /// BinaryWriter throws. For fixed-size types the array must hold the full constant
            /// length.
            /// </summary>
            public void Write(BinaryWriter w)
            {
                Header.Write(w);

                if (Header.ContentSize == 0)
                {
                    return;
                }

                if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_INGAME_CONFIG)
                {
                    if (Header.ContentSize == INGAME_CONFIG_SIZE)
                    {
                        w.Write(InGameConfig, 0, INGAME_CONFIG_SIZE);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_INCENTER_CONFIG)
                {
                    w.Write(InCenterConfig, 0, (int)Header.ContentSize);
                }
                else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_HOTKEY_EVENT)
                {
                    if (Header.ContentSize == HOTKEY_EVENT_SIZE)
                    {
                        w.Write(HotkeyEvent, 0, GAMEPLUS_UPDATE_V1.HOTKEY_EVENT_SIZE);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_MOVE_EVENT)
                {
                    if (Header.ContentSize == MOVE_EVENT_SIZE)
                    {
                        w.Write(MoveEvent, 0, GAMEPLUS_UPDATE_V1.MOVE_EVENT_SIZE);
                    }
                }
                else if (Header.ContentType == GAMEPLUS_UPDATE_CONTENT_TYPE_VIDEO_VIEWER)
                {
                    if (Header.ContentSize == VIDEO_VIEWER_SIZE)
                    {
                        w.Write(VideoViewer, 0, GAMEPLUS_UPDATE_V1.VIDEO_VIEWER_SIZE);
                    }
                }
            }
        }

        /// <summary>
        /// Video state that UpdateViewerCount serializes and that ToCenterConfig receives as the
        /// Count argument.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct GAMEPLUS_VIDEO_VIEWER
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool IsEnabled;
            public UInt32 Count;

            /// <summary>
            /// Builds 8 bytes: byte 0 holds IsEnabled and bytes 4 to 7 hold Count. With IsEnabled
            /// true and Count 3 on a little-endian machine this gives 01 00 00 00 03 00 00 00.
            /// </summary>
            public byte[] ToArray()
            {
                byte[] result = new byte[PluginHook.GAMEPLUS_UPDATE_V1.VIDEO_VIEWER_SIZE];
                System.Buffer.BlockCopy(BitConverter.GetBytes(IsEnabled), 0, result, 0, 1);
                System.Buffer.BlockCopy(BitConverter.GetBytes(Count), 0, result, 4, 4);
                return result;
            }
        }
        #endregion

        #region internal members
        /// <summary>
        /// Null whenever the pipe is not listening. HandleConnection treats null as the signal to
        /// stop, which lets ClosePipe end the accept loop.
        /// </summary>
        private NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Most recent configuration; ChangeConfig replaces it and every reply and update builds
        /// its content from it.
        /// </summary>
        private IGamePlusConfig _config;
        /// <summary>
        /// Created once in the constructor and never replaced, so HandleConnection and the Update
        /// overloads use it without checking for null.
        /// </summary>
        private HookControllerMap _hookControllers;
        private HookClient _hookClient;
        /// <summary>
        /// Exists only while IsStarted is true. HandleConnection calls it for config-center
        /// commands without a null check, and an exception there is logged.
        /// </summary>
        private HookConfigCenter _hookConfigCenter;
        /// <summary>
        /// A struct field; it is changed and read under _viewerLock in ChangeConfig,
        /// UpdateViewerCount and HandleConnection.
        /// </summary>
        private GAMEPLUS_VIDEO_VIEWER _viewer;
        private object _viewerLock;
        private bool _disposed;

        /// <summary>
        /// HookControllerMap raises these through the lambdas in the constructor, so subscribers
        /// added later are still called.
        /// </summary>
        public HookEventHandler HookAdded;
        public HookEventHandler HookRemoved;
        #endregion
        #region constructor/destructor

        /// <summary>
        /// Create PluginHook
        /// </summary>
        /// <param name="config">IGamePlusConfig</param>
        public PluginHook(IGamePlusConfig config)
        {
            // _viewerLock is created first because Apply at the end of the constructor already
            // takes it inside ChangeConfig.
            _viewerLock = new object();

            // When a hook goes away, the video-overlay count is recomputed on a thread-pool task,
            // and the config center is told only if the count changed.
            HookRemoved += new HookEventHandler((object sender, HookEventArgs e) =>
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    UInt32 count = _hookControllers.FindOverlay(GAMEPLUS_OVERLAY_ID_VIDEO);
                    UpdateViewerCount(count);
                });
            });

            // The lambdas read the event fields when they run, not when the map is built, so later
            // subscribers are called and a null event is skipped.
            _hookControllers = new HookControllerMap(GAMEPLUS_HOOKCONTROLLER_PIPE_NAME, GAMEPLUS_HOOKCONTROLLER_ALLOWLISTUPDATEEVENT_NAME, (sender, e) => HookAdded?.Invoke(sender, e), (sender, e) => HookRemoved?.Invoke(sender, e));
            // The client receives the map so that hook controllers are registered in it;
            // HandleConnection asks this client whether an app is allowed.
            _hookClient = new HookClient(GAMEPLUS_ID, ALLOWLISTPATH, USERDEFINED_ALLOWLISTPATH, _hookControllers);
            // On this first call _hookConfigCenter is still null, so only the in-game config is
            // pushed; the config center is created inside Apply afterwards.
            Apply(config);
        }

        /// <summary>
        /// Start or update configuration
        /// </summary>
        /// <param name="config">IGamePlusConfig</param>
        public void Apply(IGamePlusConfig config)
        {
            // Throws once Dispose has run, and ignores a null config, so Apply(null) never starts
            // anything.
            if (_disposed)
            {
                throw new ObjectDisposedException("Disposed PluginHook");
            }

            if (config == null)
            {
                return;
            }

            // Shares the lock with HandleConnection and Dispose, so startup cannot interleave with
            // a request or a teardown.
            lock (this)
            {
                ChangeConfig(config);

                // Startup runs only on the first successful call; later calls just push the new
                // config. If ListenPipe fails, nothing else is started and the next Apply tries
                // again.
                if (IsStarted == false && ListenPipe())
                {
                    // The config center gets its own session-suffixed pipe and calls back into
                    // HandleRequestConfig and HandleNotifyEvent.
                    _hookConfigCenter = new HookConfigCenter(
                        GAMEPLUS_HOOKCONFIGCENTER_PIPE_NAME + "_" + Process.GetCurrentProcess().SessionId,
                        new HookConfigCenter.ManagedRequestConfigProc(HandleRequestConfig),
                        new HookConfigCenter.ManagedNotifyEventProc(HandleNotifyEvent));
                    _hookConfigCenter.Run();
                    // If the client cannot connect, everything started above is undone so that a
                    // later Apply can retry from a clean state.
                    IsStarted = _hookClient.Connect();

                    if (IsStarted == false)
                    {
                        _hookConfigCenter.Close();
                        _hookConfigCenter = null;
                        ClosePipe();
                        TracingManager.WriteLine(TraceLevel.Error, "Failed to connect to BRIVERIAHookService");

                        return;
                    }

                    TracingManager.WriteLine(TraceLevel.Info, "Connected to BRIVERIAHookService");
                }
            }
        }

        /// <summary>
        /// Change configuration for running instance
        /// </summary>
        /// <param name="config">IGamePlusConfig</param>
        public void ChangeConfig(IGamePlusConfig config)
        {
            // Not locked on its own: Apply calls it under lock(this), while direct callers run it
            // concurrently with requests. A null config is ignored.
            if (config == null)
            {
                return;
            }

            _config = config;

            // Each of the two pushes has its own try, so a failure sending to the controllers
            // still lets the config center be updated.
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // The in-game config must be at least 120 bytes. Packet.Write copies exactly
                    // 120 bytes, and a shorter array throws, which is logged and skipped.
                    GAMEPLUS_UPDATE_V1 packet = new GAMEPLUS_UPDATE_V1();
                    packet.Header.ClientId = GAMEPLUS_ID;
                    packet.Header.Size = (UInt32)Marshal.SizeOf(typeof(GAMEPLUS_UPDATE_HEADER));
                    packet.Header.ContentType = GAMEPLUS_UPDATE_CONTENT_TYPE_INGAME_CONFIG;
                    packet.Header.ContentSize = GAMEPLUS_UPDATE_V1.INGAME_CONFIG_SIZE;
                    // ContentType is set before Content because the Content setter chooses the
                    // field from the type.
                    packet.Content = _config.ToGameConfig();
                    packet.Write(new BinaryWriter(ms));

                    // The in-game config is sent to every hook controller without a process
                    // filter.
                    _hookControllers.Update(ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Error, ex);
            }

            try
            {
                // Held so that the count read for ToCenterConfig matches the IsEnabled value just
                // stored.
                lock (_viewerLock)
                {
                    // IsEnabled changes even when no config center exists yet, so the next center
                    // config picks it up.
                    _viewer.IsEnabled = _config.IsVideoEnabled;

                    if (_hookConfigCenter != null)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            byte[] config2 = _config.ToCenterConfig(_viewer.Count);
                            GAMEPLUS_UPDATE_V1 packet = new GAMEPLUS_UPDATE_V1();
                            packet.Header.ClientId = GAMEPLUS_ID;
                            packet.Header.Size = (UInt32)Marshal.SizeOf(typeof(GAMEPLUS_UPDATE_HEADER));
                            packet.Header.ContentType = GAMEPLUS_UPDATE_CONTENT_TYPE_INCENTER_CONFIG;
                            packet.Header.ContentSize = (UInt32)config2.Length;
                            packet.Content = config2;
                            packet.Write(new BinaryWriter(ms));

                            _hookConfigCenter.Update(ms.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Error, ex);
            }
        }
        #endregion
        #region private methods
        /// <summary>
        /// Start named pipe server with Pipe definition name
        /// </summary>
        /// <returns>true if OK</returns>
        private bool ListenPipe()
        {
            try
            {
                // Builds the pipe's access list: one extra rule from the SID string given here
                // when the OS version is 6.2 or later, and read-write access for the world SID in
                // every case.
                PipeSecurity sec = new PipeSecurity();
                Version osver = Environment.OSVersion.Version;
                if (osver.Major > 6 || (osver.Major == 6 && osver.Minor >= 2))
                {
                    sec.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier("S-1-15-2-1"), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
                }

                sec.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

                // Byte mode, asynchronous, up to 10 instances and 4096-byte buffers each way. The
                // access list is applied only on Win32NT platforms.
                _pipeServer = new NamedPipeServerStream(
                    GAMEPLUS_HOOKCLIENT_PIPE_NAME + "_" + Process.GetCurrentProcess().SessionId,
                    PipeDirection.InOut,
                    10,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    4096, // Inbuffer
                    4096, // Outbuffer
                    Environment.OSVersion.Platform == PlatformID.Win32NT ? sec : null);

                // Starts the accept loop; HandleConnection runs once per client and arms the next
                // wait itself.
                _pipeServer.BeginWaitForConnection(new AsyncCallback(HandleConnection), null);
            }
            catch (Exception ex)
            {
                ClosePipe();
                TracingManager.WriteLine(TraceLevel.Error, ex);
            }

            // True only if both creating the pipe and starting the wait succeeded, because the
            // catch clears _pipeServer through ClosePipe.
            return (_pipeServer != null);
        }

        /// <summary>
        /// close pipe if pipe is opened
        /// </summary>
        private void ClosePipe()
        {
            // Exceptions from Close are swallowed and the field is cleared in every case, so
            // ClosePipe is safe to call when the pipe is already gone.
            try
            {
                if (_pipeServer != null)
                {
                    _pipeServer.Close();
                }
            }
            catch
            {
                ;
            }

            _pipeServer = null;
        }

        /// <summary>
        /// Process client request
        /// </summary>
        /// <param name="iar">IAsyncResult</param>
        private void HandleConnection(IAsyncResult iar)
        {
            // Runs on a thread-pool thread for each accepted client, under the same lock as Apply
            // and Dispose, so requests are handled one at a time.
            lock (this)
            {
                // Closing the pipe completes the pending wait; with _pipeServer cleared, the loop
                // stops here instead of re-arming.
                if (_pipeServer == null)
                {
                    return;
                }

                bool connected = false;

                try
                {
                    // A failed connect is logged and no request is read, but the pipe is still
                    // reset and re-armed below.
                    _pipeServer.EndWaitForConnection(iar);
                    connected = true;
                }
                catch (Exception ex)
                {
                    TracingManager.WriteLine(TraceLevel.Error, ex);
                }

                if (connected == true)
                {
                    try
                    {
                        // The reader and writer are not disposed, because disposing them would
                        // close the pipe that is reused for the next client.
                        BinaryReader br = new BinaryReader(_pipeServer);
                        BinaryWriter bw = new BinaryWriter(_pipeServer);
                        GAMEPLUS_REQUEST_V1 request = new GAMEPLUS_REQUEST_V1();
                        // The reply starts as header-only with Result false and ErrorCode 0.
                        // Commands that match no branch below send it that way.
                        GAMEPLUS_REPLY_V1 response = new GAMEPLUS_REPLY_V1();
                        response.Header.ClientId = GAMEPLUS_ID;
                        // The header size is the marshalled 32 bytes that
                        // GAMEPLUS_REPLY_HEADER.Write checks.
                        response.Header.Size = (UInt32)Marshal.SizeOf(typeof(GAMEPLUS_REPLY_HEADER));

                        // A malformed request throws here and goes to the outer catch, so no reply
                        // is written and the pipe is simply reset.
                        request.Read(br);

                        if (request.Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_INITIALIZE)
                        {
                            if (_hookClient.IsConnected == false)
                            {
                                response.Header.ErrorCode = GAMEPLUS_REPLY_ERRORCODE_CLIENT_DISCONNECTED;
                            }
                            else
                            {
                                IntPtr h;
                                // Registers the calling thread's controller with the allow
                                // decision from HookClient and receives an event handle in h.
                                // Return codes 0 to 2 are mapped below.
                                UInt32 errorCode = _hookControllers.Add(request.Header.ThreadId, _hookClient.IsAllowed(request.AppInfoV1), request.AppInfoV1, out h);

                                // Both the allowed case (0) and the not-allowed case (1) get the
                                // 128-byte config-plus-handle body; only 0 sets Result true.
                                if (errorCode == 0
                                    || errorCode == 1)
                                {
                                    response.Header.Result = (errorCode == 0);
                                    response.Header.ContentType = GAMEPLUS_REPLY_CONTENT_TYPE_INGAME_CONFIG_EVENT;
                                    response.Header.ContentSize = GAMEPLUS_REPLY_V1.INGAME_CONFIG_EVENT_SIZE;
                                    response.InGameConfig = _config.ToGameConfig();
                                    response.AllowListUpdateEventHandle = h;
                                }

                                // Maps Add's result to a wire error code: 1 becomes
                                // NOT_ALLOWED_CONTROLLER and 2 becomes CONTROLLER_CREATE_FAILED.
                                // Any other value keeps ErrorCode 0 with Result false and no body.
                                switch (errorCode)
                                {
                                    case 0:
                                        response.Header.ErrorCode = GAMEPLUS_REPLY_ERRORCODE_NOERROR;
                                        break;
                                    case 1:
                                        response.Header.ErrorCode = GAMEPLUS_REPLY_ERRORCODE_NOT_ALLOWED_CONTROLLER;
                                        break;
                                    case 2:
                                        response.Header.ErrorCode = GAMEPLUS_REPLY_ERRORCODE_CONTROLLER_CREATE_FAILED;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        else if (request.Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_UNINITIALIZE)
                        {
                            // A nonzero return from Remove is reported as NOT_EXIST_CONTROLLER;
                            // the reply never carries a body.
                            if (_hookControllers.Remove(request.Header.ThreadId) != 0)
                            {
                                response.Header.ErrorCode = GAMEPLUS_REPLY_ERRORCODE_NOT_EXIST_CONTROLLER;
                            }
                        }
                        else if (request.Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_OVERLAY_UPDATE)
                        {
                            // ChangeOverlay returns an overlay count, which matters only for the
                            // video overlay; UpdateViewerCount then notifies the config center if
                            // the count changed.
                            UInt32 count = _hookControllers.ChangeOverlay(request.Header.ThreadId, request.OverlayInfoV1);

                            if (request.OverlayInfoV1.OverlayId == GAMEPLUS_OVERLAY_ID_VIDEO)
                            {
                                UpdateViewerCount(count);
                            }

                            response.Header.Result = true;
                        }
                        else if (request.Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_INITIALIZE)
                        {
                            try
                            {
                                // Registers the config-center thread. If that throws, Result stays
                                // false and the reply goes out header-only.
                                _hookConfigCenter.Initialize(request.Header.ThreadId);
                                
                                // lock(this) is already held, so the locks are taken in the same
                                // order as in Apply and ChangeConfig.
                                lock (_viewerLock)
                                {
                                    byte[] config2 = _config.ToCenterConfig(_viewer.Count);
                                    response.Header.Result = true;
                                    response.Header.ContentType = GAMEPLUS_REPLY_CONTENT_TYPE_INCENTER_CONFIG;
                                    response.Header.ContentSize = (UInt32)config2.Length;
                                    response.InCenterConfig = config2;
                                }
                            }
                            catch(Exception ex)
                            {
                                TracingManager.WriteLine(TraceLevel.Warning, ex);
                            }
                        }
                        else if (request.Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_UNINITIALIZE)
                        {
                            try
                            {
                                _hookConfigCenter.Uninitialize(request.Header.ThreadId);
                                response.Header.Result = true;
                            }
                            catch(Exception ex)
                            {
                                TracingManager.WriteLine(TraceLevel.Warning, ex);
                            }
                        }
                        else if (request.Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_HOTKEYEVENT)
                        {
                            // Forwards the hotkey payload only to the target read from bytes 4 to
                            // 7 of the request; Result reflects whether the packet was handed off.
                            response.Header.Result = Update(GAMEPLUS_UPDATE_CONTENT_TYPE_HOTKEY_EVENT, GAMEPLUS_UPDATE_V1.HOTKEY_EVENT_SIZE, request.HotkeyEvent, request.TargetId);
                        }
                        else if (request.Header.Command == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_MOVEEVENT)
                        {
                            response.Header.Result = Update(GAMEPLUS_UPDATE_CONTENT_TYPE_MOVE_EVENT, GAMEPLUS_UPDATE_V1.MOVE_EVENT_SIZE, request.MoveEvent, request.TargetId);
                        }

                        // The reply is written even for failed or unknown commands, so the client
                        // always gets a header unless reading the request failed.
                        response.Write(bw);
                        // On Win32NT the reply is drained so the client has read it before
                        // Disconnect drops the connection; on other platforms the stream is
                        // flushed instead.
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT) _pipeServer.WaitForPipeDrain(); else _pipeServer.Flush();
                    }
                    catch (Exception ex)
                    {
                        TracingManager.WriteLine(TraceLevel.Error, ex);
                    }
                }

                // Repeat listening message. If pipe has been closed, restart listen
                try
                {
                    // Disconnect frees the single instance for the next client. If this or the new
                    // wait throws, the pipe is rebuilt from scratch so the loop keeps running.
                    _pipeServer.Disconnect();
                    _pipeServer.BeginWaitForConnection(new AsyncCallback(HandleConnection), null);
                }
                catch (Exception ex)
                {
                    TracingManager.WriteLine(TraceLevel.Error, ex);
                    ClosePipe();
                    ListenPipe();
                }
            }
        }

        /// <summary>
        /// Callback from the config center. Command 2 maps to update type 3 and command 3 to type
        /// 4; any other command returns false, so the initial type value is never used.
        /// </summary>
        private bool HandleNotifyEvent(UInt32 cmd, UInt32 size, byte[] content)
        {
            UInt32 type = GAMEPLUS_UPDATE_CONTENT_TYPE_VIDEO_VIEWER;

            if (cmd == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_HOTKEYEVENT)
            {
                type = GAMEPLUS_UPDATE_CONTENT_TYPE_HOTKEY_EVENT;
            }
            else if (cmd == GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_MOVEEVENT)
            {
                type = GAMEPLUS_UPDATE_CONTENT_TYPE_MOVE_EVENT;
            }
            else
            {
                return false;
            }

            // Rejects content shorter than the declared size, so the update packet never claims
            // more bytes than the array holds.
            if (content.Length < 4 || content.Length < size)
            {
                return false;
            }

            try
            {
                // The target id is taken from bytes 4 to 7 of the content, as in TargetId. A short
                // array throws here, which is logged, and false is returned.
                return Update(type, size, content, BitConverter.ToUInt32(content, 4));
            }
            catch(Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
            }

            return false;
        }

        /// <summary>
        /// Callback from the config center asking for its current config; it returns false only
        /// until a config has been stored.
        /// </summary>
        private bool HandleRequestConfig(out byte[] content)
        {
            content = null;

            if (_config == null)
            {
                return false;
            }

            content = _config.ToCenterConfig(_viewer.Count);

            return true;
        }

        /// <summary>
        /// Sends an 8-byte video-viewer packet to the config center only when the count changes.
        /// Setting the same count twice sends nothing.
        /// </summary>
        private void UpdateViewerCount(UInt32 count)
        {
            lock (_viewerLock)
            {
                if (_viewer.Count != count)
                {
                    // The count is stored even when no config center exists, so a later
                    // ChangeConfig or center INITIALIZE reports it.
                    _viewer.Count = count;

                    try
                    {
                        if (_hookConfigCenter != null)
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                byte[] content = _viewer.ToArray();
                                GAMEPLUS_UPDATE_V1 packet = new GAMEPLUS_UPDATE_V1();
                                packet.Header.ClientId = GAMEPLUS_ID;
                                packet.Header.Size = (UInt32)Marshal.SizeOf(typeof(GAMEPLUS_UPDATE_HEADER));
                                packet.Header.ContentType = GAMEPLUS_UPDATE_CONTENT_TYPE_VIDEO_VIEWER;
                                packet.Header.ContentSize = (UInt32)content.Length;
                                packet.Content = content;
                                packet.Write(new BinaryWriter(ms));

                                _hookConfigCenter.Update(ms.ToArray());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TracingManager.WriteLine(TraceLevel.Error, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one update packet and sends it to every hook controller. True means the packet
        /// was built and handed off without an exception.
        /// </summary>
        private bool Update(UInt32 type, UInt32 size, byte[] content)
        {
            bool result = false;

            try
            {
                if (_hookControllers != null)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        GAMEPLUS_UPDATE_V1 packet = new GAMEPLUS_UPDATE_V1();
                        packet.Header.ClientId = GAMEPLUS_ID;
                        packet.Header.Size = (UInt32)Marshal.SizeOf(typeof(GAMEPLUS_UPDATE_HEADER));
                        packet.Header.ContentType = type;
                        packet.Header.ContentSize = size;
                        packet.Content = content;
                        packet.Write(new BinaryWriter(ms));

                        _hookControllers.Update(ms.ToArray());
                    }

                    result = true;
                }
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
            }

            return result;
        }

        /// <summary>
        /// Same as the broadcast overload, but HookControllerMap receives the target id, which the
        /// callers take from bytes 4 to 7 of a hotkey or move payload.
        /// </summary>
        private bool Update(UInt32 type, UInt32 size, byte[] content, UInt32 processId)
        {
            bool result = false;

            try
            {
                if (_hookControllers != null)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        GAMEPLUS_UPDATE_V1 packet = new GAMEPLUS_UPDATE_V1();
                        packet.Header.ClientId = GAMEPLUS_ID;
                        packet.Header.Size = (UInt32)Marshal.SizeOf(typeof(GAMEPLUS_UPDATE_HEADER));
                        packet.Header.ContentType = type;
                        packet.Header.ContentSize = size;
                        packet.Content = content;
                        packet.Write(new BinaryWriter(ms));

                        _hookControllers.Update(ms.ToArray(), processId);
                    }

                    result = true;
                }
            }
            catch(Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
            }

            return result;
        }

        /// <summary>
        /// Close PluginHook
        /// </summary>
        public void Close()
        {
            // Same as Dispose; after it, Apply throws ObjectDisposedException.
            this.Dispose();
        }
        #endregion
        #region IDisposable implementation

        /// <summary>
        /// Dispose if instance in using
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">if called by Dispose, value is true</param>
        private void Dispose(bool disposing)
        {
            // Runs under lock(this), so teardown cannot interleave with a request in
            // HandleConnection. A second call returns at once.
            lock (this)
            {
                if (_disposed == true)
                {
                    return;
                }

                // Teardown happens only when Apply had fully started; otherwise the instance is
                // just marked as disposed.
                if (disposing == true && IsStarted == true)
                {
                    IsStarted = false;

                    _hookClient.Disconnect();                    
                    _hookConfigCenter.Close();
                    _hookConfigCenter = null;
                    // Closing the pipe last lets the pending accept complete into
                    // HandleConnection, which then finds _pipeServer null and stops.
                    ClosePipe();
                }

                _disposed = true;
            }
        }
        #endregion
    }
}
