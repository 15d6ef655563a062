/*
 * Serves profile settings over a named pipe, handling one client connection at a time. The
 * constructor registers a single settings manager under OSDP.FEATURE_GAMEPLUS, which loads its
 * file, and then starts listening. Each accepted connection is passed, with the manager
 * dictionary, to OSDPServer.Handle. On success the edits are saved, and ProfileChanged fires if
 * the active profile was affected; on failure the pending edits are rolled back. After every
 * connection the same pipe is disconnected and re-armed, or rebuilt if that fails. A lock on the
 * instance keeps the callback and Dispose from running at once.
 */
using TorneNia;
using System;
using System.Collections.Generic;
using System.IO; 
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal; 

namespace HookLib
{
    internal class ProfileManager : IDisposable
    { 
        /// <summary>
        /// The path sits under the local application data folder of the account that runs this
        /// process.
        /// </summary>
        public static readonly string GamePlusSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"BRIVERIA\ROG GamePlus\GamePlusSettings.xml");
        /// <summary>
        /// Set to null by ClosePipe; HandleConnection treats null as "shut down".
        /// </summary>
        private NamedPipeServerStream _pipeServer; 
        private Dictionary<ushort, IProfileSettingsManager> _profileSettingsMangers;
        public event EventHandler ProfileChanged;

        /// <summary>
        /// Because of the as cast, this yields null when the manager's active profile object is not
        /// an IGamePlusConfig.
        /// </summary>
        public IGamePlusConfig ActivedProfile
        {
            get
            {
                return _profileSettingsMangers[OSDP.FEATURE_GAMEPLUS].ActivedProfile as IGamePlusConfig;
            }
        }

        public ProfileManager()
        {
            _profileSettingsMangers = new Dictionary<ushort, IProfileSettingsManager>(); 
            // The factory builds a profile from a Guid when the settings manager needs defaults.
            _profileSettingsMangers[OSDP.FEATURE_GAMEPLUS] = new ProfileSettingsManager<GamePlusProfile>(GamePlusSettings, (id) => { return new GamePlusProfile(id); });
            // Listening starts last, so the dictionary is filled before any connection callback
            // can read it.
            ListenPipe();
        }
 
        private void HandleConnection(System.IAsyncResult iar)
        { 
            lock (this)
            {
                // Dispose nulls the field under the same lock, so a wait that completes because
                // the pipe was closed returns here without touching the closed stream.
                if (_pipeServer == null)
                {
                    return;
                }

                bool connected = false;
                try
                {
                    // This throws when the wait ended without a client, for example after the pipe
                    // broke; the error is logged, handling is skipped and the pipe is still
                    // re-armed below.
                    _pipeServer.EndWaitForConnection(iar);
                    connected = true;
                }
                catch (Exception ex)
                {
                    UtilityLib.TracingManager.WriteLine(System.Diagnostics.TraceLevel.Error, ex);
                }

                if (connected)
                {
                    ushort profileId = 0;
                    try
                    {
                        // When Handle returns true, profileId names the manager whose working copy
                        // is committed to disk.
                        if (OSDPServer.Handle(_pipeServer, _profileSettingsMangers, out profileId))
                        {
                            _profileSettingsMangers[profileId].SaveChanged();

                            // IsApplied is raised by the settings manager only when the active id
                            // or the active profile entry changed; resetting it means each change
                            // triggers the event once.
                            if (_profileSettingsMangers[profileId].IsApplied)
                            {
                                _profileSettingsMangers[profileId].IsApplied = false;

                                ProfileChanged?.Invoke(this, EventArgs.Empty);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        UtilityLib.TracingManager.WriteLine(System.Diagnostics.TraceLevel.Error, ex);

                        // The guard skips Restore when profileId has no registered manager, which
                        // is also the case when the failure came from looking it up.
                        if (_profileSettingsMangers.ContainsKey(profileId))
                        {
                            _profileSettingsMangers[profileId].Restore();
                        }
                    }
                } 

                try
                {
                    // A server instance must disconnect before it can accept another client;
                    // re-registering this method turns the callback into a loop that serves
                    // clients one after another.
                    _pipeServer.Disconnect();
                    _pipeServer.BeginWaitForConnection(HandleConnection, null);
                }
                catch (Exception ex)
                {
                    UtilityLib.TracingManager.WriteLine(System.Diagnostics.TraceLevel.Error, ex);

                    // If disconnecting or re-arming fails, the stream is discarded and a fresh
                    // instance is created and armed.
                    ClosePipe();

                    ListenPipe();
                }
            }
        }

        private void ListenPipe()
        { 
            // Unprivileged Process can't connect Local System Pipe Server
            // We need to grant Everyone to connect Local System Pipe Server
            PipeSecurity sa = new PipeSecurity();
            SecurityIdentifier si = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Everyone gets read/write access only, which is enough to connect and exchange data.
            sa.AddAccessRule(new PipeAccessRule(si, PipeAccessRights.ReadWrite, AccessControlType.Allow));

            // The session id in the name gives each logon session its own pipe. The Asynchronous
            // option is required by BeginWaitForConnection. The security descriptor is only passed
            // on Windows NT; elsewhere null is passed.
            _pipeServer = new NamedPipeServerStream("\\Local\\ELVAVEL_GamePlus_Pipe_" + System.Diagnostics.Process.GetCurrentProcess().SessionId, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, Environment.OSVersion.Platform == PlatformID.Win32NT ? sa : null);
            _pipeServer.BeginWaitForConnection(HandleConnection, null); 
        }

        /// <summary>
        /// Errors from Close are swallowed and the field is always cleared, so callers can rely on
        /// the pipe being null afterwards.
        /// </summary>
        private void ClosePipe()
        {
            try
            {
                // Close the pipe 
                if (_pipeServer != null)
                {
                    _pipeServer.Close();
                }
            }
            catch
            { 
            }

            _pipeServer = null;
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private bool _disposed = false;
        /// <summary>
        /// Runs its body once; later calls return at once. It shares the lock with
        /// HandleConnection, so the pipe is never closed while a connection is being handled.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (this)
            {
                if (_disposed)
                {
                    return;
                }

                if (disposing)
                {
                    ClosePipe();
                }

                _disposed = true;
            }
        }
    }
}
