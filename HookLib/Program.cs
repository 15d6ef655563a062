/*
 * Runs as a companion to another process whose id is given as the first argument, and stays alive
 * until that process ends. It sets up tracing, then opens the process and starts the
 * ProfileManager pipe server. A background task runs the native caller window loop, and a
 * PluginHook is created with the active profile and re-applied whenever ProfileChanged fires.
 * After the watched process exits, these are torn down in reverse order. The result is returned as
 * an ERROR_CODE exit value.
 */
using TorneNia;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using UtilityLib;

namespace HookLib
{
    internal class Program
    {
        public const string TRACING_FILENAME = "TracingSettings.xml";
        /// <summary>
        /// Set only when tracing is on; it names the listener that is removed at the end of Main.
        /// </summary>
        private static string _tracingFile;

        /// <summary>
        /// Each failure code has the high bit set, so it is negative as an Int32; unchecked is
        /// needed because 0x80000000 exceeds Int32.MaxValue. Main itself returns only SUCCESS,
        /// LESS_PARAMETER, INVALID_PARAMETER and OPEN_PROCESS_FAILED.
        /// </summary>
        public enum ERROR_CODE : Int32
        {
            ERROR_CODE_SUCCESS = 0,
            ERROR_CODE_LESS_PARAMETER = unchecked((Int32)0x80000000),
            ERROR_CODE_INVALID_PARAMETER = unchecked((Int32)0x80000001),
            ERROR_CODE_OPEN_PROCESS_FAILED = unchecked((Int32)0x80000002),
            ERROR_CODE_CREATE_EXITEVENT_FAILED = unchecked((Int32)0x80000003),
            ERROR_CODE_CREATE_THREAD_FAILED = unchecked((Int32)0x80000004),
            ERROR_CODE_CREATEMAP_CONSOLE_BORDER_FAILED = unchecked((Int32)0x80000005),
            ERROR_CODE_CREATEMAP_VIDEO_BORDER_FAILED = unchecked((Int32)0x80000006),
            ERROR_CODE_CREATEMAP_VIDEO_CONTENT_FAILED = unchecked((Int32)0x80000007),
            ERROR_CODE_CREATEMAP_VIDEO_RECT_FAILED = unchecked((Int32)0x80000008),
            ERROR_CODE_SET_IEVERSION_FAILED = unchecked((Int32)0x80000009),
            ERROR_CODE_CREATE_WEBBROWSER_FAILED = unchecked((Int32)0x8000000A),
            ERROR_CODE_RUN_PIPESERVER_FAILED = unchecked((Int32)0x8000000B),
            ERROR_CODE_REGISTER_WINMSG_FAILED = unchecked((Int32)0x8000000C),
            ERROR_CODE_CHANGE_WINMSG_FILTER_FAILED = unchecked((Int32)0x8000000D),
            ERROR_CODE_REGISTER_RAWINPUT_DEVICE_FAILED = unchecked((Int32)0x8000000E),
            ERROR_CODE_CREATE_CONTROLLS_FAILED = unchecked((Int32)0x8000000F),
            ERROR_CODE_NOTIFY_HOOKCLIENT_FAILED = unchecked((Int32)0x80000010),
        }

        /// <summary>
        /// A return of 0 means success and yields a native handle that the caller loop waits on and
        /// takes ownership of.
        /// </summary>
        [DllImport("ROG.Caller.dll")]
        static extern Int32 CreateCallerWindow(out IntPtr phSyncThread);
        [DllImport("ROG.Caller.dll")]
        static extern void DestroyCallerWindow();
        
        /// <summary>
        /// Strips any domain prefix: "DOMAIN\alice" becomes "alice", and a name without a backslash
        /// is returned whole.
        /// </summary>
        public static string UserName
        {
            get 
            {
                string name = "";
                using (WindowsIdentity id = WindowsIdentity.GetCurrent()) 
                {
                    int index = id.Name.IndexOf('\\');
                    name = index != -1 ? id.Name.Substring(index + 1) : id.Name;
                }
                return name; 
            }
        }

