using System.Configuration.Install;
using System.Reflection;

/// <summary>
/// Does the installer host's part that Mono's installutil leaves out: runs ALDATIAService's
/// uninstall with TARGETDIR as an MSI custom action passes it, /TARGETDIR="[TARGETDIR]\", where
/// [TARGETDIR] ends with a backslash. Mono's Installer.Uninstall raises no events, so this raises
/// each installer's BeforeUninstall and AfterUninstall as the .NET Framework's does.
/// Usage: UninstallWithTargetDir.exe folder
/// </summary>
public static class UninstallWithTargetDir
{
    public static void Main(string[] args)
    {
        var installer = new ALDATIAService.ProjectInstaller { Context = new InstallContext() };
        installer.Context.Parameters["TARGETDIR"] = args[0].TrimEnd('\\', '/') + "\\\\";
        foreach (Installer child in installer.Installers)
            foreach (var step in new[] { "OnBeforeUninstall", "OnAfterUninstall" })
                typeof(Installer).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(child, new object[] { null });
    }
}
