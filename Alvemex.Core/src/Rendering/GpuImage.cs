using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Alvemex.Core.Rendering;

/// <summary>
/// A decoded picture uploaded once at its native size into a D3D texture and handed to Direct2D
/// as a bitmap, so every monitor can scale the same pixels on the GPU. The texture and bitmap are
/// kept and only rebuilt when the picture's size changes, as <see cref="VideoFrameSurface"/> does
/// for video frames.
/// </summary>
public sealed class GpuImage : IDisposable
{
    private readonly GraphicsDevice _gd;
    private ID3D11Texture2D? _texture;
    private ID2D1Bitmap1? _bitmap;
    private int _width, _height;

    public ID2D1Bitmap? Bitmap => _bitmap;
    public string? LastError { get; private set; }

    public GpuImage(GraphicsDevice graphicsDevice) => _gd = graphicsDevice;

    /// <summary>
    /// Copies the picture's BGRA rows into the texture, (re)made at its size first. False when
    /// the picture is empty or Direct2D is unavailable, or when the copy failed.
    /// </summary>
    public unsafe bool Upload(DecodedImage image)
    {
        if (image.Width <= 0 || image.Height <= 0 || image.Stride < image.Width * 4
            || image.Bgra.Length < image.Stride * image.Height)
        {
            LastError = $"bad image {image.Width}x{image.Height}, stride {image.Stride}";
            return false;
        }
        if (!Ensure(image.Width, image.Height)) return false;

        try
        {
            fixed (byte* pixels = image.Bgra)
            {
                // The row pitch is the decoder's stride, so padded rows are read correctly.
                _gd.Context.UpdateSubresource(_texture!, 0, null, (nint)pixels, (uint)image.Stride, 0);
            }
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The texture is made at the requested size and the bitmap wrapped around it; both are
    /// rebuilt only when the size changes, the bitmap first since it wraps the texture.
    /// </summary>
    private bool Ensure(int width, int height)
    {
        if (_bitmap != null && _width == width && _height == height) return true;
        if (_gd.D2D == null) { LastError = "Direct2D not available"; return false; }

        try
        {
            _bitmap?.Dispose();
            _bitmap = null;
            _texture?.Dispose();
            _texture = null;

            // Written by UpdateSubresource, sampled by Direct2D.
            _texture = _gd.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
            });

            using var surface = _texture.QueryInterface<IDXGISurface>();
            // Premultiplied, as the decoders deliver BGRA.
            _bitmap = _gd.D2D.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied)));

            _width = width;
            _height = height;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            Dispose();
            return false;
        }
    }

    public void Dispose()
    {
        _bitmap?.Dispose();
        _bitmap = null;
        _texture?.Dispose();
        _texture = null;
        _width = _height = 0;
    }
}
