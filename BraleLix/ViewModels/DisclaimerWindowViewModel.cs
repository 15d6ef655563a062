/*
 * Drives a disclaimer window with a five-second countdown. The initialized command starts the
 * timer, and each one-second tick lowers the count shown on the accept button. At zero the timer
 * stops, the button text switches to the application's "Yes" resource and acceptance is enabled.
 * Reject asks the window to close through WindowChange. Accept writes the current UTC time to a
 * file under the local application data folder and then requests the main window through
 * ChildWindowCalled; any exception on that path is swallowed, and no main window request follows.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using ShareCode.Mvvm.Binding;
using ShareCode.Mvvm.Communication;
using System.IO;
using System;

namespace BraleLix.ViewModels
{
    class DisclaimerWindowViewModel : ShareCode.Mvvm.Binding.NotifiableBase
    {
        #region WindowChange
        /// <summary>
        /// Window change event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event argument</param>
        public WindowChangeEventHandler WindowChange;

        /// <summary>
        /// Child window called event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event argument</param>
        public ChildWindowCalledEventHandler ChildWindowCalled;
        #endregion

        private RelayCommand _initializedCommand;
        public ICommand InitializedCommand
        {
            // Each command is created on first read and reused on later reads.
            get { return _initializedCommand ?? (_initializedCommand = new RelayCommand(Initialized)); }
        }

        private RelayCommand _rejectClickCommand;
        public ICommand RejectClickCommand
        {
            get { return _rejectClickCommand ?? (_rejectClickCommand = new RelayCommand(RejectClick)); }
        }

        private RelayCommand _acceptClickCommand;
        public ICommand AcceptClickCommand
        {
            get { return _acceptClickCommand ?? (_acceptClickCommand = new RelayCommand(AcceptClick)); }
        }

        private string _acceptContent;
        public string AcceptContent
        {
            get { return _acceptContent; }
            private set
            {
                if (_acceptContent != value)
                {
                    _acceptContent = value;
                    OnPropertyChanged("AcceptContent");
                }
            }
        }

        private bool _canAccept;
        public bool CanAccept
        {
            get { return _canAccept; }
            private set
            {
                if (_canAccept != value)
                {
                    _canAccept = value;
                    OnPropertyChanged("CanAccept");
                }
            }
        }

        private int _count;
        private readonly Timer _timer;

        public DisclaimerWindowViewModel()
        {
            // The label shows "5" before the timer starts. Ticks then show "4", "3", "2", "1", and
            // the fifth tick shows the Yes text.
            _count = 5;
            AcceptContent = _count.ToString();
            _timer = new Timer(1000) {AutoReset = true};
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so these property
            // changes are raised off the UI thread.
            _timer.Elapsed += (sender, e) =>
            {
                _count--;
                if (_count == 0)
                {
                    // Stopping at zero keeps later ticks from driving the count negative and
                    // overwriting the Yes label with numbers.
                    _timer.Stop();
                    AcceptContent = (string)Application.Current.Resources["Yes"];
                    CanAccept = true;
                    return;
                }

                AcceptContent = _count.ToString();
            };
        }

        ~DisclaimerWindowViewModel()
        {
            _timer.Stop();
        }

        private void Initialized(object obj)
        {
            _timer.Start();
        }

        private void RejectClick(object obj)
        {
            WindowChange?.Invoke(this, new WindowChangeEventArgs(WindowChangeType.Close));
        }

        private void AcceptClick(object obj)
        {
            var profilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"BRIVERIA\ROG GamePlus");

            try
            {
                if (!Directory.Exists(profilePath))
                {
                    Directory.CreateDirectory(profilePath);
                }

                // The same rights are requested for the stream and granted by the file's access
                // rule, which allows them to the world SID.
                var fsRights =
                    FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes |
                    FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes |
                    FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions;
                FileSecurity fSecurity = new FileSecurity();
                var worldSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                fSecurity.AddAccessRule(new FileSystemAccessRule(worldSID, fsRights, AccessControlType.Allow));
                // FileMode.Create replaces an existing file, so only the latest acceptance time is
                // kept.
                using (var fs = new FileStream(Path.Combine(profilePath, "DisclaimerTime.txt"), FileMode.Create, fsRights, FileShare.None, 4096, FileOptions.None, fSecurity))
                {
                    // The file holds the 8 bytes of DateTime.ToBinary in machine byte order;
                    // BitConverter.ToInt64 followed by DateTime.FromBinary reads it back.
                    var buffer = BitConverter.GetBytes(DateTime.UtcNow.ToBinary());
                    fs.Write(buffer, 0, buffer.Length);
                }

                // Reached only when the directory and the file write both succeed.
                ChildWindowCalled?.Invoke(this, new ChildWindowCalledEventArgs("MainWindow"));
            }
            catch
            {
                // ignored
            }
        }
    }
}
