using System.Drawing;

namespace Alvemex.Core.Rendering;

/// <summary>
/// Where a video frame lands on the surface: the normalised part of the source that is
/// shown, the pixel rectangle it is drawn into, and whether that stretches its aspect.
/// </summary>
public readonly record struct VideoPlacement(RectangleF SourceCrop, Rectangle Destination, bool Distorts);
