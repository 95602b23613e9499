namespace Alvemex.Core.Rendering;

/// <summary>
/// One graphics adapter as DXGI names it: its description, its locally unique id (the key other
/// measurements, such as per-adapter GPU use, are reported under) and whether it is a software
/// rasteriser rather than hardware.
/// </summary>
public readonly record struct AdapterInfo(string Name, long Luid, bool IsSoftware)
{
    public override string ToString() =>
        $"{(string.IsNullOrEmpty(Name) ? "no adapter" : Name)} (LUID 0x{Luid:X}{(IsSoftware ? ", software" : "")})";
}
