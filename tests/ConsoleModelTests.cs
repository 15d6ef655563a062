/*
 * Checks that URLProfile.Parse picks YouTube and Twitch ids out of loosely written addresses and
 * gives null for anything else, and that the JSON converter lets replies be read through dynamic
 * members.
 */
using System.Web.Script.Serialization;
using BraleLix.Models;
using Xunit;

namespace Tests
{
    public class ConsoleModelTests
    {
        /// <summary>
        /// The cases cover a missing scheme, a v parameter that is not first in the query,
        /// surrounding spaces, the short youtu.be host and an embed path.
        /// </summary>
        [Theory]
        [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ", "dQw4w9WgXcQ")]
        [InlineData("youtube.com/watch?feature=share&v=dQw4w9WgXcQ&t=3", "dQw4w9WgXcQ")]
        [InlineData(" https://youtu.be/abc-_12 ", "abc-_12")]
        [InlineData("https://m.youtube.com/embed/xyz", "xyz")]
        public void ParseReadsYoutubeAddresses(string text, string id)
        {
            var profile = URLProfile.Parse(text);
            Assert.Equal(URLProfile.WEB_TYPE.YOUTUBE, profile.WebType);
            Assert.Equal(id, profile.YoutubeId);
            // URL keeps the caller's text with only the spaces trimmed, so it is not rebuilt from
            // the id.
            Assert.Equal(text.Trim(), profile.URL);
        }

        [Theory]
        [InlineData("https://www.twitch.tv/somechannel", URLProfile.TWITCH_STREAM.Channel, "somechannel")]
        [InlineData("twitch.tv/videos/123456", URLProfile.TWITCH_STREAM.Video, "123456")]
        [InlineData("http://www.twitch.tv/collections/abcDEF/", URLProfile.TWITCH_STREAM.Collection, "abcDEF")]
        public void ParseReadsTwitchAddresses(string text, URLProfile.TWITCH_STREAM stream, string id)
        {
            var profile = URLProfile.Parse(text);
            Assert.Equal(URLProfile.WEB_TYPE.TWITCH, profile.WebType);
            Assert.Equal(stream, profile.TwichStream);
            Assert.Equal(id, profile.TwitchId);
        }

        /// <summary>
        /// Null, blank text, another host, a YouTube path with no id and a Twitch path with an
        /// extra segment all give null rather than a partial profile.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("  ")]
        [InlineData("https://vimeo.com/123")]
        [InlineData("https://www.youtube.com/channel")]
        [InlineData("https://twitch.tv/videos/1/extra")]
        [InlineData("not an address")]
        public void ParseRefusesOtherText(string text)
        {
            Assert.Null(URLProfile.Parse(text));
        }

        [Fact]
        public void TwitchReplyReadsThroughDynamicMembers()
        {
            var serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new[] { new JsonScriptConverter() });

            dynamic data = serializer.Deserialize("{\"stream\":{\"preview\":{\"large\":\"https://x/large.jpg\",\"small\":\"s\"},\"viewers\":3}}", typeof(object));

            Assert.Equal("https://x/large.jpg", data.stream.preview.large.ToString());
            // A member absent from the JSON reads as null instead of throwing, both deep in the
            // tree and at its root.
            Assert.Null(data.stream.channel);
            Assert.Null(data.preview);
        }
    }
}
