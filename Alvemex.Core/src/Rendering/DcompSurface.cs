using System.Drawing;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.DirectComposition;
using Vortice.Mathematics;
using DCommon = Vortice.DCommon;
using Numerics = System.Numerics;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering.Transitions;

namespace Alvemex.Core.Rendering;

/// <summary>
/// One monitor's picture plane, backed by a IDXGISwapChain1 created for
/// composition (DirectComposition) with SwapEffect.FlipSequential. Presenting
/// the swap chain and committing the composition tree is what puts a frame
/// on the monitor.
/// </summary>
public sealed class DcompSurface : IDisposable
{
    private readonly GraphicsDevice _gd;
    private IDXGISwapChain1? _swapChain;
    private IDCompositionTarget? _target;
    private IDCompositionVisual2? _root;
    private IDCompositionVisual2? _visual;

    // Transition: a second swap chain and visual directly above the primary.
    private IDXGISwapChain1? _incomingSwapChain;
    private IDCompositionVisual2? _incomingVisual;
    // Opacity lives on IDCompositionVisual3, fetched from each visual by
    // QueryInterface. Null where it is unavailable -- the cross-fade then
    // degrades to a hard cut.
    private IDCompositionVisual3? _visual3;
    private IDCompositionVisual3? _incomingVisual3;

    /// <summary>
    /// Black backstop, always behind the primary visual: a 4x4 swap chain
    /// cleared to black once and scaled to cover the whole monitor.
    /// </summary>
    private IDXGISwapChain1? _backdropChain;
    private IDCompositionVisual2? _backdropVisual;

    private IDCompositionColorMatrixEffect? _effect;
    private readonly List<IDCompositionVisual2> _overlays = new();

    // Staging ring for luminance sampling. Two slots means the CPU maps the
    // texture the GPU finished a frame ago while the GPU writes the other, so
    // a read never blocks on the current frame's copy.
    private ID3D11Texture2D?[] _staging = new ID3D11Texture2D?[2];
    private int _stagingIndex;
    /// <summary>Whether the slot the next Map reads from holds real data yet. Absent until the ring has wrapped once.</summary>
    private bool _stagingPrimed;
    /// <summary>
    /// The tile edge in pixels. The staging texture is five tiles wide and one tile high.
    /// </summary>
    const int Tile = 32;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsInitialized { get; private set; }

    /// <summary>Horizontal and vertical mirror. Applied per visual (main, incoming, overlays),
    /// so every layer agrees.</summary>
    private bool _mirrorH, _mirrorV;
    public bool IsMirrored => _mirrorH || _mirrorV;

    public string? LastError { get; private set; }

    public DcompSurface(GraphicsDevice graphicsDevice) => _gd = graphicsDevice;

