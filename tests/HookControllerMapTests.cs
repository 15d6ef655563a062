/*
 * Drives HookControllerMap with real processes so it can track live process ids and notice exits.
 * Each test gets a fresh map on test pipe and event names whose add and remove callbacks record
 * process ids, and Dispose kills any game still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using HookLib;
using Xunit;

namespace Tests
{
    public class HookControllerMapTests : IDisposable
    {
        readonly List<Process> _games = new List<Process>();
        readonly List<uint> _added = new List<uint>();
        readonly List<uint> _removed = new List<uint>();
        readonly HookControllerMap _map;

        public HookControllerMapTests()
        {
            _map = new HookControllerMap("Local\\Test_Controller_Pipe", "Test_AllowListUpdateEvent",
                (sender, e) => { lock (_added) _added.Add(e.ProcessId); },
                (sender, e) => { lock (_removed) _removed.Add(e.ProcessId); });
        }

        public void Dispose()
        {
            foreach (var game in _games)
            {
                if (!game.HasExited) game.Kill();
                game.Dispose();
            }
        }

        uint StartGame()
        {
            // sleep 30 keeps the process alive for the whole test; a test that needs an exit kills
            // it.
            var game = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            _games.Add(game);
            return (uint)game.Id;
        }

        static HookAccessItem.HOOK_APP_INFO_V1 AppInfo(string name) => new HookAccessItem.HOOK_APP_INFO_V1 { Name = name, Folder = "", Signer = "" };

        static HookController.HOOK_OVERLAY_INFO_V1 Overlay(bool isShown) => new HookController.HOOK_OVERLAY_INFO_V1 { Size = 12, OverlayId = PluginHook.GAMEPLUS_OVERLAY_ID_VIDEO, IsShown = isShown };

        [Fact]
        public void AddsRemovesAndForgetsAGameThatExits()
        {
            uint allowed = StartGame(), refused = StartGame();

            // Add gives 0 with a non-zero handle for a new allowed game, 1 for a refused one, and
            // 2 for an id already held or with no running process; only the allowed add fires the
            // added callback.
            Assert.Equal(0u, _map.Add(allowed, true, AppInfo("a.exe"), out var handle));
            Assert.NotEqual(IntPtr.Zero, handle);
            Assert.Equal(1u, _map.Add(refused, false, AppInfo("b.exe"), out _));
            Assert.Equal(2u, _map.Add(allowed, true, AppInfo("a.exe"), out _));
            Assert.Equal(2u, _map.Add(uint.MaxValue - 1, true, AppInfo("gone.exe"), out _));
            Assert.Equal(new[] { allowed }, _added);

            // The refused game was kept, so the first Remove gives 0 and the second 1, and Remove
            // fires no removed callback.
            Assert.Equal(0u, _map.Remove(refused));
            Assert.Equal(1u, _map.Remove(refused));
            Assert.False(_map.Find(refused));
            Assert.Empty(_removed);

            _games[0].Kill();
            // The map notices the exit on its own; the loop waits up to five seconds, 50 polls of
            // 100 ms.
            for (int i = 0; i < 50 && _map.Find(allowed); i++) Thread.Sleep(100);
            Assert.False(_map.Find(allowed));
            Assert.Equal(new[] { allowed }, _removed);
        }

        [Fact]
        public void CheckDropsOnlyTheGamesWhoseAllowedStateChanged()
        {
            uint a = StartGame(), b = StartGame();
            _map.Add(a, true, AppInfo("a.exe"), out _);
            _map.Add(b, true, AppInfo("b.exe"), out _);
            // The map creates a named event per game, the prefix, an underscore and the process
            // id, opened here before Check signals it.
            var updateEvent = EventWaitHandle.OpenExisting("Test_AllowListUpdateEvent_" + b);

            // The predicate refuses b, whose allowed state flips, so b alone is dropped, reported
            // and signalled.
            _map.Check(appInfo => !appInfo.Name.StartsWith("b.exe"));

            Assert.True(_map.Find(a));
            Assert.False(_map.Find(b));
            Assert.Equal(new[] { b }, _removed);
            Assert.True(updateEvent.WaitOne(0));
        }

        [Fact]
        public void ChangeOverlayCountsTheGamesShowingIt()
        {
            uint a = StartGame(), b = StartGame();
            _map.Add(a, true, AppInfo("a.exe"), out _);
            _map.Add(b, true, AppInfo("b.exe"), out _);

            // The count is of games showing the overlay: a second show by b is not counted twice,
            // and an unknown id leaves it at 1.
            Assert.Equal(1u, _map.ChangeOverlay(a, Overlay(true)));
            Assert.Equal(2u, _map.ChangeOverlay(b, Overlay(true)));
            Assert.Equal(2u, _map.ChangeOverlay(b, Overlay(true)));
            Assert.Equal(1u, _map.ChangeOverlay(a, Overlay(false)));
            Assert.Equal(1u, _map.ChangeOverlay(12345, Overlay(true)));
            _map.Remove(b);
            Assert.Equal(0u, _map.FindOverlay(PluginHook.GAMEPLUS_OVERLAY_ID_VIDEO));
        }
    }
}
