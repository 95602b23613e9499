using System.Globalization;

namespace Alvemex.Core.Rendering;

/// <summary>
/// Whether a source has enough pixels for a screen, in words the log and the app can show.
/// </summary>
public static class ResolutionAdvice
{
    /// <summary>
    /// A sentence when the source has to be scaled up to cover the screen, or null when it covers
    /// the screen at native size (or either size is unknown). The tighter axis decides, as it does
    /// for a fill: a 1920x1080 source on a 2560x1600 screen is scaled up by 1.48.
    /// </summary>
    public static string? Describe(int srcWidth, int srcHeight, int dstWidth, int dstHeight, string device)
    {
        if (srcWidth <= 0 || srcHeight <= 0 || dstWidth <= 0 || dstHeight <= 0) return null;
        double factor = Math.Max((double)dstWidth / srcWidth, (double)dstHeight / srcHeight);
        if (factor <= 1.0) return null;
        return string.Create(CultureInfo.InvariantCulture,
            $"{device}: the source is {srcWidth}x{srcHeight} and the screen {dstWidth}x{dstHeight}, so it is scaled up {factor:0.##}x and may look soft");
    }
}
