/*
 * Shows the disclaimer through DisclaimerWindowViewModel. The window follows resolution changes
 * while open and takes its language from the app. It closes on the view model's close request and
 * replaces itself with MainWindow when asked.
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
    /// DisclaimerWindow.xaml 的互動邏輯
    /// </summary>
    partial class DisclaimerWindow : Customs.PerMonitorDpiWindow
    {
        public DisclaimerWindow()
        {
            var app = (Application.Current as App);
            // Dispatcher.Invoke runs the restyle on this window's thread, whichever thread raises
            // the event.
            EventHandler resolutionChanged = (sender, e) =>
            {
                Dispatcher.Invoke(() => { UpdateDefaultStyle(); UpdateWindowSize(); });
            };
            app.Resolution.CurrentResourceChanged += resolutionChanged;
            // The application outlives this window, so the handler goes when the window closes.
            Closed += (sender, e) => app.Resolution.CurrentResourceChanged -= resolutionChanged;
            Language = XmlLanguage.GetLanguage(app.Language.CurrentResourceKey);

            var viewModel = new DisclaimerWindowViewModel();
            DataContext = viewModel;
            viewModel.WindowChange += (sender, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (e.Type == WindowChangeType.Close)
                    {
                        Close();
                    }
                });
            };
            viewModel.ChildWindowCalled += (sender, e) =>
            {
                // BeginInvoke queues the switch, and null goes back to the view model at once as
                // "no dialog result". MainWindow is shown before this window closes, so one window
                // stays open and the app does not end under the default shutdown mode.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    
                        if (e.WindowName == nameof(MainWindow))
                        {
                            new MainWindow().Show();
                            Close();
                        }
                }));
                return null;
            };

            InitializeComponent();
        }
    }
}
