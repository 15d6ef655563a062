/*
 * Drives a preview panel that mirrors a console profile. It turns the profile's flags and indexes
 * into visibility, font size, colour brushes and border images for WPF binding, and it fetches a
 * thumbnail for the profile's video link in the background. The constructor measures the desktop
 * DPI into a scale factor and starts a timer that refreshes the clock string at each minute
 * boundary. It then calls each of its private Update methods once and subscribes to the profile's
 * PropertyChanged, so each later change reruns only the matching updates. Video downloads run on a
 * task that one ManualResetEvent cancels and another signals on completion, and a lock on the
 * instance serializes starting them and swapping the URL profile.
 */
using BraleLix.Models;
using ShareCode.Mvvm.Binding;
using ShareCode.Resource;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UtilityLib;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Timer = System.Timers.Timer;

namespace BraleLix.ViewModels
{
    class PreviewControlViewModel : NotifiableBase
    {
        /// <summary>
        /// GDI query used once in the constructor on the desktop device context; index 88
        /// (LOGPIXELSX) asks for the horizontal logical pixels per inch.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        private const int _LOGPIXELSX = 88;

        /// <summary>
        /// Every bindable property below follows one pattern: a private setter that raises
        /// OnPropertyChanged only when the value actually changes, so assigning the same value
        /// again causes no UI refresh.
        /// </summary>
        private Visibility _fpsCounterVisibility = Visibility.Collapsed;
        public Visibility FpsCounterVisibility
        {
            get { return _fpsCounterVisibility; }
            private set
            {
                if (_fpsCounterVisibility != value)
                {
                    _fpsCounterVisibility = value;
                    OnPropertyChanged("FpsCounterVisibility");
                }
            }
        }

        private Visibility _currentTimeVisibility = Visibility.Collapsed;
        public Visibility CurrentTimeVisibility
        {
            get { return _currentTimeVisibility; }
            private set
            {
                if (_currentTimeVisibility != value)
                {
                    _currentTimeVisibility = value;
                    OnPropertyChanged("CurrentTimeVisibility");
                }
            }
        }

        /// <summary>
        /// One-shot timer that re-arms itself in its own Elapsed handler with a freshly computed
        /// interval, so each tick lands on the next minute boundary instead of drifting.
        /// </summary>
        private Timer _minuteTimer;

        private Visibility _timerVisibility = Visibility.Collapsed;
        public Visibility TimerVisibility
        {
            get { return _timerVisibility; }
            private set
            {
                if (_timerVisibility != value)
                {
                    _timerVisibility = value;
                    OnPropertyChanged("TimerVisibility");
                }
            }
        }

        private Visibility _videoVisibility = Visibility.Collapsed;
        public Visibility VideoVisibility
        {
            get { return _videoVisibility; }
            private set
            {
                if (_videoVisibility != value)
                {
                    _videoVisibility = value;
                    OnPropertyChanged("VideoVisibility");
                }
            }
        }

        /// <summary>
        /// Starts at the same size that UpdateFontSize picks for GroupSizeIndex 0.
        /// </summary>
        private double _fontSize = (double)Application.Current.Resources["FontSize6"];
        public double FontSize
        {
            get { return _fontSize; }
            private set
            {
                if (_fontSize != value)
                {
                    _fontSize = value;
                    OnPropertyChanged("FontSize");
                }
            }
        }

        /// <summary>
        /// Ratio of 96 to the desktop DPI; sizes in device-independent units are divided by it to
        /// get bitmap pixels. At 144 DPI it is 0.667, so a 205-unit border becomes 307 pixels; at
        /// 96 DPI it stays 1.
        /// </summary>
        private double _factor = 1;
        private Brush _consoleBackground;
        public Brush ConsoleBackground
        {
            get { return _consoleBackground; }
            private set
            {
                if (_consoleBackground != value)
                {
                    _consoleBackground = value;
                    OnPropertyChanged("ConsoleBackground");
                }
            }
        }