        static Int32 Main(string[] args)
        {
            TracingManager.Settings = SettingManager.Load<TracingSettings>(TRACING_FILENAME);
            if (TracingManager.Settings.Level != TraceLevel.Off)
            {
                // This gives a per-user log name such as "<assembly>_alice.txt".
                _tracingFile = Assembly.GetExecutingAssembly().GetName().Name + "_" + UserName + ".txt";
                TracingManager.Add(_tracingFile, true);
            }

            TracingManager.WriteLine(TraceLevel.Info, "Program Main Begin");
            Int32 ret = 0;
            // With no argument the result is LESS_PARAMETER; a first argument that is not an
            // integer gives INVALID_PARAMETER.
            if (args.Length >= 1)
            {
                Int32 pid = 0;
                if (Int32.TryParse(args[0], out pid))
                {
                    try
                    {
                        // GetProcessById throws when no such process exists. That throw, and the
                        // exited-process exception below, reach the outer catch and become
                        // OPEN_PROCESS_FAILED. Errors inside the inner try are only logged, so ret
                        // stays 0.
                        using (Process process = Process.GetProcessById(pid))
                        {
                            // Error Check
                            if (process == null || process.HasExited)
                            { 
                                // 开启父进程句柄失败
                                throw new Exception("Failed to open parent process handle");
                            }

                            try
                            {
                                // Disposing the manager closes the pipe after the hook has been
                                // disposed and the caller window stopped.
                                using (ProfileManager pm = new ProfileManager())
                                {
                                    var cts = new CancellationTokenSource();
                                    // The caller window loop starts before the hook is created.
                                    var callerWindow = RunCallerWindow(cts.Token);

                                    using (PluginHook plugin = new PluginHook(pm.ActivedProfile))
                                    {  
                                        // This runs on the pipe callback thread while the
                                        // ProfileManager lock is held.
                                        EventHandler handle = (sender, e) =>
                                        {
                                            plugin.Apply(pm.ActivedProfile);
                                        };

                                        pm.ProfileChanged += handle;

                                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                                            process.WaitForExit();
                                        else
                                            // Mono's WaitForExit returns at once for a process that
                                            // is not its child; its Exited event does not, but is
                                            // not raised for one that ended before it was turned on.
                                            using (var exited = new ManualResetEvent(false))
                                            {
                                                // The handler is attached before events are enabled,
                                                // and HasExited is checked after. An exit that
                                                // happens at any point is therefore either signalled
                                                // or seen here.
                                                process.Exited += (sender, e) => exited.Set();
                                                process.EnableRaisingEvents = true;
                                                if (!process.HasExited)
                                                    exited.WaitOne();
                                            }

                                        // Unsubscribing before the plugin is disposed keeps a late
                                        // profile change from being applied to a disposed hook.
                                        pm.ProfileChanged -= handle;
                                    }

                                    StopCallerWindow(callerWindow, cts);
                                }
                            }
                            catch (Exception ex)
                            {
                                TracingManager.WriteLine(TraceLevel.Error, "Program Main Exception: " + ex);
                            }
                        }
                    }
                    catch
                    {
                        ret = (int)ERROR_CODE.ERROR_CODE_OPEN_PROCESS_FAILED;
                    }
                }
                else
                {
                    ret = (int)ERROR_CODE.ERROR_CODE_INVALID_PARAMETER;
                }
            }
            else
            {
                ret = (int)ERROR_CODE.ERROR_CODE_LESS_PARAMETER;
            } 

            TracingManager.WriteLine(TraceLevel.Info, string.Format("Program Main End: 0x{0:X8}", ret));

            // Flushes and detaches the log file so that nothing buffered is lost at exit.
            if (TracingManager.Settings.Level != TraceLevel.Off)
            {
                TracingManager.Flush();
                TracingManager.Remove(_tracingFile);
            }

            return ret;
        }

        /// <summary>
        /// Each pass creates the native window and waits for either its sync-thread handle or
        /// cancellation, then destroys the window. A signalled handle starts a new pass,
        /// cancellation ends the loop, and a nonzero create result ends it as well.
        /// </summary>
        private static Task RunCallerWindow(CancellationToken ct)
        {
            return Task.Run(() =>
            {
                int ret = 0;

                while (ret == 0)
                {
                    IntPtr hSyncThread;
                    ret = CreateCallerWindow(out hSyncThread);
                    if (ret == 0)
                    {
                        // Passing true to SafeWaitHandle gives it ownership, so disposing the
                        // event also closes the native handle.
                        using (ManualResetEvent ewh = new ManualResetEvent(false)
                        {
                            SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(hSyncThread, true),
                        })
                        {
                            // Index 0 is the native handle and index 1 is the cancellation token.
                            int index = WaitHandle.WaitAny(new WaitHandle[] { ewh, ct.WaitHandle });

                            DestroyCallerWindow();

                            if (index == 1)
                            {
                                break;
                            }
                        }
                    }
                }

            }, ct);
        }

        /// <summary>
        /// Cancel comes first so that WaitAny returns; waiting on the task ensures
        /// DestroyCallerWindow has run before the task and the token source are disposed.
        /// </summary>
        private static void StopCallerWindow(Task task, CancellationTokenSource cts)
        {
            cts.Cancel();
            task.Wait();
            task.Dispose();
            cts.Dispose();
        }
    }
}
