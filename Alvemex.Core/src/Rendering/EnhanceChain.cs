using System.Runtime.CompilerServices;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.Mathematics;

namespace Alvemex.Core.Rendering;

/// <summary>
/// The chain that scales one image into a rectangle -- crop, scale, sharpen, then draw --
/// as Direct2D effects onto a device context.
///
/// Owns its effects: they are made on first use and released when a draw fails or the
/// chain is disposed.
/// </summary>
public sealed class EnhanceChain : IDisposable
{
    private readonly ID2D1DeviceContext _d2d;
    private readonly ID2D1Factory1? _factory;

    private Crop? _crop;
    private Scale? _scale;
    private Sharpen? _sharpen;
    // The Lanczos effect. Made on demand, so a broken one is given up on its own and the
    // chain draws on with the built-in scale.
    private ID2D1Effect? _lanczos;
    /// <summary>
    /// null means registration was not tried yet, true means it is registered, false means Lanczos
    /// is given up for this chain.
    /// </summary>
    private bool? _lanczosUsable;

    public EnhanceChain(ID2D1DeviceContext d2d, ID2D1Factory1? factory = null)
    {
        _d2d = d2d;
        _factory = factory;
    }

    /// The one way the Lanczos effect is asked for: registered once on the factory, then
    /// made on the device context. A failure is recorded in <see cref="LanczosProblem"/>
    /// and the effect is not asked for again.
    private ID2D1Effect? Lanczos()
    {
        if (_lanczos is not null)
            return _lanczos;
        if (_lanczosUsable == false)
            return null;

        try
        {
            if (_factory is null)
                throw new InvalidOperationException("no Direct2D factory to register on");
            // Registration happens only on the first attempt. Later calls only create the effect
            // on the device context.
            if (_lanczosUsable is null)
            {
                LanczosEffect.Register(_factory);
                _lanczosUsable = true;
            }
            var raw = _d2d.CreateEffect(LanczosEffect.EffectId);
            if (raw == IntPtr.Zero)
                throw new InvalidOperationException("Direct2D returned no effect");
            _lanczos = new ID2D1Effect(raw);
            LanczosProblem = null;
            return _lanczos;
        }
        catch (Exception ex)
        {
            LanczosProblem = ex.GetType().Name + ": " + ex.Message;
            _lanczosUsable = false;
            return null;
        }
    }

    public string? LastError { get; private set; }

    /// Why the Lanczos effect could not be used: a register or a make that threw, or settings
    /// that did not reach it. Null once it works.
    public string? LanczosProblem { get; private set; }

    public bool IsAvailable { get; private set; } = true;

