using System.Text.Json.Serialization;

namespace Alvemex.Core.Rendering;

/// <summary>
/// A sub-rectangle of the source image in 0..1 coordinates — which part of the image the
/// user wants to keep.
///
/// Normalised rather than in pixels so the same selection survives any decode size and the
/// monitor's own DPI scale unchanged — the renderer maps it onto whatever raster it was handed.
/// </summary>
public readonly record struct CropRect(float X, float Y, float Width, float Height)
{
    /// <summary>
    /// Derived edges are ignored by JSON so only X, Y, Width and Height are stored.
    /// </summary>
    [JsonIgnore]
    public float Right => X + Width;
    [JsonIgnore]
    public float Bottom => Y + Height;

    /// <summary>
    /// True when the selection covers the whole frame, which is what "no crop" means.
    /// </summary>
    [JsonIgnore]
    public bool IsWholeFrame => X <= 0.0001f && Y <= 0.0001f && Width >= 0.9999f && Height >= 0.9999f;

    /// <summary>
    /// Clamps into the image and widens empty selections (degenerate strokes) to the full
    /// extent rather than storing something the renderer would have to special-case.
    /// </summary>
    public CropRect Sanitised()
    {
        // NaN or infinite origins fall back to 0 and sizes to 1, so bad stored data becomes the
        // whole frame.
        var x = float.IsFinite(X) ? Math.Clamp(X, 0f, 1f) : 0f;
        var y = float.IsFinite(Y) ? Math.Clamp(Y, 0f, 1f) : 0f;
        var w = float.IsFinite(Width) ? Math.Clamp(Width, 0f, 1f) : 1f;
        var h = float.IsFinite(Height) ? Math.Clamp(Height, 0f, 1f) : 1f;
        // Anything under 1% of the image counts as an empty stroke and widens to full extent.
        if (w < 0.01f) w = 1f;
        if (h < 0.01f) h = 1f;
        // The box is shifted back inside rather than shrunk; example: x 0.8, w 0.5 gives x 0.5.
        if (x + w > 1f) x = 1f - w;
        if (y + h > 1f) y = 1f - h;
        // Max is needed when a widened size pushes 1 - w below zero through float rounding.
        return new CropRect(Math.Max(0f, x), Math.Max(0f, y), w, h);
    }

    /// <summary>No crop: the whole source frame.</summary>
    public static readonly CropRect WholeFrame = new(0f, 0f, 1f, 1f);
}