    /// <summary>
    /// Attaches the surface to an HWND.
    /// </summary>
    public unsafe bool Initialize(IntPtr hwnd, int width, int height)
    {
        if (!_gd.IsValid)
        {
            LastError = "graphics device not initialised";
            return false;
        }

        if (hwnd == IntPtr.Zero)
        {
            LastError = "hwnd is null";
            return false;
        }

        if (width <= 0 || height <= 0)
        {
            LastError = $"bad size {width}x{height}";
            return false;
        }

        try
        {
            // The size is set before any creation, because Describe and MakeBackdrop read Width
            // and Height.
            Width = width;
            Height = height;

            var desc = Describe(width, height);

            _swapChain = _gd.Factory.CreateSwapChainForComposition(_gd.Device, desc);

            _gd.Composition.CreateTargetForHwnd(hwnd, true, out _target);

            // A root with empty content holding the primary visual.
            _root = _gd.Composition.CreateVisual();
            _visual = _gd.Composition.CreateVisual();
            _visual.SetContent(_swapChain);
            // Flags set before initialisation reach the primary as they reach overlays and incoming.
            ApplyMirror(_visual);
            // QueryInterfaceOrNull: a failed QI leaves the opacity handle null rather than throwing.
            _visual3 = _visual.QueryInterfaceOrNull<IDCompositionVisual3>();
            _root.AddVisual(_visual, false, null);

            // Below the primary visual, so it never covers it.
            _backdropVisual = MakeBackdrop();
            // Initialisation still succeeds without a backdrop; only LastError records that it was
            // unavailable.
            if (_backdropVisual is not null)
            {
                // insertAbove false with the primary as reference places the backdrop directly
                // beneath it. Anything transparent in the primary then shows black.
                _root.AddVisual(_backdropVisual, false, _visual);
            }

            _target.SetRoot(_root);

            _gd.Commit();
            IsInitialized = true;
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            // On failure, anything created before the throw stays in its field and IsInitialized
            // stays false.
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private SwapChainDescription1 Describe(int width, int height) => new()
    {
        Width = (uint)width,
        Height = (uint)height,
        Format = Format.B8G8R8A8_UNorm,
        Stereo = false,
        SampleDescription = new SampleDescription(1, 0),
        BufferUsage = Usage.RenderTargetOutput,
        BufferCount = 2,
        Scaling = Scaling.Stretch,
        SwapEffect = SwapEffect.FlipSequential,
        AlphaMode = AlphaMode.Premultiplied,
    };

    private IDCompositionVisual2? MakeBackdrop()
    {
        try
        {
            _backdropChain = _gd.Factory.CreateSwapChainForComposition(_gd.Device, Describe(4, 4));
            using (var buffer = _backdropChain.GetBuffer<ID3D11Texture2D>(0))
            {
                var rtv = _gd.Device.CreateRenderTargetView(buffer);
                try
                {
                    // The view is bound only long enough to clear it once; the backdrop is never
                    // drawn again.
                    _gd.Context.OMSetRenderTargets(rtv);
                    _gd.Context.ClearRenderTargetView(rtv, new Color4(0, 0, 0, 1));
                }
                finally
                {
                    rtv?.Dispose();
                }
            }
            // A single present shows the black content, and the backdrop chain is not presented
            // after this.
            _backdropChain.Present(0);

            var visual = _gd.Composition.CreateVisual();
            visual.SetContent(_backdropChain);
            // The 4x4 backdrop chain is scaled by a quarter of the size to cover the monitor, e.g.
            // 1920x1080 gives scale 480 x 270. The scale is fixed here and uses the size given at
            // initialisation.
            visual.SetTransform(Numerics.Matrix3x2.CreateScale(Width / 4f, Height / 4f));
            return visual;
        }
        catch (Exception ex)
        {
            LastError = "backdrop unavailable: " + ex.Message;
            return null;
        }
    }

    private IDXGISwapChain1? Chain(bool toIncoming) => toIncoming ? _incomingSwapChain : _swapChain;

    /// <summary>Clears to a solid colour and presents.</summary>
    public bool PresentSolid(float r, float g, float b, float a = 1f, bool toIncoming = false)
    {
        if (!IsInitialized || Chain(toIncoming) is null)
        {
            return false;
        }

        try
        {
            using var buffer = Chain(toIncoming)!.GetBuffer<ID3D11Texture2D>(0);
            var rtv = _gd.Device.CreateRenderTargetView(buffer);
            try
            {
                _gd.Context.OMSetRenderTargets(rtv);
                _gd.Context.ClearRenderTargetView(rtv, new Color4(r, g, b, a));
                return Present(toIncoming);
            }
            finally
            {
                rtv?.Dispose();
            }
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Uploads a pixel buffer and presents it. BGRA, premultiplied, top-left
    /// origin, at least width*4 per row (stride may be larger).
    /// The pixels become the initial data of an immutable texture, which is
    /// then GPU-copied into the back buffer.
    /// </summary>
    public unsafe bool PresentBgra(ReadOnlySpan<byte> pixels, int stride, bool toIncoming = false)
    {
        if (!IsInitialized || Chain(toIncoming) is null)
        {
            return false;
        }

        // Rows shorter than Width*4 bytes cannot hold one BGRA pixel per column.
        if (stride < Width * 4)
        {
            LastError = $"stride {stride} too small for width {Width}";
            return false;
        }

        // Example: a 1920x1080 frame with a stride of 7680 needs at least 8,294,400 bytes.
        if (pixels.Length < stride * Height)
        {
            LastError = "pixel buffer too small";
            return false;
        }

        try
        {
            // A one-shot texture sized to the frame, then GPU-copied
            // into the back buffer.
            var desc = new Texture2DDescription
            {
                Width = (uint)Width,
                Height = (uint)Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource,
            };

            fixed (byte* ptr = pixels)
            {
                // The row pitch passed is the caller's stride, so padded source rows are read
                // correctly.
                var data = new SubresourceData((IntPtr)ptr, (uint)stride);
                using ID3D11Texture2D source = _gd.Device.CreateTexture2D(desc, new[] { data });

                using ID3D11Texture2D target = Chain(toIncoming)!.GetBuffer<ID3D11Texture2D>(0);
                // CopyResource needs matching size and format. The texture uses Width, Height and
                // B8G8R8A8 just as Describe does for the chain.
                _gd.Context.CopyResource(target, source);
            }

            return Present(toIncoming);
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Draws a bitmap onto the swap chain's back buffer with Direct2D, into the
    /// destination rectangle, through the enhancement chain when one is requested
    /// and available, then presents.
    /// </summary>
    public bool PresentImage(ID2D1Bitmap bitmap, Rectangle destination, Color4 background,
        InterpolationMode interpolation = InterpolationMode.Cubic, bool sampleLuminance = false,
        bool toIncoming = false, RectangleF? source = null, Enhance enhance = default)
    {
        if (!IsInitialized || Chain(toIncoming) is null)
        {
            return false;
        }

        var dc = _gd.D2D;
        if (dc is null)
        {
            LastError = "Direct2D not available";
            return false;
        }

        try
        {
            using var surface = Chain(toIncoming)!.GetBuffer<IDXGISurface>(0);
            var properties = new BitmapProperties1(
                new DCommon.PixelFormat(Format.B8G8R8A8_UNorm, DCommon.AlphaMode.Premultiplied),
                dpiX: 96f,
                dpiY: 96f,
                bitmapOptions: BitmapOptions.Target | BitmapOptions.CannotDraw);

            using var target = dc.CreateBitmapFromDxgiSurface(surface, properties);

            dc.Target = target;
            try
            {
                dc.BeginDraw();
                dc.Clear(background);

                // A declined or unavailable enhancement is not an error: the
                // plain draw below is used instead.
                if (!enhance.IsIdentity &&
                    _gd.Enhancer is { IsAvailable: true } chain &&
                    chain.Draw(bitmap, source, destination, enhance))
                {
                    // Drawn by the enhancement chain.
                }
                else
                {
                    var rawDest = new RawRectF(destination.Left, destination.Top,
                        destination.Right, destination.Bottom);
                    RawRectF? rawSrc = source.HasValue ? new RawRectF(source.Value.Left, source.Value.Top,
                        source.Value.Right, source.Value.Bottom) : null;

                    dc.DrawBitmap(bitmap, rawDest, 1f, interpolation, rawSrc, null);
                }
                var result = dc.EndDraw();
                // EndDraw reports Direct2D failures as a result rather than an exception, so they
                // are checked here.
                if (result.Failure)
                {
                    // Not presented, so the previous frame stays on screen.
                    LastError = $"Direct2D EndDraw failed: {result}";
                    return false;
                }
            }
            finally
            {
                // The target is reset in finally so the device context holds no reference to the
                // back buffer when it is presented or fails.
                dc.Target = null;
            }

            // The sample is taken before Present, while the buffer still holds the frame that was
            // just drawn.
            if (sampleLuminance)
            {
                // The luminance sample is taken from the drawn back buffer itself.
                using ID3D11Texture2D backBuffer = Chain(toIncoming)!.GetBuffer<ID3D11Texture2D>(0);
                SampleTiles(backBuffer);
            }

            return Present(toIncoming);
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Dims and desaturates the whole monitor through a colour-matrix effect on
    /// the root visual, so it applies to every visual beneath it: main, backdrop,
    /// transition, overlays. Identity values clear it. Returns false when
    /// composition effects are unavailable: the wallpaper then stays unmodified.
    /// </summary>
    public bool SetAppearance(double dim, double saturation)
    {
        if (!IsInitialized || _root is null)
        {
            return false;
        }

        try
        {
            if (Appearance.IsIdentity(dim, saturation))
            {
                // Clearing needs no effect factory, so identity values succeed even when
                // composition effects are unavailable.
                _root.SetEffect(null);
                _effect?.Dispose();
                _effect = null;
                _gd.Commit();
                return true;
            }

            if (_gd.Effects is null)
            {
                LastError = "composition effects unavailable";
                return false;
            }

            float[,] m = Appearance.ColorMatrix(dim, saturation);
            var matrix = new Matrix5x4(
                m[0, 0], m[0, 1], m[0, 2], m[0, 3],
                m[1, 0], m[1, 1], m[1, 2], m[1, 3],
                m[2, 0], m[2, 1], m[2, 2], m[2, 3],
                m[3, 0], m[3, 1], m[3, 2], m[3, 3],
                m[4, 0], m[4, 1], m[4, 2], m[4, 3]);

            var effect = _gd.Effects.CreateColorMatrixEffect();
            effect.SetMatrix(ref matrix);
            // The new effect is attached before the old one is disposed, so the root never
            // references a released effect.
            _root.SetEffect(effect);
            _effect?.Dispose();
            _effect = effect;
            _gd.Commit();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Adds an empty visual above the primary and above every earlier overlay,
    /// mirrored like the primary. The caller sets its content. Null when the
    /// surface is not ready or the visual could not be created.
    /// </summary>
    public IDCompositionVisual2? AcquireOverlayVisual()
    {
        if (!IsInitialized || _root is null || _visual is null)
        {
            return null;
        }

        try
        {
            var overlay = _gd.Composition.CreateVisual();
            var reference = _overlays.Count > 0 ? _overlays[_overlays.Count - 1] : _visual;
            // insertAbove true with the last overlay as reference stacks each new overlay on top
            // of all earlier ones. The first overlay goes directly above the primary.
            _root.AddVisual(overlay, true, reference);
            _overlays.Add(overlay);
            ApplyMirror(overlay);
            _gd.Commit();
            return overlay;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    /// <summary>Sets the mirror flags and applies them to every visual. The flags are
    /// kept even when the surface is not initialised yet.</summary>
    public bool SetMirror(bool horizontal, bool vertical)
    {
        // The flags are stored before the initialisation check, so a later AcquireOverlayVisual or
        // BeginTransition picks them up.
        _mirrorH = horizontal;
        _mirrorV = vertical;
        if (!IsInitialized)
        {
            return false;
        }

        try
        {
            if (_visual is not null)
            {
                ApplyMirror(_visual);
            }

            if (_incomingVisual is not null)
            {
                ApplyMirror(_incomingVisual);
            }

            foreach (var overlay in _overlays)
            {
                ApplyMirror(overlay);
            }

            _gd.Commit();
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private void ApplyMirror(IDCompositionVisual2 visual)
    {
        // The mirror transform depends on Width and Height. A visual whose transform was set here
        // keeps that size until it is mirrored again.
        var transform = MirrorTransform.For(_mirrorH, _mirrorV, Width, Height);
        visual.SetTransform(transform);
    }

    /// <summary>
    /// Lets the caller fill the back buffer directly, then presents.
    /// </summary>
    /// <param name="toIncoming">Target the incoming (second) chain rather than the
    /// primary.</param>
    public bool PresentWith(Func<ID3D11Texture2D, bool> fill, bool sampleLuminance = false, bool clearFirst = false, bool toIncoming = false)
    {
        if (!IsInitialized || Chain(toIncoming) is null)
        {
            return false;
        }

        try
        {
            using var buffer = Chain(toIncoming)!.GetBuffer<ID3D11Texture2D>(0);

            if (clearFirst)
            {
                // FLIP_SEQUENTIAL does not clear a buffer it has just rotated
                // into, so a partial fill would otherwise leave whatever the
                // buffer held two presents earlier.
                var rtv = _gd.Device.CreateRenderTargetView(buffer);
                try
                {
                    _gd.Context.ClearRenderTargetView(rtv, new Color4(0, 0, 0, 1));
                }
                finally
                {
                    rtv?.Dispose();
                }
            }

            // If fill returns false, nothing is presented and the buffer's contents stay unshown.
            if (!fill(buffer))
            {
                return false;
            }

            // Sampling happens only on the primary chain, even when sampleLuminance is requested
            // for the incoming chain.
            if (sampleLuminance && !toIncoming)
            {
                SampleTiles(buffer);
            }

            return Present(toIncoming);
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>Presents the swap chain buffer (synced to vblank for the primary,
    /// immediately for the incoming chain) and commits the composition tree.</summary>
    private bool Present(bool toIncoming = false)
    {
        var target = toIncoming ? _incomingSwapChain : _swapChain;
        if (target is null)
        {
            return false;
        }

        // Sync interval 1 waits for vblank on the primary chain. The incoming chain presents with
        // 0, so transition content is ready without waiting a refresh.
        var result = target.Present(toIncoming ? 0u : 1u);
        // The commit runs before the Present result is checked, so the composition tree is
        // committed even when Present reports failure.
        _gd.Commit();
        if (result.Failure)
        {
            LastError = $"Present failed: {result}";
            return false;
        }

        return true;
    }

    /// <summary>Whether a cross-fade is currently in flight.</summary>
    public bool IsTransitioning => _incomingVisual != null;

    /// <summary>True when the primary visual supports opacity (IDCompositionVisual3).
    /// False otherwise: the cross-fade then degrades to a hard cut.</summary>
    public bool CanBlendLayers => _visual3 != null;

    /// <summary>
    /// Creates the incoming swap chain and its visual, invisible and mirrored like
    /// the primary, directly above the primary visual. Returns true at once when a
    /// transition is already standing.
    /// </summary>
    public bool BeginTransition()
    {
        if (!IsInitialized || _root is null || _visual is null)
        {
            return false;
        }

        if (_incomingVisual != null)
        {
            // A second BeginTransition keeps the existing incoming chain, along with whatever it
            // already shows and its current opacity.
            return true; // already standing up; continued-crossfade path reuses it
        }

        try
        {
            _incomingSwapChain = _gd.Factory.CreateSwapChainForComposition(_gd.Device, Describe(Width, Height));
            _incomingVisual = _gd.Composition.CreateVisual();
            _incomingVisual.SetContent(_incomingSwapChain);
            _incomingVisual3 = _incomingVisual.QueryInterfaceOrNull<IDCompositionVisual3>();
            // Hidden until the transition frames fade it in.
            _incomingVisual3?.SetOpacity(0f);
            // Same orientation as the live frame, mirrored before the fade.
            ApplyMirror(_incomingVisual);
            // Directly above the primary visual.
            _root.AddVisual(_incomingVisual, true, _visual);
            _gd.Commit();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            // This cleans up whatever part of the incoming chain and visual was created before the
            // failure, so IsTransitioning reads false again.
            DropIncoming();
            return false;
        }
    }

    /// <summary>
    /// Applies one transition frame's opacity, transform and clip to the outgoing
    /// and the incoming visual in the same call, then commits.
    /// </summary>
    public bool ApplyTransitionFrame(TransitionFrame frame)
    {
        if (!IsInitialized || _visual is null || _incomingVisual is null)
        {
            return false;
        }

        try
        {
            // Both layers are set before a single Commit, so the outgoing and incoming visuals
            // change in the same composition frame.
            ApplyLayer(_visual, _visual3, frame.Outgoing);
            ApplyLayer(_incomingVisual, _incomingVisual3, frame.Incoming);

            _gd.Commit();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>Settles the composition back to one visual, full opacity.</summary>
    /// <param name="keepIncoming">True when the incoming chain now holds the
    /// desired content and becomes the primary. False on a dropped transition:
    /// the primary is restored and the incoming discarded.</param>
    public bool EndTransition(bool keepIncoming)
    {
        if (!IsInitialized || _root is null)
        {
            return false;
        }

        try
        {
            if (keepIncoming && _incomingVisual is not null && _incomingSwapChain is not null && _visual is not null)
            {
                // Swap the references only; each chain stays bound to its own visual,
                // and the old primary is dropped below as the incoming.
                (_visual, _incomingVisual) = (_incomingVisual, _visual);
                (_visual3, _incomingVisual3) = (_incomingVisual3, _visual3);
                (_swapChain, _incomingSwapChain) = (_incomingSwapChain, _swapChain);
            }

            DropIncoming();

            if (_visual is not null)
            {
                // Opacity and transform are restored because transition frames may have changed
                // both on the visual that remains.
                _visual3?.SetOpacity(1f);
                // This resets any clip a transition frame set, back to the full surface.
                _visual.SetClip(new RawRectF(0, 0, Width, Height));
                ApplyMirror(_visual);
            }

            _gd.Commit();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private void DropIncoming()
    {
        _incomingVisual3?.Dispose();
        _incomingVisual3 = null;

        if (_incomingVisual is not null)
        {
            try
            {
                _root?.RemoveVisual(_incomingVisual);
            }
            catch
            {
                // Already detached.
            }
            _incomingVisual.Dispose();
            _incomingVisual = null;
        }

        _incomingSwapChain?.Dispose();
        _incomingSwapChain = null;
    }

    /// <summary>
    /// Tears the swap chains, visuals, effect and staging textures down.
    /// </summary>
    public void Dispose()
    {
        // Staging textures, the effect and overlays are released first, then the incoming chain,
        // then the backdrop, the primary visual, the root, the target and the primary chain.
        foreach (var staging in _staging)
        {
            staging?.Dispose();
        }
        _staging = new ID3D11Texture2D?[2];

        _effect?.Dispose();
        _effect = null;

        foreach (var overlay in _overlays)
        {
            overlay.Dispose();
        }
        _overlays.Clear();

        DropIncoming();
        _visual3?.Dispose();
        _visual3 = null;
        _backdropVisual?.Dispose();
        _backdropVisual = null;
        _backdropChain?.Dispose();
        _backdropChain = null;
        _visual?.Dispose();
        _root?.Dispose();
        _root = null;
        _target?.Dispose();
        _swapChain?.Dispose();
        _visual = null;
        _target = null;
        _swapChain = null;
        IsInitialized = false;
    }

    /// <summary>
    /// Detaches and releases one overlay visual handed out by <see cref="AcquireOverlayVisual"/>.
    /// Visuals that are not held as overlays are ignored.
    /// </summary>
    public void ReleaseOverlayVisual(IDCompositionVisual2 visual)
    {
        // Overlays are matched by native pointer rather than by reference, so a different managed
        // wrapper around the same visual is still found.
        var index = _overlays.FindIndex(v => v.NativePointer == visual.NativePointer);
        if (index < 0)
        {
            return;
        }

        var held = _overlays[index];
        _overlays.RemoveAt(index);
        if (_root is not null)
        {
            try
            {
                _root.RemoveVisual(held);
                _gd.Commit();
            }
            catch
            {
                // Already detached by tree teardown.
            }
        }
        // The held wrapper is disposed even when detaching failed.
        held.Dispose();
    }

    /// <summary>Releases every overlay still held.</summary>
    public void ReleaseAllOverlayVisuals()
    {
        // ToArray is needed because ReleaseOverlayVisual removes from the list that would
        // otherwise be under enumeration.
        foreach (var visual in _overlays.ToArray())
        {
            ReleaseOverlayVisual(visual);
        }
    }

    /// <summary>Mean luminance of the most recently read sample tiles; null until one was read.</summary>
    public double? LastLuminance { get; private set; }

    /// <summary>Copies five tiles of the frame (centre and quarter points) into the staging
    /// ring and reads the previous frame's tiles for mean luminance. Measure-only: it
    /// never writes a byte back.</summary>
    private unsafe void SampleTiles(ID3D11Texture2D back)
    {
        try
        {
            // Each slot is created lazily on first use and then reused for every later sample.
            var staging = _staging[_stagingIndex]
                ?? (_staging[_stagingIndex] = _gd.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)(5 * Tile),
                    Height = (uint)Tile,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    CPUAccessFlags = CpuAccessFlags.Read,
                }));

            // The centre origin is offset by half a tile so the tile sits centred. The other four
            // origins are the tile's top-left corner at each quarter point.
            int cx = Width / 2 - Tile / 2;
            int cy = Height / 2 - Tile / 2;
            var origins = new[]
            {
                (cx, cy),
                (Width / 4, Height / 4),
                (Width * 3 / 4, Height / 4),
                (Width / 4, Height * 3 / 4),
                (Width * 3 / 4, Height * 3 / 4),
            };

            for (int i = 0; i < origins.Length; i++)
            {
                // The clamp keeps each 32x32 box inside the back buffer, and Math.Max keeps the
                // upper bound at zero or above when the monitor is narrower than a tile. Example
                // at 1920x1080: the centre tile starts at (944, 524), the right quarter points at
                // x 1440, and x can never exceed 1888.
                int x = Math.Clamp(origins[i].Item1, 0, Math.Max(0, Width - Tile));
                int y = Math.Clamp(origins[i].Item2, 0, Math.Max(0, Height - Tile));

                // Each tile lands at x = i*32 in the 160x32 staging texture, so the five tiles sit
                // side by side in a single row.
                _gd.Context.CopySubresourceRegion(
                    staging, 0,
                    (uint)(i * Tile), 0, 0,
                    back, 0,
                    new Box(x, y, 0, x + Tile, y + Tile, 1));
            }

            // Read the slot the GPU finished the PREVIOUS frame's copy into, then
            // point the next frame at the opposite slot. Because this is a ring,
            // `previous` is always at least one full frame behind what the GPU is
            // writing now.
            int previous = 1 - _stagingIndex;
            // The first call only fills a slot, and nothing is read until the ring has turned.
            // Example: call 1 copies into slot 0 and moves the index to 1. Call 2 copies into slot
            // 1 and maps slot 0, which now holds call 1's tiles. LastLuminance therefore always
            // lags the drawn frame by one sample.
            if (_stagingPrimed && _staging[previous] is { } lastFrame)
            {
                var mapped = _gd.Context.Map(lastFrame, 0, MapMode.Read);
                try
                {
                    // The span covers RowPitch bytes for each of the 32 rows, because mapped rows
                    // may be padded beyond 160*4 bytes. The pitch is passed on separately for that
                    // reason.
                    var pixels = new ReadOnlySpan<byte>((void*)mapped.DataPointer, (int)mapped.RowPitch * Tile);
                    LastLuminance = FlashAnalyzer.MeanLuminance(
                        pixels, 5 * Tile, Tile, (int)mapped.RowPitch, 2);
                }
                finally
                {
                    _gd.Context.Unmap(lastFrame, 0);
                }
            }

            _stagingPrimed = true;
            // The slot just read becomes the next write target, so the two slots alternate on
            // every call.
            _stagingIndex = previous;
        }
        catch (Exception ex)
        {
            // A failed sample only records LastError. The caller's draw still goes on to present.
            LastError = ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>Applies a transition layer to a visual: its opacity (when the visual supports it),
    /// its transform composed with the mirror, and its clip.</summary>
    private void ApplyLayer(IDCompositionVisual2 visual, IDCompositionVisual3? opacity, TransitionLayer layer)
    {
        // Opacity is clamped to 0..1 before it reaches composition. When the visual lacks
        // IDCompositionVisual3, only the transform and clip apply.
        opacity?.SetOpacity(Math.Clamp(layer.Opacity, 0f, 1f));
        // The layer's transform is composed with the mirror rather than replacing it, so a
        // mirrored wallpaper stays mirrored during a transition.
        visual.SetTransform(MirrorTransform.Compose(MirrorTransform.For(_mirrorH, _mirrorV, Width, Height), layer.Transform));
        visual.SetClip(new RawRectF(layer.Clip.Left, layer.Clip.Top, layer.Clip.Right, layer.Clip.Bottom));
    }

    /// <summary>
    /// Copies the primary swap chain's back buffer to CPU memory. Format is
    /// DXGI B8G8R8A8_UNorm; <paramref name="stride"/> reports the row pitch of
    /// the returned buffer.
    /// </summary>
    public unsafe byte[]? CaptureBackBuffer(out int stride)
    {
        stride = 0;
        if (!IsInitialized || _swapChain is null)
        {
            return null;
        }

        try
        {
            using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);

            // Staging copies must match the back buffer's description exactly,
            // then Map gives us row-pitched CPU-visible memory to copy out of.
            var desc = new Texture2DDescription
            {
                Width = (uint)Width,
                Height = (uint)Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read,
            };

            using var staging = _gd.Device.CreateTexture2D(desc);
            // The back buffer cannot be mapped directly, so it is copied into a CPU-readable
            // staging texture first.
            _gd.Context.CopyResource(staging, backBuffer);

            var mapped = _gd.Context.Map(staging, 0, MapMode.Read);
            try
            {
                stride = (int)mapped.RowPitch;
                // The buffer is RowPitch*Height bytes, so rows may carry padding beyond Width*4.
                // Readers must step by stride, not by width.
                var result = new byte[stride * Height];
                new ReadOnlySpan<byte>((void*)mapped.DataPointer, result.Length).CopyTo(result);
                return result;
            }
            finally
            {
                _gd.Context.Unmap(staging, 0);
            }
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }
}
