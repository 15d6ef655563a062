/*
 * Round-trips ProfileSettings through SettingManager.SaveToPath and LoadFromPath on files in fresh
 * temp folders, with and without the cipher. Edited builds the shared input: three profiles, one
 * of them edited in several fields and made active, with the id list reversed. The other tests pin
 * down when LoadFromPath returns the fallback factory's object instead of the file's content.
 */
using System;
using System.IO;
using System.Linq;
using TorneNia;
using UtilityLib;
using Xunit;

namespace Tests
{
    public class ProfileSettingsTests
    {
        /// <summary>
        /// The Guid folder is not created here, so saving has to create it.
        /// </summary>
        static string TempFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "GamePlusSettings.xml");

        static ProfileSettings<GamePlusProfile> Edited()
        {
            var settings = new ProfileSettings<GamePlusProfile>(3, id => new GamePlusProfile(id));
            // A clone is edited, so the change reaches the settings only through WriteProfile.
            var profile = (GamePlusProfile)settings.Profiles[settings.IdList[1].Id].Clone();
            profile.IsTimerEnabled = true;
            profile.GroupStyle = GamePlusProfile.GROUP_STYLE_ELVAVEL;
            profile.VideoUrl = "https://www.youtube.com/watch?v=abc";
            profile.DefaultTimer = TimeSpan.FromSeconds(90);
            settings.WriteProfile(profile);
            settings.ActiveId = profile.Id;
            // Reversed so that a load which rebuilt the constructed order would fail the order
            // check.
            settings.IdList = settings.IdList.AsEnumerable().Reverse().ToList();
            return settings;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SaveThenLoadKeepsProfilesActiveIdAndOrder(bool cipher)
        {
            var path = TempFile();
            var saved = Edited();
            // The flag is static, so finally resets it to false for the other tests.
            SettingManager.IsCipherEnabled = cipher;
            try
            {
                SettingManager.SaveToPath(path, saved);
                if (cipher)
                    Assert.DoesNotContain("ProfileSettings", File.ReadAllText(path));
                var loaded = SettingManager.LoadFromPath(path, () => (ProfileSettings<GamePlusProfile>)null);

                Assert.Equal(saved.IdList.Select(i => i.Id + i.Name), loaded.IdList.Select(i => i.Id + i.Name));
                Assert.Equal(saved.ActiveId, loaded.ActiveId);
                var profile = loaded.Profiles[loaded.ActiveId];
                Assert.True(profile.IsTimerEnabled);
                Assert.Equal(GamePlusProfile.GROUP_STYLE_ELVAVEL, profile.GroupStyle);
                Assert.Equal("https://www.youtube.com/watch?v=abc", profile.VideoUrl);
                Assert.Equal(TimeSpan.FromSeconds(90), profile.DefaultTimer);
                // Hotkeys were never edited, so loading must yield the default key set.
                Assert.Equal(GamePlusProfile.DefaultHotkeys.Keys, profile.Hotkeys.Keys);
            }
            finally
            {
                SettingManager.IsCipherEnabled = false;
            }
        }

        [Fact]
        public void SettingsWithNoProfilesSaveAndLoad()
        {
            var path = TempFile();
            SettingManager.SaveToPath(path, new ProfileSettings<GamePlusProfile>(0, id => new GamePlusProfile(id)));

            var fallback = new ProfileSettings<GamePlusProfile>(1, id => new GamePlusProfile(id));
            var loaded = SettingManager.LoadFromPath(path, () => fallback);
            // A file with zero profiles is a valid load, so the fallback is not used.
            Assert.NotSame(fallback, loaded);
            Assert.Empty(loaded.IdList);
            Assert.Empty(loaded.Profiles);
        }

        [Fact]
        public void IdListNamingAMissingProfileFallsBackToTheDefault()
        {
            var path = TempFile();
            var saved = Edited();
            SettingManager.SaveToPath(path, saved);
            var missing = saved.Profiles.Keys.First();
            // Every Id attribute holding the first profile's id gets a new Guid, so the loaded
            // data no longer matches and LoadFromPath must return the fallback object itself.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Id=\"" + missing + "\"", "Id=\"" + Guid.NewGuid() + "\""));

            var fallback = new ProfileSettings<GamePlusProfile>(1, id => new GamePlusProfile(id));
            Assert.Same(fallback, SettingManager.LoadFromPath(path, () => fallback));
        }
    }
}
