using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using UtilityLib;

namespace HookLib
{
    /// <summary>
    /// One hooked game process: its allowed state and application info, the overlays it shows,
    /// its allow-list-update event and the pipe that update packets are delivered on. When the
    /// process ends, the controller removes itself from its map.
    /// </summary>
    internal class HookController
    {
        /// <summary>
        /// Overlay change sent by the game: which overlay, and whether it is now shown.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct HOOK_OVERLAY_INFO_V1 : IBinarySerialize
        {
            public uint Size;
            public int OverlayId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool IsShown;

            public void Read(BinaryReader r)
            {
                Size = r.ReadUInt32();
                OverlayId = r.ReadInt32();
                IsShown = r.ReadInt32() != 0;

                if (Size != Marshal.SizeOf(this))
                    throw new Exception("Invalid size");
            }

            public void Write(BinaryWriter w)
            {
                w.Write(Size);
                w.Write(OverlayId);
                w.Write(IsShown ? 1 : 0);

                if (Size != (uint)Marshal.SizeOf(this))
                    throw new Exception("Invalid size");
            }
        }

        const int CONNECT_TIMEOUT = 1000;

        readonly string _pipeName;
        readonly uint _processId;
        readonly Func<uint, uint> _remove;
        readonly Dictionary<int, HOOK_OVERLAY_INFO_V1> _overlay = new Dictionary<int, HOOK_OVERLAY_INFO_V1>();
        EventWaitHandle _allowListUpdateEvent;
        Process _process;

        public bool IsAllowed { get; private set; }

        public HookAccessItem.HOOK_APP_INFO_V1 AppInfo { get; private set; }

        public IReadOnlyDictionary<int, HOOK_OVERLAY_INFO_V1> Overlay => _overlay;

        /// <summary>
        /// Throws when the process does not run, so the map does not keep it.
        /// </summary>
        public HookController(string pipeName, string eventName, uint processId, bool isAllowed, HookAccessItem.HOOK_APP_INFO_V1 appInfo, Func<uint, uint> remove, out IntPtr allowListUpdateEvent)
        {
            _pipeName = pipeName + "_" + processId;
            _processId = processId;
            _remove = remove;
            IsAllowed = isAllowed;
            AppInfo = appInfo;

            _process = Process.GetProcessById((int)processId);
            _allowListUpdateEvent = new EventWaitHandle(false, EventResetMode.ManualReset, eventName + "_" + processId);
            allowListUpdateEvent = _allowListUpdateEvent.SafeWaitHandle.DangerousGetHandle();

            _process.Exited += ProcessExited;
            _process.EnableRaisingEvents = true;
        }

        private void ProcessExited(object sender, EventArgs e)
        {
            _remove(_processId);
        }

        /// <summary>
        /// Records a shown overlay and forgets a hidden one.
        /// </summary>
        public void ChangeOverlay(HOOK_OVERLAY_INFO_V1 overlayInfo)
        {
            lock (_overlay)
            {
                if (overlayInfo.IsShown)
                    _overlay[overlayInfo.OverlayId] = overlayInfo;
                else
                    _overlay.Remove(overlayInfo.OverlayId);
            }
        }

        public void SetAllowListUpdateEvent()
        {
            _allowListUpdateEvent?.Set();
        }

        /// <summary>
        /// Delivers one update packet to the game process, on a new connection to its pipe.
        /// </summary>
        public void Update(byte[] package)
        {
            Deliver(_pipeName, package);
        }

        /// <summary>
        /// Writes one packet on a new connection to the pipe named.
        /// </summary>
        internal static void Deliver(string pipeName, byte[] package)
        {
            using (var pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipeClient.Connect(CONNECT_TIMEOUT);
                pipeClient.Write(package, 0, package.Length);
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    pipeClient.WaitForPipeDrain();
                else
                    pipeClient.Flush();
            }
        }

        public void Close()
        {
            lock (_overlay)
            {
                if (_process != null)
                {
                    _process.Exited -= ProcessExited;
                    try { _process.EnableRaisingEvents = false; } catch (Exception ex) { TracingManager.WriteLine(TraceLevel.Verbose, ex); }
                    _process.Dispose();
                    _process = null;
                }
                _allowListUpdateEvent?.Close();
                _allowListUpdateEvent = null;
                _overlay.Clear();
            }
        }
    }
}
