namespace Alvemex.Core.Library;

/// <summary>
/// Turns a library entry into what the renderer plays, so the host's play, playlist, restore and
/// screensaver paths all put an item up the same way.
/// </summary>
public static class LibraryCommands
{
    /// <summary>The model the app builds upscaled copies with.</summary>
    private const string UpscaleModel = Upscale.DefaultModel;

    /// <summary><c>%LocalAppData%\Alvemex</c>, under which the ping-pong and upscale caches live.</summary>
    private static string CacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alvemex");

    /// <summary>
    /// The content an item plays as, with its fit, crop, trim, mirror, transition, enhance and
    /// network settings; the built ping-pong or upscaled copy stands in for the file when it is on
    /// and still valid. Null when the item's file is gone or its kind is nothing the renderer plays.
    /// </summary>
    public static WallpaperContent? ContentFor(WallpaperLibrary library, LibraryItem item)
    {
        var path = library.PathOf(item);
        if (!File.Exists(path)) return null;

        WallpaperContent content;
        switch (item.Kind)
        {
            case WallpaperKind.Image:
                var scale = Upscale.BuiltScale(item.Kind, item.UpscaleEnabled,
                    s => Upscaler.FindUsable(CacheRoot, path, item.Sha256, UpscaleModel, s) is not null);
                content = WallpaperContent.Image(
                    scale is { } s ? Upscale.CachePath(CacheRoot, item.Sha256, UpscaleModel, s) : path, item.Fit);
                break;
            case WallpaperKind.Video:
                var trimStart = item.TrimStart ?? 0;
                var trimEnd = item.TrimEnd ?? double.PositiveInfinity;
                // The bounced copy is built from the trimmed cut, so it plays whole.
                var bounced = item.PingPongEnabled
                    ? PingPongBuilder.FindUsable(CacheRoot, path, item.Sha256, trimStart, trimEnd)
                    : null;
                content = bounced is not null
                    ? WallpaperContent.Video(bounced, loop: true, muted: true, item.Fit, item.Crop, item.CropByMonitor)
                    : WallpaperContent.Video(path, loop: true, muted: true, item.Fit, item.Crop, item.CropByMonitor,
                        trimStart, trimEnd);
                break;
            case WallpaperKind.Web:
                content = WallpaperContent.Web(new Uri(Path.GetFullPath(path)).AbsoluteUri, item.AllowNetwork);
                break;
            default:
                return null;
        }

        return content with
        {
            MirrorHorizontal = item.MirrorHorizontal,
            MirrorVertical = item.MirrorVertical,
            TransitionId = item.TransitionId,
            EnhanceOverride = item.Enhance,
        };
    }
}
