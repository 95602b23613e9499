namespace Alvemex.Core.Desktop;

public readonly record struct MonitorInfo(
    string DeviceName,
    int X, int Y, int Width, int Height,
    bool IsPrimary,
    uint Dpi,
    int Number = 0)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>Scale percentage Windows would show in Display settings (96 DPI = 100%).</summary>
    public double ScalePercent => Dpi / 96.0 * 100.0;

    /// <summary>
    /// A square monitor counts as landscape.
    /// </summary>
    public bool IsPortrait => Height > Width;

    /// <summary>Stable identity for a monitor. The connector name alone is not unique, since a
    /// panel, nested display or virtual display can reuse or keep one across reconfigurations;
    /// the pixel size separates those, so a wallpaper bound here keeps following the physical
    /// monitor it was chosen for. A monitor that changes size or orientation keeps its
    /// wallpaper, which is the tolerated limitation.</summary>
    public string StableId => $"{DeviceName}|{Width}x{Height}";

    /// <summary>
    /// Scale is rounded to a whole percent, so 125.0 shows as "125%".
    /// </summary>
    public override string ToString() =>
        $"{DeviceName} {Width}x{Height} at ({X},{Y}) {(IsPortrait ? "portrait" : "landscape")} {ScalePercent:F0}%{(IsPrimary ? " primary" : "")}";
}
