using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BraleLix.Models;
using TorneNia;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        [Fact]
        public void TheServiceStartsAHookLibThatServesTheConsoleAndEndsWithIt()
        {
            var bin = Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location);
            var exe = Path.Combine(bin.Replace(Path.Combine("tests", "bin"), Path.Combine("ALDATIAService", "bin")), "ALDATIAService.exe");
            var lockFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} \"{exe}\"") { UseShellExecute = false };
            // HookLib gets settings of its own, with no active profile left by other tests, so it
            // does not start the hook side while the service is stopped.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (var host = Process.Start(start))
            {
                host.WaitForExit();
            }
            // The host writes its process id once it runs in the background.
            for (var i = 0; i < 100 && !(File.Exists(lockFile) && new FileInfo(lockFile).Length > 0); i++)
            {
                Thread.Sleep(100);
            }
            var service = File.ReadAllText(lockFile).Trim();

            ProfileSettings<GamePlusProfile> settings = null;
            var console = new ProfileManger<GamePlusProfile>(OSDP.FEATURE_GAMEPLUS);
            for (var i = 0; i < 20 && settings == null; i++)
            {
                try
                {
                    console.GetProfileSettings(out settings);
                }
                catch (TimeoutException)
                {
                }
            }
            Assert.Equal(3, settings.Profiles.Count);

            // HookLib is the process started with the service's process id.
            var hookLib = Directory.GetDirectories("/proc").Select(Path.GetFileName).Single(pid =>
                File.Exists($"/proc/{pid}/cmdline") && File.ReadAllText($"/proc/{pid}/cmdline").EndsWith("HookLib.exe\0" + service + "\0"));
            using (var process = Process.GetProcessById(int.Parse(hookLib)))
            using (var exited = new ManualResetEvent(false))
            {
                process.Exited += (sender, e) => exited.Set();
                process.EnableRaisingEvents = true;
                Process.Start("kill", service).WaitForExit();
                Assert.True(exited.WaitOne(10000));
            }
        }
    }
}
