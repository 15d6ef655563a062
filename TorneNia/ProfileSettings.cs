/*
 * Holds profiles of type P in three linked parts: IdList gives their order and names, Profiles
 * maps each Guid to its profile, and ActiveId selects one. Each property setter raises a change
 * notification only when the value differs. XML reading and writing go through OnReadXml and
 * OnWriteXml, which keep profiles in IdList order. Clone builds a copy through OnClone.
 */
using System.Collections.Generic;
using UtilityLib;
using System;
using System.Xml;

namespace TorneNia
{
    /// <summary>
    /// The non-generic view that lets managers and the OSDP server hold settings without naming the
    /// profile type.
    /// </summary>
    public interface IProfileSettings : ICloneable
    {
        Guid ActiveId { get; set; }

        List<ProfileId> IdList { get; set; }
    }

    [Serializable]
    public class ProfileSettings<P> : BaseSettings, IProfileSettings where P : IProfile
    {
        private static readonly Version _version = new(1, 0);
        public Guid ActiveId
        {
            get => _activeId;
            set
            {
                if (_activeId != value)
                {
                    _activeId = value;
                    OnPropertyChanged(nameof(ActiveId));
                }
            }
        }
        private Guid _activeId = Guid.Empty;

        private List<ProfileId> _idList = null!;
        public List<ProfileId> IdList
        {
            get => _idList;
            set
            {
                // Compares references, so assigning another list with the same contents still
                // raises a notification, while changing the list in place raises none.
                if (_idList != value)
                {
                    _idList = value;
                    OnPropertyChanged(nameof(IdList));

                }
            }
        }
        private Dictionary<Guid, P> _profiles = null!;
        public IReadOnlyDictionary<Guid, P> Profiles
        {
            get => _profiles;
            private set
            {
                if (_profiles != value)
                {
                    // Values are stored as a Dictionary so that WriteProfile can add to them; any
                    // other IReadOnlyDictionary becomes null through the cast.
                    _profiles = (value as Dictionary<Guid, P>)!;
                    OnPropertyChanged(nameof(Profiles));
                }
            }
        }

        /// <summary>
        /// Creates count new profiles, each with a random Guid and a name numbered from 1. For
        /// example, count 3 gives Profile 1, Profile 2 and Profile 3 in that order, while count 0
        /// or less gives empty collections. No profile starts active.
        /// </summary>
        public ProfileSettings(int count, Func<Guid, P> newFunc)
            : base(_version)
        {
            List<ProfileId> tempIdList = new();
            Dictionary<Guid, P> tempProfiles = new();
            for (int i = 1; i <= count; i++)
            {
                var tempId = new ProfileId(Guid.NewGuid(), "Profile " + i.ToString());
                tempProfiles[tempId.Id] = newFunc(tempId.Id);
                tempIdList.Add(tempId);

            }
            this.Profiles = tempProfiles;
            this.IdList = tempIdList;
            this.ActiveId = Guid.Empty;

        }

        /// <summary>
        /// Leaves IdList and Profiles null; OnClone or OnReadXml fills them afterwards.
        /// </summary>
        public ProfileSettings()
            : base(_version)
        {

        }
        public void WriteProfile(P profile)
        {
            // Does nothing until Profiles has been set.
            if (_profiles == null)
                return;

            // A clone is stored, so later changes to the caller's object do not reach these
            // settings. The notification names the single entry, in the form Profiles[guid].
            _profiles[profile.Id] = (P)profile.Clone();
            OnPropertyChanged($"Profiles[{profile.Id}]");
        }
        public override void ReadXml(XmlReader reader)
        {
            // The element name includes the profile type's name, for example
            // ProfileSettingsOfGamePlusProfile.
            if (reader.Name != "ProfileSettingsOf" + typeof(P).Name)
                throw new Exception("The element of xml doesn't match ProfileSettings");

            OnReadXml(reader);
        }

        public override void WriteXml(XmlWriter writer)
        {
            OnWriteXml(writer);
        }
        public override object Clone()
        {
            var obj = new ProfileSettings<P>();
            OnClone(obj);
            return obj;
        }

        protected virtual void OnReadXml(XmlReader reader)
        {
            // The V attribute holds the version written by OnWriteXml and becomes FileVersion.
            reader.MoveToAttribute("V");
            this.FileVersion = Version.Parse(reader.Value);
            reader.Read();

            IdList = GetList<ProfileId>(reader, "IdList");
            var profileList = GetList<P>(reader, "ProfileList");
            var tempProfiles = new Dictionary<Guid, P>();

            // Only profiles listed in IdList are kept, and unlisted profiles are dropped. For a
            // listed Guid with no matching profile, Find returns the default value and the read
            // fails.
            foreach (var id in IdList)
            {
                tempProfiles[id.Id] = profileList.Find(p => p.Id == id.Id);
                if (tempProfiles[id.Id] == null)
                    throw new Exception("No such profile");
            }

            Profiles = tempProfiles;
            // ActiveId is read after the profile list, matching the write order.
            ActiveId = GetValue<Guid>(reader);

            reader.Read();
        }


        protected virtual void OnWriteXml(XmlWriter writer)
        {
            // Writes CurrentVersion, so a file that is read and saved again carries the current
            // version.
            writer.WriteAttributeString("V", CurrentVersion.ToString());
            SetList(writer, "IdList", IdList);

            List<P> profileList = new();
            // Profiles are written in IdList order; a Guid in IdList that is missing from Profiles
            // makes the indexer throw.
            foreach (var id in IdList)
                profileList.Add(Profiles[id.Id]);

            SetList(writer, "ProfileList", profileList);
            SetValue(writer, ActiveId);
        }


        /// <summary>
        /// Copies both versions and builds new lists and dictionaries that hold clones of every
        /// ProfileId and profile, not the same objects.
        /// </summary>
        protected virtual object OnClone(ProfileSettings<P> settings)
        {
            settings.CurrentVersion = CurrentVersion;
            settings.FileVersion = FileVersion;
            List<ProfileId> tempList = new();

            foreach (var id in IdList)
                tempList.Add((ProfileId)id.Clone());

            settings.IdList = tempList;

            Dictionary<Guid, P> tempProfiles = new();
            foreach (var profile in Profiles)
                tempProfiles[profile.Key] = (P)profile.Value.Clone();
            settings.Profiles = tempProfiles;
            settings.ActiveId = ActiveId;

            return settings;
        }
    }
}
