using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using UtilityLib;

namespace HookLib
{
    /// <summary>
    /// The side of HookLib that the in-session config centers talk to. On its pipe a center sends
    /// a command, a content size and the content, all little-endian: INITIALIZE asks for the
    /// center configuration, HOTKEYEVENT and MOVEEVENT carry an event for a game. The reply is a
    /// result (1 or 0), a content size and the content. Update packets go to every registered
    /// center, each on a new connection to its own pipe.
    /// </summary>
    internal class HookConfigCenter
    {
        public delegate bool ManagedRequestConfigProc(out byte[] content);
        public delegate bool ManagedNotifyEventProc(UInt32 cmd, UInt32 size, byte[] content);

        readonly string _pipeName;
        readonly ManagedRequestConfigProc _requestConfig;
        readonly ManagedNotifyEventProc _notifyEvent;
        readonly HashSet<uint> _centers = new HashSet<uint>();
        NamedPipeServerStream _pipeServer;

        public HookConfigCenter(string pipeName, ManagedRequestConfigProc requestConfig, ManagedNotifyEventProc notifyEvent)
        {
            _pipeName = pipeName;
            _requestConfig = requestConfig;
            _notifyEvent = notifyEvent;
        }

        public void Run()
        {
            lock (this)
            {
                _pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
                _pipeServer.BeginWaitForConnection(HandleConnection, null);
            }
        }

        public void Initialize(uint threadId)
        {
            lock (this)
            {
                if (_pipeServer == null)
                    throw new InvalidOperationException("Config center is not running");
                _centers.Add(threadId);
            }
        }

        public void Uninitialize(uint threadId)
        {
            lock (this)
            {
                _centers.Remove(threadId);
            }
        }

        /// <summary>
        /// A center that cannot be reached is skipped, so the others still get the packet.
        /// </summary>
        public void Update(byte[] package)
        {
            lock (this)
            {
                foreach (var threadId in _centers)
                {
                    try
                    {
                        HookController.Deliver(_pipeName + "_" + threadId, package);
                    }
                    catch (Exception ex)
                    {
                        TracingManager.WriteLine(TraceLevel.Warning, ex);
                    }
                }
            }
        }

        public void Close()
        {
            lock (this)
            {
                _centers.Clear();
                try { _pipeServer?.Close(); } catch (Exception ex) { TracingManager.WriteLine(TraceLevel.Verbose, ex); }
                _pipeServer = null;
            }
        }

        private void HandleConnection(IAsyncResult iar)
        {
            lock (this)
            {
                if (_pipeServer == null)
                    return;

                try
                {
                    _pipeServer.EndWaitForConnection(iar);

                    var r = new BinaryReader(_pipeServer);
                    var w = new BinaryWriter(_pipeServer);
                    UInt32 cmd = r.ReadUInt32();
                    UInt32 size = r.ReadUInt32();
                    byte[] content = r.ReadBytes((int)size);
                    byte[] reply = new byte[0];
                    bool result = false;

                    if (cmd == PluginHook.GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_INITIALIZE)
                        result = _requestConfig(out reply);
                    else if (cmd == PluginHook.GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_HOTKEYEVENT
                        || cmd == PluginHook.GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_MOVEEVENT)
                        result = _notifyEvent(cmd, size, content);

                    reply = reply ?? new byte[0];
                    w.Write(result ? 1u : 0u);
                    w.Write((UInt32)reply.Length);
                    w.Write(reply);
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        _pipeServer.WaitForPipeDrain();
                    else
                        _pipeServer.Flush();
                }
                catch (Exception ex)
                {
                    TracingManager.WriteLine(TraceLevel.Warning, ex);
                }

                try
                {
                    _pipeServer.Disconnect();
                    _pipeServer.BeginWaitForConnection(HandleConnection, null);
                }
                catch (Exception ex)
                {
                    TracingManager.WriteLine(TraceLevel.Error, ex);
                }
            }
        }
    }
}
