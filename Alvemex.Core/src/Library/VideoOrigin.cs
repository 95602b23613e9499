namespace Alvemex.Core.Library;

/// <summary>Where a video link points.</summary>
public enum VideoOrigin
{
    Unsupported,
    YouTube,
}
