/*
 * Holds one GamePlus overlay profile: which overlay items show, the timer length, the video URL
 * and size, a visual style and size, and the hotkey combinations. Property setters store a value
 * only when it differs from the current one. They then raise change notifications for that
 * property and for derived properties such as FontSize, FontColor or VideoWidth, so bindings on
 * those refresh with their source. WriteXml and ReadXml persist the stored values as a fixed
 * sequence of elements, and Clone copies them into a new instance with the same Id. ToCenterConfig
 * and ToGameConfig flatten the profile into binary records built from the stored and derived
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Drawing;
using System.IO;
using System.Xml;
using UtilityLib;

namespace TorneNia
{
    /// <summary>
    /// OnPropertyChanged, CurrentVersion, FileVersion, GetValue and SetValue used throughout are
    /// not declared here and come from BaseSettings, whose constructor receives version 1.0.
    /// </summary>
    [Serializable]
    public class GamePlusProfile : BaseSettings, IProfile, ICloneable, IGamePlusConfig
    {
        // Now support 3 skins.
        public static readonly List<string> SupportedStyles = new List<string> { GROUP_STYLE_DARK, GROUP_STYLE_LIGHT, GROUP_STYLE_ELVAVEL };

        /// <summary>
        /// These are the values GroupStyle holds; a value's position in SupportedStyles is its
        /// GroupStyleIndex, so Dark is 0, Light 1 and ELVAVEL 2.
        /// </summary>
        public const string GROUP_STYLE_DARK = "Dark";
        public const string GROUP_STYLE_LIGHT = "Light";
        public const string GROUP_STYLE_ELVAVEL = "ELVAVEL";

        // Now support 3 sizes.
        public static readonly List<string> SupportedSizes = new List<string> { GROUP_SIZE_SMALL, GROUP_SIZE_MEDIAN, GROUP_SIZE_LARGE };

        /// <summary>
        /// GroupSize values, indexed through SupportedSizes in the same order: Small 0, Medium 1,
        /// Large 2; GROUP_SIZE_MEDIAN holds the text "Medium".
        /// </summary>
        public const string GROUP_SIZE_SMALL = "Small";
        public const string GROUP_SIZE_MEDIAN = "Medium";
        public const string GROUP_SIZE_LARGE = "Large";

        // Video sizes
        public static readonly List<string> SupportedVideoSizes = new List<string> { VIDEO_SIZE_SMALL, VIDEO_SIZE_MEDIAN, VIDEO_SIZE_LARGE };

        /// <summary>
        /// Video sizes reuse the same three strings as the group sizes but live in their own list
        /// and their own property, VideoSize.
        /// </summary>
        public const string VIDEO_SIZE_SMALL = "Small";
        public const string VIDEO_SIZE_MEDIAN = "Medium";
        public const string VIDEO_SIZE_LARGE = "Large";

        // default hot keys (virtual key codes, 18 = Alt)
        public static readonly Dictionary<GamePlusHotkey, ISet<int>> DefaultHotkeys = new Dictionary<GamePlusHotkey, ISet<int>> {
            { GamePlusHotkey.GamePlusControl, new HashSet<int> { 18, 71 /* G */ } },
            { GamePlusHotkey.ConsoleControl, new HashSet<int> { 18, 67 /* C */ } },
            { GamePlusHotkey.VideoControl, new HashSet<int> { 18, 86 /* V */ } },
            { GamePlusHotkey.TimerControl, new HashSet<int> { 18, 84 /* T */ } },
            { GamePlusHotkey.TimerAdd, new HashSet<int> { 18, 107 /* Add */ } },
            { GamePlusHotkey.TimerSubtract, new HashSet<int> { 18, 109 /* Subtract */ } }
        };

        /// <summary>
        /// Hotkeys in this set get the top bit 0x80000000 of their Data1 word set in
        /// ToCenterConfig; here that is the timer add and subtract keys.
        /// </summary>
        public static readonly HashSet<GamePlusHotkey> RepeatSupportedHotkeys = new HashSet<GamePlusHotkey> {
            GamePlusHotkey.TimerAdd,
            GamePlusHotkey.TimerSubtract
        };

        // visibility
        public bool IsGroupEnabled => IsFpsCounterEnabled || IsCurrentTimeEnabled || IsTimerEnabled;

        /// <summary>
        /// Each of the three flags that IsGroupEnabled combines also raises IsGroupEnabled from its
        /// setter, so a binding on the group refreshes when any one of them flips.
        /// </summary>
        private bool _isFpsCounterEnabled = false;
        public bool IsFpsCounterEnabled
        {
            get { return _isFpsCounterEnabled; }
            set
            {
                if (_isFpsCounterEnabled != value)
                {
                    _isFpsCounterEnabled = value;
                    OnPropertyChanged("IsFpsCounterEnabled");
                    OnPropertyChanged("IsGroupEnabled");
                }
            }
        }

        private bool _isCurrentTimeEnabled = false;
        public bool IsCurrentTimeEnabled
        {
            get { return _isCurrentTimeEnabled; }
            set
            {
                if (_isCurrentTimeEnabled != value)
                {
                    _isCurrentTimeEnabled = value;
                    OnPropertyChanged("IsCurrentTimeEnabled");
                    OnPropertyChanged("IsGroupEnabled");
                }
            }
        }

        private bool _isTimerEnabled = false;
        public bool IsTimerEnabled
        {
            get { return _isTimerEnabled; }
            set
            {
                if (_isTimerEnabled != value)
                {
                    _isTimerEnabled = value;
                    OnPropertyChanged("IsTimerEnabled");
                    OnPropertyChanged("IsGroupEnabled");
                }
            }
        }

        /// <summary>
        /// Video visibility is kept apart from IsGroupEnabled; ToGameConfig maps it to bit 16 and
        /// ToCenterConfig writes it as a 32-bit 1 or 0.
        /// </summary>
        private bool _isVideoEnabled = false;
        public bool IsVideoEnabled
        {
            get { return _isVideoEnabled; }
            set
            {
                if (_isVideoEnabled != value)
                {
                    _isVideoEnabled = value;
                    OnPropertyChanged("IsVideoEnabled");
                }
            }
        }

        // Timer.
        private TimeSpan _defaultTimer = new TimeSpan(0, 5, 0); // 5 mins
        /// <summary>
        /// Zero is accepted and a negative span throws ArgumentException before anything is stored.
        /// A real change stamps TimerChangedTime with the current local time before DefaultTimer is
        /// announced, so a listener reacting to DefaultTimer already sees the new stamp.
        /// </summary>
        public TimeSpan DefaultTimer
        {
            get { return _defaultTimer; }
            set
            {
                if (value < TimeSpan.Zero)
                {
                    // invalid argument
                    throw new ArgumentException("Must be greater or equal 0", "DefaultTimer");
                }
                if (_defaultTimer != value)
                {
                    _defaultTimer = value;

                    TimerChangedTime = DateTime.Now;

                    OnPropertyChanged("DefaultTimer");
                }
            }
        }

        // Time when Timer is changed.
        private DateTime _timerChangedTime = DateTime.Now; // just for Timer
        /// <summary>
        /// Starts at the time the instance is created; the private setter means only DefaultTimer,
        /// UpdateTimerChangedTime and Clone move it, and ToGameConfig writes its raw ticks.
        /// </summary>
        public DateTime TimerChangedTime
        {
            get { return _timerChangedTime; }
            private set
            {
                if (_timerChangedTime != value)
                {
                    _timerChangedTime = value;

                    OnPropertyChanged("TimerChangedTime");
                }
            }
        }

        // Time when VideoUrl is changed.
        private DateTime _videoUrlChangedTime = DateTime.Now; // just for VideoUrl
        /// <summary>
        /// Same pattern for the video URL: it starts at creation time and moves only through
        /// VideoUrl, UpdateVideoUrlChangedTime and Clone; ToCenterConfig writes its ticks.
        /// </summary>
        public DateTime VideoUrlChangedTime
        {
            get { return _videoUrlChangedTime; }
            private set
            {
                if (_videoUrlChangedTime != value)
                {
                    _videoUrlChangedTime = value;

                    OnPropertyChanged("VideoUrlChangedTime");
                }
            }
        }

        // More settings.
        private string _videoUrl;
        /// <summary>
        /// Any change, including to or from null, restamps VideoUrlChangedTime before VideoUrl is
        /// announced.
        /// </summary>
        public string VideoUrl
        {
            get { return _videoUrl; }
            set
            {
                if (_videoUrl != value)
                {
                    _videoUrl = value;

                    VideoUrlChangedTime = DateTime.Now;

                    OnPropertyChanged("VideoUrl");
                }
            }
        }

        /// <summary>
        /// Any string is stored; one outside SupportedSizes makes GroupSizeIndex -1 and FontSize
        /// fall back to 20.
        /// </summary>
        private string _groupSize = GROUP_SIZE_SMALL;
        public string GroupSize
        {
            get { return _groupSize; }
            set
            {
                if (_groupSize != value)
                {
                    _groupSize = value;
                    OnPropertyChanged("GroupSize");
                    OnPropertyChanged("GroupSizeIndex");
                    OnPropertyChanged("FontSize");
                    OnPropertyChanged("BackgroundWidth");
                }
            }
        }

        /// <summary>
        /// Index view of GroupSize. The getter returns -1 when GroupSize is not in SupportedSizes.
        /// The setter maps an out-of-range index to 0, so assigning 5 selects Small, and goes
        /// through GroupSize so all notifications come from that one setter.
        /// </summary>
        public int GroupSizeIndex
        {
            get { return SupportedSizes.FindIndex(s => s == _groupSize); }
            set
            {
                // The comparison happens before clamping: with Medium selected, assigning -3
                // counts as a change and resets the size to Small.
                if (GroupSizeIndex != value)
                {
                    if (value < 0 || value >= SupportedSizes.Count)
                    {
                        value = 0; // invalid index and reset it                        
                    }

                    // Update it.
                    GroupSize = SupportedSizes[value]; // will notify the binding                    
                }
            }
        }

        /// <summary>
        /// Any string is stored; an unknown style makes GroupStyleIndex -1 and gets the fallback
        /// branches below, white text on a black background with no border.
        /// </summary>
        private string _groupStyle = GROUP_STYLE_DARK;
        public string GroupStyle
        {
            get { return _groupStyle; }
            set
            {
                if (_groupStyle != value)
                {
                    _groupStyle = value;
                    OnPropertyChanged("GroupStyle");
                    OnPropertyChanged("GroupStyleIndex");
                    OnPropertyChanged("FontName");
                    OnPropertyChanged("FontColor");
                    OnPropertyChanged("BackgroundColor");
                }
            }
        }

        /// <summary>
        /// Same clamping as GroupSizeIndex, applied over SupportedStyles.
        /// </summary>
        public int GroupStyleIndex
        {
            get { return SupportedStyles.FindIndex(s => s == _groupStyle); }
            set
            {
                if (GroupStyleIndex != value)
                {
                    if (value < 0 || value >= SupportedStyles.Count)
                    {
                        value = 0; // invalid index and reset it                        
                    }

                    // Update it.
                    GroupStyle = SupportedStyles[value]; // will notify the binding                    
                }
            }
        }

        /// <summary>
        /// VideoWidth and VideoHeight are both computed from this value, which is why both are
        /// announced here.
        /// </summary>
        private string _videoSize = VIDEO_SIZE_SMALL;
        public string VideoSize
        {
            get { return _videoSize; }
            set
            {
                if (_videoSize != value)
                {
                    _videoSize = value;
                    OnPropertyChanged("VideoSize");
                    OnPropertyChanged("VideoSizeIndex");
                    OnPropertyChanged("VideoWidth");
                    OnPropertyChanged("VideoHeight");
                }
            }
        }

        /// <summary>
        /// Same clamping as GroupSizeIndex, applied over SupportedVideoSizes.
        /// </summary>
        public int VideoSizeIndex
        {
            get { return SupportedVideoSizes.FindIndex(s => s == _videoSize); }
            set
            {
                if (VideoSizeIndex != value)
                {
                    if (value < 0 || value >= SupportedVideoSizes.Count)
                    {
                        value = 0; // invalid index and reset it                        
                    }

                    // Update it.
                    VideoSize = SupportedVideoSizes[value]; // will notify the binding                    
                }
            }
        }

        /// <summary>
        /// Stored as given and written by ToGameConfig as a 32-bit int right after the background
        /// color.
        /// </summary>
        private int _backgroundTransparency = 50;
        public int BackgroundTransparency
        {
            get { return _backgroundTransparency; }
            set
            {
                if (_backgroundTransparency != value)
                {
                    _backgroundTransparency = value;
                    OnPropertyChanged("BackgroundTransparency");
                }
            }
        }

        /// <summary>
        /// Written by ToCenterConfig right after the video width and height.
        /// </summary>
        private int _videoTransparency = 50;
        public int VideoTransparency
        {
            get { return _videoTransparency; }
            set
            {
                if (_videoTransparency != value)
                {
                    _videoTransparency = value;
                    OnPropertyChanged("VideoTransparency");
                }
            }
        }

        /// <summary>
        /// A new profile starts out referring to the static DefaultHotkeys dictionary. The setter
        /// compares references, so only assigning a different dictionary raises Hotkeys; ReadXml
        /// and Clone both assign freshly built dictionaries holding fresh sets.
        /// </summary>
        private IReadOnlyDictionary<GamePlusHotkey, ISet<int>> _hotkeys = DefaultHotkeys;
        public IReadOnlyDictionary<GamePlusHotkey, ISet<int>> Hotkeys
        {
            get { return _hotkeys; }
            set
            {
                if (!ReferenceEquals(_hotkeys, value))
                {
                    _hotkeys = value;
                    OnPropertyChanged("Hotkeys");
                }
            }
        }
        public string FontName => "SegoeUI"; // hide the fact that the font is hradcoded.
        /// <summary>
        /// Point size chosen by GroupSize: Small 20, Medium 24, Large 28, and 20 for any other
        /// value.
        /// </summary>
        public int FontSize
        {
            get
            {
                int size = 20;
                switch (GroupSize)
                {
                    case GROUP_SIZE_SMALL:
                        size = 20;
                        break;
                    case GROUP_SIZE_MEDIAN:
                        size = 24;
                        break;
                    case GROUP_SIZE_LARGE:
                        size = 28;
                        break;
                }

                return size;
            }
        }

        /// <summary>
        /// Dark and ELVAVEL draw white text and Light draws black; any other style also gets white.
        /// </summary>
        public Color FontColor
        {
            get
            {
                Color color = Color.White;
                switch (GroupStyle)
                {
                    case GROUP_STYLE_DARK:
                        color = Color.White;
                        break;
                    case GROUP_STYLE_LIGHT:
                        color = Color.Black;
                        break;
                    case GROUP_STYLE_ELVAVEL:
                        color = Color.White;
                        break;
                }

                return color;
            }
        }

        /// <summary>
        /// Black for Dark, white for Light, a fully opaque ARGB color for ELVAVEL and black for
        /// anything else; ToGameConfig writes it through ToArgb.
        /// </summary>
        public Color BackgroundColor
        {
            get
            {
                Color color = Color.Black;
                switch (GroupStyle)
                {
                    case GROUP_STYLE_DARK:
                        color = Color.Black;
                        break;
                    case GROUP_STYLE_LIGHT:
                        color = Color.White;
                        break;
                    case GROUP_STYLE_ELVAVEL:
                        color = Color.FromArgb(0xFF, 0xB3, 0x00, 0x00);
                        break;
                }

                return color;
            }
        }

        /// <summary>
        /// Fixed for every size and style.
        /// </summary>
        public int BackgroundWidth => 170;

        /// <summary>
        /// Zero for every style, unknown ones included, yet ToGameConfig still writes it as its own
        /// field.
        /// </summary>
        public int BackgroundBorderSize
        {
            get
            {
                int size = 0;
                switch (GroupStyle)
                {
                    case GROUP_STYLE_DARK:
                        size = 0;
                        break;
                    case GROUP_STYLE_LIGHT:
                        size = 0;
                        break;
                    case GROUP_STYLE_ELVAVEL:
                        size = 0;
                        break;
                }

                return size;
            }
        }

        /// <summary>
        /// Transparent unless the style is ELVAVEL, which gets an opaque ARGB border color.
        /// </summary>
        public Color BackgroundBorderColor
        {
            get
            {
                Color color = Color.Transparent;
                switch (GroupStyle)
                {
                    case GROUP_STYLE_DARK:
                        color = Color.Transparent;
                        break;
                    case GROUP_STYLE_LIGHT:
                        color = Color.Transparent;
                        break;
                    case GROUP_STYLE_ELVAVEL:
                        color = Color.FromArgb(0xFF, 0xFF, 0x00, 0x2E);
                        break;
                }

                return color;
            }
        }

        /// <summary>
        /// Width is the size step times 16 and VideoHeight the same step times 9, keeping 16:9:
        /// Small 25 gives 400x225, Medium 31 gives 496x279, Large 37 gives 592x333, and any other
        /// value falls back to the Small step.
        /// </summary>
        public int VideoWidth
        {
            get
            {
                int videoHeight = 25;
                switch (VideoSize)
                {
                    case VIDEO_SIZE_SMALL:
                        videoHeight = 25;
                        break;
                    case VIDEO_SIZE_MEDIAN:
                        videoHeight = 31;
                        break;
                    case VIDEO_SIZE_LARGE:
                        videoHeight = 37;
                        break;
                }

                return videoHeight * 16; // videoHeight/9*16
            }
        }

        /// <summary>
        /// Uses the same steps as VideoWidth; the two switches have to match for the pair to stay
        /// in 16:9.
        /// </summary>
        public int VideoHeight
        {
            get
            {
                int videoHeight = 25;
                switch (VideoSize)
                {
                    case VIDEO_SIZE_SMALL:
                        videoHeight = 25;
                        break;
                    case VIDEO_SIZE_MEDIAN:
                        videoHeight = 31;
                        break;
                    case VIDEO_SIZE_LARGE:
                        videoHeight = 37;
                        break;
                }

                return videoHeight * 9;
            }
        }

        /// <summary>
        /// Clone keeps this value, so a clone and its source share one Id, and ReadXml replaces it
        /// with the stored one.
        /// </summary>
        public Guid Id { get; private set; }

        private static readonly Version _version = new Version(1, 0);
        public GamePlusProfile(Guid id) : base(_version)
        {
            Id = id;
        }

        /// <summary>
        /// Without an argument the profile gets a fresh random Guid as its Id.
        /// </summary>
        public GamePlusProfile() : this(Guid.NewGuid())
        {
        }

        /// <summary>
        /// Restamps the URL change time to now without touching the URL, so ToCenterConfig reports
        /// a new stamp for an unchanged URL; with bNotify the change is announced under VideoUrl
        /// rather than under VideoUrlChangedTime alone.
        /// </summary>
        public void UpdateVideoUrlChangedTime(bool bNotify)
        {
            VideoUrlChangedTime = DateTime.Now;

            if (bNotify)
            {
                OnPropertyChanged("VideoUrl");
            }
        }

        /// <summary>
        /// Restamps TimerChangedTime to now for an unchanged DefaultTimer, moving the ticks
        /// ToGameConfig writes; with bNotify it also raises DefaultTimer.
        /// </summary>
        public void UpdateTimerChangedTime(bool bNotify)
        {
            TimerChangedTime = DateTime.Now;

            if (bNotify)
            {
                OnPropertyChanged("DefaultTimer");
            }
        }

        /// <summary>
        /// Reads the sequence WriteXml produces, so the two methods must list values in the same
        /// order. The reader must sit on the GamePlusProfile start element; any other element name
        /// throws.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.Name != "GamePlusProfile")
            {
                throw new Exception("The element of xml doesn't match GamePlusProfile");
            }

            // The stored V goes into FileVersion and not CurrentVersion, so the version the file
            // was written with is kept separate from the running one.
            reader.MoveToAttribute("V");
            FileVersion = Version.Parse(reader.Value);

            reader.MoveToAttribute("Id");
            Id = Guid.Parse(reader.Value);

            // Leaves the attribute nodes and moves on to the first child element.
            reader.Read();

            // Values go through the public setters, so each real change raises notifications, and
            // loading a DefaultTimer or VideoUrl that differs from the current value restamps its
            // change time to now; a negative stored timer throws.
            IsFpsCounterEnabled = GetValue<bool>(reader);
            IsCurrentTimeEnabled = GetValue<bool>(reader);
            IsTimerEnabled = GetValue<bool>(reader);
            IsVideoEnabled = GetValue<bool>(reader);
            // Stored as total seconds: 300 becomes five minutes.
            DefaultTimer = TimeSpan.FromSeconds(GetValue<double>(reader));
            GroupSize = GetValue<string>(reader);
            GroupStyle = GetValue<string>(reader);
            BackgroundTransparency = GetValue<int>(reader);
            VideoUrl = GetValue<string>(reader);
            VideoSize = GetValue<string>(reader);
            VideoTransparency = GetValue<int>(reader);

            // The reader is now on the Hotkeys element, whose Count attribute says how many hotkey
            // and value pairs follow.
            reader.MoveToAttribute("Count");
            int count = int.Parse(reader.Value);
            reader.ReadStartElement("Hotkeys");
            var hotkeys = new Dictionary<GamePlusHotkey, ISet<int>>();
            for (int i = 0; i < count; i++)
            {
                // Each entry is two elements, the hotkey and then its key codes as space-separated
                // text, so "18 71" becomes the set {18, 71}; extra spaces are skipped and a
                // repeated hotkey replaces the earlier entry.
                GamePlusHotkey key = GetValue<GamePlusHotkey>(reader);
                string str = GetValue<string>(reader);
                var items = str.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var values = new HashSet<int>();
                foreach (var item in items)
                {
                    values.Add(int.Parse(item));
                }
                hotkeys[key] = values;
            }
            reader.ReadEndElement();
            // A newly built dictionary always differs by reference, so this assignment always
            // raises Hotkeys.
            Hotkeys = hotkeys;

            // Steps past the node that follows the Hotkeys end tag.
            reader.Read();
        }

        /// <summary>
        /// Writes only the content and no enclosing element, in the order ReadXml expects. The
        /// timer goes out as total seconds, so five minutes is written as 300.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("V", CurrentVersion.ToString());
            writer.WriteAttributeString("Id", Id.ToString());

            SetValue<bool>(writer, IsFpsCounterEnabled);
            SetValue<bool>(writer, IsCurrentTimeEnabled);
            SetValue<bool>(writer, IsTimerEnabled);
            SetValue<bool>(writer, IsVideoEnabled);
            SetValue<double>(writer, DefaultTimer.TotalSeconds);
            SetValue<string>(writer, GroupSize);
            SetValue<string>(writer, GroupStyle);
            SetValue<int>(writer, BackgroundTransparency);
            SetValue<string>(writer, VideoUrl);
            SetValue<string>(writer, VideoSize);
            SetValue<int>(writer, VideoTransparency);

            // Count goes first because ReadXml reads it to know how many pairs to take. Each set
            // is joined with spaces, e.g. "18 71" for Alt+G, in whatever order the set enumerates.
            writer.WriteStartElement("Hotkeys");
            writer.WriteAttributeString("Count", Hotkeys.Count.ToString());
            foreach (var pair in Hotkeys)
            {
                var valueString = String.Join(" ", pair.Value);
                SetValue<GamePlusHotkey>(writer, pair.Key);
                SetValue<string>(writer, valueString);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns a copy with the same Id and versions and with fresh hotkey sets, so editing the
        /// clone's sets leaves the source untouched.
        /// </summary>
        public override object Clone()
        {
            var t = new GamePlusProfile(Id);
            t.CurrentVersion = CurrentVersion;
            t.FileVersion = FileVersion;

            t.IsFpsCounterEnabled = IsFpsCounterEnabled;
            t.IsCurrentTimeEnabled = IsCurrentTimeEnabled;
            t.IsTimerEnabled = IsTimerEnabled;
            t.IsVideoEnabled = IsVideoEnabled;
            // Must come before TimerChangedTime: a differing timer restamps that time to now, and
            // the next line then puts back the source's stamp.
            t.DefaultTimer = TimeSpan.FromSeconds(DefaultTimer.TotalSeconds);
            t.TimerChangedTime = TimerChangedTime;
            t.GroupSize = GroupSize;
            t.GroupStyle = GroupStyle;
            t.BackgroundTransparency = BackgroundTransparency;
            // Likewise set before VideoUrlChangedTime so the copied stamp is the one that stays.
            t.VideoUrl = VideoUrl;
            t.VideoUrlChangedTime = VideoUrlChangedTime;
            t.VideoSize = VideoSize;
            t.VideoTransparency = VideoTransparency;

            // Each set is copied into a new HashSet, so the clone shares no set with the source or
            // with the static DefaultHotkeys.
            var hotkeys = new Dictionary<GamePlusHotkey, ISet<int>>();
            foreach (var pair in Hotkeys)
            {
                hotkeys[pair.Key] = new HashSet<int>(pair.Value);
            }
            t.Hotkeys = hotkeys;

            return t;
        }

        /// <summary>
        /// Builds the hotkey and video record, little-endian as BinaryWriter writes it: hotkey
        /// count and a zero word, then per hotkey a Data1 word, a key count and four 16-bit key
        /// slots, then video flag, viewerCount, width, height, transparency, URL length, change
        /// ticks and the UTF-16 URL.
        /// </summary>
        public byte[] ToCenterConfig(uint viewerCount)
        {
            byte[] data = null;
            using (var stream = new MemoryStream())
            {
                var writer = new BinaryWriter(stream);

                //
                // Write hot key combinations.
                //
                {
                    // Hotkeys.Count goes out as a 32-bit int; for TimerAdd, Data1 below is
                    // 0x80000000 OR'd with the enum value because it is in RepeatSupportedHotkeys.
                    writer.Write(Hotkeys.Count);
                    writer.Write(0); // mark Data2 part is same as Data1.

                    // Each hot key has 4 key slots.
                    foreach (var pair in Hotkeys)
                    {
                        // Write Data1
                        writer.Write((RepeatSupportedHotkeys.Contains(pair.Key) ? 0x80000000 : 0) | (UInt32)pair.Key);

                        // Write Data2
                        writer.Write(pair.Value.Count);
                        // Slots are padded with zeros up to four: Alt+G is written as count 2,
                        // then slots 18, 71, 0, 0.
                        var n = 0;
                        foreach (var key in pair.Value)
                        {
                            // Each key code is narrowed to 16 bits.
                            writer.Write((ushort)key);
                            n++;
                        }
                        // Fill the remainder slot
                        for (; n < 4; n++)
                        {
                            writer.Write((ushort)0);
                        }
                    }
                }

                //
                // Write video settings.
                //
                {
                    // Booleans go out as a 32-bit 1 or 0, not as BinaryWriter's one-byte bool.
                    writer.Write(IsVideoEnabled ? 1 : 0);
                    writer.Write(viewerCount);
                    writer.Write(VideoWidth);
                    writer.Write(VideoHeight);
                    writer.Write(VideoTransparency);

                    // The length counts UTF-16 code units plus one for a terminating null: "abc"
                    // is written as 4, and an empty or null URL as 0 with no string bytes after
                    // the ticks.
                    if (string.IsNullOrEmpty(VideoUrl))
                    {
                        writer.Write(0);
                    }
                    else
                    {
                        writer.Write(VideoUrl.Length + 1);
                    }

                    // Written whether or not a URL is present, so the record always has this
                    // field.
                    writer.Write(VideoUrlChangedTime.Ticks);

                    if (!string.IsNullOrEmpty(VideoUrl))
                    {
                        // Fill file path to array.
                        var pathBytes = ToByteArray(VideoUrl, (VideoUrl.Length + 1) * 2);
                        // ToByteArray pads to (Length + 1) * 2 bytes, so the last two bytes are
                        // zero and form the terminator counted in the length field.
                        writer.Write(pathBytes);
                    }
                }

                writer.Flush();
                // Taken after the flush so every written field is in the returned array.
                data = stream.ToArray();
            }
            return data;
        }

        /// <summary>
        /// Builds the overlay record: enable flags, timer, font and background appearance in a
        /// fixed order with no count or length fields, so the reader of the record has to match
        /// every field's size.
        /// </summary>
        public byte[] ToGameConfig()
        {
            byte[] data = null;
            using (var stream = new MemoryStream())
            {
                var writer = new BinaryWriter(stream);

                // Font name
                var fontNameBytes = ToByteArray(FontName, 64);

                // Enabled features.
                UInt64 enableFlags = (IsFpsCounterEnabled ? (UInt64)1 : 0) | (IsCurrentTimeEnabled ? (UInt64)2 : 0) | (IsTimerEnabled ? (UInt64)4 : 0) | 0 /*IsTimerReverse*/| (IsVideoEnabled ? (UInt64)16 : 0);
                // Flag bits: 1 FPS counter, 2 current time, 4 timer, 8 always clear, 16 video; FPS
                // counter plus video gives 17.
                writer.Write(enableFlags);
                // Timer as a double of milliseconds, 300000 for five minutes, followed by the
                // ticks of its change stamp.
                writer.Write(DefaultTimer.TotalMilliseconds);
                writer.Write(TimerChangedTime.Ticks);
                // Font name fills exactly 64 bytes: UTF-16 text, zero-padded, cut at 32
                // characters.
                writer.Write(fontNameBytes);
                writer.Write(FontSize);
                // Colors go out as 32-bit ARGB values from Color.ToArgb.
                writer.Write(FontColor.ToArgb());
                writer.Write(BackgroundWidth);
                // A zero 32-bit field sits between the background width and the background color.
                writer.Write(0);
                writer.Write(BackgroundColor.ToArgb());
                writer.Write(BackgroundTransparency);
                writer.Write(BackgroundBorderSize);
                writer.Write(BackgroundBorderColor.ToArgb());

                writer.Flush();
                data = stream.ToArray();
            }
            return data;
        }

        /// <summary>
        /// Returns a zero-filled buffer of exactly length bytes holding the UTF-16 little-endian
        /// encoding of str, cut off when longer; null or empty str gives all zeros.
        /// </summary>
        private byte[] ToByteArray(string str, int length)
        {
            var data = new byte[length];
            var bytes = string.IsNullOrEmpty(str) ? null : Encoding.Unicode.GetBytes(str);
            if (bytes != null)
            {
                Buffer.BlockCopy(bytes, 0, data, 0, data.Length < bytes.Length ? data.Length : bytes.Length);
            }

            return data;
        }
    }
}
