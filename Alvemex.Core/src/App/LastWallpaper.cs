using Alvemex.Core.Rendering;

namespace Alvemex.Core.App;

/// <summary>
/// What was put on the desktop last time, for every kind of wallpaper.
/// </summary>
/// <remarks>
/// The path is enough to restore it; everything else is a setting travelling with it.
/// </remarks>
public sealed record LastWallpaper(
    WallpaperKind Kind,
    string Path,
    FitMode Fit = FitMode.Fill,
    bool Muted = true,
    bool MirrorHorizontal = false,
    bool MirrorVertical = false,
    string? TransitionId = null,
    double Volume = 1.0,
    string? ItemId = null);
