using Alvemex.Core.Rendering;

namespace Alvemex.Core;

/// <summary>
/// What one monitor is playing: the content it was given and the decoders that draw it. Several
/// monitors can hold the same decoder; the pools own the decoders, and the keys here are what is
/// handed back to them.
/// </summary>
public sealed class MonitorPlayer
{
    /// <summary>The content this monitor was given.</summary>
    public WallpaperContent Content { get; set; } = WallpaperContent.None;

    /// <summary>The video decoder, shared with every monitor that shows the same source.</summary>
    public VideoSource? Video { get; set; }

    /// <summary>The video pool key this monitor acquired, or null when it holds none.</summary>
    public string? VideoKey { get; set; }

    /// <summary>The animated-image decoder, shared like <see cref="Video"/>.</summary>
    public AnimatedSource? Animated { get; set; }

    /// <summary>The animated pool key this monitor acquired, or null when it holds none.</summary>
    public string? AnimatedKey { get; set; }

    /// <summary>How the animation's frames are placed on this monitor.</summary>
    public FitMode AnimatedFit { get; set; } = FitMode.Fill;

    /// <summary>The video source this monitor plans frames for; empty when it holds none.</summary>
    public string VideoSourceKey => VideoKey ?? "";

    /// <summary>The animated source this monitor plans frames for; empty when it holds none.</summary>
    public string AnimatedSourceKey => AnimatedKey ?? "";

    /// <summary>Whether this monitor holds a video or animated decoder.</summary>
    public bool HasDecoder => Video is not null || Animated is not null;
}
