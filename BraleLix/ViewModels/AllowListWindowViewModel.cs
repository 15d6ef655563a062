/*
 * Backs a window that lists allowed games from an XML file beside the entry executable and offers
 * a link for updating. The constructor loads the update config before the allow list because each
 * list entry is built with the VerifiedVersion read from that config. Reversing the two calls
 * would give every entry a null verified version. Entries are keyed by game name, and each keeps
 * the highest version seen for its name. A command parameter chooses between closing the window
 * and opening UpdateUrl.
 */
using ShareCode.Mvvm.Binding;
using ShareCode.Mvvm.Communication;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using UtilityLib;

namespace BraleLix.ViewModels
{
    class AllowListWindowViewModel : NotifiableBase
    {
        public WindowChangeEventHandler WindowChange;

        public ChildWindowCalledEventHandler ChildWindowCalled;

        private ICommand _operationCommand;

        /// <summary>
        /// The RelayCommand is created on first access and reused afterwards.
        /// </summary>
        public ICommand OperationCommand => _operationCommand ?? (_operationCommand = new RelayCommand(Operation));

        readonly IDictionary<int, Action> _operations;

        private Dictionary<string, AllowListItemValue> _allowList;

        /// <summary>
        /// Visibility values are Visible 0 and Collapsed 2, so descending order lists unmarked
        /// (Collapsed) entries before marked (Visible) ones. Within each group, entries are sorted
        /// by game name.
        /// </summary>
        public IEnumerable<KeyValuePair<string, AllowListItemValue>> AllowList
            => from item in _allowList
               orderby item.Value.MarkVisibility descending, item.Key
               select item;

        public Visibility UpdateVisiblity
        {
            get { return _updateVisiblity; }
            private set
            {
                if (_updateVisiblity != value)
                {
                    _updateVisiblity = value;
                    OnPropertyChanged("UpdateVisiblity");
                }
            }
        }

        public Version VerifiedVersion { get; private set; }

        public string UpdateUrl { get; private set; }

        private void Operation(object obj)
        {
            // The parameter text is parsed as an integer key, where 0 closes the window and 1
            // navigates. Non-numeric text or any other number throws.
            _operations[int.Parse(obj.ToString())]();
        }

        private Visibility _updateVisiblity = Visibility.Collapsed;

