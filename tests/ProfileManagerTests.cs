/*
 * Tests the profile service that a ProfileManager hosts on a pipe named per session, reaching it
 * three ways: through the ProfileManger console, through raw OSDP requests sent by Call, and
 * through OSDPServer.Handle on an in-memory DuplexStream for the header checks. Each pipe test
 * first deletes the settings file and builds a fresh ProfileManager, so it starts from three
 * default profiles and no active one. Call numbers its requests from _serial, which restarts at 0
 * because xUnit builds a new test class instance for every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using BraleLix.Models;
using BraleLix.ViewModels;
using HookLib;
using TorneNia;
using UtilityLib;
using Xunit;

namespace Tests
{
    public class ProfileManagerTests
    {
        static readonly string PipeName = "\\Local\\ELVAVEL_GamePlus_Pipe_" + Process.GetCurrentProcess().SessionId;
        ushort _serial;

        /// <summary>
        /// Opens a new connection per request, sends at most one data object and returns the reply
        /// header. An exception during the exchange is caught and leaves reply null, so only a
        /// failed Connect escapes to the caller.
        /// </summary>
        OSDP.OSDPHeader Call(ushort command, object data, out object[] reply, bool isLast = true)
        {
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
            {
                pipe.Connect(1000);
                var request = new OSDP.OSDPHeader(OSDP.FEATURE_GAMEPLUS, command, _serial++, isLast);
                OSDP.OSDPHeader header = default;
                try
                {
                    // A null data is sent as no data array at all, not as an array holding null.
                    OSDPClient.Handle(pipe, request, data == null ? null : new[] { data }, out header, out reply);
                }
                catch (Exception)
                {
                    reply = null;
                }
                return header;
            }
        }

        static ProfileManager NewProfileManager()
        {
            // Deleting the settings file makes the new manager start from defaults instead of from
            // what an earlier test saved. File.Delete does nothing when the file is missing.
            File.Delete(ProfileManager.GamePlusSettings);
            return new ProfileManager();
        }

        [Fact]
        public void ConsoleReadsWritesRunsAndReordersProfilesOverThePipe()
        {
            using (var pm = NewProfileManager())
            {
                int changed = 0;
                var changedEvent = new ManualResetEvent(false);
                // The wait handle lets the test block until the event arrives, instead of checking
                // right after RunProfile.
                pm.ProfileChanged += (sender, e) => { changed++; changedEvent.Set(); };
                var console = new ProfileManger<GamePlusProfile>(OSDP.FEATURE_GAMEPLUS);

                Assert.True(console.GetProfileSettings(out var settings));
                Assert.Equal(3, settings.Profiles.Count);
                Assert.Equal(Guid.Empty, settings.ActiveId);
                Assert.Null(pm.ActivedProfile);

                // Takes the third profile in IdList order and looks it up by id in the Profiles
                // dictionary.
                var profile = settings.Profiles[settings.IdList[2].Id];
                profile.IsCurrentTimeEnabled = true;
                profile.GroupSize = GamePlusProfile.GROUP_SIZE_MEDIAN;
                Assert.True(console.SetProfile(profile));
                // SetProfile alone raises no ProfileChanged, and the count only moves after
                // RunProfile.
                Assert.Equal(0, changed);
                Assert.True(console.RunProfile(profile.Id));

                // HookLib saves and raises the event after its reply.
                Assert.True(changedEvent.WaitOne(5000));
                Assert.Equal(1, changed);
                Assert.True(((GamePlusProfile)pm.ActivedProfile).IsCurrentTimeEnabled);
                // Loads the file directly to prove the run was saved. With a null fallback, a
                // missing or unreadable file gives null settings.
                var saved = SettingManager.LoadFromPath(ProfileManager.GamePlusSettings, () => (ProfileSettings<GamePlusProfile>)null);
                Assert.Equal(profile.Id, saved.ActiveId);
                Assert.Equal(GamePlusProfile.GROUP_SIZE_MEDIAN, saved.Profiles[profile.Id].GroupSize);
                Assert.True(console.GetProfile(profile.Id, out var read));
                Assert.True(read.IsCurrentTimeEnabled);

                Assert.True(console.GetProfileIds(out var ids));
                ids.Reverse();
                ids[0].Name = "Racing";
                Assert.True(console.SetProfileIds(ids));
                Assert.True(console.GetProfileIds(out var reordered));
                // Ids and names are compared joined and in order, so both the reversal and the
                // renamed first entry must come back from the server.
                Assert.Equal(ids.Select(i => i.Id + i.Name), reordered.Select(i => i.Id + i.Name));
            }
        }

        /// <summary>
        /// A console with no-op save and restore, which is enough for FeatureContainer to build one
        /// console per profile.
        /// </summary>
        class ProfileConsole : ProfileConsoleBase<GamePlusProfile>
        {
            public ProfileConsole(GamePlusProfile profile) : base(profile) { }
            protected override void OnSave() { }
            protected override void OnRestore() { }
        }

        [Fact]
        public void SelectingAnotherConsoleAnnouncesSelectedConsole()
        {
            using (var pm = NewProfileManager())
            {
                var container = new FeatureContainer<GamePlusProfile, ProfileConsole>(OSDP.FEATURE_GAMEPLUS, (p, isActive) => new ProfileConsole(p));
                var changed = new List<string>();
                container.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

                container.SelecteConsole(1);

                Assert.Same(container.Consoles[1], container.SelectedConsole);
                Assert.Contains("SelectedConsole", changed);
            }
        }

        [Fact]
        public void AnUnknownProfileIdGivesNoSuchProfile()
        {
            using (var pm = NewProfileManager())
            {
                // A fresh Guid matches no default profile, so the server reports the result code
                // in the reply header.
                Assert.Equal(OSDP.RESULT_NO_SUCH_PROFILE, Call(OSDP.COMMAND_PROFILE_READ, Guid.NewGuid(), out _).Result);
            }
        }

        [Fact]
        public void AFailedExchangeDropsThePendingChanges()
        {
            using (var pm = NewProfileManager())
            {
                Call(OSDP.COMMAND_SETTINGS_INITIAL, null, out var reply);
                var settings = (ProfileSettings<GamePlusProfile>)reply[0];
                // The clone is edited, so the change can reach the server only through the write
                // request.
                var profile = (GamePlusProfile)settings.Profiles[settings.IdList[0].Id].Clone();
                profile.IsVideoEnabled = true;
                // With isLast false, this write stays part of an exchange that is not yet
                // finished.
                Call(OSDP.COMMAND_PROFILE_WRITE, profile, out reply, isLast: false);

                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(1000);
                    // A valid header followed by three bytes that are not a serialized object
                    // makes this exchange fail. The read below then shows that the earlier pending
                    // write was dropped, not applied.
                    new BinaryFormatter().Serialize(pipe, new OSDP.OSDPHeader(OSDP.FEATURE_GAMEPLUS, OSDP.COMMAND_PROFILE_WRITE, _serial++));
                    pipe.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    pipe.Flush();
                }

                Call(OSDP.COMMAND_PROFILE_READ, profile.Id, out reply);
                Assert.False(((GamePlusProfile)reply[0]).IsVideoEnabled);
            }
        }

        /// <summary>
        /// Each row breaks one header field: the signature, the direction, the version, the
        /// COMMAND_START or COMMAND_END marker, or the FEATURE_START or FEATURE_END marker. Each
        /// row also gives the result code the reply must carry.
        /// </summary>
        [Theory]
        [InlineData((ushort)0x1234, OSDP.DIRECTION_REQUEST, OSDP.VERSION, OSDP.COMMAND_SETTINGS_INITIAL, OSDP.FEATURE_GAMEPLUS, OSDP.RESULT_INVALID_SIGNATURE)]
        [InlineData(OSDP.SIGNATURE, OSDP.DIRECTION_REPLY, OSDP.VERSION, OSDP.COMMAND_SETTINGS_INITIAL, OSDP.FEATURE_GAMEPLUS, OSDP.RESULT_INVALID_DIRECTION)]
        [InlineData(OSDP.SIGNATURE, OSDP.DIRECTION_REQUEST, (ushort)0x0101, OSDP.COMMAND_SETTINGS_INITIAL, OSDP.FEATURE_GAMEPLUS, OSDP.RESULT_NOT_SUPPORTED_VERSION)]
        [InlineData(OSDP.SIGNATURE, OSDP.DIRECTION_REQUEST, OSDP.VERSION, OSDP.COMMAND_END, OSDP.FEATURE_GAMEPLUS, OSDP.RESULT_NOT_SUPPORTED_COMMAND)]
        [InlineData(OSDP.SIGNATURE, OSDP.DIRECTION_REQUEST, OSDP.VERSION, OSDP.COMMAND_START, OSDP.FEATURE_GAMEPLUS, OSDP.RESULT_NOT_SUPPORTED_COMMAND)]
        [InlineData(OSDP.SIGNATURE, OSDP.DIRECTION_REQUEST, OSDP.VERSION, OSDP.COMMAND_SETTINGS_INITIAL, OSDP.FEATURE_END, OSDP.RESULT_NOT_SUPPORTED_FEATURE)]
        [InlineData(OSDP.SIGNATURE, OSDP.DIRECTION_REQUEST, OSDP.VERSION, OSDP.COMMAND_SETTINGS_INITIAL, OSDP.FEATURE_START, OSDP.RESULT_NOT_SUPPORTED_FEATURE)]
        public void ServerAnswersABadHeaderWithItsResultAndThrows(ushort signature, byte direction, ushort version, ushort command, ushort feature, int result)
        {
            // The request is written to Input and rewound for Handle to read, and the reply is
            // read back from Output after rewinding it.
            var stream = new DuplexStream();
            var formatter = new BinaryFormatter();
            // Serial 7 lets the test check that the reply echoes the request's serial.
            formatter.Serialize(stream.Input, new OSDP.OSDPHeader(feature, command, 7, true, direction, 0, version, signature));
            stream.Input.Position = 0;

            // Handle must both write a reply header and throw.
            Assert.ThrowsAny<Exception>(() => OSDPServer.Handle(stream, new Dictionary<ushort, IProfileSettingsManager>(), out _));

            stream.Output.Position = 0;
            var reply = (OSDP.OSDPHeader)formatter.Deserialize(stream.Output);
            Assert.Equal(result, reply.Result);
            Assert.Equal(OSDP.DIRECTION_REPLY, reply.Direction);
            Assert.Equal(7, reply.SerialNo);
        }

        [Serializable]
        class NotAnOSDPType
        {
            /// <summary>
            /// Set by OnDeserialized, so it becomes true only if the formatter ever builds an
            /// instance. The flag is static, and only this test sets it.
            /// </summary>
            public static bool Built;
            [OnDeserialized]
            void OnDeserialized(StreamingContext context) => Built = true;
        }

        [Fact]
        public void ServerBuildsNoTypeThatOSDPDoesNotCarry()
        {
            var stream = new DuplexStream();
            new BinaryFormatter().Serialize(stream.Input, new NotAnOSDPType());
            stream.Input.Position = 0;

            Assert.ThrowsAny<Exception>(() => OSDPServer.Handle(stream, new Dictionary<ushort, IProfileSettingsManager>(), out _));
            // Handle must reject the stream without building the object, so the deserialization
            // callback never runs.
            Assert.False(NotAnOSDPType.Built);
        }
    }
}
