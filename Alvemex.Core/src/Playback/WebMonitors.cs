namespace Alvemex.Core.Playback;

/// <summary>Which screens a web wallpaper runs on.</summary>
public enum WebMonitors
{
    All,
    Primary,
}
