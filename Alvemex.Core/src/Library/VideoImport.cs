namespace Alvemex.Core.Library;

/// <summary>
/// The rules for bringing a video in from a link, decided before anything is downloaded: which
/// links can be fetched, how tall a download needs to be, and which browser's sign-in the
/// downloader may borrow.
/// </summary>
public static class VideoImport
{
    /// <summary>The browsers yt-dlp can read cookies from (<c>--cookies-from-browser</c>).</summary>
    private static readonly string[] SignInBrowsers =
        ["brave", "chrome", "chromium", "edge", "firefox", "opera", "safari", "vivaldi", "whale"];

    /// <summary>The screen height assumed when no screen is reported.</summary>
    private const int AssumedScreenHeight = 1080;

    /// <summary>
    /// The sign-in setting as the downloader takes it: one of the browsers yt-dlp reads cookies
    /// from, in lower case, or "off" for anything else, null and blank included.
    /// </summary>
    public static string SignInSetting(string? browser)
    {
        var name = browser?.Trim().ToLowerInvariant();
        return name is not null && SignInBrowsers.Contains(name) ? name : "off";
    }

    /// <summary>
    /// What a pasted link is. A YouTube video becomes its canonical watch link; anything else is
    /// <see cref="VideoOrigin.Unsupported"/>, with the reason a person reads.
    /// </summary>
    public static VideoReference Identify(string url)
    {
        var text = (url ?? "").Trim();
        if (text.Length == 0)
            return new VideoReference(VideoOrigin.Unsupported, text, "paste a link to a video first");
        if (YouTubeLinks.VideoUrl(text) is { } canonical)
            return new VideoReference(VideoOrigin.YouTube, canonical);
        if (YouTubeLinks.IsAllowed(text))
            return new VideoReference(VideoOrigin.Unsupported, text, "that YouTube link does not point at one video");
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return new VideoReference(VideoOrigin.Unsupported, text, "that is not a web address");
        return new VideoReference(VideoOrigin.Unsupported, text, "only YouTube links can be fetched");
    }

    /// <summary>
    /// The tallest download worth having: the tallest screen, since rows beyond it are never
    /// shown. Heights of zero or less are ignored; with none left, a 1080-row screen is assumed.
    /// </summary>
    public static int HeightCapFor(IEnumerable<int> screenHeights) =>
        screenHeights.Where(h => h > 0).DefaultIfEmpty(AssumedScreenHeight).Max();
}
