/*
 * Keeps two copies of one profile settings object. The current copy is loaded from FileName and
 * written back to it; the working copy, a clone exposed as ChangedProfile, is the one callers
 * edit. A PropertyChanged handler on the working copy sets IsChanged, and also sets IsApplied when
 * the active id or the active profile entry changes. SaveChanged promotes the working copy to
 * current and writes it out; Restore throws away edits by cloning current again. Both do nothing
 * unless IsChanged is set.
 */
using TorneNia;
using UtilityLib;

namespace HookLib
{
    internal class ProfileSettingsManager<P> : IProfileSettingsManager
        where P : IProfile
    {
        public string FileName { get; private set; }
        public bool IsChanged { get; private set; }
        public bool IsApplied { get; set; }

        private ProfileSettings<P> _currentProfile;
        private ProfileSettings<P> _changedProfile;

        public object ActivedProfile
        {
            get
            {
                // Gives default(P) when ActiveId has no entry in Profiles.
                return _currentProfile.Profiles.ContainsKey(_currentProfile.ActiveId) ? _currentProfile.Profiles[_currentProfile.ActiveId] : default(P);
            }
        }

        public IProfileSettings ChangedProfile
        {
            get
            {
                return _changedProfile;
            }
        }

        public ProfileSettingsManager(string fileName, System.Func<System.Guid, P> newFunc)
        {
            FileName = fileName;

            _currentProfile = SettingManager.LoadFromPath<ProfileSettings<P>>(FileName, () =>
            {
                // This supplies the settings used when the file cannot be loaded.
                return new ProfileSettings<P>(3, newFunc);
            });
            // Forcing IsChanged here makes Restore create the first working copy instead of
            // returning early.
            IsChanged = true;
            Restore();
        }

        public void SaveChanged()
        {
            if (!IsChanged)
            {
                return;
            }

            IsChanged = false;

            // The copy is cloned so that later edits to the working copy do not leak into current;
            // the working copy and its handler are kept.
            _currentProfile = _changedProfile.Clone() as ProfileSettings<P>;

            SettingManager.SaveToPath(FileName, _currentProfile);
        }

        public void SaveCurrent()
        {
            SettingManager.Save(FileName, _currentProfile);
        }

        public void Restore()
        {
            if (!IsChanged)
            {
                return;
            }

            IsChanged = false;

            _changedProfile = _currentProfile.Clone() as ProfileSettings<P>;
            // Each new clone gets its own handler; the previous working copy is dropped along with
            // its handler.
            _changedProfile.PropertyChanged += (sender, e) =>
            {
                IsChanged = true;
                // Only the entry keyed by the current ActiveId counts: if ActiveId prints as X, an
                // edit raising "Profiles[X]" sets IsApplied, while an edit to any other profile
                // only sets IsChanged.
                if (e.PropertyName == "ActiveId" || e.PropertyName == "Profiles[" + _changedProfile.ActiveId.ToString() + "]")
                {
                    IsApplied = true;
                }
            };
        }
    }
}
