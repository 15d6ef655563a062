/*
 * Pins the byte layouts GamePlusProfile produces for the game overlay and the config center,
 * offset by offset, and the guard on DefaultTimer.
 */
using System;
using System.Drawing;
using System.Text;
using TorneNia;
using Xunit;

namespace Tests
{
    public class GamePlusProfileTests
    {
        [Fact]
        public void GameConfigIsThe120ByteBlockTheGameReads()
        {
            var profile = new GamePlusProfile
            {
                IsFpsCounterEnabled = true,
                IsTimerEnabled = true,
                IsVideoEnabled = true,
                GroupSize = GamePlusProfile.GROUP_SIZE_LARGE,
                GroupStyle = GamePlusProfile.GROUP_STYLE_LIGHT,
                BackgroundTransparency = 30,
                DefaultTimer = TimeSpan.FromMinutes(2),
            };

            var data = profile.ToGameConfig();

            Assert.Equal(120, data.Length);
            // Flags 1, 4 and 16 are bits 0, 2 and 4, the fps, timer and video groups as
            // HookedGame's Print names them.
            Assert.Equal(1UL | 4UL | 16UL, BitConverter.ToUInt64(data, 0));
            // The default timer goes out as milliseconds in a double: two minutes gives 120000.
            Assert.Equal(120000.0, BitConverter.ToDouble(data, 8));
            Assert.Equal(profile.TimerChangedTime.Ticks, BitConverter.ToInt64(data, 16));
            // The font name fills 64 bytes of UTF-16, room for 32 characters, padded with nulls.
            Assert.Equal("SegoeUI", Encoding.Unicode.GetString(data, 24, 64).TrimEnd('\0'));
            Assert.Equal(28, BitConverter.ToInt32(data, 88));
            Assert.Equal(Color.Black.ToArgb(), BitConverter.ToInt32(data, 92));
            Assert.Equal(170, BitConverter.ToInt32(data, 96));
            Assert.Equal(Color.White.ToArgb(), BitConverter.ToInt32(data, 104));
            Assert.Equal(30, BitConverter.ToInt32(data, 108));
            Assert.Equal(Color.Transparent.ToArgb(), BitConverter.ToInt32(data, 116));

            // Switching the style changes the colours at offsets 92, 104 and 116.
            profile.GroupStyle = GamePlusProfile.GROUP_STYLE_ELVAVEL;
            data = profile.ToGameConfig();
            Assert.Equal(Color.White.ToArgb(), BitConverter.ToInt32(data, 92));
            Assert.Equal(Color.FromArgb(0xFF, 0xB3, 0, 0).ToArgb(), BitConverter.ToInt32(data, 104));
            Assert.Equal(Color.FromArgb(0xFF, 0xFF, 0, 0x2E).ToArgb(), BitConverter.ToInt32(data, 116));
        }

        [Fact]
        public void CenterConfigLaysOutHotkeysThenVideo()
        {
            var profile = new GamePlusProfile { IsVideoEnabled = true, VideoSize = GamePlusProfile.VIDEO_SIZE_MEDIAN, VideoTransparency = 40, VideoUrl = "ab" };

            var data = profile.ToCenterConfig(7);

            // The block opens with the hotkey count, six for a default profile, and a zero word,
            // then one 16-byte entry per hotkey from offset 8.
            Assert.Equal(6, BitConverter.ToInt32(data, 0));
            Assert.Equal(0, BitConverter.ToInt32(data, 4));
            int offset = 8;
            foreach (var pair in profile.Hotkeys)
            {
                // The top bit of each hotkey id marks the keys listed in RepeatSupportedHotkeys.
                uint repeat = GamePlusProfile.RepeatSupportedHotkeys.Contains(pair.Key) ? 0x80000000 : 0;
                Assert.Equal(repeat | (uint)pair.Key, BitConverter.ToUInt32(data, offset));
                Assert.Equal(2, BitConverter.ToInt32(data, offset + 4));
                Assert.Equal(18, BitConverter.ToUInt16(data, offset + 8));
                // Each entry has room for four 16-bit keys from its offset 8; with two keys the
                // last slot stays zero.
                Assert.Equal(0, BitConverter.ToUInt16(data, offset + 14));
                offset += 16;
            }
            Assert.Equal(1, BitConverter.ToInt32(data, offset));
            // The argument to ToCenterConfig lands at offset 4 of the video block, where
            // HookedGame's Print reads the viewer count.
            Assert.Equal(7u, BitConverter.ToUInt32(data, offset + 4));
            // The median size gives 496 by 279, 31 units of a 16 by 9 shape.
            Assert.Equal(31 * 16, BitConverter.ToInt32(data, offset + 8));
            Assert.Equal(31 * 9, BitConverter.ToInt32(data, offset + 12));
            Assert.Equal(40, BitConverter.ToInt32(data, offset + 16));
            // The URL length counts the terminating null: "ab" gives 3 characters, 6 bytes after
            // the 32-byte fixed part, so the array ends at offset + 38.
            Assert.Equal(3, BitConverter.ToInt32(data, offset + 20));
            Assert.Equal(profile.VideoUrlChangedTime.Ticks, BitConverter.ToInt64(data, offset + 24));
            Assert.Equal("ab\0", Encoding.Unicode.GetString(data, offset + 32, 6));
            Assert.Equal(offset + 38, data.Length);

            profile.VideoUrl = null;
            // With no URL only the 32-byte fixed part is written.
            Assert.Equal(offset + 32, profile.ToCenterConfig(0).Length);
        }

        [Fact]
        public void DefaultTimerRefusesANegativeSpan()
        {
            var profile = new GamePlusProfile();
            Assert.Throws<ArgumentException>(() => profile.DefaultTimer = TimeSpan.FromSeconds(-1));
            // The refused value leaves the five-minute default in place.
            Assert.Equal(TimeSpan.FromMinutes(5), profile.DefaultTimer);
        }
    }
}
