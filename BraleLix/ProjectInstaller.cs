/*
 * Custom actions that installer tools run for this setup. After install, TryDelete first clears
 * any old copy of the DLL named by QUERY_DLL_FILENAME from a folder under common application data.
 * Only then is the DLL copied there from the install folder and the install message broadcast with
 * DLL_NAME as wParam. Before uninstall, running copies of this executable are killed; after
 * uninstall, the DLL and the icon are removed from that folder.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.Diagnostics;
using System.IO;

using System.Runtime.InteropServices;
using static BraleLix.ProjectInstaller;
using System.Windows;

namespace BraleLix
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Exported
        /// <summary>
        /// Sequential layout keeps the fields in Win32 COPYDATASTRUCT order, as WM_COPYDATA
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
        #endregion

        #region Constructor

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        #endregion

        #region Imported

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string lpString);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        #endregion

        #region Field

        private System.ComponentModel.IContainer components;

        public const int NOTIFY_INSTALL = 0x00724870;
        public const int NOTIFY_UNINSTALL = 0x00724871;
        public const string SETUP_FOLDER = "";
        public const string QUERY_FOLDER = @"BRIVERIA\GamingCenterLib\";
        public const string QUERY_DLL_FILENAME = "5D580E.dll";
        public const UInt32 DLL_NAME = 0x5D580E;
        public const string QUERY_ICO_FILENAME = "GamePlus_icon.ico";
        public const string QUERY_DLL_FILEPATH = QUERY_FOLDER + QUERY_DLL_FILENAME;
        public const string QUERY_ICO_FILEPATH = QUERY_FOLDER + QUERY_ICO_FILENAME;
        public static uint WM_COPYDATA = 0x004A;
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        /// <summary>
        /// RegisterWindowMessage returns the same number for the same string in every process of
        /// the session, so any program registering these names recognizes the broadcasts. It
        /// returns 0 on failure.
        /// </summary>
        public static readonly uint NotifyInstall = RegisterWindowMessage("NOTIFY_GC_INSTALL");
        public static readonly uint NotifyUninstall = RegisterWindowMessage("NOTIFY_GC_UNINSTALL");

        #endregion
        #region Operating

        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            if (TryDelete())
            {
                try
                {
                    // Drops the last character of TARGETDIR before adding the file name: a value
                    // of C:\Apps\Tool\\ gives C:\Apps\Tool\ followed by the DLL name.
                    string filePath = Context.Parameters["TARGETDIR"].Substring(0, Context.Parameters["TARGETDIR"].Length - 1) + QUERY_DLL_FILENAME;
                    string queryFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), QUERY_DLL_FILEPATH);
                    
                    Directory.CreateDirectory(Path.GetDirectoryName(queryFilePath));
                    // File.Copy does not overwrite, and TryDelete has just found the target
                    // absent. If copying fails, the catch also skips the install broadcast.
                    File.Copy(filePath, queryFilePath);
                    Notify(NotifyInstall, DLL_NAME);
                }
                catch (Exception)
                { 
                }
            }
        }

        private void ProjectInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {
            // Its result is ignored; the icon is removed whether or not the DLL could be.
            TryDelete();

            string queryFilePath1 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), QUERY_ICO_FILEPATH);
            if (File.Exists(queryFilePath1))
            {
                try
                {
                    File.Delete(queryFilePath1);
                }
                catch
                {
                }
            }
            
        }

        private void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            // Only processes whose main module path matches this assembly's location are killed,
            // so same-named programs elsewhere are left running. A process whose main module
            // cannot be read (another user's, or of another bitness) is left running too.
            var procName = Assembly.GetExecutingAssembly().GetName().Name;
            foreach (var process in Process.GetProcessesByName(procName))
            {
                try
                {
                    // The comparison ignores case, so paths differing only in letter case still
                    // match.
                    if (string.Compare(process.MainModule.FileName, Assembly.GetExecutingAssembly().Location, true) == 0)
                    {
                        process.Kill();
                    }
                }
                catch
                { }
            }
        }

        #endregion

        #region Method

        bool TryDelete()
        {
            string queryFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), QUERY_DLL_FILEPATH);
            try
            {
                // Guid.Parse throws on a missing or malformed ProductCode, which skips the whole
                // loop; the return value then only tells whether the file already exists.
                Guid.Parse(Context.Parameters["ProductCode"]);
                // Up to five rounds, each broadcasting the uninstall message before a delete
                // attempt. An access-denied error retries, while any other error, such as a
                // sharing violation, ends the loop. For example, five access-denied failures leave
                // the file and return false.
                for (int limit = 5; limit > 0 && File.Exists(queryFilePath); --limit)
                {
                    Notify(NotifyUninstall, DLL_NAME);
                    try
                    {
                        File.Delete(queryFilePath);
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return !File.Exists(queryFilePath);
        }

        bool Notify(uint message, uint dllName)
        {
            try
            {
                // SendMessage to HWND_BROADCAST waits until every top-level window has handled the
                // message. Its return value is ignored, so Notify is false only if the call itself
                // throws.
                SendMessage(HWND_BROADCAST, message, new IntPtr(dllName), IntPtr.Zero);
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        #endregion

        #region Component

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called once from the constructor, so each handler is attached once per installer
        /// instance.
        /// </summary>
        private void InitializeComponent()
        {
            AfterInstall += new InstallEventHandler(ProjectInstaller_AfterInstall);
            AfterUninstall += new InstallEventHandler(ProjectInstaller_AfterUninstall);
            BeforeUninstall += new InstallEventHandler(ProjectInstaller_BeforeUninstall);
        }

        #endregion
    }
}
