/*
 * Checks that a URL is an absolute http or https link to youtube.com, youtu.be or a subdomain of
 * youtube.com, and rewrites such links into one canonical watch URL. VideoUrl first gates on
 * IsAllowed, then takes the id from the youtu.be path, the v query value of /watch, or the text
 * after shorts/ or embed/, and accepts it only if it is exactly eleven letters, digits,
 * underscores or hyphens.
 */
using System.Text.RegularExpressions;

namespace Alvemex.Core.Library;

// Internal web-view navigation helpers.
public static class YouTubeLinks
{
    public const string Home = "https://www.youtube.com/";

    private static readonly Regex VideoId =
        new("^[A-Za-z0-9_-]{11}$", RegexOptions.Compiled);

    public static bool IsAllowed(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        return host == "youtube.com"
            || host == "youtu.be"
            || host.EndsWith(".youtube.com", StringComparison.Ordinal);
    }

    public static string? VideoUrl(string url)
    {
        if (!IsAllowed(url))
        {
            return null;
        }

        var uri = new Uri(url);
        string? id = null;

        var path = uri.AbsolutePath.Trim('/');
        if (uri.Host.EndsWith("youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            id = path;
        }
        else if (path.Equals("watch", StringComparison.OrdinalIgnoreCase))
        {
            id = QueryValue(uri.Query, "v");
        }
        else if (path.StartsWith("shorts/", StringComparison.OrdinalIgnoreCase) ||
                 path.StartsWith("embed/", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the shorts or embed prefix, so "embed/abcdefghijk" yields "abcdefghijk".
            id = path[(path.IndexOf('/') + 1)..];
        }

        if (id == null)
        {
            return null;
        }

        // Keeps only the first segment, so "abcdefghijk/extra" becomes "abcdefghijk" before the
        // pattern check.
        id = id.Split('/')[0];
        if (!VideoId.IsMatch(id))
        {
            return null;
        }

        return $"https://www.youtube.com/watch?v={id}";
    }

    private static string? QueryValue(string query, string key)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // Pairs with no '=' or an empty key are skipped; the first match wins, with the key
            // compared case-insensitively.
            if (eq > 0 && pair[..eq].Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(pair[(eq + 1)..]);
            }
        }
        return null;
    }
}
