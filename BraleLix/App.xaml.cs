/*
 * Keeps the program to one running copy and prepares shared services before any window opens. The
 * static constructor probes a named mutex. If another copy holds it, that copy's window is
 * restored and focused and this process exits with code -1. OnStartup loads tracing settings and
 * adds a trace file named after the assembly unless the level is Off. It then builds Language and
 * Resolution from the first merged resource dictionary, applies them, and sets MainWindow as the
 * start page only when the stored disclaimer time is not in the future. OnExit flushes and removes
 * the trace file under the same level check.
 */
using BraleLix.Models;
using ShareCode.Resource;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace BraleLix
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        #region Exported

        /// <summary>
        /// Show codes for ShowWindow; BringToFront passes SW_RESTORE to bring a minimized window
        /// back.
        /// </summary>
        const int SW_HIDE = 0;
        const int SW_SHOWNORMAL = 1;
        const int SW_SHOWMINIMIZED = 2;
        const int SW_SHOWMAXIMIZED = 3;
        const int SW_SHOWNOACTIVATE = 4;
        const int SW_RESTORE = 9;
        const int SW_SHOWDEFAULT = 10;

        #endregion

        #region Imported

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        #endregion

        #region Field

        /// <summary>
        /// The static field keeps the mutex made in IsSingleInstance referenced for the whole
        /// process, so later copies can find it by name.
        /// </summary>
        private static System.Threading.Mutex _mutex;

        public static string ProductName => "PeltaNor Conosle";

        public const string TRACING_FILENAME = "TracingSettings.xml";

        static string _tracingFile;

        /// <summary>
        /// Both are set in OnStartup. The window constructors read CurrentResourceKey and subscribe
        /// to CurrentResourceChanged, so no window can be built before startup.
        /// </summary>
        internal LanguageUtility Language { get; private set; }

        internal ResolutionUtility Resolution { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Runs before App is first used, ahead of OnStartup; Environment.Exit ends the process, so
        /// a second copy never loads settings or opens a window.
        /// </summary>
        static App()
        {
            if (!IsSingleInstance())
            {
                BringToFront();
                Environment.Exit(-1);
            }
        }

        #endregion

        #region Method

        protected override void OnStartup(StartupEventArgs e)
        {
            UtilityLib.TracingManager.Settings = UtilityLib.SettingManager.Load<UtilityLib.TracingSettings>(TRACING_FILENAME);
            if (UtilityLib.TracingManager.Settings.Level != System.Diagnostics.TraceLevel.Off)
            {
                _tracingFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.txt";
                UtilityLib.TracingManager.Add(_tracingFile, true);
            }

            // Both utilities use the dictionary at index 0, so App.xaml must merge at least one
            // dictionary or this line throws.
            Language = new LanguageUtility(Current.Resources.MergedDictionaries[0]);
            Resolution = new ResolutionUtility(Current.Resources.MergedDictionaries[0]);
            Language.ChangeLanguage();
            Resolution.ChangeResolution();

            if (IsDisclaimerAgree())
            {
                StartupUri = new Uri(nameof(MainWindow) + ".xaml",UriKind.Relative);
            }
           
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (UtilityLib.TracingManager.Settings.Level != System.Diagnostics.TraceLevel.Off)
            {
                UtilityLib.TracingManager.Flush();
                UtilityLib.TracingManager.Remove(_tracingFile);
            }

            base.OnExit(e);
        }

        bool IsDisclaimerAgree()
        {
            try
            {
                // Only the first 8 bytes count, read as a DateTime in ToBinary form. A missing
                // file, a shorter file or an invalid value gives false, and so does a time one
                // hour after now.
                var x = File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"BRIVERIA\ROG GamePlus\" + "DisclaimerTime.txt"));
                if (x.Length >= 8)
                {
                    DateTime dt =  DateTime.FromBinary(BitConverter.ToInt64(x, 0));
                    return dt <= DateTime.UtcNow;
                }

            }
            catch
            {

            }

            return false;
        }
        static bool IsSingleInstance()
        {
            try
            {
                // OpenExisting succeeds only if another process already made a mutex named
                // ProductName, which marks this as a second copy. Any exception leads to creating
                // the mutex with initial ownership.
                System.Threading.Mutex.OpenExisting(ProductName);
            }
            catch
            {
                _mutex = new System.Threading.Mutex(true, ProductName);
                return true;
            }

            return false;
        }

        public static void BringToFront()
        {
            // Matches processes by this executable's name. The first one with a main window handle
            // is restored if minimized and brought forward, then the loop stops.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName))
            {
                IntPtr hWnd = process.MainWindowHandle;

                if (hWnd != IntPtr.Zero)
                {
                    if (IsIconic(hWnd))
                    {
                        ShowWindow(hWnd, SW_RESTORE);
                    }

                    SetForegroundWindow(hWnd);

                    break;
                }
            }
        }

        #endregion
    }
}
