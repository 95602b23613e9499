/*
 * Tests YouTubeLinks: which addresses the browser may stay on, and how a video link reduces to one
 * canonical watch address.
 */
using Alvemex.Core.Library;
using Xunit;

namespace Alvemex.Tests;

public sealed class LinkTests
{
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ", true)]
    [InlineData("http://youtube.com/", true)]
    [InlineData("https://youtu.be/dQw4w9WgXcQ", true)]
    [InlineData("https://notyoutube.com/watch?v=dQw4w9WgXcQ", false)]
    [InlineData("https://youtube.com.example.org/", false)]
    [InlineData("ftp://youtube.com/", false)]
    [InlineData("/watch?v=dQw4w9WgXcQ", false)]
    public void IsAllowed_keeps_the_browser_on_youtube_over_http(string url, bool allowed)
    {
        // YouTube hosts over http or https pass. Lookalike hosts, a host with a YouTube prefix,
        // other schemes and relative paths fail.
        Assert.Equal(allowed, YouTubeLinks.IsAllowed(url));
    }

    [Theory]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=42s&list=PL1")]
    [InlineData("https://m.youtube.com/watch?feature=share&V=dQw4w9WgXcQ")]
    [InlineData("https://youtu.be/dQw4w9WgXcQ?si=abc")]
    [InlineData("https://www.youtube.com/shorts/dQw4w9WgXcQ/extra")]
    public void VideoUrl_gives_the_canonical_watch_link(string url)
    {
        // Extra query keys, an upper-case V key, the short host and shorts paths with trailing
        // segments all reduce to the same address.
        Assert.Equal("https://www.youtube.com/watch?v=dQw4w9WgXcQ", YouTubeLinks.VideoUrl(url));
    }

    [Theory]
    [InlineData("https://www.youtube.com/watch?v=short")]
    [InlineData("https://www.youtube.com/watch?list=PL1")]
    [InlineData("https://www.youtube.com/@channel")]
    [InlineData("https://example.org/watch?v=dQw4w9WgXcQ")]
    [InlineData(null)]
    public void VideoUrl_is_null_where_no_video_is_named(string? url)
    {
        // An id of the wrong length, a playlist, a channel, a foreign host or null gives null.
        Assert.Null(YouTubeLinks.VideoUrl(url!));
    }
}
