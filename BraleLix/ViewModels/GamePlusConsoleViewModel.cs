/*
 * Connects one GamePlusProfile to bound view fields. Timer strings, size indices and a style check
 * array are translated into profile values while Ignore is false. A fixed set of profile property
 * changes is forwarded through OnChanged. OnRestore rebuilds the view state from the profile and
 * raises OnChanged when the index mapping succeeds. Apply stamps the video URL and timer change
 * times and then raises OnApplied. The hotkey and URL buttons open child windows through
 * ChildWindowCalled and copy their output back into the profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BraleLix.Models;
using TorneNia;
using ShareCode.Mvvm.Binding;
using ShareCode.Mvvm.Communication;
using UtilityLib;

namespace BraleLix.ViewModels
{
    class GamePlusConsoleViewModel : ProfileConsoleBase<GamePlusProfile>
    {
        #region ChildWindowCalled
        /// <summary>
        /// Child window called event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event argument</param>
        public ChildWindowCalledEventHandler ChildWindowCalled;
        #endregion

        #region Commands
        private RelayCommand _applyClickCommand;
        public ICommand ApplyClickCommand
        {
            get { return _applyClickCommand ?? (_applyClickCommand = new RelayCommand(ApplyClick)); }
        }


        private RelayCommand _setHotkeyClickCommand;
        public ICommand SetHotkeyClickCommand
        {
            get { return _setHotkeyClickCommand ?? (_setHotkeyClickCommand = new RelayCommand(SetHotkeyClick)); }
        }

        private RelayCommand _setURLClickCommand;
        public ICommand SetURLClickCommand
        {
            get { return _setURLClickCommand ?? (_setURLClickCommand = new RelayCommand(SetURLClick)); }
        }
        #endregion


        #region Property
        private List<string> _timerMinutes;
        public List<string> TimerMinutes
        {
            get { return _timerMinutes; }
            private set
            {
                if (_timerMinutes != value)
                {
                    _timerMinutes = value;
                    OnPropertyChanged("TimerMinutes");
                }
            }
        }

        private List<string> _timerSeconds;
        public List<string> TimerSeconds
        {
            get { return _timerSeconds; }
            private set
            {
                if (_timerSeconds != value)
                {
                    _timerSeconds = value;
                    OnPropertyChanged("TimerSeconds");
                }
            }
        }

        private string _timerDefaultMinute;
        public string TimerDefaultMinute
        {
            get { return _timerDefaultMinute; }
            set
            {
                if (_timerDefaultMinute != value)
                {
                    _timerDefaultMinute = value;

                    // A minute of "60" forces the seconds to "00" and narrows the second list to
                    // that value, so the timer tops out at 60:00. Any other minute offers seconds
                    // in steps of ten.
                    if(TimerDefaultMinute == "60")
                    {
                        TimerDefaultSecond = "00";
                        TimerSeconds = new List<string>() { "00" };
                    }
                    else
                    {
                        TimerSeconds = new List<string>() { "00", "10", "20", "30", "40", "50" };
                    }

                    if(!Ignore)
                    {
                        // new TimeSpan(0, m, s) folds minutes past 59 into hours, so "60" with
                        // "00" stores one hour.
                        Profile.DefaultTimer = new TimeSpan(0, int.Parse(TimerDefaultMinute), int.Parse(TimerDefaultSecond));
                    }

                    OnPropertyChanged("TimerDefaultMinute");
                }
            }
        }

        private string _timerDefaultSecond;
        public string TimerDefaultSecond
        {
            get { return _timerDefaultSecond; }
            set
            {
                if (_timerDefaultSecond != value)
                {
                    _timerDefaultSecond = value;

                    if (!Ignore)
                    {
                        // This parses the current minute string, so a null TimerDefaultMinute
                        // throws here unless Ignore is set.
                        Profile.DefaultTimer = new TimeSpan(0, int.Parse(TimerDefaultMinute), int.Parse(TimerDefaultSecond));
                    }

                    OnPropertyChanged("TimerDefaultSecond");
                }
            }
        }


        /// <summary>
        /// These are identity maps from control index to profile value. GetMappedIndex reads them
        /// in reverse to find the control index of a stored profile value.
        /// </summary>
        public readonly Dictionary<int, int> GroupStyleIndices = new Dictionary<int, int>()
        {
            { 0, 0 },
            { 1, 1 },
            { 2, 2 },
        };


        public readonly Dictionary<int, int> GroupSizeIndices = new Dictionary<int, int>()
        {
            { 0, 0 },
            { 1, 1 },
            { 2, 2 },
        };

        private int _groupSizeIndex;
        public int GroupSizeIndex
        {
            get { return _groupSizeIndex; }
            set
            {
                if (_groupSizeIndex != value)
                {
                    _groupSizeIndex = value;

                    if (!Ignore)
                    {
                        // The only keys are 0 to 2; any other index throws KeyNotFoundException
                        // from this setter.
                        Profile.GroupSizeIndex = GroupSizeIndices[_groupSizeIndex];
                    }

                    OnPropertyChanged("GroupSizeIndex");
                }
            }
        }


        public readonly Dictionary<int, int> VideoSizeIndices = new Dictionary<int, int>()
        {
            { 0, 0 },
            { 1, 1 },
            { 2, 2 },
        };
        
        private int _videoSizeIndex;
        public int VideoSizeIndex
        {
            get { return _videoSizeIndex; }
            set
            {
                if (_videoSizeIndex != value)
                {
                    _videoSizeIndex = value;

                    if (!Ignore)
                    {
                        Profile.VideoSizeIndex = VideoSizeIndices[_videoSizeIndex];
                    }

                    OnPropertyChanged("VideoSizeIndex");
                }
            }
        }

        private bool[] _groupStyleCheckedArray;
        /// <summary>
        /// The backup holds the state the getter last acted on, which lets each read spot entries
        /// that have turned true since the previous read.
        /// </summary>
        private bool[] _groupStyleBackupCheckedArray;
        public bool[] GroupStyleCheckedArray
        {
            // Each read compares the array with the backup. For example, with backup [T,F,F] and
            // array [F,T,F], the first loop clears backup[0], and the second loop queues
            // GroupStyleChecked(1) and sets backup[1].
            get
            {
                for (int i = 0; i < _groupStyleCheckedArray.Length; ++i )
                {
                    if (!_groupStyleCheckedArray[i] && _groupStyleBackupCheckedArray[i])
                    {
                        _groupStyleBackupCheckedArray[i] = _groupStyleCheckedArray[i];
                    }
                }

                for (int i = 0; i < _groupStyleCheckedArray.Length; ++i)
                {
                    if (_groupStyleCheckedArray[i] && !_groupStyleBackupCheckedArray[i])
                    {
                        // Copies i so the task captures this iteration's value rather than the
                        // loop variable, which every iteration shares.
                        var index = i;

                        // The profile update runs on a thread-pool thread, possibly after this
                        // getter has returned, so its change events may come from another thread.
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            GroupStyleChecked(index);
                        });

                        _groupStyleBackupCheckedArray[index] = _groupStyleCheckedArray[index];
                    }
                }

                return _groupStyleCheckedArray;
            }
        }

        public Visibility VideoUrlAddVisibility
        {
            get
            {
                // Add is shown when VideoUrl is null, empty or whitespace, and Edit otherwise.
                // Exactly one of the two is Visible.
                if (string.IsNullOrWhiteSpace(Profile.VideoUrl))
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public Visibility VideoUrlEditVisibility
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Profile.VideoUrl))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        private PreviewControlViewModel _preview;
        public PreviewControlViewModel Preview
        {
            get { return _preview; }
            set
            {
                if (_preview != value)
                {
                    _preview = value;
                    OnPropertyChanged("Preview");
                }
            }
        }
        #endregion


        public GamePlusConsoleViewModel(GamePlusProfile profile) : base(profile)
        {
            Preview = new PreviewControlViewModel(this);

            Profile.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "IsFpsCounterEnabled"
                    || e.PropertyName == "IsCurrentTimeEnabled"
                    || e.PropertyName == "IsTimerEnabled"
                    || e.PropertyName == "IsVideoEnabled"
                    || e.PropertyName == "BackgroundTransparency"
                    || e.PropertyName == "GroupStyle"
                    || e.PropertyName == "GroupSize"
                    || e.PropertyName == "Hotkeys"
                    || e.PropertyName == "DefaultTimer"
                    || e.PropertyName == "VideoUrl"
                    || e.PropertyName == "VideoSize"
                    || e.PropertyName == "VideoTransparency")
                {
                    // With Ignore set, profile changes made while restoring do not trigger
                    // OnChanged; OnRestore raises one itself at the end.
                    if (!Ignore)
                    {
                        OnChanged(EventArgs.Empty);
                    }
                }
            };
        }

        protected override void OnRestore()
        {
            var minutes = new List<string>();
            bool changed;

            
            // The 0..60 range gives 61 entries, matching the 60-minute cap enforced by the minute
            // setter.
            for (int i = 0; i <= 60; ++i)
            {
                minutes.Add(i.ToString());
            }
            TimerMinutes = minutes;


            // Hours fold into minutes: a timer of 1 min 30 s gives "1" and "30", and 1 h 0 min
            // gives "60". Seconds are assigned first because the minute setter reads
            // TimerDefaultSecond.
            TimerDefaultSecond = Profile.DefaultTimer.Seconds.ToString().PadLeft(2, '0');
            TimerDefaultMinute = (Profile.DefaultTimer.Hours * 60 + Profile.DefaultTimer.Minutes).ToString();


            int key;
            // FirstOrDefault does not throw when no value matches; it yields key 0. The |= chain
            // therefore sets changed whenever none of the lookups throws.
            changed = GetMappedIndex(GroupSizeIndices, Profile.GroupSizeIndex, out key);
            GroupSizeIndex = key;
            changed |= GetMappedIndex(VideoSizeIndices, Profile.VideoSizeIndex, out key);
            VideoSizeIndex = key;

            // Both arrays are rebuilt on every restore. The backup starts all false, so the next
            // read of GroupStyleCheckedArray after CheckArray treats the checked style as new and
            // writes it back to the profile.
            _groupStyleCheckedArray = new bool[GamePlusProfile.SupportedStyles.Count];
            _groupStyleBackupCheckedArray = new bool[GamePlusProfile.SupportedStyles.Count];

            changed |= GetMappedIndex(GroupStyleIndices, Profile.GroupStyleIndex, out key);
            CheckArray("GroupStyleCheckedArray", _groupStyleCheckedArray, key);


            if (changed)
            {
                // all data changed, so trigger a preview update
                OnChanged(EventArgs.Empty);
            }
        }

        protected override void OnSave()
        {
        }

        #region private method
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void ApplyClick(object obj)
        {
            // Change times are stamped before OnApplied so that handlers of the applied event see
            // them.
            Profile.UpdateVideoUrlChangedTime(false);

            Profile.UpdateTimerChangedTime(false);

            OnApplied(EventArgs.Empty);
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void SetHotkeyClick(object obj)
        {
            var args = new ChildWindowCalledEventArgs("HotkeyWindow")
            {
                Input =
                    new object[]
                    {
                        Profile.Hotkeys
                    }
            };

            // The handler's bool? result must be exactly true; false or null leaves Hotkeys
            // untouched. If Output[0] has another type, the as-cast assigns null.
            if (ChildWindowCalled != null && ChildWindowCalled(this, args) == true)
            {
                Profile.Hotkeys = args.Output[0] as IReadOnlyDictionary<GamePlusHotkey, ISet<int>>;
                return;
            }
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void SetURLClick(object obj)
        {
            var args = new ChildWindowCalledEventArgs("URLWindow")
            {
                Input =new object[]
                {
                    Profile.VideoUrl
                }
            };

            if (ChildWindowCalled != null && ChildWindowCalled(this, args) == true)
            {
                var urlProfile = args.Output[0] as URLProfile;
                // A result whose WebType is None is dropped. Otherwise the preview is updated
                // before the profile.
                if (urlProfile.WebType != URLProfile.WEB_TYPE.None)
                {
                    Preview.UpdateVideoUrlProfile(urlProfile);

                    // if URL not changed, update changed time
                    if (Profile.VideoUrl == urlProfile.URL)
                    {
                        Profile.UpdateVideoUrlChangedTime(true);
                    }
                    else
                    {
                        Profile.VideoUrl = urlProfile.URL;
                    }

                    // Both visibilities derive from VideoUrl, so both are raised after it may have
                    // changed.
                    OnPropertyChanged("VideoUrlAddVisibility");
                    OnPropertyChanged("VideoUrlEditVisibility");
                }

                return;
            }
        }

        private void GroupStyleChecked(int index)
        {
            // Called from a background task started by the GroupStyleCheckedArray getter with an
            // index taken from the check array. An index with no key here throws
            // KeyNotFoundException inside that task.
            Profile.GroupStyleIndex = GroupStyleIndices[index];
        }

        [SuppressMessage("ReSharper", "OutParameterValueIsAlwaysDiscarded.Local")]
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        private bool GetMappedIndex(Dictionary<int, int> dict, int value, out int key)
        {
            try
            {
                key = dict.FirstOrDefault(x => x.Value == value).Key;
                return true;
            }
            catch
            {
                key = 0;
                return false;
            }
        }
        #endregion
    }
}
