/*
 * Hosts MainWindowViewModel and carries out its requests. Close and minimize requests act on the
 * window. ChildWindowCalled picks a dialog by window name (a PNG file picker, or the hotkey, URL
 * or allow-list dialog), opens it modally and hands the result and output back. Closing from the
 * window frame is routed into the view model's close operation. _isClosing is shared by both close
 * handlers so that neither path runs twice. Resolution changes restyle and resize the window and
 * adjust the tab underline.
 */
using BraleLix.ViewModels;
using ShareCode.Mvvm.Communication;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BraleLix
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    partial class MainWindow : Customs.PerMonitorDpiWindow
    {
        /// <summary>
        /// Trace: a view-model close sets it and calls Close, whose Closing event then skips the
        /// close operation. A frame close sets it in Closing and runs the operation, whose own
        /// close request is then ignored.
        /// </summary>
        private bool _isClosing;

        public MainWindow()
        {
            var app = (Application.Current as App);
            app.Resolution.CurrentResourceChanged += (sender, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateDefaultStyle();
                    UpdateWindowSize();
                    // AdjustUnderLine gets true only when the key is exactly "2k" (ordinal,
                    // case-sensitive).
                    UnderLineTabControl.AdjustUnderLine(app.Resolution.CurrentResourceKey == "2k");
                });
            };

            Language = XmlLanguage.GetLanguage(app.Language.CurrentResourceKey);

            var viewModel = new MainWindowViewModel();
            DataContext = viewModel;

            viewModel.WindowChange += (sender, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // A window that is already closing is not closed again (WPF throws there).
                    if (e.Type == WindowChangeType.Close && !_isClosing)
                    {
                        _isClosing = true;
                        Close();
                    }
                    else if (e.Type == WindowChangeType.Minimize)
                    {
                        WindowState = WindowState.Minimized;
                    }
                });
            };
            // The title-bar X, Alt+F4 and the taskbar close the window without Operation 0; it is
            // run here, so that the pending save or apply is carried out and the workers stop.
            Closing += (sender, e) =>
            {
                if (!_isClosing)
                {
                    _isClosing = true;
                    viewModel.OperationCommand.Execute((int)VirtualPet.Operations.Close);
                }
            };
            viewModel.ChildWindowCalled += (sender, e) =>
            {
                // Both keep what the synchronous Dispatcher.Invoke below assigns. An unknown
                // window name leaves result null, and e.Output is written only when result is
                // true.
                bool? result = null;
                object[] output = null;

                Dispatcher.Invoke(() =>
                {
                    if (e.WindowName == nameof(Microsoft.Win32.OpenFileDialog))
                    {
                        result = CallOpenFileDialog(out output);
                    }
                    else if (e.WindowName == nameof(HotkeyWindow))
                    {
                        result = CallHotkeyWindow(e.Input, out output);
                    }
                    else if (e.WindowName == nameof(URLWindow))
                    {
                        result = CallURLWindow(e.Input, out output);
                    }
                    else if (e.WindowName == nameof(AllowListWindow))
                    {
                        // The allow-list dialog returns only its result, never output.
                        result = CallAllowListWindow(e.Input);
                    }
                });

                if (result == true)
                {
                    e.Output = output;
                }

                return result;
            };

            InitializeComponent();
        }

        bool? CallOpenFileDialog(out object[] output)
        {
            output = null;
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            // Only .png files are offered; the chosen path is the single output element.
            dlg.DefaultExt = ".png";
            dlg.Filter = "Portable Network Graphics(.png)|*.png";

            bool? result = dlg.ShowDialog(this);

            if (result == true)
            {
                output = new object[] { dlg.FileName };
            }

            return result;
        }

        bool? CallHotkeyWindow(object[] input, out object[] output)
        {
            output = null;

            // input must hold at least one element; a first element of another type reaches
            // HotkeyWindow as null.
            var window = new HotkeyWindow(input[0] as IReadOnlyDictionary<TorneNia.GamePlusHotkey, ISet<int>>);
            window.Owner = this;
            bool? result = window.ShowDialog();

            if (result == true)
            {
                output = new object[] { window.Hotkeys };
            }

            return result;
        }

        bool? CallURLWindow(object[] input, out object[] output)
        {
            output = null;

            // Same pattern as CallHotkeyWindow: a non-string first element becomes null, and
            // Output is read only after a true result.
            var window = new URLWindow(input[0] as string);
            window.Owner = this;
            bool? result = window.ShowDialog();

            if (result == true)
            {
                output = new object[] { window.Output };
            }

            return result;
        }

        bool? CallAllowListWindow(object[] input)
        {
            var window = new AllowListWindow();
            window.Owner = this;

            return window.ShowDialog();
        }
    }
}
