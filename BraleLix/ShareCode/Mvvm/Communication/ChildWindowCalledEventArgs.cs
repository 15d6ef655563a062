using System;

namespace ShareCode.Mvvm.Communication
{
    /// <summary>
    /// A view model asks its window to show the child window named, with Input; the window sets
    /// Output when the child window ends with true.
    /// </summary>
    public class ChildWindowCalledEventArgs : EventArgs
    {
        public string WindowName { get; private set; }

        public object[] Input { get; set; }

        public object[] Output { get; set; }

        public ChildWindowCalledEventArgs(string windowName)
        {
            WindowName = windowName;
        }
    }

    public delegate bool? ChildWindowCalledEventHandler(object sender, ChildWindowCalledEventArgs e);
}
