namespace Alvemex.Core.Playback;

/// <summary>How a screen's wallpaper plays. Reduced runs at a lower rate.</summary>
public enum PlaybackMode
{
    Running,
    Reduced,
    Paused,
    Stopped,
}
