namespace Alvemex.Core.Rendering;

/// <summary>
/// One open video decoder as the session shares it between monitors: the player, whether it was
/// last told to play, and the Direct2D frame it is received into when a draw needs one.
/// </summary>
public sealed class VideoSource : IDisposable
{
    public VideoSource(VideoWallpaper video) => Video = video;

    public VideoWallpaper Video { get; }

    /// <summary>What the decoder was last told: play (true) or pause (false).</summary>
    public bool Playing { get; set; }

    /// <summary>Made on the first Direct2D draw and reused by every monitor after that.</summary>
    public VideoFrameSurface? Frame { get; set; }

    public void Dispose()
    {
        // The frame wraps a texture on the same device; it goes before the player.
        Frame?.Dispose();
        Frame = null;
        Video.Dispose();
    }
}
