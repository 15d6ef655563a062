using System.Windows;

namespace BraleLix.Customs
{
    /// <summary>
    /// Base of the console's windows. A window takes its size from its content, whose sizes come
    /// from the resolution dictionary; UpdateWindowSize fits it again after they or the monitor's
    /// DPI changed.
    /// </summary>
    public class PerMonitorDpiWindow : Window
    {
        public PerMonitorDpiWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        public void UpdateWindowSize()
        {
            SizeToContent = SizeToContent.Manual;
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            UpdateWindowSize();
        }
    }
}