    /// <summary>
    /// Draws the source rectangle of the bitmap into the destination rectangle with the
    /// enhancement. Returns false when there is nothing to enhance or the chain could not
    /// draw, so the caller draws plainly.
    /// </summary>
    public unsafe bool Draw(ID2D1Bitmap bitmap, System.Drawing.RectangleF? source, System.Drawing.Rectangle destination, Enhance enhance)
    {
        // Once a draw has failed, IsAvailable stays false and every later draw returns false.
        if (!IsAvailable || enhance.IsIdentity)
            return false;
        if (destination.Width <= 0 || destination.Height <= 0)
            return false;

        try
        {
            var pixels = bitmap.PixelSize;
            // No source rectangle means the whole bitmap.
            var src = source ?? new System.Drawing.RectangleF(0, 0, pixels.Width, pixels.Height);
            if (src.Width <= 0 || src.Height <= 0)
                return false;

            // Each stage below replaces current with its output, so any stage can be skipped.
            ID2D1Image current = bitmap;

            // Crop only when the source is a part of the bitmap.
            if (src.X > 0 || src.Y > 0 || src.Width < pixels.Width || src.Height < pixels.Height)
            {
                // Effects are made once and reused across draws, with only their inputs and
                // properties set again.
                _crop ??= new Crop(_d2d);
                _crop.SetInput(0, current, true);
                _crop.Rectangle = new System.Numerics.Vector4(
                    src.Left, src.Top, src.Right, src.Bottom);
                current = _crop.Output;
            }

            var factor = Enhance.ScaleFactorFor(src.Width, src.Height, destination.Width, destination.Height);
            // A factor of exactly 1 on both axes skips scaling entirely.
            if (factor.X != 1f || factor.Y != 1f)
            {
                var lanczos = enhance.Resampler == Resampler.Lanczos ? Lanczos() : null;
                if (lanczos is not null)
                {
                    lanczos.SetInput(0, current, true);
                    // Property 0 is the scale, property 1 the centre.
                    lanczos.SetValue(0u, factor);
                    var center = new System.Numerics.Vector2(src.X, src.Y);
                    lanczos.SetValue(1u, center);

                    // Read both back: an effect that did not take its settings is given up for good.
                    var size = (uint)sizeof(System.Numerics.Vector2);
                    System.Numerics.Vector2 readScale = default, readCenter = default;
                    lanczos.GetValue(0u, PropertyType.Vector2, &readScale, size);
                    lanczos.GetValue(1u, PropertyType.Vector2, &readCenter, size);
                    const float eps = 0.001f;
                    if (Math.Abs(readScale.X - factor.X) > eps
                        || Math.Abs(readScale.Y - factor.Y) > eps
                        || Math.Abs(readCenter.X - center.X) > eps
                        || Math.Abs(readCenter.Y - center.Y) > eps)
                    {
                        LanczosProblem =
                            $"the settings did not reach the effect: set scale {factor.X:F3}x{factor.Y:F3} about {center.X:F1},{center.Y:F1}; it has {readScale.X:F3}x{readScale.Y:F3} about {readCenter.X:F1},{readCenter.Y:F1}";
                        _lanczosUsable = false;
                        _lanczos?.Dispose();
                        _lanczos = null;
                        // When the settings do not stick, this draw falls through to the
                        // built-in Scale below, and later draws use it because _lanczosUsable is
                        // false.
                        lanczos = null;
                    }
                    else
                        current = lanczos.Output;
                }
                if (lanczos is null)
                {
                    _scale ??= new Scale(_d2d);
                    _scale.SetInput(0, current, true);
                    _scale.Value = factor;
                    // Scaling about the source's top-left corner keeps that corner where it is,
                    // which the offset given to DrawImage relies on.
                    _scale.CenterPoint = new System.Numerics.Vector2(src.X, src.Y);
                    _scale.InterpolationMode = enhance.ScaleModeFor(
                        (int)src.Width, (int)src.Height, destination.Width, destination.Height);
                    _scale.BorderMode = BorderMode.Hard;
                    current = _scale.Output;
                }
            }

            if (enhance.Sharpness > 0)
            {
                _sharpen ??= new Sharpen(_d2d);
                _sharpen.SetInput(0, current, true);
                _sharpen.Sharpness = enhance.D2DSharpness;
                _sharpen.Threshold = enhance.D2DThreshold;
                current = _sharpen.Output;
            }

            // The image still sits at the source's origin after crop and scale. Subtracting src
            // moves that corner onto the destination's corner.
            _d2d.DrawImage(
                current,
                new System.Numerics.Vector2(destination.X - src.X, destination.Y - src.Y),
                InterpolationMode.Linear,
                CompositeMode.SourceOver);
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = $"{ex.GetType().Name}: {ex.Message}";
            // A single failure turns the chain off for good and frees its effects, so the caller
            // draws plainly from then on.
            IsAvailable = false;
            Release();
            return false;
        }
    }

    private void Release()
    {
        _sharpen?.Dispose();
        _sharpen = null;
        _scale?.Dispose();
        _scale = null;
        _crop?.Dispose();
        _crop = null;
        _lanczos?.Dispose();
        _lanczos = null;
    }

    public void Dispose() => Release();
}
