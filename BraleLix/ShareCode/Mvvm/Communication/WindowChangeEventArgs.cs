using System;

namespace ShareCode.Mvvm.Communication
{
    public enum WindowChangeType
    {
        Close,
        Minimize,
    }

    /// <summary>
    /// A view model asks its window to close or minimize; Result becomes the dialog result.
    /// </summary>
    public class WindowChangeEventArgs : EventArgs
    {
        public WindowChangeType Type { get; private set; }

        public bool? Result { get; private set; }

        public WindowChangeEventArgs(WindowChangeType type, bool? result = null)
        {
            Type = type;
            Result = result;
        }
    }

    public delegate void WindowChangeEventHandler(object sender, WindowChangeEventArgs e);
}
