/*
 * Installs the Windows service configured in InitializeComponent and hooks its install events. The
 * service is started after install and stopped before uninstall. After uninstall, the tracing
 * settings file, the tracing folder and each profile's local app data folder for the program are
 * deleted. Each step catches its own exceptions, so a failed start, stop or delete does not abort
 * setup.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;

namespace ALDATIAService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Builds the child installers and wires the three event handlers; the RunInstaller
        /// attribute lets installation tools discover this class.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the service right after registration so it runs without a reboot; any error is
        /// ignored.
        /// </summary>
        private void ALDATIAServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                System.ServiceProcess.ServiceController sc;
                sc = new System.ServiceProcess.ServiceController(ALDATIAServiceInstaller.ServiceName);
                sc.Start();
            }
            catch
            {
            }

        }

        private void ALDATIAServiceProcessInstaller_AfterUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            if (Context != null &&
                Context.Parameters != null &&
                Context.Parameters.ContainsKey("TARGETDIR"))
            {
                // Drops the final character of TARGETDIR; the names below are appended to the
                // result with no separator added.
                string tracingSettingsFileDir = Context.Parameters["TARGETDIR"].Substring(0, Context.Parameters["TARGETDIR"].Length - 1);
                string path;

                try
                {
                    path = tracingSettingsFileDir + "TracingSettings.xml";
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                }
                catch { }

                try
                {
                    path = tracingSettingsFileDir + "Tracing";
                    if (System.IO.Directory.Exists(path))
                    {
                        System.IO.Directory.Delete(path, true);
                    }
                }
                catch { }


                try
                {
                    // Two GetDirectoryName calls climb from the common desktop to the profiles
                    // root, e.g. C:\Users\Public\Desktop gives C:\Users, and each folder there is
                    // treated as a user profile.
                    foreach (string user in System.IO.Directory.GetDirectories(Path.GetDirectoryName(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)))))
                    {
                        try
                        {
                            path = Path.Combine(user, @"AppData\Local\BRIVERIA\ROG GamePlus");
                            if (Directory.Exists(path))
                            {
                                Directory.Delete(path, true);
                                // Moves up to the parent folder and deletes it only when nothing
                                // else remains inside.
                                path = Path.GetDirectoryName(path);
                                if (!Directory.EnumerateFileSystemEntries(path).Any())
                                {
                                    Directory.Delete(path);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Stop throws if the service is not running, and the empty catch absorbs that.
        /// </summary>
        private void ALDATIAServiceInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                System.ServiceProcess.ServiceController sc;
                sc = new System.ServiceProcess.ServiceController(ALDATIAServiceInstaller.ServiceName);
                sc.Stop();
            }
            catch { }
        }
    }
}
