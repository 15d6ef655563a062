using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace ShareCode.Mvvm.Binding
{
    /// <summary>
    /// Runs Command when the element raises the event named by EventName (several names may be
    /// given, separated by commas). The command's parameter is object[] { event args }.
    /// </summary>
    public static class EventCommand
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached(
            "Command", typeof(ICommand), typeof(EventCommand));

        public static readonly DependencyProperty EventNameProperty = DependencyProperty.RegisterAttached(
            "EventName", typeof(string), typeof(EventCommand), new PropertyMetadata(null, OnEventNameChanged));

        public static ICommand GetCommand(DependencyObject d) => (ICommand)d.GetValue(CommandProperty);

        public static void SetCommand(DependencyObject d, ICommand value) => d.SetValue(CommandProperty, value);

        public static string GetEventName(DependencyObject d) => (string)d.GetValue(EventNameProperty);

        public static void SetEventName(DependencyObject d, string value) => d.SetValue(EventNameProperty, value);

        /// <summary>
        /// Raise is bound as a static delegate to each event's handler type. Its (object,
        /// EventArgs) signature must stay compatible with those types.
        /// </summary>
        private static readonly MethodInfo RaiseMethod = typeof(EventCommand).GetMethod(nameof(Raise), BindingFlags.NonPublic | BindingFlags.Static);

        private static void OnEventNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Each change only adds handlers; events named by an earlier value stay hooked. Names
            // are trimmed, so "Click, Loaded" works.
            foreach (var name in ((string)e.NewValue ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The event is looked up on the element's runtime type, not on the declared type.
                var info = d.GetType().GetEvent(name.Trim());
                info.AddEventHandler(d, Delegate.CreateDelegate(info.EventHandlerType, RaiseMethod));
            }
        }

        private static void Raise(object sender, EventArgs e)
        {
            // The command is read when the event fires, so Command may be set before or after
            // EventName.
            var command = GetCommand((DependencyObject)sender);
            var parameter = new object[] { e };
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
