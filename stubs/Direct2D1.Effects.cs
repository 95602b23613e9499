// Stand-in for the Vortice.Direct2D1 package's built-in effects (namespace Vortice.Direct2D1.Effects),
// which is not served here. It holds only the effects and properties Alvemex calls; each property
// keeps the value it is given.

using System.Numerics;

namespace Vortice.Direct2D1.Effects;

/// <summary>The built-in crop effect.</summary>
public sealed class Crop : ID2D1Effect
{
    public Crop(ID2D1DeviceContext context) : base(0) { }

    /// <summary>The kept region: left, top, right, bottom.</summary>
    public Vector4 Rectangle { get; set; }
}

/// <summary>The built-in scale effect.</summary>
public sealed class Scale : ID2D1Effect
{
    public Scale(ID2D1DeviceContext context) : base(0) { }

    public Vector2 Value { get; set; }

    public Vector2 CenterPoint { get; set; }

    public ScaleInterpolationMode InterpolationMode { get; set; }

    public BorderMode BorderMode { get; set; }
}

/// <summary>The built-in sharpen effect.</summary>
public sealed class Sharpen : ID2D1Effect
{
    public Sharpen(ID2D1DeviceContext context) : base(0) { }

    public float Sharpness { get; set; }

    public float Threshold { get; set; }
}
