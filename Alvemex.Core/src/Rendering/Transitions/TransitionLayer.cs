using System.Drawing;
using System.Numerics;

namespace Alvemex.Core.Rendering.Transitions;

/// <summary>
/// One bitmap participating in a transition composite: straight opacity, a source clip in
/// bitmap pixels, and a post transform about the bitmap's own top-left.
/// </summary>
/// <remarks>
/// Platform-free on purpose so the transition programs can be tested without Direct2D.
/// </remarks>
public readonly record struct TransitionLayer(float Opacity, RectangleF Clip, Matrix3x2 Transform)
{
    public static TransitionLayer Whole(int width, int height) =>
        new(1, new RectangleF(0, 0, width, height), Matrix3x2.Identity);

    /// <summary>
    /// Zero opacity with the full clip, so the layer draws nothing while keeping its geometry.
    /// </summary>
    public static TransitionLayer Hidden(int width, int height) =>
        new(0, new RectangleF(0, 0, width, height), Matrix3x2.Identity);
}
