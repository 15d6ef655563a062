/*
 * Modal hotkey editor. The given map from GamePlusHotkey to sets of ints seeds
 * HotkeyWindowViewModel, and Hotkeys reads the map back from that view model once ShowDialog
 * returns. A close request sets DialogResult from the event, and ShowDialog returns that value to
 * the caller. A minimize request minimizes the window, and resolution changes restyle it while it
 * is open.
 */
using BraleLix.ViewModels;
using TorneNia;
using ShareCode.Mvvm.Communication;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BraleLix
{
    /// <summary>
    /// HotkeyWindow.xaml 的互動邏輯
    /// </summary>
    partial class HotkeyWindow : Customs.PerMonitorDpiWindow
    {
        public IReadOnlyDictionary<GamePlusHotkey, ISet<int>> Hotkeys
        {
            get
            {
                // Gives null when DataContext is not a HotkeyWindowViewModel; MainWindow reads it
                // only after a true dialog result.
                return (DataContext as HotkeyWindowViewModel)?.Hotkeys;
            }
        }

        public HotkeyWindow(IReadOnlyDictionary<GamePlusHotkey, ISet<int>> hotkeys)
        {
            var app = (Application.Current as App);
            EventHandler resolutionChanged = (sender, e) =>
            {
                Dispatcher.Invoke(() => { UpdateDefaultStyle(); UpdateWindowSize(); });
            };
            app.Resolution.CurrentResourceChanged += resolutionChanged;
            // The application outlives this window, so the handler goes when the window closes.
            Closed += (sender, e) => app.Resolution.CurrentResourceChanged -= resolutionChanged;
            Language = XmlLanguage.GetLanguage(app.Language.CurrentResourceKey);

            var viewModel = new HotkeyWindowViewModel(hotkeys);
            viewModel.WindowChange += (sender, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (e.Type == WindowChangeType.Close)
                    {
                        // This value becomes ShowDialog's return: true makes MainWindow pass
                        // Hotkeys back, while false or null discards the edit.
                        DialogResult = e.Result;
                        Close();
                    }
                    else if (e.Type == WindowChangeType.Minimize)
                    {
                        WindowState = WindowState.Minimized;
                    }
                });
            };
            DataContext = viewModel;

            InitializeComponent();
        }
    }
}
