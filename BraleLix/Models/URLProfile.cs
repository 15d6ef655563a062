using System.Text.RegularExpressions;

namespace BraleLix.Models
{
    /// <summary>
    /// A video address the console can preview: a YouTube video or a Twitch channel, video or
    /// collection.
    /// </summary>
    public class URLProfile
    {
        public enum WEB_TYPE
        {
            None,
            YOUTUBE,
            TWITCH,
        }

        public enum TWITCH_STREAM
        {
            Channel,
            Video,
            Collection,
        }

        // youtube.com/watch?v=ID, youtube.com/embed/ID, youtube.com/v/ID, youtu.be/ID
        private static readonly Regex YoutubePattern = new Regex(@"^(?:https?://)?(?:www\.|m\.)?(?:youtube\.com/(?:watch\?(?:[^#]*&)?v=|embed/|v/)|youtu\.be/)([\w-]+)", RegexOptions.IgnoreCase);

        // twitch.tv/CHANNEL, twitch.tv/videos/ID, twitch.tv/collections/ID
        private static readonly Regex TwitchPattern = new Regex(@"^(?:https?://)?(?:www\.|m\.)?twitch\.tv/(?:(videos|collections)/)?(\w+)/?(?:[?#].*)?$", RegexOptions.IgnoreCase);

        public string URL { get; private set; }

        public WEB_TYPE WebType { get; private set; }

        public string YoutubeId { get; private set; }

        public string TwitchId { get; private set; }

        public TWITCH_STREAM TwichStream { get; private set; }

        /// <summary>
        /// Null for text that is no YouTube or Twitch address.
        /// </summary>
        public static URLProfile Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Trimmed first because both patterns anchor at the start and the Twitch one also at
            // the end, so surrounding spaces would fail the match.
            var url = text.Trim();
            // The YouTube pattern has no end anchor, so text after the id is ignored. For example,
            // "youtu.be/abc?t=5" gives the id "abc".
            var match = YoutubePattern.Match(url);
            if (match.Success)
            {
                return new URLProfile { URL = url, WebType = WEB_TYPE.YOUTUBE, YoutubeId = match.Groups[1].Value };
            }

            match = TwitchPattern.Match(url);
            if (match.Success)
            {
                // Group 1 is empty for a plain channel address. It is lowered because IgnoreCase
                // also lets "Videos" match. For example, "twitch.tv/videos/123" gives Video with
                // id "123".
                var kind = match.Groups[1].Value.ToLowerInvariant();
                return new URLProfile
                {
                    URL = url,
                    WebType = WEB_TYPE.TWITCH,
                    TwitchId = match.Groups[2].Value,
                    TwichStream = kind == "videos" ? TWITCH_STREAM.Video : kind == "collections" ? TWITCH_STREAM.Collection : TWITCH_STREAM.Channel,
                };
            }

            return null;
        }
    }
}
