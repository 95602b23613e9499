using System.Text.Json.Serialization;
using Alvemex.Core.Rendering;

namespace Alvemex.Core;

/// <summary>
/// Immutable description of what one monitor should display at a given moment.
///
/// Content is kept separate from placement (which monitors a window covers)
/// and from hosting mode (mode chooses which monitors participate; content
/// chooses what those monitors show).
/// </summary>
public readonly record struct WallpaperContent(
    WallpaperKind Kind,
    string? Path = null,
    FitMode Fit = FitMode.Fill,
    bool Loop = true,
    bool Muted = true,
    double Volume = 1.0,
    byte R = 0,
    byte G = 0,
    byte B = 0,
    // Per-source network opt-in, so a single remote URL can be enabled
    // without unblocking every web source.
    bool AllowNetwork = false,
    CropRect? Crop = null,
    // Optional per-monitor crop override, keyed by the monitor's stable id.
    // When no entry matches the queried monitor, `Crop` (the fallback) wins.
    IReadOnlyDictionary<string, CropRect>? CropByMonitor = null,
    // Per-source video trim range, in seconds. `TrimStart` is the offset
    // where playback begins; `TrimEnd` is the offset treated as the end of
    // media. Defaults span the whole media.
    double TrimStart = 0.0,
    double TrimEnd = double.PositiveInfinity,
    // Per-source UV mirror.
    bool MirrorHorizontal = false,
    bool MirrorVertical = false,
    // Optional transition identifier carried through to the renderer.
    string? TransitionId = null,
    // Per-content enhance override. `null` (default) means no source-level
    // override.
    Enhance? EnhanceOverride = null)
{
    /// <summary>
    /// Kind None with every other member at its default; SourceKey maps it to "none", so all None
    /// values share one cache key.
    /// </summary>
    public static readonly WallpaperContent None = new(WallpaperKind.None);

    /// <summary>Trim range derived from <see cref="TrimStart"/> and <see cref="TrimEnd"/>.</summary>
    [JsonIgnore]
    public TrimRange Trim => new(TrimStart, TrimEnd);

    /// <summary>Resolves the per-monitor crop. Falls back to <see cref="Crop"/> when no override exists.</summary>
    public CropRect? CropFor(string monitorStableId)
        => CropByMonitor is not null && CropByMonitor.TryGetValue(monitorStableId, out var crop)
           ? crop
           : Crop;

    /// <summary>
    /// Source key for caching. Folds in the tunables the source's pixels
    /// read — Solid: RGB; Video: trim range + Loop — so two wallpapers that
    /// share a source but differ on those get different keys.
    /// </summary>
    [JsonIgnore]
    public string SourceKey => Kind switch
    {
        WallpaperKind.None => "none",
        WallpaperKind.Solid => $"solid|{R},{G},{B}",
        WallpaperKind.Video => $"video|{Path}|{TrimStart}|{TrimEnd}|{Loop}",
        _ => $"{Kind}|{Path}"
    };

    /// <summary>True when either UV mirror is set.</summary>
    [JsonIgnore]
    public bool IsMirrored => MirrorHorizontal || MirrorVertical;

    // ---- Factories ----

    public static WallpaperContent Solid(byte r, byte g, byte b)
        => new(WallpaperKind.Solid, R: r, G: g, B: b);

    /// <summary>
    /// Fit is not part of SourceKey, so the same picture shown with different fit modes shares a
    /// cache key; fit is applied after the source pixels are read.
    /// </summary>
    public static WallpaperContent Image(string path, FitMode fit)
        => new(WallpaperKind.Image, Path: path, Fit: fit);

    /// <summary>
    /// Only the video factory takes crop, per-monitor crop and trim; the others leave Crop null and
    /// the trim at the full 0 to +infinity range. Both trim bounds go into SourceKey, so the same
    /// file trimmed differently is cached apart.
    /// </summary>
    public static WallpaperContent Video(
        string path, bool loop, bool muted,
        FitMode fit = FitMode.Fill,
        CropRect? crop = null,
        IReadOnlyDictionary<string, CropRect>? cropByMonitor = null,
        double trimStart = 0.0,
        double trimEnd = double.PositiveInfinity) =>
        new(WallpaperKind.Video, Path: path, Fit: fit, Loop: loop, Muted: muted,
            Crop: crop, CropByMonitor: cropByMonitor,
            TrimStart: trimStart, TrimEnd: trimEnd);

    /// <summary>
    /// The URL goes in Path, so SourceKey is "Web|" plus the URL and does not include AllowNetwork
    /// or Muted; two web sources that differ only in those share a key.
    /// </summary>
    public static WallpaperContent Web(string url, bool allowNetwork, bool muted = true) =>
        new(WallpaperKind.Web, Path: url, AllowNetwork: allowNetwork, Muted: muted);
}
