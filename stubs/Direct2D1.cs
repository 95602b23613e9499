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

/// <summary>Direct2D's global functions.</summary>
public static class D2D1
{
    /// <summary>Makes a Direct2D factory of the requested interface.</summary>
    public static T D2D1CreateFactory<T>(FactoryType factoryType = FactoryType.SingleThreaded) where T : ComObject
        => (T)Activator.CreateInstance(typeof(T), (nint)0)!;
}

/// <summary>The Direct2D factory (version 1).</summary>
public class ID2D1Factory1 : ComObject
{
    public ID2D1Factory1(nint nativePtr) : base(nativePtr) { }

    /// <summary>Makes the Direct2D device that draws on a DXGI (Direct3D) device.</summary>
    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => new(0);

    private readonly Dictionary<Guid, Type> _registeredEffects = new();

    /// <summary>Registers a custom effect class under its class's GUID. The registration is
    /// kept; <see cref="ID2D1DeviceContext.CreateEffect"/> still makes no effect here.</summary>
    public void RegisterEffect<T>() where T : CustomEffectBase, new()
        => _registeredEffects[typeof(T).GUID] = typeof(T);
}

/// <summary>A Direct2D device: makes device contexts.</summary>
public class ID2D1Device : ComObject
{
    public ID2D1Device(nint nativePtr) : base(nativePtr) { }

    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => new(0);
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

/// <summary>The base of a custom effect written in C#: Direct2D calls it to set the effect up
/// and before each render.</summary>
public abstract class CustomEffectBase : CallbackBase
{
    public virtual void Initialize(ID2D1EffectContext effectContext, ID2D1TransformGraph transformGraph) { }

    public virtual void PrepareForRender(ChangeType changeType) { }

    public virtual void SetGraph(ID2D1TransformGraph transformGraph) { }
}

/// <summary>Names a custom effect class for its registration.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CustomEffectAttribute : Attribute
{
    public CustomEffectAttribute(string displayName, string description, string category, string author)
    {
        DisplayName = displayName;
        Description = description;
        Category = category;
        Author = author;
    }

    public string DisplayName { get; }
    public string Description { get; }
    public string Category { get; }
    public string Author { get; }
}

/// <summary>Declares one input of a custom effect class, in order.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class CustomEffectInputAttribute : Attribute
{
    public CustomEffectInputAttribute(string input) => Input = input;

    public string Input { get; }
}

/// <summary>Binds a property of a custom effect class to the effect property of that index.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CustomEffectPropertyAttribute : Attribute
{
    public CustomEffectPropertyAttribute(PropertyType type, uint order)
    {
        Type = type;
        Order = order;
    }

    public PropertyType Type { get; }
    public uint Order { get; }
}

/// <summary>A node of an effect's transform graph: how many inputs it takes.</summary>
public interface ID2D1TransformNode
{
    uint InputCount { get; }
}

/// <summary>A transform node that maps rectangles between its inputs and its output.</summary>
public interface ID2D1Transform : ID2D1TransformNode
{
    void MapInputRectsToOutputRect(RawRect[] inputRects, RawRect[] inputOpaqueSubRects,
        out RawRect outputRect, out RawRect outputOpaqueSubRect);

    void MapOutputRectToInputRects(RawRect outputRect, RawRect[] inputRects);

    RawRect MapInvalidRect(uint inputIndex, RawRect invalidInputRect);
}

/// <summary>A transform that draws with a shader, set up through its draw info.</summary>
public interface ID2D1DrawTransform : ID2D1Transform
{
    void SetDrawInfo(ID2D1DrawInfo drawInfo);
}

/// <summary>What a custom effect is given to load its shaders.</summary>
public class ID2D1EffectContext : ComObject
{
    private readonly Dictionary<Guid, byte[]> _pixelShaders = new();

    public ID2D1EffectContext(nint nativePtr) : base(nativePtr) { }

    public void LoadPixelShader(Guid shaderId, byte[] shaderBuffer) => _pixelShaders[shaderId] = shaderBuffer;
}

/// <summary>The graph of transforms behind a custom effect.</summary>
public class ID2D1TransformGraph : ComObject
{
    public ID2D1TransformGraph(nint nativePtr) : base(nativePtr) { }

    /// <summary>The node the whole graph was made of, once set.</summary>
    internal ID2D1TransformNode? SingleNode { get; private set; }

    public void SetSingleTransformNode(ID2D1TransformNode node) => SingleNode = node;
}

/// <summary>How a draw transform draws: its pixel shader and that shader's constants.</summary>
public class ID2D1DrawInfo : ComObject
{
    public ID2D1DrawInfo(nint nativePtr) : base(nativePtr) { }

    internal Guid PixelShader { get; private set; }
    internal PixelOptions PixelOptions { get; private set; }
    internal byte[]? PixelShaderConstantBuffer { get; private set; }

    public void SetPixelShader(Guid shaderId, PixelOptions pixelOptions)
    {
        PixelShader = shaderId;
        PixelOptions = pixelOptions;
    }

    public void SetPixelShaderConstantBuffer(byte[] buffer) => PixelShaderConstantBuffer = buffer;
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

public enum FactoryType
{
    SingleThreaded = 0,
}

[Flags]
public enum DeviceContextOptions
{
    None = 0,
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

public enum ChangeType
{
    None = 0,
}

[Flags]
public enum PixelOptions
{
    None = 0,
}
