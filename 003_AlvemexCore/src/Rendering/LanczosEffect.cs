using Vortice.Direct2D1;

namespace Alvemex.Core.Rendering;

/// <summary>
/// The custom Direct2D effect the enhancer asks for when the user picks Lanczos: property 0 is
/// the scale and property 1 the centre, both Vector2, as for the built-in Scale effect.
///
/// A custom effect is a registered class id with a pixel shader behind it. This build carries no
/// compiled Lanczos shader to register, so <see cref="Register"/> refuses: the enhancer records
/// why in <see cref="EnhanceChain.LanczosProblem"/>, never asks again, and scales with the
/// built-in Scale effect at high-quality cubic instead.
/// </summary>
public static class LanczosEffect
{
    /// <summary>The effect's class id, the one <see cref="ID2D1DeviceContext.CreateEffect"/> is asked for.</summary>
    public static readonly Guid EffectId = new("6C3B6A52-2F1E-4D7B-9A57-0E5C2D8B41F3");

    /// <summary>Registers the effect class on the factory; throws when it cannot.</summary>
    public static void Register(ID2D1Factory1 factory)
        => throw new NotSupportedException("no Lanczos shader is built into this version; high-quality cubic is used instead");
}
