// Stand-in for the Vortice.Direct2D1 package (namespace Vortice.Direct2D1), which is not served here.
// It holds only the types and members Alvemex calls. The bodies keep the values they are given and
// report success; nothing is drawn.

using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

/// <summary>Anything Direct2D can draw: a bitmap or an effect's output.</summary>
public class ID2D1Image : ComObject
{
    public ID2D1Image(nint nativePtr) : base(nativePtr) { }
}

/// <summary>A Direct2D bitmap.</summary>
public class ID2D1Bitmap : ID2D1Image
{
    public ID2D1Bitmap(nint nativePtr) : base(nativePtr) { }

    /// <summary>The bitmap's size in pixels.</summary>
    public SizeI PixelSize { get; protected set; }
}

/// <summary>A Direct2D bitmap with options (target, CPU access).</summary>
public class ID2D1Bitmap1 : ID2D1Bitmap
{
    public ID2D1Bitmap1(nint nativePtr) : base(nativePtr) { }

    internal ID2D1Bitmap1(SizeI pixelSize, BitmapProperties1 properties) : base(0)
    {
        PixelSize = pixelSize;
        Properties = properties;
    }

    internal BitmapProperties1 Properties { get; }
}

/// <summary>The Direct2D factory (version 1).</summary>
public class ID2D1Factory1 : ComObject
{
    public ID2D1Factory1(nint nativePtr) : base(nativePtr) { }
}

/// <summary>A Direct2D device context: draws into its target.</summary>
public class ID2D1DeviceContext : ComObject
{
    public ID2D1DeviceContext(nint nativePtr) : base(nativePtr) { }

    /// <summary>The image drawn into; null for none.</summary>
    public ID2D1Image? Target { get; set; }

    /// <summary>Wraps a DXGI surface as a bitmap.</summary>
    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 bitmapProperties)
        => new(default, bitmapProperties);

    public void BeginDraw() { }

    public void Clear(Color4? clearColor) { }

    public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF? destinationRectangle, float opacity,
        InterpolationMode interpolationMode, RawRectF? sourceRectangle, Matrix4x4? perspectiveTransform) { }

    public Result EndDraw() => Result.Ok;

    /// <summary>Makes an effect by its class id. Returns the raw effect pointer; zero when
    /// no effect was made, as here, where there is no Direct2D to make one.</summary>
    public nint CreateEffect(Guid effectId) => 0;

    public void DrawImage(ID2D1Image image, Vector2 targetOffset, InterpolationMode interpolationMode,
        CompositeMode compositeMode) { }
}

/// <summary>A Direct2D effect: inputs, properties by index, and an output image.</summary>
public class ID2D1Effect : ComObject
{
    private readonly Dictionary<int, ID2D1Image> _inputs = new();
    private readonly Dictionary<uint, byte[]> _values = new();

    public ID2D1Effect(nint nativePtr) : base(nativePtr)
    {
        Output = new ID2D1Image(0);
    }

    /// <summary>The image the effect produces.</summary>
    public ID2D1Image Output { get; }

    public void SetInput(int index, ID2D1Image input, bool invalidate) => _inputs[index] = input;

    public unsafe void SetValue(uint index, Vector2 value)
    {
        var bytes = new byte[sizeof(Vector2)];
        fixed (byte* p = bytes)
        {
            *(Vector2*)p = value;
        }
        _values[index] = bytes;
    }

    /// <summary>Copies the property's value into <paramref name="data"/>, at most
    /// <paramref name="dataSize"/> bytes; a property never set reads as zeros.</summary>
    public unsafe void GetValue(uint index, PropertyType type, void* data, uint dataSize)
    {
        var target = new Span<byte>(data, (int)dataSize);
        target.Clear();
        if (_values.TryGetValue(index, out var bytes))
        {
            bytes.AsSpan(0, Math.Min(bytes.Length, target.Length)).CopyTo(target);
        }
    }
}

/// <summary>How a bitmap is made: pixel format, DPI and options.</summary>
public struct BitmapProperties1
{
    public PixelFormat PixelFormat;
    public float DpiX;
    public float DpiY;
    public BitmapOptions BitmapOptions;

    public BitmapProperties1(PixelFormat pixelFormat, float dpiX = 96, float dpiY = 96,
        BitmapOptions bitmapOptions = BitmapOptions.None)
    {
        PixelFormat = pixelFormat;
        DpiX = dpiX;
        DpiY = dpiY;
        BitmapOptions = bitmapOptions;
    }
}

[Flags]
public enum BitmapOptions
{
    None = 0,
    Target = 1,
    CannotDraw = 2,
}

public enum InterpolationMode
{
    Linear = 1,
    Cubic = 2,
    HighQualityCubic = 5,
}

public enum ScaleInterpolationMode
{
    Cubic = 2,
    HighQualityCubic = 5,
}

public enum CompositeMode
{
    SourceOver = 0,
}

public enum BorderMode
{
    Hard = 1,
}

public enum PropertyType
{
    Vector2 = 6,
}
