namespace Alvemex.Core.Rendering;

/// <summary>How small frames are brought up to the monitor's size; see <see cref="Enhance"/>.</summary>
public enum Resampler
{
    Default,
    Cubic,
    HighQualityCubic,
    Lanczos,
}
