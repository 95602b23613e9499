namespace Alvemex.Core.Playback;

/// <summary>Which graphics adapter renders the wallpaper.</summary>
public enum GpuPreference
{
    Auto,
    Integrated,
    Discrete,
}
