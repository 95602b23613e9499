namespace Alvemex.Core.Rendering;

/// <summary>
/// How a picture of one shape is placed on a screen of another. The settings and detail combo
/// boxes cast their index to this, so their items follow this order.
/// </summary>
public enum FitMode
{
    /// <summary>Covers the screen, cropping what sticks out.</summary>
    Fill,
    /// <summary>Shows all of it, with bars where the shapes differ.</summary>
    Fit,
    /// <summary>Covers the screen by distorting the picture.</summary>
    Stretch,
    /// <summary>Native size, centred.</summary>
    Center,
}
