/*
 * Names a profile by a Guid and an optional display name. It raises a change notification when the
 * name changes, and reads and writes both values as XML through the BaseSettings helpers.
 */
using System;
using System.Xml;
using UtilityLib;

namespace TorneNia
{

    [Serializable]
    public class ProfileId : BaseSettings
    {
        /// <summary>
        /// Built by the parameterless constructor, so its Id is a random Guid made when the type
        /// initializes, not Guid.Empty.
        /// </summary>
        public static readonly ProfileId Empty = new();
        public string? Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }
        private string? _name;

        public Guid Id { get; private set; }

        public ProfileId(Guid id, string? name = null)
        {
            this.Id = id;
            this.Name = name;
        }
        /// <summary>
        /// Creates a fresh random Id with no name.
        /// </summary>
        public ProfileId()
        {
            this.Id = Guid.NewGuid();
            this.Name = null;
        }

        /// <summary>
        /// Expects the reader to be on the ProfileId element, then steps inside and reads Id and
        /// Name in the same order WriteXml writes them. The final Read advances the reader once
        /// more.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.Name != nameof(ProfileId))
                throw new Exception("The element of xml doesn't match " + nameof(ProfileId));
            reader.Read();
            Id = GetValue<Guid>(reader);
            Name = GetValue<string>(reader);
            reader.Read();
        }

        public override void WriteXml(XmlWriter writer)
        {
            SetValue(writer, Id);
            SetValue(writer, Name);
        }
        /// <summary>
        /// The parameterless constructor first makes a new Guid, which the initializer overwrites,
        /// so the copy keeps this Id.
        /// </summary>
        public override object Clone()
        {
            return new ProfileId()
            {
                Id = this.Id,
                Name = this.Name
            };
        }
    }
}
