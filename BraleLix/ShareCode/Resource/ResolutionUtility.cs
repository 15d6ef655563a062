using Microsoft.Win32;
using System.Windows;

namespace ShareCode.Resource
{
    /// <summary>
    /// Sizes by the primary screen's resolution: "1k" (up to 1080 lines), "2k" (1440) and "4k"
    /// (2160). The dictionary follows changes of the display settings.
    /// </summary>
    public class ResolutionUtility : ResourceUtility
    {
        public ResolutionUtility(ResourceDictionary resources) : base(resources, "Resolutions")
        {
            SystemEvents.DisplaySettingsChanged += (sender, e) => Application.Current.Dispatcher.Invoke(ChangeResolution);
        }

        public void ChangeResolution()
        {
            var height = SystemParameters.PrimaryScreenHeight;
            ChangeResource(height >= 2160 ? "4k" : height >= 1440 ? "2k" : "1k");
        }
    }
}
