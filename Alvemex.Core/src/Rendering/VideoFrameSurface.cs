using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Alvemex.Core.Rendering;

/// <summary>
/// The D3D texture a <see cref="VideoWallpaper"/> decodes into, handed to Direct2D as a
/// bitmap. Keeping it here means WallpaperSession never has to know Vortice.MediaFoundation
/// exists — it only sees an ID2D1Bitmap.
/// </summary>
public sealed class VideoFrameSurface : IDisposable
{
    private readonly GraphicsDevice _gd;
    private ID3D11Texture2D? _texture;
    private ID2D1Bitmap1? _bitmap;
    private int _width, _height;

    public ID2D1Bitmap? Bitmap => _bitmap;
    public string? LastError { get; private set; }

    public VideoFrameSurface(GraphicsDevice graphicsDevice) => _gd = graphicsDevice;

    /// <summary>
    /// Copies the video's current frame into the backing texture, which is (re)created at
    /// <paramref name="width"/> × <paramref name="height"/> first. Returns false when the
    /// size is not known yet, the surface could not be made or the copy failed.
    /// </summary>
    public bool Receive(VideoWallpaper video, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            LastError = "frame size not known yet";
            return false;
        }
        if (!Ensure(width, height)) return false;
        // The frame is stretched over the whole texture, so width and height must be the texture's
        // own size.
        return video.TransferFrame(_texture!, width, height);
    }

    /// <summary>
    /// The texture is created at the requested size and the bitmap is wrapped around
    /// it (GPU to GPU); it is recreated only if the size changes. A bitmap wraps *this*
    /// texture, so when it has to be recreated the bitmap goes first.
    /// </summary>
    private bool Ensure(int width, int height)
    {
        // Recreating every frame would be costly, so only a size change or a missing bitmap
        // rebuilds.
        if (_bitmap != null && _width == width && _height == height) return true;
        if (_gd.D2D == null) { LastError = "Direct2D not available"; return false; }

        try
        {
            // The bitmap wraps the texture, so it is released first; both are cleared so a failure
            // below leaves no stale pair.
            _bitmap?.Dispose();
            _bitmap = null;
            _texture?.Dispose();
            _texture = null;

            // RenderTarget lets the media engine write frames in; ShaderResource lets Direct2D
            // sample them.
            _texture = _gd.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            });

            using var surface = _texture.QueryInterface<IDXGISurface>();
            // AlphaMode.Ignore treats every pixel as opaque, matching the solid frames and black
            // borders written in.
            _bitmap = _gd.D2D.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore)));

            // Set only after both objects exist, so a failed attempt never counts as the current
            // size.
            _width = width;
            _height = height;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            // Dispose resets the size, so the next Receive tries again from nothing.
            Dispose();
            return false;
        }
    }

    public void Dispose()
    {
        _bitmap?.Dispose();
        _bitmap = null;
        _texture?.Dispose();                // alive for the bitmap's sake until now
        _texture = null;
        _width = _height = 0;
    }
}
