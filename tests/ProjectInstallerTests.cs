/*
 * Checks that UninstallWithTargetDir.Main, given a target folder, removes the Tracing folder and
 * TracingSettings.xml while leaving other files such as HookLib.exe in place.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class ProjectInstallerTests
    {
        [Fact]
        public void UninstallDeletesTracingFromTargetDir()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "Tracing"));
            File.WriteAllText(Path.Combine(folder, "Tracing", "HookLib_user.txt"), "trace");
            File.WriteAllText(Path.Combine(folder, "TracingSettings.xml"), "<TracingSettings />");
            File.WriteAllText(Path.Combine(folder, "HookLib.exe"), "");

            UninstallWithTargetDir.Main(new[] { folder });

            // GetFileSystemEntries lists folders too, so the single remaining entry shows that the
            // Tracing folder itself is gone, not just its file.
            Assert.Equal(new[] { Path.Combine(folder, "HookLib.exe") }, Directory.GetFileSystemEntries(folder));
        }
    }
}