        private Brush _consoleForeground;
        public Brush ConsoleForeground
        {
            get { return _consoleForeground; }
            private set
            {
                if (_consoleForeground != value)
                {
                    _consoleForeground = value;
                    OnPropertyChanged("ConsoleForeground");
                }
            }
        }

        private string _currentTime;
        public string CurrentTime
        {
            get { return _currentTime; }
            private set
            {
                if (_currentTime != value)
                {
                    _currentTime = value;
                    OnPropertyChanged("CurrentTime");
                }
            }
        }

        private string _timer;
        public string Timer
        {
            get { return _timer; }
            private set
            {
                if (_timer != value)
                {
                    _timer = value;
                    OnPropertyChanged("Timer");
                }
            }
        }

        private ImageSource _video;
        public ImageSource Video
        {
            get { return _video; }
            private set
            {
                if (_video != value)
                {
                    _video = value;
                    OnPropertyChanged("Video");
                    // The border tracks the image: a new image rebuilds it and a null image clears
                    // it. This setter is also reached from the download task's thread.
                    UpdateVideoBorder();
                }
            }
        }

        private ImageSource _consoleBorder;
        public ImageSource ConsoleBorder
        {
            get { return _consoleBorder; }
            private set
            {
                if (_consoleBorder != value)
                {
                    _consoleBorder = value;
                    OnPropertyChanged("ConsoleBorder");
                }
            }
        }

        private ImageSource _videoBorder;
        public ImageSource VideoBorder
        {
            get { return _videoBorder; }
            private set
            {
                if (_videoBorder != value)
                {
                    _videoBorder = value;
                    OnPropertyChanged("VideoBorder");
                }
            }
        }

        private double _videoWidth;
        public double VideoWidth
        {
            get { return _videoWidth; }
            private set
            {
                if (_videoWidth != value)
                {
                    _videoWidth = value;
                    OnPropertyChanged("VideoWidth");
                }
            }
        }

        private double _videoHeight;
        public double VideoHeight
        {
            get { return _videoHeight; }
            private set
            {
                if (_videoHeight != value)
                {
                    _videoHeight = value;
                    OnPropertyChanged("VideoHeight");
                }
            }
        }

        private double _videoOpacity;
        public double VideoOpacity
        {
            get { return _videoOpacity; }
            private set
            {
                if (_videoOpacity != value)
                {
                    _videoOpacity = value;
                    OnPropertyChanged("VideoOpacity");
                }
            }
        }

