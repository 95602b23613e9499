using System.Numerics;

namespace Alvemex.Core.Rendering;

/// <summary>
/// The transforms that reflect a visual of a given size within its own bounds, so a mirrored
/// picture still covers the same pixels.
/// </summary>
public static class MirrorTransform
{
    /// <summary>
    /// A reflection about the visual's centre line(s): horizontal maps x to width - x, vertical
    /// maps y to height - y. Neither flag gives the identity.
    /// </summary>
    public static Matrix3x2 For(bool horizontal, bool vertical, int width, int height)
    {
        if (!horizontal && !vertical) return Matrix3x2.Identity;
        return Matrix3x2.CreateScale(horizontal ? -1f : 1f, vertical ? -1f : 1f,
            new Vector2(width / 2f, height / 2f));
    }

    /// <summary>
    /// The mirror first, in the picture's own space, then the layer's transform on screen, so a
    /// slide moves the mirrored picture rather than mirroring the slide.
    /// </summary>
    public static Matrix3x2 Compose(Matrix3x2 mirror, Matrix3x2 layer) => mirror * layer;
}
