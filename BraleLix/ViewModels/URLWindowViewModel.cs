/*
 * Backs a dialog that edits a URL and, on save, parses it into a URLProfile that the caller reads
 * from Result after the window closes with a true flag. Any edit to CurrentURL clears the invalid
 * state and enables saving again. A failed parse disables saving and swaps the warning and hint
 * visibilities until the text changes.
 */
using BraleLix.Models;
using ShareCode.Mvvm.Binding;
using ShareCode.Mvvm.Communication;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace BraleLix.ViewModels
{
    class URLWindowViewModel : CheckableBase
    {
        public WindowChangeEventHandler WindowChange;

        private ICommand _operationCommand;
        public ICommand OperationCommand => _operationCommand ?? (_operationCommand = new RelayCommand(Operation));
        readonly IDictionary<int, Action> _operations;

        private string _currentURL;
        public string CurrentURL
        {
            get { return _currentURL; }

            set
            {
                if (_currentURL != value)
                {
                    _currentURL = value;
                    // Each new text is treated as valid again until the next save attempt.
                    IsValid = true;
                    CanSave = true;
                    OnPropertyChanged("CurrentURL");
                }
            }
        }

        private bool _canSave;
        public bool CanSave
        {
            get { return _canSave; }

            private set
            {
                if (_canSave != value)
                {
                    _canSave = value;
                    OnPropertyChanged("CanSave");
                }
            }
        }

        private bool _isValid;
        public bool IsValid
        {
            get { return _isValid; }

            private set
            {
                if (_isValid != value)
                {
                    _isValid = value;
                    OnPropertyChanged("IsValid");
                    // WarningVisibility and HintVisibility are computed from IsValid, so they are
                    // notified together with it.
                    OnPropertyChanged("WarningVisibility");
                    OnPropertyChanged("HintVisibility");
                }
            }
        }

        public Visibility WarningVisibility
        {
            get
            {
                if (IsValid)
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility HintVisibility
        {
            get
            {
                if (IsValid)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }

        public URLProfile Result { get; private set; }

        public URLWindowViewModel(string url)
        {
            _operations = new Dictionary<int, Action>
            {
                {0,Close },
                {1,Save },
            };

            // Null or blank input becomes an empty string. The setter turns CanSave on, so the
            // next line turns it off, and the dialog opens with saving disabled until the user
            // edits the text.
            CurrentURL = string.IsNullOrWhiteSpace(url) ? "" : url;
            CanSave = false;
        }

        private void Operation(object obj)
        {
            _operations[int.Parse(obj.ToString())]();
        }

        private void Close()
        {
            WindowChange?.Invoke(this, new WindowChangeEventArgs(WindowChangeType.Close, false));
        }

        private void Save()
        {
            // Saving is disabled first, and only a later change to CurrentURL enables it again.
            CanSave = false;
            Result = URLProfile.Parse(CurrentURL);

            // A non-null parse result closes the window with true, which signals the caller to
            // read Result.
            if (Result != null)
            {
                WindowChange?.Invoke(this, new WindowChangeEventArgs(WindowChangeType.Close, true));
                return;
            }

            // On a failed parse, Result stays null and the warning is shown instead.
            IsValid = false;
        }
    }
}
