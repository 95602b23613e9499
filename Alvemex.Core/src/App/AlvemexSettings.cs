using System.Collections.Generic;
using System.Linq;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;

namespace Alvemex.Core.App;

/// <summary>The one place a Alvemex setting lives.
///
/// Every property is optional in the JSON, so a settings file written by an older build still loads
/// and a hand-edited partial file doesn't throw.</summary>
public sealed record AlvemexSettings
{
    /// <summary>
    /// Each section defaults to a new instance, but JSON holding an explicit null can still leave
    /// it null; Settings.Deserialize replaces such nulls.
    /// </summary>
    public AppAppearanceSettings Appearance       { get; init; } = new();
    public PowerSettings Power                    { get; init; } = new();
    public AccessibilitySettings Accessibility    { get; init; } = new();
    public WebSettings Web                        { get; init; } = new();
    public ToolSettings Tools                     { get; init; } = new();
    public ImportSettings Import                  { get; init; } = new();

    /// <summary>Playlists. <see cref="ActivePlaylist"/> names the one in use; null means none.</summary>
    public IReadOnlyList<Playlist> Playlists      { get; init; } = Array.Empty<Playlist>();
    /// <summary>
    /// Matched by name against Playlists; it is never checked that a playlist with this name
    /// exists.
    /// </summary>
    public string? ActivePlaylist                 { get; init; }
    public LastWallpaper? LastWallpaper           { get; init; }

    public IReadOnlyList<FlashingPath> FlashingPaths { get; init; } = Array.Empty<FlashingPath>();

    /// <summary>
    /// Defaults to false, so a file written before this flag existed shows the first-run screen
    /// once.
    /// </summary>
    public bool FirstRunShown   { get; init; }

    public bool TrayNoticeShown { get; init; }

    /// <summary>alvemex's own per-virtual-desktop record: the library item id chosen for each desktop,
    /// keyed by desktop identity.</summary>
    public IReadOnlyDictionary<string, string> VirtualDesktopWallpapers { get; init; } =
        new Dictionary<string, string>();

    /// <summary>alvemex's per-monitor assignment: screen key → wallpaper assignment.</summary>
    public IReadOnlyDictionary<string, MonitorAssignment> MonitorWallpapers { get; init; } =
        MonitorAssignments.None;

    /// <summary>Screen-change animations (see <see cref="TransitionSettings"/>).</summary>
    public TransitionSettings Transitions { get; init; } = new();

    /// <summary>The shader set applied over the wallpaper (see <see cref="EnhanceSettings"/>).</summary>
    public EnhanceSettings Enhance { get; init; } = new();

    /// <summary>Screensaver choices (see <see cref="ScreensaverSettings"/>).</summary>
    public ScreensaverSettings Screensaver { get; init; } = new();

    /// <summary>
    /// Compares the lists by element and the dictionaries by content, so two settings values read
    /// from the same JSON are equal even though each holds its own collection instances.
    /// </summary>
    public bool Equals(AlvemexSettings? other) => other is not null &&
        Appearance == other.Appearance && Power == other.Power &&
        Accessibility == other.Accessibility && Web == other.Web &&
        Enhance == other.Enhance && Screensaver == other.Screensaver &&
        Tools == other.Tools && Import == other.Import &&
        LastWallpaper == other.LastWallpaper && ActivePlaylist == other.ActivePlaylist &&
        FirstRunShown == other.FirstRunShown && TrayNoticeShown == other.TrayNoticeShown &&
        Playlists.SequenceEqual(other.Playlists) && FlashingPaths.SequenceEqual(other.FlashingPaths) &&
        Transitions == other.Transitions &&
        VirtualDesktopWallpapers.Count == other.VirtualDesktopWallpapers.Count &&
        VirtualDesktopWallpapers.All(kv =>
            other.VirtualDesktopWallpapers.TryGetValue(kv.Key, out var v) && v == kv.Value) &&
        MonitorWallpapers.Count == other.MonitorWallpapers.Count &&
        MonitorWallpapers.All(kv =>
            other.MonitorWallpapers.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <summary>
    /// Hashes only a subset of the fields Equals compares, which is allowed: equal settings still
    /// hash alike, and values that differ only in the other fields collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        Appearance, Power, Accessibility, Web, LastWallpaper, ActivePlaylist, FirstRunShown);
}
