using System.Collections.Concurrent;
using System.Drawing.Imaging;

namespace Alvemex.Core.Rendering;

/// <summary>
/// The wallpaper's look: how much it is dimmed and how much colour it keeps. Everything is
/// plain math with no window handle, so it can be unit-tested directly.
/// </summary>
public static class Appearance
{
    // ITU-R BT.709 luma weights — the greys feel "natural" rather than GDI's cheap desaturate.
    private const double Lr = 0.2126, Lg = 0.7152, Lb = 0.0722;

    /// <summary>
    /// The colour matrix GDI+ applies to a wallpaper to dim it and/or take its colour off.
    ///
    /// <paramref name="saturation"/> is a lerp between the image and its BT.709 grey: at 1 it is
    /// the identity, at 0 the image is greyscale. <paramref name="dim"/> then scales the colour
    /// columns (at most 95 % darker); alpha is left untouched.
    ///
    /// Folding both into one matrix keeps this to a single <c>DrawImage</c>.
    /// </summary>
    public static float[,] ColorMatrix(double dim, double saturation)
    {
        // Out-of-range inputs are clamped, so 2 behaves as 1 and -1 as 0.
        var s = Math.Clamp(saturation, 0, 1);
        // b runs from 1 (no dim) down to 0.05; dim 0.5 gives half brightness.
        var b = 1 - Math.Clamp(dim, 0, 0.95);
        return new[,]
        {
            { (float)((Lr + (1 - Lr) * s) * b), (float)((Lr - Lr * s) * b),       (float)((Lr - Lr * s) * b),       0f },
            { (float)((Lg - Lg * s) * b),       (float)((Lg + (1 - Lg) * s) * b), (float)((Lg - Lg * s) * b),       0f },
            { (float)((Lb - Lb * s) * b),       (float)((Lb - Lb * s) * b),       (float)((Lb + (1 - Lb) * s) * b), 0f },
            { 0f,                               0f,                               0f,                               1f },
            { 0f,                               0f,                               0f,                               0f }
        };
    }

    /// <summary>
    /// What a pixel becomes under <paramref name="m"/>, computed from the same matrix rather than from
    /// the two terms above — so tests check the actual transform and it can never drift from it.
    /// </summary>
    public static (double R, double G, double B) Apply(float[,] m, double r, double g, double b)
    {
        // GDI+ reads rows as input channels, so output red sums down column 0; row 4 is the
        // constant offset.
        var outR = r * m[0, 0] + g * m[1, 0] + b * m[2, 0] + m[4, 0];
        var outG = r * m[0, 1] + g * m[1, 1] + b * m[2, 1] + m[4, 1];
        var outB = r * m[0, 2] + g * m[1, 2] + b * m[2, 2] + m[4, 2];
        // Clamping to 0..1 matches what a displayed pixel can hold.
        return (Math.Clamp(outR, 0, 1), Math.Clamp(outG, 0, 1), Math.Clamp(outB, 0, 1));
    }

    /// <summary>
    /// No clamping here; dim below 0 or saturation above 1 also count as identity.
    /// </summary>
    public static bool IsIdentity(double dim, double saturation) => dim <= 0 && saturation >= 1;
}
