/*
 * Builds the allow-list window. It keeps the window's style and size in step with the app's
 * resolution resources, takes its language from the app, and closes itself when its view model
 * asks.
 */
using BraleLix.ViewModels;
using ShareCode.Mvvm.Communication;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace BraleLix
{
    /// <summary>
    /// AllowListWindow.xaml 的互動邏輯
    /// </summary>
    partial class AllowListWindow : Customs.PerMonitorDpiWindow
    {
        public AllowListWindow()
        {
            var app = (Application.Current as App);
            EventHandler resolutionChanged = (sender, e) =>
            {
                // Resolution changes may arrive off the UI thread, so the refresh is run on this
                // window's dispatcher.
                Dispatcher.Invoke(() => { UpdateDefaultStyle(); UpdateWindowSize(); });
            };
            app.Resolution.CurrentResourceChanged += resolutionChanged;
            // The application outlives this window, so the handler goes when the window closes.
            Closed += (sender, e) => app.Resolution.CurrentResourceChanged -= resolutionChanged;
            Language = XmlLanguage.GetLanguage(app.Language.CurrentResourceKey);

            var viewModel = new AllowListWindowViewModel();
            // Set before InitializeComponent, so XAML bindings find the view model when they are
            // created.
            DataContext = viewModel;
            viewModel.WindowChange += (sender, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (e.Type == WindowChangeType.Close)
                    {
                        // No DialogResult is set, so a caller's ShowDialog gets false back.
                        Close();
                    }
                });
            };

            InitializeComponent();
        }
    }
}
