/*
 * Tests the hook side against a HookService process that an xUnit class fixture starts once under
 * mono for the whole test class, and against the named pipes a live PluginHook opens for the
 * current session. The fixture writes its allow and deny lists into a fresh temp folder before it
 * launches the service, and tests add more list files there through WriteList. The pipe tests
 * write each request field by field and read each reply in a fixed order, so a change to that
 * layout must be made in both the writes and the reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using HookLib;
using TorneNia;
using Xunit;
using static Tests.HookAccessListTests;

namespace Tests
{
    /// <summary>
    /// Runs the hook service stand-in with a default allow list (default.exe, both.exe) and a
    /// default deny list (both.exe).
    /// </summary>
    public sealed class HookServiceFixture : IDisposable
    {
        readonly Process _service;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public HookServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            WriteList("allow.xml", "default.exe", "both.exe");
            WriteList("deny.xml", "both.exe");
            var exe = Path.Combine(Path.GetDirectoryName(typeof(HookServiceFixture).Assembly.Location), "HookService.exe");
            // Each list path is quoted as a single argument, and standard output is redirected so
            // the constructor can wait on it.
            _service = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{Folder}/allow.xml\" \"{Folder}/deny.xml\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the service prints its first line, so no test reaches the service
            // before it is ready. The text itself is ignored, and if the service exits first,
            // ReadLine returns null.
            _service.StandardOutput.ReadLine();
        }

        public string WriteList(string file, params string[] names)
        {
            var path = Path.Combine(Folder, file);
            // Every name becomes one item with Condition 1 under a Version 1 root. With no names,
            // the list is an empty root element.
            File.WriteAllText(path, "<HookAccessList Version=\"1\">" + string.Concat(names.Select(n => $"<HookAccessItem Condition=\"1\"><Name>{n}</Name></HookAccessItem>")) + "</HookAccessList>");
            return path;
        }

        public void Dispose()
        {
            _service.Kill();
            _service.Dispose();
        }
    }

    public class HookSideTests : IClassFixture<HookServiceFixture>
    {
        readonly HookServiceFixture _service;

        public HookSideTests(HookServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void IsAllowedTakesAnyAllowListButTheDenyListWins()
        {
            var client = new HookClient(PluginHook.GAMEPLUS_ID, _service.WriteList("GamePlusAllowList.xml", "racer.exe", "both.exe"),
                _service.WriteList("UserDefinedAllowList.xml", "mine.exe"), new HookControllerMap("p", "e", null, null));
            Assert.True(client.Connect());
            try
            {
                // The client adds two lists of its own, so racer.exe and mine.exe pass along with
                // the service's default.exe. both.exe is still refused despite two allow entries,
                // because the service's deny list names it.
                Assert.True(client.IsAllowed(App("racer.exe")));
                Assert.True(client.IsAllowed(App("mine.exe")));
                Assert.True(client.IsAllowed(App("default.exe")));
                Assert.False(client.IsAllowed(App("both.exe")));
                Assert.False(client.IsAllowed(App("stranger.exe")));
            }
            finally
            {
                // Runs in finally so that a failed assertion still disconnects from the service
                // that the other tests share.
                client.Disconnect();
            }
        }

        [Fact]
        public void AGameIsAnsweredWithItsAllowedStateAndTheInGameConfig()
        {
            var profile = new GamePlusProfile { IsFpsCounterEnabled = true, GroupStyle = GamePlusProfile.GROUP_STYLE_LIGHT };
            var game = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            try
            {
                using (var plugin = new PluginHook(profile))
                {
                    Assert.True(plugin.IsStarted);
                    uint added = 0;
                    plugin.HookAdded += (sender, e) => added = e.ProcessId;

                    // default.exe is on the service's allow list, so the answer is 1, HookAdded
                    // reports the sleeping process, and the first 120 reply bytes equal the game
                    // config.
                    var reply = Initialize((uint)game.Id, "default.exe", out uint resultAndError);
                    Assert.Equal(1u, resultAndError);
                    Assert.Equal((uint)game.Id, added);
                    Assert.Equal(profile.ToGameConfig(), reply.Take(120));

                    // Errors are expected shifted left by one, which keeps bit 0 clear, while
                    // success is 1. An id with no running process fails with
                    // CONTROLLER_CREATE_FAILED, whereas the test's own live process with an
                    // unlisted name fails with NOT_ALLOWED_CONTROLLER.
                    Initialize(0x7FFFFFF0u, "stranger.exe", out resultAndError);
                    Assert.Equal(PluginHook.GAMEPLUS_REPLY_ERRORCODE_CONTROLLER_CREATE_FAILED << 1, resultAndError);
                    Initialize((uint)Process.GetCurrentProcess().Id, "stranger.exe", out resultAndError);
                    Assert.Equal(PluginHook.GAMEPLUS_REPLY_ERRORCODE_NOT_ALLOWED_CONTROLLER << 1, resultAndError);

                    // A config center asks HookConfigCenter's pipe for its configuration.
                    using (var pipe = new NamedPipeClientStream(".", PluginHook.GAMEPLUS_HOOKCONFIGCENTER_PIPE_NAME + "_" + Process.GetCurrentProcess().SessionId, PipeDirection.InOut))
                    {
                        pipe.Connect(5000);
                        var w = new BinaryWriter(pipe);
                        w.Write(PluginHook.GAMEPLUS_REQUEST_COMMAND_HOOKCONFIGCENTER_INITIALIZE);
                        w.Write(0u);
                        w.Flush();
                        var r = new BinaryReader(pipe);
                        Assert.Equal(1u, r.ReadUInt32());
                        Assert.Equal(profile.ToCenterConfig(0), r.ReadBytes((int)r.ReadUInt32()));
                    }
                }
            }
            finally
            {
                game.Kill();
            }
        }

        /// <summary>
        /// Sends one initialize request on the session's hook-client pipe: the plugin id as bytes,
        /// two uints, the process id, the command, another uint, then the app info. The reply is
        /// read as 20 skipped bytes, the result-and-error word, one ignored uint and a
        /// length-prefixed body, which is returned.
        /// </summary>
        static byte[] Initialize(uint processId, string name, out uint resultAndError)
        {
            using (var pipe = new NamedPipeClientStream(".", PluginHook.GAMEPLUS_HOOKCLIENT_PIPE_NAME + "_" + Process.GetCurrentProcess().SessionId, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                var w = new BinaryWriter(pipe);
                var appInfo = App(name);
                w.Write(PluginHook.GAMEPLUS_ID.ToByteArray());
                w.Write(32u);
                w.Write(processId);
                w.Write(PluginHook.GAMEPLUS_REQUEST_COMMAND_HOOKCONTROLLER_INITIALIZE);
                w.Write(2096u);
                appInfo.Write(w);
                w.Flush();

                var r = new BinaryReader(pipe);
                r.ReadBytes(20);
                resultAndError = r.ReadUInt32();
                r.ReadUInt32();
                return r.ReadBytes((int)r.ReadUInt32());
            }
        }
    }
}