        /// <summary>
        /// Both paths resolve against the directory of the entry assembly. Unescaping the CodeBase
        /// URI turns escaped characters such as %20 back into the characters used in the file
        /// system.
        /// </summary>
        public static readonly string UPDATECONFIGPATH = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetEntryAssembly().CodeBase).Path)), "GamePlusUpdateConfig.xml");

        public static readonly string ALLOWLISTPATH = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetEntryAssembly().CodeBase).Path)), "GamePlusAllowList.xml");

        public class AllowListItemValue
        {
            private readonly Version _verifiedVersion;
            private Version _maximum;

            /// <summary>
            /// The mark shows when a Maximum exists and either no verified version is known or
            /// Maximum exceeds it. For example, Maximum 2.1 with verified 2.0 gives Visible, while
            /// Maximum 2.0 with verified 2.0 gives Collapsed.
            /// </summary>
            public Visibility MarkVisibility
            {
                get
                {
                    if (Maximum == null)
                        return Visibility.Collapsed;
                    if (_verifiedVersion == null)
                        return Visibility.Visible;
                    if (Maximum <= _verifiedVersion)
                        return Visibility.Collapsed;
                    return Visibility.Visible;
                }
            }

            public Version Maximum
            {
                get { return _maximum; }

                set
                {
                    // The stored value can only increase. Any value is accepted while it is unset,
                    // and afterwards only a larger non-null one, so assigning 1.0 after 2.0 keeps
                    // 2.0.
                    if (_maximum == null || (value != null && _maximum < value))
                        _maximum = value;
                }
            }

            public AllowListItemValue(Version verifiedVersion)
            {
                _verifiedVersion = verifiedVersion;
            }
        }

        public AllowListWindowViewModel()
        {
            _operations = new Dictionary<int, Action>
            {
                {0,Close },
                {1,Navigate }
            };

            LoadUpdateConfig(UPDATECONFIGPATH);
            LoadAllowList(ALLOWLISTPATH);
        }

        private void Close()
        {
            // The false flag closes the window without reporting a result.
            WindowChange?.Invoke(this, new WindowChangeEventArgs(WindowChangeType.Close, false));
        }

        private void Navigate()
        {
            try
            {
                // A blank URL does nothing. Otherwise the URL is started through the shell, and
                // any failure is logged by the catch below.
                if (!string.IsNullOrWhiteSpace(UpdateUrl))
                    System.Diagnostics.Process.Start(new ProcessStartInfo(UpdateUrl));
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
            }
        }

        private void LoadUpdateConfig(string filePath)
        {
            try
            {
                // The true argument lets the reader detect the encoding from a byte order mark.
                using (StreamReader reader = new StreamReader(filePath, true))
                {
                    XDocument document = XDocument.Load(reader);

                    if (document != null && document.Root != null)
                    {

                        var xmlUpdateUrl = document.Root.Element("GamePlusUpdateURL");
                        var xmlVerifiedVersion = document.Root.Element("GamePlusVerifiedVersion");

                        if (xmlUpdateUrl != null && !string.IsNullOrWhiteSpace(xmlUpdateUrl.Value))
                            UpdateUrl = xmlUpdateUrl.Value;

                        // Version.Parse throws on malformed text. The catch below then logs it,
                        // and an UpdateUrl already assigned above stays in place.
                        if (xmlVerifiedVersion != null && !string.IsNullOrWhiteSpace(xmlVerifiedVersion.Value))
                            VerifiedVersion = Version.Parse(xmlVerifiedVersion.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
            }
        }

        private void LoadAllowList(string filePath)
        {
            Dictionary<string, AllowListItemValue> newItemsValue = new Dictionary<string, AllowListItemValue>();

            try
            {
                using (StreamReader reader = new StreamReader(filePath, true))
                {
                    XDocument document = XDocument.Load(reader);

                    if (document != null && document.Root != null)
                    {
                        // Any other root element name leaves the list empty.
                        if (document.Root.Name == "HookAccessList")
                        {
                            foreach (var element in document.Root.Elements("HookAccessItem"))
                            {
                                var xmlGame = element.Element("Game");

                                if (xmlGame != null && !string.IsNullOrWhiteSpace(xmlGame.Value))
                                {
                                    // A 0.0 Version is used when the item has no VerifiedVersion
                                    // element. Because 0.0 is non-null, it still counts as a
                                    // Maximum, so with no verified version in the update config
                                    // such an entry shows the mark.
                                    Version maximum = new Version();

                                    var xmlVerifiedVersion = element.Element("VerifiedVersion");

                                    if (xmlVerifiedVersion != null)
                                        Version.TryParse(xmlVerifiedVersion.Value, out maximum);

                                    // Repeated game names share one entry, and each later
                                    // occurrence can only raise its Maximum.
                                    if (!newItemsValue.ContainsKey(xmlGame.Value))
                                        newItemsValue[xmlGame.Value] = new AllowListItemValue(VerifiedVersion);

                                    newItemsValue[xmlGame.Value].Maximum = maximum;

                                    // Any single marked entry turns the update link on, and
                                    // nothing in this method turns it off again.
                                    if (newItemsValue[xmlGame.Value].MarkVisibility == Visibility.Visible)
                                        UpdateVisiblity = Visibility.Visible;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
            }

            // The list is assigned even after an exception, so entries read before the failure are
            // still shown.
            _allowList = newItemsValue;
            OnPropertyChanged("AllowList");
        }
    }
}
