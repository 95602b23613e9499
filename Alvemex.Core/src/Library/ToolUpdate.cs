using System.Globalization;

namespace Alvemex.Core.Library;

/// <summary>
/// The updater's rules — pure, so they are pinned by tests instead of discovered broken.
/// The network and the GUI are the host's; what is decided HERE is what may be trusted:
/// which version is newer, when a check is due, and whether a downloaded file is acceptable.
/// </summary>
public static class ToolUpdate
{
    /// <summary>At most one live check a day per machine.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>A check every launch would be a network round-trip on every start for a
    /// feature that almost never has news, so the first one waits until the app has settled.</summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(5);

    /// <summary>
    /// This always follows whatever "latest" means at the moment of the request; DownloadUrlFor
    /// pins a specific tag.
    /// </summary>
    public const string DownloadUrl =
        "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";
    public const string LatestUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest";
    public const string StampFileName = "yt-dlp.checked";

    /// <summary>The smallest size a real downloader build is trusted to have. A
    /// 403/HTML/empty download is far below this, so rejecting under it keeps a working copy
    /// from being replaced by a file that would not have run.
    /// </summary>
    public const long MinimumPlausibleBytes = 1_000_000;

    /// <summary>
    /// The download for a RELEASE, not for "latest": "latest" names a release that can move
    /// between resolving the version and reading the file, so pinning both steps to one tag
    /// keeps the version and the bytes consistent.
    /// </summary>
    public static string DownloadUrlFor(string version) =>
        "https://github.com/yt-dlp/yt-dlp/releases/download/" + Uri.EscapeDataString(version) + "/yt-dlp.exe";

    /// <summary>The manifest every release publishes next to its yt-dlp.exe.</summary>
    public static string SumsUrlFor(string version) =>
        "https://github.com/yt-dlp/yt-dlp/releases/download/" + Uri.EscapeDataString(version) + "/SHA2-256SUMS";

    public static string SignatureUrlFor(string version) =>
        "https://github.com/yt-dlp/yt-dlp/releases/download/" + Uri.EscapeDataString(version) + "/SHA2-256SUMS.sig";

    /// <summary>
    /// The version a finished /releases/latest redirect points at, from the final URL — or
    /// null when the redirect does not name one (rate limit, a 200, a GET silently turned
    /// into an HTML page).
    /// </summary>
    public static string? VersionFromLatestUrl(Uri? url)
    {
        if (url is null) return null;
        var segments = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only a path ending in ".../tag/<version>" counts. A redirect to /releases, or no
        // redirect at all, yields null.
        if (segments.Length < 2 || segments[^2] != "tag") return null;
        var tag = Uri.UnescapeDataString(segments[^1]);
        // The tag is returned exactly as written, not normalized, so it can be put back into
        // DownloadUrlFor unchanged.
        return ParseVersion(tag) is null ? null : tag;
    }

    /// <summary>
    /// Whether the daily check should run NOW: the user switched it on, the app has settled,
    /// and a day has passed since the last look. <paramref name="lastCheckUtc"/> null means
    /// "never looked" — an install's first passive update.
    /// </summary>
    public static bool ShouldCheck(bool enabled, DateTime? lastCheckUtc, DateTime nowUtc, DateTime startedUtc)
    {
        if (!enabled) return false;
        // Checks are held back until five minutes after start, even when the stamp is long
        // overdue.
        if (nowUtc - startedUtc < StartupDelay) return false;
        // No stamp means the check is due at once after the startup delay.
        if (lastCheckUtc is not { } last) return true;
        // A stamp in the FUTURE (clock corrected backwards) must not stop checks for a day.
        if (last > nowUtc) return true;
        // Exactly 24 hours after the last check counts as due.
        return nowUtc - last >= CheckInterval;
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is a NEWER yt-dlp.exe than
    /// <paramref name="current"/>. yt-dlp versions are dotted date-times
    /// ("2026.06.04.211033"), so the comparison is componentwise and numeric — string
    /// comparison gets ".9" for ".10" wrong. A candidate that does not parse is not "newer".
    /// A current that does not parse makes any real candidate newer: replacing an UNKNOWN
    /// build with a known-good one is the point of the feature. Alvemex's own versions may have
    /// <paramref name="fewestParts"/> = 2.
    /// </summary>
    public static bool IsNewer(string? candidate, string? current, int fewestParts = 3)
    {
        var candidateParts = ParseVersion(candidate, fewestParts);
        // A candidate with an unreadable version is never installed, however the current version
        // reads.
        if (candidateParts is null) return false;
        var currentParts = ParseVersion(current, fewestParts);
        // Equal versions are not newer, so reinstalling the same build never happens.
        return currentParts is null || Compare(candidateParts, currentParts) > 0;
    }

    /// <summary>
    /// Why a downloaded yt-dlp must NOT replace the working one — or null when it is
    /// acceptable. The size floor comes first: a 403 page or an empty body passes a naive
    /// "download succeeded" check. The process leg is the host's — "a usable yt-dlp runs
    /// and answers" is behaviour, not file metadata.
    /// </summary>
    public static string? Accept(long bytes, int exitCode, string? versionOutput)
    {
        // The size check runs first, so a tiny file is reported as too small even if it also
        // failed to run.
        if (bytes < MinimumPlausibleBytes)
            return $"the download was {bytes} bytes, too small to be the downloader";
        if (exitCode != 0)
            return $"the download does not run (exit code {exitCode})";
        if (string.IsNullOrWhiteSpace(versionOutput))
            return "the download ran but did not say what version it is";
        // The whole output must be the version, so extra text around it is refused.
        if (ParseVersion(versionOutput) is null)
            return $"the download printed \"{versionOutput.Trim()}\" instead of a version";
        return null;
    }

    /// <summary>Round-trip timestamp for the stamp file.</summary>
    public static string FormatStamp(DateTime utc) => utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    public static DateTime? ReadStamp(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // AssumeUniversal together with AdjustToUniversal reads a stamp with no offset as UTC, and
        // converts one with an offset to UTC.
        return DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : null;
    }

    /// <summary>
    /// Numeric, dot-separated components — "2026.06.04.211033" → [2026, 6, 4, 211033]. Null
    /// for anything else: a release NAME is not a version, and neither is yt-dlp printing an
    /// error page instead of one (the grounds Accept turns into a refusal).
    /// </summary>
    internal static int[]? ParseVersion(string? text, int fewestParts = 3)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Components must be plain digits: NumberStyles.None rejects signs and spaces, and a value
        // that overflows int rejects the whole version.
        var parts = text.Trim().Split('.');
        // There is no version with fewer than three components: a release NAME such as "tag"
        // or a random exception string must not pass as a version — it would read as "newer
        // than anything" and would let such a download replace the working downloader.
        if (parts.Length < fewestParts) return null;
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        return numbers;
    }

    /// <summary>At the length of the longer side, missing trailing components count as zero
    /// ("2026.06.1" < "2026.06.1.1").</summary>
    private static int Compare(int[] left, int[] right)
    {
        // For example, comparing [2026,6,1] with [2026,6,1,1] reaches index 3 as 0 versus 1,
        // giving -1.
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var a = i < left.Length ? left[i] : 0;
            var b = i < right.Length ? right[i] : 0;
            if (a != b) return a.CompareTo(b);
        }
        return 0;
    }
}
