/*
 * Builds a container of game-profile consoles on a background task and retries the build with
 * growing delays whenever it fails. It routes the window's integer-coded commands to close,
 * minimize and allow-list actions. A nested controller queues each console's Save and Apply
 * requests on a worker thread per console, merges repeated requests, and runs them one at a time
 * against the container. A file watcher keeps the notify badge in step with a status text file.
 * The constructor starts the build, and the view's Initialized command waits for it before picking
 * a profile or starting the retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BraleLix.VirtualPet;
using TorneNia;
using ShareCode.Mvvm.Binding;
using ShareCode.Mvvm.Communication;
using UtilityLib;

namespace BraleLix.ViewModels
{
    internal class MainWindowViewModel : CheckableBase
    {
        /// <summary>
        /// Raised so the view can close or minimize the real window; Close flushes pending console
        /// work before raising it.
        /// </summary>
        public WindowChangeEventHandler WindowChange;
        /// <summary>
        /// Raised so the view can open a named child window; the handler's return value is passed
        /// back to the console that asked.
        /// </summary>
        public ChildWindowCalledEventHandler ChildWindowCalled;

        private RelayCommand _initializedCommand;
        private RelayCommand _operationCommand;

        private IFeatureContainer _featureContainer;
        /// <summary>
        /// Keys are Operations values cast to int, because Operation looks up the parsed command
        /// parameter here.
        /// </summary>
        private readonly Dictionary<int, Action> _operations;
        /// <summary>
        /// -1 means nothing recorded yet; SwitchToSeletedProfile fills it only while it is
        /// negative.
        /// </summary>
        private int _lastCheckedProfile = -1;
        private Task _initializeTask;
        private bool _isInitialized;
        /// <summary>
        /// Milliseconds to wait before the next rebuild attempt; each failure adds 1000 while it is
        /// at most 3000, and a successful build resets it to 1000.
        /// </summary>
        private int _reinitializingDelay = 1000;
        private OperationController _opController;
        private Visibility _maskVisibility = Visibility.Hidden;
        private FileSystemWatcher _watcher;
        private Visibility _notifyVisibility = Visibility.Hidden;

        public MainWindowViewModel()
        {
            _operations = new Dictionary<int, Action>
            {
                {(int) Operations.Close, Close},
                {(int) Operations.Minimize, Minimize},
                {(int) Operations.AllowList, ShowAllowList}
            };

            // Must exist before the build starts, because the console factory below calls Reset on
            // it.
            _opController = new OperationController(this);

            // The build runs while the window loads; Initialized waits on this task.
            _initializeTask = RunInitializeTask();
        }


        public ICommand InitializedCommand
        {
            get
            {
                return _initializedCommand ??
                       (_initializedCommand = new RelayCommand(Initialized));
            }
        }

        public ICommand OperationCommand
        {
            get
            {
                return _operationCommand ??
                       (_operationCommand = new RelayCommand(Operation));
            }
        }

        public bool IsInitialized
        {
            get { return _isInitialized; }
            private set
            {
                if (_isInitialized != value)
                {
                    _isInitialized = value;
                    OnPropertyChanged("IsInitialized");
                }
            }
        }

        public int LastCheckedProfile
        {
            get { return _lastCheckedProfile; }
            // Raises the notification even when the value has not changed.
            private set
            {
                _lastCheckedProfile = value;
                OnPropertyChanged("LastCheckedProfile");
            }
        }

        public IFeatureContainer FeatureContainer
        {
            get { return _featureContainer; }
            private set
            {
                if (_featureContainer != value)
                {
                    _featureContainer = value;
                    OnPropertyChanged("FeatureContainer");
                }
            }
        }

        public Visibility NotifyVisibility
        {
            get { return _notifyVisibility; }
            set
            {
                if (_notifyVisibility != value)
                {
                    _notifyVisibility = value;
                    OnPropertyChanged("NotifyVisibility");
                }
            }
        }

        public Visibility MaskVisibility
        {
            get { return _maskVisibility; }
            // BlurRadius is derived from this value, so both notifications are raised.
            set
            {
                if (_maskVisibility != value)
                {
                    _maskVisibility = value;
                    OnPropertyChanged("MaskVisibility");
                    OnPropertyChanged("BlurRadius");
                }
            }
        }

        public double BlurRadius
        {
            // The blur is 7 while the mask is shown and 0 otherwise.
            get { return MaskVisibility == Visibility.Visible ? 7 : 0; }
        }

        protected virtual Task RunInitializeTask()
        {
            // Any exception is logged and swallowed, leaving IsInitialized false; callers treat
            // that as the signal to retry.
            return Task.Run(() =>
            {
                try
                {
                    // The delegate creates one console view model per profile. Creating one resets
                    // the operation controller first, which drops queued work and turns _isOk back
                    // on after a failed command.
                    FeatureContainer = new FeatureContainer<GamePlusProfile, GamePlusConsoleViewModel>(1, (p, isActive) =>
                        {
                            _opController.Reset();
                            // A profile that is already active cannot be applied again.
                            var cvm = new GamePlusConsoleViewModel(p) { CanApply = !isActive };
                            cvm.ChildWindowCalled += (sender, e) =>
                            {
                                // The mask stays up until the synchronous ChildWindowCalled
                                // handler returns, and its result is handed back to the console.
                                MaskVisibility = Visibility.Visible;
                                var result = ChildWindowCalled?.Invoke(sender, e);
                                MaskVisibility = Visibility.Hidden;
                                return result;
                            };
                            cvm.Changed += (sender, e) =>
                            {
                                // An edit queues a Save; an Apply queued below also saves first.
                                _opController.Save(sender);

                            };
                            cvm.Applied += (sender, e) =>
                            {
                                _opController.Apply(sender);

                            };
                            return cvm;
                        });

                    // A successful build resets the retry backoff.
                    _reinitializingDelay = 1000;
                    IsInitialized = true;
                }
                catch (Exception e)
                {
                    TracingManager.WriteLine(TraceLevel.Warning, e);
                }
             });
        }

        protected async virtual void OnReinitializing()
        {
            // Recursive retry: on success the profile is selected; on failure it waits and calls
            // itself again. The waits go 1000, 2000, 3000 and 4000 ms, then stay at 4000 because
            // the delay only grows while it is at most 3000.
            _initializeTask = RunInitializeTask();
            // An override of RunInitializeTask may return null, and then no retry is made.
            if (_initializeTask != null)
            {
                await _initializeTask;

                if (IsInitialized)
                {
                    SwitchToSeletedProfile();
                }
                else
                {
                    await Task.Delay(_reinitializingDelay);
                    if (_reinitializingDelay <= 3000)
                    {
                        _reinitializingDelay += 1000;
                    }
                    OnReinitializing();
                }
            }
        }

        protected List<ProfileIdViewModel> GenerateProfileIdList(List<ProfileId> idList, Guid activedId)
        {
            // Makes one item per id, in input order, and flags the item whose Id equals activedId;
            // an empty input gives an empty list.
            var list = new List<ProfileIdViewModel>();
            foreach (var item in idList)
            {
                list.Add(new ProfileIdViewModel(item, activedId == item.Id));
            }
            return list;
        }

        private void ShowAllowList()
        {
            try
            {
                // Points at the status file that the watcher in Initialized also tracks.
                var flagFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"BRIVERIA\ROG GamePlus\UpdateStatus.txt");
                if (File.Exists(flagFilePath))
                {
                    // Writes "False", which UpdateNotifyStatus parses as not-updated, so the
                    // watcher hides the badge.
                    File.WriteAllText(flagFilePath, false.ToString());

                    var accessControl = File.GetAccessControl(flagFilePath);
                    // WorldSid is the Everyone group; it is given full control of the status file.
                    accessControl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(flagFilePath, accessControl);
                }

            }
            catch (Exception e)
            {
                TracingManager.WriteLine(TraceLevel.Warning, e);
            }
            // Runs even when the file step failed, so the allow-list window always opens.
            MaskVisibility = Visibility.Visible;
            ChildWindowCalled?.Invoke(this, new ChildWindowCalledEventArgs("AllowListWindow"));
            MaskVisibility = Visibility.Hidden;
        }

        private void Initialized(object obj)
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"BRIVERIA\ROG GamePlus");
                _watcher = new FileSystemWatcher(path);
                _watcher.Changed += WatcherChanged;
                _watcher.Created += WatcherChanged;
                _watcher.Deleted += WatcherChanged;
                _watcher.Renamed += WatcherRenamed;
                _watcher.EnableRaisingEvents = true;
                // The watcher reports only later changes, so the current file state is read once
                // here.
                UpdateNotifyStatus(Path.Combine(path, "UpdateStatus.txt"));
            }
            catch (Exception e)
            {
                TracingManager.WriteLine(TraceLevel.Warning, e);
            }

            // Blocks the calling thread until the first build attempt has finished.
            _initializeTask.Wait();
            if (IsInitialized)
            {
                SwitchToSeletedProfile();
            }
            else
            {
                OnReinitializing();
            }
        }

        private void WatcherRenamed(object sender, RenamedEventArgs e)
        {
            // Case-insensitive comparison. A rename away from the name still triggers an update;
            // FullPath is then the new name, so the file is missing and the badge is hidden.
            if (string.Compare(e.Name, "UpdateStatus.txt", true) == 0 ||
                string.Compare(e.OldName, "UpdateStatus.txt", true) == 0)
            {
                UpdateNotifyStatus(e.FullPath);
            }
        }

        private void WatcherChanged(object sender, FileSystemEventArgs e)
        {
            if (string.Compare(e.Name, "UpdateStatus.txt", true) == 0)
            {
                UpdateNotifyStatus(e.FullPath);
            }
        }

        private void UpdateNotifyStatus(string fullName)
        {
            // Hidden is the default for a missing file, unparsable text or a read error; the badge
            // shows only when the text parses as true.
            var visible = Visibility.Hidden;
            try
            {
                if (File.Exists(fullName))
                {
                    var isUpdate = false;
                    if (bool.TryParse(File.ReadAllText(fullName), out isUpdate) && isUpdate)
                    {
                        visible = Visibility.Visible;
                    }
                }
            }
            catch (Exception e)
            {
                TracingManager.WriteLine(TraceLevel.Warning, e);
            }
            NotifyVisibility = visible;
        }

        private void Operation(object obj)
        {
            // The parameter is converted with ToString and then parsed, so both a boxed int and a
            // string like "1" work; a code missing from _operations throws KeyNotFoundException.
            _operations[int.Parse(obj.ToString())]();
        }

        private void Close()
        {
            // Closing the controller first lets every worker run its last queued Save or Apply
            // before the window goes away.
            _opController.Close();
            WindowChange?.Invoke(this, new WindowChangeEventArgs(WindowChangeType.Close));
        }

        private void Minimize()
        {
            WindowChange?.Invoke(this, new WindowChangeEventArgs(WindowChangeType.Minimize));
        }

        private bool DoFeatureCommand(Func<object, bool> cmd, object console)
        {
            // Before a container exists, commands are skipped and reported as failures.
            if (!IsInitialized)
            {
                return false;
            }

            // A failed command drops the container and starts a rebuild. The false result also
            // clears the controller's _isOk, so later queued work is skipped until a new console's
            // creation calls Reset.
            if (!cmd(console))
            {
                IsInitialized = false;
                FeatureContainer = null;

                OnReinitializing();
                return false;
            }
            return true;   
        }

        private void SwitchToSeletedProfile()
        {
            // Records the index of the container's selected console only once; if none matches, it
            // stays -1. FeatureContainer is read without a null check, so callers check
            // IsInitialized first.
            if (LastCheckedProfile < 0)
            {
                for (var i = 0; i < FeatureContainer.Consoles.Count; i++)
                {
                    if (FeatureContainer.Consoles[i] == FeatureContainer.SelectedConsole)
                    {
                        LastCheckedProfile = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each console gets its own worker thread and a single pending-operation slot. The lock on
        /// the controller instance lets only one worker touch the container at a time.
        /// </summary>
        private class OperationController
        {
            private MainWindowViewModel _vm;
            /// <summary>
            /// Keyed by the console object and guarded by locking the dictionary itself.
            /// </summary>
            private Dictionary<object, OperationData> _operationDatas = new Dictionary<object, OperationData>();
            /// <summary>
            /// Worker loops run while this is true; Reset and Close clear it to stop them.
            /// </summary>
            private bool _isRunning;
            /// <summary>
            /// Once set, new requests are ignored and workers do one final flush when they stop.
            /// </summary>
            private bool _isClosed;
            /// <summary>
            /// Starts false and becomes true on the first Reset, which the console factory calls; a
            /// failed command sets it false again.
            /// </summary>
            private bool _isOk;
            private enum OperationType
            {
                DoNothing,
                Save,
                Apply
            }

            private class OperationData
            {
                public object Console { get; private set; }
                public Thread Thread { get; private set; }
                public OperationType WaitingOperation { get; set; }
                public object WaitingLock { get; private set; }

                public OperationData(object console, Thread thread)
                {
                    Console = console;
                    Thread = thread;
                    WaitingOperation = OperationType.DoNothing;
                    WaitingLock = new object();
                }
            }

            public OperationController(MainWindowViewModel vm)
            {
                _vm = vm;
                _isRunning = true;
            }

            public void Save(object console)
            {
                AddOperation(console, OperationType.Save);
            }

            public void Apply(object console)
            {
                AddOperation(console, OperationType.Apply);
            }

            public void Close()
            {
                // Set before stopping the loops so each worker sees it and runs its final flush.
                _isClosed = true;
                _isRunning = false;
                lock (_operationDatas)
                {
                    foreach(var pair in _operationDatas)
                    {
                        // Waits while holding the dictionary lock, so AddOperation blocks until
                        // every worker has ended.
                        while(pair.Value.Thread.IsAlive)
                        {
                            Thread.Sleep(1);
                        }
                    }
                    _operationDatas.Clear();
                }
            }

            public void Reset()
            {
                // Stops and joins all workers and forgets their consoles, then re-enables work for
                // the fresh consoles.
                _isRunning = false;
                lock (_operationDatas)
                {
                    foreach (var pair in _operationDatas)
                    {
                        while (pair.Value.Thread.IsAlive)
                        {
                            Thread.Sleep(1);
                        }
                    }
                    _operationDatas.Clear();
                }
                _isOk = true;
                _isRunning = true;
            }

            private void AddOperation(object console, OperationType type)
            {
                if (_isClosed)
                {
                    return;
                }

                OperationData data;
                lock (_operationDatas)
                {
                    if (!_operationDatas.ContainsKey(console))
                    {
                        // The worker is created lazily the first time a console reports a change
                        // and receives its own OperationData as its argument.
                        _operationDatas[console] = new OperationData(console, new Thread(OperationThread));
                        _operationDatas[console].Thread.Start(_operationDatas[console]);
                    }
                    data = _operationDatas[console];
                }

                lock(data.WaitingLock)
                {
                    // Merges requests: an empty slot takes anything, and a pending Save is
                    // upgraded to Apply. A pending Apply is never downgraded, because Apply also
                    // saves. For example, Save, Save, Apply, Save leaves Apply pending.
                    if (data.WaitingOperation == OperationType.DoNothing ||
                        (data.WaitingOperation == OperationType.Save && type == OperationType.Apply))
                    {
                        data.WaitingOperation = type;
                    }
                }
            }

            private void OperationThread(object obj)
            {
                var data = obj as OperationData;
                // Polls the slot every 50 ms; after the loop ends, a closing controller flushes
                // once more.
                while (_isRunning)
                {
                    DoOperation(data);

                    Thread.Sleep(50);
                }

                if (_isClosed)
                {
                    DoOperation(data);
                }
            }

            private void DoOperation(OperationData data)
            {
                OperationType operation;
                // The slot is taken and cleared in one step under its lock, so requests arriving
                // during the work wait for the next poll.
                lock (data.WaitingLock)
                {
                    operation = data.WaitingOperation;
                    data.WaitingOperation = OperationType.DoNothing;
                    if (operation == OperationType.DoNothing)
                    {
                        return;
                    }
                }

                lock (this)
                {
                    if (_isOk)
                    {
                        try
                        {
                            #region Save settings
                            {
                                if (_vm.FeatureContainer != null)
                                {
                                    // Apply means Save, then Execute, then ApplyConsole, and each
                                    // step runs only if the previous one succeeded.
                                    _isOk = _vm.DoFeatureCommand(_vm.FeatureContainer.Save, data.Console);
                                    if (_isOk && operation == OperationType.Apply)
                                    {
                                        _isOk = _vm.DoFeatureCommand(_vm.FeatureContainer.Execute, data.Console);
                                        if (_isOk)
                                        {
                                            _vm.FeatureContainer.ApplyConsole(data.Console);
                                        }
                                    }
                                }
                            }
                            #endregion 
                        }
                        catch (Exception e)
                        {
                            TracingManager.WriteLine(TraceLevel.Warning, e);
                        }
                        // The 200 ms pause after each job is skipped while shutting down, so Close
                        // is not slowed.
                        if (_isRunning)
                        {
                            Thread.Sleep(200);
                        }
                    }
                }
            }
        }
    }
}
