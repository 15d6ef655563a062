/*
 * Shows a dialog built around a URL string passed to its view model. When the view model asks to
 * close, the window sets DialogResult and closes; after ShowDialog returns true, the caller reads
 * Output. Resolution changes refresh the style and size on the UI thread, and the language comes
 * from the app.
 */
using BraleLix.Models;
using BraleLix.ViewModels;
using ShareCode.Mvvm.Communication;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BraleLix
{
    /// <summary>
    /// URLWindow.xaml 的互動邏輯
    /// </summary>
    partial class URLWindow : Customs.PerMonitorDpiWindow
    {
        /// <summary>
        /// Null when DataContext is not a URLWindowViewModel; otherwise the view model's Result.
        /// MainWindow reads it only after a true result.
        /// </summary>
        public URLProfile Output
        {
            get
            {
                return (DataContext as URLWindowViewModel)?.Result;
            }
        }

        public URLWindow(string url)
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

            var viewModel = new URLWindowViewModel(url);
            viewModel.WindowChange += (sender, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (e.Type == WindowChangeType.Close)
                    {
                        // e.Result becomes ShowDialog's return value for the caller; setting it is
                        // only valid while the window is shown as a dialog.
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
