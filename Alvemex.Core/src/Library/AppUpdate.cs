using System.Text.Json;

namespace Alvemex.Core.Library;

/// <summary>
/// The app updater's rules, pure as <see cref="ToolUpdate"/>'s are: what the feed says, whether
/// it may be believed, which version is newer, and what the person is told. The network and the
/// files are <see cref="AppUpdater"/>'s.
/// </summary>
public static class AppUpdate
{
    /// <summary>The line the update banner shows once a newer version is downloaded.</summary>
    public static string ReadySentence(string version) => $"Alvemex {version} is ready to install.";

    /// <summary>
    /// The release the feed describes, or null when the text is not the feed's JSON or leaves out
    /// the version, the installer's address or its hash.
    /// </summary>
    public static AppRelease? ReadRelease(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var version = Text(root, "version");
            var installer = Text(root, "installer");
            var sha256 = Text(root, "sha256");
            return version is null || installer is null || sha256 is null
                ? null
                : new AppRelease(version, installer, sha256.ToLowerInvariant(), Text(root, "notes"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Why the release must not be downloaded, or null when it may be. The version must read as
    /// one, the hash must be a sha256 (the download is refused unless it matches), and the
    /// installer must come from under <paramref name="prefix"/>: when none is given, from where
    /// the feed itself lives, so a feed cannot send the download anywhere else.
    /// </summary>
    public static string? Refusal(AppRelease release, string feedUrl, string? prefix)
    {
        if (ToolUpdate.ParseVersion(release.Version, 2) is null)
            return $"the feed names \"{release.Version}\", which is not a version";
        if (release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit))
            return "the feed gives no sha256 for the installer, so a download could not be checked";
        var allowed = string.IsNullOrWhiteSpace(prefix) ? FeedFolder(feedUrl) : prefix;
        if (!Uri.TryCreate(release.InstallerUrl, UriKind.Absolute, out var installer)
            || !installer.AbsoluteUri.StartsWith(allowed, StringComparison.Ordinal))
            return $"the installer's address ({release.InstallerUrl}) is not under {allowed}";
        return null;
    }

    /// <summary>
    /// Whether a release should be fetched and offered: newer than what runs, and not the one
    /// the person said not to offer again.
    /// </summary>
    public static bool ShouldOffer(string candidate, string running, string? skipped) =>
        ToolUpdate.IsNewer(candidate, running, 2) && !string.Equals(candidate.Trim(), skipped?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The staged installer's file name.</summary>
    public static string InstallerFileName(string version) =>
        "Alvemex-" + string.Concat(version.Trim().Where(c => char.IsAsciiDigit(c) || c == '.')) + "-setup.exe";

    /// <summary>The feed's address up to and including its last '/'.</summary>
    private static string FeedFolder(string feedUrl) =>
        Uri.TryCreate(feedUrl, UriKind.Absolute, out var feed)
            ? new Uri(feed, ".").AbsoluteUri
            : feedUrl;

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { } s && s.Trim().Length > 0
            ? s.Trim() : null;
}