        /// <summary>
        /// Builds a new PNG-backed image on every read, with one band of FontSize pixels per
        /// enabled group.
        /// </summary>
        public ImageSource ELVAVELBackground
        {
            get
            {
                int groupCount = 0;
                groupCount += Console.Profile.IsFpsCounterEnabled ? 1 : 0;
                groupCount += Console.Profile.IsCurrentTimeEnabled ? 1 : 0;
                groupCount += Console.Profile.IsTimerEnabled ? 1 : 0;

                // The cast applies to FontSize before the multiply: FontSize 12.5 with two groups
                // gives 12 * 2 = 24 pixels.
                int height = (int)FontSize * groupCount;
                // With no group shown there is no background to draw; a bitmap cannot be 0 high.
                if (height == 0)
                    return null;
                // BackgroundTransparency is a percentage scaled to an alpha byte: 50 gives 127.5,
                // truncated to 127; 100 gives 255.
                byte bgColorA = (byte)(Console.Profile.BackgroundTransparency / 100.0 * 255);
                int width = (int)(double)Application.Current.Resources["PreviewConsoleStackPlaneWith"];
                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bitmap))
                using (var outline = new System.Drawing.Pen(System.Drawing.Color.FromArgb(bgColorA, 255, 0, 46), 1))
                {
                    g.Clear(System.Drawing.Color.FromArgb(bgColorA, 207, 10, 44));
                    // Width and height are reduced by one because a 1-pixel pen covers one pixel
                    // past the rectangle's size; this keeps the outline inside the bitmap.
                    g.DrawRectangle(outline, new Rectangle(0, 0, width - 1, height - 1));
                    g.Flush();
                }
                // The GDI+ bitmap is handed to WPF as PNG bytes in memory. The stream is rewound
                // after Save, which leaves its position at the end, so BitmapImage reads from the
                // start.
                BitmapImage bitmapImage = new BitmapImage();
                MemoryStream tempStream = new MemoryStream();
                bitmap.Save(tempStream, ImageFormat.Png);
                bitmap.Dispose();
                bitmapImage.BeginInit();
                tempStream.Seek(0, SeekOrigin.Begin);
                bitmapImage.StreamSource = tempStream;
                bitmapImage.EndInit();
                return bitmapImage;
            }
        }

        /// <summary>
        /// Source of every setting read here; it must be assigned before any Update method runs,
        /// since each one reads Console.Profile.
        /// </summary>
        public GamePlusConsoleViewModel Console { get; private set; }

        /// <summary>
        /// Parsed form of the video link, read and replaced only under lock(this).
        /// </summary>
        public URLProfile UrlProfile { get; private set; }
        /// <summary>
        /// Set to make a running download stop waiting; Reset again once that task has exited.
        /// </summary>
        private ManualResetEvent _cancelEvent;
        /// <summary>
        /// Set by each download-completed handler. Both download stages share it, so it is Reset
        /// before each request starts.
        /// </summary>
        private ManualResetEvent _completeEvent;
        private Task _updateVideoTask;
        /// <summary>
        /// One WebClient serves every request. A new task starts only after the previous one has
        /// finished, so its downloads never overlap.
        /// </summary>
        private WebClient _client;
        /// <summary>
        /// True when the resolution key is "4k"; it doubles border margins and line sizes.
        /// </summary>
        private bool _is4k;
        private JavaScriptSerializer _serializer;

        public PreviewControlViewModel(GamePlusConsoleViewModel console)
        {
            var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            var desktop = graphics.GetHdc();
            // For example, a 120 DPI desktop gives 96 / 120 = 0.8.
            _factor = 96.0 / GetDeviceCaps(desktop, _LOGPIXELSX);
            // The device context is released before the Graphics object is disposed.
            graphics.ReleaseHdc(desktop);
            graphics.Dispose();

            _serializer = new JavaScriptSerializer();
            _serializer.RegisterConverters(new[] { new JsonScriptConverter() });
            _client = new WebClient();
            // The same encoding is used later to turn downloaded JSON bytes into text.
            _client.Encoding = Encoding.UTF8;
            _cancelEvent = new ManualResetEvent(false);
            _completeEvent = new ManualResetEvent(false);

            (App.Current as App).Resolution.CurrentResourceChanged += (sender, e) =>
            {
                // Runs on each resolution change. The flag is set first because every update after
                // it reads _is4k.
                var resolution = sender as ResolutionUtility;
                _is4k = resolution.CurrentResourceKey == "4k";
                // Font and video sizes are recomputed before the borders, because the border sizes
                // are derived from FontSize, VideoWidth and VideoHeight.
                UpdateFontSize();
                UpdateVideoSize();
                UpdateConsoleBorder();
                UpdateVideoBorder();
            };

            // Shows the time at once; the timer takes over from the next minute boundary.
            CurrentTime = DateTime.Now.ToString("HH:mm");
            _minuteTimer = new Timer();
            _minuteTimer.AutoReset = false;
            // Elapsed fires on a thread-pool thread, so CurrentTime is also set from there.
            _minuteTimer.Elapsed += (sender, e) =>
            {
                CurrentTime = DateTime.Now.ToString("HH:mm");
                _minuteTimer.Interval = GetInterval();
                _minuteTimer.Start();
            };
            _minuteTimer.Interval = GetInterval();
            _minuteTimer.Start();

            // Console is set before the Update calls below, which all read its profile.
            Console = console;
            UpdateFpsCounterVisibility();
            UpdateCurrentTimeVisibility();
            UpdateTimerVisibility();
            UpdateVideoVisibility();
            UpdateFontSize();
            UpdateConsoleBackground();
            UpdateConsoleForeground();
            UpdateDefaultTimer();
            // Starts the first thumbnail download for the profile's current video link.
            UpdateVideoContent();
            UpdateVideoSize();
            UpdateVideoTransparency();
            UpdateConsoleBorder();
            UpdateVideoBorder();

            // Subscribed only after the initial state is built, so change handling always starts
            // from a complete state.
            Console.Profile.PropertyChanged += Profile_PropertyChanged;
        }

        /// <summary>
        /// Replaces the parsed link under the same lock as UpdateVideoContent. That method keeps
        /// this profile as long as its URL still equals the console's VideoUrl, so a profile
        /// supplied here is reused instead of parsed again.
        /// </summary>
        public void UpdateVideoUrlProfile(URLProfile profile)
        {
            lock (this)
            {
                UrlProfile = profile;
            }
        }
        /// <summary>
        /// Maps each changed profile property to the updates that depend on it; other property
        /// names are ignored. The console border is rebuilt whenever the count of shown groups or
        /// the font size changes, because its height depends on both.
        /// </summary>
        private void Profile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsFpsCounterEnabled")
            {
                UpdateFpsCounterVisibility();
                UpdateConsoleBorder();
            }
            else if (e.PropertyName == "IsCurrentTimeEnabled")
            {
                UpdateCurrentTimeVisibility();
                UpdateConsoleBorder();
            }
            else if (e.PropertyName == "IsTimerEnabled")
            {
                UpdateTimerVisibility();
                UpdateConsoleBorder();
            }
            else if (e.PropertyName == "IsVideoEnabled")
            {
                UpdateVideoVisibility();
            }
            else if (e.PropertyName == "GroupSize")
            {
                UpdateFontSize();
                UpdateConsoleBorder();
            }
            else if (e.PropertyName == "GroupStyle" || e.PropertyName == "BackgroundTransparency")
            {
                // Transparency only changes the background alpha, so the foreground is rebuilt
                // just for a style change.
                UpdateConsoleBackground();

                if (e.PropertyName == "GroupStyle")
                {
                    UpdateConsoleForeground();
                }
            }
            else if (e.PropertyName == "DefaultTimer")
            {
                UpdateDefaultTimer();
            }
            else if (e.PropertyName == "VideoUrl")
            {
                UpdateVideoContent();
            }
            else if (e.PropertyName == "VideoSize")
            {
                // The border follows the new size, so size must be updated first.
                UpdateVideoSize();
                UpdateVideoBorder();
            }
            else if (e.PropertyName == "VideoTransparency")
            {
                UpdateVideoTransparency();
            }
        }

        private void UpdateFpsCounterVisibility()
        {
            FpsCounterVisibility = Console.Profile.IsFpsCounterEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateCurrentTimeVisibility()
        {
            CurrentTimeVisibility = Console.Profile.IsCurrentTimeEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateTimerVisibility()
        {
            TimerVisibility = Console.Profile.IsTimerEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateVideoVisibility()
        {
            VideoVisibility = Console.Profile.IsVideoEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateFontSize()
        {
            // GroupSizeIndex 0, 1 and 2 select FontSize6, FontSize7 and FontSize9; any other index
            // leaves the current size unchanged.
            if (Console.Profile.GroupSizeIndex == 0)
            {
                FontSize = (double)Application.Current.Resources["FontSize6"];
            }
            else if (Console.Profile.GroupSizeIndex == 1)
            {
                FontSize = (double)Application.Current.Resources["FontSize7"];
            }
            else if (Console.Profile.GroupSizeIndex == 2)
            {
                FontSize = (double)Application.Current.Resources["FontSize9"];
            }

            if (Console.Profile.GroupStyleIndex == 2)
            {
                // Update background for ELVAVEL style.
                UpdateConsoleBackground();
            }
        }

        private void UpdateConsoleBackground()
        {
            byte a = (byte)(Console.Profile.BackgroundTransparency / 100.0 * 255);
            // Style 0 is black, 1 is white and 2 is the same dark red used for border lines, each
            // with the alpha computed above.
            if (Console.Profile.GroupStyleIndex == 0)
            {
                ConsoleBackground = new SolidColorBrush(Color.FromArgb(a, 0, 0, 0));
            }
            else if (Console.Profile.GroupStyleIndex == 1)
            {
                ConsoleBackground = new SolidColorBrush(Color.FromArgb(a, 255, 255, 255));
            }
            else if (Console.Profile.GroupStyleIndex == 2)
            {
                ConsoleBackground = new SolidColorBrush(Color.FromArgb(a, 0x81, 0x00, 0x00));
            }
            // Freezing makes the brush immutable, so it can be used by the UI from any thread.
            ConsoleBackground.Freeze();
        }

        private void UpdateConsoleForeground()
        {
            // Each style gets a contrasting text colour: white on black, black on white, and white
            // on dark red.
            if (Console.Profile.GroupStyleIndex == 0)
            {
                ConsoleForeground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
            else if (Console.Profile.GroupStyleIndex == 1)
            {
                ConsoleForeground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            }
            else if (Console.Profile.GroupStyleIndex == 2)
            {
                ConsoleForeground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
            ConsoleForeground.Freeze();
        }

        private void UpdateConsoleBorder()
        {
            // Counts the enabled groups; with none shown there is no border image at all.
            int count = 0;
            count += Console.Profile.IsFpsCounterEnabled ? 1 : 0;
            count += Console.Profile.IsCurrentTimeEnabled ? 1 : 0;
            count += Console.Profile.IsTimerEnabled ? 1 : 0;
            if (count == 0)
            {
                ConsoleBorder = null;
                return;
            }

            // Adds a margin of 5 units (10 at 4K) to the resource width and converts to pixels. A
            // 200-unit width at 96 DPI gives 205.
            int width = (int)(((double)Application.Current.Resources["PreviewConsoleStackPlaneWith"] + (_is4k ? 10 : 5)) / _factor);
            // Allows 1.2 line heights per group. FontSize 12 with two groups at 96 DPI gives 12 *
            // 1.2 * 2 + 5 = 33.8, truncated to 33.
            int height = (int)((FontSize * 1.2 * count + (_is4k ? 10 : 5)) / _factor);

            ConsoleBorder = GetBorderImage(width, height);
        }

        private void UpdateVideoBorder()
        {
            if (Video != null)
            {
                // Uses the same margin and DPI rule as the console border.
                int width = (int)((VideoWidth + (_is4k ? 10 : 5)) / _factor);
                int height = (int)((VideoHeight + (_is4k ? 10 : 5)) / _factor);

                VideoBorder = GetBorderImage(width, height);
            }
            else
            {
                VideoBorder = null;
            }
        }

        private void UpdateDefaultTimer()
        {
            // TotalMinutes is truncated so hours fold into minutes, and seconds are padded:
            // 1h05m07s gives "65" and "07", so "65:07".
            string minute = ((int)Console.Profile.DefaultTimer.TotalMinutes).ToString();
            string second = Console.Profile.DefaultTimer.Seconds.ToString().PadLeft(2, '0');
            Timer = minute + ":" + second;
        }

        private void UpdateVideoContent()
        {
            // The lock makes parsing, cancelling the old task and starting the new one a single
            // step with respect to other calls and to UpdateVideoUrlProfile.
            lock (this)
            {
                // The link is parsed again only when there is no profile yet or the stored
                // profile's URL differs from the console's.
                if (UrlProfile == null ||
                    UrlProfile.URL != Console.Profile.VideoUrl)
                {
                    UrlProfile = URLProfile.Parse(Console.Profile.VideoUrl);
                }

                // A link that cannot be parsed clears the image, and no download is started.
                if (UrlProfile == null)
                {
                    Video = null;
                    return;
                }

                // A running task is told to stop and waited on, then the event is reset so the new
                // task does not see a stale cancel.
                if (_updateVideoTask != null && !_updateVideoTask.IsCompleted)
                {
                    _cancelEvent.Set();
                    _updateVideoTask.Wait();
                    _cancelEvent.Reset();
                }

                _updateVideoTask = Task.Run(() =>
                {
                    // Clears the previous image while loading; through the setter this also clears
                    // the video border.
                    Video = null;
                    // Both flags are captured by the completion handlers and read after each wait.
                    bool canceled = false;
                    Exception error = null;
                    try
                    {
                        // A local copy keeps this run on one profile even if UrlProfile is
                        // replaced meanwhile.
                        URLProfile target = UrlProfile;
                        string url = null;
                        // A YouTube thumbnail address is built directly from the video id, with no
                        // API call.
                        if (target.WebType == URLProfile.WEB_TYPE.YOUTUBE)
                        {
                            url = "https://i1.ytimg.com/vi/" + target.YoutubeId + "/hqdefault.jpg";
                        }
                        else if (target.WebType == URLProfile.WEB_TYPE.TWITCH)
                        {
                            // For Twitch, the API path is chosen by stream kind and the id is
                            // appended; an unmatched kind appends only the id.
                            string twitchApiUrl = "https://api.twitch.tv/kraken/";
                            if (target.TwichStream == URLProfile.TWITCH_STREAM.Channel)
                            {
                                twitchApiUrl += "streams/";
                            }
                            else if (target.TwichStream == URLProfile.TWITCH_STREAM.Video)
                            {
                                twitchApiUrl += "videos/";
                            }
                            else if (target.TwichStream == URLProfile.TWITCH_STREAM.Collection)
                            {
                                twitchApiUrl += "collections/";
                            }
                            twitchApiUrl += target.TwitchId;

                            // Headers are cleared and the Client-ID header is added for each API
                            // request.
                            _client.Headers.Clear();
                            _client.Headers.Add("Client-ID", "YOUR_TWITCH_CLIENT_ID");

                            byte[] data = null;
                            // Reset before the request starts so an earlier Set cannot end this
                            // wait early.
                            _completeEvent.Reset();
                            // Each handler removes itself when its download completes, so none is
                            // left to run for a later download.
                            DownloadDataCompletedEventHandler completed = null;
                            completed = (sender, e) =>
                            {
                                _client.DownloadDataCompleted -= completed;
                                canceled = e.Cancelled;
                                error = e.Error;
                                if (!canceled && error == null)
                                {
                                    data = e.Result;
                                }
                                _completeEvent.Set();
                            };
                            _client.DownloadDataCompleted += completed;
                            // The call returns at once; the result arrives through the handler
                            // above.
                            _client.DownloadDataAsync(new Uri(twitchApiUrl));

                            // WaitAny returns 0 when the download finished, 1 when a cancel was
                            // requested, and WaitTimeout after 2000 ms with neither.
                            int index = WaitHandle.WaitAny(new WaitHandle[] { _completeEvent, _cancelEvent }, 2000);
                            if (index == 0 && !canceled && error == null && data != null)
                            {
                                // The JSON text is deserialized into a dynamic value whose fields
                                // are read by name below. If the expected fields are absent, url
                                // stays null and the failure image is shown further down.
                                dynamic twitchData = _serializer.Deserialize(_client.Encoding.GetString(data), typeof(object));
                                // For each stream kind, the large preview is preferred; otherwise
                                // the preview value itself is turned into a string.
                                if (target.TwichStream == URLProfile.TWITCH_STREAM.Channel)
                                {
                                    if (twitchData != null && twitchData.stream != null && twitchData.stream.preview != null)
                                    {
                                        if (twitchData.stream.preview.large != null)
                                        {
                                            url = twitchData.stream.preview.large.ToString();
                                        }
                                        else
                                        {
                                            url = twitchData.stream.preview.ToString();
                                        }
                                    }
                                }
                                else if (target.TwichStream == URLProfile.TWITCH_STREAM.Video)
                                {
                                    if (twitchData != null && twitchData.preview != null)
                                    {
                                        if (twitchData.preview.large != null)
                                        {
                                            url = twitchData.preview.large.ToString();
                                        }
                                        else
                                        {
                                            url = twitchData.preview.ToString();
                                        }
                                    }
                                }
                                else if (target.TwichStream == URLProfile.TWITCH_STREAM.Collection)
                                {
                                    if (twitchData != null && twitchData.thumbnails != null)
                                    {
                                        if (twitchData.thumbnails.large != null)
                                        {
                                            url = twitchData.thumbnails.large.ToString();
                                        }
                                        else
                                        {
                                            url = twitchData.thumbnails.ToString();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // This branch handles every other outcome: a timeout, a cancel
                                // request, a cancelled or failed download, or no data.
                                _client.CancelAsync();

                                // When a newer request superseded this one, the task leaves
                                // quietly without showing the failure image. The cancelled
                                // download is waited for first, so the client is free for the next.
                                bool superseded = canceled || index == 1;
                                // The handler sets the complete event even for a cancelled
                                // download, so this waits until the handler has run before
                                // anything else touches the client.
                                _completeEvent.WaitOne();
                                if (superseded)
                                {
                                    return;
                                }

                                // Shows the failure image, then throws so the catch below logs the
                                // cause.
                                Video = Application.Current.Resources["PreviewLinkFail"] as BitmapImage;
                                if (index == WaitHandle.WaitTimeout)
                                {
                                    throw new TimeoutException("Time out for downloading");
                                }
                                else if (error != null)
                                {
                                    throw error;
                                }
                                else
                                {
                                    throw new Exception("Unknown waiting code");
                                }
                            }
                        }
                        else
                        {
                            // Only YouTube and Twitch links are supported; anything else is logged
                            // as a warning.
                            throw new Exception("invalid web type");
                        }

                        // Second stage: the thumbnail bytes are downloaded from the resolved
                        // address, with the same wait, cancel and failure rules as the API call.
                        if (!String.IsNullOrWhiteSpace(url))
                        {
                            // Read and resolve image.
                            BitmapImage image = new BitmapImage();
                            byte[] data = null;
                            _completeEvent.Reset();
                            // Each handler removes itself when its download completes, so none is
                            // left to run for a later download.
                            DownloadDataCompletedEventHandler completed = null;
                            completed = (sender, e) =>
                            {
                                _client.DownloadDataCompleted -= completed;
                                canceled = e.Cancelled;
                                error = e.Error;
                                if (!canceled && error == null)
                                {
                                    data = e.Result;
                                }
                                _completeEvent.Set();
                            };
                            _client.DownloadDataCompleted += completed;
                            _client.DownloadDataAsync(new Uri(url));

                            int index = WaitHandle.WaitAny(new WaitHandle[] { _completeEvent, _cancelEvent }, 2000);
                            if (index == 0 && !canceled && error == null && data != null)
                            {
                                using (MemoryStream tempStream = new MemoryStream(data))
                                {
                                    tempStream.Position = 0;

                                    image.BeginInit();
                                    image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                                    // OnLoad reads the whole stream during EndInit, so the stream
                                    // can be disposed when the using block ends.
                                    image.CacheOption = BitmapCacheOption.OnLoad;
                                    image.UriSource = null;
                                    image.StreamSource = tempStream;
                                    image.EndInit();
                                    // Frozen because the image is created on a thread-pool thread
                                    // but shown by the UI thread.
                                    image.Freeze();
                                    Video = image;
                                }
                            }
                            else
                            {
                                _client.CancelAsync();

                                bool superseded = canceled || index == 1;
                                _completeEvent.WaitOne();
                                if (superseded)
                                {
                                    return;
                                }

                                Video = Application.Current.Resources["PreviewLinkFail"] as BitmapImage;
                                if (index == WaitHandle.WaitTimeout)
                                {
                                    throw new TimeoutException("Time out for downloading");
                                }
                                else if (error != null)
                                {
                                    throw error;
                                }
                                else
                                {
                                    throw new Exception("Unknown waiting code");
                                }
                            }
                        }
                        else
                        {
                            // A missing thumbnail address, for example a Twitch response without a
                            // preview, shows the failure image without an exception.
                            Video = Application.Current.Resources["PreviewLinkFail"] as BitmapImage;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure is logged as a warning and swallowed, so the task always
                        // completes normally and a later Wait on it does not throw.
                        TracingManager.WriteLine(TraceLevel.Warning, ex);
                    }
                });
            }
        }

        private void UpdateVideoSize()
        {
            // The resource key is built from the index: VideoSizeIndex 1 reads
            // PreviewVideoImageWidth1 and PreviewVideoImageHeight1.
            VideoWidth = (double)Application.Current.Resources["PreviewVideoImageWidth" + Console.Profile.VideoSizeIndex];
            VideoHeight = (double)Application.Current.Resources["PreviewVideoImageHeight" + Console.Profile.VideoSizeIndex];
        }
        private void UpdateVideoTransparency()
        {
            // Converts a percentage to opacity in the range 0 to 1: 75 gives 0.75.
            VideoOpacity = Console.Profile.VideoTransparency / 100.0;
        }

        private double GetInterval()
        {
            var now = DateTime.Now;
            // Milliseconds left until the next whole minute: at 10:15:42.300 this is (60 - 42) *
            // 1000 - 300 = 17700, so the timer fires at 10:16:00.000.
            return (60 - now.Second) * 1000 - now.Millisecond;
        }

        /// <summary>
        /// Draws a transparent bitmap with a thin dark red frame set 2 pixels in from the left and
        /// top, plus four L-shaped corner marks 8 pixels long; every size is doubled at 4K.
        /// </summary>
        private ImageSource GetBorderImage(int width, int height)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var color = System.Drawing.Color.FromArgb(255, 0x81, 0x00, 0x00);
            using (var g = Graphics.FromImage(bitmap))
            {
                int fixedWidth = 1;
                int startX = 2;
                int startY = 2;
                int decreaseWith = 4;
                int decreaseHeight = 4;
                int outlineWidth = 8;
                int skip = 2;
                if (_is4k)
                {
                    fixedWidth *= 2;
                    startX *= 2;
                    startY *= 2;
                    decreaseWith *= 2;
                    decreaseHeight *= 2;
                    outlineWidth *= 2;
                    skip *= 2;
                }

                using (var outline = new System.Drawing.Pen(color, fixedWidth))
                {
                    g.DrawRectangle(outline, new Rectangle(startX, startY, width - decreaseWith, height - decreaseHeight));
                    // left-top
                    g.DrawRectangle(outline, new Rectangle(0, 0, outlineWidth, fixedWidth));
                    g.DrawRectangle(outline, new Rectangle(0, 0, fixedWidth, outlineWidth));
                    // left-bottom
                    g.DrawRectangle(outline, new Rectangle(0, height - skip, outlineWidth, fixedWidth));
                    g.DrawRectangle(outline, new Rectangle(0, height - outlineWidth, fixedWidth, outlineWidth));
                    // right-top
                    g.DrawRectangle(outline, new Rectangle(width - outlineWidth, 0, outlineWidth, fixedWidth));
                    g.DrawRectangle(outline, new Rectangle(width - skip, 0, fixedWidth, outlineWidth));
                    // right-bottom
                    g.DrawRectangle(outline, new Rectangle(width - outlineWidth, height - skip, outlineWidth, fixedWidth));
                    g.DrawRectangle(outline, new Rectangle(width - skip, height - outlineWidth, fixedWidth, outlineWidth));
                }
                g.Flush();
            }

            // Uses the same PNG round trip as ELVAVELBackground; this image is also frozen, so it
            // can be shared across threads.
            BitmapImage bitmapImage = new BitmapImage();
            MemoryStream tempStream = new MemoryStream();
            bitmap.Save(tempStream, ImageFormat.Png);
            bitmap.Dispose();
            bitmapImage.BeginInit();
            tempStream.Seek(0, SeekOrigin.Begin);
            bitmapImage.StreamSource = tempStream;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            return bitmapImage;
        }
    }
}
